/*
 * Resolves nodes and schema elements of a schema-backed document: it walks path strings, follows
 * records' anchor references across dictionaries and builds reference lists between records. The
 * path walkers split a path at separators, resolve plain stretches through GetNode and GetNodes,
 * and treat a "|" segment as a filter on the identity value of the records below the node just
 * reached. The reference helpers read the shared refsToAnchor map to find referrers, and they read
 * AnchorRef values or the database to find the records a node points at. MakeFilteringByRefNode
 * chains these reference helpers into one anchor list for filtering. FreeNode drops a record's
 * complex children while saving and restoring the document's change-tracking state around the
 * removal.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Lanlara;
using Lanlara.XMl;
using Lanlara.DB;

namespace Lanlara.Xml
{
	public partial class XmlWithSchemaDocument
	{
		/// <summary>
		/// Finds the node that holds the identity value of a record. If the schema gives an
		/// Identity path, that child is read, and when it is itself an anchor reference the
		/// referenced record's own identity is resolved by recursion. Otherwise, if the schema
		/// declares AnchorRef, the referenced record is looked up under the dictionary's parent and
		/// its Identity child is returned. The result is null when neither attribute is set or any
		/// lookup fails.
		/// </summary>
		public static XmlNodeCM GetIdentityNodeStatic(XmlNodeCM node, XmlSchemaElement nodeSchema, bool noParent = false)
		{
			XmlNodeCM result = null;

			
			string identityPath = GetSchemaAttribute(nodeSchema, "Lanlara:Identity", null);
			if (!string.IsNullOrEmpty(identityPath))
			{
				result = GetNode(node, identityPath);
				if (result != null && result.IsAnchorRef)
				{
					// The identity child only points at another record, so the identity value has
					// to come from that record.
					XmlNodeCM dictNode = FindAnchor(node.OwnerDocument, result.AnchorRef);
					if (dictNode != null)
					{
						// The record's full path locates its schema element under the schema's
						// root element, and that element supplies its own Identity attribute for
						// the recursive call.
						string newIdentityPath = GetFullNodePath(dictNode);
						XmlSchemaElement identityNewNode = GetSchemaChild((XmlSchemaElement)GetSchemaRoot(nodeSchema).Items[0],
							newIdentityPath);
						result = GetIdentityNodeStatic(dictNode, identityNewNode);
					}
				}
			}
			else
			{
				if (GetSchemaAttribute(nodeSchema, "Lanlara:AnchorRef", null) != null)
				{
					// noParent is passed through to GetRecordAnchorRef, which takes the anchor
					// that this node refers to.
					CAnchor anchor = GetRecordAnchorRef(node, noParent);
					XmlNodeCM nodeDict = GetDictionaryForNode(node, null, false);
					if (nodeDict != null)
					{
						XmlNodeCM document = nodeDict.ParentNode;
						// The anchor is searched under the dictionary's parent node, not only
						// inside the dictionary, so records in sibling dictionaries can be found.
						XmlNodeCM dictRecord = FindAnchor(document, anchor);
						string path = GetFullNodePath(dictRecord);
						XmlSchemaElement schemaElem =
							GetSchemaChild(GetSchemaRoot(nodeSchema)?.Items[0] as XmlSchemaElement, path);
						if (dictRecord != null && schemaElem != null)
						{
							string idPath = GetSchemaAttribute(schemaElem, "Lanlara:Identity", null);
							if (!string.IsNullOrEmpty(idPath))
							{
								result = GetNode(dictRecord, idPath);
							}
						}
					}
				}
			}
			return result;
		}
	 

        
		public XmlNodeCM GetNodeByPath(XmlNodeCM startingNode, string path)
		{
			// Both backslash and slash count as separators here, unlike GetNodesByPath, which
			// splits on backslash only.
			return GetNodeByPath(startingNode, path.Split(new[] { '\\', '/' }));
		}

		/// <summary>
		/// A segment that starts with "|" is a filter on identity values. For example, parts [Dict,
		/// Records, |42, Name] walk to Dict\Records, pick the child of Records whose identity text
		/// is "42", and then take Name under that child.
		/// </summary>
		public XmlNodeCM GetNodeByPath(XmlNodeCM startingNode, string[] path)
		{
			XmlNodeCM result;
			
			bool isAndCondition = false;
			// A single "|" segment anywhere in the path switches to the filtered walk. Without
			// one, the whole path goes to GetNode in a single call.
			for (int i = 0; i < path.Length; i++)
			{
				if (path[i].Length > 0 && path[i][0] == '|')
				{
					isAndCondition = true;
					break;
				}
			}

			if (isAndCondition)
			{
				int i = 0;

				result = startingNode;

				// Each pass consumes one plain stretch and its filter, which is why i moves by 2.
				// The inner loop stops on the part just before a filter, so i + 1 then indexes
				// that filter.
				for (; i < path.Length; i = i + 2)
				{
					StringBuilder pathBuilder = new StringBuilder();
					// Parts are joined with backslashes up to the next filter. In the [Dict,
					// Records, |42, Name] example, the first pass builds "Dict\Records" and stops
					// with i = 1.
					for (; i < path.Length; i++)
					{
						if (i < path.Length - 1 && path[i + 1].Length > 0 && path[i + 1][0] == '|')
							break;

						pathBuilder.Append(path[i] + '\\');
					}

					// Each stretch is resolved from the node reached by the previous pass, not
					// from startingNode.
					result = GetNode(result, pathBuilder.ToString().TrimEnd('\\'));
					if (result == null)
						break;

					// The value is null when the stretch ran to the end of the path. A lone "|"
					// gives an empty value, and the check below then skips filtering for it.
					string value = i + 1 < path.Length ? path[i + 1].Substring(1) : null;

					if (!string.IsNullOrEmpty(value))
					{

						XmlNodeCM parentNode = null;
						if (result.HasChildNodes)
						{
							// Only direct children are compared, and each child's identity node is
							// found through its own schema element. The first child whose identity
							// text matches exactly is taken.
							foreach (XmlNodeCM n in result.ChildNodes)
							{
								var identityNode = GetIdentityNode(n, GetSchemaElement(n));
								if (identityNode != null && identityNode.InnerText == value)
								{
									parentNode = n;
									break;
								}
							}
						}
						// When no child matches the filter, the record is not there and the
						// walk gives null.
						if (parentNode == null)
							return null;

						result = parentNode;
					}
				}
			}
			else
			{
				result = GetNode(startingNode, path);
			}
			return result;
		}

		public List<XmlNodeCM> GetNodesByPath(XmlNodeCM startingNode, string path)
		{
			// Only backslash is a separator here, so a path written with slashes stays a single
			// part.
			string[] pathParts = path.Split(new[] { '\\' });
			return GetNodesByPath(startingNode, pathParts);
		}

		/// <summary>
		/// This works like GetNodeByPath, but it returns a list. When the path ends in a plain
		/// stretch, the list holds every node that stretch matches under the last node reached.
		/// When the path ends in a filter, the list holds the one matching record. It stays empty
		/// when any step finds nothing.
		/// </summary>
		public List<XmlNodeCM> GetNodesByPath(XmlNodeCM startingNode, string[] pathParts)
		{
			List<XmlNodeCM> result = new List<XmlNodeCM>();

			XmlNodeCM node;

			bool isAndCondition = false;
			for (int i = 0; i < pathParts.Length; i++)
			{
				if (pathParts[i].Length > 0 && pathParts[i][0] == '|')
				{
					isAndCondition = true;
					break;
				}
			}

			if (isAndCondition)
			{
				int i = 0;

				node = startingNode;

				for (; i < pathParts.Length; i = i + 2)
				{
					string partStr = "";
					for (; i < pathParts.Length; i++)
					{
						if (i < pathParts.Length - 1 && pathParts[i + 1].Length > 0 && pathParts[i + 1][0] == '|')
							break;

						partStr = partStr + pathParts[i] + '\\';
					}
					partStr = partStr.TrimEnd('\\');

					// The node the stretch starts from is kept, because a final stretch without a
					// filter is resolved again from it with GetNodes to collect every match.
					XmlNodeCM parentNode = node;
					node = GetNode(node, partStr);
					if (node == null)
						break;

					string value = i + 1 < pathParts.Length ? pathParts[i + 1].Substring(1) : null;

					// Unlike GetNodeByPath, an empty filter value from a lone "|" still filters,
					// and it matches only records whose identity text is empty.
					if (value != null)
					{
						XmlNodeCM childNode = null;
						if (node.HasChildNodes)
						{
							foreach (XmlNodeCM n in node.ChildNodes)
							{
								var idNode = GetIdentityNode(n, GetSchemaElement(n));
								if (idNode != null && idNode.InnerText == value)
								{
									childNode = n;
									break;
								}
							}
						}
						if (childNode == null)
							break;
						else
						{
							node = childNode;
							// The match is returned only when this filter is the last part of the
							// path. Otherwise the walk goes on from the matched record.
							if (i + 2 >= pathParts.Length)
							{
								result.Add(node);
							}
						}

					}
					else
					{
						// This is reached only on the final stretch, which then replaces the list
						// with all nodes found along partStr.
						if (i + 2 >= pathParts.Length)
						{
							result = GetNodes(parentNode, partStr);
						}
					}
				}
			}
			else
			{
				result = GetNodes(startingNode, pathParts);
			}
			return result;
		}

		/// <summary>
		/// Removes the attribute from this node only.
		/// </summary>
		public static void RemoveXmlAttribute(XmlNodeCM node, string attrName)
		{
			node.RemoveAttribute(attrName);
		}

		/// <summary>
		/// With processChild, the removal also reaches every descendant element. Text and other
		/// non-element children are skipped.
		/// </summary>
		public static void RemoveXmlAttribute(XmlNodeCM node, string attrName, bool processChild)
		{
			node.RemoveAttribute(attrName);
			if (processChild)
			{
				foreach (XmlNodeCM childNode in node.ChildNodes)
				{
					if (childNode.NodeType == XmlNodeType.Element)
						RemoveXmlAttribute(childNode, attrName, true);
				}
			}

		}

		/// <summary>
		/// This is the same walk for plain XmlNode trees, with the removal done through
		/// Util.RemoveAttribute.
		/// </summary>
		public static void RemoveXmlAttribute(XmlNode node, string attrName, bool processChild)
		{
			Util.RemoveAttribute(node, attrName);
			if (processChild)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (childNode.NodeType == XmlNodeType.Element)
						RemoveXmlAttribute(childNode, attrName, true);
				}
			}

		}

		/// <summary>
		/// Reads the ForcedSettings attribute of the schema's first item as triples of the form
		/// element|attribute|flag. For example, "Row|ReadOnly|True|Cell|Hidden|x" gives (Row,
		/// ReadOnly, true) and (Cell, Hidden, false). A null schema or an empty attribute gives an
		/// empty list.
		/// </summary>
		public static List<Pair<string, Pair<string, bool>>> GetForcedSettings(XmlSchema schema)
		{
			List<Pair<string, Pair<string, bool>>> result = new List<Pair<string, Pair<string, bool>>>();
			if (schema != null)
			{
				XmlSchemaElement mainSchEl = (XmlSchemaElement)schema.Items[0];
				string forcedAttrValue = GetSchemaAttribute(mainSchEl, "Lanlara:ForcedSettings", null);
				if (!string.IsNullOrEmpty(forcedAttrValue))
				{
					string[] splittedForced = forcedAttrValue.Split('|');
					// The bound Length - 2 stops the loop before any trailing group with fewer
					// than three parts, so such parts are ignored.
					for (int i = 0; i < splittedForced.Length - 2; i += 3)
					{
						string element = splittedForced[i];
						string attr = splittedForced[i + 1];
						// The flag is true only for "true" in any letter case. Any other text
						// gives false.
						bool val = splittedForced[i + 2].ToLower() == bool.TrueString.ToLower();
						result.Add(new Pair<string, Pair<string, bool>>(element, new Pair<string, bool>(attr, val)));
					}
				}
			}
			return result;
		}



		/// <summary>
		/// True when child is the parent element itself or parent's immediate schema parent.
		/// </summary>
		public static bool CheckRecurseElement(XmlSchemaElement parent, XmlSchemaElement child)
		{
			return (parent == child || GetSchemaParent(parent) == child);
		}

		public static bool CheckRecurseElementType(XmlSchemaElement element)
		{
			return XmlSchemaElementUtils.CheckRecurseElementType(element);
		}

		/// <summary>
		/// Returns false for a null element. Otherwise the check is delegated to the Xml instance
		/// when one is set, and to the static schema utility when it is not.
		/// </summary>
		public bool CheckRecurseElementTypeInternal(XmlSchemaElement schemaElement)
		{
			if (schemaElement != null)
			{
				if (this.Xml != null)
				{
					return this.Xml.CheckRecurseElementTypeInternal(schemaElement);
				}
				else
					return XmlSchemaElementUtils.CheckRecurseElementType(schemaElement);
			}
			return false;
		}

		/// <summary>
		/// Maps an enumeration facet's Value to the text GetEnumerationValue gives for that facet.
		/// The first matching facet wins, and null means none matched.
		/// </summary>
		public static string GetEnumerationName(string value, XmlSchemaObjectCollection facets)
		{
			string result = null;
			foreach (XmlSchemaObject obj in facets)
			{
				XmlSchemaFacet facet = (XmlSchemaFacet)obj;
				XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
				if (enumerationFacet != null && enumerationFacet.Value == value)
				{
					result = GetEnumerationValue(enumerationFacet);
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Works in the opposite direction to GetEnumerationName: it finds the facet whose derived
		/// text equals value and returns the facet's raw Value, or null when none matches.
		/// </summary>
		public static string GetEnumerationValue(string value, XmlSchemaObjectCollection facets)
		{
			string result = null;
			foreach (XmlSchemaObject obj in facets)
			{
				XmlSchemaFacet facet = (XmlSchemaFacet)obj;
				XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
				if (enumerationFacet != null && GetEnumerationValue(enumerationFacet) == value)
				{
					result = enumerationFacet.Value;
					break;
				}
			}
			return result;
        }

        /// <summary>
        /// The node argument is not used. Only the schema element decides the result.
        /// </summary>
        public static bool IsSubDictionaryNode(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            return XmlSchemaElementUtils.IsSubDictionaryNode(nodeSchema);
        }


        public static bool IsSubDictionaryNode(XmlSchemaElement nodeSchema)
        {
            return XmlSchemaElementUtils.IsSubDictionaryNode(nodeSchema);
        }

        /// <summary>
        /// True when the element's grandparent has no schema-element parent and sits directly in
        /// the XmlSchema, so the grandparent is a global root element. The element is then two
        /// levels below the root, matching the node-based overload below.
        /// </summary>
        public static bool IsDictionaryNode(XmlSchemaElement nodeSchema)
        {
            if (nodeSchema != null)
            {
                XmlSchemaElement nodeSchemaParent = GetSchemaParent(nodeSchema);
                XmlSchemaElement nodeSchemaParentParent = GetSchemaParent(nodeSchemaParent);
                XmlSchemaElement nodeSchemaParentParentParent = GetSchemaParent(nodeSchemaParentParent);
                XmlSchemaObject nodeSchemaParentParentParentParent = nodeSchemaParentParent != null
                    ? nodeSchemaParentParent.Parent
                    : null;

                if (nodeSchemaParent != null && nodeSchemaParentParent != null &&
                    nodeSchemaParentParentParentParent is XmlSchema && nodeSchemaParentParentParent == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the node's great-grandparent is the Document, which makes the node a
        /// grandchild of the document element.
        /// </summary>
        public static bool IsDictionaryNode(XmlNodeCM node)
        {
            if (node.ParentNode != null && node.ParentNode.ParentNode != null && node.ParentNode.ParentNode.ParentNode != null &&
                node.ParentNode.ParentNode.ParentNode.NodeType == XmlNodeType.Document)
                return true;

            return false;
        }

        public static bool IsNormalDictionary(XmlSchemaElement dictionarySchema)
        {
            return XmlSchemaElementUtils.IsNormalDictionary(dictionarySchema);
        }


        /// <summary>
        /// Unloads a record's data by removing the children of each child element whose schema type
        /// is complex. The node can then be marked as PartialNode and is taken out of both
        /// partial-load sets.
        /// </summary>
        public void FreeNode(XmlNodeCM node, bool addXmlAttributePartialLoad = true)
        {
            // Events are switched off and the tracking lists and Modified flag are copied, so the
            // removals below neither raise events nor count as user changes once the finally block
            // restores them.
            bool oldEvents = enableEvents;
            enableEvents = false;
            bool oldModified = Modified;
            UniqueList<CAnchor> changedAnchorsCopy = new UniqueList<CAnchor>(changedAnchors);
            UniqueList<CAnchor> removedAnchorsCopy = new UniqueList<CAnchor>(removedAnchors);
            Dictionary<CAnchor, string> removedAnchorsDictionariesCopy = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);
            bool isNodeFreeSuccessfull = false;
            CAnchor record = GetRecordAnchor(node);

            try
            {
                // Nodes without a record anchor are left alone, and in that case no event fires.
                if (!record.IsEmpty())
                {
                    XmlSchemaElement nodeSchema = GetSchemaElement(node);
                    if (nodeSchema != null)
                    {
                        ICollection childSchemaElements = GetSchemaChildren(nodeSchema);
                        if (childSchemaElements != null)
                        {
                            XmlNodeCM tempNode;
                            foreach (XmlSchemaElement childSchemaElement in childSchemaElements)
                            {
                                // Only children with a complex schema type are emptied. Simple
                                // values such as the identity text stay, so the record can still
                                // be found.
                                if (CheckSchemaComplexType(childSchemaElement) != null)
                                {
                                    tempNode = GetImmediateChildByName(node, childSchemaElement.Name);

                                    if (tempNode != null)
                                        RemoveAllChildrenRecursively(tempNode);
                                }
                            }
                        }
                        if (addXmlAttributePartialLoad)
                            AddXmlAttribute(node, "PartialNode", "true");
                        partialFullLoadedNodes.Remove(node);
                        allPartialFullLoadedNodes.Remove(node);
                        isNodeFreeSuccessfull = true;
                    }
                }

            }
            finally
            {
                // Restoring the copies discards any anchors that the removals added to
                // changedAnchors or removedAnchors. This runs even when the removal throws.
                enableEvents = oldEvents;
                changedAnchors.Clear();
                removedAnchors.Clear();
                changedAnchors.AddRange(changedAnchorsCopy);
                removedAnchors.AddRange(removedAnchorsCopy);
                removedAnchorsDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionariesCopy);
                Modified = oldModified;
            }
            // The record itself is also taken off changedAnchors, so freeing it is not reported as
            // a change. Listeners are told only after tracking state has been restored.
            if (isNodeFreeSuccessfull)
            {
                changedAnchors.Remove(record);
                FireNodeFreePartialLoaded(node);
            }
        }

        /// <summary>
        /// Walks up from child through GetSchemaParent, so an element counts as its own parent. It
        /// is true when parent appears anywhere on the chain.
        /// </summary>
        public static bool IsParentOf(XmlSchemaElement child, XmlSchemaElement parent)
        {
            for (XmlSchemaElement node = child; node != null; node = GetSchemaParent(node))
            {
                if (node == parent)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// When the node's AnchorRef resolves to a dictionary record, the text is written into that
        /// record's child of the same name instead of this node. When no record is found, the node
        /// itself receives the text.
        /// </summary>
        private void SetInnerTextForAnchorRef(XmlNodeCM node, string newValue)
        {
            //в AnchorRef лежат только верхнеуровневые словари
            CAnchor anchorRef = GetRecordAnchorRef(node, false);
            XmlNodeCM dictRec = GetDictionaryRecord(anchorRef);
            if (dictRec != null)
            {
                dictRec = GetChildByName(dictRec, node.Name);
                if (dictRec != null)
                {
                    SetInnerText(dictRec, newValue, true, true);
                    return;
                }
            }
            else
                SetInnerText(node, newValue, true, true);
        }

        /// <summary>
        /// References inside the document are always collected. The database is asked as well only
        /// when searchInDatabase is set, the document is database-backed and the node belongs to a
        /// dictionary.
        /// </summary>
        public void GetAnchorsReferencedTo(XmlNodeCM node, UniqueList<CAnchor> list, bool allowIndirect = true, bool searchInDatabase = false)
        {
            GetAnchorsReferencedToInDocument(node, list, allowIndirect);
                
            if (searchInDatabase && isDataBase)
            {
                XmlNodeCM dictNode = GetDictionaryForNode(node);
                    if (dictNode != null)
                    {
                        ReferenceInfo referenceInfo = new ReferenceInfo(GetRecordAnchor(node), dictNode.Name);
                        // The database lookup takes the record's anchor plus the dictionary name,
                        // and each returned reference adds its Id.
                        UniqueList<ReferenceInfo> refsDB = DBConnection.LoadReferencesTo(referenceInfo, allowIndirect);
                        foreach (ReferenceInfo info in refsDB)
                        {
                            list.Add(info.Id);
                        }
                    }
            }
        }

		/// <summary>
		/// Adds the anchors of records that point at this node's record. With allowIndirect, the
		/// anchors of all their ancestors are added too. The recursion then follows references to
		/// each referrer, and because that call passes allowIndirect as true, indirect collection
		/// stays on at deeper levels.
		/// </summary>
		public void GetAnchorsReferencedToInDocument(XmlNodeCM node, UniqueList<CAnchor> list, bool allowIndirect = true)
		{
			// The visited set is fresh on each public call and holds the anchors already expanded.
			// Without it, two records that refer to each other would recurse without end.
			GetAnchorsReferencedToInDocument(node, list, allowIndirect, new HashSet<CAnchor>());
		}

		private void GetAnchorsReferencedToInDocument(XmlNodeCM node, UniqueList<CAnchor> list, bool allowIndirect, HashSet<CAnchor> visited)
		{
			if (node != null)
			{
				CAnchor anchor = GetRecordAnchor(node);
				// Nodes without a record anchor, and records already expanded, stop the walk here.
				if (!anchor.IsEmpty() && visited.Add(anchor))
				{
					HashSet<XmlNodeCM> refsToThis;
					if (refsToAnchor.TryGetValue(anchor, out refsToThis))
					{


						foreach (XmlNodeCM referringNode in refsToThis)
						{
							CAnchor refAnchor = GetRecordAnchor(referringNode);
							if (!refAnchor.IsEmpty())
							{
								// Only referrers that have their own record anchor are counted and
								// followed. Ancestors without an anchor are skipped.
								list.Add(refAnchor);
								if (allowIndirect)
								{
									for (XmlNodeCM ancestor = referringNode.ParentNode; ancestor != null; ancestor = ancestor.ParentNode)
									{
										refAnchor = GetRecordAnchor(ancestor);
										if (!refAnchor.IsEmpty())
										{
											list.Add(refAnchor);
										}
									}
								}
								GetAnchorsReferencedToInDocument(referringNode, list, true, visited);
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// This is the node-collecting twin of GetAnchorsReferencedToInDocument. It adds the
        /// referring nodes themselves, and with allowIndirect every ancestor up to the root,
        /// whether or not it has an anchor.
        /// </summary>
        public void GetAnchorsReferencedTo(XmlNodeCM node, UniqueList<XmlNodeCM> list, bool allowIndirect = true)
        {
            GetAnchorsReferencedTo(node, list, allowIndirect, new HashSet<CAnchor>());
        }

        private void GetAnchorsReferencedTo(XmlNodeCM node, UniqueList<XmlNodeCM> list, bool allowIndirect, HashSet<CAnchor> visited)
        {
            if (node != null)
            {
                CAnchor anchor = GetRecordAnchor(node);
                if (!anchor.IsEmpty() && visited.Add(anchor))
                {
                    HashSet<XmlNodeCM> refsToThis;
                    if (refsToAnchor.TryGetValue(anchor, out refsToThis))
                    {


                        foreach (XmlNodeCM referringNode in refsToThis)
                        {
                            list.Add(referringNode);
                            if (allowIndirect)
                            {
                                for (XmlNodeCM ancestor = referringNode.ParentNode; ancestor != null; ancestor = ancestor.ParentNode)
                                {
                                    list.Add(ancestor);
                                }
                            }
                            // As in the anchor version, deeper levels always run with
                            // allowIndirect true. The visited set stops cycles.
                            GetAnchorsReferencedTo(referringNode, list, true, visited);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the AnchorRef targets of every element below the node, depth first. Descent
        /// happens only when an element's first child is an element, so leaf elements holding text
        /// are read but not entered.
        /// </summary>
        private void GetAnchorsReferencedFrom(XmlNode node, UniqueList<CAnchor> list)
        {
            if (node != null)
            {
                for (XmlNode child = node.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        CAnchor refAnchor = GetRecordAnchorRef(child, true);
                        if (!refAnchor.IsEmpty())
                        {
                            list.Add(refAnchor);
                        }
                        if (child.HasChildNodes && (child.FirstChild.NodeType == XmlNodeType.Element))
                        {
                            GetAnchorsReferencedFrom(child, list);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes the walk to the node's owner document with the same list.
        /// </summary>
        private void GetAnchorsReferencedFrom(XmlNodeCM node, UniqueList<CAnchor> list)
        {
            if (node != null)
            {
                node.OwnerDocument.GetAnchorsReferencedFrom(node, list);
            }
        }

        /// <summary>
        /// Works like the list walk above but groups the targets by the schema's AnchorRef value on
        /// each referring element. References whose schema element is missing, or that have no
        /// AnchorRef attribute, are dropped.
        /// </summary>
        private void GetAnchorsReferencedFrom(XmlNodeCM node, Dictionary<string, UniqueList<CAnchor>> list)
        {
            if (node != null)
            {
                for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        CAnchor refAnchor = GetRecordAnchorRef(child, true);
                        if (!refAnchor.IsEmpty())
                        {
                            XmlSchemaElement childSchemaElem = GetSchemaElement(child);
                            if (childSchemaElem != null)
                            {
                                string refToElem = GetSchemaAttributeInternal(childSchemaElem, "Lanlara:AnchorRef", null);
                                if (!string.IsNullOrEmpty(refToElem))
                                {
                                    if (!list.ContainsKey(refToElem))
                                        list.Add(refToElem, new UniqueList<CAnchor>());
                                    list[refToElem].Add(refAnchor);
                                }
                            }
                        }
                        if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                        {
                            GetAnchorsReferencedFrom(child, list);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Получение ссылочного анкора для каждого словаря документа
        /// </summary>
        public void GetAnchorsReferencedFrom(XmlNodeCM node, Dictionary<XmlNodeCM, UniqueList<CAnchor>> listDictionaries)
        {
            // The capacity taken from anchorRefsProcessOrder is only a size hint. Keys are the
            // AnchorRef paths found under node.
            Dictionary<string, UniqueList<CAnchor>> list = new Dictionary<string, UniqueList<CAnchor>>(anchorRefsProcessOrder.Count);
            GetAnchorsReferencedFrom(node, list);

            foreach (var item in list.Keys)
            {
                // The last separator is cut to get the referenced dictionary's path. For
                // "Root/Dicts/Cities/City" this gives "Root/Dicts/Cities". A path with no
                // separator, or one starting with a separator, is used whole.
                int tempIndex = item.LastIndexOfAny(new[] { '/', '\\' });
                string currentPath = tempIndex > 0 ? item.Substring(0, tempIndex) : item;
                XmlNodeCM document = GetNode(this.document.DocumentElement, currentPath); //именный словарь
                XmlSchemaElement dictSchema = this.document.GetSchemaChildInternal(SchemaRoot, currentPath);
                // If that dictionary is not a DatabaseTable, the path is cut after its second
                // segment instead. The first separator in "Root/Dicts/Cities/City" is at 4 and the
                // next at 10, so the path becomes "Root/Dicts".
                if (dictSchema != null && !GetSchemaAttributeInternal(dictSchema, "Lanlara:DatabaseTable", false))
                {
                    int fromToken = item.IndexOfAny(new[] { '/', '\\' });
                    tempIndex = item.IndexOfAny(new[] { '/', '\\' }, fromToken + 1);
                    currentPath = tempIndex != -1 ? item.Substring(0, tempIndex) : item;
                    document = GetNode(this.document.DocumentElement, currentPath);
                }
                // Paths that resolve to no node are skipped. Anchors found under several paths
                // that lead to the same dictionary node are merged into one list.
                if (document != null)
                {
                    if (!listDictionaries.ContainsKey(document))
                        listDictionaries.Add(document, new UniqueList<CAnchor>());
                    listDictionaries[document].AddRange(list[item]);
                }
            }
        }

        /// <summary>
        /// Builds the anchors for filtering by a record. It gathers the dictionary records that
        /// refer to refNode directly or indirectly, plus refNode's own record, then adds every
        /// dictionary record those records refer to. Anchors referred to come first in the result,
        /// followed by the referring ones.
        /// </summary>
        public UniqueList<CAnchor> MakeFilteringByRefNode(XmlNodeCM refNode)
        {
            UniqueList<CAnchor> refAnchors = new UniqueList<CAnchor>();

            //сбор анкоров ПРЯМЫХ и ОПОСРЕДОВАННЫХ ссылок из 0 выбранного узла
            UniqueList<CAnchor> refsTo = new UniqueList<CAnchor>();
            // allowIndirect keeps its default of true, so ancestors of each referrer are included.
            GetAnchorsReferencedTo(refNode, refsTo);

            //добавление своего анкера
            CAnchor ownAnchor = GetRecordAnchor(refNode, true);
            if (!ownAnchor.IsEmpty())
                refsTo.Add(ownAnchor);

            // фильтрация списка анкеров, только словари
            RemoveNonDictionaryAnchors(refsTo);

            //для каждого словаря ПРЯМЫХ и ОПОСРЕДОВАННЫХ ссылок целевого узла - свои ПРЯМЫЕ ссылки
            UniqueList<CAnchor> refsFrom = new UniqueList<CAnchor>();
            foreach (CAnchor refAnchor in refsTo)
            {
                XmlNodeCM dictionary = GetDictionaryRecord(refAnchor);
                // Outgoing references are read from each dictionary record's whole subtree.
                GetAnchorsReferencedFrom(dictionary, refsFrom);
            }

            //добавление к анкерам ссылок
            RemoveNonDictionaryAnchors(refsFrom);

            refAnchors.AddRange(refsFrom);

            // добавление к анкерам ссылок из
            refAnchors.AddRange(refsTo);
            return refAnchors;
        }

        /// <summary>
        /// This is the database counterpart of MakeFilteringByRefNode. It keeps only those
        /// references to the node's record that lie in the main dictionary, and it includes the
        /// record itself when it is saved in the main dictionary. The list is sorted by the ordinal
        /// order of Id text, and it stays empty without a saving dictionary or a main dictionary.
        /// </summary>
        public UniqueList<ReferenceInfo> MakeFilteringByRefNodeDB(XmlNodeCM refNode)
        {
            UniqueList<ReferenceInfo> refAnchors = new UniqueList<ReferenceInfo>();

            //добавление своего анкера
            CAnchor ownAnchor = GetRecordAnchor(refNode, true);

            XmlSchemaElement savingSchemaElement = GetSavingDictionaryForNode(GetSchemaElement(refNode));
            if (savingSchemaElement != null)
            {
                ReferenceInfo soureRefInfo = new ReferenceInfo(ownAnchor, savingSchemaElement.Name);
                // The lookup is asked for indirect references as well.
                UniqueList<ReferenceInfo> refsTo = database.LoadReferencesTo(soureRefInfo, true);

                XmlNodeCM mainDictionary = GetMainDictionary();

                if (mainDictionary != null)
                {
                    foreach (ReferenceInfo refInfo in refsTo)
                    {
                        if (refInfo.Dictionary == mainDictionary.Name)
                        {
                            refAnchors.Add(refInfo);
                        }
                    }
                    if (savingSchemaElement.Name == mainDictionary.Name)
                    {
                        refAnchors.Add(soureRefInfo);
                    }

                    // The sort compares Ids as strings, so "10" sorts before "9".
                    refAnchors.Sort((item1, item2) => string.CompareOrdinal(item1.Id.ToString(), item2.Id.ToString()));
                }
            }
            return refAnchors;
        }
        
        /// <summary>
        /// The root element's name plus customizationFileExtension, or null when there is no
        /// schema.
        /// </summary>
        public static string GetCustomizationSchemaFileName(XmlSchema schema)
        {
            if (schema == null)
                return null;
            return ((XmlSchemaElement)schema.Items[0]).Name + customizationFileExtension;
        }

        /// <summary>
        /// Counts the children of the first dictionary that is both marked MainDictionary and has
        /// children. A main dictionary with no children is passed over, so the result can be 0 or
        /// come from a later matching node.
        /// </summary>
        public int GetNumberOfMainDictionaryElements()
        {
            int result = 0;
            if (this.Xml.HasChildNodes)
            {
                foreach (XmlNodeCM node in this.Xml.FirstChild.ChildNodes)
                {
                    if (GetSchemaAttributeInternal(GetSchemaElement(node), "Lanlara:MainDictionary", false) && node.HasChildNodes)
                    {
                        result = node.ChildNodes.Count;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first child of Xml's first child whose schema element sets MainDictionary,
        /// or null.
        /// </summary>
        public XmlNodeCM GetMainDictionary()
        {
            XmlNodeCM result = null;
            if (this.Xml.HasChildNodes)
            {
                foreach (XmlNodeCM node in this.Xml.FirstChild.ChildNodes)
                {
                    if (GetSchemaAttributeInternal(GetSchemaElement(node), "Lanlara:MainDictionary", false))
                    {
                        result = node;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Searches the schema's dictionaries in the order GetDictionaries returns them and takes
        /// the first one marked MainDictionary.
        /// </summary>
        public static XmlSchemaElement GetMainDictionarySchema(XmlSchema schema)
        {
            XmlSchemaElement selectedDictionary = null;
            UniqueList<XmlSchemaElement> dictList = GetDictionaries(schema);
            foreach (XmlSchemaElement dict in dictList)
            {
                if (GetSchemaAttribute(dict, "Lanlara:MainDictionary", false))
                {
                    selectedDictionary = dict;
                    break;
                }
            }
            return selectedDictionary;
        }

        /// <summary>
        /// Получение узла по схемному пути (без учета атрибутов, независимо от их типов)
        /// </summary>
        /// <param name="path">Путь в схеме к узлу без учета словарей</param>
        public List<XmlNodeCM> GetNodesBySchemaPath(string path)
        {
            // Every node along every branch that matches the names is followed. For example,
            // "A/B/C" returns each C under each B under each A directly below Xml, in document
            // order.
            List<XmlNodeCM> result = new List<XmlNodeCM>();

            GetNodesBySchemaPath(Xml, path.Split('/', '\\'), result);

            return result;

        }

        /// <summary>
        /// Получение узла по схемному пути (без учета атрибутов, независимо от их типов)
        /// </summary>
        private void GetNodesBySchemaPath(XmlNodeCM node, string[] pathParts, List<XmlNodeCM> result)
        {
            // Child names must equal the current part exactly. Several siblings can match, and
            // each one is followed.
            List<XmlNodeCM> nodes = new List<XmlNodeCM>();
           
            for (XmlNodeCM childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
            {
                if (childNode.Name == pathParts[0])
                {
                     nodes.Add(childNode);
                }
            }
            if (pathParts.Length == 1)
            {
                result.AddRange(nodes);
                return;
            }
            // The remaining parts are copied once per level and shared by every matching child.
            string[] newParts = new string[pathParts.Length - 1];
            Array.Copy(pathParts, 1, newParts, 0, pathParts.Length - 1);
            foreach (XmlNodeCM n in nodes)
            {
                GetNodesBySchemaPath(n, newParts, result);
            }
        }

        /// <summary>
        /// Получение узла по схемному пути (без учета атрибутов, независимо от их типов)
        /// </summary>
        /// <param name="node">Узел</param>
        /// <param name="path">Путь в схеме к искомому узлу</param>
        public static List<XmlNodeCM> GetNodesBySchemaPath(XmlNodeCM node, string path)
        {
            // The path is evaluated as XPath from node, with backslashes turned into slashes
            // first. Any result that is not backed by an XmlNodeCM is left out of the list.
            List<XmlNodeCM> result = new List<XmlNodeCM>();

            string xPath = path.Replace('\\', '/');

            XPathNavigator navigator = node.CreateNavigator();
            XPathExpression searchExpression = navigator.Compile(xPath);
           
            XPathNodeIterator iterator = (XPathNodeIterator)navigator.Evaluate(searchExpression);

            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    XmlNodeCM resultNode = (iterator.Current != null && iterator.Current.UnderlyingObject is XmlNodeCM) ? (XmlNodeCM)iterator.Current.UnderlyingObject : null;
                    if (resultNode != null)
                        result.Add(resultNode);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects, depth first, each schema element below root that has a non-empty value for the
        /// attribute. An element whose type CheckRecurseElementType reports as recursive is still
        /// checked itself, but its children are not searched.
        /// </summary>
        public static UniqueList<XmlSchemaElement> GetElementsWithAttribute(XmlSchemaElement root, string attribute)
        {
            UniqueList<XmlSchemaElement> result = new UniqueList<XmlSchemaElement>();
            ICollection childNodes = GetSchemaChildren(root);
            if (childNodes != null)
            {
                foreach (XmlSchemaElement childSchema in childNodes)
                {
                    if (!string.IsNullOrEmpty(GetSchemaAttribute(childSchema, attribute, null)))
                    {
                        result.Add(childSchema);
                    }
                    if (!CheckRecurseElementType(childSchema))
                    {
                        result.AddRange(GetElementsWithAttribute(childSchema, attribute));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a schema path into captions joined by backslashes, dropping the first skipFirst
        /// entries. For example, from schema Doc with path Doc\Items\|42\Name and skipFirst 1, the
        /// list becomes [Doc caption, 42, Name caption] and the result is "42\Name caption". The
        /// result is null when nothing is left.
        /// </summary>
        public static string ConvertPathToUINames(XmlSchemaElement startNodeSchema, string[] pathParts, int skipFirst)
        {
            StringBuilder result = new StringBuilder();
            XmlSchemaElement nodeSchema = startNodeSchema;

            

            List<string> uiNamePathList = new List<string>();
            if (pathParts != null)
            {
                ICollection children;
                foreach (string pathPart in pathParts)
                {
                    // A part equal to the current element's name, compared case-sensitively, adds
                    // its caption but does not move to a child. This lets a path start with the
                    // start element's own name.
                    if (nodeSchema.Name.Equals(pathPart))
                    {
                        uiNamePathList.Add(GetCaptionOrName(nodeSchema, false));
                    }
                    else if (pathPart == "..")
                    {
                        nodeSchema = GetSchemaParent(nodeSchema);
                        if (nodeSchema == null)
                            break;

                        uiNamePathList.Add("..");
                    }
                    else if (pathPart.StartsWith("|"))
                    {
                        if(uiNamePathList.Count > 1) uiNamePathList.RemoveAt(uiNamePathList.Count - 1);
                        uiNamePathList.Add(pathPart.Substring(1));
                    }
                    else
                    {
                        if (pathPart.Length > 0)
                        {
                            children = GetSchemaChildren(nodeSchema);
                            nodeSchema = null;
                            if (children != null)
                            {
                                foreach (XmlSchemaElement childSchema in children)
                                {

                                    // Child names are matched ignoring case. An unknown name stops
                                    // the conversion and keeps the captions gathered so far.
                                    if (string.Compare(childSchema.Name, pathPart, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        nodeSchema = childSchema;
                                        uiNamePathList.Add(GetCaptionOrName(nodeSchema, false));
                                        break;
                                    }
                                }
                            }
                            if (nodeSchema == null)
                                break;
                        }
                    }

                }
            }

            // When skipFirst is not below the entry count, nothing is appended and the method
            // returns null.
            if (skipFirst < uiNamePathList.Count)
            {
                for (int i = skipFirst; i < uiNamePathList.Count; i++)
                {
                    result.Append(uiNamePathList[i] + "\\");
                }
            }


            if (result.Length > 0)
                return result.ToString().TrimEnd('\\');

            return null;
        }

        public static string ConvertPathToUINames(XmlSchemaElement startNodeSchema, string path, int skipFirst)
        {
            string[] pathParts = path.Split('\\', '/');
            return ConvertPathToUINames(startNodeSchema, pathParts, skipFirst);
        }

        /// <summary>
        /// Uses Caption, then the Name attribute, then the element's own name, and passes the
        /// chosen text through resource replacement. With markRequired, an element whose Required
        /// attribute is true gets a "* " prefix. A null element gives an empty string.
        /// </summary>
        public static string GetCaptionOrName(XmlSchemaElement schemaElement, bool markRequired = false)
        {
            if (schemaElement == null)
                return "";
            string result = GetSchemaAttribute(schemaElement, "Lanlara:Caption", null);
            if (string.IsNullOrEmpty(result))
            {
                result = GetSchemaAttribute(schemaElement, "Lanlara:Name", schemaElement.Name);
            }
            result = GetNodeUINameWithReplacedResource(result);
            if (markRequired)
            {
                //mandatory check
                bool required = GetSchemaAttribute(schemaElement, "Lanlara:Required", false);
                if (required)
                    return "* " + result;
            }
            return result;
        }

        /// <summary>
        /// Returns the value of the first unhandled schema attribute whose qualified name equals
        /// attrName, or null when there is none.
        /// </summary>
        public static string GetSchemaAttribute(XmlSchema schema, string attrName)
        {
            if (schema.UnhandledAttributes != null)
            {
                int attrKey = attrName.GetHashCode();
                foreach (XmlAttribute attr in schema.UnhandledAttributes)
                {
                    if (attrName.GetHashCode() == attrKey && attr.Name == attrName)
                    {
                        return attr.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Flags is a "|"-separated list. The result is true only when one item equals flagName in
        /// full, so "A|B" matches "B" but not "A|B". A null schema or a missing attribute gives
        /// false.
        /// </summary>
        public static bool CheckSchemaFlagsAttribute(XmlSchema schema, string flagName)
        {
            bool result = false;
            if (schema != null)
            {
                string flags = GetSchemaAttribute(schema, "Lanlara:Flags");
                if (!string.IsNullOrEmpty(flags))
                {
                    UniqueList<string> flagsParsed = new UniqueList<string>(flags.Split('|'));
                    result = flagsParsed.Contains(flagName);
                }
            }
            return result;
        }
    }
}
