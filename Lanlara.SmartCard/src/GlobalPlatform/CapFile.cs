using System;
using System.Runtime.InteropServices;


namespace Lanlara.SmartCard.GlobalPlatform
{
	/// <summary>
	/// Reads the chosen components of a CAP archive into one buffer, in the order asked for, and
	/// keeps the package AID and applet AIDs found in the Header and Applet components.
	/// </summary>
	public class CapFile
	{
		// Component files list
		private const string ComponentHeader = "header.cap";
		private const string ComponentDirectory = "directory.cap";
		private const string ComponentImport = "import.cap";
		private const string ComponentApplet = "applet.cap";
		private const string ComponentClass = "class.cap";
		private const string ComponentMethod = "method.cap";
		private const string ComponentStaticField = "staticfield.cap";
		private const string ComponentExport = "export.cap";
		private const string ComponentConstantPool = "constantpool.cap";
		private const string ComponentReferenceLocation = "reflocation.cap";

		// Component file bit numbers
		public enum ComponentBits : short
		{
			/// <summary>
			/// Bit n matches component number n in ComponentNumbers, so the mask of loaded
			/// components can be tested with these values.
			/// </summary>
			BitComponentHeader = (short)1		 << 0,
			BitComponentDirectory = (short)1 << 1,
			BitComponentImport = (short)1    << 2,
			BitComponentApplet = (short)1    << 3,
			BitComponentClass = (short)1     << 4,
			BitComponentMethod = (short)1    << 5,
			BitComponentStaticField = (short)1 << 6,
			BitComponentExport = (short)1    << 7,
			BitComponentConstantPool = (short)1 << 8,
			BitComponentReferenceLocation = (short)1 << 9,
		};

		// NumberComponent codes
		public enum ComponentNumbers : byte
		{
			/// <summary>
			/// These numbers index stringFileNamesList and componentsBitMap, so the three lists
			/// must keep the same order.
			/// </summary>
			NumberComponentHeader = 0,
			NumberComponentDirectory = 1,
			NumberComponentImport = 2,
			NumberComponentApplet = 3,
			NumberComponentClass = 4,
			NumberComponentMethod = 5,
			NumberComponentStaticField = 6,
			NumberComponentExport = 7,
			NumberComponentConstantPool = 8,
			NumberComponentReferenceLocation = 9
		}

		// Possible error codes
		public enum ErrorCodes: short
		{
			NoError = 0,                // no error
			FileClosed = 1,             // file was closed
			WrongParams = 2,            // wrong parameters passed
			OpenUnpackedFileError = 3,  // error occured while trying to open file in package
			ReadUnpackedFileError = 4,  // error occured while trying to read file in package
			BufferOverflow = 5,         // buffer overflow has occured
			WrongHeaderComponent = 6,   // Header component is wrong
			WrongAppletComponent = 7,   // Applet component is wrong
			UnknownError		= 8,       // unknown error
		};

		// flags stored the same way as components list in ReadDataForLoading method
		// i.e. if we call ReadDataForLoading(0, 3), then the bit 0 will be corresponding
		// to Header component, and the bit 3 - to Applet
	    private short	componentsMask;

		private bool	isFileClosed;
        /// <summary>
        /// Byte 0 holds the AID length and the AID follows from byte 1; a zero length byte means no
        /// AID is stored.
        /// </summary>
        private byte[]  packageAid;				// package AID
        /// <summary>
        /// Each entry uses the same layout as packageAid, length first; 256 entries cover every
        /// count a one-byte applet amount can give.
        /// </summary>
        private byte[][] appletAid;		        // list of AIDs for all applets inside the package
        private byte    appletAmount;           // amount of applets inside the package

		private	byte[]	fileDataBuffer;			// buffer used to load file data
		/// <summary>
		/// Zero means no archive is open.
		/// </summary>
		private	int		zipFileHandle;			// handle of a zip file
		/// <summary>
		/// Next free position in fileDataBuffer; each loaded component is appended here.
		/// </summary>
		private	int		currentBufferOffset;
		private	int		bufferDataLength;		

		private string[]	stringFileNamesList;		
		private short[]		componentsBitMap;		

		#region DLLImports

		// Unzip library functions definitions.
		//

		[DllImport("zlibwapi.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe extern static int unzGetCurrentFileInfo			(int file,
																 unz_file_info* pfile_info,
																 byte* szFileName,
																 uint fileNameBufferSize,
																 byte* extraField,
																 uint extraFieldBufferSize,
																 byte* szComment,
																 uint commentBufferSize);

		[DllImport("zlibwapi.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe extern static int		unzOpen					(byte* path);

        [DllImport("zlibwapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		extern static int		unzClose				(int file);

        [DllImport("zlibwapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		extern static int		unzGoToFirstFile		(int file);

        [DllImport("zlibwapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		extern static int		unzGoToNextFile			(int file);

        [DllImport("zlibwapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		extern static int		unzOpenCurrentFile		(int file);

        [DllImport("zlibwapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		extern static int		unzCloseCurrentFile		(int file);

		[DllImport("zlibwapi.dll", CharSet=CharSet.Ansi, SetLastError=true)]
		unsafe extern static int		unzReadCurrentFile		(int file, byte *buf, uint len);



		#endregion

		#region Structs

		/// <summary>
		/// Layout must match the unzip library's structure field for field, since it is filled
		/// through a pointer.
		/// </summary>
		struct tm_unz
		{          
			public uint tm_sec;          /* seconds after the minute - [0,59] */
			public uint tm_min;          /* minutes after the hour - [0,59] */
			public uint tm_hour;         /* hours since midnight - [0,23] */
			public uint tm_mday;         /* day of the month - [1,31] */
			public uint tm_mon;          /* months since January - [0,11] */
			public uint tm_year;         /* years - [1980..2044] */
		};

		/// <summary>
		/// Every field is declared uint to match the library's unsigned long on Windows, whatever
		/// size the comments give.
		/// </summary>
		struct unz_file_info
		{
			public uint	version;              /* version made by                 2 bytes */
			public uint version_needed;          /* version needed to extract       2 bytes */
			public uint flag;                    /* general purpose bit flag        2 bytes */
			public uint compression_method;      /* compression method              2 bytes */
			public uint dosDate;                 /* last mod file date in Dos fmt   4 bytes	*/
			public uint crc;                     /* crc-32                          4 bytes	*/
			public uint compressed_size;         /* compressed size                 4 bytes	*/
			public uint uncompressed_size;       /* uncompressed size               4 bytes	*/
			public uint size_filename;           /* filename length                 2 bytes	*/
			public uint size_file_extra;         /* extra field length              2 bytes	*/
			public uint size_file_comment;       /* file comment length             2 bytes	*/

			public uint disk_num_start;          /* disk number start               2 bytes	*/
			public uint internal_fa;             /* internal file attributes        2 bytes	*/
			public uint external_fa;             /* external file attributes        4 bytes	*/

			public tm_unz tmu_date;
		}; /* unz_file_info; */

		#endregion



		public CapFile()
		{
			// Starts closed so Open and Close do not call unzClose on a zero handle.
			isFileClosed = true;
			FillComponentsList();
			packageAid = new byte[20];
			appletAid = new byte[256][];
			for( int i = 0; i < 256; i++ )
			{
				appletAid[i] = new byte[20];
			}			
			// Every component of one load must fit in this buffer together, with at least one byte
			// to spare.
			fileDataBuffer = new byte[66000];

			ClearData();
		}

        public CapFile(string FileName)
        {
            isFileClosed = true;
            FillComponentsList();
            packageAid = new byte[20];
            appletAid = new byte[256][];
            for (int i = 0; i < 256; i++)
            {
                appletAid[i] = new byte[20];
            }
            fileDataBuffer = new byte[66000];

            ClearData();

            Open(FileName);
        }


        /// <summary>
        /// Releases the native zip handle if the caller never called Close.
        /// </summary>
        ~CapFile()
        {
			Close();
        }

		private void FillComponentsList()
		{
			// Index i is the file name of component number i, matched against the lower-cased name
			// without its path.
			stringFileNamesList = new string[10];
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

			componentsBitMap = new short[10];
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
		}


		/// <summary>
		/// Opens CAP file.
		/// </summary>
		/// <param name="FileName"></param>
		unsafe public void Open(string FileName)
		{
			// let's clear everything before we start working           			
			ClearData();		
			// ClearData has already run, so reopening drops any data from the previous archive.
			if(!isFileClosed)
			{
				Close();
			}
            
            // open zip file
            byte[] fileNameBytes = new byte[2500];
            byte[] zeroEndedFileName = new byte[2500];
            // Each char is cut to one byte, so characters above 0xFF in the path are changed.
            fileNameBytes = StringConvert.StringToByteArray(FileName);
            // Copies one byte per char and adds a zero byte so unzOpen gets a C string; a path of
            // 2500 chars or more overflows zeroEndedFileName.
            Util.memcpy(zeroEndedFileName, 0, fileNameBytes, 0, FileName.Length);
            zeroEndedFileName[FileName.Length] = 0;
            fixed (byte* fileNamePtr = zeroEndedFileName)
            {
                zipFileHandle = unzOpen(fileNamePtr);
            }
			// if zipFileHandle is not null, then file was opened and we may work with it
			if(zipFileHandle != 0)
			{
				isFileClosed = false;
			}
		}
		
		/// <summary>
		/// Closes opened CAP file.
		/// </summary>
		public void Close()
		{
			// let's clear everything before we start closing work			           
			ClearData();

			// if file is closed in the current moment, then stop work 
			if(isFileClosed)
			{
				return;
			}

			unzClose(zipFileHandle);
			isFileClosed = true;
			zipFileHandle = 0;
		}

		private void ClearData()
		{
			appletAmount = 0;
			currentBufferOffset = 0;
			bufferDataLength = 0;
            componentsMask = 0;

            // Only the length bytes are reset; the old AID bytes stay but the getters treat a zero
            // length as empty.
            packageAid[0] = 0;
            for( int i = 0; i < 256; i++)
            {
                appletAid[i][0] = 0;
            }
		}
	
		/// <summary>
		/// Returns package AID.
		/// </summary>
		/// <returns></returns>
		public byte[] GetPacketAID()
		{
            // return null if no AID is stored inside CAP file
            if (packageAid[0] == 0)
            {
                return null;
            }

            // Returns a copy of the full 21-byte buffer, so the caller reads the length from byte
            // 0.
            byte[] tempPackageAid = new byte[packageAid.Length];
			Util.memcpy(tempPackageAid, 0, packageAid, 0, packageAid.Length);
            return tempPackageAid;
		}

		/// <summary>
		/// Returns amount of applets in the CAP file
		/// </summary>
		/// <returns></returns>
		public int GetAppletAidAmount()
		{
			return appletAmount;
		}

        /// <summary>
        /// Returns applet AID in array.
        /// Returns null if error occurred.
        /// </summary>
        /// <param name="aidIndex"></param>
        /// <returns></returns>
        public byte[] GetAppletAidByIndex(byte aidIndex)
        {
            // return null if wrong applet index is passed
            if (appletAid[aidIndex][0] == 0 || aidIndex >= appletAmount )
            {
                return null;
            }

            // The copy includes the leading length byte and the unused bytes after the AID.
            byte[] tempAppletAid = new byte[appletAid[aidIndex].Length];
            Util.memcpy(tempAppletAid, 0, appletAid[aidIndex], 0, appletAid[aidIndex].Length);
            return tempAppletAid;
        }


		/// <summary>
		/// Collects data from buffer. Content of buffer depends on componentsList parameter
		/// and may be retrieved by calling GetDataForLoading method.
		/// </summary>
		/// <param name="componentsList">this parameter defines which components will be loaded
		///                               into buffer.</param>
		/// <returns>0 - if OK. otherwise - error code.</returns>    		
		unsafe public short	ReadDataForLoading(byte[] componentsList)
		{
            short   returnCode = 0;
			int		counter = 0;
			byte[]	fileName = new byte[2500];
			string	tempString;
			int     z = 0;
			int		k = 0;
			bool	findComponentStatus = false;


			// if the file is closed - then return an error code
			if(isFileClosed)
			{
				return (short)ErrorCodes.FileClosed;
			}

			// if the passed amount of components is 0 - return an error
			if(componentsList.Length == 0)
			{
				return (short)ErrorCodes.WrongParams;
			}

			// let's clear everything before we start working
			ClearData();

			fixed(byte*	fileNameBuffer      = new byte[2500],
						// next two buffer are unused - and will not be loaded
						extraField		    = new byte[100], 							
						comment			    = new byte[100],
						tempDataBuffer      = fileDataBuffer)
			fixed(unz_file_info*	pCurrentFileInfo    = new unz_file_info[1])
            {
				UInt32	bufferSize = 2500;
                
				UInt32	extraFieldSize	= 100;
                UInt32 commentSize		= 100;
                
				

				try
				{
					// The archive is scanned from the first entry again for each component, so the
					// buffer follows the order of componentsList, not the archive order.
					for( ; counter < componentsList.Length; counter++)
					{
						// set find status to false
						findComponentStatus = false;


						// set current file to be the first one in the unpacked stream
						if(unzGoToFirstFile(zipFileHandle) == 0)
						{
							// if zero - that means - everything was OK
							do
							{
								// getting file info and file name
								unzGetCurrentFileInfo(zipFileHandle, // file 								 							
														pCurrentFileInfo,
														fileNameBuffer,								
														bufferSize,
														extraField,			
														extraFieldSize,
														comment,		
														commentSize);

								// if size != 0 - then it is a file
								if((*pCurrentFileInfo).uncompressed_size != 0)
								{
									// let's copy file name into the array
									for(z=0; fileNameBuffer[z] != 0; z++)
									{
										fileName[z] = fileNameBuffer[z];										
									}

									// in zip files file name also includes path to it
									// so we should extract the file name
									k = z-1;
									do
									{
										if(fileName[k] == '/')
										{											
											k += 1; // let's skip "/"
											break;
										}
										k--;
									}
									while(k > 0);
                                    
									// let's convert the file name into the string									
									tempString = StringConvert.ByteArrayToString(fileName, k, (z-k));

									// if this is an unpacked file name we need to load data from we
									if(stringFileNamesList[componentsList[counter]].CompareTo(tempString.ToLower()) == 0)
									{
										findComponentStatus = true;

                                        // let's open current file in the zip package
                                        if(unzOpenCurrentFile(zipFileHandle) == 0)
                                        {
                                            // let's load file into the right place of the buffer
                                            // and check if we have enough space
                                            if ((*pCurrentFileInfo).uncompressed_size < (fileDataBuffer.Length - currentBufferOffset ))
                                            {

                                                // A short read is an error, since the buffer offset
                                                // is advanced by the declared size.
                                                if ((long)(*pCurrentFileInfo).uncompressed_size != unzReadCurrentFile(zipFileHandle, tempDataBuffer + currentBufferOffset, (*pCurrentFileInfo).uncompressed_size))
                                                {
                                                    throw new CapfileException((short)ErrorCodes.ReadUnpackedFileError);
                                                }

                                                // check if we are reading header or applet component
                                                if (componentsList[counter] == (byte)ComponentNumbers.NumberComponentHeader)
                                                {
                                                    // The AIDs are parsed from the data just read in
                                                    // place, before the offset moves past it.
                                                    if (ParseHeaderComponent(ref fileDataBuffer, currentBufferOffset, (int)(*pCurrentFileInfo).uncompressed_size) == false)
                                                    {
                                                        throw new CapfileException((short)ErrorCodes.WrongHeaderComponent);
                                                    }
                                                }
                                                else if (componentsList[counter] == (byte)ComponentNumbers.NumberComponentApplet)
                                                {
                                                    if (ParseAppletComponent(ref fileDataBuffer, currentBufferOffset, (int)(*pCurrentFileInfo).uncompressed_size) == false)
                                                    {
                                                        throw new CapfileException((short)ErrorCodes.WrongAppletComponent);
                                                    }
                                                }

                                                // The mask records which components made it into the
                                                // buffer.
                                                componentsMask |= componentsBitMap[componentsList[counter]];
                                                currentBufferOffset += (int)(*pCurrentFileInfo).uncompressed_size;
                                                bufferDataLength += (int)(*pCurrentFileInfo).uncompressed_size;
                                            }
                                            else
                                            {
                                                throw new CapfileException((short)ErrorCodes.BufferOverflow);
                                            }

                                            // close opened file
                                            unzCloseCurrentFile(zipFileHandle);
                                        }
                                        else
                                        {
                                            throw new CapfileException((short)ErrorCodes.OpenUnpackedFileError);
                                        }
                                    }
								}

							}
							// let's go to next file in package, if it is not empty, and if we have not found needed file yet
							while((unzGoToNextFile(zipFileHandle) == 0) && (findComponentStatus == false));
						}
					}
				}
				catch (CapfileException exception)
				{
					// On any failure nothing partial is kept and the archive is closed, so Open
					// must be called again before the next read.
					returnCode = exception.errorCode;
					ClearData();
					unzCloseCurrentFile(zipFileHandle);
					Close();                    
				}

				catch
				{
					returnCode = (short)ErrorCodes.UnknownError;
					ClearData();
					unzCloseCurrentFile(zipFileHandle);
					Close();                    
				}
			}

			return returnCode;
		}		
		

        /// <summary>
        /// Returns data that was loaded to the directory after calling ReadDataForLoading method.
        /// </summary>
        /// <returns>Byte array containing data from file buffer.</returns>
		public byte[] GetDataForLoading()
		{
			// if there is no data - return null
			if(bufferDataLength == 0)
			{
				return null;
			}
			// Returns a copy, so the caller can change it without touching the internal buffer.
			byte[] tempByteArray = new byte[bufferDataLength];
			Util.memcpy(tempByteArray, 0, fileDataBuffer, 0, bufferDataLength);
			return tempByteArray;
		}

        /// <summary>
        /// Returns data length of data that was loaded into buffer.
        /// </summary>        
        /// <returns></returns>
        public int GetDataForLoadingLength()
        {
            return bufferDataLength;
        }        

        /// <summary>
        /// Returns components list that shows which components are included in loaded data.
        /// </summary>
        /// <returns></returns>
		public short GetComponentsMask()
		{
			return componentsMask;
		}
		


		/// <summary>
		/// Checks a Header component and stores its package AID. Layout used: tag 1, two-byte
		/// big-endian size, magic DECAFFED at offset 3, AID length at 12, AID from 13.
		/// </summary>
		private bool ParseHeaderComponent(ref byte[] inputData, int startOffset, int dataLength)
		{
			int			declaredLength = 0;
			byte[]		magicHeader = new byte[] {0xDE, 0xCA, 0xFF, 0xED}; // let's check if "magic" number is coorect         

			// set firt byte to 0				
            packageAid[0] = 0;
			
			// first of all check if data length is correct
			if((dataLength < 17) || (dataLength > 28) || (inputData.Length < dataLength))
			{
				return false;
			}
		
			// declared length            
            declaredLength = 256 * inputData[startOffset+1] + inputData[startOffset+2];
			// The AID must end the component exactly, so its length is the total minus 13.
			if((inputData[startOffset + 12] != (dataLength - 13)) ||						// AID Length should be correct
				(declaredLength != (dataLength - 3)) ||										// declared length is correct
				(Util.memcmp(inputData, startOffset+3, magicHeader, 0, magicHeader.Length) != 0) ||  // magic number is correct
				(inputData[startOffset] != 1))												// tag = 1
			{
				return false;
			}

			// check if AID length is correct
            if (inputData[startOffset + 12] < APDU.MinLengthAID || inputData[startOffset + 12] > APDU.MaxLengthAID)
			{
				return false;
			}
			
			// if check was OK - then copy package AID into the buffer
			// store length in the first byte
			packageAid[0] = inputData[startOffset + 12];
			Util.memcpy(packageAid, 1, inputData, startOffset + 13, inputData[startOffset + 12]);

			return true;
		}


		/// <summary>
		/// Checks an Applet component and stores each applet AID. Layout: tag 3, two-byte size,
		/// applet count at 3, then per applet a length byte, the AID and a two-byte install method
		/// offset.
		/// </summary>
		private bool ParseAppletComponent(ref byte[] inputData, int startOffset, int dataLength)
		{
			int			declaredLength = 0;
			int			localAppletAmount  = 0;
			int			offset = 0;
			int			i = 0;
			bool		errorDetected = false;

			// first of all - let's check amount of applets in package
			appletAmount = 0;
			for(i = 0; i < 256; i++)
			{
				appletAid[i][0] = 0;
			}
			
			// check if data length is correct
			if((dataLength < 12) || (dataLength > 4867) || (inputData.Length < dataLength))
			{
				return false;
			}

			// declared length
			declaredLength = 256 * inputData[startOffset + 1] + inputData[startOffset + 2];
			// A count of up to 255 is read from one byte, so it fits the 256 AID slots.
			localAppletAmount = inputData[startOffset + 3];
												
			// check if we have correct declared length, TAG and amount of applets			
			if((declaredLength != (dataLength - 3)) ||
				(inputData[startOffset] != 3) ||				
				(localAppletAmount == 0))
			{
				return false;
			}
			
			// globally offset is 4
			// For each applet in this package
			// load Applet_AID_length + Applet_AID into the buffer
			offset = 4;

			// Each record needs length + 3 bytes; the +3 skips the length byte and the two offset
			// bytes.
			for(i = 0; i < localAppletAmount; i++)
			{
				if( (offset + 1) > dataLength )
				{
					errorDetected = true;
					break;
				}

				// if AID length is greater than the rest of data - no point to go further
				if(inputData[startOffset + offset] > (dataLength - offset - 3))
				{
					errorDetected = true;
					break;
				}

				// check if applet AID length is correct
				if((inputData[startOffset + offset] < APDU.MinLengthAID) || (inputData[startOffset + offset] > APDU.MaxLengthAID))
				{
					errorDetected = true;
					break;
				}
                
                appletAid[i][0] = inputData[startOffset + offset];
                Util.memcpy(appletAid[i], 1, inputData, startOffset + offset + 1, inputData[startOffset + offset]);

                // Example: a 5-byte AID at offset 4 moves the next record to 4 + 5 + 3 = 12.
                offset += inputData[startOffset + offset] + 3;
			}

			// if we had an error - 0 all data
			if(errorDetected == true)
			{
				// A bad record drops every AID parsed so far, so callers never see a partial list.
				appletAmount = 0;
				for(i = 0; i < 256; i++)
				{
					appletAid[i][0] = 0;
				}
				return false;
			}

			appletAmount = (byte)localAppletAmount;			
			return true;
		}
		
		                
	}
}
