/*
 * Describes an assembly's identity as a GUID, a simple name and a version string, plus that
 * version split into four integers. The reflection-based constructor reads the GUID from the first
 * GuidAttribute, the name from the assembly name and the version from the assembly name's Version.
 * SeparateVersion then parses that string. The string constructor skips the reflection reads and
 * only parses. Every setter is private, so the values stay as the constructor left them, and two
 * static helpers report the file location and directory of the assembly holding this class.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    public class Assembly
    {
        /// <summary>
        /// Backing fields are hidden from the debugger view; the public properties below expose the
        /// same values.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int major;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int minor;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int release;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int revision;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string version;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Guid id;
        
        /// <summary>
        /// Set only by the reflection-based constructor; the string constructor leaves it null.
        /// </summary>
        private System.Reflection.Assembly myAssembly;
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetExecutingFilename()
        {
	        // GetExecutingAssembly returns the assembly containing this class, so this is its path
	        // rather than that of the calling program's entry assembly.
	        return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetExecutingPath()
        {
            // Strips the file name, so a location such as C:\app\IxviVex.dll gives C:\app.
            return System.IO.Path.GetDirectoryName(GetExecutingFilename());
        }
        
        public int Major {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.major;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.major = value;
	        }
        }
        public int Minor {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.minor;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.minor = value;
	        }
        }
        public int Release {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.release;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.release = value;
	        }
        }
        public int Revision {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.revision;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.revision = value;
	        }
        }
        public string Version {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.version;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.version = value;
	        }
        }
        
        public string Name {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.name;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.name = value;
	        }
        }
        
        public Guid Id {
            [MethodImpl(MethodImplOptions.NoInlining)]
	        get {
		        return this.id;
	        }
            [MethodImpl(MethodImplOptions.NoInlining)]
	        private set {
		        this.id = value;
	        }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Assembly(string versionStr)
        {
	        // Version must be assigned before SeparateVersion, because the parsers read the
	        // Version property rather than this argument.
	        Version = versionStr;
	        SeparateVersion();
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        public Assembly(System.Reflection.Assembly assembly = null)
        {
            // Is there a initialization instance assembly?
            // if there is, then it is defined by default the assembly passed in the initialization
            myAssembly = assembly ?? System.Reflection.Assembly.GetExecutingAssembly();
	        // These helpers all read from myAssembly, so it has to be resolved above first.
	        Id = getAssemblyGuid(myAssembly);
	        Name = getAssemblyName(myAssembly);
	        Version = getFileVersion(myAssembly);
	        SeparateVersion();
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private void SeparateVersion()
        {
	        Major = getVersion_Major(Version);
	        Minor = getVersion_Minor(Version);
	        Release = getVersion_Release(Version);
	        Revision = getVersion_Revision(Version);
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private int getVersion_Major(string versionStr)
        {
            // Empty entries are dropped, so "1..5" splits into ["1","5"] and 5 becomes the Minor
            // rather than the Release.
            string[] parts = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts != null && parts.Length != 0)
            {
                // int.Parse throws FormatException when the part is not a number, as in "1a.2";
                // only the revision falls back to 0 instead.
                return int.Parse(parts[0]);
            }
            return 0;
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private int getVersion_Minor(string versionStr)
        {
            string[] parts = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts != null && parts.Length > 1)
            {
                return int.Parse(parts[1]);
            }
            return 0;
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private int getVersion_Release(string versionStr)
        {
            string[] parts = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts != null && parts.Length > 2)
            {
                return int.Parse(parts[2]);
            }
            return 0;
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private int getVersion_Revision(string versionStr)
        {
            string[] parts = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            int revisionValue;
            // TryParse lets a non-numeric fourth part such as "beta" yield 0 instead of throwing.
            if (parts != null && parts.Length > 3 && int.TryParse(parts[3], out revisionValue))
            {
                return revisionValue;
            }
            return 0;
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private string getAssemblyName(System.Reflection.Assembly assembly)
        {
            AssemblyName assemblyName = assembly.GetName();
            return assemblyName.Name;
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private Guid getAssemblyGuid(System.Reflection.Assembly assembly)
        {
            // Only attributes declared on this assembly are searched (inherit false), and the
            // first match is used.
            object[] attributes = assembly.GetCustomAttributes(typeof(GuidAttribute), false);
            if (attributes.Length != 0)
            {
                // The Guid constructor throws if the attribute value is not in a recognised GUID
                // format.
                return new Guid(((GuidAttribute)attributes[0]).Value);
            }
            // With no GuidAttribute the Id is Guid.Empty.
            return Guid.Empty;
        }
        
	    [MethodImpl(MethodImplOptions.NoInlining)]
        private string getFileVersion(System.Reflection.Assembly assembly)
        {
            if (assembly != null)
            {
                // Reads the version recorded in the assembly name, not a file version resource;
                // ToString(4) formats all four fields, e.g. 1.0.0.0.
                System.Version fileVersion = assembly.GetName().Version;
                return fileVersion.ToString(4);
            }
            // A null assembly yields an empty string, which splits into no parts, so
            // SeparateVersion would set all four numbers to 0.
            return string.Empty;
        }
    }
}
