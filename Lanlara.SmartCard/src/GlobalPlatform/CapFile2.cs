using System;
using System.Runtime.CompilerServices;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlara.SmartCard.GlobalPlatform
{
	/// <summary>
	/// Reads CAP components out of the ZIP archive into one loading buffer and takes the package
	/// AID and applet AIDs from the header and applet components.
	/// </summary>
	public class CapFile2
	{
		const string ComponentHeader = "header.cap";
		const string ComponentDirectory = "directory.cap";
		const string ComponentImport = "import.cap";
		const string ComponentApplet = "applet.cap";
		const string ComponentClass = "class.cap";
		const string ComponentMethod = "method.cap";
		const string ComponentStaticField = "staticfield.cap";
		const string ComponentExport = "export.cap";
		const string ComponentConstantPool = "constantpool.cap";
		const string ComponentReferenceLocation = "reflocation.cap";
		const string ComponentDescriptor = "descriptor.cap";
		/// <summary>
		/// These are indexes into stringFileNamesList and componentsBitMap; the order has to stay
		/// the same as in FillComponentsList.
		/// </summary>
		public enum ComponentNumbers : byte
		{
			NumberComponentHeader = 0,
			NumberComponentDirectory = 1,
			NumberComponentImport = 2,
			NumberComponentApplet = 3,
			NumberComponentClass = 4,
			NumberComponentMethod = 5,
			NumberComponentStaticField = 6,
			NumberComponentExport = 7,
			NumberComponentConstantPool = 8,
			NumberComponentReferenceLocation = 9,
			NumberComponentDescriptor = 10
		}
		public enum ComponentBits : short
		{
			BitComponentHeader = 0x0001,
			BitComponentDirectory = 0x0002,
			BitComponentImport = 0x0004,
			BitComponentApplet = 0x0008,
			BitComponentClass = 0x0010,
			BitComponentMethod = 0x0020,
			BitComponentStaticField = 0x0040,
			BitComponentExport = 0x0080,
			BitComponentConstantPool = 0x0100,
			BitComponentReferenceLocation = 0x0200,
			BitComponentDescriptor = 0x0400
		}

		string _capFileName;							// CAP file name 
        ZipFile _capFile;                          // ZIP file contains CAP file components
        ZipFile _capStream;

		MemoryStream capMemoData;						// packet without original componentsMemory data 
		MemoryStream memoStream;						// same data as above only in MemoryStream type
		string []     stringFileNamesList;				// components names list in string arrance
		short[]       componentsBitMap;					// components bits in short array

		byte[] packageAid;								// "package" component: package AID
		byte[][] appletAid;								// "applet" component: applettes AIDs
		byte appletAmount;								// "applet" component: applettes amount

		bool headerParsed;								// flag indicates header.cap pasred
		bool appletParsed;								// flag indicates applet.cap parsed

		public enum ErrorCodes : short
		{
			NoError = 0,
			FileClosed = 1,
			WrongParams = 2,
			OpenUnpackedFileError = 3,
			ReadUnpackedFileError = 4,
			BufferOverflow = 5,
			WrongHeaderComponent = 6,
			WrongAppletComponent = 7,
			UnknownError = 8
		}

        public CapFile2()
        {
			capMemoData = null;		
			memoStream = null;

			// package aid
			packageAid = new byte[20];

			// applets aid
			appletAid = new byte[256][];
			for (int i = 0; i < 256; i++)
			{
				appletAid[i] = new byte[20];
			}

			FillComponentsList();
		}

		/// <summary>
		/// Открытие CAP файла.
		/// </summary>
		/// <param name="fileName">путь к CAP файлу</param>
		public void Open(string fileName)
		{
            _capFileName = fileName;

            // Opens the ZIP straight away, so a bad path throws here.
            ResetCapStream();
		}

		/// <summary>
		/// Закрытие открытого в настоящий момент CAP файла.
		/// </summary>
		public void Close()
		{
            if (_capFile != null)
            {
                _capFile.Close();
                _capFile = null;
            }

            headerParsed = false;
            appletParsed = false;

			if (capMemoData != null)
			{
				capMemoData = null;
			}

			if (memoStream != null)
			{
                memoStream.Close();
				memoStream = null;
			}
		}

		/// <summary>
		/// Чтение данных для загрузки на смарт-карту из CAP файлa.
		/// </summary>
		/// <param name="componentsList">
		/// список компонентов, информация которых должна быть загружена на смарт-карту
		/// </param>
		/// <returns>
		/// код ошибки.
		/// </returns>
		public short ReadDataForLoading(byte[] componentsList)
		{
			short Result = (short) ErrorCodes.NoError;

			short flags = 0; // same as flags in SCP structure: bitmask of unpacked components

            memoStream = new MemoryStream();

			try
			{
                for (int i = 0; i < componentsList.Length; i++)
				{
					string componentFileName = stringFileNamesList[componentsList[i]];

					byte[] buffer = null;

                    // Opens the archive again for each component, closing the previous ZipFile.
                    ResetCapStream();

                    foreach (ZipEntry entry in _capFile)
                    {
                        if (entry.IsFile && Path.GetFileName(entry.Name).ToLower() == componentFileName)
                        {
                            // file was opened - reading file data
                            try
                            {
                                buffer = Util.ReadToEnd(_capFile.GetInputStream(entry));
                            }
                            catch
                            {
                                throw new CapfileException((short)ErrorCodes.ReadUnpackedFileError,
                                    string.Format("Cannot read entry '{0}'", componentFileName));
                            }

                            // write data to MemoryStream
                            memoStream.Write(buffer, 0, buffer.Length);

                            // set bit for current component
                            flags |= componentsBitMap[i];

                            break;
                        }
                    }

					// check header component for loading components
					if (componentsList[i] == (byte)ComponentNumbers.NumberComponentHeader)
					{
						// parse it
						if (!ParseHeaderComponent(ref buffer, 0, buffer.Length))
						{
							throw new CapfileException((short)ErrorCodes.WrongHeaderComponent,
								string.Format("Cannot parse entry '{0}'", componentFileName));
						}
					}
					else // Check applet component for loading components
					if (componentsList[i] == (short) ComponentNumbers.NumberComponentApplet && buffer != null)
					{
						if (!ParseAppletComponent(ref buffer, 0, buffer.Length))
						{
							throw new CapfileException((short)ErrorCodes.WrongAppletComponent,
								string.Format("Cannot parse entry '{0}'", componentFileName));
						}
					}
				}
                //catch exception because reading components can deal with ZIP exceptions (cascade exceptions)
                //and bit cascade try-catch constructions are too similar with cascade if-statements
			} 
			catch (CapfileException CE)
			{
				Result = CE.errorCode;
			}
			catch (Exception)
			{
				Result = (short) ErrorCodes.UnknownError;
			}

			// The data is in memoStream, so the archive is closed here (LoadPacket never calls Close).
			if (_capFile != null)
			{
				_capFile.Close();
				_capFile = null;
			}

			return (Result);
		}

		/// <summary>
		/// Получение размера загруженных данных в памяти.
		/// </summary>
		/// <returns>размер загруженных данных</returns>
		public int GetDataForLoadingLength()
		{
			if (memoStream == null)
			{
				return 0;
			}

			return (int)memoStream.Length;
		}

		/// <summary>
		/// Получение загруженных данных с памяти.
		/// </summary>
		/// <returns>загруженные данные</returns>
		public byte[] GetDataForLoading()
		{
			if (memoStream == null)
			{
				return null;
			}

			memoStream.Position = 0;
			return memoStream.ToArray();
		}

		/// <summary>
		/// Получение AID пакета у CAP файла.
		/// </summary>
		/// <returns>AID пакета</returns>
		public byte[] GetPacketAID()
		{
			return packageAid;
		}

		/// <summary>
		/// Получение количества аплетов в CAP файле.
		/// </summary>
		/// <returns>количество аплетов</returns>
		public int GetAppletAidAmount()
		{
			return appletAmount;
		}

		/// <summary>
		/// Получение AID аплета по порядковому номеру.
		/// </summary>
		/// <param name="index">порядковый номер аплета</param>
		/// <returns>AID аплета</returns>
		public byte[] GetAppletAidByIndex(byte index)
		{
			return appletAid[index];
		}

        //Private

		private void FillComponentsList()
		{
			stringFileNamesList = new string[11];
			stringFileNamesList[0] = ComponentHeader;
			stringFileNamesList[1] = ComponentDirectory;
			stringFileNamesList[2] = ComponentImport;
			stringFileNamesList[3] = ComponentApplet;
			stringFileNamesList[4] = ComponentClass;
			stringFileNamesList[5] = ComponentMethod;
			stringFileNamesList[6] = ComponentStaticField;
			stringFileNamesList[7] = ComponentExport;
			stringFileNamesList[8] = ComponentConstantPool;
			stringFileNamesList[9] = ComponentReferenceLocation;
			stringFileNamesList[10] = ComponentDescriptor; 

			componentsBitMap = new short[11];
			componentsBitMap[0] = (short)ComponentBits.BitComponentHeader;
			componentsBitMap[1] = (short)ComponentBits.BitComponentDirectory;
			componentsBitMap[2] = (short)ComponentBits.BitComponentImport;
			componentsBitMap[3] = (short)ComponentBits.BitComponentApplet;
			componentsBitMap[4] = (short)ComponentBits.BitComponentClass;
			componentsBitMap[5] = (short)ComponentBits.BitComponentMethod;
			componentsBitMap[6] = (short)ComponentBits.BitComponentStaticField;
			componentsBitMap[7] = (short)ComponentBits.BitComponentExport;
			componentsBitMap[8] = (short)ComponentBits.BitComponentConstantPool;
			componentsBitMap[9] = (short)ComponentBits.BitComponentReferenceLocation;
			componentsBitMap[10] = (short)ComponentBits.BitComponentDescriptor;
		}
		   
		/// <summary>
		/// Parses only once: later calls return true and leave packageAid unchanged. The layout is
		/// tag 1, a 2-byte big-endian size, magic bytes DECAFFED, and the AID length at offset 12
		/// followed by the AID at 13.
		/// </summary>
		private bool ParseHeaderComponent(ref byte[] inputData, int startOffset, int dataLength)
		{
		    if (headerParsed)
		    {
		        return true;
		    }


		    int componentSize = 0;

            // CAP header magic signature
            byte[] magicHeader = new byte[]{0xDE, 0xCA, 0xFF, (byte)0xED };

            packageAid[0] = 0;   // set package aid length to zero

            // Check header's array length
			if (dataLength < 17 ||
                inputData.Length < dataLength)
			{
                return false;
			}

            // Validate component size
			componentSize = (inputData[startOffset + 1] * 256) + inputData[startOffset + 2];
			// The size field does not count the tag and size bytes themselves, so it must equal
			// the data length minus 3.
			if (componentSize != (dataLength - 3) ||
				(Util.memcmp(inputData, startOffset + 3, magicHeader, 0, magicHeader.Length) != 0) ||
				inputData[startOffset + 0] != 1)
			{
                return false;
			}

            //validate length of package AID
            if (inputData[startOffset + 12] < APDU.MinLengthAID || inputData[startOffset + 12] > APDU.MaxLengthAID)
            {
                return false;
            }

            // store package AID
            packageAid[0] = inputData[startOffset + 12];
            Util.memcpy(packageAid, 1, inputData, startOffset + 13, inputData[startOffset + 12]);
            headerParsed = true;
            return true;
		}
		
		/// <summary>
		/// The layout is tag 3, a 2-byte size, a count byte, then for each applet an AID length,
		/// the AID, and a 2-byte install method offset.
		/// </summary>
		private bool ParseAppletComponent(ref byte[] inputData, int startOffset, int dataLength)
		{
			// if ParseAppletComponent() has already been called - we return without parsing,
			// because we only need to read applet.cap file once
			if (appletParsed)
			{
				return true;
			}

			int componentSize = 0; // total size of the Applet component in bytes
			byte applletCount = 0; // number of applets in file
			int offset = 0;
			int i = 0;
			bool err = false;

			// prepare data
			appletAmount = 0;
			for (i = 0; i < 256; i++)
			{
				appletAid[i][0] = 0;
			}

			// Check applet component header : minimum and maximum size
			if (dataLength < 12 || dataLength > 0x1303 || inputData.Length < dataLength)
			{
				return false;
			}

			// Validate component size
			componentSize = (inputData[startOffset + 1] * 256) + inputData[startOffset + 2];
			applletCount = inputData[startOffset + 3];
			if (componentSize != dataLength - 3 ||
				inputData[startOffset + 0] != 3 ||
				applletCount == 0)
			{
				return false;
			}

			// Read fields of each applet in component : valid length fields
			offset = 4;
			for (i = 0; i < applletCount; i++)
			{
				if ((offset + 1) > dataLength)
				{
					err = true;
					break;
				}

				// verify AID length
				if (inputData[startOffset + offset] > (dataLength - offset - 3))
				{
					err = true;
					break;
				}

				// invalid AID length
				if (inputData[startOffset + offset] < APDU.MinLengthAID || inputData[startOffset + offset] > APDU.MaxLengthAID)
				{
					err = true;
					break;
				}

				appletAid[i][0] = inputData[startOffset + offset];
				Util.memcpy(appletAid[i], 1, inputData, startOffset + offset + 1, inputData[startOffset + offset]);

				// 3 - size of AID length byte and two bytes of Install methodoffset
				offset += inputData[startOffset + offset] + 3;
			}

			// Check for error during data reading
			if (err)
			{
				// On any error every AID is cleared, so a partly parsed component never shows up
				// as applets.
				appletAmount = 0;
				for (i = 0; i < 256; i++)
				{
					appletAid[i][0] = 0;
				}

				return false;
			}

			appletAmount = applletCount;

			// setting the gating variable
			appletParsed = true;

			return true; 
		}

		/// <summary>
		/// Реинициализация состояния открытого CAP файла.
		/// </summary>
		private void ResetCapStream()
		{
            if (_capFile != null)
            {
                _capFile.Close();
            }

            _capFile = new ZipFile(_capFileName);
		}
	}
}
