/*
 * Turns schema text into a compiled, checked and optionally localized XmlSchema. LoadSchemaHelper
 * optionally verifies a checksum, then rewrites the schema as an XmlDocument. That rewrite expands
 * Lanlara:AnchorRef and xs:element ref links into inline copies and pushes Lanlara:Omit and
 * Lanlara:Expandable down to nested elements. It then compiles the text and passes the first
 * schema to ValidateSchema. The GetSchemaAttribute overloads forward to XmlSchemaElementUtils,
 * while the Internal variants read through the instance's document. LocalizeSchema rewrites
 * captions, names, documentation, default values and enum names on the compiled objects, using
 * resource keys built from element paths.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using Lanlara;
using Lanlara.LogRoute;
using Lanlara.XMl;

namespace Lanlara.Xml
{
	#region XmlWithSchemaDocument
	public partial class XmlWithSchemaDocument
	{
		/// <summary>
		/// needPrepare decides whether the text goes through PrepareSchemaAsXmlDocument before
		/// compiling; when it is false the string is compiled as given and schemaDoc stays null.
		/// The checksum is only checked when both flags are true.
		/// </summary>
		static XmlSchema LoadSchemaHelper(string schemaAsString, bool needPrepare = true, bool validateCRC = true)
		{
			XmlDocument schemaDoc = null;

			// The checksum is read from a parsed document, so this check only runs when the text
			// is parsed for preparation anyway.
			if (validateCRC)
			{
				if (needPrepare)
				{
					//we need doc to prepare xsd, but here there is no doc, because we need a copy of doc to avoid changes.
					schemaDoc = new XmlDocument();
					// With no resolver, loading the text does not fetch external DTDs or entities.
					schemaDoc.XmlResolver = null;
					schemaDoc.Load(new StringReader(schemaAsString));

					if (!ValidateChecksum(schemaDoc))
					{
						MessagesGUI.ThrowMessage("FailToOpenSchemaCRC");
					}
				}
			}

			// When the checksum step already parsed the text, that document is reused here rather
			// than parsed a second time.
			if (needPrepare)
			{
				if (schemaDoc == null)
				{
					schemaDoc = new XmlDocument();
					schemaDoc.XmlResolver = null;
					schemaDoc.Load(new StringReader(schemaAsString));
				}

				// Anchors and refs are expanded and flags propagated on the XmlDocument first. The
				// compiler then sees plain unnamed types in place of the custom Lanlara:AnchorRef
				// and ref links.
				PrepareSchemaAsXmlDocument(schemaDoc);
			}

			// The compiler reads the prepared OuterXml when preparation ran, so any line and
			// position it reports refer to that rewritten text, not the caller's string.
			try
			{
				//compile schema after prepare to avoid unnecessary validation
				XmlSchemaSet schemaSet = new XmlSchemaSet();

				using (XmlReader schemaReader = XmlReader.Create(new StringReader(schemaDoc != null ? schemaDoc.OuterXml : schemaAsString)))
				{
					schemaSet.Add(null, schemaReader);

					schemaSet.Compile();

					// Only the first schema in the set is validated and returned; the loop body
					// exits on its first pass.
					foreach (XmlSchema schema in schemaSet.Schemas())
					{
						ValidateSchema(schema);

						return schema;
					}
				}
			}
			catch (XmlSchemaException sEx)
			{
				// The text is split the same way it was compiled, so the exception's line number
				// indexes the matching line.
				string[] lines = (schemaDoc != null ? schemaDoc.OuterXml : schemaAsString).Split('\n');
				
				string curr = "";

				// An excerpt is built only when the reported line exists; otherwise the message
				// ends with an empty pair of parentheses.
				if (sEx.LineNumber > 0 && lines.Length >= sEx.LineNumber)
				{
					// Takes up to 128 characters either side of the error column. For position 50
					// on a 1000-character line, start is 0 and end is 178, so 179 characters are
					// shown. For position 200 on a 300-character line, start is 72 and end is
					// clamped to 299.
					int start = ((sEx.LinePosition - 128) >= 0) ? sEx.LinePosition - 128 : 0;
					int end = ((sEx.LinePosition + 128) < lines[sEx.LineNumber - 1].Length) ? sEx.LinePosition + 128 : lines[sEx.LineNumber - 1].Length - 1;

					curr = lines[sEx.LineNumber - 1].Substring(start, end - start + 1);
				}

				string message = string.Format("{0}\n( {1} )", sEx.Message, curr);

				// The rethrown exception keeps the original line and position but carries no inner
				// exception, so the original stack is not attached.
				throw new XmlSchemaException(message, null, sEx.LineNumber, sEx.LinePosition);
			}

			// Reached only when compiling produced no schema to return.
			throw new Exception(Messages.Get("FailToOpenSchema"));
		}

		/// <summary>
		/// The order matters. Anchors and refs are expanded first, so the copied content is also
		/// reached when Omit and Expandable are propagated. The StopProcessAnchorReferences marker,
		/// added during expansion so a node is not expanded twice, is stripped before the text is
		/// compiled.
		/// </summary>
		public static void PrepareSchemaAsXmlDocument(XmlDocument schemaAsXml)
		{
			ProcessAnchorReferencesInSchema(schemaAsXml.DocumentElement, schemaAsXml.DocumentElement);
			RemoveXmlAttribute(schemaAsXml.DocumentElement, "StopProcessAnchorReferences", true);

			PropagateAttributesToChildren(schemaAsXml.DocumentElement);
		}


        #region Validate Schema
        /// <summary>
        /// Assumes the schema's first item is the root xs:element; a different first item makes the
        /// cast throw InvalidCastException.
        /// </summary>
        static void ValidateSchema(XmlSchema schema)
		{
			XmlSchemaElement rootSchemaElem = (XmlSchemaElement) schema.Items[0];

            XmlSchemaObjectCollection children = GetSchemaChildren(rootSchemaElem);

			if (children != null)
			{
				foreach (XmlSchemaElement elem in children)
				{
					ValidateSchemaElement(elem);

					// An importable element must carry Lanlara:Identity on its first child. Every
					// element it references, found by name among the top-level children, must meet
					// the same rule.
					if (GetSchemaAttribute(elem, "Lanlara:Importable", false))
					{
                        // The identity check looks only at the first child of the importable
                        // element.
                        XmlSchemaElement identityElement = (XmlSchemaElement) GetSchemaChildren(elem)[0];
                        if (GetSchemaAttribute(identityElement, "Lanlara:Identity", null) == null)
						{
							MessagesGUI.ThrowMessage("MustHaveIdentity", elem.Name);
						}

                        // CreateReferencesList collects the names of elements this importable
                        // element references. Each name is matched against the root's direct
                        // children, and the first match must also carry Lanlara:Identity on its
                        // first child.
                        List<string> refList = new List<string>();
						CreateReferencesList(elem, refList, null);

						foreach (string name in refList)
						{
                            foreach (var e in children)
                            {
                                XmlSchemaElement refElem = (XmlSchemaElement)e;
                                // After the first element with a matching name has been checked,
                                // the search stops. A name with no match among the root's children
                                // is not reported.
                                if (refElem.Name.Equals(name))
                                {
                                    identityElement = (XmlSchemaElement)GetSchemaChildren(refElem)[0];
                                    var val = GetSchemaAttribute(identityElement, "Lanlara:Identity", null); 
                                    if(val != null)
                                    {
                                        break;
                                    }
                                    MessagesGUI.ThrowMessage("MustHaveIdentity", name);
                                    break;
                                }

                            }
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks an element and its complex-typed descendants depth-first. Reserved names are
		/// reported through MessagesGUI. A Creatable element without AutoAnchor is only logged as a
		/// warning.
		/// </summary>
		static void ValidateSchemaElement(XmlSchemaElement schemaElement)
		{
			if (IsReservedTagName(schemaElement.Name))
			{
				MessagesGUI.ThrowMessage("DontUseReservedName", schemaElement.Name);
			}

			// Only complex-typed elements are descended into; simple-typed elements are checked
			// for a reserved name and nothing else.
			if (CheckSchemaComplexType(schemaElement) != null)
			{
				if (GetSchemaAttribute(schemaElement, "Lanlara:Creatable", false) &&
						!GetSchemaAttribute(schemaElement, "Lanlara:AutoAnchor", false))
				{
					Log.Write(String.Format("WARNING: Element {0} without Lanlara:AutoAnchor='true' but with Lanlara:Creatable='true'",
						GetSchemaElementPath(schemaElement)),
						Log.LogLevel.Warning);
				}

                XmlSchemaObjectCollection children = GetSchemaChildren(schemaElement);

				if (children != null)
				{
					foreach (XmlSchemaElement child in children)
					{
						// Children flagged by CheckRecurseElementType are not descended into,
						// which keeps a recursive type from being walked without end.
						if (!CheckRecurseElementType(child))
						{
							ValidateSchemaElement(child);
						}
					}
				}
			}
        }
        #endregion

        #region Schema Attributes functions

        #region GetSchemaElement (from node and caching)
        /// <summary>
        /// Resolves an element node to its schema element by walking up to the nearest ancestor
        /// whose schema element is already known, then matching by name one level at a time on the
        /// way back down. Every match is cached in node.SchemaNode, so later calls for the same
        /// node or its children return at once. Non-element nodes, and nodes whose chain reaches
        /// the document without a match, give null.
        /// </summary>
        public XmlSchemaElement GetSchemaElement(XmlNodeCM node)
        {
            if (node == null || node.NodeType != XmlNodeType.Element)
            {
                return null;
            }

            // The cached value wins even when the schema has changed since it was stored.
            if (node.SchemaNode != null)
            {
                return node.SchemaNode;
            }

            XmlNodeCM parentNode = node.ParentNode;

            // A node whose parent is the document, or that has no parent, is not resolved here
            // unless its SchemaNode is already set.
            if (parentNode != null && parentNode.NodeType != XmlNodeType.Document)
            {
                XmlSchemaElement parentSchemaElement = GetSchemaElement(parentNode);
                // The per-parent dictionary is tried first. If it is missing or has no entry for
                // the name, the children are scanned directly.
                if (parentSchemaElement != null)
                {
                    /* Taken from GetSchemaChild for optimization purpose */
                    ConcurrentDictionary<string, XmlSchemaElement> schemaChildrenNameToSchemaElementMap = document == null ? null : document.GetSchemaChildrenDictionaryInternal(parentSchemaElement, true);

                    if (schemaChildrenNameToSchemaElementMap != null)
                    {
                        XmlSchemaElement schemaElement;
                        if (schemaChildrenNameToSchemaElementMap.TryGetValue(node.Name, out schemaElement))
                        {
                            node.SchemaNode = schemaElement;
                            return schemaElement;
                        }
                    }

                    // Slow path: a linear scan of the parent's schema children.
                    XmlSchemaObjectCollection schemaChildren = GetSchemaChildren(parentSchemaElement);
                    if ((schemaChildren != null) && schemaChildren.Count > 0)
                    {
                        String nodeName = node.Name;
                        // Comparing hash codes first lets most non-matching names be rejected
                        // without a full string comparison; Equals still decides the match.
                        Int32 nodeHash = node.Name.GetHashCode();
                        foreach (XmlSchemaElement schemaElement in schemaChildren)
                        {
                            // A child declared by reference has no Name, so its RefName's local
                            // name is compared instead.
                            String schemaElementName = schemaElement.Name ?? schemaElement.RefName.Name;
                            if ((schemaElementName.GetHashCode() == nodeHash) && (schemaElementName.Equals(nodeName)))
                            {
                                node.SchemaNode = schemaElement;
                                return schemaElement;
                            }
                        }
                    }
                }
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Follows a path of child names from parent. A ".." step moves the search scope up to the
        /// schema parent. The result is the last element matched by name, so for {"A","B"} it is B.
        /// A segment with no match leaves the scope and the result unchanged, and an empty path
        /// returns null.
        /// </summary>
        public static XmlSchemaElement GetSchemaChild(XmlSchemaElement parent, string[] childPath)
		{
			int i = 0;
			XmlSchemaElement schemaElement = null;
			ICollection schemaChildren = GetSchemaChildren(parent);
			for (; i < childPath.Length; i ++)
			{
				if (childPath[i] == "..")
				{
					parent = GetSchemaParent(parent);
					schemaChildren = GetSchemaChildren(parent);
				}
				else if (schemaChildren != null)
				{
					// Names are compared case-sensitively, and the first child with a matching
					// name is taken.
					foreach (XmlSchemaElement elem in schemaChildren)
					{
						if (elem.Name.Equals(childPath[i]))
						{
							schemaChildren = GetSchemaChildren(elem);
							schemaElement = elem;
							break;
						}
					}
				}
			}
			return schemaElement;
		}

		public static XmlSchemaElement GetSchemaChild(XmlSchemaElement parent, string childPath)
		{
            return XmlSchemaElementUtils.GetSchemaChild(parent, childPath);
		}

		public static String GetUserAttribute(XmlSchemaElement schemaElement, String attrName)
		{
            return XmlSchemaElementUtils.GetUserAttribute(schemaElement, attrName);
		}

		public static string GetSchemaAttribute(XmlSchemaElement schemaElement, string attrName)
		{
            return XmlSchemaElementUtils.GetUserAttribute(schemaElement, attrName);
		}

		public static string GetSchemaAttribute(XmlSchemaElement schemaElement, string attrName, string defaultValue)
		{
            return XmlSchemaElementUtils.GetSchemaAttribute(schemaElement, attrName, defaultValue);
		}

		public static int GetSchemaAttribute(XmlSchemaElement schemaElement, string attrName, int defaultValue)
		{
            return XmlSchemaElementUtils.GetSchemaAttribute(schemaElement, attrName, defaultValue);
		}

		/// <summary>
		/// Parsing ignores case, so "True" and "FALSE" are accepted. Any other text returns false,
		/// but only after ErrorInSchema throws, unless skipWrongValue is set.
		/// </summary>
		public static bool ConvertAttrValueToBool(XmlSchemaElement schemaElement, string attrName, string val, bool skipWrongValue)
		{
			switch (val.ToLower())
			{
				case "true":
					return true;
				case "false":
					return false;
			}

			if (!skipWrongValue)
			{
				ErrorInSchema(schemaElement, string.Format(Messages.Get("AttrMustBeBool"), attrName));
			}

			return false;
		}

		public static bool GetSchemaAttribute(XmlSchemaElement schemaElement, string attrName, bool defaultValue)
		{
            return XmlSchemaElementUtils.GetSchemaAttribute(schemaElement, attrName, defaultValue);
		}

        public static bool GetSchemaAttribute(XmlSchemaElement schemaElement, string attrName, bool defaultValue, bool skipWrongValue)
		{
            return XmlSchemaElementUtils.GetSchemaAttribute(schemaElement, attrName, defaultValue, skipWrongValue);
		}

		/// <summary>
		/// Returns null when either the element or the instance's document is null, so the typed
		/// overloads below fall back to their defaults.
		/// </summary>
		public string GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName)
		{
			return schemaElement != null && document != null ? document.GetSchemaAttributeInternal(schemaElement, attrName) : null;
		}

        public bool HasSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName)
        {
            return schemaElement != null && document != null && document.HasSchemaAttributeInternal(schemaElement, attrName);
        }

		public string GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, string defaultValue)
		{
			string strValue = GetSchemaAttributeInternal(schemaElement, attrName);

			if (strValue != null)
			{
				return strValue;
			}

			return defaultValue;
		}

		/// <summary>
		/// Present values are parsed strictly: a value that is not a boolean throws through
		/// ErrorInSchema.
		/// </summary>
		public bool GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, bool defaultValue)
		{
			string strValue = GetSchemaAttributeInternal(schemaElement, attrName);

			bool res = defaultValue;

			if (strValue != null)
			{
				res = ConvertAttrValueToBool(schemaElement, attrName, strValue, false);
			}

			return res;
		}

		/// <summary>
		/// Convert.ToInt32 throws FormatException on non-numeric text; only a missing attribute
		/// yields defaultValue.
		/// </summary>
		public int GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, int defaultValue)
		{
			string strValue = GetSchemaAttributeInternal(schemaElement, attrName);

			if (strValue != null)
			{
				return Convert.ToInt32(strValue);
			}

			return defaultValue;
		}

        public bool GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, bool defaultValue, bool skipWrongValue)
		{
			string strValue = GetSchemaAttributeInternal(schemaElement, attrName);

			bool res = defaultValue;

			if (strValue != null)
			{
				res = ConvertAttrValueToBool(schemaElement, attrName, strValue, skipWrongValue);
			}

			return res;
		}
        #endregion

        #region utility functions

        /// <summary>
        /// Post-order traversal: descendants are handled before the node itself. Because
        /// Attributes.Append replaces an attribute with the same name, a value copied down from an
        /// ancestor is written last and replaces any value a descendant set for itself.
        /// </summary>
        static void PropagateAttributesToChildren(XmlNode schemaNode)
		{
			foreach (XmlNode child in schemaNode.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					PropagateAttributesToChildren(child);
				}
			}

			// Only the prefixed names Lanlara:Omit and Lanlara:Expandable are looked up here.
			XmlAttribute omitAttr = Util.GetAttributeNode(schemaNode, "Lanlara:Omit");
			XmlAttribute expAttr = Util.GetAttributeNode(schemaNode, "Lanlara:Expandable");

			if (omitAttr != null)
			{
				SetAttributeForChildren(schemaNode, "Lanlara", "Omit", omitAttr.NamespaceURI, omitAttr.Value);
			}

			if (expAttr != null)
			{
				SetAttributeForChildren(schemaNode, "Lanlara", "Expandable", expAttr.NamespaceURI, expAttr.Value);
			}
		}

		/// <summary>
		/// The first pass adds the attribute to direct xs:element children. The second pass
		/// recurses through every element child, including xs:complexType and xs:sequence wrappers,
		/// so each xs:element at any depth below parent receives it.
		/// </summary>
		static void SetAttributeForChildren(XmlNode parent, string attrPrefix, string attrName, string namespaceURI, string attrValue)
		{
			foreach (XmlNode child in parent.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					if (child.Name.Equals("xs:element") && parent.OwnerDocument != null)
					{
						XmlAttribute xmlAttr = parent.OwnerDocument.CreateAttribute(attrPrefix, attrName, namespaceURI);
						xmlAttr.Value = attrValue;
						child.Attributes.Append(xmlAttr);
					}
				}
			}

			foreach (XmlNode child in parent.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					SetAttributeForChildren(child, attrPrefix, attrName, namespaceURI, attrValue);
				}
			}
		}
		
		/// <summary>
		/// Expands Lanlara:AnchorRef by copying the anchor type's content into the node. It turns
		/// an xs:element ref into a named element marked Lanlara:Ref="true" with the referenced
		/// content copied in.
		/// </summary>
		static void ProcessAnchorReferencesInSchema(XmlNode root, XmlNode node)
		{
			XmlAttribute refAttr = Util.GetAttributeNode(node, "Lanlara:AnchorRef");
			XmlAttribute procAttr = Util.GetAttributeNode(node, "StopProcessAnchorReferences");
			XmlAttribute nameAttr = Util.GetAttributeNode(node, "ref");

			//we'll use anchors and it's refs to create unnamed types
			if (refAttr != null && procAttr == null)
			{
				// A reference containing ".." is resolved relative to the referencing node; any
				// other reference is resolved from the schema root.
				XmlNode uroot = refAttr.Value.Contains("..") ? node : root;
				XmlNode anchorNode = Util.GetSchemaTypeDef(uroot, refAttr.Value);

				if (anchorNode != null)
				{
					// The marker is set before copying so that this node is skipped if it is
					// reached again. PrepareSchemaAsXmlDocument removes it afterwards.
					AddXmlAttribute(node, "StopProcessAnchorReferences", "");

					// If the anchor contains a reference back to one of its own ancestors, nothing
					// is copied, since inlining it would keep producing new copies to expand.
					if (!CheckAnchorReferenceRecurse(root, anchorNode))
					{
						XmlNode complexTypeNode = GetChildByName(node, "xs:complexType");

						if (complexTypeNode != null)
						{
							node.RemoveChild(complexTypeNode);
                        }
                        
                        // Any inline xs:complexType was removed just above, so the node ends up
                        // with the anchor's content instead of both. Annotations are not copied,
                        // so the node keeps its own documentation.
                        foreach (XmlNode n in anchorNode.ChildNodes)
                        {
                            if (n.Name != "xs:annotation")
                            {
                                node.AppendChild(n.Clone());
                            }
                        }
					}
				}
			}
			else if (nameAttr != null && procAttr == null)
			{
                // An xs:element ref is turned into a local named element: the referenced
                // definition's content is copied in, name is set to the ref value,
                // Lanlara:Ref="true" is added, and the ref attribute is removed.
                var  typeDefinition = GetSchemaTypeDef(root, nameAttr.Value);
				if (typeDefinition != null)
				{
					AddXmlAttribute(node, "StopProcessAnchorReferences", "");

                    foreach (XmlNode n in typeDefinition.ChildNodes)
                    {
                        if (n.Name != "xs:annotation")
                        {
                            node.AppendChild(n.Clone());
                        }
                    }
                    AddXmlAttribute(node, "name", nameAttr.Value);

                    if (node.OwnerDocument != null)
                    {
                        // The attribute is created in the Lanlara namespace so that it reaches the
                        // compiled schema under the same qualified name as the other Lanlara
                        // attributes.
                        var a = node.OwnerDocument.CreateAttribute("Lanlara:Ref", "http://tempuri.org/Lanlara.xsd");
                        a.Value = "true";
                        node.Attributes.Prepend(a);
                    }
                    Util.RemoveAttribute(node, nameAttr);
				}
			}
			
			// This loop sees the children just appended, so references inside copied content are
			// expanded too, each clone carrying its own marker.
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					ProcessAnchorReferencesInSchema(root, child);
				}
			}
		}

		/// <summary>
		/// True when some Lanlara:AnchorRef in the subtree points to a node that contains it.
		/// </summary>
		static bool CheckAnchorReferenceRecurse(XmlNode root, XmlNode node)
		{
			XmlAttribute refAttr = Util.GetAttributeNode(node, "Lanlara:AnchorRef");

			if (refAttr != null)
			{
				XmlNode uroot = refAttr.Value.Contains("..") ? node : root;
				XmlNode anchorNode = GetSchemaTypeDef(uroot, refAttr.Value);
				if (anchorNode != null)
				{
					// The reference counts as recursive when the anchor it points to encloses the
					// referencing node.
					if (IsParentOf(node, anchorNode))
					{
						return true;
					}
				}
			}

			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					if (CheckAnchorReferenceRecurse(root, child))
					{
						return true;
					}
				}
			}

			return false;
		}

		public static XmlNode GetSchemaTypeDef(XmlNode node, string anchorRef)
		{
			return Util.GetSchemaTypeDef(node, anchorRef);
		}
		
		/// <summary>
		/// The message gets the element's line and position in the compiled schema text, which
		/// after preparation is the rewritten text.
		/// </summary>
		static void ErrorInSchema(XmlSchemaElement schemaElement, string message)
		{
			throw new Exception(string.Format(Messages.Get("ErrorInXmlSchema"), message, schemaElement.LineNumber, schemaElement.LinePosition));
		}

		/// <summary>
		/// Returns true at the first enumeration facet; a restriction with only other facets, or
		/// none, gives false.
		/// </summary>
		public static bool ContainsEnumFacets(XmlSchemaSimpleTypeRestriction simpleTypeRestriction) {
            foreach (XmlSchemaObject o in simpleTypeRestriction.Facets)
            {
				XmlSchemaFacet facet = (XmlSchemaFacet)o;

                XmlSchemaEnumerationFacet enumFacet = facet as XmlSchemaEnumerationFacet;

                if (enumFacet != null)
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// source has the form "file#xpath", for example "values.xml#/list/item". Each node the
		/// query selects becomes one enumeration facet holding that node's string value. Without
		/// '#' the restriction is left unchanged.
		/// </summary>
		static void AddFacetsFromExternalSource(XmlSchemaSimpleTypeRestriction restriction, string source)
		{
			int i = source.IndexOf('#');
			if (i < 0)
			{
				return;
			}

			string fileName = source.Substring(0, i);
			string query = source.Substring(i + 1);

			XPathDocument doc;
			// DTDs are parsed, but with no resolver external entities are not fetched.
			using (XmlReader reader = XmlReader.Create(fileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null }))
			{
				doc = new XPathDocument(reader);
			}
			XPathNavigator nav = doc.CreateNavigator();
			XPathNodeIterator iterator = nav.Select(query);

			while (iterator.MoveNext())
			{
				XmlSchemaEnumerationFacet enumFacet = new XmlSchemaEnumerationFacet();

				if (iterator.Current != null)
				{
					enumFacet.Value = iterator.Current.Value;
					restriction.Facets.Add(enumFacet);
				}
			}
		}

		#region GetAnnotation
		public static string GetAnnotation(XmlNodeCM node, XmlSchemaElement xmlSchemaElement)
		{
			return GetAnnotation(xmlSchemaElement);
		}

		/// <summary>
		/// Joins the first markup node of each xs:documentation item, one per line, drops trailing
		/// newlines and passes the text through GetNodeUINameWithReplacedResource. Returns null
		/// when there is no annotation or no text was collected.
		/// </summary>
		public static string GetAnnotation(XmlSchemaElement xmlSchemaElement)
		{
			if (xmlSchemaElement == null)
			{
				return null;
			}

			StringBuilder strBuilder = null;

			if (xmlSchemaElement.Annotation != null)
			{
				strBuilder = new StringBuilder(256);
                foreach (XmlSchemaObject o in xmlSchemaElement.Annotation.Items)
                {
                    XmlSchemaDocumentation doc = o as XmlSchemaDocumentation;

                    // Documentation items with no markup are skipped, and only their first markup
                    // node is read.
                    if (doc != null && doc.Markup.Length > 0 && doc.Markup[0] != null)
                    {
						strBuilder.Append(doc.Markup[0].Value + "\n");
                    }
				}
			}

            if(strBuilder != null && strBuilder.Length != 0)
            {
                return GetNodeUINameWithReplacedResource(strBuilder.ToString().TrimEnd('\n'));
            }
            return null;
        }
        #endregion

	
		/// <summary>
		/// Localizes an element and then its children recursively. Resource keys are the path
		/// prefix plus the element's full path plus a suffix; the code treats a Messages.Get result
		/// equal to its key as "no translation" and leaves the value alone. Enum children also get
		/// their facet names translated.
		/// </summary>
		static void ReplaceLocalizableItems(XmlSchemaElement element, string pathPrefix, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths, XmlDocument docForDocumentation)
		{
			// Replace
			StringBuilder sb = new StringBuilder();
			if (!string.IsNullOrEmpty(pathPrefix))
			{
				sb.Append(pathPrefix);
			}
			string path = GetFullNodePathWithRefTypes(element, true, schemaElementPaths);
			sb.Append(path);

			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:Caption", "Caption", false, schemaElementPaths);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:Name", "Name", true, schemaElementPaths);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:Category", "Category", false, schemaElementPaths);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:Pages", "Pages", true, schemaElementPaths);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:EditorParams", "EditorParams", true, schemaElementPaths);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:ColorInTree", "ColorInTree", true, schemaElementPaths);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:ColorInDatagrid", "ColorInDataGrid", true, schemaElementPaths);
			ReplaceLocalizableItemDocumentationAndDefValueHelper(element, pathPrefix, false, schemaElementPaths, docForDocumentation);
			ReplaceLocalizableItemHelper(element, pathPrefix, "Lanlara:IdentityPrompt", "IdentityPrompt", false, schemaElementPaths);

			// Stops descending once the element's own path already ends the prefix. This ends the
			// walk for a type that nests itself.
			if (pathPrefix == null || !pathPrefix.EndsWith(path))
			{
				ICollection schemaChildren = GetSchemaChildren(element);
				if (schemaChildren != null)
				{
					string pathStr = sb.ToString();
					foreach (XmlSchemaElement child in schemaChildren)
					{
						// Children of an element whose complex type is named, not declared inline,
						// get this element's full path as their prefix. Children of other elements
						// inherit the unchanged prefix.
						ReplaceLocalizableItems(child, (CheckSchemaComplexType(element) != null && element.SchemaType == null) ? pathStr : pathPrefix, schemaElementPaths, docForDocumentation);
						if (IsEnum(child))
						{
							XmlSchemaSimpleType simple = CheckSchemaSimpleType(child);
							ReplaceLocalizableItemHelperForEnum(child, simple, schemaElementPaths);
						}
					}
				}
			}
		}

		/// <summary>
		/// Translates the Lanlara:Name attribute on enumeration facets, whether the simple type is
		/// a restriction or a list of a restricted item type. Facets without that attribute are
		/// skipped.
		/// </summary>
		static void ReplaceLocalizableItemHelperForEnum(XmlSchemaElement child, XmlSchemaSimpleType simple, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths)
		{
			if (simple != null)
			{
				XmlSchemaSimpleTypeRestriction simpleTypeRestriction = simple.Content as XmlSchemaSimpleTypeRestriction;
                
                XmlSchemaSimpleTypeList simpleTypeList = simple.Content as XmlSchemaSimpleTypeList;
                if(simpleTypeList != null)
                {
                    simpleTypeRestriction = simpleTypeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                }


				if (simpleTypeRestriction != null)
				{
					foreach (XmlSchemaObject o in simpleTypeRestriction.Facets)
					{
						XmlSchemaFacet facet = (XmlSchemaFacet)o;

						XmlSchemaEnumerationFacet enumFacet = facet as XmlSchemaEnumerationFacet;

						if (enumFacet != null)
						{
							XmlAttribute xmlNameAttr = null;
							if (enumFacet.UnhandledAttributes != null)
							{
								// Lanlara:Name is not a standard schema attribute, so after
								// compiling it is found among the facet's unhandled attributes.
								xmlNameAttr = Array.Find(enumFacet.UnhandledAttributes, attr => attr.Name == "Lanlara:Name");
							}
							if (xmlNameAttr != null)
							{
								string name;
								string resValue;
								// The key is chosen by where the type is declared. A named type
								// gives type name + value + "Name", for example "ColorRedName" for
								// type Color and value Red. An anonymous type uses the element's
								// full path with spaces removed. A top-level simple type, passed
								// with a null child, uses its own name.
								if (child != null)
								{
									if (!child.SchemaTypeName.IsEmpty)
									{
										name = child.SchemaTypeName.Name + enumFacet.Value + "Name";
										resValue = Messages.Get(name);
									}
									else
									{
										name = GetFullNodePathWithRefTypes(child, true, schemaElementPaths) + enumFacet.Value + "Name";
										name = name.Replace(" ", "");

										resValue = Messages.Get(name);
									}
								}
								else
								{
									name = simple.Name + enumFacet.Value + "Name";
									resValue = Messages.Get(name);
								}

								// The attribute is overwritten only when a translation exists.
								if (resValue != name)
								{
									xmlNameAttr.Value = resValue;
								}
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// Translates one attribute, trying a key built from the path with reference priority and
		/// then one with the opposite priority. The attribute must already have a non-empty value;
		/// otherwise nothing is looked up.
		/// </summary>
		public static void ReplaceLocalizableItemHelper(XmlSchemaElement element, string pathPrefix, string attrName, string attrSuffix, bool referencePriority, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths)
		{
			StringBuilder sbPriorityLines = new StringBuilder();
			StringBuilder sbSecondLines = new StringBuilder();
			if (!string.IsNullOrEmpty(pathPrefix))
			{
				sbPriorityLines.Append(pathPrefix);
				sbSecondLines.Append(pathPrefix);
			}
			sbPriorityLines.Append(GetFullNodePathWithRefTypes(element, referencePriority, schemaElementPaths));
			sbSecondLines.Append(GetFullNodePathWithRefTypes(element, !referencePriority, schemaElementPaths));

			string attrNameStr = GetSchemaAttribute(element, attrName, null);
			if (!string.IsNullOrEmpty(attrNameStr))
			{
				// With a path P and suffix "Caption", the key looked up is "PCaption".
				string resname = sbPriorityLines + attrSuffix;
				string resultString = Messages.Get(resname);
				if (resultString != resname)
				{
					AddSchemaAttribute(element, attrName, resultString);
				}
				else
				{
					resname = sbSecondLines + attrSuffix;
					resultString = Messages.Get(resname);
					if (resultString != resname)
					{
						AddSchemaAttribute(element, attrName, resultString);
					}
				}
			}
		}

		/// <summary>
		/// Applies the same two-key lookup to documentation, and to the default value when one is
		/// already set.
		/// </summary>
		public static void ReplaceLocalizableItemDocumentationAndDefValueHelper(XmlSchemaElement element, string pathPrefix, bool referencePriority, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths, XmlDocument docForDocumentation)
		{
			StringBuilder sbPriorityLines = new StringBuilder();
			StringBuilder sbSecondLines = new StringBuilder();
			if (!string.IsNullOrEmpty(pathPrefix))
			{
				sbPriorityLines.Append(pathPrefix);
				sbSecondLines.Append(pathPrefix);
			}
			sbPriorityLines.Append(GetFullNodePathWithRefTypes(element, referencePriority, schemaElementPaths));
			sbSecondLines.Append(GetFullNodePathWithRefTypes(element, !referencePriority, schemaElementPaths));

			string resname = sbPriorityLines + "Documentation";
			string resultString = Messages.Get(resname);
			string textDoc = null;
			if (resultString != resname)
			{
				textDoc = resultString;
			}
			else
			{
				resname = sbSecondLines + "Documentation";
				resultString = Messages.Get(resname);
				if (resultString != resname)
				{
					textDoc = resultString;
				}
			}
			if (textDoc != null)
			{
				bool documentationChanged = false;
				// Existing documentation is overwritten in place only when the first annotation
				// item is xs:documentation with exactly one markup node. Otherwise the whole
				// annotation is replaced, dropping any other items it held.
				if (element.Annotation != null && element.Annotation.Items.Count > 0 && element.Annotation.Items[0] is XmlSchemaDocumentation)
				{

                    XmlSchemaDocumentation d = (XmlSchemaDocumentation)element.Annotation.Items[0];
                    if (d.Markup.Length == 1)
                    {
                        d.Markup[0].Value = textDoc;
                        documentationChanged = true;
                    }
				}
				if (!documentationChanged)
				{
                
                    XmlSchemaAnnotation ann = new XmlSchemaAnnotation();
                    element.Annotation = ann;
					
                    XmlSchemaDocumentation doc = new XmlSchemaDocumentation();
					ann.Items.Add(doc);
                    
                    // The new text node is created in docForDocumentation because a markup node
                    // needs an owner document; the compiled element has none.
                    doc.Markup = new[] {docForDocumentation.CreateTextNode(resultString)};
				}
			}	

			// Elements with no default value never get one from resources.
			if (!string.IsNullOrEmpty(element.DefaultValue))
			{
				resname = sbPriorityLines + "DefaultValue";
				resultString = Messages.Get(resname);
				if (resultString != resname)
				{
					element.DefaultValue = resultString;
				}
				else
				{
					resname = sbSecondLines + "DefaultValue";
					resultString = Messages.Get(resname);
					if (resultString != resname)
					{
						element.DefaultValue = resultString;
					}
				}
			}
		}

		/// <summary>
		/// Each call uses its own path cache and its own document for the created text nodes.
		/// </summary>
		public static void LocalizeSchema(XmlSchema schema)
		{
			Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths = new Dictionary<XmlSchemaObject, Pair<string, string>>();
            
            var docForDocumentation = new XmlDocument();
			// As in ValidateSchema, the first schema item must be the root xs:element.
			XmlSchemaElement rootSchemaElem = (XmlSchemaElement)schema.Items[0];
			
            ReplaceLocalizableItems(rootSchemaElem, null, schemaElementPaths, docForDocumentation);

			// The remaining items are tried as top-level simple types for enum names; any other
			// kind of item casts to null and is skipped by the helper.
			for (int i = 1;i < schema.Items.Count;i++)
			{
				XmlSchemaSimpleType simple = schema.Items[i] as XmlSchemaSimpleType;
				ReplaceLocalizableItemHelperForEnum(null, simple, schemaElementPaths);
			}
		}
		#endregion


	}
	#endregion
}
