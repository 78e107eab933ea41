using System;
using System.Text;
using System.Collections.Specialized;
using System.Globalization;

namespace Lanlara.SmartCard
{
	/// <summary>
	/// Various functions to convert strings betwee different representations. Synonym to StringConvert.cpp
	/// The code was meant to simplify "unsafe" pointer-based code (which was working well but was difficult to read)
	/// Not tested on negative input. 
	/// All functions and variables are static and declared 'public' for simplicity.
	/// </summary>
	public class StringConvert
	{ 
		///<summary>Converts a string of hex codes into a byte array</summary>
		public static byte[] HexStringToByteArray (string HexString){

			string HexStringTrimmed=HexString.Trim();
			HexStringTrimmed=HexStringTrimmed.Replace(" ","");
			int len=HexStringTrimmed.Length/2;
			// Spaces are removed before checking, so "0A 1B" gives two bytes and "A 1" is odd.
			if((HexStringTrimmed.Length & 0x01) == 1)
			{
				throw new FormatException("String has a odd length");
			}
			byte[] arr = new byte[len];
			for(int i=0; i<len; i++) arr[i]=Convert.ToByte(HexStringTrimmed.Substring(i*2,2),16);
			return arr;
		}

		///<summary> Converts a string of hex codes into an integer (big endian) </summary>
		public static int HexStringToIntBigEndian(string HexString)
		{
			string HexStringTrimmed=HexString.Trim();
			HexStringTrimmed=HexStringTrimmed.Replace(" ","");
			// Values above 7FFFFFFF overflow and throw; no 0x prefix is accepted.
			return Int32.Parse(HexStringTrimmed, NumberStyles.HexNumber);
		}

		///<summary> Converts a string into an array of bytes (not very useful, can be done with other functions, too)</summary>
		public static byte[] StringToByteArray(string s)
		{
			int leng=s.Length;
			byte[] result = new byte[leng];
			// Keeps only the low byte of each char, so it suits only text with codes up to 0xFF.
			for(int i=0; i< leng; i++) result[i]=(byte) s[i];
			return result;
		}

		///<summary> Converts array of bytes into a string </summary>
		public static string ByteArrayToString(byte[] arr) 
		{ 
			return ByteArrayToString(arr, 0, arr.Length);
		}
		/// <summary> Converts array of bytes into a string </summary>
		public static string ByteArrayToString(byte[] arr, int offset, int len)  
		{ 
			string result="";
			// Each byte becomes the char with the same code, the reverse of StringToByteArray.
			for(int i=0; i< len; i++) result=result+(char) arr[offset+i];
			return result;
		} 
		///<summary> Converts a .NET string into a classical 0-delimited string in CP1251 encoding. Useful for calls
		/// to PCSC  and crypto APIs, which require 0-delimited strings. No memory management needed since it's C# :) </summary>
		public static byte[] String2StringC1251 (string Str){
			// Space for one zero byte; CP1251 is one byte per character, so the string length is
			// the byte count.
			byte[] b = new byte[Str.Length+1];
			Encoding e = Encoding.GetEncoding(1251);
			e.GetBytes(Str, 0, Str.Length, b, 0);
			b[Str.Length]=0; // End with \0
			return b;
		}

		///<summary>Converts a byte array consisting of ASCII characters in CP 1251 encoding into a .NET String (UTF16) </summary>
		public static string StringC1251ToString(byte[] data)
		{
			Encoding e = Encoding.GetEncoding(1251);
			return e.GetString(data);
		}

		/// <summary>
		/// Converts an array of CSTRINGS terminated by '\0' into a string collection
		/// </summary>
		/// <param name="arr">inputs sbyte</param>
		//Note: we have to keep the sbyte here because PCSC API calls produce the output in
		//this format.
		public static unsafe StringCollection ParseCMultString(sbyte [] arr)
		{
			StringCollection sc=new StringCollection();
			int first=0;
			string s;
			// Splits at each zero byte; an empty string, i.e. two zeros in a row, marks the end of
			// the list.
			for (int i=0; i<arr.Length;i++)
			{
				if (arr[i] != 0)
					continue;

				fixed (sbyte *source = arr)
							{
								// Reads the sbyte data in the system default code page.
								s=new string(source, first, i-first);
						}
				if (s=="")
					break;
				sc.Add(s);
				first=i+1;
				
			}
			return sc;
		}
		public static StringCollection ParseCMultStringUtf8 (byte[] arr)
		{
			StringCollection sc=new StringCollection();
			int first=0;
			string s;
			byte[] temp;
			char[] tempChar;

			Encoding UTF8=Encoding.UTF8;

			for (int i=0; i<arr.Length;i++)
			{
				if (arr[i] != 0)
					continue;

				// Stops at an empty entry, that is two zeros in a row.
				if (i==first)
					break;

				temp=new byte[i-first];
				Util.memcpy(temp, 0, arr, first, i-first);
				// Bytes are taken as UTF-8 and turned into text.
				tempChar = new char[UTF8.GetCharCount(temp, 0, temp.Length)];
				UTF8.GetChars(temp,0,temp.Length,tempChar,0);
				s = new string(tempChar);
				if (s=="")
					break;
				sc.Add(s);
				first=i+1;
				
			}
			return sc;
		}

		#region Stuff for Hex/Dec conversions
		/// <summary> Converts byte array to string of hex codes </summary>
		public static string ByteArrayToHexString (byte[] hex) {
			return ByteArrayToHexString(hex, 0, hex.Length);
		}

		/// <summary> Converts byte array to string of hex codes </summary>
		public static string ByteArrayToHexString(byte[] hex, int offset, int len) {
			StringBuilder sb=new StringBuilder("");
			// A null array gives an empty string instead of an exception.
			if (hex == null)
				return sb.ToString();

			if (offset < 0 || len < 0  || offset + len > hex.Length)
				throw new ArgumentOutOfRangeException("Position is out of range");

			for (int i=0; i < len; i++)  
				sb.AppendFormat("{0:X2}", hex[offset+i]) ;
			return sb.ToString();
		}

		/// <summary> Checks the validness of hex string </summary>
		public static bool IsHexString(string data) {
			//1. string should be not empty and have the even length
			if ((data.Length == 0) || ((data.Length % 2) != 0)) {
				return false; 
			}

			//2. all characters belonds to the hex chars set
			for (int i = 0; i < data.Length; i ++) {
				if (!Uri.IsHexDigit(data[i])) {
					return false;
				}
			}
			return true;
		}
		#endregion
	}
}
