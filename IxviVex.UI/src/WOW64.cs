/*
 * Reads Windows registry values and subkey names from an explicitly chosen 32-bit or 64-bit
 * registry view by calling advapi32 directly. Each public method opens a key through RegOpenKey,
 * passes the handle to a private helper that does the querying, and closes the handle afterwards.
 * RegGetValue queries a value twice: once to learn its type and byte size, then again with a
 * buffer shaped for that type. Failures come back as null, false or an empty array rather than as
 * exceptions.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	public class WOW64
	{
		/// <summary>
		/// Members carry the numeric values of the predefined root keys, which RegOpenKey passes
		/// straight to RegOpenKeyEx as a handle.
		/// </summary>
		public enum RegHive : uint
		{
			HKEY_CLASSES_ROOT = 0x80000000u,
			HKEY_CURRENT_USER = 0x80000001u,
			HKEY_LOCAL_MACHINE = 0x80000002u,
			HKEY_USERS = 0x80000003u,
			HKEY_CURRENT_CONFIG = 0x80000005u,
		}
		/// <summary>
		/// Members are access-mask flags that RegOpenKey ORs into the requested rights; Default
		/// adds no flag.
		/// </summary>
		public enum RegView : int
		{
			Default = 0,
			KEY_WOW64_32KEY = 0x200,
			KEY_WOW64_64KEY = 0x100,
		}
		private const int KEY_QUERY_VALUE = 1;
		private const int KEY_SET_VALUE = 2;
		private const int KEY_CREATE_SUB_KEY = 4;
		private const int KEY_ENUMERATE_SUB_KEYS = 8;
		private const int KEY_NOTIFY = 0x10;
		private const int KEY_READ = 0x20019;
		private const int KEY_WRITE = 0x2001F;
		private const int KEY_CREATE_LINK = 0x20;

		private const int ERROR_MORE_DATA = 234;

		private const int REG_SZ = 1;
		private const int REG_EXPAND_SZ = 2;
		private const int REG_BINARY = 3;
		private const int REG_DWORD = 4;
		private const int REG_DWORD_BIG_ENDIAN = 5;
		private const int REG_MULTI_SZ = 7;
		private const int REG_QWORD = 11;

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyEx")]
		private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int sam, out UIntPtr phkResult);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegCloseKey")]
		public static extern int RegCloseKey(UIntPtr hKey);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, EntryPoint = "RegQueryInfoKey")]
		internal extern static int RegQueryInfoKey(UIntPtr hKey, System.Text.StringBuilder lpClass, int[] lpcbClass, IntPtr lpReserved_MustBeZero, ref int lpcSubKeys, int[] lpcbMaxSubKeyLen, int[] lpcbMaxClassLen, ref int lpcValues, int[] lpcbMaxValueNameLen, int[] lpcbMaxValueLen, int[] lpcbSecurityDescriptor, int[] lpftLastWriteTime);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegEnumValue")]
		internal extern static int RegEnumValue(UIntPtr hKey, Int32 dwIndex, ref byte lpValueName, ref Int32 lpcbValueName, Int32 lpReserved, ref Int32 lpType, ref byte lpData, ref Int32 lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, EntryPoint = "RegEnumKeyEx")]
		internal extern static int RegEnumKeyEx(UIntPtr hKey, Int32 dwIndex, System.Text.StringBuilder lpName, out Int32 lpcbName, Int32[] lpReserved, System.Text.StringBuilder lpClass, Int32[] lpcbClass, Int64[] lpftLastWriteTime);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegSetValueEx")]
		public static extern int RegSetValueEx(UIntPtr hKey, string lpSubKey, int reserved, int dwType, ref byte lpData, int cbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
		internal static extern int RegQueryValueEx_Binary(UIntPtr hKey, string lpValueName, int[] lpReserved, ref int lpType, [Out] byte[] lpData, ref int lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
		internal static extern int RegQueryValueEx_Unicode(UIntPtr hKey, string lpValueName, int[] lpReserved, ref int lpType, System.Text.StringBuilder lpData, ref int lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
		internal static extern int RegQueryValueEx_Dword(UIntPtr hKey, string lpValueName, int[] lpReserved, ref int lpType, ref int lpData, ref int lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
		internal static extern int RegQueryValueEx_CharArr(UIntPtr hKey, string lpValueName, int[] lpReserved, ref int lpType, [Out] char[] lpData, ref int lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueEx")]
		internal static extern int RegQueryValueEx_QWord(UIntPtr hKey, string lpValueName, int[] lpReserved, ref int lpType, ref long lpData, ref int lpcbData);

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static UIntPtr RegOpenKey(RegHive hive, RegView view, string key, bool writable)
		{
			UIntPtr Path = UIntPtr.Zero;
			int Access = writable ? KEY_WRITE : KEY_READ;
			// Example: a read in the 64-bit view requests 0x20019 | 0x100 = 0x20119.
			Access |= (int)view;

			// Success requires both a zero status and a non-zero handle. The caller owns any
			// handle returned here and must close it with RegCloseKey.
			if (RegOpenKeyEx(new UIntPtr((uint)hive), key, 0, Access, out Path) == 0 && Path != UIntPtr.Zero)
			{
				return Path;
			}
			return UIntPtr.Zero;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int RegGetSubKeyCount(UIntPtr hKey)
		{
			Int32 subKeyCount = 0;
			Int32 valueCount = 0;
			// Only the subkey count is used. valueCount is needed only because the signature takes
			// it by reference. A non-zero status becomes -1.
			if (RegQueryInfoKey(hKey, null, null, IntPtr.Zero, ref subKeyCount, null, null, ref valueCount, null, null, null, null) != 0)
			{
				return -1;
			}
			return subKeyCount;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string[] RegGetSubKeyNames(UIntPtr hKey)
		{
			var subKeyCount = RegGetSubKeyCount(hKey);
			// A failed count query is treated as zero subkeys, so the caller gets an empty array.
			if (subKeyCount == -1)
			{
				subKeyCount = 0;
			}

			string[] Names = new string[subKeyCount];
			if (subKeyCount > 0)
			{
				// One 256-character buffer is reused for every index.
				System.Text.StringBuilder Data = new System.Text.StringBuilder(256);
				for (Int32 dwIdex = 0; dwIdex < subKeyCount; dwIdex++)
				{
					Int32 nameLength = Data.Capacity;
					if (RegEnumKeyEx(hKey, dwIdex, Data, out nameLength, null, null, null, null) != 0)
					{
						// Stopping on a non-zero status leaves the remaining array slots null.
						break;
					}
					Names[dwIdex] = Data.ToString();
				}
			}
			return Names;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static object RegGetValue(UIntPtr hKey, string name)
		{
			int lpType = 0;
			Int32 lpcbData = 0;

			//	Get the type and the length
			int CILC = RegQueryValueEx_Binary(hKey, name, null, ref lpType, null, ref lpcbData);
			if (CILC != 0 && CILC != ERROR_MORE_DATA)
			{
				return null;
			}

			switch (lpType)
			{
				case REG_BINARY:
				case REG_DWORD_BIG_ENDIAN:
				{
					// Big-endian DWORDs are returned as raw bytes, the same as binary data, with
					// no byte swapping.
					byte[] lpBinaryData = new byte[lpcbData];
					RegQueryValueEx_Binary(hKey, name, null, ref lpType, lpBinaryData, ref lpcbData);
					return lpBinaryData;
				}

				case REG_EXPAND_SZ:
				{
					// The byte count is halved to get UTF-16 characters; for example, 12 bytes
					// gives a capacity of 6.
					var data = new System.Text.StringBuilder(lpcbData / 2);
					RegQueryValueEx_Unicode(hKey, name, null, ref lpType, data, ref lpcbData);
					return Environment.ExpandEnvironmentVariables(data.ToString());
				}

				case REG_SZ:
				{
					var data = new System.Text.StringBuilder(lpcbData / 2);
					RegQueryValueEx_Unicode(hKey, name, null, ref lpType, data, ref lpcbData);
					return data.ToString();
				}

				case REG_QWORD:
				{
					// QWORD values are returned boxed as long, and DWORD values as int.
					long data = 0L;
					RegQueryValueEx_QWord(hKey, name, null, ref lpType, ref data, ref lpcbData);
					return data;
				}

				case REG_DWORD:
				{
					Int32 intData = 0;
					RegQueryValueEx_Dword(hKey, name, null, ref lpType, ref intData, ref lpcbData);
					return intData;
				}

				case REG_MULTI_SZ:
				{
					var parts = new ArrayList();
					// The character array is sized from the byte count, so it holds every string
					// plus its terminating NULs.
					char[] c = new char[lpcbData / 2];
					CILC = RegQueryValueEx_CharArr(hKey, name, null, ref lpType, c, ref lpcbData);

					int length = c.Length;
					int offset = 0;
					// The loop runs only if the second query succeeded; otherwise an empty array
					// is returned. Example: "a\0b\0\0" is 10 bytes, or 5 chars. It yields "a" at
					// offsets 0–1 and "b" at offsets 2–3. At offset 4 the NUL is the last
					// character, so nothing is added, and the result is {"a","b"}.
					while (CILC == 0 && offset < length)
					{
						int index = offset;
						while (index < length && c[index] != '\0')
						{
							index++;
						}

						// A run with no terminating NUL before the end of the buffer is still kept
						// as the last string.
						if (index >= length)
						{
							parts.Add(new string(c, offset, length - offset));
						}
						else if (index - offset > 0)
						{
							parts.Add(new string(c, offset, index - offset));
						}
						else if (index != length - 1)
						{
							parts.Add(string.Empty);
						}
						offset = index + 1;
					}

					string[] values = new string[parts.Count];
					parts.CopyTo(values, 0);
					return values;
				}

				// Any other value type yields null, the same as a failed query.
				default:
					return null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool RegCanOpenKey(RegHive hive, RegView view, string key, bool writable)
		{
			// Checks only whether the key can be opened with the requested rights; the handle is
			// closed at once.
			UIntPtr hKey = RegOpenKey(hive, view, key, writable);
			if (hKey == UIntPtr.Zero)
			{
				return false;
			}
			RegCloseKey(hKey);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object RegGetValue(RegHive hive, RegView view, string key, string name)
		{
			object retval = null;
			// The key is always opened read-only. Null is returned both for a missing key and for
			// a missing or unsupported value.
			UIntPtr hKey = RegOpenKey(hive, view, key, false);
			if (hKey == UIntPtr.Zero)
			{
				return retval;
			}

			retval = RegGetValue(hKey, name);
			// The handle is closed only after the value has been fully read into managed memory.
			RegCloseKey(hKey);
			return retval;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string[] RegGetSubKeyNames(RegHive hive, RegView view, string key)
		{
			// Callers get an empty array, never null, when the key cannot be opened.
			string[] retval = new string[] { };
			UIntPtr hKey = RegOpenKey(hive, view, key, false);
			if (hKey == UIntPtr.Zero)
			{
				return retval;
			}

			retval = RegGetSubKeyNames(hKey);
			RegCloseKey(hKey);
			return retval;
		}
	}
}
