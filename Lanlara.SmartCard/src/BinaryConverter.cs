using System;

namespace Lanlara.SmartCard
{
	/// <summary>
	/// Big-endian conversions between unsigned numbers and bytes, as TLV length fields and status
	/// words are written on the card.
	/// </summary>
	public static class BinaryConverter
	{
		/// <summary>Converts a uint into 4 bytes, most significant first; with trimLeadingZeros
		/// the leading zero bytes are dropped, keeping at least one byte</summary>
		public static byte[] UintToByteArray(uint value, bool trimLeadingZeros)
		{
			byte[] result = new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
			if (!trimLeadingZeros) return result;
			int start = 0;
			while (start < result.Length - 1 && result[start] == 0) start++;
			byte[] trimmed = new byte[result.Length - start];
			Array.Copy(result, start, trimmed, 0, trimmed.Length);
			return trimmed;
		}

		/// <summary>Reads count bytes from start as a big-endian uint</summary>
		public static uint ByteArrayToUint(byte[] data, uint start, uint count)
		{
			uint result = 0;
			for (uint i = 0; i < count; i++)
				result = (result << 8) | data[start + i];
			return result;
		}

		/// <summary>Converts a ushort into 2 bytes, most significant first</summary>
		public static byte[] UshortToByteArray(ushort value)
		{
			return new byte[] { (byte)(value >> 8), (byte)value };
		}
	}
}
