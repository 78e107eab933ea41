/*
 * Converts an XML tree into one tagged binary byte array by walking it depth-first and handing
 * each leaf value and each container element to the TLVFileGenerator set through Generator. The
 * tree comes either from a file loaded by the string constructor, in which case the result is also
 * written beside it with a .tlv extension, or from an in-memory copy of a node. Each leaf is
 * parsed according to its Type attribute and then passed to the BerTlvTagPublishing event, which
 * may cancel it or replace its value, before it is encoded and BerTlvTagPublished is raised. An
 * element's id comes from its identifier attribute, or else from its position among its parent's
 * element children. Generator and, where needed, IdentName must be set before any Generate call.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using Lanlara.Xml;

using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.ConfigMaster.Attributes;

using Lanlara.PublishLibrary;

namespace xTag
{
	public class PublishFileGenerator
	{
        /// <summary>
        /// Source path given to the string constructor; Generate derives the output file name from
        /// it by swapping the extension. The node constructor leaves it at its initial value.
        /// </summary>
        private readonly string xmlName = "";
        //============================================
        private string identName = "Id";
        //============================================
        private bool isWorkWithFiles = true;
        //============================================
        readonly private XmlDocumentCM doc;
		//============================================
		private TLVFileGenerator generator;
		//============================================
		#region BerTlvTag Publishing
		/// <summary>
		/// Event information structure.
		/// </summary>
		/// <remarks>
		/// This class informs subscribers about BER-TLV element publishing.
		/// </remarks>
		public class BerTlvTagPublishingHandlerArgs : CancellableHandlerArgs
		{
			internal  BerTlvTagPublishingHandlerArgs(XmlNodeCM node, int id, object value)
			{
				this.Node = node;
				this.Id = id;
				// Value is the only writable field; a handler's replacement is read back by
				// FireBerTlvTagPublishing and encoded instead of the parsed value.
				this.Value = value;
			}

			/// <summary>
			/// Represents XML element node.
			/// </summary>
			public readonly XmlNodeCM Node;
			/// <summary>
			/// BER-TLV element identifier.
			/// </summary>
			public readonly int Id;
			/// <summary>
			/// Element value.
			/// </summary>
			public object Value;
		}
		/// <summary>
		/// Handles the event raised before BER-TLV element publishing.
		/// </summary>
		public delegate void BerTlvTagPublishingHandler(BerTlvTagPublishingHandlerArgs args);
		/// <summary>
		/// Handles the event raised after BER-TLV element publishing.
		/// </summary>
		public delegate void BerTlvTagPublishedHandler(XmlNodeCM node, int id, object value);
		//============================================
		/// <summary>
		/// Occurs before BER-TLV element publishing.
		/// </summary>
		public event BerTlvTagPublishingHandler BerTlvTagPublishing;
		/// <summary>
		/// Occurs after BER-TLV element publishing.
		/// </summary>
		public event BerTlvTagPublishedHandler BerTlvTagPublished;
		//============================================
		#endregion
		//============================================
		public PublishFileGenerator(string xmlName)
        {
            // Always true at this point, because the initializer has already run and nothing else
            // runs first; the file is therefore always loaded on this path.
            if (isWorkWithFiles)
            {
                if (string.IsNullOrEmpty(xmlName))
                {
                    throw new NotSupportedException("Xml file name is invalid!");
                }
                this.xmlName = xmlName;
                try
                {
                    // Any load failure, such as a missing file or malformed XML, is rethrown as
                    // NotSupportedException with the path added; the original exception is not
                    // attached as the inner exception.
                    doc = new XmlDocumentCM();
                    doc.Load(this.xmlName);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    message += "\r\nXml document is not loaded! (" + this.xmlName + ")";
                    throw new NotSupportedException(message);
                }
            }
		}
		//============================================
		public PublishFileGenerator(XmlNodeCM node)
		{
			// The node's markup is copied into a separate document, so generation never touches
			// the source tree. No file name is set on this path, so file output starts off.
			isWorkWithFiles = false;
			doc = new XmlDocumentCM();
			// Whitespace-only children are kept in the copy, and CheckNode treats them like text
			// nodes.
			doc.PreserveWhitespace = true;
			doc.LoadXml(node.OuterXml);
		}
		//============================================
		public TLVFileGenerator Generator
		{
			get { return generator; }
			set { generator = value; }
		}
		//============================================
		public string IdentName
		{
			// Write-only; GenerateID reads identName for each node, so set it before calling
			// Generate.
			set 
			{ 
				identName = value; 
			}
		}
		//============================================
        public bool IsWorkWithFiles
        {
            // Only changes whether the result is written to disk; the document was already loaded
            // or copied by the constructor.
            set 
            {
                isWorkWithFiles = value;
            }
        }
        //============================================
		public byte[] Generate(List<XmlNodeCM> ignoreNodes)
		{
            // Example: "data/card.xml" gives "data/card.tlv".
            string fileName = Path.ChangeExtension(xmlName, "tlv");
			// The root has no parent position, so 1 is its fallback id.
			byte[] data = Generate(ignoreNodes, doc.DocumentElement, 1);
            if (isWorkWithFiles)
            {
                // A null or empty result writes nothing, so a .tlv file from an earlier run is
                // left untouched in that case.
                if (data != null && data.Length > 0)
                {
                    // The old file is deleted first because FileMode.CreateNew throws an
                    // IOException when the file already exists.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    using (FileStream fileStream = new FileStream(fileName, FileMode.CreateNew))
                    {
                        // Write(byte[]) writes the raw bytes with no length prefix; disposing the
                        // FileStream flushes them.
                        BinaryWriter writer = new BinaryWriter(fileStream);
                        writer.Write(data);
                    }
                }
            }
			return data;
		}
		//============================================
        public byte[] Generate(List<XmlNodeCM> ignoreNodes, bool generateEmpty)
		{
            string fileName = Path.ChangeExtension(xmlName, "tlv");
            // Handles a root element with no children. The whole tree walk is skipped, and the
            // root is encoded directly as an empty container.
            if (generateEmpty == true && (doc.DocumentElement == null || (doc.DocumentElement.HasChildNodes == false && doc.DocumentElement.Value == null)))
			{
				generator.Id = GenerateID(doc.DocumentElement, 1);
				// The encoder's own setting is saved and then restored in the finally block, so
				// forcing empty tags on lasts only for this one call, even if encoding throws.
				bool currGenerateEmptyTags = generator.GenerateEmptyTags;
				generator.GenerateEmptyTags = true;
				byte[] data;
				try
				{
					// Null content means the root is encoded with no inner tags at all.
					data = generator.GenerateComplexTag(doc.DocumentElement, null);
				}
				finally
				{
					generator.GenerateEmptyTags = currGenerateEmptyTags;
				}
                // File output follows the same rules as the one-argument overload.
                if (isWorkWithFiles)
                {
                    if (data != null && data.Length > 0)
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                        using (FileStream fileStream = new FileStream(fileName, FileMode.CreateNew))
                        {
                            BinaryWriter writer = new BinaryWriter(fileStream);
                            writer.Write(data);
                        }

                    }
                }
				return data;
			}
			else
			{
                // A document with content takes the normal path, which also writes the file.
                return Generate(ignoreNodes);
			}
		}
		//============================================
        private byte[] Generate(List<XmlNodeCM> ignoreNodes, XmlNodeCM node, int nodeId)
		{
			try
			{
                // Only elements, text and whitespace nodes produce bytes. Comments, processing
                // instructions and other node kinds give null, and the caller skips them.
                if (node == null || (node.NodeType != XmlNodeType.Text
                    && node.NodeType != XmlNodeType.Element
                    && node.NodeType != XmlNodeType.Whitespace))
                {
                    return null;
                }
                // Matching is by Name only, so every element with an ignored name is skipped
                // together with its whole subtree, anywhere in the tree. The list must not be
                // null.
                foreach (XmlNodeCM item in ignoreNodes)
                {
                    if (item.Name == node.Name)
                    {
                        return null; //we skip ignored nodes
                    }
                }
                List<byte> list = new List<byte>();
                // The node's id attribute takes priority; otherwise the position passed by the
                // caller is used.
                int id = GenerateID(node, nodeId);
                XmlNodeCM nodeText = null;
                XmlNodeCM nodeElement = null;
                // The encoder calls below take no id argument, so the id reaches the generator
                // through generator.Id.
                generator.Id = id;
                // Leaf values arrive here as nodes with a non-empty Value. Nodes without one are
                // handled below as containers.
                if (string.IsNullOrEmpty(node.Value) == false)
                {
                    // Nodes without a Type attribute are encoded as strings.
                    byte type = XConstants.String;
                    XmlAttributeCM attributeType = node.GetAttributeNode("Type");
                    if (attributeType != null && string.IsNullOrEmpty(attributeType.Value) == false)
                    {
                        // Matching ignores case. "long" and "int64" are separate types: "long" is
                        // parsed as a 32-bit value by GenerateLong, and "int64" as a 64-bit value.
                        // An unknown name throws, and the catch below adds the node name to the
                        // message.
                        switch (attributeType.Value.ToLower())
                        {
                            case "string":
                                type = XConstants.String;
                                break;
                            case "long":
                                type = XConstants.Long;
                                break;
                            case "int64":
                                type = XConstants.Int64;
                                break;
                            case "double":
                                type = XConstants.Double;
                                break;
                            case "binarydata":
                                type = XConstants.BinaryData;
                                break;
                            case "bool":
                                type = XConstants.Bool;
                                break;
                            case "short":
                                type = XConstants.Short;
                                break;
                            case "ushort":
                                type = XConstants.UShort;
                                break;
                            case "ulong":
                                type = XConstants.ULong;
                                break;
                            case "byte":
                                type = XConstants.Byte;
                                break;
                            case "date":
                                type = XConstants.Date;
                                break;
                            case "time":
                                type = XConstants.Time;
                                break;
                            case "datetime":
                                type = XConstants.DateTime;
                                break;
                            default:
                                throw new NotSupportedException("Invalid type \"" + attributeType.Value + "\"");
                        }
                    }
                    if (type == XConstants.String)
                    {
                        list.AddRange(GenerateString(id, node));
                    }
                    else if (type == XConstants.Double)
                    {
                        list.AddRange(GenerateDouble(id, node));
                    }
                    else if (type == XConstants.Long)
                    {
                        list.AddRange(GenerateLong(id, node));
                    }
                    else if (type == XConstants.ULong)
                    {
                        list.AddRange(GenerateULong(id, node));
                    }
                    else if (type == XConstants.Int64)
                    {
                        list.AddRange(GenerateInt64(id, node));
                    }
                    else if (type == XConstants.BinaryData)
                    {
                        list.AddRange(GenerateBinary(id, node));
                    }
                    else if (type == XConstants.Bool)
                    {
                        list.AddRange(GenerateBool(id, node));
                    }
                    else if (type == XConstants.Short)
                    {
                        list.AddRange(GenerateShort(id, node));
                    }
                    else if (type == XConstants.UShort)
                    {
                        list.AddRange(GenerateUShort(id, node));
                    }
                    else if (type == XConstants.Byte)
                    {
                        list.AddRange(GenerateByte(id, node));
                    }
                    else if (type == XConstants.Date)
                    {
                        list.AddRange(GenerateDate(id, node));
                    }
                    else if (type == XConstants.Time)
                    {
                        list.AddRange(GenerateTime(id, node));
                    }
                    else if (type == XConstants.DateTime)
                    {
                        list.AddRange(GenerateDateTime(id, node));
                    }
                }
                else
                {
                    // Fails if text and element children are mixed; otherwise finds out whether
                    // the node holds a text value.
                    CheckNode(node, out nodeElement, out nodeText);
                    if (nodeText != null)
                    {
                        // A single text child is encoded as a leaf, and the element's id is passed
                        // down as its fallback, so the value is tagged with the element's id.
                        return Generate(ignoreNodes, nodeText, id);
                    }
                    else
                    {
                        // Only element children are numbered, starting at 1. An ignored child
                        // still uses up a number, because i++ runs before Generate checks the
                        // ignore list. Example: children A, B (ignored), C without ids get ids 1
                        // and 3.
                        int i = 1;
                        if (true == node.HasChildNodes)
                        {
                            foreach (XmlNodeCM child in node.ChildNodes)
                            {
                                if (child.NodeType == XmlNodeType.Element)
                                {
                                    byte[] childData = Generate(ignoreNodes, child, i++);
                                    // childData may be null for ignored or empty children;
                                    // AppendTag receives it anyway and decides what goes into
                                    // list.
                                    generator.AppendTag(child, list, childData);
                                }
                            }
                        }
                        // Generate was called recursively for the children, and each call
                        // overwrote generator.Id, so the container's id is restored before the
                        // container is wrapped.
                        generator.Id = id;
                        // The collected child bytes become the content of this node's own complex
                        // tag.
                        byte[] nodeData = generator.GenerateComplexTag(node, list.ToArray());
                        if (nodeData != null)
                        {
                            list = new List<byte>(nodeData);
                        }
                        else
                        {
                            // A null result from the generator clears the list, so this node
                            // yields null below.
                            list.Clear();
                        }
                    }
                }
				// An empty result is returned as null, not as an empty array; callers test for
				// null.
				return list.Count > 0 ? list.ToArray() : null;
			}
			catch(Exception exc)
			{
				// Each recursion level wraps the exception again, adding its own node name and the
				// first 100 characters of its text. The final message therefore lists the path
				// from the failing leaf outward, and the first failure is kept at the bottom of
				// the InnerException chain.
				string nodeValue = node == null ? "" : node.InnerText;
                string message = string.Format("{0}, node = {1}, value = {2}",
                    exc.Message, node == null ? "" : node.Name, nodeValue.Substring(0, nodeValue.Length < 100 ? nodeValue.Length : 100));
                throw new Exception(message, exc);
			}
		}
		//============================================
		private byte[] GenerateByte(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			// The same steps are used by every leaf encoder below: take the text or its override,
			// return null if it is empty, convert it, let handlers cancel or replace it, encode
			// it, then report it.
			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			// An empty value returns null without raising either event.
			if (value == "")
				return data;
			XmlAttributeCM attributeArraySize = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.ArraySize));
			// With a non-empty ArraySize attribute, the text is passed on unparsed as a string.
			// Otherwise Convert.ToByte parses it as a decimal number, so "300" throws an
			// OverflowException.
			bool isArray = attributeArraySize != null && attributeArraySize.Value.Length != 0;
			object oValue = isArray ? (object)value : (object)Convert.ToByte(value);

			// A cancelling handler leaves data null, and BerTlvTagPublished is not raised. A
			// handler's replacement value reaches the generator in whatever type the handler gave
			// it.
			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateByte(node, oValue);
				// Raised only after encoding, and it carries the final value, including any
				// replacement.
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateBool(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Only "true", in any letter case, gives true; "1", "yes" or any other text gives
			// false without an error.
			object oValue = value.ToLower() == "true" ? true : false;

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateBool(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateBinary(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Handlers see the byte form produced by Text.Str2Bytes, not the original string.
			object oValue = Text.Str2Bytes(value);

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateBinary(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateDouble(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Passed on as an unparsed string; the generator does the conversion.
			object oValue = value;

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateDouble(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateString(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Passed on as the string, with no conversion here.
			object oValue = value; 

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateString(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateShort(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// The hex branch is taken only for a lower-case "0x" prefix, and Convert.ToInt16 with
			// base 16 reads the bits as signed, so "0xFFFF" gives -1. "0X10" falls to short.Parse
			// and throws a FormatException.
			short v = value.StartsWith("0x") ? Convert.ToInt16(value, 16) : short.Parse(value);
			object oValue = v; 

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateShort(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateUShort(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// "0x10" gives 16; a decimal value above 65535, such as "70000", throws an
			// OverflowException.
			ushort v = value.StartsWith("0x") ? Convert.ToUInt16(value, 16) : ushort.Parse(value);
			object oValue = v;

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateUShort(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateInt64(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// "0x8000000000000000" gives long.MinValue, because hex parsing reads the bits as
			// signed. Decimal text goes through Convert.ToInt64.
			long v = value.StartsWith("0x") ? Convert.ToInt64(value, 16) : Convert.ToInt64(value);
			object oValue = v;

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateInt64(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateLong(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Despite the type name, only 32-bit values are parsed, and the value is boxed as int:
			// "0xFFFFFFFF" gives -1, and "3000000000" throws an OverflowException.
			long v = value.StartsWith("0x") ? Convert.ToInt32(value, 16) : int.Parse(value);
			object oValue = (int)v;

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateLong(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateULong(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Parsed as 32-bit unsigned and then widened, so the boxed value is a ulong but
			// "4294967296" throws an OverflowException from uint.Parse.
			ulong v = value.StartsWith("0x") ? Convert.ToUInt32(value, 16) : uint.Parse(value);
			object oValue = v;

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateULong(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateTime(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Time text is passed on unparsed.
			object oValue = value; 

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateTime(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateDate(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Date text is passed on unparsed.
			object oValue = value; 

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateDate(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private byte[] GenerateDateTime(int id, XmlNodeCM node)
		{
            byte[] data = null;
            XmlNodeCM nodeData = node;
            // NOTE: This code is introduced to generate values from some different attribute!
            XmlAttributeCM attributePublishEnum = nodeData.GetAttributeNode(SchemeAttributes.GetShortName(SchemeAttributes.PublishEnumValue));

			string value = node.InnerText ?? "";
			if (attributePublishEnum != null && attributePublishEnum.Value.Length != 0)
			{
				value = attributePublishEnum.Value;
			}
			if (value == "")
				return data;
			// Date-time text is passed on unparsed.
			object oValue = value; 

			if (FireBerTlvTagPublishing(nodeData, id, ref oValue) == true)
			{
				data = generator.GenerateDateTime(node, oValue);
				FireBerTlvTagPublished(nodeData, id, oValue);
			}
			return data;
		}
		//============================================
		private static void CheckNode(XmlNodeCM node, out XmlNodeCM nodeElement, out XmlNodeCM nodeText)
		{
			// Both out values stay null when the node has no children, and the caller then treats
			// the node as a container with nothing inside.
			nodeElement = null;
			nodeText = null;
			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					// Element children and text children cannot be mixed, in either order.
					// Example: <A>x<B/></A> throws with A's path. Whitespace counts as text, and
					// node kinds not listed here are passed over.
					switch (child.NodeType)
					{
						case XmlNodeType.Element:
							if (nodeText != null)
								throw new NotSupportedException("Non compatible composite node\r\n" + GetNodeKey(node));
							nodeElement = child;
							break;
						case XmlNodeType.Text:
							if (nodeElement != null)
								throw new NotSupportedException("Non compatible composite node\r\n" + GetNodeKey(node));
							nodeText = child;
							break;
						case XmlNodeType.Whitespace:
							if (nodeElement != null)
								throw new NotSupportedException("Non compatible composite node\r\n" + GetNodeKey(node));
							nodeText = child;
							break;
						case XmlNodeType.Attribute:
							break; //just ignore
					}
				}
			}
		}
		//============================================
		private static string GetNodeKey(XmlNodeCM node)
		{
			// Builds a readable path for error messages. Example: for the second Item in
			// <Root><Item/><Other/><Item/></Root> the result is "Root[1]/Item[2]". A node that is
			// not an element gives an empty key.
			string key = "";
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				key = node.Name;
				int position = 1;
				XmlNodeCM parent = node.ParentNode;
				if (parent != null && parent.NodeType == XmlNodeType.Element)
				{
					if (parent.ChildNodes != null)
					{
						// Counts earlier element siblings with the same name, up to the node
						// itself, to get its 1-based position.
						foreach (XmlNodeCM child in parent.ChildNodes)
						{
							if (child.NodeType == XmlNodeType.Element)
							{
								if (child == node)
									break;
								else if (key == child.Name)
									position++;
							}
						}
					}
				}
				else
					parent = null;
				{
					// The recursion stops at a parent that is not an element, such as the
					// document, so the top element starts the path.
					key += "[" + position + "]";
					if (parent != null)
						key = GetNodeKey(parent) + "/" + key;
				}
			}
			return key;
		}

		
		private int GenerateID(XmlNodeCM node, int nodeId)
		{
			// Looks up the attribute named by identName, which is "Id" unless IdentName was set.
			XmlAttributeCM id = node.GetAttributeNode(identName);
            int newId;
			if (id == null)
			{
                newId = nodeId;
			}
			else
			{
                try
                {
                    // Hex is recognised only by a lower-case "0x" after trimming, and the digits
                    // after it are parsed: "0x9F02" gives 40706. Other text is read as a decimal
                    // number.
                    newId = id.Value.Trim().StartsWith("0x") ? Convert.ToInt32(id.Value.Trim().Substring(2), 16) : Convert.ToInt32(id.Value);
                }
                catch
                {
                    // Text that cannot be parsed gives id 0 without an error, so several such
                    // nodes may share id 0.
                    newId = 0;
                }
			}
            return newId;
		}
		//============================================
		#region BerTlvTag Publishing Method
		//============================================
		/// <summary>
		/// Raises the <see cref="BerTlvTagPublishing"/> event. 
		/// The method checks invocation list to call the delegate.
		/// </summary>
		protected bool FireBerTlvTagPublishing(XmlNodeCM node, int id, ref object value)
		{
			// With no subscribers, the value is left unchanged and the caller always encodes it.
			if(BerTlvTagPublishing != null)
			{
				BerTlvTagPublishingHandlerArgs args = new BerTlvTagPublishingHandlerArgs(node, id, value);
				// All subscribers share one args object, so a later handler sees Value and Cancel
				// as earlier handlers left them, and the state after the last handler decides the
				// result.
				BerTlvTagPublishing(args);
				if(args.Cancel == true)
					return false;
				else
					value = args.Value;
			}
			return true;
		}
		/// <summary>
		/// Raises the <see cref="BerTlvTagPublished"/> event. 
		/// The method checks invocation list to call the delegate.
		/// </summary>
		protected void FireBerTlvTagPublished(XmlNodeCM node, int id, object value)
		{
			// Receives the value that was actually encoded, after any replacement.
			if(BerTlvTagPublished != null)
			{
				BerTlvTagPublished(node, id, value);
			}
		}
		//============================================
		#endregion
		//============================================
	}
}
