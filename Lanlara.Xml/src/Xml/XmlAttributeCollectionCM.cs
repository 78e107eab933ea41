/*
 * Holds one node's attributes in a list that keeps the order they were appended in. Names are
 * compared exactly with a linear search, and appending a name already present replaces that
 * attribute in its old position. The attributes can be written as markup text or to an XmlWriter,
 * and copied onto another node and its document.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;

namespace Lanlara.Xml
{
	/// <summary>
	/// The attributes of one XmlNodeCM, in the order they were appended; names are unique.
	/// </summary>
	public class XmlAttributeCollectionCM : IEnumerable<XmlAttributeCM>
	{
		private readonly List<XmlAttributeCM> items = new List<XmlAttributeCM>();
		private readonly XmlNodeCM owner;

		public XmlAttributeCollectionCM(XmlNodeCM owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// An attribute whose name is already present takes the place of the old one.
		/// </summary>
		public XmlAttributeCM Append(XmlAttributeCM attr)
		{
			// The owner is set before the name check, so a replacing attribute is attached to this
			// node as well.
			attr.ParentNode = owner;
			int index = IndexOf(attr.Name);
			// Replacing in place keeps the attribute order that InnerXml and WriteTo produce.
			if (index >= 0)
				items[index] = attr;
			else
				items.Add(attr);
			return attr;
		}

		public XmlAttributeCM Remove(string name)
		{
			int index = IndexOf(name);
			if (index < 0)
				return null;
			XmlAttributeCM removed = items[index];
			items.RemoveAt(index);
			return removed;
		}

		public XmlAttributeCM Remove(XmlAttributeCM attr)
		{
			// Removes only this instance or one the list treats as equal, not just any attribute
			// with the same name.
			return items.Remove(attr) ? attr : null;
		}

		public XmlAttributeCM GetNamedItem(string name)
		{
			int index = IndexOf(name);
			return index >= 0 ? items[index] : null;
		}

		public XmlAttributeCM this[string name]
		{
			get { return GetNamedItem(name); }
		}

		public XmlAttributeCM this[int index]
		{
			get { return items[index]; }
		}

		public int Count
		{
			get { return items.Count; }
		}

		public bool HasAttributes
		{
			get { return items.Count > 0; }
		}

		public XmlAttributeCM FirstAttribute
		{
			get { return items.Count > 0 ? items[0] : null; }
		}

		/// <summary>
		/// The attributes as markup, name="value" separated by spaces, values escaped.
		/// </summary>
		public string InnerXml
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (XmlAttributeCM attr in items)
				{
					if (sb.Length > 0)
						sb.Append(' ');
					// Escaping covers the quote delimiter and markup characters, so a="1"
					// b="x&amp;y" can be read back; a null value is written as an empty string.
					sb.AppendFormat("{0}=\"{1}\"", attr.Name, SecurityElement.Escape(attr.Value ?? ""));
				}
				return sb.ToString();
			}
		}

		public void WriteTo(XmlWriter w)
		{
			foreach (XmlAttributeCM attr in items)
				w.WriteAttributeString(attr.Name, attr.Value ?? "");
		}

		/// <summary>
		/// A copy of every attribute, owned by the given node.
		/// </summary>
		public XmlAttributeCollectionCM Clone(XmlNodeCM newOwner)
		{
			XmlAttributeCollectionCM cloned = new XmlAttributeCollectionCM(newOwner);
			foreach (XmlAttributeCM attr in items)
			{
				// The copy is moved to the new owner's document here, and Append below attaches it
				// to the new owner.
				XmlAttributeCM copy = (XmlAttributeCM)attr.CloneNode(true);
				copy.ChangeOwner(newOwner.OwnerDocument);
				cloned.Append(copy);
			}
			return cloned;
		}

		public static XmlAttributeCollectionCM Clone(XmlAttributeCollectionCM attributes, XmlNodeCM newOwner)
		{
			// A missing collection stays missing instead of becoming an empty one.
			return attributes != null ? attributes.Clone(newOwner) : null;
		}

		public IEnumerator<XmlAttributeCM> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private int IndexOf(string name)
		{
			for (int i = 0; i < items.Count; i++)
			{
				// Returns the first match; Append keeps names unique, so there is at most one.
				if (items[i].Name == name)
					return i;
			}
			return -1;
		}
	}
}
