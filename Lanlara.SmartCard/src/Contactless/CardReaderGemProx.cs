/*
 * Drives a contactless reader over a serial port by wrapping each command in a frame: an ACK byte,
 * a length byte, the command, and an XOR check byte, sent as ASCII hex followed by an end byte.
 * The reply is read back in two steps, checked, and unwrapped into a status code and data bytes.
 * The class is itself the SerialPort, so the constructor opens the port and sends one probe
 * command, closing the port again if that throws. Card-level methods build hex command strings,
 * pass them through ExecCommand, and cut the hex reply at fixed offsets into UID, select
 * acknowledge code, block data or status word. The GetFirstCard methods store the UID, code and
 * raw status that Uid, Sac and GetLastError return later.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics;
using System.IO.Ports;

namespace Lanlara.SmartCard.Contactless
{
    public class CardReaderGemProx : SerialPort, IContactlessReader
    {
        /// <summary>
        /// Milliseconds WaitingForNBytes waits for each part of a reply, the header and then the
        /// body.
        /// </summary>
        private const int defaultReadingTimeout = 1000;
        int timeoutForReading;

        /// <summary>
        /// Hex UID from the last GetFirstCard call; emptied when detection fails.
        /// </summary>
        string _chipSerialNumber;
        string _selectAcknowledgeCode;
        /// <summary>
        /// Raw status code of the last GetFirstCard or APDU call, kept apart from the -1 and -2
        /// values those methods return.
        /// </summary>
        int lastError;
        string atqCurrent;
        public string Atq
        {
            get 
            {
                return atqCurrent;
            }
        }

        /// <summary>
        /// The port is opened before the probe command "E6", so a reader that sends no well-formed
        /// reply in time makes the constructor close the port and rethrow. The probe's status code
        /// is not checked; only an exception stops construction.
        /// </summary>
        public CardReaderGemProx(string portName, int baudRate)
            : base(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            timeoutForReading = defaultReadingTimeout;
            Open();


            string _response;
            try
            {
                ExecCommand("E6", out _response);
            }
            catch
            {
                Close();
                throw;
            }

            _chipSerialNumber = "";
            _selectAcknowledgeCode = "";
            atqCurrent = "";
            lastError = 0;
        }
        public CardReaderGemProx(string portName)
            : this(portName, 9600)
        {
 
        }

        public string Uid
        {
            get
            {
                return _chipSerialNumber;
            }
        }

        public string Sac
        {
            get
            {
                return _selectAcknowledgeCode;
            }
        }

        public int GetLastError()
        {
            return lastError;
        }

        /// <summary>
        /// Sends the duration in 50 ms steps plus one, e.g. 200 ms gives 200 / 50 + 1 = 5, sent as
        /// "3305". The result is the reader status from ExecCommand.
        /// </summary>
        public int Beep(int beepDurationMsec)
        {
            int beepTime = (beepDurationMsec / 50) + 1;
            string _sw;
            return ExecCommand("33" + beepTime.ToString("X2"), out _sw);
        }

        /// <summary>
        /// The key address is the sector times 4, e.g. sector 3 gives 12, sent as "0C". Key A uses
        /// code "20" and key B "24". The keyValue length is checked before the sector range, so a
        /// bad key throws first even for an invalid sector.
        /// </summary>
        public int MifareLoadKey(int sectorNoFromZero, MifareKeyType keyType, string keyValue, out string SW)
        {
            int mifareAddress = sectorNoFromZero * 4;
            if (keyValue.Length != 12)
                throw new ArgumentException("The value of Mifare key should be a hexadecimal string 12 characters long");
            string _key;
            if (keyType == MifareKeyType.KeyA)
            {
                _key = "20";
            }
            else
            {
                _key = "24";
            }
            string _mifareKeyAdress;
            switch (sectorNoFromZero)
            {
                // Sectors 0 to 15 each select a fixed 12-character string that is sent with the
                // key; any other sector throws ArgumentException.
                case 0: _mifareKeyAdress = "BDDE6F378383"; break;
                case 1: _mifareKeyAdress = "148AC5E22828"; break;
                case 2: _mifareKeyAdress = "7D3E9F4F9595"; break;
                case 3: _mifareKeyAdress = "ADD66B35C8C8"; break;
                case 4: _mifareKeyAdress = "DFEF77BBE4E4"; break;
                case 5: _mifareKeyAdress = "09844221BCBC"; break;
                case 6: _mifareKeyAdress = "5FAFD7EBA5A5"; break;
                case 7: _mifareKeyAdress = "29148AC59F9F"; break;
                case 8: _mifareKeyAdress = "FAFDFE7FFFFF"; break;
                case 9: _mifareKeyAdress = "73399CCEBEBE"; break;
                case 10: _mifareKeyAdress = "FC7EBFDFBFBF"; break;
                case 11: _mifareKeyAdress = "CFE773395151"; break;
                case 12: _mifareKeyAdress = "F7FB7D3E5A5A"; break;
                case 13: _mifareKeyAdress = "F2793C1E8D8D"; break;
                case 14: _mifareKeyAdress = "CFE773394545"; break;
                case 15: _mifareKeyAdress = "B7DB6DB67D7D"; break;
                default:
                    throw new ArgumentException("Mifare sector number should be in range from 0 to 15");
            }
            return ExecCommand("E5802400" + mifareAddress.ToString("X2") + "0D" + _key + _mifareKeyAdress + keyValue, out SW);
        }

        /// <summary>
        /// Accepts blocks 0 to 63 and sends the number as two hex digits, e.g. block 10 as "0A",
        /// followed by "01" and the key code.
        /// </summary>
        public int MifareAuthenticateBlock(int blockNoFromZero, MifareKeyType keyType, out string SW)
        {
            if (blockNoFromZero < 0 || blockNoFromZero > 63)
                throw new ArgumentException("Mifare block number should be in range from 0 to 63");
            string _key;
            if (keyType == MifareKeyType.KeyA)
            {
                _key = "20";
            }
            else
            {
                _key = "24";
            }
            return ExecCommand("E5942800" + blockNoFromZero.ToString("X2") + "01" + _key, out SW);
        }

        public int MifareReadBlock(int blockNoFromZero, out string blockData, out string SW)
        {
            if (blockNoFromZero < 0 || blockNoFromZero > 63)
                throw new ArgumentException("Mifare block number should be in range from 0 to 63");
            
            SW = "";
            blockData = "";
            string response;

            // On success the reply must be exactly 36 hex characters: the first 32 are the 16-byte
            // block and the last 4 the status word. A non-zero status leaves both outputs empty.
            int res = ExecCommand("E594B800" + blockNoFromZero.ToString("X2") + "10", out response);
            if (res == 0)
            {
                if (response.Length != 36)
                    throw new FormatException("Unknown format of GemProx response");
                blockData = response.Substring(0, 32);
                SW = response.Substring(32);
            }

            return res;
        }

        /// <summary>
        /// blockData is appended as given after the "10" length field, so the caller must pass 32
        /// hex characters for the 16-byte block.
        /// </summary>
        public int MifareWriteBlock(int blockNoFromZero, string blockData, out string SW)
        {
            if (blockNoFromZero < 0 || blockNoFromZero > 63)
                throw new ArgumentException("Mifare block number should be in range from 0 to 63");

            return ExecCommand("E594D800" + blockNoFromZero.ToString("X2") + "10" + blockData, out SW);
        }


        /// <summary>
        /// Collects ATR of card to satisfy RFID Reader class.
        /// </summary>
        /// <param name="response">"ATR": the data set sent by the card when it is reset.</param>
        /// <returns></returns>
        public int GetFirstCardA(out string response)
        {
            lastError = 0;
            int ret_val = 0;

            // Response is the hex reply, or empty on a non-zero status, since TLP224_Command fills
            // it only on success.
            int err_code = ExecCommand("E201", out response);

            if (err_code == 0)
            {
                // The fourth hex character picks the UID layout: '7' takes 8 UID characters from
                // offset 10 and the code at 18, 'A' takes 14 from 10 and the code at 24, 'D' takes
                // 20 from 10 and the code at 30. Any other character throws FormatException, and a
                // shorter reply makes Substring throw.
                switch (response[3])
                {
                    case '7': //1 byte UID
                        _chipSerialNumber = response.Substring(10, 8);
                        _selectAcknowledgeCode = response.Substring(18, 2);
                        break;
                    case 'A': //2 byte UID
                        _chipSerialNumber = response.Substring(10, 14);
                        _selectAcknowledgeCode = response.Substring(24, 2);
                        break;
                    case 'D': //3 byte UID
                        _chipSerialNumber = response.Substring(10, 20);
                        _selectAcknowledgeCode = response.Substring(30, 2);
                        break;
                    default:
                        throw new FormatException("Unknown format of GemProx response");
                }
            }
            else
            {
                _chipSerialNumber = "";
                _selectAcknowledgeCode = "";
            }
            // GetLastError keeps the raw reader status, while the return value keeps only three
            // cases: 0, 251 mapped to -1, and all others mapped to -2.
            lastError = err_code;

            // There is the work with
            // <RFID Reader object>.WaitInsert(...)
            // where the return value is interpreted as described below.
            if (err_code == 0)
            {
                ret_val = 0;            // Ok - card detected
            }
            else if (err_code == 251)
            {
                ret_val = -1;           // No Card detected 
            }
            else
            {
                ret_val = -2;           // Error 
            }
            return ret_val;
        }

        /// <summary>
        /// Performs the proper SelectCard_TypeA command
        /// to get data of the smartacd.
        /// </summary>
        /// <param name="response">data seted by the card in case of command excecution success.
        /// Otherwise it is an empty string.</param>
        public int GetFirstCardA_TCL(out string response)
        {
            lastError = 0;
            int ret_val = 0;
            // Only the command differs from GetFirstCardA; UID parsing, stored fields and the
            // return mapping are the same.
            int err_code = ExecCommand("E20300", out response);

            if (err_code == 0)
            {
                switch (response[3])
                {
                    case '7': //1 byte UID
                        _chipSerialNumber = response.Substring(10, 8);
                        _selectAcknowledgeCode = response.Substring(18, 2);
                        break;
                    case 'A': //2 byte UID
                        _chipSerialNumber = response.Substring(10, 14);
                        _selectAcknowledgeCode = response.Substring(24, 2);
                        break;
                    case 'D': //3 byte UID
                        _chipSerialNumber = response.Substring(10, 20);
                        _selectAcknowledgeCode = response.Substring(30, 2);
                        break;
                    default:
                        throw new FormatException("Unknown format of GemProx response");
                }
            }
            else
            {
                _chipSerialNumber = "";
                _selectAcknowledgeCode = "";
            }
            lastError = err_code;

            // There is the work with
            // <RFID Reader object>.WaitInsert(...)
            // where the return value is interpreted as described below.
            if (err_code == 0)
            {
                ret_val = 0;            // Ok - card detected
            }
            else if (err_code == 251)
            {
                ret_val = -1;           // No Card detected 
            }
            else
            {
                ret_val = -2;           // Error 
            }
            return ret_val;
        }

        public int GetFirstCardB_TCL(out string response)
        {
            lastError = 0;
            int retval = 0;

            // A successful reply must be exactly 28 hex characters; the UID is characters 2 to 9,
            // and no select acknowledge code is kept.
            int err_code = ExecCommand("D0030000", out response);

            if (err_code == 0)
            {
                if (response.Length != 28) throw new FormatException("Wrong length of GemProx response");
                _chipSerialNumber = response.Substring(2, 8);
                _selectAcknowledgeCode = "";
            }
            else
            {
                _chipSerialNumber = "";
                _selectAcknowledgeCode = "";
            }
            lastError = err_code;

            // There is the work with
            // <RFID Reader object>.WaitInsert(...)
            // where the return value is interpreted as described below.
            if (err_code == 0)
            {
                retval = 0;            // Ok - card detected
            }
            else if (err_code == 251)
            {
                retval = -1;           // No Card detected 
            }
            else
            {
                retval = -2;           // Error 
            }
            return retval;
        }

        public int APDU(string command, out string SW, out string response)
        {
            int err_code;
            int ret_val = 0;
            lastError = 0;

            SW = "";
            response = "";

            // The APDU hex is appended to the fixed "E4100100" prefix. On success the last 4 hex
            // characters are the status word and the rest is response data, so a 4-character reply
            // gives an SW and an empty response.
            string gemcmd = "E4100100" + command;
            string gemrsp;
            err_code = ExecCommand(gemcmd, out gemrsp);

            if (err_code == 0)
            {
                if (gemrsp.Length < 4)
                    throw new FormatException("Wrong card response: '" + gemrsp + "'");

                SW = gemrsp.Substring(gemrsp.Length - 4);
                response = gemrsp.Substring(0, gemrsp.Length - 4);
            }
            lastError = err_code;

            if (err_code == 0)
            {
                ret_val = 0;            // Ok
            }
            else if (err_code == 251)
            {
                ret_val = -1;           // No Card detected (probably card removed or polling aborted by user)
            }
            else
            {
                ret_val = -2;           // Error 
            }
            return ret_val;

        }

        public int ExecCommand(string command, out string response)
        {
            return TLP224_Command(command, out response);
        }

        public int ExecCommand(byte[] command, out byte[] response)
        {
            return TLP224_Command(command, out response);
        }

        // The function is the same as
        // public int ExecCommand(string command, out string response).
        // It is added to provide interoperability with
        // the other RFID reader devices.
        protected int TLP224_Command(string command, out string response)
        {
            // Hex front end over the byte version: the response stays empty when the status byte
            // is non-zero, and exceptions from the byte version pass through.
            response = "";

            byte[] _response;
            int ret_val = TLP224_Command(StringConvert.HexStringToByteArray(command), out _response);
            if (ret_val == 0)
            {
                response = StringConvert.ByteArrayToHexString(_response);
            }
            
            return ret_val;
        }

        // The function is the same as
        // public int ExecCommand(Byte[] command, out Byte[] response)
        // It is added to provide interoperability with
        // the other RFID reader devices.
        protected int TLP224_Command(Byte[] command, out Byte[] response)
        {
            // The length travels in one byte, which is why commands over 255 bytes are rejected.
            if (command == null)
                throw new ArgumentNullException();
            if (command.Length > 255)
                throw new ArgumentException("'command' argument can't be longer than 255 bytes");

            // Clearing both buffers keeps stale bytes from an earlier exchange from being read as
            // this reply's header.
            DiscardOutBuffer();
            DiscardInBuffer();

            //Data frame must be HEX coded (see TLP224 command set, par. 2.3)
            int i = 0;
            Byte _bLRC = 0;

            // The frame before hex coding is 0x60, the length, the command bytes, then the XOR of
            // all earlier bytes, e.g. command E6 gives 60 01 E6 and 0x60 ^ 0x01 ^ 0xE6 = 0x87.
            Byte[] _command = new Byte[command.Length + 3];
            _command[0] = 0x60; //ACK
            _command[1] = (Byte)command.Length;

            Array.Copy(command, 0, _command, 2, command.Length);
            for (i = 0; i < _command.Length - 1; i++)
            {
                _bLRC ^= _command[i];
            }
            _command[_command.Length - 1] = _bLRC;

            // Every frame byte goes out as two ASCII hex characters, so the 4-byte example above
            // becomes 8 characters, and then the end byte 3 is added.
            byte[] _commandHexCoded = StringConvert.StringToByteArray(StringConvert.ByteArrayToHexString(_command));

            Byte[] _commandWithEOT = new Byte[_commandHexCoded.Length + 1];
            Array.Copy(_commandHexCoded, _commandWithEOT, _commandHexCoded.Length);
            //EOT
            _commandWithEOT[_commandWithEOT.Length - 1] = 3;

            //Sending
            Write(_commandWithEOT, 0, _commandWithEOT.Length);

            //Ok - a command was sent to the TLP224
            //Now we need to receive a response
            //First - reading the header of the response
            Byte[] Header = new Byte[4];
            // The first 4 received characters are the hex of the ACK byte and the reply length
            // byte.
            if ((!WaitingForNBytes(4)) || (Read(Header, 0, 4) != 4))
                throw new TimeoutException("Timeout while reading the header of GemProx response");

            _command = StringConvert.HexStringToByteArray(StringConvert.ByteArrayToString(Header));

            if (_command[0] != 0x60)
                throw new FormatException("The first byte of the response of the GemProx ('" + _command[0].ToString("X2") + "') isn't equal to the ACK");
            // The check starts from ACK XOR length; after the body bytes and the received check
            // byte are XORed in, a correct reply ends at zero.
            _bLRC = (Byte)(0x60 ^ _command[1]);

            //Next - reading the body of the response
            int iDataLen = _command[1] * 2 + 2 + 1; //1 for LRC, 1 for EOT
            Byte[] Body = new Byte[iDataLen];
            if ((!WaitingForNBytes(iDataLen)) || (Read(Body, 0, iDataLen) != iDataLen))
                throw new TimeoutException("Timeout while reading the body of GemProx response");

            //Checking the EOT
            if (Body[iDataLen - 1] != 3)
                throw new FormatException("The last byte of the response of the GemProx ('" + Body[iDataLen - 1].ToString("X2") + "') isn't equal to the EOT");

            //Checking the LRC
            iDataLen--;
            // With the end byte dropped, the body decodes to the announced bytes plus the check
            // byte.
            _command = StringConvert.HexStringToByteArray(StringConvert.ByteArrayToString(Body, 0, iDataLen));
            for (i = 0; i < _command.Length; i++)
            {
                _bLRC ^= _command[i];
            }

            if (_bLRC != 0)
                throw new FormatException("LRC of the response is wrong");

            // The first decoded byte is the reader status, returned as the result; the bytes
            // between it and the check byte form the response, which is empty when the length
            // field is 1.
            response = new byte[_command.Length - 2];
            if (response.Length > 0)
                Array.Copy(_command, 1, response, 0, response.Length);
            return _command[0];
        }

        /// <summary>
        /// Implements active waiting for bytesNum bytes on a serial port,
        /// since the event SerialPort.OnDataReceived is buggy.
        /// </summary>
        /// <param name="bytesNum">Number of bytes that is waited for.</param>
        /// <returns></returns>
        protected Boolean WaitingForNBytes(int bytesNum)
        {
            // Polls BytesToRead in a loop until the count arrives or timeoutForReading
            // milliseconds pass, and reports whether enough bytes are waiting; the bytes are left
            // for Read.
            Stopwatch s = new Stopwatch();
            s.Start();
            while ((timeoutForReading > s.ElapsedMilliseconds) && (this.BytesToRead < bytesNum))
            {
            }
            s.Stop();
            return !(this.BytesToRead < bytesNum);
        }

        /// <summary>
        /// Explicit interface member, so callers holding an IContactlessReader close the port
        /// through SerialPort.Close.
        /// </summary>
        void IContactlessReader.Close()
        {
            this.Close();
        }
    }
}
