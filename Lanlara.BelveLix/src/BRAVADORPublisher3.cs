/*
 * Expands a list of variable lines into installation commands. Params may give the root element,
 * the child element and a line template, separated by pipes. Without all three, Installation,
 * Variables and 1;SET;{0} plus a newline are used. Strings go out in code page 866 and the
 * generated commands in code page 1251. All other nodes keep their bytes.
 */
using System;
using System.Security.Cryptography;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
	public class BRAVADORPublisher3 : Lanlara.PublishLibrary.TLVFileGenerator
	{
		public override byte[] GenerateString(XmlNodeCM node, object valueObject)
		{
			return System.Text.Encoding.GetEncoding(866).GetBytes((string)valueObject);
		}

		public override byte[] GenerateComplexTag(XmlNodeCM node, object valueObject)
		{
			string[] strings = this.Params.Split('|');
			string rootName = "Installation";
			string nodeName = "Variables";
			string template = "1;SET;{0}\n";
			
			if (strings.Length >= 3)
			{
				rootName = strings[0];
				nodeName = strings[1];
				template = strings[2];
			}

			byte[] bytes = (byte[])valueObject;

			if (node.HasChildNodes && node.Name == rootName)
			{
				XmlNodeCM variablesNode = Lanlara.Xml.XmlWithSchemaDocument.GetChildByName(node, nodeName);
				if (variablesNode != null)
				{
					// Splitting on both line-break characters and dropping empty entries means
					// CRLF pairs and blank lines add no commands. For example, a=1 and b=2 on two
					// lines give 1;SET;a=1 and 1;SET;b=2, each ending in a newline.
					string[] variables = variablesNode.InnerText.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

					string newVariablesForInstallation = "";

					for (int i = 0; i < variables.Length; i++)
					{
						newVariablesForInstallation += string.Format(template, variables[i]);
					}

					bytes = System.Text.Encoding.GetEncoding(1251).GetBytes(newVariablesForInstallation);
				}
			}


			return bytes;
		}
	}
}
