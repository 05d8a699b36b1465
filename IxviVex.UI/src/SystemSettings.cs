using System.Globalization;
using System.Runtime.InteropServices;

namespace IxviVex
{
	/// <summary>
	/// Used to cache the various Windows and software system settings for the user.
	/// </summary>
	public class SystemSettings
	{
		[DllImport("kernel32.dll", EntryPoint = "GetSystemDefaultLCID")]
		private static extern uint GetSystemDefaultLCID();

		/// <summary>
		/// Gets the system regional settings.
		/// </summary>
		/// <returns></returns>
		public static CultureInfo getSystemRegionalSettings()
		{
			// This is the system default locale, not the current user's, so it can differ from
			// CultureInfo.CurrentCulture.
			var locale = GetSystemDefaultLCID();
			// An LCID that the framework does not support throws CultureNotFoundException.
			return new CultureInfo((int)locale);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SystemSettings"/> class.
		/// </summary>
		public SystemSettings()
		{
		}
	}
}
