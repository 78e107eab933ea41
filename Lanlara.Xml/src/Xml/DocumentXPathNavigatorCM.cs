/*
 * Each navigator position is three fields: the node, attributeIndex for an attribute, and onText
 * for the synthetic text child of that node. The XPath engine walks the tree only through the
 * MoveTo methods, and Clone copies all three fields so that iterators can branch off at a
 * position. The attribute list is rebuilt by GetAttributes on every access, so an attribute index
 * is a position in that freshly built list. Namespaces and ids are not modelled: every name has an
 * empty namespace URI, and those moves always fail.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace Lanlara.Xml
{
	/// <summary>
	/// XPath view of an XmlDocumentCM tree. The document is the root, every other node an element;
	/// a node's value is a text child in front of its element children, and its attributes are its
	/// XmlAttributeCMs followed by Anchor and AnchorRef when they are set (as WriteTo writes them).
	/// </summary>
	public class DocumentXPathNavigatorCM : XPathNavigator
	{
		private readonly XmlDocumentCM document;
		private XmlNodeCM node;
		/// <summary>
		/// -1 when not on an attribute; otherwise an index into the GetAttributes list, where
		/// Anchor and AnchorRef follow the XmlAttributeCMs.
		/// </summary>
		private int attributeIndex = -1;
		/// <summary>
		/// When true, node still points to the element that owns the value, and the text child is
		/// only this flag.
		/// </summary>
		private bool onText;

		public DocumentXPathNavigatorCM(XmlDocumentCM document, XmlNodeCM node)
		{
			this.document = document;
			this.node = node;
		}

		private DocumentXPathNavigatorCM(DocumentXPathNavigatorCM other)
		{
			document = other.document;
			node = other.node;
			attributeIndex = other.attributeIndex;
			onText = other.onText;
		}

		private static bool IsRoot(XmlNodeCM n)
		{
			return n.NodeType == XmlNodeType.Document;
		}

		private static bool HasText(XmlNodeCM n)
		{
			// The root never gets a text child, even when it has a value, and a null or empty
			// value gives none.
			return !IsRoot(n) && !string.IsNullOrEmpty(n.Value);
		}

		private static List<KeyValuePair<string, string>> GetAttributes(XmlNodeCM n)
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			if (n.Attributes != null)
			{
				foreach (XmlAttributeCM attr in n.Attributes)
					list.Add(new KeyValuePair<string, string>(attr.Name, attr.Value ?? ""));
			}
			if (!n.Anchor.IsEmpty())
				list.Add(new KeyValuePair<string, string>("Anchor", n.Anchor.ToString()));
			if (!n.AnchorRef.IsEmpty())
				list.Add(new KeyValuePair<string, string>("AnchorRef", n.AnchorRef.ToString()));
			return list;
		}

		public override XPathNavigator Clone()
		{
			return new DocumentXPathNavigatorCM(this);
		}

		public override XPathNodeType NodeType
		{
			get
			{
				if (attributeIndex >= 0)
					return XPathNodeType.Attribute;
				if (onText)
					return XPathNodeType.Text;
				return IsRoot(node) ? XPathNodeType.Root : XPathNodeType.Element;
			}
		}

		public override string Name
		{
			get
			{
				if (attributeIndex >= 0)
					return GetAttributes(node)[attributeIndex].Key;
				if (onText || IsRoot(node))
					return "";
				return node.Name ?? "";
			}
		}

		public override string LocalName
		{
			get
			{
				string fullName = Name;
				int colon = fullName.IndexOf(':');
				// Splits at the first colon with no namespace lookup, so "a:b" gives "b" and "b"
				// stays "b".
				return colon >= 0 ? fullName.Substring(colon + 1) : fullName;
			}
		}

		public override string Prefix
		{
			get
			{
				string fullName = Name;
				int colon = fullName.IndexOf(':');
				return colon >= 0 ? fullName.Substring(0, colon) : "";
			}
		}

		public override string NamespaceURI
		{
			get { return ""; }
		}

		public override string BaseURI
		{
			get { return ""; }
		}

		public override XmlNameTable NameTable
		{
			get { return document != null ? document.NameTable : null; }
		}

		public override bool IsEmptyElement
		{
			// True only for an element with no children and no value, which is written as an empty
			// tag.
			get { return attributeIndex < 0 && !onText && !IsRoot(node) && !node.HasChildNodes && string.IsNullOrEmpty(node.Value); }
		}

		public override string Value
		{
			get
			{
				if (attributeIndex >= 0)
					return GetAttributes(node)[attributeIndex].Value;
				if (onText)
					return node.Value ?? "";
				return node.InnerText;
			}
		}

		public override object UnderlyingObject
		{
			get
			{
				if (attributeIndex >= 0)
					return (node.Attributes != null && attributeIndex < node.Attributes.Count) ? node.Attributes[attributeIndex] : null;
				return node;
			}
		}

		public override bool IsSamePosition(XPathNavigator other)
		{
			DocumentXPathNavigatorCM nav = other as DocumentXPathNavigatorCM;
			// Nodes are compared by reference, so two distinct nodes with equal content are
			// different positions.
			return nav != null && nav.node == node && nav.attributeIndex == attributeIndex && nav.onText == onText;
		}

		public override bool MoveTo(XPathNavigator other)
		{
			DocumentXPathNavigatorCM nav = other as DocumentXPathNavigatorCM;
			// Only a navigator over the same document object is accepted; on false the position is
			// unchanged.
			if (nav == null || nav.document != document)
				return false;
			node = nav.node;
			attributeIndex = nav.attributeIndex;
			onText = nav.onText;
			return true;
		}

		public override bool MoveToFirstAttribute()
		{
			// Only elements have attributes; the whole list is built just to see whether it is
			// empty.
			if (attributeIndex >= 0 || onText || IsRoot(node) || GetAttributes(node).Count == 0)
				return false;
			attributeIndex = 0;
			return true;
		}

		public override bool MoveToNextAttribute()
		{
			// With three entries, index 2 is the last: 2 + 1 >= 3 gives false and the index stays
			// 2.
			if (attributeIndex < 0 || attributeIndex + 1 >= GetAttributes(node).Count)
				return false;
			attributeIndex++;
			return true;
		}

		public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
		{
			return false;
		}

		public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
		{
			return false;
		}

		public override bool MoveToId(string id)
		{
			return false;
		}

		public override bool MoveToFirstChild()
		{
			if (attributeIndex >= 0 || onText)
				return false;
			// The text child comes before the elements, so an element with a value lands on its
			// text first, and MoveToNext then reaches the elements.
			if (HasText(node))
			{
				onText = true;
				return true;
			}
			XmlNodeCM child = node.FirstChild;
			if (child == null)
				return false;
			node = child;
			return true;
		}

		public override bool MoveToNext()
		{
			if (attributeIndex >= 0)
				return false;
			if (onText)
			{
				// The text child's next sibling is the owner's first element child.
				XmlNodeCM child = node.FirstChild;
				if (child == null)
					return false;
				node = child;
				onText = false;
				return true;
			}
			// The root has no siblings.
			if (IsRoot(node) || node.NextSibling == null)
				return false;
			node = node.NextSibling;
			return true;
		}

		public override bool MoveToPrevious()
		{
			if (attributeIndex >= 0 || onText || IsRoot(node))
				return false;
			if (node.PreviousSibling != null)
			{
				node = node.PreviousSibling;
				return true;
			}
			XmlNodeCM parent = node.ParentNode;
			// Mirrors MoveToNext: the first element child steps back onto the parent's text child
			// when the parent has one.
			if (parent != null && HasText(parent))
			{
				node = parent;
				onText = true;
				return true;
			}
			return false;
		}

		public override bool MoveToParent()
		{
			// From an attribute or text, the parent is the owning element, so only the flag or
			// index is reset.
			if (attributeIndex >= 0)
			{
				attributeIndex = -1;
				return true;
			}
			if (onText)
			{
				onText = false;
				return true;
			}
			if (node.ParentNode == null)
				return false;
			node = node.ParentNode;
			return true;
		}
	}
}
