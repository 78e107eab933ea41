using System.Xml;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Web;
namespace Lanlara.Xml
{
	/// <summary>
	/// Represents a single node in the XML document.
	/// </summary>
	public class XmlNodeCM : XmlElementCM
	{
		/// <summary>
		/// Created on the first insert, so it may be null. Its order must match the
		/// NextSibling/PreviousSibling chain: the first child's PreviousSibling and the last
		/// child's NextSibling are both null.
		/// </summary>
		protected List<XmlNodeCM> children;
	
		protected XmlAttributeCollectionCM attributes;

		/// <summary>
		/// Allocated by the first anchor or flag setter. While it is null, the anchor getters
		/// return CAnchor.Empty() and the flags read false.
		/// </summary>
		protected AnchorsInfo anchorsInfo;

		#region [ Constructors ]

		protected XmlNodeCM()
			: base()
		{
			this.NodeType = XmlNodeType.Element;
		}

		/// <summary>
		/// Creates a new instance of XmlNodeCM.
		/// </summary>
		/// <param name="name">Name of the new node.</param>
		/// <param name="doc">XmlDocumentCM that owns the new node.</param>
		public XmlNodeCM(string name, XmlDocumentCM doc)
			: base(name, doc)
		{
			this.NodeType = XmlNodeType.Element;
		}

		#endregion
		#region [ Methods ]

		public XmlAttributeCM AppendAttribute(XmlAttributeCM attr)
		{
			// The collection is created on the first attribute, so Attributes stays null for a
			// node that never had one.
			if (attributes == null)
				attributes = new XmlAttributeCollectionCM(this);

			attributes.Append(attr);
			return attr;
		}

		/// <summary>
		/// Removes the attribute with the specified name from the list.
		/// </summary>
		/// <param name="attrName"></param>
		/// <returns>The removed XmlAttributeCM.</returns>
		public XmlAttributeCM RemoveAttribute(string attrName)
		{
			XmlAttributeCM removed = null;
			if (attributes != null)
				removed = attributes.Remove(attrName);
			return removed;
		}

		public XmlAttributeCM RemoveAttribute(XmlAttributeCM attr)
		{
			XmlAttributeCM removed = null;
			if (attributes != null)
				removed = attributes.Remove(attr);
			return removed;
		}

		protected virtual StringBuilder GetInnerXml()
		{
			StringBuilder innerXml = new StringBuilder();
			if (this.HasChildNodes)
			{
				foreach (XmlNodeCM node in children)
					innerXml.Append(node.OuterXml);
			}

			return innerXml;
		}

		/// <summary>
		/// Writes the name, the attributes, then Anchor and AnchorRef as extra attributes, then the
		/// value, the children and the end tag. A node with an empty name emits only its children,
		/// and an unnamed leaf emits nothing. A named leaf with no value and no attributes becomes
		/// a self-closing tag, e.g. "&lt;a /&gt;".
		/// </summary>
		public virtual StringBuilder GetOuterXml(bool needEscapeValue)
		{
			StringBuilder outerXml = new StringBuilder();

			string strAttrs = (attributes != null) ? attributes.InnerXml : "";
			if (!Anchor.IsEmpty())
				strAttrs += string.Format(" Anchor=\"{0}\"", Anchor);
			if (!AnchorRef.IsEmpty())
				strAttrs += string.Format(" AnchorRef=\"{0}\"", AnchorRef);

			// With children, the value is written right after the start tag, before the first
			// child.
			if (this.HasChildNodes)
			{
				if (!string.IsNullOrEmpty(name))
				{
					if (!string.IsNullOrEmpty(strAttrs))
						outerXml.AppendFormat("<{0} {1}>{2}", name, strAttrs,
							(valueNode != null) ? ((needEscapeValue) ? HttpUtility.HtmlEncode(valueNode) : valueNode) : "");
					else
						outerXml.AppendFormat("<{0}>{1}", name,
							(valueNode != null) ? ((needEscapeValue) ? HttpUtility.HtmlEncode(valueNode) : valueNode) : "");
				}

				if (this.HasChildNodes)
				{
					foreach (XmlNodeCM node in children)
						outerXml.Append(node.GetOuterXml(needEscapeValue));
				}

				if (!string.IsNullOrEmpty(name))
					outerXml.AppendFormat("</{0}>", name);
			}
			else
			{
				if (!string.IsNullOrEmpty(name))
				{
					if (!string.IsNullOrEmpty(valueNode) || !string.IsNullOrEmpty(strAttrs))
					{
						if (!string.IsNullOrEmpty(strAttrs))
							outerXml.AppendFormat("<{0} {1}>{2}</{0}>", name, strAttrs,
								(valueNode != null) ? ((needEscapeValue) ? HttpUtility.HtmlEncode(valueNode) : valueNode) : "");
						else
							outerXml.AppendFormat("<{0}>{1}</{0}>", name,
								(valueNode != null) ? ((needEscapeValue) ? HttpUtility.HtmlEncode(valueNode) : valueNode) : "");
					}
					else
						outerXml.AppendFormat("<{0} />", name);
				}
			}

			return outerXml;
		}

		/// <summary>
		/// The owner change is pushed down to every attribute and descendant so the whole subtree
		/// moves together.
		/// </summary>
		public override void ChangeOwner(XmlDocumentCM newOwner)
		{
			base.ChangeOwner(newOwner);
			if (this.HasAttributes)
			{ 
				foreach (XmlAttributeCM attr in attributes)
				{
					attr.ChangeOwner(newOwner);
				}
			}
			if (this.HasChildNodes)
			{
				foreach (XmlNodeCM node in children)
				{
					node.ChangeOwner(newOwner);
				}
			}
		}

		/// <summary>
		/// Copies through the public setters, so the clone always gets anchor info even if the
		/// source had none. Children are added with AppendChild, which fires insert events in the
		/// target document; CloneNode fires none.
		/// </summary>
		public static XmlNodeCM Clone(XmlNodeCM node, XmlDocumentCM ownerDocument)
		{
			XmlNodeCM cloned = new XmlNodeCM(node.Name, ownerDocument);
			cloned.Anchor = node.Anchor;
			cloned.AnchorRef = node.AnchorRef;
			cloned.IsAnchorRef = node.IsAnchorRef;
			cloned.StopProcessAnchorReferences = node.StopProcessAnchorReferences;
			cloned.AnchorRefChildrenReadOnly = node.AnchorRefChildrenReadOnly;
			cloned.NodeType = node.NodeType;
			// This is a field write, so no change event fires for the copied value.
			cloned.valueNode = node.Value;
			cloned.TempAnchor = node.TempAnchor;
			cloned.SchemaNode = node.SchemaNode;
			cloned.EnumAsNameOrIndex = node.EnumAsNameOrIndex;
			cloned.MustDie = node.MustDie;
			cloned.NoItemNode = node.NoItemNode;
			cloned.ReadOnly = node.ReadOnly;
			cloned.Comment = node.Comment;
			cloned.attributes = XmlAttributeCollectionCM.Clone(node.Attributes, cloned);

			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM childNode in node.ChildNodes)
				{
					cloned.AppendChild(Clone(childNode, ownerDocument));
				}
			}

			return cloned;
		}

		/// <summary>
		/// A child that already belongs to this node is detached first and then put at the end.
		/// </summary>
		public virtual XmlNodeCM AppendChild(XmlNodeCM newChild)
		{
			if (children == null)
				children = new List<XmlNodeCM>();

			string newValue = newChild.Value;
			// The args are built before the detach so they still name the former parent. The
			// detach below fires its own remove events between Before and After.
			XmlDocumentCM.XmlNodeChangedEventArgsCM args = OwnerDocument.GetEventArgs(newChild, newChild.ParentNode, this, newValue, newValue, XmlNodeChangedAction.Insert);
			if (args != null)
				OwnerDocument.BeforeEvent(args);

			if (newChild.ParentNode != null)
				newChild.ParentNode.RemoveChild(newChild);

			newChild.NextSibling = null;
			if (children.Count > 0)
			{
				XmlNodeCM lastChild = children[children.Count - 1];
				newChild.PreviousSibling = lastChild;
				lastChild.NextSibling = newChild;
			}
			else
			{
				newChild.PreviousSibling = null;
			}

			children.Add(newChild);
			newChild.ParentNode = this;

			if (args != null)
				OwnerDocument.AfterEvent(args);

			return newChild;
		}

		public virtual XmlNodeCM PrependChild(XmlNodeCM newChild)
		{
			return InsertAfter(newChild, null);
		}

		/// <summary>
		/// A null refChild puts newChild first; PrependChild relies on this.
		/// </summary>
		public virtual XmlNodeCM InsertAfter(XmlNodeCM newChild, XmlNodeCM refChild)
		{
			if (children == null)
				children = new List<XmlNodeCM>();

			string newValue = newChild.Value;

			if (newChild.ParentNode != null)
				newChild.ParentNode.RemoveChild(newChild);

			XmlDocumentCM.XmlNodeChangedEventArgsCM args;
			if (refChild == null)
			{
				args = OwnerDocument.GetEventArgs(newChild, newChild.ParentNode, this, newValue, newValue, XmlNodeChangedAction.Insert);
				if (args != null)
					OwnerDocument.BeforeEvent(args);
				if (children.Count > 0)
				{
					children[0].PreviousSibling = newChild;
					newChild.NextSibling = children[0];
				}

				newChild.PreviousSibling = null;
				children.Insert(0, newChild);
			}
			else
			{
				int indexRefChild = children.IndexOf(refChild);
				// If refChild is not a child of this node, nothing is inserted.
				if (indexRefChild == -1)
					return null;

				args = OwnerDocument.GetEventArgs(newChild, newChild.ParentNode, this, newValue, newValue, XmlNodeChangedAction.Insert);
				if (args != null)
					OwnerDocument.BeforeEvent(args);

				int indexNewChild = children.IndexOf(newChild);
				if (indexNewChild != -1)
					children.RemoveAt(indexNewChild);
			
				newChild.NextSibling = refChild.NextSibling;
				if ((refChild.NextSibling != null) && (refChild.NextSibling.PreviousSibling != null))
					refChild.NextSibling.PreviousSibling = newChild;
				refChild.NextSibling = newChild;
				newChild.PreviousSibling = refChild;

				if (indexRefChild != children.Count - 1)
					children.Insert(indexRefChild + 1, newChild);
				else
					children.Add(newChild);
			}

			newChild.ParentNode = this;

			if (args != null)
				OwnerDocument.AfterEvent(args);

			return newChild;
		}

		/// <summary>
		/// A null refChild appends at the end.
		/// </summary>
		public virtual XmlNodeCM InsertBefore(XmlNodeCM newChild, XmlNodeCM refChild)
		{
			if (refChild == null)
				return this.AppendChild(newChild);

			if (children == null)
				children = new List<XmlNodeCM>();

			int indexRefChild = children.IndexOf(refChild);
			// If refChild is not a child of this node, nothing is inserted.
			if (indexRefChild == -1)
				return null;

			string newValue = newChild.Value;

			XmlDocumentCM.XmlNodeChangedEventArgsCM args = OwnerDocument.GetEventArgs(newChild, newChild.ParentNode, this, newValue, newValue, XmlNodeChangedAction.Insert);
			if (args != null)
				OwnerDocument.BeforeEvent(args);

			int indexNewChild = children.IndexOf(newChild);
			if (indexNewChild != -1 && indexNewChild < indexRefChild)
				indexRefChild--;
			if (newChild.ParentNode != null)
				newChild.ParentNode.RemoveChild(newChild);

			if ((refChild.PreviousSibling != null) && (refChild.PreviousSibling.NextSibling != null))
				refChild.PreviousSibling.NextSibling = newChild;

			newChild.NextSibling = refChild;
			newChild.PreviousSibling = refChild.PreviousSibling;
			refChild.PreviousSibling = newChild;

			children.Insert(indexRefChild, newChild);

			newChild.ParentNode = this;
			if (args != null)
				OwnerDocument.AfterEvent(args);

			return newChild;
		}

		public virtual XmlNodeCM ReplaceChild(XmlNodeCM newChild, XmlNodeCM oldChild)
		{
			// Taken before the removal so the new child lands in the old slot. When oldChild was
			// last, nextChild is null and InsertBefore appends. The returned oldChild is detached.
			XmlNodeCM nextChild = oldChild.NextSibling;
			this.RemoveChild(oldChild);
			this.InsertBefore(newChild, nextChild);
			return oldChild;
		}

		/// <summary>
		/// Removes all the child nodes and/or attributes of the current node.
		/// </summary>
		public virtual void RemoveAll()
		{
			// Children go one at a time through RemoveChild so each one fires its remove events.
			// Attributes and anchor info are then dropped without events, which also clears
			// NoItemNode, StopProcessAnchorReferences and AnchorRefChildrenReadOnly.
			if (this.HasChildNodes)
			{
				while (children.Count > 0)
				{
					this.RemoveChild(children[0]);
				}
			}
			attributes = null;
			anchorsInfo = null;
		}

		/// <summary>
		/// Removes a specified child node.
		/// </summary>
		/// <param name="oldChild">The node being removed. </param>
		/// <returns>The node removed.</returns>
		public virtual XmlNodeCM RemoveChild(XmlNodeCM oldChild)
		{
			// Returns null without any event when oldChild is not a child of this node.
			if (children == null)
				return null;

			int index = children.IndexOf(oldChild);
			if (index == -1)
				return null;

			//remove event
			XmlNodeCM node = oldChild;
			string oldValue = node.Value;
			XmlDocumentCM.XmlNodeChangedEventArgsCM args = OwnerDocument.GetEventArgs(node, this, null, oldValue, oldValue, XmlNodeChangedAction.Remove);
			if (args != null)
				OwnerDocument.BeforeEvent(args);

			XmlNodeCM nextSibling = oldChild.NextSibling;
			XmlNodeCM prevSibling = oldChild.PreviousSibling;
			if (nextSibling != null)
				nextSibling.PreviousSibling = prevSibling;
			if (prevSibling != null)
				prevSibling.NextSibling = nextSibling;

			children.RemoveAt(index);
			oldChild.ParentNode = null;
			oldChild.NextSibling = null;
			oldChild.PreviousSibling = null;

			if (args != null)
				OwnerDocument.AfterEvent(args);

			return oldChild;
		}

		/// <summary>
		/// Removes the first child node.
		/// </summary>
		/// <returns>The node removed.</returns>
		public virtual XmlNodeCM RemoveFirstChild()
		{
			if (children == null || children.Count == 0)
				return null;

			XmlNodeCM oldFirstChild = this.FirstChild;

			//remove event
			XmlNodeCM node = oldFirstChild;
			string oldValue = node.Value;
			// Event args are requested here only when FireEvents is set.
			XmlDocumentCM.XmlNodeChangedEventArgsCM args = OwnerDocument.FireEvents ?
				OwnerDocument.GetEventArgs(node, this, null, oldValue, oldValue, XmlNodeChangedAction.Remove) : null;
			if (args != null)
				OwnerDocument.BeforeEvent(args);

			XmlNodeCM nextSibling = oldFirstChild.NextSibling;
			if (nextSibling != null)
				nextSibling.PreviousSibling = null;

			children.RemoveAt(0);
			oldFirstChild.ParentNode = null;
			oldFirstChild.NextSibling = null;
			oldFirstChild.PreviousSibling = null;
		
			if (args != null)
				OwnerDocument.AfterEvent(args);

			return oldFirstChild;
		}

		/// <summary>
		/// Creates a duplicate of this node.
		/// </summary>
		/// <param name="deep">True - create a deep clone of the node; 
		/// False - shallow clone.</param>
		/// <returns>The cloned node.</returns>
		public override XmlElementCM CloneNode(bool deep)
		{
			return CloneNode(deep, this.name);		
		}

		/// <summary>
		/// Creates a duplicate of this node with a new name.
		/// </summary>
		/// <param name="deep">True - create a deep clone of the node; 
		/// False - shallow clone.</param>
		/// <param name="newName">The new name of the cloned node.</param>
		/// <returns>The cloned node.</returns>
		public override XmlElementCM CloneNode(bool deep, string newName)
		{
			// The clone is made by the owner document and has no parent. A shallow clone has no
			// children. For a deep clone, CloneChildren links the children directly, so no insert
			// events fire.
			XmlNodeCM cloned = OwnerDocument.CreateElement(newName);
			cloned.NodeType = this.NodeType;
			cloned.valueNode = valueNode;
			cloned.attributes = (this.attributes != null) ? this.attributes.Clone(cloned) : null;
			cloned.TempAnchor = TempAnchor;
			cloned.SchemaNode = SchemaNode;
			if (anchorsInfo != null)
				cloned.anchorsInfo = anchorsInfo.Clone();
			cloned.EnumAsNameOrIndex = EnumAsNameOrIndex;
			cloned.MustDie = MustDie;
			cloned.NoItemNode = NoItemNode;
			cloned.ReadOnly = ReadOnly;
			cloned.Comment = Comment;
			//clone all childrens
			if (deep && this.HasChildNodes)
				cloned.children = CloneChildren(cloned);

			return cloned;
		}

		/// <summary>
		/// Deep-clones each child and sets the parent and sibling links by hand, keeping the list
		/// order equal to the sibling chain.
		/// </summary>
		protected List<XmlNodeCM> CloneChildren(XmlNodeCM parentNode) 
		{
			List<XmlNodeCM> clonedChildNodes = new List<XmlNodeCM>(children.Count);
			XmlNodeCM prevClonedChild = null;
			XmlNodeCM clonedChild;
			foreach (XmlNodeCM child in children)
			{
				clonedChild = (XmlNodeCM)child.CloneNode(true);
				clonedChild.PreviousSibling = prevClonedChild;
				clonedChild.ParentNode = parentNode;
				clonedChildNodes.Add(clonedChild);
				if (prevClonedChild != null)
					prevClonedChild.NextSibling = clonedChild;
				prevClonedChild = clonedChild;
			}
			return clonedChildNodes;
		}

		/// <summary>
		/// Creates a duplicate of this node (deep clone).
		/// </summary>
		/// <returns>The cloned node.</returns>
		public virtual XmlNodeCM Clone()
		{
			return (XmlNodeCM)CloneNode(true);
		}

		/// <summary>
		/// The node's own value comes first, then each child's InnerText, depth first. A value "a"
		/// with children "b" and "c" gives "abc".
		/// </summary>
		private StringBuilder GetInnerText()
		{
			StringBuilder innerText = new StringBuilder();
			if (valueNode != null)
				innerText.Append(valueNode);
			if (this.HasChildNodes)
			{
				foreach (XmlNodeCM node in children)
					innerText.Append(node.InnerText);
			}
			return innerText;
		}

		/// <summary>
		/// Gets the specified XmlAttributeCM with the specified name.
		/// </summary>
		/// <param name="attrName">The name of the XmlAttributeCM to retrieve. </param>
		/// <returns>The XmlAttributeCM with the matching name if found; otherwise, null.</returns>
		public XmlAttributeCM GetAttributeNode(string attrName)
		{
			XmlAttributeCM attr = null;
			if (attributes != null)
				attr = attributes.GetNamedItem(attrName);

			return attr;
		}

		/// <summary>
		/// Creates a new XmlNodeCM object based on the information in the XmlReader.
		/// The reader must be positioned on a node or attribute.
		/// </summary>
		/// <param name="xmlReader">XmlReader positioned on the node to read.</param>
		/// <returns>The XmlNodeCM created based on the XmlReader information</returns>
		public virtual XmlNodeCM ReadNode(XmlReader xmlReader)
		{
			// A fresh reader is moved onto its first node. After LoadNode, one more Read steps
			// past the loaded node.
			if (xmlReader.ReadState == ReadState.Initial)
				xmlReader.Read();
			if (xmlReader.ReadState == ReadState.Interactive)
			{
				XmlNodeCM node = this.LoadNode(xmlReader);
				xmlReader.Read();
				return node;
			}

			return null;
		}

		/// <summary>
		/// Loads XmlNodeCMs based on the information in the XmlReader.
		/// The reader must be positioned on a node or attribute.
		/// </summary>
		/// <param name="xmlReader">XmlReader positioned on the node to read.</param>
		/// <returns>List of XmlNodeCM created based on the XmlReader information.</returns>
		public virtual List<XmlNodeCM> ReadNodes(XmlTextReader xmlReader)
		{
			// Reads consecutive top-level nodes from one reader; ResetState returns it to Initial
			// after each one. The loop stops when LoadNode returns null, when the reader leaves
			// Interactive, or when the first Read of a pass throws. Nodes read so far are kept.
			List<XmlNodeCM> resultNodeList = new List<XmlNodeCM>();
			XmlNodeCM node;
			do
			{
				if (xmlReader.ReadState == ReadState.Initial)
				{
					try
					{
						xmlReader.Read();
					}
					catch
					{
						// A read error ends the list quietly instead of throwing.
						break;
					}
				}

				if (xmlReader.ReadState != ReadState.Interactive)
					break;
				 
				node = LoadNode(xmlReader);
				if (node != null)
					resultNodeList.Add(node);
				xmlReader.ResetState();
			} 
			while (node != null);
			return resultNodeList;
		}

		/// <summary>
		/// Creates a new XmlNodeCM based on the information included in the string 'xml'.
		/// </summary>
		/// <param name="xml">Xml string containing the information to be loaded into the node.</param>
		/// <returns>The XmlNodeCM created based on the information from string 'xml'</returns>
		public virtual XmlNodeCM LoadXml(string xml)
		{
			XmlNodeCM node;
			XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(xml));
			try
			{
				node = ReadNode(reader);
			}
			finally
			{
				reader.Close();
			}
			return node;
		}

		/// <summary>
		/// Loads a node and its subtree from the reader.
		/// </summary>
		/// <param name="xmlReader"></param>
		/// <returns></returns>
		private XmlNodeCM LoadNode(XmlReader xmlReader)
		{
			//Monitor what the parent/owner of this node should be to keep the loaded XmlNodeCMs organized
			XmlNodeCM parentNode = null;
			
			// parentNode is the open element that new nodes join. A non-empty element becomes the
			// new parentNode, its end tag climbs back up, and the end of the element that has no
			// parent returns it. The Comment case is the shared "advance and continue" step; when
			// Read fails, the loop ends and null is returned.
			while (true)
			{
				XmlNodeCM curNode = null;

				switch (xmlReader.NodeType)
				{
					case XmlNodeType.Element:
						bool isEmptyElement = xmlReader.IsEmptyElement;

						//Create the new node using the name currently pointed to locally in memory
						XmlNodeCM newNode = OwnerDocument.CreateElement(xmlReader.LocalName);

						//Load attributes of the element
						if (xmlReader.MoveToFirstAttribute())
						{
							do
							{
								XmlAttributeCM newAttr = LoadAttributeNode(xmlReader, newNode);
								if (newAttr != null)
									newNode.AppendAttribute(newAttr);
							}
							while (xmlReader.MoveToNextAttribute());
						}

						
						// An empty element never gets an end tag, so it goes to default. There it
						// is added to the open element, or returned at once when it is the top
						// level.
						if (isEmptyElement)
						{
							curNode = newNode;
							goto default;
						}
						else
						{
							//Make the new node the output node
							if (parentNode != null)
							{
								parentNode.AppendChild(newNode);
							}

							//Rejigger the current node to be the new node
							parentNode = newNode;
							goto case XmlNodeType.Comment;
						}

					case XmlNodeType.EndElement:
						// An end tag with no open element means nothing was loaded.
						if (parentNode == null)
							return null;
						if (parentNode.ParentNode == null)
						{
							//The parent node didn't exist, this has to be the top level, so return it
							return parentNode;
						}
						//There is another node above the node currently being loaded, reset the XmlNodeCM pointer to append the next new nodes to that parent
						parentNode = parentNode.ParentNode;
						goto case XmlNodeType.Comment;

					case XmlNodeType.Attribute:
						// this piece of code should never run!
						XmlAttributeCM newAttribute = LoadAttributeNode(xmlReader, this);
						if (parentNode != null && newAttribute != null)
							parentNode.AppendAttribute(newAttribute);
						goto case XmlNodeType.Comment;

					// Whitespace is not stored; the reader just moves on.
					case XmlNodeType.SignificantWhitespace:
						string sswText = xmlReader.Value;
						goto case XmlNodeType.Comment;

					case XmlNodeType.Whitespace:
						string ssText = xmlReader.Value;
						goto case XmlNodeType.Comment;

					case XmlNodeType.Text:
						// This goes through the Value setter, so change events fire. Each text
						// piece replaces the previous value rather than appending to it.
						if (parentNode != null)
							parentNode.Value = xmlReader.Value;
						goto case XmlNodeType.Comment;

					default:
						//No action to be taken
						if (curNode == null)
							goto case XmlNodeType.Comment;
						if (parentNode != null)
						{
							parentNode.AppendChild(curNode);
							goto case XmlNodeType.Comment;
						}
						else
						{
							return curNode;
						}

					//Skip all of these node types
					case XmlNodeType.Comment:
					case XmlNodeType.XmlDeclaration:
						if (!xmlReader.Read())
							break;
						continue;
				}
				break;
			}

			return null;
		}

		/// <summary>
		/// Anchor and AnchorRef become anchor info on the owner element and yield null, so the
		/// caller appends no attribute for them. The AnchorRef name is looked up through
		/// SchemeAttributes rather than fixed.
		/// </summary>
		private static XmlAttributeCM LoadAttributeNode(XmlReader r, XmlNodeCM ownerElement)
		{
			XmlAttributeCM retNode = null;
			string attrName = r.LocalName;

			while (r.ReadAttributeValue())
			{
				XmlNodeType nodeType = r.NodeType;
				if (nodeType == XmlNodeType.Text)
				{
					if (attrName == "Anchor")
						ownerElement.Anchor = CAnchor.CreateNew(r.Value);
					else
					if (attrName == ConfigMaster.Attributes.SchemeAttributes.GetShortName("Lanlara:AnchorRef"))
					{
						ownerElement.AnchorRef = CAnchor.CreateNew(r.Value);
						// Reading an AnchorRef attribute is what marks the node as a reference.
						ownerElement.IsAnchorRef = true;
					}
					else
					{
						retNode = ownerElement.OwnerDocument.CreateAttribute(attrName, ownerElement);
						retNode.Value = r.Value;
					}
				}
			}

			return retNode;
		}

		public XPathNavigator CreateNavigator()
		{
			return this.CreateNavigator(this);
		}

		protected internal XPathNavigator CreateNavigator(XmlNodeCM node)
		{
			return new DocumentXPathNavigatorCM(this.OwnerDocument, node);
		}

		/// <summary>
		/// The comment precedes the element, and an unnamed node writes only its children. The
		/// value is written before the children. needEscapeValue applies to the children too.
		/// </summary>
		public virtual void WriteTo(XmlWriter w, bool needEscapeValue=false)
		{
			if (this.Comment != null)
				w.WriteComment(this.Comment);
			if (!string.IsNullOrEmpty(name))
			{
				w.WriteStartElement(name);
				if (attributes != null)
				{
					attributes.WriteTo(w);
				}
				CAnchor anchor = Anchor;
				if (!anchor.IsEmpty())
				{
					w.WriteAttributeString("Anchor", Anchor.ToString());
				}
				CAnchor anchorRef = AnchorRef;
				if (!anchorRef.IsEmpty())
				{
					w.WriteAttributeString("AnchorRef", AnchorRef.ToString());
				}
				w.WriteValue((valueNode != null) ? ((needEscapeValue) ? HttpUtility.HtmlEncode(valueNode) : valueNode) : "");
			}
			if (this.HasChildNodes)
			{
				foreach (XmlNodeCM node in children)
				{
					node.WriteTo(w, needEscapeValue);
				}
			}
			if (!string.IsNullOrEmpty(name))
			{
				w.WriteEndElement();
			}
		}

		/// <summary>
		/// Walks from this node up to the nearest element with a non-empty Anchor, stopping at a
		/// document node. Returns CAnchor.Empty() if there is none.
		/// </summary>
		public CAnchor GetRecordAnchor()
		{
			XmlNodeCM node = this;		 
			while ((node != null) && (node.NodeType != XmlNodeType.Document))
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					if (!node.Anchor.IsEmpty())
					{
						return node.Anchor;
					}
				}
				node = node.ParentNode;
			}
			return CAnchor.Empty();
		}

		public void SortChildren(IComparer<XmlNodeCM> comparer)
		{
			if (HasChildNodes)
			{
				// List.Sort is not stable, so children that compare equal may change order.
				children.Sort(comparer);
				// раскладываем сиблингов
				XmlNodeCM prevChild = null;
				foreach (XmlNodeCM child in children)
				{
					child.PreviousSibling = prevChild;
					if (prevChild != null) 
						prevChild.NextSibling = child;
					prevChild = child;
				}
				// The last child must end the chain.
				if (prevChild != null)
					prevChild.NextSibling = null;
			}
		}

		#endregion
		#region [ Properties ]

		public override string Value
		{
			get
			{
				return valueNode;
			}
			set
			{
				string oldValue = Value;
				// Before and After events wrap the assignment and carry the old and new value.
				// With no owner document, no event fires.
				XmlDocumentCM.XmlNodeChangedEventArgsCM args = (OwnerDocument!=null) ? OwnerDocument.GetEventArgs(this, this.ParentNode, null, oldValue, value, XmlNodeChangedAction.Change) : null;
				if (args != null)
					OwnerDocument.BeforeEvent(args);

				valueNode = value;

				if (args != null)
					OwnerDocument.AfterEvent(args);
			}
		}

		/// <summary>
		/// Indicates whether this node has child nodes.
		/// </summary>
		public virtual bool HasChildNodes
		{
			get
			{
				return (children != null) && (children.Count > 0);
			}
		}

		/// <summary>
		/// Gets all the child nodes of the node.
		/// </summary>
		public List<XmlNodeCM> ChildNodes
		{
			get
			{
				// This is null until the first child is added, not an empty list.
				return children;
			}
		}

		/// <summary>
		/// Gets the first child node of this node.
		/// </summary>
		public XmlNodeCM FirstChild
		{
			get
			{
				if (children != null && children.Count > 0)
					return children[0];
				
				return null;
			}
		}

		/// <summary>
		/// Gets the last child node of this node.
		/// </summary>
		public XmlNodeCM LastChild
		{
			get
			{
				if (children != null && children.Count > 0)
					return children[children.Count - 1];
				else
					return null;
			}
		}

		public XmlNodeCM NextSibling { get; private set; }

		public XmlNodeCM PreviousSibling { get; private set; }

		/// <summary>
		/// Gets or sets the concatenated values of the node and all its child nodes.
		/// </summary>
		public string InnerText
		{
			get
			{
				if (children == null || children.Count == 0)
					return valueNode == null ? "" : valueNode;
				else
					return GetInnerText().ToString();
			}
			set
			{
				// Sets only this node's value, with no change event; the children stay.
				valueNode = value;
			}
		}

		/// <summary>
		/// Gets or sets the markup representing the child nodes of this node.
		/// </summary>
		public string InnerXml
		{
			get
			{
					return GetInnerXml().ToString();
			}
			set
			{
				LoadXml(value);
			}
		}

		/// <summary>
		/// Gets the markup representing this node and all its child nodes.
		/// </summary>
		public string OuterXml
		{
			get
			{
				// Values are HTML-encoded here.
				return this.GetOuterXml(true).ToString();
			}
		}

		/// <summary>
		/// Gets an XmlAttributeCollectionCM containing the attributes of this node.
		/// </summary>
		public XmlAttributeCollectionCM Attributes
		{
			get 
			{
				return attributes;
			}
		}
	
		public bool HasAttributes
	    {
	        get { return attributes != null && attributes.HasAttributes; }
	    }    
		#region anchors
		public CAnchor Anchor
		{
			get { return anchorsInfo != null ? anchorsInfo.Anchor : CAnchor.Empty(); }
			set
			{
				if (anchorsInfo == null)
					anchorsInfo = new AnchorsInfo();
				anchorsInfo.Anchor = value;
			}
		}


		public CAnchor AnchorRef
		{
			get { return anchorsInfo != null ? anchorsInfo.AnchorRef : CAnchor.Empty(); }
			set
			{
				if (anchorsInfo == null)
					anchorsInfo = new AnchorsInfo();
				anchorsInfo.AnchorRef = value;
			}
		}

		public bool IsAnchorRef
	    {
		    get { return anchorsInfo != null && anchorsInfo.IsAnchorRef; }
		    set
		    {
				if (anchorsInfo == null)
					anchorsInfo = new AnchorsInfo();
				anchorsInfo.IsAnchorRef = value;
		    }
	    }

		public bool StopProcessAnchorReferences
		{
			get { return anchorsInfo != null && anchorsInfo.StopProcessAnchorReferences; }
			set
			{
				if (anchorsInfo == null)
					anchorsInfo = new AnchorsInfo();
				anchorsInfo.StopProcessAnchorReferences = value;
			}
		}

		#endregion
		public bool NoItemNode
		{
			get { return anchorsInfo != null && anchorsInfo.NoItemNode; }
			set
			{
				if (anchorsInfo == null)
					anchorsInfo = new AnchorsInfo();
				anchorsInfo.NoItemNode = value;
			}
		}

		public XmlSchemaElement SchemaNode
		{
			get;
			set;
		}

		public CAnchor TempAnchor
		{
			get;
			set;
		}

		public bool EnumAsNameOrIndex
		{
			get;
			set;
		}

		public bool MustDie
		{
			get;
			set;
		}

		public bool ReadOnly
		{
			get;
			set;
		}

		public bool AnchorRefChildrenReadOnly
		{
			get { return anchorsInfo != null && anchorsInfo.AnchorRefChildrenReadOnly; }
			set
			{
				if (anchorsInfo == null)
					anchorsInfo = new AnchorsInfo();
				anchorsInfo.AnchorRefChildrenReadOnly = value;
			}
		}


		public string Comment
		{
			get;
			set;
		}


		#endregion
		#region [ Private classes ]

		/// <summary>
		/// Holds the anchors plus the NoItemNode, StopProcessAnchorReferences and
		/// AnchorRefChildrenReadOnly flags, so dropping it resets all of them.
		/// </summary>
		protected class AnchorsInfo
		{
			bool _noItemNode;
			bool _stopProcessAnchorRef;
			bool _anchorRefChildrenReadOnly;
			public CAnchor Anchor { get; set; }

			public CAnchor AnchorRef { get; set; }

			public bool IsAnchorRef { get; set; }

			internal bool NoItemNode
			{
				get { return _noItemNode; }
				set { _noItemNode = value; }
			}

			internal bool StopProcessAnchorReferences
			{
				get { return _stopProcessAnchorRef; }
				set { _stopProcessAnchorRef = value; }
			}

			internal bool AnchorRefChildrenReadOnly
			{
				get { return _anchorRefChildrenReadOnly; }
				set { _anchorRefChildrenReadOnly = value; }
			}

			public AnchorsInfo Clone()
			{
				AnchorsInfo cloned = new AnchorsInfo();

				cloned.Anchor = Anchor;
				cloned.AnchorRef = AnchorRef;
				cloned.IsAnchorRef = IsAnchorRef;
				cloned._noItemNode = _noItemNode;
				cloned._stopProcessAnchorRef = _stopProcessAnchorRef;
				cloned._anchorRefChildrenReadOnly = _anchorRefChildrenReadOnly;

				return cloned;
			}

			public static AnchorsInfo Clone(AnchorsInfo info)
			{
				// Null-safe form of Clone.
				if (info == null)
					return null;

				AnchorsInfo cloned = new AnchorsInfo();

				cloned.Anchor = info.Anchor;
				cloned.AnchorRef = info.AnchorRef;
				cloned.IsAnchorRef = info.IsAnchorRef;
				cloned._noItemNode = info._noItemNode;
				cloned._stopProcessAnchorRef = info._stopProcessAnchorRef;
				cloned._anchorRefChildrenReadOnly = info._anchorRefChildrenReadOnly;
				return cloned;
			}
		}

		#endregion
	}
}
