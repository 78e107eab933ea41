using System;
using System.IO;

namespace Lanlara.SmartCard
{
	/// <summary>
	///  Various utility functions
	/// </summary>
	public class Util
	{
		///<summary> Copies one array into another  </summary> 
		public static void memcpy(byte[] Target, int Offset1, byte[] Source, int Offset2, int Len)
		{
			// Array.Copy takes the source first; this wrapper keeps the C memcpy order of target
			// first.
			System.Array.Copy(Source, Offset2, Target, Offset1, Len);
		}

		///<summary> Fills an array with a single value. Synonym to memset() in C++ </summary> 
		public static void memset(byte[] Target,  int Offset1, int Len, byte Val)
		{
			for(int i=0; i<Len; i++) Target[Offset1+i] = Val;
		}

		///<summary> Compares two arrays. Synonym to memcmp() in C++</summary> 
		public static int memcmp(byte[] A, int Offset1,byte[] B, int Offset2, int Len)
		{
			for(int i=0; i<Len; i++){
				// Bytes compare as unsigned values, so 0x80 counts as greater than 0x7F.
				if(A[Offset1+i] > B[Offset2+i]) return 1;
				if(A[Offset1+i] < B[Offset2+i]) return -1;
			}
			return 0;
		}

        /// <summary>
        /// Reads an entire stream into a byte array. Stream should have
        /// at least read access. If the stream supports seek, its position
        /// is preserved before and after reading; reading starts at the
        /// beginning of the stream. If the stream doesn't support seek, we
        /// assume we're just at the right place to start reading and we read
        /// to the end of the stream.
        /// Note: the buffer is allocated dynamically. Depending on the actual
        /// data size and the initial buffer size constant, this may cause
        /// several allocations.
        /// </summary>
        public static byte[] ReadToEnd(Stream stream)
        {
            long originalPosition = 0;

			// A seekable stream is always read from its start, whatever its current position.
			if(stream.CanSeek)
			{
				originalPosition = stream.Position;
				stream.Position = 0;
			}

			try
			{
				// initial buffer size
				const int initialBufferSize = 4096;
				
				// start with a buffer of this size
				byte[] buffer = new byte[initialBufferSize];
				
				int totalBytesRead = 0;
				int bytesRead;
				
				// read() returns 0 when it's at the end of data
				while ((bytesRead = stream.Read(buffer, totalBytesRead,
						buffer.Length - totalBytesRead)) > 0)
				{
					totalBytesRead += bytesRead;
				
					// we can't keep reading into the end of the buffer.
					// if we've read the length of the buffer, read one more byte
					// to see whether we're at the end of the data.
					if (totalBytesRead == buffer.Length)
					{
						int nextByte = stream.ReadByte();

						// the EOF was encountered - we're done.
						if (nextByte < 0) break;
						
						// there's more data. Enlarge the buffer, copy the data
						// into the new buffer, and continue reading.
						byte[] tempBuffer = new byte[buffer.Length * 2];
						Buffer.BlockCopy(buffer, 0, tempBuffer, 0, buffer.Length);
						
						// set the byte which we've just read - this will
						// be counted in totalBytesRead
						Buffer.SetByte(tempBuffer, totalBytesRead, (byte) nextByte);
						buffer = tempBuffer;
						totalBytesRead++;
					}
				}

				// if the buffer is of exactly the right size, return it, otherwise
				// copy its contents to a new buffer and return this new buffer.
				byte[] res = buffer;
				
				// The result is trimmed to the exact number of bytes read.
				if (buffer.Length != totalBytesRead)
				{
					res = new byte[totalBytesRead];
					Buffer.BlockCopy(buffer, 0, res, 0, 	totalBytesRead);
				}
				
				return res;
			}
			finally
			{
				// if the stream supports seeking, restore its old position.
				if (stream.CanSeek) stream.Position = originalPosition;
			}
        }
	}
}
