/*
 * Wraps a native contactless reader library. Construction creates a native reader object, opens it
 * on a serial port and switches its RF unit on, keeping the handle for later calls. Close undoes
 * these steps in reverse and is also run by the finalizer; isReaderClosed makes repeated calls do
 * nothing. A static helper appends timestamped lines to a log file in the Logs folder that each
 * construction creates.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Lanlara.SmartCard.Contactless
{
    public class CardReaderUem
    {
        const int defaultReadingTimeout = 20000;

        /// <summary>
        /// Static, so it is shared by all instances and by LogFileOut, and each Initialize rewrites
        /// it with the same path.
        /// </summary>
        private static String LogPath;

        byte lastError;
        /// <summary>
        /// Native handle from CLSCRF_Create; reset to 0 after a failed Initialize and after Close.
        /// </summary>
        UInt32 readerHandle;
        /// <summary>
        /// Stays true until all three native steps of Initialize succeed, and becomes true again
        /// after Close.
        /// </summary>
        bool isReaderClosed;
        string tclHeader;
        int timeoutForReading;
        byte blockNumber;
        bool firstCommand;

        string uidCurrent;
        string sacCurrent;
        string atqCurrent;
        
        #region Dll import

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError=true)]
        unsafe static extern Int32 CLSCRF_Create(UInt32 *ppReader);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError=true)]
        unsafe static extern Int32 CLSCRF_Destroy(UInt32 *ppReader);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_OpenRS(UInt32 pReader, UInt32 dwIndex, UInt32 dwBaudrate, UInt32 dwLogFile);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_Close(UInt32 pReader);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_Mfrc_On(UInt32 pReader);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_Mfrc_Off(UInt32 pReader);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_Mfrc_Rf_Off_On(UInt32 pReader, UInt16 usDelay);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_Mfrc_Set_Rf_Mode(UInt32 pReader, byte bRfMode);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_Activate_Idle_A(UInt32 pReader, byte *pbATQ, byte *pbSAK, byte *pbUID, UInt32 *pdwUIDLength);
        
        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_DirectIO_Card(UInt32 pReader, byte *pbSendBuffer, UInt32 dwSendLength, UInt32 dwTimeout,
            byte *pbRecvBuffer, UInt32 *pdwRecvLength);

        [DllImport("Clscrfl.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        unsafe static extern Int32 CLSCRF_GetLastInternalError(UInt32 pReader, byte *pbError);
        
        #endregion Dll import

		#region Public

        public string Uid
        {
            get { return uidCurrent; }
        }

        public string Sac
        {
            get { return sacCurrent; }
        }

        public string Atq
        {
            get { return atqCurrent; }
        }

        /// <summary>
        /// Opens the reader on the given port at 9600 baud.
        /// </summary>
        public CardReaderUem(UInt32 port)
        {
			Initialize(port, 9600);
        }
        
        public CardReaderUem(UInt32 port, UInt32 baudRate)
        {
            Initialize(port, baudRate);
        }
		
        ~CardReaderUem()
        {
            Close();
        }
		
        /// <summary>
        /// Create, OpenRS and Mfrc_On run in this order, and each needs the handle from Create. A
        /// failure at any step releases what the earlier steps acquired, resets readerHandle to 0
        /// and throws ApplicationException. isReaderClosed stays true, so a later Close, including
        /// from the finalizer, does nothing.
        /// </summary>
        unsafe void Initialize(UInt32 port, UInt32 baudRate)
        {
            Int32 ret = 0;
            readerHandle = 0;
            isReaderClosed = true;
            lastError = 0;
            timeoutForReading = defaultReadingTimeout;
            tclHeader = "0A00";
            blockNumber = 0;
            firstCommand = true;
			
			// One-element array so that fixed can pin it and pass its address; the native call
			// writes the handle into reader[0], and CLSCRF_Destroy later gets the same slot.
			UInt32[] reader = new UInt32[1];
            reader[0] = 0;

            // Created before any native call, so the folder exists even if opening the reader then
            // fails.
            LogPath = AppDomain.CurrentDomain.BaseDirectory + "Logs\\";
            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }

            fixed (UInt32* readerRef = reader)
            {
                ret = CLSCRF_Create(readerRef);
                if (ret == 0)
                {
                    readerHandle = reader[0];
                }
            }

            if (ret != 0)
            {
                throw new ApplicationException("Cannot open card reader");
            }

            ret = CLSCRF_OpenRS(readerHandle, port, baudRate, 1);
            if (ret != 0)
            {
                fixed (UInt32* readerRef = reader)
                {
                    CLSCRF_Destroy(readerRef);
                }
                readerHandle = 0;
                throw new ApplicationException("Cannot open card reader");
            }

            ret = CLSCRF_Mfrc_On(readerHandle);
            if (ret != 0)
            {
                // OpenRS succeeded, so the port is closed before the object is destroyed.
                CLSCRF_Close(readerHandle);
                fixed (UInt32* readerRef = reader)
                {
                    CLSCRF_Destroy(readerRef);
                }
                readerHandle = 0;
                throw new ApplicationException("Card reader error");
            }
            
            isReaderClosed = false;
        }
        
        /// <summary>
        /// Reverses Initialize: RF off, port closed, then object destroyed. The handle is copied
        /// into an array because CLSCRF_Destroy takes its address.
        /// </summary>
        public unsafe void Close()
        {
            if (!isReaderClosed)
            {
                UInt32[] reader = new UInt32[1];
                reader[0] = readerHandle;

                CLSCRF_Mfrc_Off(readerHandle);
                CLSCRF_Close(readerHandle);

                fixed (UInt32* readerRef = reader)
                {
                    CLSCRF_Destroy(readerRef);
                    readerHandle = 0;
                }
            
                isReaderClosed = true;
            }
        }
        
        public int GetLastError()
        {
            return lastError;
        }

        public int GetFirstCardB_TCL(out string response)
        {
            response = "";
            return -2;
        }

		/// <summary>
		/// Alternates tclHeader between "0A00" and "0B00"; any other value becomes "0A00".
		/// </summary>
		private void ToggleTclHeader()
		{
			if (tclHeader == "0A00")
			{
				tclHeader = "0B00";
			}
			else
			{
				tclHeader = "0A00";
			}
		}

		#endregion Public
		
		#region Logging

		/// <summary>
		/// Appends the long time string, a comma and the message to uemcardreader.log under
		/// LogPath, creating the file if absent; any exception is swallowed, so logging never fails
		/// the caller.
		/// </summary>
		public static void LogFileOut(string message)
		{
			string logPath = LogPath + "uemcardreader.log";

			try
			{
				StreamWriter w = null;
				if (File.Exists(logPath))
				{
					w = File.AppendText(logPath);
				}
				else
				{
					w = File.CreateText(logPath);
				}

				w.WriteLine(DateTime.Now.ToLongTimeString() + ", " + message);
				w.Close();
			}

			catch (Exception){}
		}

		#endregion Logging
    }
}
