using System.Xml;

namespace Lanlara.Xml
{
	/// <summary>
	/// Common base of the in-memory nodes and attributes: a name, a value, the node type, the
	/// owner document and the parent node.
	/// </summary>
	public class XmlElementCM
	{
		protected string name;
		protected string valueNode;

		protected XmlElementCM()
		{
		}

		/// <summary>
		/// The name is interned in the owner document's name table, so nodes of one name share
		/// one string.
		/// </summary>
		public XmlElementCM(string name, XmlDocumentCM doc)
		{
			this.name = (doc != null && name != null) ? doc.AddString(name) : name;
			OwnerDocument = doc;
		}

		public string Name
		{
			get { return name; }
		}

		public XmlNodeType NodeType { get; set; }

		public XmlDocumentCM OwnerDocument { get; set; }

		public XmlNodeCM ParentNode { get; set; }

		public virtual string Value
		{
			get { return valueNode; }
			set { valueNode = value; }
		}

		public virtual void ChangeOwner(XmlDocumentCM newOwner)
		{
			OwnerDocument = newOwner;
		}

		public virtual XmlElementCM CloneNode(bool deep)
		{
			return CloneNode(deep, name);
		}

		public virtual XmlElementCM CloneNode(bool deep, string newName)
		{
			XmlElementCM cloned = new XmlElementCM(newName, OwnerDocument);
			cloned.NodeType = NodeType;
			cloned.valueNode = valueNode;
			return cloned;
		}
	}
}
