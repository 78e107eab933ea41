using System;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace Lanlara.SmartCard.CardReader
{
	/// <summary>
	/// Exception raised by PcscCardReader; support library errors are rethrown as this type,
	/// keeping their message when it is not empty.
	/// </summary>
	public class CardReaderException : System.ApplicationException 
	{
		public CardReaderException()
		{
		}

		public CardReaderException(string message)
			: base(message)
		{
		}

	}

	/// <summary>
	/// Card reader using PC/SC calls. 
	/// </summary>
	public class PcscCardReader : ICardReaderDisposable
	{
		private SupportDllCardReader reader;

		//PC/SC operations PCSC_SS_GetReaderInfo
		[ System.Runtime.InteropServices.DllImport("SmartSupport.dll", CharSet = CharSet.Ansi, SetLastError = true )]
		private static unsafe extern UInt32 SS_GetReaderInfo(SByte* str, UInt16 size);
		
		public CardProtocol ActiveProtocol
		{
			get	{ return reader.ActiveProtocol; }
			set	{ reader.ActiveProtocol = value; }
		}

		public CardProtocolLevel ProtocolLevel
		{
			get	{ return reader.ProtocolLevel; }
			set { reader.ProtocolLevel = value; }  
		}
		
		/// <summary>
		/// Default empty constructor. Card reader is NOT opened at this moment.
		/// </summary>
		public PcscCardReader()
		{
			reader = new SupportDllCardReader();
		}

		/// <summary>
		/// Created the card reader and open it.
		/// </summary>
		public PcscCardReader(string readerName)
		{
			reader = new SupportDllCardReader();
			
			// Opening failure is turned into an exception here, while the ReaderOpen methods
			// report it as a false return value.
			if( ! reader.ReaderOpen( readerName ) )
				throw new CardReaderException("Cannot open reader");
		}

		
		/// <summary>
		/// Return the list of PC/SC readers 
		/// </summary>
		/// <returns>The list of PC/SC readers</returns>
		public static StringCollection GetReadersList()
		{
			// returned table
			const UInt16 maxBuffLen = 500;
			// The reader names come back as one buffer of null-terminated strings; 500 bytes caps
			// the total length of the list.
			SByte[] buff = new SByte[maxBuffLen];
			
			// result structure
			StringCollection resultList = new StringCollection();
			resultList.Clear();
			
			unsafe
			{
				fixed(SByte* pBuffRef = buff)
				{
					// result check
					if( SS_GetReaderInfo(pBuffRef, (UInt16)buff.Length ) != 0 )
					{
						// The last two bytes are forced to zero so the parser always finds a
						// double-null terminator, even if the native call filled the whole buffer.
						buff[ buff.Length-1 ] = 0;
						buff[ buff.Length-2 ] = 0;
						// Only replaced when the native call returns non-zero; otherwise an empty
						// collection is returned.
						resultList = StringConvert.ParseCMultString(buff);	
					}
				}					
			}
			
			return resultList;
		}

		/// <summary>
		/// Check if smart card is inserted
		/// </summary>
		public bool IsCardInserted()
		{
			bool bRes = false;
			
			try{
				bRes = reader.IsCardInserted();
			}
			catch(SupportDllCardReaderException exc)
			{
				// An empty or null message is not passed on, so the caller gets the default
				// ApplicationException text instead.
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
			
			return bRes;
		}
		
		/// <summary>
		/// Card is inserted manualy (not imitaion on this reader)
		/// </summary>
		public void Insert()
		{}

		/// <summary>
		/// Eject the card if possible. Most of them can not do this in this way.
		/// </summary>
		public void Eject()
		{
		     try
			{
				reader.Eject();
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Turn the power of the card on
		/// </summary>
        /// <param name="Atr">Output ATR string</param>
		public void PowerOn(out string Atr)
		{
			string atr = "";
			try{
				reader.PowerOn(out atr);
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
			// The out parameter is assigned only after a successful call; on failure the exception
			// leaves it unset for the caller.
			Atr = atr;
		}

		/// <summary>
		/// Turn the power of the card on
		/// </summary>
		/// <param name="Atr">Output ATR</param>
		public void PowerOn(out byte[] Atr)
		{
			try{
				reader.PowerOn(out Atr);
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Virtual so a derived reader can intercept or log each command exchange.
		/// </summary>
		public virtual string Apdu(string command, out string SW)
		{
			try{
				return reader.Apdu(command, out SW);
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		public virtual byte[] Apdu(byte[] command, out byte[] SW)
		{
			try{
				return reader.Apdu( command, out SW);
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Turn the power of the card off
		/// </summary>
		public void PowerOff()
		{
			try{
				reader.PowerOff();
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Opens the reader
		/// </summary>
		public bool ReaderOpen(byte[] readerName)
		{
			bool bRes = false;

			try{
				bRes = reader.ReaderOpen( readerName );
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}

			return bRes;
		}

		/// <summary>
		/// Opens the reader
		/// </summary>
		public bool ReaderOpen(string readerName)
		{
			bool bRes = false;
			
			try{
				bRes = reader.ReaderOpen( readerName );
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
			
			return bRes;		    
		}

		/// <summary>
		/// Closes an active reader
		/// </summary>
		public void ReaderClose()
		{
			try{
				reader.ReaderClose();
			}
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Create a log file of active card reader
		/// </summary>
		public void StartLog()
		{
			try{
				reader.StartLog();
			} 
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Stop logging. Canceling the call of the method StartLog
		/// </summary>
		public void StopLog()
		{
		    try{
				reader.StopLog();
			} 
			catch(SupportDllCardReaderException exc)
			{
				if( exc.Message != null && exc.Message != "" )
					throw new CardReaderException(exc.Message);
				
				throw new CardReaderException();
			}
		}

		/// <summary>
		/// Performs closing work.
		/// </summary>
		public void Dispose()
		{
			// Dispose only closes the reader; any exception from the close is rethrown as
			// CardReaderException.
			ReaderClose();
		}
	}
}
