using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace Lanlara.SmartCard
{
	/// <summary>
	/// Static wrappers over the Win32 profile API; relative names resolve against the application
	/// base directory, and reads go through a fixed-size byte buffer.
	/// </summary>
	public class IniFile
	{
		/// <summary>
		/// Reads a string from the init file
		/// </summary>
		/// <param name="Group">The group.</param>
		/// <param name="ItemName">Name of the item.</param>
		/// <param name="DefaultValue">The default value.</param>
		/// <param name="IniFileName">Name of the init file.</param>
		[DllImport("kernel32", SetLastError=true)]
		 unsafe private static extern int GetPrivateProfileString(
		  string Group, //Section name
		  string ItemName, //Key Name
		  string DefaultValue, //Default String
		  byte* ItemValue, //Return Buffer
		  int BufferSize, //Buffer size
		  string IniFileName
		 );

		[DllImport("kernel32", SetLastError=true)]
		 private static extern int WritePrivateProfileString(
		  string Group, //Section name
		  string ItemName, //Key name
		  string ItemValue, //String to write
		  string IniFileName
		 );

		[DllImport("kernel32", SetLastError=true)]
		 unsafe private static extern uint GetPrivateProfileSection(
		  string Group, //Section name
		  byte* SectionValue, //Return Buffer
		  uint BufferSize, //Buffer size
		  string IniFileName
		 );

		public static string GetString(string Group, string ItemName, string DefaultValue, string IniFileName)
		{
			// The separator is always added, so the path still resolves if BaseDirectory already
			// ends with a backslash, because Windows accepts the doubled separator.
			string strFullPath = AppDomain.CurrentDomain.BaseDirectory + @"\" + IniFileName;
			return GetStringFullPath(Group, ItemName, DefaultValue, strFullPath);
		}

		unsafe public static string GetStringFullPath(string Group, string ItemName, string DefaultValue, string FullIniFileName)
		{
			// Values longer than 4095 bytes are cut off by the API, since one byte is kept for the
			// terminating zero.
			byte[] data = new byte[4096];

			fixed (byte* fData = data)
			{
				GetPrivateProfileString(Group, ItemName, DefaultValue, fData, 4096, FullIniFileName);
			}
			// now need strip \0 from data...
			int len = Array.IndexOf(data, (byte)0);
			// Array.IndexOf returns -1 if no zero byte is present, and the allocation would then
			// throw; the API always terminates within the buffer size it is given.
			byte[] valueBytes = new byte[len];
			Util.memcpy(valueBytes, 0, data, 0, len);
			Encoding cp1251 = Encoding.GetEncoding(1251);
			Encoding utf8 = Encoding.UTF8;

			// Bytes are read as code page 1251 and re-encoded to UTF-8 only to be decoded again,
			// so the result equals decoding the raw bytes as 1251.
			byte[] utf8Bytes = Encoding.Convert(cp1251, utf8, valueBytes);
			char[] chars = new char[utf8.GetCharCount(utf8Bytes, 0, utf8Bytes.Length)];
			utf8.GetChars(utf8Bytes, 0, utf8Bytes.Length, chars, 0);
			return new string(chars);
		}

		/// <summary>
		/// Writes a string to the init file
		/// </summary>
		/// <param name="Group">The group.</param>
		/// <param name="ItemName">Name of the item.</param>
		/// <param name="ItemValue">The item value.</param>
		/// <param name="IniFileName">Name of the init file.</param>
		public static void SetString(string Group, string ItemName, string ItemValue, string IniFileName)
		{
			string strFullPath = AppDomain.CurrentDomain.BaseDirectory + @"\" + IniFileName;
			WritePrivateProfileString(Group, ItemName, ItemValue, strFullPath);
		}

        /// <summary>
        /// Returns every "key=value" entry of the section as one string each; the 16000-byte buffer
        /// limits the total section size.
        /// </summary>
        unsafe public static System.Collections.Specialized.StringCollection GetSection(string Group, string IniFileName)
		{
			byte[] data = new byte[16000];
			Encoding utf8 = Encoding.UTF8;

			string strFullPath = AppDomain.CurrentDomain.BaseDirectory + @"\" + IniFileName;

            fixed (byte* fData = data)
            {
                GetPrivateProfileSection(Group, fData, (uint)data.Length, strFullPath);
            }
			// The section comes back as zero-separated strings ending in a double zero, and the
			// bytes are read as code page 1251, as in GetStringFullPath.
			return StringConvert.ParseCMultStringUtf8(Encoding.Convert(Encoding.GetEncoding(1251), utf8, data));
		}
	}
}
