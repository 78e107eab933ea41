using System.Xml;

namespace Lanlara.Xml
{
	/// <summary>
	/// An attribute of an XmlNodeCM: a name and a value, owned by a document and an element.
	/// </summary>
	public class XmlAttributeCM : XmlElementCM
	{
		public XmlAttributeCM(string name, string value, XmlDocumentCM doc, XmlNodeCM ownerElement)
			: base(name, doc)
		{
			NodeType = XmlNodeType.Attribute;
			valueNode = value;
			ParentNode = ownerElement;
		}

		public override XmlElementCM CloneNode(bool deep, string newName)
		{
			return new XmlAttributeCM(newName, valueNode, OwnerDocument, null);
		}
	}
}
