/*
 * Wraps the native SmartSupport.dll reader API behind ICardReader, holding one reader handle plus
 * open and power flags that decide which native calls are made. A caller lists readers with
 * GetReadersList, opens one with ReaderOpen, powers the card on to get its ATR, then exchanges
 * APDUs. Protocol and protocol level can be assigned before opening: they are cached in fields and
 * sent to the library when the reader opens. After opening, a protocol level change is forwarded
 * at once, and a protocol change is forwarded only while the card is unpowered. ReaderClose resets
 * the handle and both flags so the same object can open a reader again, while the logging calls go
 * straight to the library whatever the reader state.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanlara.SmartCard.CardReader
{
	public partial class SupportDllCardReader : ICardReader {
        /// <summary>
        /// Cached protocol, sent to the library with SS_CardSetCardType when ReaderOpen succeeds or
        /// when it is assigned while the reader is open and the card unpowered.
        /// </summary>
        protected CardProtocol activeProtocol;
        protected CardProtocolLevel protocolLevel;
        /// <summary>
        /// Set only by a successful ReaderOpen and cleared by ReaderClose; IsCardInserted and
        /// PowerOn throw SupportDllCardReaderException while it is false.
        /// </summary>
        protected bool isReaderOpen;
        /// <summary>
        /// Set when SS_CardPowerON returns a non-zero ATR length; PowerOff calls the library only
        /// while this is true, and ReaderClose clears it.
        /// </summary>
        protected bool isPowerOn;
        /// <summary>
        /// Handle from SS_ReaderOpen; ReaderOpen treats only values above zero as success, and zero
        /// stands for no open reader.
        /// </summary>
        private uint readerHandle;

		#region SmartSupport.dll wrapper
		/// <summary>
		/// The callers read the native return values differently: SS_GetReaderInfo counts as
		/// success when non-zero, SS_CardGetCardType when zero, SS_CardPowerON returns an ATR
		/// length and SS_ReaderOpen returns a handle.
		/// </summary>
		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern uint SS_GetReaderInfo(
			sbyte *str,
			ushort size);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern uint SS_ReaderOpen(
			byte* pDsn, 
			ushort uPort);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern void SS_ReaderClose(
			uint h);

		/// <summary>
		/// The callers in this file always pass slot 0.
		/// </summary>
		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern uint SS_IsCardInserted(
			uint h,
			ushort SlotNo);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern uint SS_CardSetCardType(
			uint h,
			ushort CardType);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern uint SS_CardGetCardType(
			uint h,
			ushort* CardType);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern uint SS_CardPowerON(
			uint h,
			ushort SlotNo,
			byte *ATR);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern uint SS_CardAPDU(
			uint h,
            byte* Command,
			ushort CommandLen,
			ushort SlotNo,
			byte* SW,
			byte* Response,
			ushort* ResponseLen);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern void SS_CardPowerOff(
			uint h,
			ushort SlotNo);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern void SS_SetAutoAPDU(
			uint h,
			uint isAutoAPDU);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern void SS_StartLog(
			uint Code);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern void SS_StopLog();

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern void SS_WriteLog(
			byte* str);

		[DllImport("SmartSupport.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe private static extern uint SS_LastStringError(
			uint h,
			sbyte *str,
			ushort size);
		#endregion

        /// <summary>
        /// Casts the library's numeric card type straight to CardProtocol, so the two numbering
        /// schemes must agree; a non-zero status throws instead of returning a stale value.
        /// </summary>
        unsafe private CardProtocol GetCardProtocol()
        {
            ushort cardType;
            if (0 == SS_CardGetCardType(this.readerHandle, &cardType)) {
                return (CardProtocol)cardType;
            }
            else {
                throw new SupportDllCardReaderException("Cannot detect card protocol.");
            }
        }

        /// <summary>
        /// Reading while the reader is open queries the library again and overwrites the cached
        /// field; while closed it returns the last assigned value. Setting while closed only caches
        /// the value for ReaderOpen; setting while open and powered is silently ignored, so
        /// PowerOff must come first.
        /// </summary>
        public CardProtocol ActiveProtocol {
            get {
                if  (this.isReaderOpen)
                {
                    this.activeProtocol = this.GetCardProtocol();
                }
                return this.activeProtocol;
            }
            set {
                if  (!this.isReaderOpen)
                {
                    this.activeProtocol = value;
                }
                else
                {
                    if  ((this.isReaderOpen) && (!this.isPowerOn))
                    {
                        this.activeProtocol = value;
                        SS_CardSetCardType(this.readerHandle, (ushort)this.activeProtocol);
                    }
                }
            }
        }

        /// <summary>
        /// The level is cast to uint and passed as the SS_SetAutoAPDU flag; while closed it is only
        /// stored until ReaderOpen sends it.
        /// </summary>
        public CardProtocolLevel ProtocolLevel
        {
            get
            {
                return this.protocolLevel;
            }
            set
            {
                this.protocolLevel = value;
                if (this.isReaderOpen)
                {
                    SS_SetAutoAPDU(this.readerHandle, (uint)this.protocolLevel);
                }
            }
        }

        #region Constructors
		public SupportDllCardReader()
		{
            this.InitializeData();
		}

        /// <summary>
        /// Fills cardReaders from GetReadersList during construction, so a caller can pick a name
        /// to pass to ReaderOpen.
        /// </summary>
        public SupportDllCardReader(out System.Collections.Specialized.StringCollection cardReaders)
        {
            this.InitializeData();
            cardReaders = this.GetReadersList();
        }
        #endregion

        /// <summary>
        /// Sets the closed, unpowered state with a zero handle, protocol T0 and APDU level. Both
        /// constructors call it, so an override runs before any derived constructor body.
        /// </summary>
        protected virtual void InitializeData()
        {
            this.isReaderOpen = false;
            this.isPowerOn = false;
            this.readerHandle = 0;
            this.activeProtocol = CardProtocol.T0;
            this.protocolLevel = CardProtocolLevel.APDU;
        }
    
        #region Reader Info
        /// <summary>
        /// Reads all reader names into a 500-byte buffer that StringConvert.ParseCMultString
        /// splits; if the native call returns zero, the result is an empty collection.
        /// </summary>
        unsafe public StringCollection GetReadersList()
        {
            sbyte[] cardReader = new sbyte[500];
            StringCollection StrColl = new StringCollection();

            StrColl.Clear();
            fixed (sbyte *ptr = cardReader)
            {
                if (SS_GetReaderInfo(ptr,
                   (ushort)cardReader.Length) != 0)
                {
                    // Forcing the last two bytes to zero keeps the list terminated even when the
                    // library fills the whole buffer.
                    cardReader[cardReader.Length - 1] = 0;
                    cardReader[cardReader.Length - 2] = 0;
                    StrColl = StringConvert.ParseCMultString(cardReader);
                }
            }
            return StrColl;
        }
        #endregion
                
        #region Card Info
        public bool IsCardInserted()
        {
            if (!isReaderOpen)
                throw new SupportDllCardReaderException("Reader is not open.");

            // Any non-zero status, including the mute-card code, reads as no card here; the
            // overload below separates those cases.
            if (SS_IsCardInserted(readerHandle, 0) == 0) 
                return true;
            else 
                return false;
        }

        /// <summary>
        /// Splits the status three ways: 0 means inserted, 1 means absent, and any other value
        /// means absent with isCardMute set to true.
        /// </summary>
        public bool IsCardInserted(out bool isCardMute)
        {
            if (!this.isReaderOpen)
                throw new SupportDllCardReaderException("Reader is not open");

            isCardMute = false;
            uint _isCardInserted = SS_IsCardInserted(readerHandle, 0);
            if (_isCardInserted == 0)
                return true;
            else if (_isCardInserted == 1)
                return false;
            else
            {
                isCardMute = true;
                return false;
            }
        }

        public void Insert()
        {
            //This method has no use because of nature of dll and a particular card revider(with ejector).
            //But in order to get along with the <ManualInterface.ManualInterfaceProceduree> the method should be present.
        }
        #endregion

        #region Power and protocol management
        /// <summary>
        /// Ejecting only cuts card power; the reader stays open and the handle is kept.
        /// </summary>
        public void Eject()
        {
            this.PowerOff();
        }

        /// <summary>
        /// A null ATR from the byte overload gives an empty string instead of an exception;
        /// otherwise every ATR byte becomes two hex characters.
        /// </summary>
        public void PowerOn(out string Atr)
        {
            Byte[] _atr;
            this.PowerOn(out _atr);
            if (_atr == null)
            {
                Atr = "";
                return;
            }
            else
            {
                Atr = StringConvert.ByteArrayToHexString(_atr, 0, _atr.Length);
                this.isPowerOn = true;
            }
        }
        /// <summary>
        /// A card that is already powered is turned off first, so each call starts from a fresh
        /// power-up. The native call writes into a 33-byte buffer, and only the first ATRlen bytes
        /// are copied out, e.g. a return of 12 yields a 12-byte Atr.
        /// </summary>
        unsafe public void PowerOn(out Byte[] Atr)
        {
            byte[] ATR = new byte[33];
            uint ATRlen = 0;

            if (!this.isReaderOpen)
                throw new SupportDllCardReaderException("Reader is not open.");

            if (this.isPowerOn) {
                this.PowerOff();
                this.isPowerOn = false;
            }

            fixed (byte *ptr = ATR)
            {
                ATRlen = SS_CardPowerON(readerHandle, 0, ptr);
                if (ATRlen > 0) {
                    Atr = new byte[ATRlen];
                    Util.memcpy(Atr, 0, ATR, 0, (int)ATRlen);
                    this.isPowerOn = true;
                }
                else
                {
                    Atr = null;
                }
                //if ATRlen = 0 then either card is mute or it has wrong ATR.
                //In this case the more correct response is
                //"Atr == null" rather than "throw exception"
                //since the function PowerOn "can return NULL if Card is mute or wrong ATR".
            }
        }

        /// <summary>
        /// The whole ATR hex string must match a table entry exactly, with the same case and no
        /// spaces; any other input, including an empty string, gives "Unknown card".
        /// </summary>
        public string TranslateATR(string ATR)
        {
            string _translatedATR = "";
            switch (ATR)
            {
                case ("3B6D000080318065B0872701BC83089000"): _translatedATR =  "Optelio D36 R7"; break;
                case ("3B6E000080318066B0840C016E0183009000"): _translatedATR = "Optelio Contactless D36/D72 R2/R4"; break;
                case ("3B6D000080318065B0841100AC83009000"): _translatedATR = "Optelio D72 R1 SCP02 (SPIEF 2010)"; break;

                case ("3BFD130000108080318065B0831100AC83009000"): _translatedATR = "Optelio Contactless D72 R1 (SCAO)"; break;
                case ("3BFA130000108080318066B0840C016E01"): _translatedATR = "Optelio Contactless D72 R1 (SCAO DUET)"; break;
                case ("3B7D94000080318065B0831100AC83009000"): _translatedATR = "Optelio Contactless D72 R1"; break;
                case ("3B6D000080318065B0840100C883009000"): _translatedATR = "Optelio D38/D72 R6 Java"; break;

                case ("3BFA130005100080318066B0840C016E01"): _translatedATR = "Prizm (SCAO)"; break;
                case ("3B6A000080318066B0840C016E01"): _translatedATR = "Prizm (SCAO)"; break;

                case ("3B660000314B01010080"): _translatedATR = "Palmera Protect"; break;
                case ("3B6800000073C84011009000"): _translatedATR = "Kona 10 for PayPass"; break;
                case ("3B9C95801FC78031E073FE211A644B451110DD"): _translatedATR = "Kona 16"; break;

                case ("3B6D000080318065B0840100AC83009000"): _translatedATR = "GCX-4"; break;

                case ("3BFA1300008131FE454A434F5034315632333294"): _translatedATR = "JCOP v2.3.2 (RAW CARD)"; break;
                case ("3BEA00008131FE450031C173C840000090007A"): _translatedATR = "JCOP 21 v2.3.2 (Default MasterCard config)"; break;

                case ("3BD518008131FE7D8073C82110F4"): _translatedATR = "Athena (eToken)"; break;
                case ("3B6C00FF8073C8211366010611590001"): _translatedATR = "Athena (eToken) v.2"; break;

                case ("3B4B008031806300000083039000"): _translatedATR = "SCOne v1.0 (ELM)"; break;
                case ("3B6D000080318065495300000183079000"): _translatedATR = "SCOne v1.0"; break;
                default : _translatedATR = "Unknown card"; break;
            }
            return _translatedATR;
        }

        /// <summary>
        /// Converts the hex command to bytes, runs CardApdu, and turns a null response into empty
        /// SW and response strings rather than an exception.
        /// </summary>
        public virtual string Apdu(string command, out string SW)
        {
            // Translation of <string command> into <byte[]>
            // Similarly to the Contactless card reader
            // being implemented as a separate class CardReaderGemProx.cs.
            byte[] commandByteArr = StringConvert.HexStringToByteArray(command);

            // CardApdu(byte[] command, out byte[] SW)
            // is called to be really executed.
            byte[] swByteArr;
            byte[] commandResponseByteArr = null;
            commandResponseByteArr = this.CardApdu(commandByteArr, out swByteArr);

            String commandResponse;
            if  (commandResponseByteArr != null) {
                SW = StringConvert.ByteArrayToHexString(swByteArr);
                commandResponse = StringConvert.ByteArrayToHexString(commandResponseByteArr);
            }
            else
            {
                SW = "";
                commandResponse = "";
            }
            return commandResponse;
        }
        /// <summary>
        /// Sends an apdu to support.dll for transmission to the card.
        /// </summary>
        /// <param name="command">bytebuffer with apdu to send.</param>
        /// <param name="SW">bytebufer with the SW of the response in case of success sending.</param>
        /// <returns>on success - card responce to the command that was sent. Otherwise - NULL</returns>
        virtual public Byte[] Apdu(Byte[] command, out Byte[] SW)
        {
            return this.CardApdu(command, out SW);
        }
  
        /// <summary>
        /// Does nothing unless the reader is open and the card powered, so repeated calls are
        /// harmless.
        /// </summary>
        public void PowerOff()
        {
            if (this.isReaderOpen)
            {
                if (this.isPowerOn)
                {
                    SS_CardPowerOff(this.readerHandle, 0);
                    this.isPowerOn = false;
                }
            }
        }
        #endregion

        #region Reader management
        /// <summary>
        /// Any open reader is closed first. The name is copied into a buffer one byte longer and
        /// zero-terminated for the native call, e.g. a 5-byte name becomes 6 bytes with the last
        /// one 0. On success the stored level and protocol are pushed to the library, so values set
        /// while closed take effect here.
        /// </summary>
        unsafe public bool ReaderOpen(byte[] readerName)
        {
            if (this.isReaderOpen)
                this.ReaderClose();
            byte[] _readerName = new byte[readerName.Length + 1];
            Util.memcpy(_readerName, 0, readerName, 0, readerName.Length);
            _readerName[_readerName.Length - 1] = 0;
            fixed (byte *pReaderName = _readerName)
                readerHandle = SS_ReaderOpen(pReaderName, (ushort) 0);
            if(readerHandle > 0)
            {
                this.isReaderOpen = true;
                SS_SetAutoAPDU(this.readerHandle, (uint)this.protocolLevel);
                SS_CardSetCardType(this.readerHandle, (ushort)this.activeProtocol);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Turns the text into bytes for the byte overload, which adds the terminator.
        /// </summary>
        public bool ReaderOpen(string readerName)
        {
            return this.ReaderOpen(StringConvert.StringToByteArray(readerName));
        }

        /// <summary>
        /// May be called when no reader is open; it then only resets the handle and the flags.
        /// </summary>
        public void ReaderClose()
        {
            if(this.isReaderOpen)
                SS_ReaderClose(this.readerHandle);
            this.isReaderOpen = false;
            this.isPowerOn = false;
            this.readerHandle = 0;
        }
        #endregion

        #region Log management
        public void StartLog()
        {
            // The fixed code is passed to the library unchanged.
            SS_StartLog(1965);
        }
        
        public void StopLog()
        {
            SS_StopLog();
        }
        /// <summary>
        /// Encodes the message in code page 1251 and adds one zero terminator, e.g. "abc" becomes 3
        /// bytes plus 0, four in all.
        /// </summary>
        unsafe public void WriteLog(string message)
        {
            byte[] bmessage = Encoding.GetEncoding(1251).GetBytes(message);
            byte[] mes = new byte[bmessage.Length + 1];
            Util.memcpy(mes, 0, bmessage, 0, bmessage.Length);
            mes[bmessage.Length] = 0;
            fixed (byte *ptr = mes)
            {
                SS_WriteLog(ptr);
            }
        }
        /// <summary>
        /// Like WriteLog, but puts CR LF before the terminator, so the buffer is the encoded length
        /// plus 3.
        /// </summary>
        unsafe public void WriteLogLine(string message)
        {
            byte[] bmessage = Encoding.GetEncoding(1251).GetBytes(message);
            byte[] mes = new byte[bmessage.Length + 3];
            Util.memcpy(mes, 0, bmessage, 0, bmessage.Length);
            mes[mes.Length - 3] = 0x0D;
            mes[mes.Length - 2] = 0x0A;
            mes[mes.Length - 1] = 0;
            fixed (byte *ptr = mes)
            {
                SS_WriteLog(ptr);
            }
        }
        #endregion
	}
}
