using System;

namespace Lanlara.SmartCard.CardReader
{
	public partial class SupportDllCardReader
	{
		/// <summary>
		/// Sends a command to the card through SS_CardAPDU.
		/// </summary>
		/// <param name="command">bytebuffer with apdu to send.</param>
		/// <param name="SW">the two SW bytes of the response in case of success sending, otherwise null.</param>
		/// <returns>on success - card responce data (can be empty). Otherwise - NULL</returns>
		unsafe protected byte[] CardApdu(byte[] command, out byte[] SW)
		{
			if (!this.isReaderOpen)
				throw new SupportDllCardReaderException("Reader is not open.");

			byte[] sw = new byte[2];
			// 256 data bytes are the most a short APDU can return.
			byte[] response = new byte[256];
			ushort responseLen = (ushort)response.Length;
			SW = null;
			fixed (byte* pCommand = command, pSW = sw, pResponse = response)
			{
				if (SS_CardAPDU(this.readerHandle, pCommand, (ushort)command.Length, 0, pSW, pResponse, &responseLen) != 0)
					return null;
			}
			SW = sw;
			byte[] result = new byte[responseLen];
			Util.memcpy(result, 0, response, 0, responseLen);
			return result;
		}
	}
}
