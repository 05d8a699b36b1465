using System;
using System.Windows.Forms;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    public partial class SystemSettings
    {
        // Import the GetSystemDefaultLCID function from kernel32.dll
        [DllImport("kernel32.dll")]
        private static extern UInt32 GetSystemDefaultLCID();

        // Function to get the system's regional settings
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CultureInfo getSystemRegionalSettings()
        {
            // Get the system's default LCID
            UInt32 lcid = GetSystemDefaultLCID();

            // Use the LCID to get the CultureInfo object
            return new CultureInfo((int)lcid);
        }
        
	    /// <summary>
	    /// Creating an instance hands it to QYfbhcPweBQcH4divat straight away.
	    /// </summary>
	    [MethodImpl(MethodImplOptions.NoInlining)]
        public SystemSettings()
        {
	        QYfbhcPweBQcH4divat(this);
        }
    }
}
