using System;
using System.Diagnostics;
using System.IO.Ports;

namespace Lanlara.SmartCard.Contactless
{
	/// <summary>
	/// Реализует интерфейс к контактлесс модулю Saturn-6000 фирмы Sankyo Electronics Corporation (Ver.002A_1)
	/// Использует интерфейс контактлесс-модуля описанный в документе SK-ICP-022-02_A3.pdf
	/// </summary>
	public class CardReaderSaturn6000 : SerialPort, IContactlessReader
	{
		/// <summary>
		/// Operation codes of the reader's packet protocol; ExecCommand puts the value into the
		/// packet and requires the reply to echo it back.
		/// </summary>
		public enum OpCodes
		{
			OpCodeSET = 0x3c, // Set paramerer command
			OpCodeGET = 0x3d, // Get parameter command
			OpCodeDO = 0x3e,  // Command send to Reader&SAM/PICC etc
		}

		const int defaultReadingTimeout = 500; // default timeout for serial port reading (ms)
		int timeoutForReading;					// timeout for serial port reading (ms)
		int lastError;							// error code of the last operation

		/// <summary>
		/// Bits 1-4 keep the LED state set by SetLeds and bits 5-7 keep the fixed port outputs; bit
		/// 0 is the beeper and is only set for the length of a Beep.
		/// </summary>
		byte Leds;						// leds and beeper conditions (in bits 0-4)

		string uidCurrent;								// UID of currently selected card
		string sacCurrent;								// SAC of currently selected card
		string atqCurrent;								// ATQ of currently selected card

		/// <summary>
		/// Returns an empty string rather than null so callers can show or compare the UID without
		/// a null check.
		/// </summary>
		public string Uid
		{
			get
			{
				if (uidCurrent == null)
				{
					return "";
				}
				return uidCurrent;
			}
		}
			
		public string Sac
		{
			get
			{
				return sacCurrent;
			}
		}
		public string Atq
		{
			get
			{
				return atqCurrent;
			}
		}

		void IContactlessReader.Close()
		{
			Close();
		}

		/// <summary>
		/// Конструктор класса, открывает и инициализирует COM-порт
		/// </summary>
		/// <param name="portName">имя устройства COM-порта</param>
		/// <param name="baudRate">скорость COM-порта (рекомендуется использовать 9600)</param>
		public CardReaderSaturn6000(string portName, int baudRate)
			: this(portName, baudRate, null)
		{
		}

		/// <summary>
		/// Конструктор класса, открывает и инициализирует COM-порт, и экран устройства (необязательно)
		/// </summary>
		/// <param name="portName">имя устройства COM-порта</param>
		/// <param name="baudRate">скорость COM-порта (рекомендуется использовать 9600)</param>
		/// <param name="startupMessage">текст, который будет выводиться на экран устройства при его инициализации (до 3-х строк, разделенных символами '\n'), или null если текст не требуется</param>
		public CardReaderSaturn6000(string portName, int baudRate, string startupMessage)
			: base(portName, baudRate, Parity.None, 8, StopBits.One)
		{
			// The port must be open before any of the setup commands below, since each one writes
			// to it and waits for a reply.
			Open();
			try
			{

			lastError = 0;
			// ExecCommand reads this value when it waits for reply bytes, so it has to be set
			// before the first command.
			timeoutForReading = defaultReadingTimeout; ; // default timeout is used for reading
			int result;

			// enable processing of contactless applications
			result = ExecSingleCommand(OpCodes.OpCodeSET, "DF4F 04 20000000");
			if (result != 0)
			{
				throw new ApplicationException("EnableApplication command error: "
					+ GetErrorMessage());
			}

			// set Fixed UID mode
			result = ExecSingleCommand(OpCodes.OpCodeSET, "DF0D 01 01");
			if (result != 0)
			{
				throw new ApplicationException("Error on SetUID: "
					+ GetErrorMessage());
			}

			// set Fixed PUPI mode
			result = ExecSingleCommand(OpCodes.OpCodeSET, "DF13 01 01");
			if (result != 0)
			{
				throw new ApplicationException("Error on SetPUPI: "
					+ GetErrorMessage());
			}

			// set permission to use port pins for outputting (pins P17-P10)
			result = ExecSingleCommand(OpCodes.OpCodeSET, "DF0A 01 01");
			if (result != 0)
			{
				throw new ApplicationException("Error on OutPortControl: "
					+ GetErrorMessage());
			}

			// assign value for Port0 (enable GE10_LED)
			result = ExecSingleCommand(OpCodes.OpCodeSET, "DF7F 01 22");
			if (result != 0)
			{
				throw new ApplicationException("OutPort: "
					+ GetErrorMessage());
			}
			Leds = 0x22;

			// if need to show startup message on LCD
			if (startupMessage != null) {

				// One line is centred on the middle row, two lines fill the top rows, and three or
				// more lines use the first three, so any text beyond the third line is dropped.
				string[] strLine = startupMessage.Split('\n');
				string[] disp = new string[3];
				switch (strLine.Length)
				{
					case 1: disp[0] = " "; disp[1] = strLine[0]; disp[2] = " "; break;
					case 2: disp[0] = strLine[0]; disp[1] = strLine[1]; disp[2] = " "; break;
					default: disp[0] = strLine[0]; disp[1] = strLine[1]; disp[2] = strLine[2]; break;
				}

				byte[] dispBytes;
				for (int i = 0; i < 3; i++)
				{
					dispBytes = StringConvert.StringToByteArray(disp[i]);

					// The buffer length uses the character count, but the copy below uses the
					// converted byte count, so the two counts have to match for the text to fit.
					byte[] str = new byte[6 + disp[i].Length];
					Array.Copy(StringConvert.HexStringToByteArray("DF54 00 11 00 C1"), str, 6);

					// The length byte covers line number, alignment, text and terminator: for
					// "ABC" it is 3 + 3 = 6.
					str[2] = (byte) (3 + dispBytes.Length); //LЛина:Номер строки(1)+Выравнивание(1)+Текст+\0(1)
					str[4] = (byte)(i+1);						//Номер строки (1, 2 или 3)

					Array.Copy(dispBytes, 0,  str, 6, dispBytes.Length);	//Текст для строки
					result = ExecSingleCommand(OpCodes.OpCodeSET, StringConvert.ByteArrayToHexString(str));
					if (result != 0)
					{
						throw new ApplicationException("LcdPresetMessages: "
							+ GetErrorMessage());
					}
				}

				// Sent after all three lines are stored, so the display does not update part way
				// through.
				result = ExecSingleCommand(OpCodes.OpCodeSET, "DF2C 01 11");
				if (result != 0)
				{
					throw new ApplicationException("LcdPresetMessages: "
						+ GetErrorMessage());
				}
			}

	
			// Every setup step ends with this DO command, and a failure throws, the same as the
			// SET steps above.
			result = ExecSingleCommand(OpCodes.OpCodeDO, "DF04 00");
			if (result != 0)
			{
				throw new ApplicationException("LoadDefaultParameters: "
					+ GetErrorMessage());
			}
			// Any later command waits up to this timeout for each part of the reply.
			timeoutForReading = defaultReadingTimeout;
			}
			catch
			{
				Close();
				throw;
			}

			// Empty strings, not null, until GetFirstCard finds a card.
			uidCurrent = "";
			sacCurrent = "";
			atqCurrent = "";
		}

		/// <summary>
		/// Выводит сообщение на LCD встроенного дисплея 
		/// </summary>
		/// <param name="message">текст, который будет выводиться на экран устройства (до 3-х строк, разделенных символами '\n'), или null если показывать текст не требуется</param>
		public void ShowMessage(string message)
		{
			int result;

			// Show user message on LCD display message
			if (message != null)
			{
				string[] strLine = message.Split('\n');
				string[] disp = new string[3];
				switch (strLine.Length)
				{
					case 1: disp[0] = " "; disp[1] = strLine[0]; disp[2] = " "; break;
					case 2: disp[0] = strLine[0]; disp[1] = strLine[1]; disp[2] = " "; break;
					default: disp[0] = strLine[0]; disp[1] = strLine[1]; disp[2] = strLine[2]; break;
				}

				byte[] dispBytes;
				for (int i = 0; i < 3; i++)
				{
					dispBytes = StringConvert.StringToByteArray(disp[i]);

					byte[] str = new byte[6 + disp[i].Length];
					Array.Copy(StringConvert.HexStringToByteArray("DF54 00 11 00 C1"), str, 6);

					str[2] = (byte) (3 + dispBytes.Length); //LЛина:Номер строки(1)+Выравнивание(1)+Текст+\0(1)
					str[4] = (byte)(i+1);						//Номер строки (1, 2 или 3)

					Array.Copy(dispBytes, 0,  str, 6, dispBytes.Length);	//Текст для строки
					result = ExecSingleCommand(OpCodes.OpCodeSET, StringConvert.ByteArrayToHexString(str));
					if (result != 0)
					{
						throw new ApplicationException("LcdPresetMessages: "
							+ GetErrorMessage());
					}
				}

				result = ExecSingleCommand(OpCodes.OpCodeSET, "DF2C 01 11");
				if (result != 0)
				{
					throw new ApplicationException("LcdPresetMessages: "
						+ GetErrorMessage());
				}
			}


			// assign value for Port0 (enable GE10_LED and beeper)
			result = ExecSingleCommand(OpCodes.OpCodeSET, "DF7F 01" + Leds.ToString("X2"));
			if (result != 0)
			{
				throw new ApplicationException("OutPort: "
					+ GetErrorMessage());
			}

			result = ExecSingleCommand(OpCodes.OpCodeDO, "DF04 00");
			if (result != 0)
			{
				throw new ApplicationException("LoadDefaultParameters: "
					+ GetErrorMessage());
			}
		}

		/// <summary>
		/// Включает звуковой сигнал 
		/// </summary>
		/// <param name="duration">длительность звукового сигнала в миллисекундах</param>
		public void Beep(int duration)
		{
			int result;
			
			Stopwatch sw = new Stopwatch();

			
			// Bit 0 drives the beeper; the stored Leds value is not changed, so the LED state
			// stays as it is.
			int UsePortsBits = Leds | 1;

			// assign value for Port0 (enable beeper)
			result = ExecSingleCommand(OpCodes.OpCodeDO, "DF7F 01" + UsePortsBits.ToString("X2"));
			if (result != 0)
			{
				throw new ApplicationException("OutPort: "
					+ GetErrorMessage());
			}
			
			// Wait
			sw.Start();
			do
			{
			} while (duration > sw.ElapsedMilliseconds);
			sw.Stop();

			// Clears bit 0 and keeps the LED bits, so only the beeper goes off.
			UsePortsBits &= 254; //1111 1110

			// assign value for Port0 (beeper off)
			result = ExecSingleCommand(OpCodes.OpCodeDO, "DF7F 01" + UsePortsBits.ToString("X2"));
			if (result != 0)
			{
				throw new ApplicationException("OutPort: "
					+ GetErrorMessage());
			}
		}

		/// <summary>
		/// Устанавливает светодиоды в заданное состояние 
		/// </summary>
		/// <param name="mask">Маска 4 младщих битов 00000BGRG для установки светодиодов и звукового сигнала , активный уровень - 1</param>
		public void SetLeds(byte mask)
		{
			mask = (byte)(mask & 0x0F);
			mask = (byte)(mask << 1);
			// Keeps bits 5-7 (for example 0x20 out of the start value 0x22) and clears the old LED
			// bits and the beeper bit.
			Leds = (byte)(Leds & 0xE0);
			Leds = (byte)(Leds | mask); 		
			   

			// assign value for Port0 (enable GE10_LED)
			int result = ExecSingleCommand(OpCodes.OpCodeDO, "DF7F 01" + Leds.ToString("X2"));
			if (result != 0)
			{
				throw new ApplicationException("OutPort: "
					+ GetErrorMessage());
			}
		}

		/// <summary>
		/// Получение кода последней ошибки.
		/// </summary>
		/// <returns>код ошибки</returns>
		public int GetLastError()
		{
			return lastError;
		}

		/// <summary>
		/// Возвращает информацию о карте, если завершено произвольное тразакционное состояние. 
		/// Полностью заполняется info.
		/// </summary>
		/// <param name="cardResponse">строка-ответ карты на предыдущую команду APDU (сама может быть пустой)</param>
		/// <returns> 
		/// 0   - карта обнаружена, информация о ней заполнена (cardResponse содержит информацию о ATR карты)
		/// -1  - карта пока не обнаружена
		/// -2   - неверный код команды или некорректный ответ считывателя
		/// </returns>
		public int GetFirstCardA(out string cardResponse)
		{
			cardResponse = "";
			int res;
			string response;
			
			res = GetFirstCard(out response);
			if (res != 0)
			{
				return res;
			}
			else if (!response.StartsWith("41") && !response.StartsWith("4D"))
			{
				return -1;
			}
			else
			{
				cardResponse = response;
				return 0;
			}
		}

		/// <summary>
		/// Возвращает информацию о TCL A карте, если завершено произвольное тразакционное состояние. 
		/// Полностью заполняется info.
		/// </summary>
		/// <param name="cardResponse">строка-ответ карты на предыдущую команду APDU (сама может быть пустой)</param>
		/// <returns> 
		/// 0   - карта обнаружена, информация о ней заполнена (cardResponse содержит информацию о ATR карты)
		/// -1  - карта пока не обнаружена
		/// -2   - неверный код команды или некорректный ответ считывателя
		/// </returns>
		public int GetFirstCardA_TCL(out string cardResponse)
		{
			cardResponse = "";
			int res;
			string response;

			res = GetFirstCard(out response);
			if (res != 0)
			{
				return res;
			}
			else if (!response.StartsWith("41"))
			{
				return -1;
			}
			else
			{
				cardResponse = response;
				return 0;
			}
		}

		/// <summary>
		/// Возвращает информацию о TCL B карте, если завершено произвольное тразакционное состояние. 
		/// Полностью заполняется info.
		/// </summary>
		/// <param name="cardResponse">строка-ответ карты на предыдущую команду APDU (сама может быть пустой)</param>
		/// <returns> 
		/// 0   - карта обнаружена, информация о ней заполнена (cardResponse содержит информацию о ATR карты)
		/// -1  - карта пока не обнаружена
		/// -2   - неверный код команды или некорректный ответ считывателя
		/// </returns>
		public int GetFirstCardB_TCL(out string cardResponse)
		{
			cardResponse = "";
			int res;
			string response;

			res = GetFirstCard(out response);
			if (res != 0)
			{
				return res;
			}
			else if (!response.StartsWith("42"))
			{
				return -1;
			}
			else
			{
				cardResponse = response;
				return 0;
			}
		}


		/// <summary>
		/// Polls for a card and stores its UID. Returns -1 when the reader reports error 5 (RF
		/// failure, no card), -2 for other reader errors, and -4 when the DF16 tag is missing.
		/// </summary>
		public int GetFirstCard(out string response)
		{
			string inputTags;
			int result = ExecSingleCommand(OpCodes.OpCodeDO, "DF7E 01 04", out inputTags);
			response = "";

			if (result != 0)
			{
				if (lastError == 5)
				{
					return -1;
				}
				return -2;
			}

			response = Tlv.GetValue(inputTags, "DF16");
			if (response == null)
			{
				return -4;
			}

			// Uses the DF0D UID when there is one and falls back to the DF13 PUPI; these are the
			// two fixed modes set in the constructor. The result can be null if neither tag is
			// present.
			uidCurrent = Tlv.GetValue(inputTags, "DF0D");
			if (uidCurrent == null)
			{
				uidCurrent = Tlv.GetValue(inputTags, "DF13");
			}

			sacCurrent = "";
			atqCurrent = "";

			return 0;

		}

		
		/// <summary>
		/// Выполняет произвольную команду APDU для первой найденной карты.
		/// </summary>
		/// <param name="SW">Статус обработки результата</param>
		/// <param name="response">строка-ответ карты</param>
		/// <returns> 
		/// 0  - команда APDU выполнена успешно
		/// -1 - карта не обнаружена
		/// -2 - плохая карта или выпала 
		/// -3 - неверный формат управляющего байта
		/// -4 - некорректный ответ считывателя
		/// </returns>
		public int APDU(string command, out string SW, out string response)
		{
			string inputTags;
			string requestTags = "DF11";
			SW = "";
			response = "";

			command = command.Replace(" ", "");
			int length = command.Length;
			if ((length & 1) != 0) // not an even number of chars?
			{
				return -3; 
			}
			length /= 2;
			// The length is BER-style: under 128 it takes one byte, under 256 it is 81 plus one
			// byte, otherwise 82 plus two bytes. For example, 200 bytes gives "81C8".
			if (length < 128)
			{
				requestTags += length.ToString("X2");
			}
			else if (length < 256)
			{
				requestTags += "81" + length.ToString("X2");
			}
			else
			{
				requestTags += "82" + length.ToString("X4");
			}

			requestTags += command;

			int result = ExecSingleCommand(OpCodes.OpCodeDO, requestTags, out inputTags);

			if (result != 0)
			{
				if (lastError == 5)
				{
					return -1;
				}
				return -2;
			}

			inputTags = Tlv.GetValue(inputTags, "DF11");

			if (inputTags == null)
			{
				return -4;
			}

			// The last 4 hex characters are the status word SW1SW2, and everything before them is
			// data. A reply shorter than 4 characters would throw here.
			SW = inputTags.Substring(inputTags.Length - 4);
			response = inputTags.Substring(0, inputTags.Length - 4);
			return 0;
		}

		/// <summary>
		/// Загружает ключ Mifare в энергонезависимую память считывателя.
		/// </summary>
		/// <param name="sectorNoFromZero">номер сектора, для которого предназначается ключ</param>
		/// <param name="keyType">тип загружаемого ключа (A или B)</param>
		/// <param name="keyValue">значение загружаемого ключа (должно содержать 12 шестнадцатиричных цифр, для ключа по умолчанию - "FFFFFFFFFFFF")</param>
		/// <returns> 
		/// Ноль – всегда
		/// -2 - неверный формат информации в управляющем байте
		/// Возвращаются ошибки модуля
		/// </returns>
		public int MifareLoadKey(int sectorNoFromZero, MifareKeyType keyType, string keyValue)
		{
			// Only the length is checked; hex content is not checked here.
			if (keyValue.Length != 12)
			{
				throw new ArgumentException(
                    "The value of Mifare key should be a hexadecimal string 12 characters long");
			}

			string keyTypeString; // 0 or 4, 0 - Key A, 4 - key B

			if (keyType == MifareKeyType.KeyA)
			{
                keyTypeString = "00";
			}
			else
			{
                keyTypeString = "04";
			}

            string defaultKeyValue = "FFFFFFFFFFFF";

			string requestTags = "DF78 0FA9" + keyTypeString + sectorNoFromZero.ToString("X2") + defaultKeyValue + keyValue;
            
            string responseTags;
			int result = ExecSingleCommand(OpCodes.OpCodeDO, requestTags, out responseTags);

			if (result != 0)
			{
				return -2;
			}

			return 0;
		}

		/// <summary>
		/// Пытается произвести аутентификацию карты Mifare с помощью ключа загруженного ранее в 
		/// энергонезависимую память считывателя
		/// </summary>
		/// <param name="blockNoFromZero">номер блока памяти карты, к которому мы хотим получить доступ, от 0 до 63</param>
		/// <param name="keyType"> 
		/// тип ключа, которым мы хотим пользоваться для аутентификации:
		/// 0 - KEY A
		/// 4 - KEY B
		/// </param>
		/// <returns> 
		/// Ноль - команда выполнена успешно
		/// -1 - карта не обнаружена
		/// -2 - неверный формат информации в управляющем байте
		/// Возвращаются ошибки модуля
		/// </returns>
		public int MifareAuthenticateBlock(int blockNoFromZero, MifareKeyType keyType)
		{
			if (blockNoFromZero < 0 || blockNoFromZero > 63)
			{
				throw new ArgumentException("Mifare block number should be in range from 0 to 63");
			}

			string responseTags;
			string requestTags;
			string keyTypeString; // 0 or 4, 0 - Key A, 4 - key B

			int sector = blockNoFromZero / 4;

			if (keyType == MifareKeyType.KeyA)
			{
				keyTypeString = "00";
			}
			else
			{
                keyTypeString = "04";
			}

			requestTags = "DF78 04B0" + keyTypeString + "00" + sector.ToString("X2");
			
			int result = ExecSingleCommand(OpCodes.OpCodeDO, requestTags, out responseTags);

			if (result != 0)
			{
				return -2;
			}
          
			return 0;
		}

		/// <summary>
		/// Читает 16 байт данных с карты Mifare по заданному номеру блока после успешной аутентификации карты
		/// </summary>
		/// <param name="blockNoFromZero">номер блока памяти карты, к которому мы хотим получить доступ, от 0 до 63</param>
		/// <param name="blockData">данные, прочитанные с карты</param>
		/// <returns>
		/// Ноль - команда выполнена успешно
		/// -1 - карта не обнаружена
		/// -2 - неверный формат информации в управляющем байте
		/// Возвращаются ошибки модуля
		/// </returns>
		public int MifareReadBlock(int blockNoFromZero, out string blockData)
		{
			if (blockNoFromZero < 0 || blockNoFromZero > 63)
			{
				throw new ArgumentException("Mifare block number should be in range from 0 to 63");
			}

			blockData = "";

			string responseTags;
			string requestTags = "DF78 02A5" + blockNoFromZero.ToString("X2");
			

			int result = ExecSingleCommand(OpCodes.OpCodeDO, requestTags, out responseTags);
			if (result != 0)
			{
				return -2;
			}
						
			if (responseTags.Length != 40)
			{
				lastError = 0xFF; // response error
				return -2;
			}
			else
			{
				blockData = responseTags.Substring(0x8);
				return 0;
			}	   
		}

		/// <summary>
		/// Записывает 16 байт данных на карту Mifare по заданному номеру блока после успешной аутентификации карты
		/// </summary>
		/// <param name="blockNoFromZero">номер блока памяти карты, к которому мы хотим получить доступ, от 0 до 63</param>
		/// <param name="blockData">данные для записи</param>
		/// <returns>
		/// Ноль - команда выполнена успешно
		/// -1 - карта не обнаружена
		/// -2 - неверный формат информации в управляющем байте
		/// Возвращаются ошибки модуля
		/// </returns>
		public int MifareWriteBlock(int blockNoFromZero, string blockData)
		{
			if (blockNoFromZero < 0 || blockNoFromZero > 63)
			{
				throw new ArgumentException("Mifare block number should be in range from 0 to 63");
			}

			string responseTags;
			string requestTags = "DF78 12A6" + blockNoFromZero.ToString("X2") + blockData;

            int result = ExecSingleCommand(OpCodes.OpCodeDO, requestTags, out responseTags);

            if (result != 0)
            {
                return -2;
            }

            return 0;
		}

		#region Internal Methods
		/// <summary>
		/// Returns 0 on success, with the FF01 value in response. On failure it returns lastError:
		/// 253 for FF02, 252 for polling error DF68 inside FF03, the reader's own code from the tag
		/// under FF03 that echoes the request's first tag, 1000+n for a NAK, and 255 for anything
		/// it cannot parse.
		/// </summary>
		public int ExecSingleCommand(OpCodes opc, string tag, out string response)
		{
			lastError = 0;
			response = null;

			// Retrieve response tags ####################################################
			int result;
			string outputTags;
			// Exceptions from ExecCommand, such as a timeout or a format error, are not caught
			// here and reach the caller.
			result = ExecCommand(opc, tag, out outputTags);

			if (result != 0)
			{
				// ExecCommand put to lastError (negative codes for response format error)
				return lastError;
			}

			// Verify that we didn't get an error from card
			try
			{
				string tagvalue;

				// Get out OK from CardDriverOut
				tagvalue = Tlv.GetValue(outputTags, "FF01");

				if (tagvalue != null)
				{
					response =  tagvalue;
					return lastError;
				}


				// Get out ERROR1 from CardDriverOut
				tagvalue = Tlv.GetValue(outputTags, "FF02");
				if (tagvalue != null)
				{
					lastError = 253; // Unsupported Tag
					return lastError;
				}

				// Get out Error2
				outputTags = Tlv.GetValue(outputTags, "FF03");
				if (outputTags != null)
				{
					tagvalue = Tlv.GetValue(outputTags, "DF68");
					if (tagvalue != null)
					{
						lastError = 252; // Error of polling
						return lastError;
					}
					else
					{
						// A detailed error from the reader
						tagvalue = Tlv.GetValue(outputTags, Tlv.ExtractTag(tag));

						if (tagvalue != null)
						{
							lastError = StringConvert.HexStringToIntBigEndian(tagvalue);
							return lastError;
						}		
					}						
				}			
			}
			catch
			{
			}

			lastError = 255; // Format error of the response
			return lastError;
		}

        public int ExecSingleCommand(OpCodes opc, string tag)
		{
            string response;
            
            return ExecSingleCommand(opc, tag, out response);
		}

		
		/// <summary>
		/// Frame layout: STX, length (1-3 bytes), unit, opcode, tags, CRC, ETX. The length counts
		/// the whole frame, including its own bytes.
		/// </summary>
		public int ExecCommand(OpCodes opc, string tagList, out string response)
		{
			// Check input opcode, convert string of tags in bytes array ######################
			byte[] tagsData = StringConvert.HexStringToByteArray(tagList);

			// Prepare the packet from PCD to reader #########################################
			// Length = STX + OPCODE + UNIT + INPUT-TAGS + CRC + ETX (bytes of Length are added below)
			int bufferLen = 1 +      1  +    1   +   tagsData.Length + 1 + 1;

			if (tagList == null)
			{
				throw new ArgumentNullException();
			}

			// discard all data remaining in the port buffers
			DiscardOutBuffer();
			DiscardInBuffer();

			int lengthBytes;
			if (bufferLen + 1 < 128)
			{
				lengthBytes = 1;
			}
			else if (bufferLen + 2 < 256)
			{
				lengthBytes = 2;
			}
			else
			{
				lengthBytes = 3;
			}

			bufferLen += lengthBytes; // we need to add number of bytes for Length

			byte[] commandBuffer = new byte[bufferLen];

			commandBuffer[0] = 0x02; // STX
			switch (lengthBytes)
			{
				case 1:
					commandBuffer[1] = (byte)bufferLen;
					break;
				case 2:
					commandBuffer[1] = 0x81;
					commandBuffer[2] = (byte)bufferLen;
					break;
				default:
					commandBuffer[1] = 0x82;
					commandBuffer[2] = (byte)(bufferLen >> 8);
					commandBuffer[3] = (byte)(bufferLen & 0xff);
					break;		
			}

			int commandBufferIndex = 1 + lengthBytes;

			response = ""; // response will store data sent over serial port

			commandBuffer[commandBufferIndex++] = 0x00; // Unit#
			commandBuffer[commandBufferIndex++] = (byte)opc; // OpCode

			Util.memcpy(commandBuffer, commandBufferIndex, tagsData, 0, tagsData.Length);
			commandBufferIndex += tagsData.Length;

			int i;
			// Calculate CRC, it's an XOR of all preceding bytes
			byte crc = 0;			
			// The CRC is the XOR of every byte from STX through the tags, so it does not include
			// itself or ETX.
			for (i = 0; i < commandBufferIndex; i++)
			{
				crc ^= commandBuffer[i];
			}

			commandBuffer[commandBufferIndex++] = crc;
			commandBuffer[commandBufferIndex++] = 0x03; // ETX

			LogFileOut("Command: " + StringConvert.ByteArrayToHexString(commandBuffer));

			// Write data to serial port
			Write(commandBuffer, 0, commandBuffer.Length);


			// Start handling response
			byte[] serialPortData = new byte[1024];

			// Read first 7 bytes, they contain a valid ACK packet or the begining of
			// a valid PCD response 
			if (!WaitingForNBytes(7) || // check if 7 bytes are ready within timeout
				Read(serialPortData, 0, 7) != 7)  // Read 7 bytes from serial port buffer to localBuffer
			{
				throw new TimeoutException("Timeout while reading ACK");
			}

			// Verify ACK packet
			if (serialPortData[0] != 0x02 ||
				   (serialPortData[1] != 0x08 && serialPortData[1] != 0x07))
			{
				throw new FormatException(
					"Incorrect header of the ACK-packet ('" + StringConvert.ByteArrayToHexString(serialPortData, 0, 2) + "')");
			}
			// if it's ACK packet then it has 8 bytes and we haven't read the last one yet
			if (serialPortData[1] == 0x08)
			{
				// Read one more byte to check the ending of ACK packet
				if (!WaitingForNBytes(1) ||
					Read(serialPortData, 7, 1) != 1)
				{
					throw new TimeoutException(
						"Timeout while reading ACK-packet last byte");
				}
			}
			// verify that UnitNumber is 0
			if (serialPortData[2] != 0x00)
			{
				throw new FormatException(
					"Wrong UnitNumber in the ACK-packet ('" + StringConvert.ByteArrayToHexString(serialPortData, 2, 1) + "')");
			}

			byte responseLength = serialPortData[1];

			// Verify OpCode
			if (responseLength == 0x7)
			{
				// if packet contains NAK then OpCode should be 0x15
				if (serialPortData[3] != 0x15)
				{
					throw new FormatException(
						"Wrong OPCODE in the NAK-packet ('" + StringConvert.ByteArrayToHexString(serialPortData, 3, 1) + "')");
				}
			}
			else
			{
				// if it's ACK packet then OpCode should be equal to initial one
				if (serialPortData[3] != (byte)opc)
				{
					throw new FormatException(
						"Wrong OPCODE in the ACK-packet ('" + StringConvert.ByteArrayToHexString(serialPortData, 3, 1) + "')");
				}
			}

			// In a NAK, byte 4 holds the NAK reason and not a CRC; it is saved for the error code
			// below.
			byte dataCRC = serialPortData[4]; // save CRC for later comparison

			// Verify ACK packet CRC
			crc = 0;
			// The XOR runs over every byte before ETX, including the CRC byte, so a correct packet
			// gives 0.
			for (i = 0; i < serialPortData[1] - 1; i++)
			{
				crc ^= serialPortData[i]; // calculate packet CRC (XOR of all preceding bytes excluding ETX)
			}
			if (crc != 0)
			{
				// calculated CRC is wrong
				throw new FormatException(
					"Wrong CRC in the ACK-packet");
			}

			// Verify ACK packet ETX
			if (serialPortData[serialPortData[1] - 1] != 0x03)
			{
				throw new FormatException(
					"Wrong value of ETX ('" + StringConvert.ByteArrayToHexString(serialPortData, serialPortData[1] - 1, 1) + "')");
			}

			int dataLength;

			// Is it NAK ?
			if (serialPortData[3] == 0x15)
			{
				// assign the error code
				lastError = 1000 + dataCRC; // that code contains an error in accordance with documentation
				return -2;
			}

			// read first two bytes of PCD response packet
			if (!WaitingForNBytes(2) || // check if 2 bytes are in serial port buffer within specified timeout
				Read(serialPortData, 0, 2) != 2) // read 2 bytes from serial port buffer
			{
				throw new TimeoutException(
					"Timeout while reading first 2 bytes of PCD response");
			}

			// store in response initial data sent from PCD for debugging purpose
			string debugData = StringConvert.ByteArrayToHexString(serialPortData, 0, 2);

			// The CRC starts with STX and the first length byte, because those were already read
			// into the buffer that the body read will overwrite.
			crc = (byte)(0x2 ^ serialPortData[1]); // for calculating CRC of PCD response

			// Verify first 2 bytes of PCD response
			if (serialPortData[0] != 0x02 ||
				serialPortData[1] > 0x82)
			{
				throw new FormatException(
					"Incorrect header of the PCD response ('"
					+
					StringConvert.ByteArrayToHexString(serialPortData, 0, 2)
					+
					"')"
					);
			}

			// Is there one byte forensic?
			if (serialPortData[1] < 0x80)
			{
				dataLength = serialPortData[1] - 2;
			}
			else
			{
				// how many bytes of length information we still need?
				int lengthBytesForTail = serialPortData[1] & 0x0f;
				if (!WaitingForNBytes(lengthBytesForTail) ||
					Read(serialPortData, 0, lengthBytesForTail) != lengthBytesForTail)
				{
					throw new TimeoutException(
						"Timeout while reading second part of PCD response");
				}

				debugData += StringConvert.ByteArrayToHexString(serialPortData, 0, lengthBytesForTail);

				for (int j = 0; j < lengthBytesForTail; j++)
				{
					crc ^= serialPortData[j];
				}

				if (lengthBytesForTail == 1)
				{
					// The remaining length is the total minus STX and two length bytes for 81 xx,
					// or minus four bytes for 82 xx xx.
					dataLength = serialPortData[0] - 3;
				}
				else
				{
					dataLength = serialPortData[0] * 256 + serialPortData[1] - 4;
				}
			}

			byte[] inputData = new byte[dataLength];

			// Read the body of a response packet and CRC + ETX
			// and check that we have the entire packet already
			if (!WaitingForNBytes(dataLength) ||
				Read(inputData, 0, dataLength) != dataLength)
			{
				throw new TimeoutException(
					"Timeout while reading body of PCD response");
			}

			debugData += StringConvert.ByteArrayToHexString(inputData, 0, dataLength);

			// Count CRC
			for (i = 0; i < dataLength - 1; i++)
			{
				crc ^= inputData[i];
			}

			// Verify calculated CRC
			if (crc != 0)
			{
				throw new FormatException("Wrong CRC in PCD response");
			}

			// Verify OpCode in response
			if (inputData[1] != (byte)opc)
			{
				throw new FormatException(
					"Wrong OPCODE in the PCD response ('"
					+
					StringConvert.ByteArrayToHexString(inputData, 1, 1)
					+
					"')"
					);
			}

			// Verify ETX
			if (inputData[dataLength - 1] != 0x03)
			{
				throw new FormatException(
					"Wrong value of ETX ('"
					+
					StringConvert.ByteArrayToHexString(inputData, dataLength - 1, 1)
					+
					"') in PCD response"
					);
			}


			// Unit, opcode, CRC and ETX are removed, so only the TLV tags are returned, as hex.
			response = StringConvert.ByteArrayToHexString(inputData, 2, dataLength - 2 - 2);

			LogFileOut("Response: " + debugData);

			
			return 0; // Everything well let's return...
		}

		/// <summary>
		/// Получает текстовое описание последней ошибки, произошедшей во время выполнения финансовой транзакции.
		/// </summary>
		/// <returns>текстовое описание последней ошибки произошедшей во время выполнения финансовой транзакции.</returns>
		public string GetErrorMessage()
		{
			return GetErrorMessage(lastError);
		}

		public string GetErrorMessage(int errCode)
		{
			string tagValue;

			switch (errCode)
			{
				case 0:  tagValue = "Successful operation"; break;
				case 1:  tagValue = "Parameter is not supported"; break;
				case 2:  tagValue = "Requested parameter is out of scope"; break;
				case 3:  tagValue = "Unable to write to the PCD Nonvolatile memory"; break;
				case 4:  tagValue = "Unable to read from the PCD Nonvolatile memory"; break;
				case 5:  tagValue = "RF failure (without PCD Error Recovery Sequence)"; break;
				case 6:  tagValue = "Collision detected - More than one PICC in the RF Field"; break;
				case 7:  tagValue = "RF failure after PCD Error Recovery Sequence"; break;
				case 10: tagValue = "PICC Data length overflow (Greater than 300 Bytes)"; break;
				case 11: tagValue = "Hercules Error Code"; break;
				case 12: tagValue = "SAM/Contact general failure"; break;
				case 13: tagValue = "SAM not present"; break;
				case 14: tagValue = "SAM not active"; break;
				case 15: tagValue = "SAM Protocol error (Only in PCD control)"; break;
				case 16: tagValue = "Missing Parameter"; break;
				case 17: tagValue = "Application Disabled"; break;
				case 18: tagValue = "Sub-Scheme Disabled"; break;
				case 19: tagValue = "Index not found (for Indexed Objects)"; break;
				case 20: tagValue = "PKI Storage Error"; break;
				case 21: tagValue = "Hash doesn't match for a public key"; break;
				case 22: tagValue = "AID length error (index field)"; break;
				case 23: tagValue = "Data field length error (within indexed objects)"; break;
				case 24: tagValue = "EMV Transaction Terminated"; break;
				case 25: tagValue = "Setup Error: The PCD failed during setup"; break;

				case 0xFC: tagValue = "Error of polling"; break;
				case 0xFD: tagValue = "Unsupported Tag"; break;
				case 0xFE: tagValue = "Unknown Error"; break;
				case 0xFF: tagValue = "Response of the reader has wrong format"; break;

				// NAK codes are stored as 1000 plus the reason byte, so they cannot overlap with
				// the reader's own error codes.
				case (1000 + 0x01): tagValue = "NAK received: STX is missing"; break;
				case (1000 + 0x02): tagValue = "NAK received: ETX is missing"; break;
				case (1000 + 0x03): tagValue = "NAK received: Invalid LRC"; break;
				case (1000 + 0x04): tagValue = "NAK received: Message length error"; break;
				case (1000 + 0x05): tagValue = "NAK received: Unknown OPCODE"; break;
				case (1000 + 0x06): tagValue = "NAK received: Wrong TLV Structure"; break;
				case (1000 + 0x07): tagValue = "NAK received: TLV Tag Data length overflow (Greater than 900 Bytes)"; break;
				case (1000 + 0x08): tagValue = "NAK received: Serial Buffer overflow (Grater than 950 Bytes)"; break;
				case (1000 + 0x09): tagValue = "NAK received: Too many instructions per DO command (More than one instruction)"; break;
				

				default: tagValue = "Unknown Error"; break;
			}

			return tagValue;
		}

		#endregion Internal Methods

		/// <summary>
		/// Busy-waits until bytesNum bytes are buffered or timeoutForReading runs out, and returns
		/// false if they have not all arrived.
		/// </summary>
		protected bool WaitingForNBytes(int bytesNum)
		{
			Stopwatch sw = new Stopwatch();


			// Wait
			sw.Start();
			do
			{
			} while (timeoutForReading > sw.ElapsedMilliseconds && BytesToRead < bytesNum);
			sw.Stop();
			
			if (BytesToRead < bytesNum)
			{
				return false;
			}
			return true;
		}
		
		protected void LogFileOut(string s)
		{
		}
	}
}
