/*
 * Encodes configuration values as BER-TLV byte sequences and publishes files into an output
 * folder, building a BlockManifest entry for each published file. The Generate* encoders read
 * formatting attributes from the value's node (byte order, BCD, hex, decimal, array, encoding).
 * Each then wraps the bytes in the shared TLVTag under the current Id, unless the node asks to
 * skip tag and length. GenerateFiles merges the folder and file maps, then hands each path to
 * GenerateBlock, which picks a MakeBinFrom* transform by extension. Each transform copies or
 * strips the file, checksums, compresses and pads it, with optional FTP upload. Set Id before any
 * Generate* call and set FolderName, TerminalName, RecordSize and Document before publishing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Schema;
using xTag;
using System.Windows.Forms;
using System.Xml;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.ConfigMaster.Attributes;

using ICSharpCode.SharpZipLib.Zip;

using StorageType = Lanlara.ConfigMaster.Automation.Settings.StorageType;

namespace Lanlara.PublishLibrary
{
	public class TLVFileGenerator
	{
		/// <summary>
		/// Limit on the length of a generated published name; OnNewFileNameForBlock cuts the whole
		/// name, extension included, to this many characters unless KeepFileName is "true".
		/// </summary>
		private const int max_filename_size = 12;

        /// <summary>
        /// Suffix that MakeConfigName appends when no ConfigFileName attribute overrides the config
        /// file name.
        /// </summary>
        private const string cfgExt = ".cfg";

		/// <summary>
		/// Starts as the process's current directory. Only values assigned through FolderName get a
		/// trailing backslash appended, and output paths are built from this field by plain string
		/// concatenation.
		/// </summary>
		private string folderName = Directory.GetCurrentDirectory();

		/// <summary>
		/// Extension table that GenerateBlock scans in order, stopping at the first match. Only the
		/// extension part of each pattern is compared, so "*.eda" matches ".eda".
		/// </summary>
		private readonly BlockProperties[] appExt;

		/// <summary>
		/// Fallback transform, used for an unmatched extension only when GenerateBlock is asked for
		/// any file. Its "*.*" pattern is also the file filter GenerateFiles uses when listing
		/// published folders.
		/// </summary>
		private readonly BlockProperties anyFileExt;

	    /// <summary>
	    /// A transform takes the source path, its publish settings and the record size, and returns
	    /// the manifest blocks it produced, or null when no name could be made for the file.
	    /// </summary>
	    protected delegate List<BlockManifest> BlockTransformDelegate(string fileName, PublishInfo info, int recordSize);

		/// <summary>
		/// Binds a manifest block type and an extension pattern to the transform that publishes
		/// files with that extension.
		/// </summary>
		protected class BlockProperties
		{
			public BlockManifest.BlockType type;
			public string extension;
			public BlockTransformDelegate blockTransform;

			public BlockProperties(BlockManifest.BlockType type, string extension, BlockTransformDelegate blockTransform)
			{
				this.type = type;
				this.extension = extension;
				this.blockTransform = blockTransform;
			}
		}

		public delegate void PrintMessageHandler(string s);

	    /// <summary>
	    /// Last-step rename hook: OnNewFileNameForBlock passes it the fully built name and the
	    /// node, and uses its return value as the published name.
	    /// </summary>
	    public delegate string NewFileNameForBlockDelegate(string fileName, XmlNodeCM node);

	    public event PrintMessageHandler PrintMessage;

		/// <summary>
		/// Raises PrintMessage only when a handler is attached; with no subscribers the message is
		/// dropped silently.
		/// </summary>
		protected void FirePrintMessage(string s)
		{
			if (PrintMessage != null)
				PrintMessage(s);
		}
        
		/// <summary>
		/// RecordSize 1 means no padding, because PadFileToRecordSize acts only on sizes above 1.
		/// One BerTLVTag is created here and reused by every Generate* call on this instance.
		/// </summary>
		public TLVFileGenerator()
		{
			RecordSize = 1;
			TerminalName = "";

			this.appExt = new BlockProperties[]
			{
				new BlockProperties(BlockManifest.BlockType.EDA, "*.eda", MakeBinFromEVD),
				new BlockProperties(BlockManifest.BlockType.DLM, "*.dlm", MakeBinFromDLM),
				new BlockProperties(BlockManifest.BlockType.LSB, "*.lsb", MakeBinFromLSB),
				new BlockProperties(BlockManifest.BlockType.LCA, "*.lca", MakeBinFromLCA),
				new BlockProperties(BlockManifest.BlockType.ZIP, "*.zip", MakeBinFromZIP)
			};
			this.anyFileExt = new BlockProperties(BlockManifest.BlockType.ZIP, "*.*", MakeBinFromAny);

			TLVTag = new BerTLVTag();
		}

		/// <summary>
		/// Tag number that each Generate* method passes to TLVTag.Init, so it must be set before
		/// each value is encoded.
		/// </summary>
		public int Id { get; set; }

		public string	Params { get; set; }

		public NewFileNameForBlockDelegate NewFileNameForBlock { get; set; }

		/// <summary>
		/// The setter appends a backslash to a non-empty value that lacks one, because names are
		/// joined by concatenation. For example, "C:\out" becomes "C:\out\", and MakeConfigName
		/// then yields "C:\out\T1_main.cfg". An empty value is stored as is.
		/// </summary>
		public string FolderName
		{
			get { return folderName; }
			set
			{
				folderName = value;
				if (folderName.Length > 0 && folderName[folderName.Length - 1] != '\\')
				{
					folderName += '\\';
				}
			}
		}

		/// <summary>
		/// Prefix of config and archive names, joined with an underscore. It is also the remote FTP
		/// directory when SeparatePublishFolderForTerminal is set.
		/// </summary>
		public string TerminalName { get; set; }

		/// <summary>
		/// Minimum block length. GenerateFiles copies it into every block, and the transforms
		/// receive it to pad output files to a multiple of it.
		/// </summary>
		public int RecordSize { get; set; }

		/// <summary>
		/// Shared encoder state: every Init overwrites what the previous Generate* call loaded, so
		/// calls must not interleave on one instance.
		/// </summary>
		public BerTLVTag TLVTag { get; set; }

		/// <summary>
		/// Map from source file path to its publish settings. GenerateFiles checks that each path
		/// exists (in file-system storage or with StoreFilesOnDisk) and carries MaxPartSize through
		/// for ZIP splitting.
		/// </summary>
		public PublishPaths PublishedFiles { get; set; }
	    
		/// <summary>
		/// Map from folder path to publish settings applied to every file found in it. When this
		/// map is non-null, files with unknown extensions are also published, through the any-file
		/// transform.
		/// </summary>
		public PublishPaths PublishedFolders { get; set; }
	    
		public DocumentProxy Document { get; set; }

		/// <summary>
		/// The FTP address, login and password are used only in GenerateFiles, and only when
		/// ConfigPublishFolderFTPFlag is true and this address is non-empty.
		/// </summary>
		public string ConfigPublishFolderFTPAddressPort { get; set; }

		public string ConfigPublishFolderFTPLogin { get; set; }

		public string ConfigPublishFolderFTPPassword { get; set; }

		public bool ConfigPublishFolderFTPFlag { get; set; }

		public bool SeparatePublishFolderForTerminal { get; set; }

		public bool FromServer { get; set; }

	    /// <summary>
	    /// Encodes a string value using the node's attributes and returns either the raw bytes or a
	    /// TLV built from them. BCD is checked first, then hex or array, then decimal, then plain
	    /// encoded text. A null node gives plain text in code page 866, wrapped in a tag.
	    /// </summary>
	    public virtual byte[] GenerateString(XmlNodeCM node, object valueObject)
		{
	        byte[] results;
			XmlNodeCM n = node;
			XmlAttributeCM arraySizeNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:ArraySize")) : null;
			// ArraySize holds "count|length". Any non-empty value sends hex, BCD and plain-string
			// handling through GenerateArray instead of single-value encoding.
			bool isArray = arraySizeNode != null && arraySizeNode.Value.Length > 0;

			XmlAttributeCM isBCDNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD")) : null;
			bool isBCD = isBCDNode != null && isBCDNode.Value.ToLower() == "true";

			XmlAttributeCM isHexNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:SaveAsHex")) : null;
			bool isHex = isHexNode != null && isHexNode.Value.ToLower() == "true";

			XmlAttributeCM isDecNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:SaveAsDec")) : null;
			bool isDec = isDecNode != null && isDecNode.Value.ToLower() == "true";

			XmlAttributeCM encodingNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:Encoding")) : null;
			// Encoding holds a numeric code page such as 1251. Without the attribute, code page
			// 866 is used for plain text.
			Encoding encoder = encodingNode == null ? Encoding.GetEncoding(866) : Encoding.GetEncoding(Convert.ToInt32(encodingNode.Value));

			// The value must be a string; any other boxed type makes this cast throw
			// InvalidCastException.
			string nodeValue = (string) valueObject;

			// BCD takes precedence: with IsBCD "true", SaveAsHex and SaveAsDec are ignored and the
			// digits are packed by Str2BCD or GenerateArray.
			if( !isBCD )
			{
				if( isHex || isDec || isArray )
				{
					if( isHex || isArray )
					{
						if( isHex && !isArray)
						{
							// Hex values may be split into ';'-separated groups. Each odd-length
							// group gets a leading '0' so that digit pairs stay aligned, and empty
							// groups are dropped. For example, "A;BCD" becomes "0A0BCD".
							string[] temp = nodeValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

							nodeValue = "";
							foreach ( string s in temp)
							{
								if( s.Length % 2 != 0 )
									nodeValue = nodeValue + '0' + s;
								else
									nodeValue += s;
							}
						}
						// Hex arrays go to GenerateArray with the hex flag. A single hex string is
						// turned into bytes by Str2Bytes.
						results = isArray ? GenerateArray(node, nodeValue, arraySizeNode.Value, typeof(string), false, isHex) : Lanlara.Xml.Text.Str2Bytes(nodeValue);
					}
					else
					{
						string[] temp = nodeValue.Split(new char[] { '.', ' ', ',', ':', ';' });
						List<byte> results_temp = new List<byte>();

						foreach (var s in temp)
							if (s.Length > 0)
								results_temp.Add(Convert.ToByte(s));

						results = results_temp.ToArray();
					}
				}
				else
				{
					// A preamble is prepended only when the chosen encoding reports one (for
					// example, a UTF-8 byte-order mark). Code page 866 has none, so its output is
					// just the encoded text.
					byte[] bom = encoder.GetPreamble();
					byte[] buf = encoder.GetBytes(nodeValue);
					results = bom.Length > 0 ? Xml.Util.Combine(new byte[][] { bom, buf }) : buf;
				}
			}
			else
				results = isArray ? GenerateArray(node, nodeValue, arraySizeNode.Value, typeof(string), true, false) : Xml.Text.Str2BCD(nodeValue);

			// With no PublishSkipTagLength attribute, or with the value "false", the bytes are
			// wrapped in a TLV. Any other value, such as "true", returns them bare.
			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if( skipEmpty == null || skipEmpty.Value.ToLower() == "false" )
			{
				// The third Init argument is false here and in the other scalar encoders. Only
				// GenerateComplexTag passes true.
				TLVTag.Init(Id, results, false); // Final = Id BIN_S("string")
				results = TLVTag.Generate();
			}
	        return results;
		}

		/// <summary>
		/// Encodes a string holding a number as an 8-byte IEEE 754 double, big-endian by default,
		/// optionally wrapped in a TLV under Id.
		/// </summary>
		public virtual byte[] GenerateDouble(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;
			XmlAttributeCM isBigEndianNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBigEndian")) : null;

			string nodeValue = (string)valueObject;

			double checkValue;

			// Three parse attempts let "1.5" and "1,5" both succeed, whatever decimal separator
			// the current culture uses. If the last attempt also fails, its exception propagates
			// to the caller.
			try
			{
				checkValue = Convert.ToDouble(nodeValue);
			}
			catch
			{
				try
				{
					checkValue = Convert.ToDouble(nodeValue.Replace('.', ','));
				}
				catch
				{
					checkValue = Convert.ToDouble(nodeValue.Replace(',', '.'));
				}
			}



			// BitConverter yields bytes in host order. On a little-endian host, reversing them
			// gives big-endian, so 1.0 becomes 3F F0 00 00 00 00 00 00.
			byte[] results = BitConverter.GetBytes(checkValue);

			// Big-endian is the default: the bytes are reversed when IsBigEndian is absent or
			// "true", and any other value keeps host order.
			if (isBigEndianNode == null || isBigEndianNode.Value.ToLower()=="true")
			{
				Array.Reverse(results);				
			}

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Encodes a boxed int as 4 bytes, big-endian unless IsBigEndian is set to something other
		/// than "true", or as BCD digits when IsBCD is "true". The value must be boxed as int; a
		/// boxed long throws on the cast.
		/// </summary>
		public virtual byte[] GenerateLong(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;
			XmlAttributeCM isBigEndianNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBigEndian")) : null;
			XmlAttributeCM isBCDNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD")) : null;

			byte[] results = new byte[4];
			long nodeValue = (int)valueObject;

			if (isBigEndianNode == null || isBigEndianNode.Value.ToLower()=="true")
			{
				// Big-endian fill: byte i takes bits 8*(3-i) and up, so 0x01020304 gives 01 02 03
				// 04. Widening to long keeps the sign, so -1 gives FF FF FF FF.
				for (int i = 0; i < 4; i++)
				{
					results[i] = (byte) ((nodeValue >> (8*(3 - i))) & 0xFF);
				}
			}
			else
			{
				// Little-endian fill takes the low byte and shifts right each time, so 0x01020304
				// gives 04 03 02 01.
				for (int i = 0; i < 4; i++)
				{
					results[i] = (byte) (nodeValue & 0xFF);
					nodeValue >>= 8;
				}
			}

			// With IsBCD "true", the binary bytes just computed are discarded and the decimal text
			// of the value is packed by Str2BCD instead.
			if (isBCDNode != null && isBCDNode.Value.ToLower()=="true")
			{
				results = Xml.Text.Str2BCD(((int)valueObject).ToString());
			}

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Same 4-byte layout as GenerateLong, but for a boxed ulong. Only the low 32 bits are
		/// emitted, so 0x100000002 gives 00 00 00 02 big-endian.
		/// </summary>
		public virtual byte[] GenerateULong(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;
			XmlAttributeCM isBigEndianNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBigEndian")) : null;
			XmlAttributeCM isBCDNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD")) : null;

			byte[] results = new byte[4];
			ulong nodeValue = (ulong)valueObject;

			if (isBigEndianNode == null || isBigEndianNode.Value.ToLower()=="true")
			{
				for (int i = 0; i < 4; i++)
				{
					results[i] = (byte) ((nodeValue >> (8*(3 - i))) & 0xFF);
				}
			}
			else
			{
				for (int i = 0; i < 4; i++)
				{
					results[i] = (byte) (nodeValue & 0xFF);
					nodeValue >>= 8;
				}
			}

			// BCD uses the full ulong decimal text, so it can keep digits that the 4-byte binary
			// form dropped.
			if (isBCDNode != null && isBCDNode.Value.ToLower()=="true")
			{
				results = Xml.Text.Str2BCD(((ulong)valueObject).ToString());
			}

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Encodes a boxed short as 2 bytes using the same byte-order and BCD rules as
		/// GenerateLong. For example, 0x1234 gives 12 34 big-endian or 34 12 little-endian.
		/// </summary>
		public virtual byte[] GenerateShort(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;
			XmlAttributeCM isBigEndianNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBigEndian")) : null;
			XmlAttributeCM isBCDNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD")) : null;

			byte[] results = new byte[2];
			short nodeValue = (short)valueObject;

			if (isBigEndianNode == null || isBigEndianNode.Value.ToLower()=="true")
			{
				for (int i = 0; i < 2; i++)
				{
					results[i] = (byte) ((nodeValue >> (8*(1 - i))) & 0xFF);
				}
			}
			else
			{
				for (int i = 0; i < 2; i++)
				{
					results[i] = (byte) (nodeValue & 0xFF);
					nodeValue >>= 8;
				}
			}

			if (isBCDNode != null && isBCDNode.Value.ToLower()=="true")
			{
				results = Xml.Text.Str2BCD(((short)valueObject).ToString());
			}

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

        /// <summary>
        /// Encodes a boxed ushort as 2 bytes under the same byte-order and BCD rules as
        /// GenerateShort.
        /// </summary>
        public virtual byte[] GenerateUShort(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;
			XmlAttributeCM isBigEndianNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBigEndian")) : null;
			XmlAttributeCM isBCDNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD")) : null;

			byte[] results = new byte[2];
			ushort nodeValue = (ushort)valueObject;

			if (isBigEndianNode == null || isBigEndianNode.Value.ToLower()=="true")
			{
				for (int i = 0; i < 2; i++)
				{
					results[i] = (byte) ((nodeValue >> (8*(1 - i))) & 0xFF);
				}
			}
			else
			{
				for (int i = 0; i < 2; i++)
				{
					results[i] = (byte) (nodeValue & 0xFF);
					nodeValue >>= 8;
				}
			}

            if (isBCDNode != null && isBCDNode.Value.ToLower() == "true")
            {
                results = Xml.Text.Str2BCD(((ushort)valueObject).ToString());
            }

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Encodes a boxed byte as one byte. When ArraySize is set, the value is instead a string
		/// of comma-separated decimal bytes, converted by GenerateArray.
		/// </summary>
		public virtual byte[] GenerateByte(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;		
			XmlAttributeCM arraySizeNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:ArraySize")) : null;
			bool isArray = arraySizeNode != null && arraySizeNode.Value.Length > 0;

			byte[] results;
			if (isArray)
				results = GenerateArray(node, (string)valueObject, arraySizeNode.Value, typeof(byte), false, false);
			else
			{
				results = new byte[1];
				results[0] = (byte)valueObject;
			}

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

        /// <summary>
        /// Passes a byte[] value through unchanged and only adds the TLV wrapping when tag and
        /// length are not skipped.
        /// </summary>
        public virtual byte[] GenerateBinary(XmlNodeCM node, object valueObject)
        {
            XmlNodeCM n = node;
            byte[] results = (byte[])valueObject;

            XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
            if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
            {
                TLVTag.Init(Id, results, false);
                results = TLVTag.Generate();
            }

            return results;
        }

	    /// <summary>
	    /// A boxed bool becomes one byte, 1 for true and 0 for false.
	    /// </summary>
	    public virtual byte[] GenerateBool(XmlNodeCM node, object valueObject)
		{
			bool boolObject = (bool) valueObject;
			byte[] results = new byte[1];
			results[0] = boolObject ? (byte)1 : (byte)0;

			XmlNodeCM n = node;
			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Encodes a boxed long as 8 bytes. For example, 1 gives 00 00 00 00 00 00 00 01 big-endian
		/// or 01 followed by seven 00 bytes little-endian. IsBCD "true" replaces this with the
		/// packed decimal digits.
		/// </summary>
		public virtual byte[] GenerateInt64(XmlNodeCM node, object valueObject)
		{
			XmlNodeCM n = node;
			XmlAttributeCM isBigEndianNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBigEndian")) : null;
			XmlAttributeCM isBCDNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD")) : null;

			byte[] results = new byte[8];

			long nodeValue = (long)valueObject;
			if (isBigEndianNode == null || isBigEndianNode.Value.ToLower()=="true")
			{
				for (int i = 0; i < 8; i++)
				{
					results[i] = (byte) ((nodeValue >> (8*(7 - i))) & 0xFF);
				}
			}
			else
			{
				for (int i = 0; i < 8; i++)
				{
					results[i] = (byte) (nodeValue & 0xFF);
					nodeValue >>= 8;
				}
			}

			if (isBCDNode != null && isBCDNode.Value.ToLower()=="true")
			{
				results = Xml.Text.Str2BCD(((long)valueObject).ToString());
			}

			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Builds the bytes for an array value from comma-separated elements, using arraySizes
		/// "count|length". Fewer elements than count are allowed, and more throw. The node must be
		/// non-null for text elements and for error messages.
		/// </summary>
		private static byte[] GenerateArray(XmlNodeCM node, string nodeValue, string arraySizes, Type typeOfArray, bool isBCD, bool isHex)
		{
			string[] param = arraySizes.Split('|');

			if (param.Length != 2)
				throw new Exception(string.Format(Messages.Get("InvalidValue"), node.Name, nodeValue));

			// param[0] - array size
			// param[1] - string len
			int[] args = { Convert.ToInt32(param[0]), Convert.ToInt32(param[1]) };

			// Elements are split only on commas. An empty value still yields one empty element,
			// which the text path pads to a full-length run of spaces.
			string[] temp = nodeValue.Split(',');

			if (temp.Length > Convert.ToInt32(args[0]))
				throw new Exception(string.Format(Messages.Get("InvalidValue"), node.Name, nodeValue));

			List<byte> results = new List<byte>();
			
			for (int i = 0; i < temp.Length; i++)
			{
				byte[] element = null;

				if (typeOfArray == typeof(string))
				{
					if( isBCD )
					{
						// BCD elements are left-padded with '0' to the element length before
						// packing, so "12" with length 4 becomes "0012".
						temp[i] = temp[i].PadLeft(args[1], '0');
						element = Xml.Text.Str2BCD(temp[i]);
					}
					else if( isHex )
					{
						// Hex elements are converted as given, with no padding to the element
						// length.
						element = Xml.Text.Str2Bytes(temp[i]);
					}
					else
					{
						// Text elements are right-padded with spaces to the element length and
						// encoded in the node's code page. Longer elements are not cut, so their
						// bytes exceed the length.
						temp[i] = temp[i].PadRight(args[1], ' ');
						XmlAttributeCM encodingNode = node.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:Encoding"));
						Encoding encoder = encodingNode == null ? Encoding.GetEncoding(866) : Encoding.GetEncoding(Convert.ToInt32(encodingNode.Value));
						element = encoder.GetBytes(temp[i]);
					}
				}
				else if (typeOfArray == typeof(byte))
				{
					// Byte arrays convert each element as a decimal number; empty or out-of-range
					// elements throw from Convert.ToByte.
					element = new byte[] { Convert.ToByte(temp[i]) };
				}

				if( element != null) 
					results.AddRange(element);
			}

			// Returns null rather than an empty array when no bytes were produced.
			return results.Count <= 0 ? null : results.ToArray();
		}

		/// <summary>
		/// Encodes a date as ASCII "yyyy-MM-dd". If the node has a PublishEnumValue attribute,
		/// whatever its value, the string is sent unparsed as ASCII instead. An unparseable date
		/// throws with the InvalidValue message.
		/// </summary>
		public virtual byte [] GenerateDate( XmlNodeCM node, object valueObject)
		{
			string nodeValue = (string) valueObject;
			byte [] results;
			XmlNodeCM n = node;
			XmlAttributeCM publishAsEnumValueNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishEnumValue")) : null;
			if ( publishAsEnumValueNode == null )
			{
				DateTime dateTime;
				if (Xml.Util.TryParseDateTime(nodeValue, out dateTime))
				{
					results = Encoding.ASCII.GetBytes(dateTime.ToString("yyyy-MM-dd"));
				}
				else
				{
					throw new Exception(string.Format(Messages.Get("InvalidValue"), n != null ? n.Name : "", nodeValue));
				}
			}
			else
			{
				results = Encoding.ASCII.GetBytes(nodeValue);
			}
			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}
			return results;
		}

		/// <summary>
		/// Encodes a time as ASCII "HH:mm:ss" under the same PublishEnumValue and error rules as
		/// GenerateDate. ':' in a custom format string is the current culture's time separator.
		/// </summary>
		public virtual byte [] GenerateTime( XmlNodeCM node, object valueObject)
		{
			string nodeValue = (string) valueObject;
			byte [] results;
			XmlNodeCM n = node;
			XmlAttributeCM publishAsEnumValueNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishEnumValue")) : null;
			if ( publishAsEnumValueNode == null )
			{
				DateTime dateTime;
				if (Xml.Util.TryParseDateTime(nodeValue, out dateTime))
				{
					results = Encoding.ASCII.GetBytes(dateTime.ToString("HH:mm:ss"));
				}
				else
				{
					throw new Exception(string.Format(Messages.Get("InvalidValue"), n != null ? n.Name : "", nodeValue));
				}
			}
			else
			{
				results = Encoding.ASCII.GetBytes(nodeValue);
			}
			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}
			return results;
		}

		/// <summary>
		/// Encodes a full timestamp as ASCII "yyyy-MM-dd HH:mm:ss", for example "2020-01-31
		/// 08:05:00" in a culture whose time separator is ':'. The PublishEnumValue and error rules
		/// are those of GenerateDate.
		/// </summary>
		public virtual byte [] GenerateDateTime( XmlNodeCM node, object valueObject)
		{
			string nodeValue = (string) valueObject;
			byte[] results;
			XmlNodeCM n = node;
			XmlAttributeCM publishAsEnumValueNode = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishEnumValue")) : null;
			if ( publishAsEnumValueNode == null )
			{
				DateTime dateTime;
				if (Xml.Util.TryParseDateTime(nodeValue, out dateTime))
				{
					results = Encoding.ASCII.GetBytes(dateTime.ToString("yyyy-MM-dd HH:mm:ss"));
				}
				else
				{
					throw new Exception(string.Format(Messages.Get("InvalidValue"), n != null ? n.Name : "", nodeValue));
				}

			}
			else
			{
				results = Encoding.ASCII.GetBytes(nodeValue);
			}



			XmlAttributeCM skipEmpty = (n != null) ? n.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				TLVTag.Init(Id, results, false);
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Wraps an already concatenated byte[] of child tags as a constructed TLV. Unlike the
		/// scalar encoders, Init runs even when the tag is skipped, and it also receives
		/// GenerateEmptyTags.
		/// </summary>
		public virtual byte[] GenerateComplexTag(XmlNodeCM node, object valueObject)
		{
			byte[] results = (byte[]) valueObject;

			XmlAttributeCM skipEmpty = (node != null) ? node.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength")) : null;

			TLVTag.Init(Id, results, true, GenerateEmptyTags);

			// When tag and length are skipped, the child bytes are returned unwrapped, so the
			// children join the parent's content directly.
			if (skipEmpty == null || skipEmpty.Value.ToLower() == "false")
			{
				results = TLVTag.Generate();
			}

			return results;
		}

		/// <summary>
		/// Null or empty encodings add nothing, so values that produced no bytes leave no trace in
		/// the parent's content.
		/// </summary>
		public virtual void AppendTag(XmlNodeCM node, List<byte> tags, byte[] tag)
		{
			if (tag != null && tag.Length > 0)
			{
				tags.AddRange(tag);
			}
		}

		/// <summary>
		/// Passed to TLVTag.Init by GenerateComplexTag only.
		/// </summary>
		public bool GenerateEmptyTags { get; set; }

		/// <summary>
		/// Picks the transform for one source path by its extension, compared case-insensitively:
		/// "conf.LSB" matches ".lsb" and goes to MakeBinFromLSB. An unmatched extension goes to the
		/// any-file transform when isNeedAnyFile is true; otherwise null is returned.
		/// </summary>
		public virtual List<BlockManifest> GenerateBlock(string fileName, PublishInfo info, int recordSz, bool isNeedAnyFile)
		{
			int extensionIndex = -1;

		    string newName = fileName;
		    // In database storage without StoreFilesOnDisk, the stored name carries a group part,
		    // so only the split-off file name is used for the extension test. The transform still
		    // receives the full original name.
		    if (Settings.Storage == StorageType.Database && XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk") == false)
		    {
		        string groupNameOnly;
		        string fileNameOnly;
                DatabaseUtil.SplitFileName(fileName, out fileNameOnly, out groupNameOnly);
		        newName = fileNameOnly;
		    }

		    for (int i = 0; i < appExt.Length; i++)
			{
				string fileExt = Path.GetExtension(newName);
				string tabExt = Path.GetExtension(appExt[i].extension);

				if (fileExt != null && (tabExt != null && fileExt.ToLower() == tabExt.ToLower()))
				{
					extensionIndex = i;
					break;
				}
			}

			List<BlockManifest> blocks = null;
			if (extensionIndex != -1)
				blocks = appExt[extensionIndex].blockTransform(fileName, info, recordSz);
			else if (isNeedAnyFile)
            {
                blocks = anyFileExt.blockTransform(fileName, info, recordSz);
            }

			return blocks;
		}

		/// <summary>
		/// Computes a 16-bit additive checksum over big-endian 16-bit words, wrapping on overflow.
		/// A trailing odd byte is added as a low value, and the result is returned low byte first.
		/// For example, {01 02 03} sums 0x0102 + 0x03 = 0x0105 and returns {05, 01}.
		/// </summary>
		public virtual byte[] CalculateChecksum(byte[] data, string name)
		{
			ushort c16 = 0;

			// For empty data, int -1 and uint 0 are compared as long, so the loop does not run and
			// {00, 00} is returned.
			for (uint i = 0; i < data.Length - 1; i += 2)
			{
				ushort t = data[i + 1];
				t |= (ushort)(data[i] << 8);
				c16 += t;
			}

			// Check for odd byte count
			if ((data.Length & 0x01) != 0)
				c16 += (ushort)data[data.Length - 1];

			return new byte[] { (byte)(c16 & 0x00FF), (byte)((c16 & 0xFF00) >> 8) };
		}

		/// <summary>
		/// Содаёт данные для бинарного файла TLV и генерирует записи для манифеста
		/// из пути к типу принадлежащих файлу
		/// </summary>
		/// <returns>Блоки в манифесте</returns>
		public virtual BlockManifest[] GenerateFiles()
		{
			// Folder entries are added first and explicit files after, so a path present in both
			// maps ends up with the PublishedFiles settings.
			PublishPaths tempPublishedFiles = new PublishPaths();

			if (PublishedFolders != null)
			{
				// Inside this loop, folderName is the map key, the folder being scanned, and not
				// the output-folder field.
				foreach (string folderName in PublishedFolders.Keys)
				{
					XmlNodeCM publishFileNode = PublishedFolders[folderName].Node;
					// A missing folder is reported through MessagesGUI.ThrowMessage under
					// "PublishFolderNotFound" instead of being listed.
					if (DatabaseUtil.CheckMethodUseAndTestDirectoryExists(folderName, PublishedFolders[folderName].NodeSchema))
					{
						string[] dirFiles = DatabaseUtil.GetFiles(folderName, anyFileExt.extension, PublishedFolders[folderName].NodeSchema);

						foreach (string dirFile in dirFiles)
						{
							// Every file in a folder inherits the folder's node and settings.
							// MaxPartSize is not copied here, so only PublishedFiles entries carry
							// a split size.
							PublishInfo info = new PublishInfo()
							{
								Node			= publishFileNode,
								NodeSchema		= PublishedFolders[folderName].NodeSchema,
								Compress		= PublishedFolders[folderName].Compress,
							    ForceFileOnDisk = PublishedFolders[folderName].ForceFileOnDisk,

								// Уникального имени пока нет, но так как в это месте используем код 
								// и из GenerateCode класса TLVFileGenerator и из MakeExceptionFiles класса ProcessData
								// надо использовать уникальное имя на всех этапах.
                                ForcedFileName = PublishedFolders[folderName].ForcedFileName
							};
							tempPublishedFiles[dirFile] = info;
						}
					}
					else
					{
						MessagesGUI.ThrowMessage("PublishFolderNotFound", publishFileNode.Name, folderName);
					}
				}
            }
            if (PublishedFiles != null)
            {
				foreach (string fileName in PublishedFiles.Keys)
				{
					XmlNodeCM publishFileNode = PublishedFiles[fileName].Node;

					// Existence is checked only when files live on disk: in file-system storage,
					// or in database storage with the StoreFilesOnDisk schema flag. Otherwise the
					// transforms load the file from the database.
					if ((Settings.Storage == StorageType.FileSystem &&
					     System.IO.File.Exists(fileName) == false) ||
					    (XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk") &&
					     System.IO.File.Exists(fileName) == false))
					{
                        MessagesGUI.ThrowMessage("PublishFileNotFound", publishFileNode.Name, fileName);
					}

					PublishInfo info = new PublishInfo()
					{
						Node			= publishFileNode,
						NodeSchema		= PublishedFiles[fileName].NodeSchema,
						Compress		= PublishedFiles[fileName].Compress,
						MaxPartSize		= PublishedFiles[fileName].MaxPartSize,
                        ForceFileOnDisk = PublishedFiles[fileName].ForceFileOnDisk,
                        ForcedFileName  = PublishedFiles[fileName].ForcedFileName
					};
					tempPublishedFiles[fileName] = info;
				}
			}
			List<BlockManifest> blocksTemp = new List<BlockManifest>();

			// The FTP connection wrapper is created once per call, and only when FTP publishing is
			// enabled with a non-empty address.
			FTPWrapper ftpw = null;
			if (this.ConfigPublishFolderFTPFlag == true && !string.IsNullOrEmpty(this.ConfigPublishFolderFTPAddressPort))
			{
				ftpw = new FTPWrapper(this.ConfigPublishFolderFTPAddressPort, this.ConfigPublishFolderFTPLogin, this.ConfigPublishFolderFTPPassword);
			}

			foreach (var filename in tempPublishedFiles.Keys)
			{
				// Passing PublishedFolders != null means unknown extensions are published through
				// the any-file transform only when a folder map exists, even for explicitly listed
				// files.
				List<BlockManifest> blocks = GenerateBlock(filename, tempPublishedFiles[filename], RecordSize, PublishedFolders != null);
				
				if( blocks != null)
				{
					foreach( BlockManifest block in blocks)
					{
						// RecordSize - Минимальная длина блока
						// compress - Сжатие файла
						// node - Нода, которая протранслирована в бинарный файл
						block.recordSize = RecordSize;
						block.compress = tempPublishedFiles[filename].Compress;
						block.node = tempPublishedFiles[filename].Node;
					    
						// The header-stripping transforms (EDA, DLM, LSB, LCA) leave fileName
						// empty, so their blocks get the source path here. The any-file and ZIP
						// transforms set the written path themselves.
						if (String.IsNullOrEmpty(block.fileName))
							block.fileName = filename;

						blocksTemp.Add(block);

						if (this.ConfigPublishFolderFTPFlag == true && ftpw != null)
						{
							if (this.SeparatePublishFolderForTerminal == true)
							{
								ftpw.RemoveDirectory(TerminalName);
								ftpw.CreateDirectory(TerminalName);

								// The remote path joins the terminal directory and the bare file
								// name with a backslash.
								string remoteFilename = TerminalName + '\\' + Path.GetFileName(block.fileName);
								FtpStatusCode statusCode = default(FtpStatusCode);
								if (!ftpw.UploadFile(block.fileName, remoteFilename, out statusCode, true))
									MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", Path.GetFileName(block.fileName), statusCode);
							}
							else
							{
								FtpStatusCode statusCode = default(FtpStatusCode);
								if (!ftpw.UploadFile(block.fileName, out statusCode))
									MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", block.fileName, statusCode);
							}
						}
					}
				}
			}
			return blocksTemp.ToArray();
		}

		/// <summary>
		/// Сохраняет данные конфигурационного файла в папке загрузки.
		/// </summary>
		/// <param name="configName">Имя конфигурационного файла</param>
		/// <param name="data">Данные конфигурационного файла</param>
		/// <param name="node"></param>
		/// <returns>Данные для записи в манифест</returns>
		public virtual BlockManifest GenerateConfig(string configName, XmlNodeCM node, byte[] data)
		{
			BlockManifest block = null;

			// A null data array or an empty config name writes nothing and returns null.
			if (data != null && !string.IsNullOrEmpty(configName))
			{
				block = new BlockManifest();
				string fileName = MakeConfigName(configName, node);
				// The old file is deleted first because FileMode.CreateNew below throws when the
				// file already exists.
				if (System.IO.File.Exists(fileName))
					System.IO.File.Delete(fileName);

				// Attributes here are looked up by their full prefixed names, not through
				// SchemeAttributes.GetShortName as in the Generate* encoders.
				XmlAttributeCM compressNode = node.GetAttributeNode("Lanlara:Compress");
				string compress = (compressNode != null) ? compressNode.Value : null;

				XmlAttributeCM isCommandNode = node.GetAttributeNode("Lanlara:Command");
				bool isCommand = (isCommandNode != null) && isCommandNode.Value.ToLower() == "true";
				// A Command attribute equal to "true" marks the block as a command; otherwise it
				// is a config block.
				int manifestType = isCommand ? (int)BlockManifest.BlockType.Command : (int)BlockManifest.BlockType.Config;

                // Check for whether to force manifest type
			    string forceManifestType = XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:PublishFileForceManifestType", null);
			    if (string.IsNullOrEmpty(forceManifestType) == false)
			    {
                    // A forced type starting with "0x" is read as hex ("0x1A" gives 26); otherwise
                    // it is read as decimal. The prefix test is case-sensitive, so "0X1A" goes to
                    // Int32.Parse and throws FormatException.
                    manifestType = forceManifestType.StartsWith("0x") == true 
                        ? Convert.ToInt32(forceManifestType, 16) 
                        : Int32.Parse(forceManifestType); 
			    }

				using (FileStream fs = new FileStream(fileName, FileMode.CreateNew))
				{
					BinaryWriter writer = new BinaryWriter(fs);
					writer.Write(data);
				}
				// Compression runs after the raw bytes are written. Checksum and size are taken
				// from the uncompressed data, so the manifest describes the content and not the
				// zipped file on disk.
				CompressFile(node, fileName, compress);

				block.node = node;
				block.compress = compress;
				block.fileName = fileName;
				block.recordSize = RecordSize;
				block.path = Path.GetFileName(fileName);
				block.type = manifestType;
				block.checksum = CalculateChecksum(data, fileName);
				block.configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

				block.size = data.Length;
			}
			return block;
		}
        
        /// <summary>
        /// Сжимает файл.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="filePath">Имя файла, который необходимо сжать</param>
        /// <param name="compress"></param>
        /// <returns>Признак сжатия файла</returns>
        public virtual bool CompressFile(XmlNodeCM node, string filePath, string compress)
        {
            byte[] buffer = new byte[65536];


            if (compress != null && compress.ToLower() == "zip")
            {
                using (FileStream outputFileStream = new FileStream(filePath + ".zip", FileMode.CreateNew))
                {
                    // This is a process-wide SharpZipLib setting that controls how entry names and
                    // comments are encoded, so it also affects any other zip code in the process.
                    ZipStrings.CodePage = 1251;
                    using (ZipOutputStream zos = new ZipOutputStream(outputFileStream))
                    {
                        // Устанавливаем уровень сжатия из параметра ZIPCompressLevel
                        zos.SetLevel(PublishPluginSettings.ZIPCompressLevel);

                        // The single entry is named after the bare file name, and its size is
                        // declared before the data is written.
                        ZipEntry ze = new ZipEntry(Path.GetFileName(filePath));
                        ze.DateTime = DateTime.Now;
                        ze.Size = new FileInfo(filePath).Length;
                        zos.PutNextEntry(ze);

                        using (FileStream inputFileStream = File.OpenRead(filePath))
                            for (;;)
                            {
                                // Each chunk is written before the end-of-file check. The final
                                // zero-length write adds nothing, and the loop stops once Read
                                // returns 0.
                                int bytesRead = inputFileStream.Read(buffer, 0, buffer.Length);
                                zos.Write(buffer, 0, bytesRead);
                                if (bytesRead <= 0)
                                    break;
                            }

                        // The archive must be finished and its stream closed before File.Replace
                        // can move it over the original. File.Replace is given no backup file, so
                        // the uncompressed original is gone afterwards.
                        zos.Finish();
                        zos.Close();
                    }
                }
                File.Replace(filePath + ".zip", filePath, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packs several files into one archive named outputFile, each entry named after its bare
        /// file name. Like CompressFile, it acts only for a "zip" spec and otherwise writes nothing
        /// and returns false.
        /// </summary>
        public virtual bool CompressFiles(string[] filePaths, string outputFile, string compress)
        {
            byte[] buffer = new byte[65536];

            if (compress != null && compress.ToLower() == "zip")
            {
                outputFile = Lanlara.Xml.Util.EscapeFileName(outputFile);
                // Any existing archive at the escaped path is deleted first, so the result holds
                // only this call's files.
                if (File.Exists(outputFile)) File.Delete(outputFile);
                using (FileStream outputFileStream = new FileStream(outputFile, FileMode.Create))
                {
                    ZipStrings.CodePage = 1251;
                    using (ZipOutputStream zos = new ZipOutputStream(outputFileStream))
                    {
                        // Устанавливаем уровень сжатия из параметра ZIPCompressLevel
                        zos.SetLevel(PublishPluginSettings.ZIPCompressLevel);

                        foreach (string file in filePaths)
                        {
                            ZipEntry ze = new ZipEntry(Path.GetFileName(file));
                            ze.DateTime = DateTime.Now;
                            ze.Size = new FileInfo(file).Length;
                            zos.PutNextEntry(ze);

                            using (FileStream inputFileStream = File.OpenRead(file))
                                for (; ; )
                                {
                                    int bytesRead = inputFileStream.Read(buffer, 0, buffer.Length);
                                    zos.Write(buffer, 0, bytesRead);
                                    if (bytesRead <= 0)
                                        break;
                                }
                        }
                            zos.Finish();
                            zos.Close();
                        }
                }
                return true;
            }
            return false;
        }

		/// <summary>
		/// Формирует имя конфигурационного файла на основе приходящего имени и имени папки и терминала
		/// </summary>
		/// <param name="parts">Первый элемент имя конфигурационного файла для терминала, второй ноду с настройками паблишинга (может быть null)</param>
		/// <returns></returns>
		public virtual string MakeConfigName(params object[] parts)
		{
			if (parts.Length != 2) return null;
			string configName = (string)parts[0];
			XmlNodeCM node = parts[1] as XmlNodeCM;
			string name;

			string configNameAttributeValue = null;
			if (node != null)
			{
				XmlAttributeCM configNameAttribute = node.GetAttributeNode("Lanlara:ConfigFileName");
				if (configNameAttribute != null && configNameAttribute.Value.Length > 0)
				{
					configNameAttributeValue = configNameAttribute.Value;
				}
			}

			if (configNameAttributeValue != null)
			{
				name = folderName + configNameAttributeValue;
			}
			else
			{
				name = String.Format("{0}{1}_{2}{3}", folderName, TerminalName, configName, cfgExt);
			}

			return name;
		}

		/// <summary>
		/// Archive path in the output folder, prefixed with the terminal name: folder "C:\out\",
		/// terminal "T1" and "params.zip" give "C:\out\T1_params.zip".
		/// </summary>
		public virtual string MakeCompressFilename(string fileName)
		{
			return string.Format("{0}{1}_{2}", folderName, TerminalName, fileName);
		}

        /// <summary>
        /// Метод для создания больших архивов, которые разбиты на несколько частей (тома)
        /// </summary>
        /// <param name="blocks">Обрабатываемый блок файлов</param>
        public virtual void GenerateCompressedVolume(List<BlockManifest> blocks)
        {
            // Groups files by their full compress spec "compressor,archiveName". The unique list
            // keeps a file from being added twice to the same archive.
            Dictionary<string, UniqueList<string>> compressBlocks = new Dictionary<string, UniqueList<string>>();
            UniqueList<Pair<string, string>> additionalFlags = new UniqueList<Pair<string, string>>();
            // The archive type defaults to CompressesConfigs. It takes the type of the last block
            // with a compress spec whose type is not Config, Command or AnyFile, whether or not
            // that block is grouped.
            int archiveType = (int)BlockManifest.BlockType.CompressesConfigs;
            for (int i = 0; i < blocks.Count; i++)
            {
                BlockManifest block = blocks[i];
                if (block.compress != null)
                {
                    string[] compressParam = block.compress.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only specs with at least two comma-separated parts are grouped. A bare "zip"
                    // was already applied to the single file by CompressFile.
                    if (compressParam.Length > 1)
                    {
                        if (compressBlocks.ContainsKey(block.compress) == false)
                        {
                            compressBlocks.Add(block.compress, new UniqueList<string>()); // Создаём массив имён для сжатия в архив
                        }
                        compressBlocks[block.compress].Add(block.fileName);  // Данный архив имеет множественное сжатие
                        // Flags from every grouped block are gathered before any archive is built.
                        // The first archive created below therefore receives all of them, and the
                        // Clear after it leaves later archives none.
                        additionalFlags.AddRange(block.additionalFlags);
                        blocks.Remove(block); // Удаляем его из блоков, чтобы он не присоединился к основному този TLV
                        // Removing the block shifts the next one into index i, so i is stepped
                        // back to avoid skipping it. The removed block is still used for the type
                        // check below.
                        i--;
                    }

                    if (block.type != (int)BlockManifest.BlockType.Config &&
                        block.type != (int)BlockManifest.BlockType.Command &&
                        block.type != (int)BlockManifest.BlockType.AnyFile)
                    {
                        archiveType = block.type;
                    }
                }
            }

            foreach (string key in compressBlocks.Keys)
            {
                string[] parameters = key.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries); // 0 - имя компрессора, 1 - имя архива
                if (parameters.Length > 1)
                {
                    string outputFile = Lanlara.Xml.Util.EscapeFileName(MakeCompressFilename(parameters[1]));
                    // The first spec part names the compressor. Only "zip" produces a file; for
                    // anything else no archive exists, so the checksum below is null and size
                    // keeps its default.
                    CompressFiles(compressBlocks[key].ToArray(), outputFile, parameters[0]);

                    BlockManifest block = new BlockManifest()
                    {
                        compress = parameters[0],
                        fileName = outputFile,
                        recordSize = RecordSize,
                        path = Path.GetFileName(outputFile),
                        type = archiveType,
						configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
                        checksum = CalculateChecksumForFile(outputFile)
                    };
                    block.additionalFlags.AddRange(additionalFlags);
                    additionalFlags.Clear();
                    
                    FileInfo fileInfo = new FileInfo(outputFile);
                    if (fileInfo.Exists)
                    {
                        block.size = (int)fileInfo.Length;
                    }

                    // The archive blocks are appended to the caller's list in place, replacing the
                    // grouped blocks removed above.
                    blocks.Add(block);
                }
            }
        }

		/// <summary>
		/// Делает проверку полученных данных и выполняет команды
		/// </summary>
		/// <param name="node"></param>
		/// <param name="fileName">Имя входного файла</param>
		/// <returns>Признак успешности выполнения процедуры</returns>
		public virtual bool ProcessTerminalResponse(XmlNodeCM node, string fileName)
		{
			return true;
		}

	    /// <summary>
	    /// Publishes a file of the format read below, keeping part of its header and the payload of
	    /// each record. A null name from OnNewFileNameForBlock skips the file. Manifest fields come
	    /// from the header, size and checksum from the written output. Any failure is rethrown as a
	    /// generic InvalidFileFormat exception.
	    /// </summary>
	    private List<BlockManifest> MakeBinFromEVD(string fileName, PublishInfo info, int recordSz)
		{
			try
			{
				// Копируем файл со сжатием
				string path = OnNewFileNameForBlock(fileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock);

				if (path == null)
					return null;

                string subFolderName = OnNewSubFolderNameForFileDelegate(info.Node, info.NodeSchema);

                // The output goes to folder\subfolder\name when a subfolder is configured,
                // otherwise straight into the folder.
                string writeFileName = !string.IsNullOrEmpty(subFolderName) ? String.Format("{0}{1}\\{2}", folderName, subFolderName, path) : folderName + path;

				string folder = Path.GetDirectoryName(writeFileName);
				if (folder != null)
					Directory.CreateDirectory(folder);

				// Every read below goes into this 4 KB buffer, so the skipped prefix and each
				// record payload must fit in 4096 bytes.
				byte[] buffer = new byte[4096];

				BlockManifest block = new BlockManifest(); // Запись в манифесте

				using (FileStream readStream = File.OpenRead(fileName))
				{
					if (File.Exists(writeFileName))
						File.Delete(writeFileName);

					using (FileStream writeStream = File.Open(writeFileName, FileMode.Create))
					{
						readStream.Read(buffer, 0, 4);
						// A 4-byte big-endian length gives how many leading bytes to skip: 00 00
						// 00 10 skips 16.
						int len = (buffer[0] << 24) + (buffer[1] << 16) + (buffer[2] << 8) + (buffer[3]);
						readStream.Read(buffer, 0, len);

						// Reads a 354-byte header and writes bytes 62 to 353 (292 bytes) to the
						// output.
						readStream.Read(buffer, 0, 354);
						writeStream.Write(buffer, 62, 292);

						// Version, name (trailing NULs trimmed) and date are read as fixed 8-byte
						// ASCII fields at header offsets 97, 105 and 113.
						block.version = Encoding.ASCII.GetString(buffer, 97, 8);
						block.name = Encoding.ASCII.GetString(buffer, 105, 8).TrimEnd(new char[] { '\x0' });

						block.date = Encoding.ASCII.GetString(buffer, 113, 8);
						DateTime date;
						// The date is parsed in the current culture, then as "MM.dd.yy", and falls
						// back to today. It is stored as "yyyy/MM/dd", so "12.31.19" becomes
						// "2019/12/31".
						try
						{
							date = DateTime.Parse(block.date);
						}
						catch (Exception)
						{
							try
							{
								date = DateTime.ParseExact(block.date, "MM.dd.yy", null);
							}
							catch (Exception)
							{
								date = DateTime.Today;
							}
						}
						block.date = date.ToString("yyyy") + "/" + date.ToString("MM") + "/" + date.ToString("dd");

						// The time is the source file's creation time as "HH/mm".
						block.time = File.GetCreationTime(fileName).ToString("HH") + "/" + File.GetCreationTime(fileName).ToString("mm");
						block.owner = "SHARED";
						block.type = (int)BlockManifest.BlockType.EDA;
						block.isSecured = false;
						block.path = path;

						// Each record has an 8-byte header whose bytes 2 and 3 give the big-endian
						// payload length (00 00 01 00 means 256 bytes). Only the payload is
						// copied. The loop ends when the read position equals the file length
						// exactly.
						do
						{
							readStream.Read(buffer, 0, 8);
							int blen = (buffer[2] << 8) + buffer[3];
							readStream.Read(buffer, 0, blen);
							writeStream.Write(buffer, 0, blen);
						} while (readStream.Position != readStream.Length);

						// Size and checksum cover the stripped output before compression and
						// padding change the file.
						block.size = (int)writeStream.Length;

						// The output stream was opened for read and write, so it can be rewound
						// and read back whole for the checksum.
						byte[] data = new byte[writeStream.Length];
						writeStream.Seek(0, SeekOrigin.Begin);
						writeStream.Read(data, 0, data.Length);

						block.checksum = CalculateChecksum(data, path);
					}
				}

				// Compression comes before padding, so the padding is applied to the compressed
				// file.
				CompressFile(info.Node, writeFileName, info.Compress);
				PadFileToRecordSize(writeFileName, recordSz);

				return new List<BlockManifest> { block };
			}
			catch (Exception)
			{
				throw new Exception(Messages.Get("InvalidFileFormat"));
			}
		}

		/// <summary>
		/// Same publishing steps as MakeBinFromEVD, for a shorter header: 142 bytes, of which bytes
		/// 62 to 141 (80 bytes) are kept. Version, name and date are read from offsets 78, 94 and
		/// 118.
		/// </summary>
		private List<BlockManifest> MakeBinFromDLM(string fileName, PublishInfo info, int recordSz)
		{
			try
			{
				// Копируем файл со сжатием
				string path = OnNewFileNameForBlock(fileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock);

				if (path == null)
					return null;

                string subFolderName = OnNewSubFolderNameForFileDelegate(info.Node, info.NodeSchema);

                string writeFileName = !string.IsNullOrEmpty(subFolderName) ? String.Format("{0}{1}\\{2}", folderName, subFolderName, path) : folderName + path;

				string folder = Path.GetDirectoryName(writeFileName);
				if (folder != null)
					Directory.CreateDirectory(folder);

				byte[] buffer = new byte[4096];

				BlockManifest block = new BlockManifest(); // Запись в манифесте

				using (FileStream readStream = File.OpenRead(fileName))
				{
					if (File.Exists(writeFileName))
						File.Delete(writeFileName);

					using (FileStream writeStream = File.Open(writeFileName, FileMode.Create))
					{
						readStream.Read(buffer, 0, 4);
						int len = (buffer[0] << 24) + (buffer[1] << 16) + (buffer[2] << 8) + (buffer[3]);
						readStream.Read(buffer, 0, len);
						
						readStream.Read(buffer, 0, 142);
						writeStream.Write(buffer, 62, 80);

						block.version = Encoding.ASCII.GetString(buffer, 78, 8);
						block.name = Encoding.ASCII.GetString(buffer, 94, 8).TrimEnd(new char[] { '\x0' });
						block.date = Encoding.ASCII.GetString(buffer, 118, 8);
						DateTime date;
						try
						{
							date = DateTime.Parse(block.date);
						}
						catch (Exception)
						{
							try
							{
								date = DateTime.ParseExact(block.date, "MM.dd.yy", null);
							}
							catch (Exception)
							{
								date = DateTime.Today;
							}
						}
						block.date = date.ToString("yyyy") + "/" + date.ToString("MM") + "/" + date.ToString("dd");

						block.time = File.GetCreationTime(fileName).ToString("HH") + "/" + File.GetCreationTime(fileName).ToString("mm");
						block.owner = "SHARED";
						block.type = (int)BlockManifest.BlockType.DLM;
						block.isSecured = false;
						block.path = path;

						do
						{
							readStream.Read(buffer, 0, 8);
							int blen = (buffer[2] << 8) + buffer[3];
							readStream.Read(buffer, 0, blen);
							writeStream.Write(buffer, 0, blen);
						} while (readStream.Position != readStream.Length);

						block.size = (int)writeStream.Length;

						byte[] data = new byte[writeStream.Length];
						writeStream.Seek(0, SeekOrigin.Begin);
						writeStream.Read(data, 0, data.Length);

						block.checksum = CalculateChecksum(data, path);
					}
				}
						
				CompressFile(info.Node, writeFileName, info.Compress);
				PadFileToRecordSize(writeFileName, recordSz);

				return new List<BlockManifest> { block };
			}
			catch (Exception)
			{
				throw new Exception(Messages.Get("InvalidFileFormat"));
			}
		}

		/// <summary>
		/// Same publishing steps for a 126-byte header, of which bytes 62 to 125 (64 bytes) are
		/// kept. The name and owner come from offsets 16 and 24, the version is empty, and the date
		/// is always today's.
		/// </summary>
		private List<BlockManifest> MakeBinFromLSB(string fileName, PublishInfo info, int recordSz)
		{
			try
			{
				// Копируем файл со сжатием
				string path = OnNewFileNameForBlock(fileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock);

				if (path == null)
					return null;

                string subFolderName = OnNewSubFolderNameForFileDelegate(info.Node, info.NodeSchema);

                string writeFileName = !string.IsNullOrEmpty(subFolderName) ? String.Format("{0}{1}\\{2}", folderName, subFolderName, path) : folderName + path;

				string folder = Path.GetDirectoryName(writeFileName);
				if (folder != null)
					Directory.CreateDirectory(folder);

				byte[] buffer = new byte[4096];

				BlockManifest block = new BlockManifest(); // Запись в манифесте

				using (FileStream readStream = File.OpenRead(fileName))
				{
					if (File.Exists(writeFileName))
						File.Delete(writeFileName);

					using (FileStream writeStream = File.Open(writeFileName, FileMode.Create))
					{
						readStream.Read(buffer, 0, 4);
						int len = (buffer[0] << 24) + (buffer[1] << 16) + (buffer[2] << 8) + (buffer[3]);
						readStream.Read(buffer, 0, len);

						readStream.Read(buffer, 0, 126);
						writeStream.Write(buffer, 62, 64);

						block.version = "";
						block.name = Encoding.ASCII.GetString(buffer, 16, 8).TrimEnd(new[] { '\x0' });
						block.date = Encoding.ASCII.GetString(buffer, 113, 8);
						DateTime date = DateTime.Today;
						block.date = date.ToString("yyyy") + "/" + date.ToString("MM") + "/" + date.ToString("dd");

						block.time = File.GetCreationTime(fileName).ToString("HH") + "/" + File.GetCreationTime(fileName).ToString("mm");
						block.owner = Encoding.ASCII.GetString(buffer, 24, 8).TrimEnd(new[] { '\x0' });
						block.type = (int)BlockManifest.BlockType.LSB;
						block.isSecured = false;
						block.path = path;

						do
						{
							readStream.Read(buffer, 0, 8);
							int blen = (buffer[2] << 8) + buffer[3];
							readStream.Read(buffer, 0, blen);
							writeStream.Write(buffer, 0, blen);
						} while (readStream.Position != readStream.Length);

						block.size = (int)writeStream.Length;

						byte[] data = new byte[writeStream.Length];
						writeStream.Seek(0, SeekOrigin.Begin);
						writeStream.Read(data, 0, data.Length);

						block.checksum = CalculateChecksum(data, path);
					}
				}

				CompressFile(info.Node, writeFileName, info.Compress);
				PadFileToRecordSize(writeFileName, recordSz);

				return new List<BlockManifest> { block };
			}
			catch (Exception)
			{
				throw new Exception(Messages.Get("InvalidFileFormat"));
			}
		}

		/// <summary>
		/// Same publishing steps for a 330-byte header, of which bytes 62 to 329 (268 bytes) are
		/// kept. The name comes from offset 16, the owner is "SHARED", and the date is always
		/// today's.
		/// </summary>
		private List<BlockManifest> MakeBinFromLCA(string fileName, PublishInfo info, int recordSz)
		{
			try
			{
				// Копируем файл со сжатием
				string path = OnNewFileNameForBlock(fileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock);

				if (path == null)
					return null;

			    string subFolderName = OnNewSubFolderNameForFileDelegate(info.Node, info.NodeSchema);

                string writeFileName = !string.IsNullOrEmpty(subFolderName) ? String.Format("{0}{1}\\{2}", folderName, subFolderName, path) : folderName + path;

				string folder = Path.GetDirectoryName(writeFileName);
				if (folder != null)
					Directory.CreateDirectory(folder);

				byte[] buffer = new byte[4096];

				BlockManifest block = new BlockManifest(); // Запись в манифесте

				using (FileStream readStream = File.OpenRead(fileName))
				{
					if (File.Exists(writeFileName))
						File.Delete(writeFileName);

					using (FileStream writeStream = File.Open(writeFileName, FileMode.Create))
					{
						readStream.Read(buffer, 0, 4);
						int len = (buffer[0] << 24) + (buffer[1] << 16) + (buffer[2] << 8) + (buffer[3]);
						readStream.Read(buffer, 0, len);

						readStream.Read(buffer, 0, 330);
						writeStream.Write(buffer, 62, 268);

						block.version = "";
						block.name = Encoding.ASCII.GetString(buffer, 16, 8).TrimEnd(new[] { '\x0' });
						block.date = Encoding.ASCII.GetString(buffer, 113, 8);
						DateTime date = DateTime.Today;
						block.date = date.ToString("yyyy") + "/" + date.ToString("MM") + "/" + date.ToString("dd");

						block.time = File.GetCreationTime(fileName).ToString("HH") + "/" + File.GetCreationTime(fileName).ToString("mm");
						block.owner = "SHARED";
						block.type = (int)BlockManifest.BlockType.LCA;
						block.isSecured = false;
						block.path = path;

						do
						{
							readStream.Read(buffer, 0, 8);
							int blen = (buffer[2] << 8) + buffer[3];
							readStream.Read(buffer, 0, blen);
							writeStream.Write(buffer, 0, blen);
						} while (readStream.Position != readStream.Length);

						block.size = (int)writeStream.Length;

						byte[] data = new byte[writeStream.Length];
						writeStream.Seek(0, SeekOrigin.Begin);
						writeStream.Read(data, 0, data.Length);

						block.checksum = CalculateChecksum(data, path);
					}
				}
				CompressFile(info.Node, writeFileName, info.Compress);
				PadFileToRecordSize(writeFileName, recordSz);

				return new List<BlockManifest> { block };
			}
			catch (Exception)
			{
				throw new Exception(Messages.Get("InvalidFileFormat"));
			}
		}

		/// <summary>
		/// Publishes any file unchanged: it copies the file from disk or loads it from the database
		/// into the output folder. It then records size, checksum and zip comment, and compresses
		/// and pads the copy.
		/// </summary>
		private List<BlockManifest> MakeBinFromAny(string fileName, PublishInfo info, int recordSz)
		{
            // A ForcedFileName is used verbatim, skipping the prefix, case, truncation and rename
            // rules of OnNewFileNameForBlock.
            string path = !string.IsNullOrEmpty(info.ForcedFileName) 
                ? info.ForcedFileName
                : OnNewFileNameForBlock(fileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock);

            if (path == null)
				return null;

            string subFolderName = OnNewSubFolderNameForFileDelegate(info.Node, info.NodeSchema);

			string writeFileName = !string.IsNullOrEmpty(subFolderName) ? String.Format("{0}{1}\\{2}", folderName, subFolderName, path) : folderName + path;

		    // An existing target is cleared of attributes and deleted, unless it is the source
		    // itself, because a read-only copy would block the overwrite.
		    if (System.IO.File.Exists(writeFileName) && fileName.Equals(writeFileName, StringComparison.OrdinalIgnoreCase) == false)
		    {
		        // It is possible that file is readonly after extracting from zip
                System.IO.File.SetAttributes(writeFileName, FileAttributes.Archive);
                System.IO.File.Delete(writeFileName);
		    }

		    string folder = Path.GetDirectoryName(writeFileName);
			if (folder != null)
				Directory.CreateDirectory(folder);

            // In database storage, the bytes come from the database unless StoreFilesOnDisk or
            // ForceFileOnDisk says the file is on disk.
            if (Settings.Storage == StorageType.Database && 
                XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk") == false &&
                info.ForceFileOnDisk == false)
            {
                byte[] data = Document.DBConnection.LoadFile(fileName);
                if (data == null)
                {
                    MessagesGUI.ThrowMessage("PublishFileNotFound", info.Node.Name, fileName);
                }
                // The target file is created even when the database returned nothing, so a missing
                // file is published as an empty one after the message.
                using (BinaryWriter writer = new BinaryWriter(File.Open(writeFileName, FileMode.Create, FileAccess.ReadWrite)))
                {
                    if (data != null)
                        writer.Write(data);
                }
            }
            else
            {
                if (fileName.Equals(writeFileName, StringComparison.OrdinalIgnoreCase) == false)
                {
                    File.Copy(fileName, writeFileName, true);
                }
                // Setting only the Archive attribute clears any read-only flag copied from the
                // source.
                System.IO.File.SetAttributes(writeFileName, FileAttributes.Archive);
            }

		    // The manifest type is AnyFile unless the node forces one, with the same hex and
		    // decimal parsing as GenerateConfig.
		    int type = (int)BlockManifest.BlockType.AnyFile;
            string forceManifestType = info.Node != null ? XmlWithSchemaDocument.GetXmlAttribute(info.Node, "Lanlara:PublishFileForceManifestType", null) : null;
            if (string.IsNullOrEmpty(forceManifestType) == false)
            {
                type = forceManifestType.StartsWith("0x") == true 
                    ? Convert.ToInt32(forceManifestType, 16) 
                    : Int32.Parse(forceManifestType);
            }

		    // The manifest path includes the subfolder, for example "sub\NAME.BIN", while fileName
		    // is the full written path.
		    BlockManifest block = new BlockManifest()
            {
                type        = type, 
                path        = subFolderName != null ? String.Format("{0}\\{1}", subFolderName, path) : path,
                fileName    = writeFileName
            };

            FileInfo finfo = new FileInfo(writeFileName);
            block.size = (int)finfo.Length;

		    block.configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

		    // An optional "key=value" attribute on the node adds one extra manifest flag.
		    AddAdditionalAttributesForPublishFile(XmlWithSchemaDocument.GetXmlAttribute(info.Node, "Lanlara:PublishFileAddAttributeToManifest", null), block);
		    
            string ext = Path.GetExtension(writeFileName);
		    // For zip files, the archive comment is turned into code-page-1251 bytes and stored in
		    // variables as hex. An empty comment leaves variables as "".
		    if (ext != null && ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Place zip comments into the variable
                block.variables = "";
                ZipStrings.CodePage = 1251; 
                    
                using (ZipFile reader = new ZipFile(File.OpenRead(writeFileName)))
                {
                    block.variables += reader.ZipFileComment;
                }
                    
                if (string.IsNullOrEmpty(block.variables) == false)
                    block.variables = HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes(block.variables));
            }

		    // The checksum covers the uncompressed, unpadded copy.
		    block.checksum = CalculateChecksumForFile(writeFileName);

			CompressFile(info.Node, writeFileName, info.Compress);
			PadFileToRecordSize(writeFileName, recordSz);

			return new List<BlockManifest> { block };
		}

		/// <summary>
		/// Publishes a zip the same way as MakeBinFromAny. When MaxPartSize is positive and the
		/// copy is larger, the archive is split into several part archives. If the split yields
		/// more than one part, the copy is deleted and one block per part is returned.
		/// </summary>
		private List<BlockManifest> MakeBinFromZIP(string fileName, PublishInfo info, int recordSz)
		{
			string path = OnNewFileNameForBlock(fileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock);

			if (path == null)
				return null;

            string subFolderName = OnNewSubFolderNameForFileDelegate(info.Node, info.NodeSchema);

			string writeFileName = !string.IsNullOrEmpty(subFolderName) ? String.Format("{0}{1}\\{2}", folderName, subFolderName, path) : folderName + path;

			if (System.IO.File.Exists(writeFileName) && fileName.Equals(writeFileName, StringComparison.OrdinalIgnoreCase) == false)
			{
				// It is possible that file is readonly after extracting from zip
				System.IO.File.SetAttributes(writeFileName, FileAttributes.Archive);
				System.IO.File.Delete(writeFileName);
			}

			string folder = Path.GetDirectoryName(writeFileName);
			if (folder != null)
				Directory.CreateDirectory(folder);

            if (Settings.Storage == StorageType.Database &&
                XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk") == false &&
                info.ForceFileOnDisk == false)
            {
                byte[] data = Document.DBConnection.LoadFile(fileName);
                if (data == null)
                {
                    // Unlike MakeBinFromAny, no target file is created when the database has no
                    // data for this path.
                    MessagesGUI.ThrowMessage("PublishFileNotFound", info.Node.Name, fileName);
                }
                else
                {
                    using (BinaryWriter writer = new BinaryWriter(File.Open(writeFileName, FileMode.Create, FileAccess.ReadWrite)))
                    {
                        writer.Write(data);
                    }
                }
            }
            else
            {
                if (fileName.Equals(writeFileName, StringComparison.OrdinalIgnoreCase) == false)
                {
                    File.Copy(fileName, writeFileName, true);
                }
                System.IO.File.SetAttributes(writeFileName, FileAttributes.Archive);
            }

            List<BlockManifest> blocks;

			if (info.MaxPartSize > 0 && new FileInfo(writeFileName).Length > info.MaxPartSize)
			{
				List<BlockManifest> zipParts = SplitZIPToParts(writeFileName, info.MaxPartSize, info, recordSz, subFolderName);
				if (zipParts.Count > 1)
				{
					blocks = zipParts;
					System.IO.File.Delete(writeFileName);
				}
				else
				{
					// A split that gives a single part publishes the whole archive as one block
					// instead.
					BlockManifest block = MakeBinFromZIPHelper(path, writeFileName, info, recordSz, subFolderName);
					blocks = new List<BlockManifest> { block };
				}
			}
			else
			{
				BlockManifest block = MakeBinFromZIPHelper(path, writeFileName, info, recordSz, subFolderName);
				blocks = new List<BlockManifest> { block };
			}

			return blocks;
		}

		/// <summary>
		/// Builds the manifest block for one published zip. fileName is the published name and
		/// filePath the written copy. Size, comment and checksum are taken before compression and
		/// padding.
		/// </summary>
		private BlockManifest MakeBinFromZIPHelper(string fileName, string filePath, PublishInfo info, int recordSz, string subFolder)
		{
			BlockManifest block = new BlockManifest()
			{
				type = (int)BlockManifest.BlockType.ZIP,
				path = subFolder != null ? String.Format("{0}\\{1}", subFolder, fileName) : fileName,
				fileName = filePath,
			};

			FileInfo fileInfo = new FileInfo(filePath);
			block.size = (int)fileInfo.Length;

			block.configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

			block.variables = "";
			ZipStrings.CodePage = 1251;

			using (ZipFile reader = new ZipFile(File.OpenRead(filePath)))
			{
				block.variables += reader.ZipFileComment;
			}

			if (string.IsNullOrEmpty(block.variables) == false)
				block.variables = HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes(block.variables));

			block.checksum = CalculateChecksumForFile(filePath);

			CompressFile(info.Node, filePath, info.Compress);

			AddAdditionalAttributesForPublishFile(XmlWithSchemaDocument.GetXmlAttribute(info.Node, "Lanlara:PublishFileAddAttributeToManifest", null), block);

			PadFileToRecordSize(filePath, recordSz);

			return block;
		}

		/// <summary>
		/// Увеличивает файл для выравнивания конца файла по длине записи
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <param name="recordSize">Длина записи</param>
		public static void PadFileToRecordSize(string fileName, int recordSize)
		{
			if (recordSize > 1)
			{
				using (var s = File.Open(fileName, FileMode.Open))
				{
					if (s.Length % recordSize > 0)
					{
						long size = recordSize - s.Length % recordSize;
						s.Seek(0, SeekOrigin.End);
						byte[] pad = new byte[size];
						s.Write(pad, 0, pad.Length);
					}
				}
			}
		}

		/// <summary>
		/// Builds the published name from the source path. Node attributes take precedence, with
		/// the node's schema as fallback, for KeepFileName, prefix, postfix, PublishFileKeepCase
		/// and PublishFileForceName. A node-level prefix or postfix is used literally, with no
		/// separator added.
		/// </summary>
		protected static string OnNewFileNameForBlock(string fileName, XmlNodeCM node, XmlSchemaElement nodeSchema,
            XmlSchema schema, NewFileNameForBlockDelegate onNewFileNameForBlock)
		{
			XmlAttributeCM publishKeepFileNameNode = (node != null) ? node.GetAttributeNode("Lanlara:KeepFileName") : null;
			string publishKeepFileNameAttribute = (publishKeepFileNameNode != null) ? publishKeepFileNameNode.Value : null;

			XmlAttributeCM publishFileAddPrefixNode = (node != null) ? node.GetAttributeNode("Lanlara:PublishFileAddPrefix") : null;
			string publishFileAddPrefixAttribute = (publishFileAddPrefixNode != null) ? publishFileAddPrefixNode.Value : "";

            XmlAttributeCM publishFileAddPostfixNode = (node != null) ? node.GetAttributeNode("Lanlara:PublishFileAddPostfix") : null;
            string publishFileAddPostfixAttribute = (publishFileAddPostfixNode != null) ? publishFileAddPostfixNode.Value : "";

		    XmlAttributeCM publishFileKeepCaseNode = (node != null) ? node.GetAttributeNode("Lanlara:PublishFileKeepCase") : null;
            string publishFileKeepCaseAttribute = (publishFileKeepCaseNode != null) ? publishFileKeepCaseNode.Value : null;

			XmlAttributeCM publishFileForceNameNode = (node != null) ? node.GetAttributeNode("Lanlara:PublishFileForceName") : null;
			string publishFileForceNameAttribute = (publishFileForceNameNode != null) ? publishFileForceNameNode.Value : null;

			string addPrefixDefCharacter = "";
			string addPostfixDefCharacter = "";

			if (nodeSchema != null)
			{
				if (publishKeepFileNameAttribute == null)
				{
					publishKeepFileNameAttribute = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:KeepFileName", publishKeepFileNameAttribute);
				}

				// A schema-level prefix is "path|separator": the text of the node at that path
				// becomes the prefix, followed by the separator. With no '|', "_" is used, and
				// "path|" gives an empty separator. A missing node gives an empty prefix.
				if (String.IsNullOrEmpty(publishFileAddPrefixAttribute))
				{
					publishFileAddPrefixAttribute = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:PublishFileAddPrefix", "");
					if (!String.IsNullOrEmpty(publishFileAddPrefixAttribute))
					{
						string[] prefixParams = publishFileAddPrefixAttribute.Split('|');
						if (prefixParams[0].Contains("|") && prefixParams.Length == 1)
						{
							addPrefixDefCharacter = "";
						}
						else if (prefixParams.Length > 1)
						{
							addPrefixDefCharacter = prefixParams[1];
						}
						else
						{
							addPrefixDefCharacter = "_";
						}

						XmlNodeCM prefixParamNode = XmlWithSchemaDocument.GetNode(node, prefixParams[0]);
						if (prefixParamNode != null)
						{
							publishFileAddPrefixAttribute = prefixParamNode.InnerText;
						}
						else
						{
							publishFileAddPrefixAttribute = "";
						}
					}
				}

                // A schema-level postfix follows the same "path|separator" rule and is placed
                // before the extension.
                if (String.IsNullOrEmpty(publishFileAddPostfixAttribute))
                {
                    publishFileAddPostfixAttribute = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:PublishFileAddPostfix", "");
                    if (!String.IsNullOrEmpty(publishFileAddPostfixAttribute))
                    {
                        string[] postfixParams = publishFileAddPostfixAttribute.Split('|');
                        if (postfixParams[0].Contains("|") && postfixParams.Length == 1)
                        {
                            addPostfixDefCharacter = "";
                        }
                        else if (postfixParams.Length > 1)
                        {
                            addPostfixDefCharacter = postfixParams[1];
                        }
                        else
                        {
                            addPostfixDefCharacter = "_";
                        }

                        XmlNodeCM postfixParamNode = XmlWithSchemaDocument.GetNode(node, postfixParams[0]);
                        if (postfixParamNode != null)
                        {
                            publishFileAddPostfixAttribute = postfixParamNode.InnerText;
                        }
                        else
                        {
                            publishFileAddPostfixAttribute = "";
                        }
                    }
                }

                if (publishFileKeepCaseAttribute == null)
                {
                    publishFileKeepCaseAttribute = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:PublishFileKeepCase", null);
                }

			    if (publishFileForceNameAttribute == null) 
                {
                    publishFileForceNameAttribute = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:PublishFileForceName", null);
                }
			}

			if (string.IsNullOrEmpty(publishFileForceNameAttribute))
			{
				// Изымаем путь, оставляем только имя файла
				string tempFileName;
				bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(schema, "StoreFilesOnDisk");

				// In database storage the stored name carries a group part; only the name
				// part is kept.
				if (Settings.Storage == StorageType.Database && storeFilesOnDisk == false)
				{
					string groupNameOnly;
					DatabaseUtil.SplitFileName(fileName, out tempFileName, out groupNameOnly);
					fileName = tempFileName;
				}

				string justFileName = System.IO.Path.GetFileName(fileName);
				string upperFileName = (publishFileKeepCaseAttribute != null && publishFileKeepCaseAttribute.ToLower() == "true") ? (justFileName ?? "") : (justFileName != null ? justFileName.ToUpper() : "");

				tempFileName = upperFileName;
				upperFileName = System.IO.Path.GetFileNameWithoutExtension(tempFileName);
				string upperExt = System.IO.Path.GetExtension(tempFileName);

				// Example: source "C:\a\config.bin" with a schema prefix resolving to "42" gives
				// "42_CONFIG.BIN". That is 13 characters, so it is cut to "42_CONFIG.BI" unless
				// KeepFileName is "true".
				string result = string.Format("{0}{1}{2}{3}{4}{5}", publishFileAddPrefixAttribute, addPrefixDefCharacter, upperFileName, addPostfixDefCharacter, publishFileAddPostfixAttribute, upperExt);

				// Если мы КАТЕГОРИЧЕСКИ не хотим обрезать файл,
				// то не будем его обрезать!
				if (publishKeepFileNameAttribute == null || publishKeepFileNameAttribute.ToLower() != "true")
				{
					// Обрезаем имя файла до разумных 12 символов, если это необходимо (если это не отменено атрибутом KeepFileName)
					result = result.Substring(0, Math.Min(max_filename_size, result.Length));
				}

				if (onNewFileNameForBlock != null)
				{
					// The rename hook runs only on generated names. A forced name returns below
					// without truncation, case change or hook.
					result = onNewFileNameForBlock(result, node);
				}

				return result;
			}

			// A forced name keeps its own case and extension but still gets the prefix, postfix
			// and their separators.
			string forceFileName = System.IO.Path.GetFileNameWithoutExtension(publishFileForceNameAttribute);
			string forceExt = System.IO.Path.GetExtension(publishFileForceNameAttribute);
            return string.Format("{0}{1}{2}{3}{4}{5}", publishFileAddPrefixAttribute, addPrefixDefCharacter, forceFileName, addPostfixDefCharacter, publishFileAddPostfixAttribute, forceExt);
		}

		/// <summary>
		/// Reads PublishSubFolder only from the schema. It locates the node with the same full path
		/// in Document's XML and returns the name produced from it. It returns null when the
		/// attribute is empty or no matching node exists, and requires Document to be set.
		/// </summary>
		protected virtual string OnNewSubFolderNameForFileDelegate(XmlNodeCM node, XmlSchemaElement nodeSchema)
		{
			string subFolderAttributeRelativePath = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:PublishSubFolder", null);
			if (!string.IsNullOrEmpty(subFolderAttributeRelativePath))
			{
				string nodeFullPath = XmlWithSchemaDocument.GetFullNodePathStatic(node, nodeSchema, true);
				string[] nodePath = nodeFullPath.Split(new[] { '\\', '/' });

				XmlNodeCM nodeRootElementCM = XmlWithSchemaDocument.GetChildByName(Document.Xml.DocumentElement, nodePath[0]);
				XmlNodeCM nodeInSourceXml = Document.GetNodeByPath(nodeRootElementCM.ParentNode, nodeFullPath);
				if (nodeInSourceXml == null)
				{
					return null;
				}

				return XmlWithSchemaDocument.GetNodeUINameByAttributeName2(nodeInSourceXml, nodeSchema, false, subFolderAttributeRelativePath, false);
			}

			return null;
		}

		/// <summary>
		/// Returns null for a missing file. Otherwise it reads the whole file into memory and
		/// applies CalculateChecksum, so the result matches the in-memory checksums of the other
		/// transforms.
		/// </summary>
		protected byte[] CalculateChecksumForFile(string fileName)
		{
			byte[] checksum = null;
			if (File.Exists(fileName))
			{
				using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					byte[] buffer = new byte[fs.Length];
					fs.Seek(0, SeekOrigin.Begin);
					fs.Read(buffer, 0, buffer.Length);
					checksum = CalculateChecksum(buffer, fileName);
				}
			}
			return checksum;
		}

		/// <summary>
		/// MD5 of the stream from its current position to the end.
		/// </summary>
		public static byte[] GetMd5FileChecksum(Stream stream)
		{
			// The MD5 object is disposed here, but the stream is left open for the caller.
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				return md5.ComputeHash(stream);
			}
		}

		/// <summary>
		/// Lists the zip's file entries (directories are skipped) with their compressed sizes, then
		/// groups them into parts through FileSplitter.Split with maxPartSize as the limit. An
		/// archive with no file entries gives an empty list.
		/// </summary>
		public virtual List<List<Pair<string, long>>> GetPartsForSplit(string fileName, int maxPartSize)
		{
			List<Pair<string, long>> files = new List<Pair<string, long>>();
			using (ZipInputStream s = new ZipInputStream(File.OpenRead(fileName)))
			{
				ZipEntry entry;
				while ((entry = s.GetNextEntry()) != null)
				{
					if (entry.IsFile)
					{
						files.Add(new Pair<string, long>(entry.Name, entry.CompressedSize));
					}
				}
			}

			List<List<Pair<string, long>>> result = new List<List<Pair<string, long>>>();
			if (files.Count > 0)
			{
				List<Pair<string, long>> currentPart;
				do
				{
					// An empty part from Split ends the loop, with the remaining files list itself
					// added as the last part. Otherwise the loop also stops once files is empty.
					currentPart = FileSplitter.Split(files, maxPartSize);
				    if (currentPart.Count == 0)
				        result.Add(files);
                    else
                        result.Add(currentPart);
				} while (currentPart.Count > 0 && files.Count > 0);
			}
			return result;
		}

		/// <summary>
		/// Writes one archive per part, named with a three-digit index: "PKG.ZIP" with three parts
		/// gives PKG_000.ZIP, PKG_001.ZIP and PKG_002.ZIP. Returns an empty list when there is only
		/// one part, so the caller publishes the whole archive instead.
		/// </summary>
		private List<BlockManifest> SplitZIPToParts(string fileName, int maxPartSize, PublishInfo info, int recordSz, string subFolder)
		{
			List<BlockManifest> blocks = new List<BlockManifest>();
			List<List<Pair<string, long>>> parts = GetPartsForSplit(fileName, maxPartSize);

			if (parts.Count > 1)
			{
				string partName = Path.GetFileNameWithoutExtension(fileName);
				string ext = Path.GetExtension(fileName);
				string directory = Path.GetDirectoryName(fileName);
				for (int i = 0; i < parts.Count; i++)
				{
					// Create part
					string newPartPath = string.Format("{0}\\{1}_{2:D3}{3}", directory, partName, i, ext);
					// Each part starts as a full copy of the archive, and entries whose names are
					// not in that part are deleted within one BeginUpdate/CommitUpdate session.
					File.Copy(fileName, newPartPath, true);
					using (ZipFile zf = new ZipFile(newPartPath))
					{
						zf.BeginUpdate();
						for (int j = 0; j < zf.Count; j++)
						{
							ZipEntry entry = zf[j];
							if (entry.IsFile == true)
							{
								bool hasEntry = false;
								foreach (Pair<string, long> p in parts[i])
								{
									if (p.First == entry.Name)
									{
										hasEntry = true;
										break;
									}
								}
								if (hasEntry == false)
								{
									zf.Delete(entry);
								}
							}
						}
						zf.CommitUpdate();
					}

					BlockManifest block = new BlockManifest()
					{
						type			= (int)BlockManifest.BlockType.ZIP,
						path			= subFolder != null ? String.Format("{0}\\{1}", subFolder, Path.GetFileName(newPartPath)) : Path.GetFileName(newPartPath),
						fileName		= newPartPath
					};

					FileInfo fileInfo = new FileInfo(newPartPath);
					block.size = (int)fileInfo.Length;

					block.configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

					block.variables = "";
					ZipStrings.CodePage = 1251;

					using (ZipFile reader = new ZipFile(File.OpenRead(newPartPath)))
					{
						block.variables += reader.ZipFileComment;
					}

					if (String.IsNullOrEmpty(block.variables) == false)
						block.variables = HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes(block.variables));

					// As with single archives, each part's size, comment and checksum are taken
					// before compression and padding.
					block.checksum = CalculateChecksumForFile(newPartPath);

					CompressFile(info.Node, newPartPath, info.Compress);

					PadFileToRecordSize(newPartPath, recordSz);

					blocks.Add(block);
				}
			}
			return blocks;
		}

		/// <summary>
		/// Adds one manifest flag from a "key=value" string split on '='. Only the first two pieces
		/// are used, so "a=b=c" gives ("a", "b"). A string without '=' adds nothing.
		/// </summary>
		protected static void AddAdditionalAttributesForPublishFile(string addFileAttributeToManifest, BlockManifest block)
		{
			if (!string.IsNullOrEmpty(addFileAttributeToManifest))
			{
				string[] attributeParts = addFileAttributeToManifest.Split('=');
				if (attributeParts.Length > 1)
				{
					block.additionalFlags.Add(new Pair<string, string>(attributeParts[0], attributeParts[1]));
				}
			}
		}

	    #region Обработка параметров терминала

		/// <summary>
		/// Builds the parameters file path from the terminal schema's Compress spec.
		/// "zip,params.zip" gives folder + terminalId + "_params.zip". A single-part spec uses the
		/// ConfigFileName without extension followed directly by that spec. Returns null without a
		/// schema, a Compress attribute or, for a single-part spec, a ConfigFileName.
		/// </summary>
		public static string GetParametersFileName(XmlSchemaElement terminalNodeSchema, string folderName, string terminalId)
		{
			string parametersFileName = null;

			if (terminalNodeSchema != null)
			{
				string compress = XmlWithSchemaDocument.GetSchemaAttribute(terminalNodeSchema, "Lanlara:Compress", null);

				string configFileNameAttributeValue = XmlWithSchemaDocument.GetSchemaAttribute(terminalNodeSchema, "Lanlara:ConfigFileName", null);

				if (!String.IsNullOrEmpty(compress))
				{
					string[] compressParams = compress.Split(',');
					if (compressParams.Length > 1)
					{
						parametersFileName = (folderName ?? "") + (terminalId ?? "") + "_" + compressParams[1];
					}
					else if (!String.IsNullOrEmpty(configFileNameAttributeValue))
					{
						parametersFileName = (folderName ?? "") + (terminalId ?? "") + "_" + Path.GetFileNameWithoutExtension(configFileNameAttributeValue) + compressParams[0];
					}
				}
			}

			return parametersFileName;
		}
		#endregion // Обработка параметров терминала
	}
}
