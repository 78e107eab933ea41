/*
 * Replaces BER encoding with fixed widths: a 2-byte big-endian tag taken from the low 16 bits of
 * tag, and a 4-byte big-endian value length that is zero when value is null. For example, 300
 * bytes give 00 00 01 2C.
 */
using System.Security.Cryptography;
using Lanlara.Xml;

namespace xTag
{
	public class SimpleTLVTag : BerTLVTag
	{
		public override byte[] EncodeTagField()
		{
			return new byte[2] { (byte)((tag >> 8) & 0xFF), (byte)(tag & 0xFF) };
		}

		public override byte[] EncodeLengthField()
		{
			int len = value != null ? value.Length : 0;
			return new byte[4] { (byte)((len >> 24) & 0xFF), (byte)((len >> 16) & 0xFF), (byte)((len >> 8) & 0xFF), (byte)(len & 0xFF) };
		}
	}
}
