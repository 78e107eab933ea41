/*
 * Frames XML values as binary records, steered by Params, a pipe-separated string. A non-zero
 * first field is the maximum record size and turns this framing on; zero sends every node to the
 * base generator. A second field of md5 switches the checksum to an MD5 hash. Nodes two levels
 * below the document become numbered, padded records; deeper nodes are wrapped as BER-TLV under
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Lanlara.Xml;
using xTag;

namespace Lanlara.BelveLix
{
	public class BRAVADORPublisher : Lanlara.PublishLibrary.TLVFileGenerator
	{
		/// <summary>
		/// Record number written into each record, starting at 1. It is never reset, so a reused
		/// instance keeps counting across runs.
		/// </summary>
		private int indexOfElement = 1;

		public BRAVADORPublisher()
		{
			this.TLVTag = new xTag.BerTLVTag();
		}

		public override byte[] GenerateComplexTag(XmlNodeCM node, object valueObject)
		{
			string[] strings = this.Params.Split('|');
			if (strings.Length >= 1 && Convert.ToInt32(strings[0]) != 0)
			{
				byte[] bytes = (byte[])valueObject;
				if (bytes != null && !(node.ParentNode is XmlDocumentCM))
				{
					XmlNodeCM parent = node.ParentNode;
					if (parent != null && parent.ParentNode is XmlDocumentCM)
					{
						// The record is a 2-byte big-endian length, a 2-byte big-endian index, the
						// payload, then zero padding. For example, 3 payload bytes with index 1
						// and maximum size 10 give 00 03 00 01 p p p 00 00 00.
						List<byte> list = new List<byte>();

						byte[] lenArr = new byte[2];
						lenArr[0] = (byte)((bytes.Length >> 8) & 0xFF);
						lenArr[1] = (byte)(bytes.Length & 0xFF);
						list.AddRange(lenArr);

						byte[] indexOfElementArr = new byte[2];
						indexOfElementArr[0] = (byte)((indexOfElement >> 8) & 0xFF);
						indexOfElementArr[1] = (byte)(indexOfElement & 0xFF);
						list.AddRange(indexOfElementArr);
						indexOfElement++;

						list.AddRange(bytes);

						int maxSize = Convert.ToInt32(strings[0]);
						if (maxSize > list.Count)
						{
							byte[] additionalByties = new byte[maxSize - list.Count];
							list.AddRange(additionalByties);
						}

						bytes = list.ToArray();

						// Padding only fills up to the limit. A payload longer than the limit
						// minus the 4 header bytes stays oversized and is reported here.
						if (bytes.Length > Convert.ToInt32(strings[0]))
						{
							MessagesGUI.ThrowMessage("PublishErrorMaxSize", new object[] { node.Name });
						}
					}
					else
					{
						XmlAttributeCM attr = node.GetAttributeNode(ConfigMaster.Attributes.SchemeAttributes.GetShortName("Lanlara:PublishSkipTagLength"));

						// When PublishSkipTagLength is set to anything other than false, the
						// payload is returned without tag and length, and the size check is
						// skipped.
						this.TLVTag.Init(this.Id, bytes, true);
						if (attr == null || attr.Value.ToLower() == "false")
						{
							bytes = this.TLVTag.Generate();
							if (bytes.Length > Convert.ToInt32(strings[0]))
							{
								MessagesGUI.ThrowMessage("PublishErrorMaxSize", new object[] { node.Name });
							}
						}
					}
				}

				return bytes;
			}

			return base.GenerateComplexTag(node, valueObject);
		}

		public override byte[] CalculateChecksum(byte[] data, string name)
		{
			string[] strings = this.Params.Split('|');
			if (strings.Length >= 2 && strings[1].ToLower() == "md5")
			{
				System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
				return md5.ComputeHash(data);
			}

			return base.CalculateChecksum(data, name);
		}
	}
}
