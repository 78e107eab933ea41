/*
 * Builds command text for the TLV generator. Plain strings are encoded in code page 866. A node
 * named command (in any case) that has children is turned into one line: its type, name and value
 * texts joined by Params.
 */
using System;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
	public class BRAVADORCommandPublisher : Lanlara.PublishLibrary.TLVFileGenerator
	{
		public override byte[] GenerateString(XmlNodeCM node, object valueObject)
		{
			return System.Text.Encoding.GetEncoding(866).GetBytes((string)valueObject);
		}

		public override byte[] GenerateComplexTag(XmlNodeCM node, object valueObject)
		{
			byte[] bytes = (byte[])valueObject;
			if (node.HasChildNodes && node.Name.ToLower() == "command")
			{
				XmlNodeCM type = Lanlara.Xml.XmlWithSchemaDocument.GetChildByName(node, "type");
				XmlNodeCM name = Lanlara.Xml.XmlWithSchemaDocument.GetChildByName(node, "name");
				XmlNodeCM value = Lanlara.Xml.XmlWithSchemaDocument.GetChildByName(node, "value");

				// A missing child becomes an empty field. For example, type A, name B, value C and
				// Params ";" give A;B;C plus a newline, which replaces the incoming bytes and is
				// encoded in code page 1251.
				string str = string.Format("{0}{3}{1}{3}{2}\n",
					(type != null) ? type.InnerText : "",
					(name != null) ? name.InnerText : "",
					(value != null) ? value.InnerText : "",
					this.Params);
				bytes = System.Text.Encoding.GetEncoding(1251).GetBytes(str);
			}

			return bytes;
		}
	}
}
