using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace IxviVex
{
	/// <summary>
	/// Contains information about an assembly.
	/// </summary>
	public class Assembly
	{
		private System.Reflection.Assembly myAssembly;

		/// <summary>
		/// Gets the major.
		/// </summary>
		/// <value>
		/// The major.
		/// </value>
		public int Major { get; private set; }
		
		/// <summary>
		/// Gets the minor.
		/// </summary>
		/// <value>
		/// The minor.
		/// </value>
		public int Minor { get; private set; }
		
		/// <summary>
		/// Gets the release.
		/// </summary>
		/// <value>
		/// The release.
		/// </value>
		public int Release { get; private set; }
		
		/// <summary>
		/// Gets the revision.
		/// </summary>
		/// <value>
		/// The revision.
		/// </value>
		public int Revision { get; private set; }
		
		/// <summary>
		/// Gets the Version.
		/// </summary>
		/// <value>
		/// The version.
		/// </value>
		public string Version { get; private set; }
		
		/// <summary>
		/// Gets the name of the assembly.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name { get; private set; }
		
		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <value>
		/// The id.
		/// </value>
		public Guid Id { get; private set; }

		/// <summary>
		/// Gets the executing filename.
		/// </summary>
		/// <returns></returns>
		public static string GetExecutingFilename()
		{
			return System.Reflection.Assembly.GetExecutingAssembly().Location;
		}

		/// <summary>
		/// Gets the executing path.
		/// </summary>
		/// <returns></returns>
		public static string GetExecutingPath()
		{
			return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Assembly"/> class.
		/// </summary>
		/// <param name="versionStr">The version string.</param>
		public Assembly(string versionStr)
		{
			// Version is stored as given and parsed at once, so a null string throws here, and a
			// non-numeric segment throws FormatException from int.Parse.
			Version = versionStr;
			SeparateVersion();
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="Assembly"/> class.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		public Assembly(System.Reflection.Assembly assembly = null)
		{
			// A null argument falls back to the assembly that contains this class, not to the
			// caller's assembly, so calls from another assembly must pass their own.
			myAssembly = assembly ?? System.Reflection.Assembly.GetExecutingAssembly();

			Name = getAssemblyName(myAssembly);
			Id = getAssemblyGuid(myAssembly);
			// Version must be set before SeparateVersion runs, because every part is parsed from
			// it.
			Version = getFileVersion(myAssembly);
			SeparateVersion();
		}
		
		/// <summary>
		/// Separates the version.
		/// </summary>
		private void SeparateVersion()
		{
			Major = getVersion_Major(Version);
			Minor = getVersion_Minor(Version);
			Release = getVersion_Release(Version);
			Revision = getVersion_Revision(Version);
		}
		
		/// <summary>
		/// Gets the version major.
		/// </summary>
		/// <param name="versionStr">The version string.</param>
		/// <returns></returns>
		private int getVersion_Major(string versionStr)
		{
			int value;
			// Empty segments are dropped before indexing, so "1..2" gives Major 1 and Minor 2.
			// Missing trailing parts give 0, so "5" gives Major 5 and the rest 0.
			string[] strAry = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			if ((strAry != null) && (strAry.Length > 0))
				value = (int.Parse(strAry[0]));
			else
				value = (0);
			return value;
		}
		
		/// <summary>
		/// Gets the version minor.
		/// </summary>
		/// <param name="versionStr">The version string.</param>
		/// <returns></returns>
		private int getVersion_Minor(string versionStr)
		{
			int value;
			string[] strAry = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			// Index 1 is read only when at least two segments exist. Otherwise Minor is 0.
			if ((strAry != null) && (strAry.Length > 1))
				value = (int.Parse(strAry[1]));
			else
				value = (0);
			return value;
		}
		
		/// <summary>
		/// Gets the version release.
		/// </summary>
		/// <param name="versionStr">The version string.</param>
		/// <returns></returns>
		private int getVersion_Release(string versionStr)
		{
			int value;
			string[] strAry = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			// Index 2 is read only when at least three segments exist. Otherwise the result is 0.
			if ((strAry != null) && (strAry.Length > 2))
				value = (int.Parse(strAry[2]));
			else
				value = (0);
			return value;
		}
		
		/// <summary>
		/// Gets the version revision.
		/// </summary>
		/// <param name="versionStr">The version string.</param>
		/// <returns></returns>
		private int getVersion_Revision(string versionStr)
		{
			int value;
			string[] strAry = versionStr.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			// Index 3 is read only when at least four segments exist. Otherwise the result is 0.
			if ((strAry != null) && (strAry.Length > 3))
				value = (int.Parse(strAry[3]));
			else
				value = (0);
			return value;
		}
		
		/// <summary>
		/// Gets the name of the assembly.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		private string getAssemblyName(System.Reflection.Assembly assembly)
		{
			return assembly.GetName().Name;
		}
		
		/// <summary>
		/// Gets the assembly unique identifier from its GUID attribute, or an empty GUID if there is none.
		/// </summary>
		/// <returns></returns>
		private Guid getAssemblyGuid(System.Reflection.Assembly assembly)
		{
			// Only the first GuidAttribute found is used. A malformed attribute value makes the
			// Guid constructor throw FormatException instead of returning Guid.Empty.
			Object[] guidAttribAry = assembly.GetCustomAttributes(typeof(GuidAttribute), false);

			if ((guidAttribAry != null) && (guidAttribAry.Length > 0))
				return (new Guid(((GuidAttribute)guidAttribAry[0]).Value));
			else
				return Guid.Empty;
		}
		
		/// <summary>
		/// Gets the file version.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		private string getFileVersion(System.Reflection.Assembly assembly)
		{
			System.Version version;
			string value;
			if (assembly != null)
			{
				version = (assembly.GetName().Version);
				value = (version.ToString(4));
			}
			else
				value = (String.Empty);
			return value;
		}
	}
}
