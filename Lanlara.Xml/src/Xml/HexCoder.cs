using System;
using System.Text;

namespace Lanlara.Xml
{
	/// <summary>
	/// Bytes to hex text and back: two upper-case digits per byte, no separators.
	/// </summary>
	public static class HexCoder
	{
		public static string FromByteToHex(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes)
				sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		/// <summary>
		/// Reads two hex digits (either case) per byte; throws FormatException on an odd length or
		/// a character that is not a hex digit.
		/// </summary>
		public static byte[] FromHexToByte(string hex)
		{
			if (hex.Length % 2 != 0)
				throw new FormatException(hex);
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return bytes;
		}
	}
}
