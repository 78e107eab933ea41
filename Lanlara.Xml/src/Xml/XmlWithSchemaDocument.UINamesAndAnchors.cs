/*
 * Builds display names for XML nodes from schema name templates, and keeps the document's anchor
 * map and anchor references consistent during load. A name template from the schema first passes
 * through GetNodeUINameWithReplacedResource. Its {child} and [attribute] placeholders are then
 * filled with node values and formatted. ProcessAnchors fills document.anchorsToNodes, which
 * FillRefsToAnchorAndRemoveNonExistRefs and ProcessAnchorReferencesInXmlImpl2 read to find each
 * referenced record, so it has to run before reference expansion. ProcessAnchorReferencesInXml
 * visits top-level elements in the order built by CreatePrepareToSaveOrder, copies referenced
 * records into the nodes that refer to them, and merges stored local edits through MergeAfterLoad.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;
using System.ComponentModel;

using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml.UI;
namespace Lanlara.Xml
{
	public partial class XmlWithSchemaDocument
	{
        #region Names Helpers

        /// <summary>
        /// Expands a name template into display text for element. A brace placeholder names a
        /// child, or a schema path when allowMultipleReplaceValues is set, and a bracket
        /// placeholder names an attribute of element. Literal text is kept, and the filled values
        /// are joined with string.Format. Example: "{Code} - [id]" with child Code text " 42 " and
        /// attribute id "7" becomes format "{0} - {1}" and result "42 - 7". When a value is missing
        /// and useCaption is set, the schema caption stands in for it.
        /// </summary>
        private static string GetNodeUINameByAttributeNameInternal(XmlNodeCM element, XmlSchemaElement schemaElement, bool markRequired, string name, bool useCaption,
		                 bool useGetNode, bool useViewConverter, bool allowMultipleReplaceValues, string parentEntryDelimiter)
		{
			// A null template means the schema gives no name, so the caption is returned instead.
			if(name != null)
			{
				// Resource keys between percent signs are swapped for message text before
				// placeholders are scanned, so a resource string may itself contain placeholders.
				name = GetNodeUINameWithReplacedResource(name);
				List<object> replaces = new List<object>();
				StringBuilder format = new StringBuilder(100);
				// i0 marks the start of literal text not yet copied into format.
				int i0 = 0;
				for(int i = 0; i < name.Length; i++)
				{
					if(name[i] == '{' || name[i] == '[')
					{
						bool isAttribute = name[i] == '[';
						if(i0 < i)
						{
							format.Append(name.Substring(i0, i - i0));
						}

						// Each placeholder becomes a numbered format item whose number is the
						// index its value will get in replaces.
						format.Append('{');
						format.Append(replaces.Count);
						format.Append('}');

						// j scans forward to the matching closer, ']' for attributes and '}' for
						// children; placeholders cannot nest.
						int j = i + 1;
						while(j < name.Length && (isAttribute ? name[j] != ']' : name[j] != '}'))
							j++;

						// An unclosed placeholder runs to the end of the string and is reported as
						// a schema error.
						if(j == name.Length)
						{
							ErrorInSchema(schemaElement, Messages.Get("InvalidFormatOfName"));
						}

						string replace;
						if(isAttribute)
						{
                            // The attribute is looked up on element itself, not on a child.
                            XmlAttributeCM attribute = element.GetAttributeNode(name.Substring(i + 1, j - i - 1));
							if(attribute != null)
							{
								replace = attribute.Value;
							}
							else
							{
								replace = useCaption ? GetCaption(schemaElement, markRequired) : "";
							}

                        }
						else
						{
							string attrName = name.Substring(i + 1, j - i - 1);

							List<XmlNodeCM> nodes = new List<XmlNodeCM>();
							// Single mode resolves one node by name, through GetNode or a
							// direct-child lookup depending on useGetNode, and that node may be
							// null.
							if(!allowMultipleReplaceValues)
							{
                                XmlNodeCM node = useGetNode ? GetNode(element, attrName) : GetChildByName(element, attrName);
								nodes.Add(node);
							}
							else
							{
								// Multiple mode takes every node matching the schema path, so one
								// placeholder may yield several values.
								nodes.AddRange(GetNodesBySchemaPath(element, attrName));
							}

							// In single mode the list always has one entry, possibly null. A null
							// entry adds neither text nor delimiter, so replace stays empty.
							if(nodes.Count > 0)
							{
								replace = "";
								for(int N = 0; N < nodes.Count; N++)
								{
									XmlNodeCM childNode = nodes[N];
									if(childNode != null)
									{
										if(childNode.InnerText.Length == 0)
										{
											// An empty child contributes the caption, or nothing
											// when useCaption is off.
											replace += useCaption ? GetCaption(schemaElement, markRequired) : "";
										}
										else
										{
											// Trimmed text is the default; a converter result,
											// when one is produced, replaces it without trimming.
											string shown = childNode.InnerText.Trim();

											if(useViewConverter)
											{
                                                // The converter is configured on the schema child of
                                                // the same name, through its
                                                // Lanlara:ValueViewConverter and
                                                // Lanlara:ValueViewConverterParams attributes.
                                                XmlSchemaElement schemaChild = GetSchemaChildByName(schemaElement, attrName);
												string converterTypeName = GetSchemaAttribute(schemaChild, "Lanlara:ValueViewConverter", null);
												if(converterTypeName != null)
												{
													string converterTypeNameParams = GetSchemaAttribute(schemaChild, "Lanlara:ValueViewConverterParams", null);
                                                    ValueViewConverterFactory converterFactory = new ValueViewConverterFactory(converterTypeName, converterTypeNameParams, null);
													TypeConverter typeConverter = converterFactory.CreateConverter(childNode, childNode.InnerText);
													if(typeConverter != null)
													{
														// The raw, untrimmed inner text goes to the
														// converter; a null or non-string result keeps the
														// trimmed text.
														string converted = typeConverter.ConvertTo(null, null, childNode.InnerText, typeof(String)) as string;
														if(converted != null)
														{
															shown = converted;
														}
													}
												}
                                            }
											replace += shown;

                                        }
                                        // Values are separated by the delimiter padded with
                                        // spaces, or by " ; " when none is given. Example: three
                                        // nodes A, B, C with delimiter "/" give "A / B / C".
                                        if(N != nodes.Count - 1)
                                        {
                                            replace += parentEntryDelimiter != null ? string.Format(" {0} ", parentEntryDelimiter) : " ; ";
                                        }
                                    }
								}
							}
							else
							{
								// An empty node list, which only multiple mode with no match can
								// produce, is treated like a missing value.
								replace = useCaption ? GetCaption(schemaElement, markRequired) : "";
							}
                        }

						replaces.Add(replace);

						// Scanning resumes after the closer, and the next literal text starts
						// right after it.
						i = j;
						i0 = j + 1;
                    }
				}
				// Literal text after the last placeholder is appended here.
				if(i0 < name.Length)
				{
					format.Append(name.Substring(i0));
				}

				string result = string.Format(format.ToString(), replaces.ToArray());
				// A required element gets a leading asterisk unless the text is empty or already
				// starts with one, so marking does not stack.
				if(markRequired && result.Length > 0 && result[0] != '*' && GetSchemaAttribute(schemaElement, "Lanlara:Required", false))
				{
					result = "*" + result;
				}
				return result;
			}
			else
			{
				return GetCaption(schemaElement, markRequired);
			}
        }

        //
        // INTERNAL
        //
        private string GetNodeUINameByAttributeNameInternalInternal(XmlNodeCM element, XmlSchemaElement schemaElement, bool markRequired, string name, bool useCaption,
                 bool useGetNode, bool useViewConverter, bool allowMultipleReplaceValues, string parentEntryDelimiter)
        {
            // Expands templates the same way as the static GetNodeUINameByAttributeNameInternal,
            // but reads captions and schema attributes through the instance Internal lookups. It
            // also adds converted values differently: converter output is appended as is, and the
            // trimmed inner text is used only when no converter output was produced.
            if (name != null)
            {
                name = GetNodeUINameWithReplacedResource(name);
                List<object> replaces = new List<object>();
                StringBuilder format = new StringBuilder(100);
                int i0 = 0;
                for (int i = 0; i < name.Length; i++)
                {
                    if (name[i] == '{' || name[i] == '[')
                    {
                        bool isAttribute = name[i] == '[';
                        if (i0 < i)
                        {
                            format.Append(name.Substring(i0, i - i0));
                        }

                        format.Append('{');
                        format.Append(replaces.Count);
                        format.Append('}');

                        int j = i + 1;
                        while (j < name.Length && (isAttribute ? name[j] != ']' : name[j] != '}'))
                            j++;

                        if (j == name.Length)
                        {
                            ErrorInSchema(schemaElement, Messages.Get("InvalidFormatOfName"));
                        }

                        string replace;
                        if (isAttribute)
                        {
                            XmlAttributeCM attribute = element.GetAttributeNode(name.Substring(i + 1, j - i - 1));
                            if (attribute != null)
                            {
                                replace = attribute.Value;
                            }
                            else
                            {
                                replace = useCaption ? GetCaptionInternal(schemaElement, markRequired) : "";
                            }

                        }
                        else
                        {
                            string attrName = name.Substring(i + 1, j - i - 1);

                            List<XmlNodeCM> nodes = new List<XmlNodeCM>();
                            if (!allowMultipleReplaceValues)
                            {
                                XmlNodeCM node = useGetNode ? GetNode(element, attrName) : GetChildByName(element, attrName);
                                nodes.Add(node);
                            }
                            else
                            {
                                nodes.AddRange(GetNodesBySchemaPath(element, attrName));
                            }

                            if (nodes.Count > 0)
                            {
                                replace = "";
                                for (int N = 0; N < nodes.Count; N++)
                                {
                                    XmlNodeCM childNode = nodes[N];
                                    if (childNode != null)
                                    {
                                        if (childNode.InnerText.Length == 0)
                                        {
                                            replace += useCaption ? GetCaptionInternal(schemaElement, markRequired) : "";
                                        }
                                        else
                                        {
                                            // needAdd stays true unless a converter produced a
                                            // string, so each non-empty node contributes exactly
                                            // one value.
                                            bool needAdd = true;

                                            if (useViewConverter)
                                            {
                                                XmlSchemaElement schemaChild = GetSchemaChildByNameInternal(schemaElement, attrName);
                                                string converterTypeName = GetSchemaAttributeInternal(schemaChild, "Lanlara:ValueViewConverter", null);
                                                if (converterTypeName != null)
                                                {
                                                    string converterTypeNameParams = GetSchemaAttributeInternal(schemaChild, "Lanlara:ValueViewConverterParams", null);
                                                    ValueViewConverterFactory converterFactory = new ValueViewConverterFactory(converterTypeName, converterTypeNameParams, null);
                                                    TypeConverter typeConverter = converterFactory.CreateConverter(childNode, childNode.InnerText);
                                                    if (typeConverter != null)
                                                    {
                                                        string converted = typeConverter.ConvertTo(null, null, childNode.InnerText, typeof(String)) as string;
                                                        if (converted != null)
                                                        {
                                                            replace += converted;
                                                            needAdd = false;
                                                        }
                                                    }
                                                }
                                            }

                                            if(needAdd)
                                                replace += childNode.InnerText.Trim();
                                        }
                                        if (N != nodes.Count - 1)
                                        {
                                            replace += parentEntryDelimiter != null ? string.Format(" {0} ", parentEntryDelimiter) : " ; ";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                replace = useCaption ? GetCaptionInternal(schemaElement, markRequired) : "";
                            }
                        }

                        replaces.Add(replace);

                        i = j;
                        i0 = j + 1;
                    }
                }
                if (i0 < name.Length)
                {
                    format.Append(name.Substring(i0));
                }

                string result = string.Format(format.ToString(), replaces.ToArray());
                if (markRequired && result.Length > 0 && result[0] != '*' && GetSchemaAttributeInternal(schemaElement, "Lanlara:Required", false))
                {
                    result = "*" + result;
                }
                return result;
            }
            else
            {
                return GetCaptionInternal(schemaElement, markRequired);
            }
        }


        /// <summary>
        /// Returns the child nodes whose values feed the brace placeholders of the schema's
        /// Lanlara:Name template. It returns null when the template is absent, has no brace
        /// placeholder, or names no existing child. Bracketed attribute placeholders are not
        /// scanned, and resource replacement is not applied to the template here.
        /// </summary>
        public static UniqueList<XmlNodeCM> GetNodeUINameNodes(XmlNodeCM element, XmlSchemaElement schemaElement)
        {
            string name = GetUserAttribute(schemaElement, "Lanlara:Name");
            if (name != null)
            {
                // Scanning starts at the first brace, since text before it cannot hold a child
                // placeholder.
                int i0 = name.IndexOf('{');
                if (i0 >= 0)
                {
                    UniqueList<XmlNodeCM> vs = null;
                    for (int i = i0; i < name.Length; i++)
                    {
                        if (name[i] == '{')
                        {
                            int j = i + 1;
                            while (j < name.Length && name[j] != '}')
                                j++;

                            if (j == name.Length)
                            {
                                ErrorInSchema(schemaElement, Messages.Get("InvalidFormatOfName"));
                            }

                            XmlNodeCM child = GetChildByName(element, name.Substring(i + 1, j - i - 1));
                            if (child != null)
                            {
                                // The list is created lazily, so a template whose children are all
                                // missing yields null rather than an empty list.
                                if (vs == null)
                                {
                                    vs = new UniqueList<XmlNodeCM>();
                                }
                                vs.Add(child);
                            }

                            // Jumping to the closer skips the child name, and the loop's increment
                            // then moves past '}'.
                            i = j;
                        }
                    }
                    return vs;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces each %key% pair with Messages.Get(key) and turns \% into a literal %. Example:
        /// in "Sum %Total% \%" the backslash is removed and the escaped sign is not recorded. The
        /// pair around Total yields key "Total", giving "Sum " + Messages.Get("Total") + " %". A
        /// null input is returned as null.
        /// </summary>
        public static string GetNodeUINameWithReplacedResource(string uiName)
		{
			if(uiName != null)
			{
				// Holds the positions of unescaped percent signs. A backslash removal only happens
				// after the earlier positions were recorded, so those positions stay valid.
				List<int> percentSigns = new List<int>();
				for(int i = 0; i < uiName.Length; i++)
				{
					if(uiName[i] == '%')
					{
						if(i > 0 && uiName[i - 1] == '\\')
						{
							// Removing the backslash shifts the percent sign left to index i - 1, so
							// i moves back with it and the next character is not skipped.
							uiName = uiName.Remove(i - 1, 1); i--;
						}
						else
						{
							percentSigns.Add(i);
						}
					}
				}
				List<string> uinResources = new List<string>();
				// Signs are paired in order, first with second and third with fourth. A last
				// unpaired sign is ignored because the loop stops before it.
				for(int i = 0; i < percentSigns.Count - 1; i += 2)
				{
					uinResources.Add(uiName.Substring(percentSigns[i] + 1, percentSigns[i + 1] - percentSigns[i] - 1));
				}
				
				for(int i = 0; i < uinResources.Count; i++)
				{
					// Replace changes every occurrence, so a key used twice is resolved on its
					// first pass and the later pass for it finds nothing.
					uiName = uiName.Replace("%" + uinResources[i] + "%", Messages.Get(uinResources[i]));
				}
			}
			return uiName;
		}
		/// <summary>
		/// Builds a name path for node by prefixing the names of every ancestor whose schema is
		/// Creatable and allows more than one occurrence, outermost first. Example with delimiter
		/// "/": Item under Order (creatable, MaxOccurs 10) under Root (not creatable) gives
		/// "Order/Item". Each ancestor's schema is looked up from that ancestor node.
		/// </summary>
		public string GetNodeUINameWithParents(XmlNodeCM node, string delimiter)
		{
			string name = GetNodeUINameInternal(node, GetSchemaElement(node), false, null);
			node = node.ParentNode;
			for (; node != null; node = node.ParentNode) {
				XmlSchemaElement parentNodeSchema = GetSchemaElement(node);
				if (GetSchemaAttributeInternal(parentNodeSchema, "Lanlara:Creatable", false) && parentNodeSchema.MaxOccurs > 1) {
					name = GetNodeUINameInternal(node, parentNodeSchema, false, null) + delimiter + name;
				}
			}
			return name;
		}

        /// <summary>
        /// Walks the schema tree in step with the node tree through GetSchemaParent instead of
        /// looking up a schema per node. It stops at the first qualifying ancestor, so at most one
        /// parent name is prefixed. Example: Item under Order (creatable, multiple) gives "Order" +
        /// delimiter + "Item" even when higher ancestors also qualify.
        /// </summary>
        public static string GetNodeUINameWithParent(XmlNodeCM node, XmlSchemaElement nodeSchema, string delimiter)
        {
            string name = GetNodeUIName(node, nodeSchema, false, null);
            node = node.ParentNode;
            for (; node != null; node = node.ParentNode)
            {
                nodeSchema = GetSchemaParent(nodeSchema);
                if (GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", false) && nodeSchema.MaxOccurs > 1)
                {
                    name = GetNodeUIName(node, nodeSchema, false, null) + delimiter + name;
                    break;
                }
            }
            return name;
        }

        #endregion


        #region AchorReferences 
        /// <summary>
        /// Orders reference lists by descending length, so elements that pull in the most
        /// references come first. Equal lengths compare as 0, and List.Sort does not keep their
        /// original order.
        /// </summary>
        private static int ReferencesSortComparer(List<string> a, List<string> b)
        {
            int c = a.Count;
            int d = b.Count;
            if (c > d) return -1;
            if (c < d) return 1;
            return 0;
        }

        /// <summary>
        /// Computes anchorRefsProcessOrder, the order in which top-level elements get their anchor
        /// references expanded. Each top-level schema element starts a list with its own name,
        /// CreateReferencesListInternal adds entries from linksToNode, and the lists are sorted by
        /// length. Only the first entry of each list, the element name, is kept.
        /// </summary>
        private void CreatePrepareToSaveOrder()
        {
            var listofListsOfRefs = new List<List<string>>();
            var items = GetSchemaChildren(documentSchemaRoot);
            if (items != null)
            {
                foreach (XmlSchemaObject i in items)
                {
                    // Each top-level schema child is cast to XmlSchemaElement, so the root's
                    // children must be element declarations.
                    var el = (XmlSchemaElement)i;
                    var refs = new List<string>(20) { el.Name };
                    CreateReferencesListInternal(el,refs,linksToNode);
                    listofListsOfRefs.Add(refs);
                }
            }

            listofListsOfRefs.Sort(ReferencesSortComparer);
            // The order is rebuilt from scratch on each call.
            anchorRefsProcessOrder.Clear();
            foreach (var list in listofListsOfRefs)
            {
                anchorRefsProcessOrder.Add(list[0]);
            }

            Log.Write(GetType().Name, "CreatePrepareToSaveOrder() End", Log.LogLevel.Info);
        }

        /// <summary>
        /// Rebuilds document.anchorsToNodes from the whole document, then gives a fresh anchor to
        /// each AutoAnchor record found without one. The new anchors are created only after the
        /// full walk, so every existing anchor is registered first.
        /// </summary>
        public void ProcessAnchors()
        {
            document.anchorsToNodes.Clear();
            
            List<XmlNodeCM> recordsWithoutAnchors = new List<XmlNodeCM>();
            ProcessAnchors(document.DocumentElement, recordsWithoutAnchors);
            
            foreach(XmlNodeCM node in recordsWithoutAnchors)
            {
                CAnchor anchor = CAnchor.CreateNew();
                document.anchorsToNodes[anchor] = node;
                SetRecordAnchor(node, anchor);

                // The warning is logged only for records that carry an anchor reference while
                // lacking their own anchor.
                if (!GetRecordAnchorRef(node, true).IsEmpty())
                {
                    Log.Write(string.Format("WARNING: node {0}({1}) has no Anchor",GetFullNodePath(node)
                        ,GetNodeUINameInternal(node,GetSchemaElement(node),false,null)),Log.LogLevel.Warn);
                }
            }
        }

        /// <summary>
        /// Ищет среди органов и органов-свойств анкоры, и запоминает
        /// их в словарь anchorsToNodes. если встречается повторяющийся
        /// анкор, пробует его пересоздать, для проверки на который нужно
        /// посмотреть есть ли у объекта рефанкора, если его нет то можно
        /// пересоздавать анкор.
        /// </summary>
        private void ProcessAnchors(XmlNodeCM node, List<XmlNodeCM> recordsWithoutAnchors, bool replaceAnchorsToNodes = true)
        {
            // Registers node's anchor, resolves duplicate anchors between AutoAnchor records, and
            // collects AutoAnchor records without anchors. It also enforces the node limit on main
            // dictionaries and recurses into structured children.
            CAnchor anchor = GetRecordAnchor(node, true);
            XmlSchemaElement nodeSchema = GetSchemaElement(node);

            if (!anchor.IsEmpty())
            {
                // Anchors are kept only on AutoAnchor elements; an anchor found on any other
                // element is cleared.
                if (GetSchemaAttributeInternal(nodeSchema, "Lanlara:AutoAnchor",false))
                {
                    XmlNodeCM nodeFromAnchor;
                    //Если анкор уже был в словаре, то это значит что он уже повторялся 
                    // и нам нужно его пересоздать.
                    if ((document.anchorsToNodes.TryGetValue(anchor, out nodeFromAnchor) )&& (!ReferenceEquals(nodeFromAnchor,node)))
					{
						if(replaceAnchorsToNodes)
						{
							// A duplicate is resolved only when node itself has no anchor
							// reference. Otherwise the existing mapping is left untouched.
							CAnchor refAnchor = GetRecordAnchorRef(node, false);
							if(refAnchor.IsEmpty())
							{
                                XmlNodeCM nodeFromAnchor1 = nodeFromAnchor;
                                XmlSchemaElement schemaFromAnchor = GetSchemaElement(nodeFromAnchor1);
								// When both records have the same inner text, only the mapping
								// moves to node. When the texts differ, the earlier holder gets a
								// new anchor, so both records stay reachable.
								if(nodeFromAnchor1 != null && schemaFromAnchor != null && nodeFromAnchor1.InnerText != node.InnerText)
								{
                                    Log.Write(String.Format("WARNING: node {0}:{1}({2}) already in anchor's list" +
										                        " - previous value {3}({4})",
										                                GetFullNodePath(node),anchor,
										                                GetNodeUINameInternal(node,GetSchemaElement(node),false,null),
										                                GetFullNodePath(nodeFromAnchor1),
										                                GetNodeUINameInternal(nodeFromAnchor1,schemaFromAnchor,false,null)),Log.LogLevel.Warn);
									
									CAnchor newAnchor = CAnchor.CreateNew();
									SetRecordAnchor(nodeFromAnchor1,newAnchor);
									document.anchorsToNodes[newAnchor] = nodeFromAnchor1;
									
									Log.Write(String.Format("WARNING: replace node's {0} anchor from {1} to {2}",
										                        GetFullNodePath(node), anchor, newAnchor),Log.LogLevel.Warn);
									
									// fixChangedAnchors collects the new anchor plus the anchors
									// of node and each of its ancestors, because the walk starts
									// at node itself.
									fixChangedAnchors.Add(newAnchor);
									for(XmlNodeCM parent = node; parent != null; parent = parent.ParentNode)
									{
										CAnchor parentAnchor = GetRecordAnchor(parent);
										if(!parentAnchor.IsEmpty())
											fixChangedAnchors.Add(parentAnchor);
									}
								}
							
								// node takes over the original anchor in both cases.
								document.anchorsToNodes[anchor] = node;
							}
						}
					}
					else
					{
						document.anchorsToNodes[anchor] = node;
					}
                }
                else
                {
                    node.Anchor = CAnchor.Empty();
                }
            }
            else if (recordsWithoutAnchors != null && 
                GetSchemaAttributeInternal(nodeSchema, "Lanlara:AutoAnchor", false)
                && !IsNoItemNode(node)) 
            {
                // A record is collected only when the caller passes a list, and a no-item
                // placeholder is never collected.
                recordsWithoutAnchors.Add(node);
            }

			// For a MainDictionary node, the record count is checked against License.MaxNodes. The
			// database count is used when paging is on and the database is open, and the in-memory
			// child count when paging is off. With paging on and the database closed, no check
			// happens. Going over the limit switches to demo mode with a limit of 5.
			if(GetSchemaAttributeInternal(nodeSchema, "Lanlara:MainDictionary", false) && node.HasChildNodes)
			{
				int numberOfChildren = node.ChildNodes.Count;
                // With paging off or the database closed this count is 0, and that 0 is what gets
                // logged.
                long numberOfRecords = IsPagingEnabled && database.IsOpened ? database.GetNumberOfRecords(node.Name) : 0;
				Log.Write(GetType().Name, string.Format(Messages.Get("NumberOfElements"), numberOfRecords), Log.LogLevel.Warn);
				if(IsPagingEnabled && database.IsOpened && numberOfRecords > License.MaxNodes ||
				   !IsPagingEnabled && numberOfChildren > License.MaxNodes)
				{
					License.IsDemoMode = true;
					License.MaxNodes = 5;
					Log.Write(Messages.Get("MaxElementsExceededInDBAllowedByLicense"));
					Log.Write("%Demo%");
				}
				
				if(License.IsDemoMode || !License.IsEditable)
				{
					// In demo or non-editable licensing, every child after the first five is
					// removed. Example: 8 children lose those at positions 5, 6 and 7. Positions
					// count every child node, not only elements.
					if(numberOfChildren > 5)
					{
						XmlNodeCM child = node.ChildNodes[5];
						while(child != null)
						{
							// next is read before RemoveChild, so the walk does not depend on the
							// removed node's links.
							XmlNodeCM next = child.NextSibling;
							node.RemoveChild(child);
							child = next;
						}
					}
				}
			}
			
			// Recursion enters only element children that are empty or hold elements, so
			// text-valued leaves are skipped. Children with an anchor reference are skipped
			// because they point at a record rather than being one. Reserved tags are also skipped
			// when local reference changes are on.
			for(XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
			{
				if(child.NodeType == XmlNodeType.Element)
				{
					if(!child.HasChildNodes  || child.FirstChild.NodeType == XmlNodeType.Element)
					{
						if(GetRecordAnchorRef(child, true).IsEmpty())
						{
							if(!CanUseLocalReferenceChanges || !IsReservedTagName(child.Name))
							{
								ProcessAnchors(child, recordsWithoutAnchors, replaceAnchorsToNodes);
							}
						}
                    }
                }
            }
        }

        /// <summary>
        /// Gives each element in node's subtree a temporary anchor. One batch of anchors is created
        /// per level, sized by the full child count. Because i advances for every child node,
        /// elements take distinct slots even when other node types sit between them. Recursion
        /// enters only children whose first child is an element.
        /// </summary>
        private void AssignTempAnchors(XmlNodeCM node)
        {
            if (node.HasChildNodes)
            {
                XmlNodeCM child = node.FirstChild;
                CAnchor[] anchors = CAnchor.CreateNew(node.ChildNodes.Count);
                {
                    int i = 0;
                    while (child != null)
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            SetRecordTempAnchor(child, anchors[i]);
                            if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                            {
                                AssignTempAnchors(child);
                            }
                        }
                        child = child.NextSibling;
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Expands anchor references for the whole document. Top-level elements are visited in
        /// reverse anchorRefsProcessOrder, so those with the fewest collected references come
        /// first. Example: order [A(5), B(2), C(1)] is processed C, B, A. Events are off during the
        /// run and restored to their prior state afterwards.
        /// </summary>
        public void ProcessAnchorReferencesInXml(bool indicateProgress)
        {
            bool oldStateEventsEnabled = enableEvents;
            enableEvents = false;

            XmlNodeCM root = document.DocumentElement;
            // Maps top-level child names to nodes. Dictionary.Add throws on a repeated name, so
            // the root's children must have distinct names.
            Dictionary<string, XmlNodeCM> elements = new Dictionary<string, XmlNodeCM>();

            XmlNodeCM child = root?.FirstChild;
            while (child != null)
            {
                elements.Add(child.Name, child);
                child = child.NextSibling;
            }

            // Проходимся по элементам в обратном порядке их убывания по кол-ву зависимостей
            for (int i = anchorRefsProcessOrder.Count-1; i >= 0; i--)
            {
                string childName = anchorRefsProcessOrder[i];
                // A name in the order with no matching element in the data is skipped.
                if(elements.TryGetValue(childName, out child))
                {
					string nodeName = string.Format(Messages.Get("ProcessingNode"), GetNodeUINameInternal(child, GetSchemaElement(child), false,null));
					if(indicateProgress)
					{
						Progress.Progress_Step(nodeName, 0);
					}

                    // References are registered, and those to missing anchors removed, before
                    // expansion reads them.
                    FillRefsToAnchorAndRemoveNonExistRefs(child, true);

                    // не будем проходить в цикле, так как его выполнение и так займет продолжительное время
                    if (CheckForSubdictionaries(GetSchemaElement(child)))
                    {
                        // Here the whole element goes through ProcessAnchorReferencesInXmlImpl2 as
                        // one node, with no per-batch progress.
                        ProcessAnchorReferencesInXmlImpl2(child);
                    }
                    else 
                    {
                        // Children are expanded in batches of 300 so that progress can be
                        // reported. Example: 650 children give steps 300/650, 600/650 and 650/650,
                        // the last one from the leftover batch after the loop.
                        List<XmlNodeCM> nodeSet = new List<XmlNodeCM>(300);
                        XmlNodeCM node = child.FirstChild;
                        int counter = 0;
                        // childCount counts every child node, the same nodes the batches walk.
                        int childCount = child.HasChildNodes ? child.ChildNodes.Count : 0;
                        int shownCount = 0;
                        while (node != null)
                        {
                            nodeSet.Add(node);
                            node = node.NextSibling;
                            counter++;

                            if (counter == 300)
                            {
                                // The batch runs on the calling thread while the rest of the sibling
                                // chain is still unread. The next batch is gathered only after ForEach
                                // returns, because NextSibling is read here on the calling thread.
                                nodeSet.ForEach(ProcessAnchorReferencesInXmlImpl2);
                                if (indicateProgress)
                                {
                                    shownCount += nodeSet.Count;
                                    Progress.Progress_Step(
										$"{nodeName} ({shownCount}/{childCount})", 0);
                                }
                                nodeSet = new List<XmlNodeCM>(300);
                                counter = 0;
                            }
                        }
                    
                        if (nodeSet.Count > 0)
                        {
                            {
                                nodeSet.ForEach(ProcessAnchorReferencesInXmlImpl2);
                                if (indicateProgress)
                                {
                                    shownCount += nodeSet.Count;
                                    Progress.Progress_Step(
										$"{nodeName} ({shownCount}/{childCount})", 0);
                                }
                            }
                        }
                        if (indicateProgress)
                        {
                            // One plain step closes the element's progress after its batches.
                            Progress.Progress_Step();
                        }
                    }                   
                }
           
            }

            enableEvents = oldStateEventsEnabled;
        }

        /// <summary>
        /// Registers references under node and, when asked, removes those whose anchor does not
        /// exist. It then expands node unless StopProcessAnchorReferences marks it as already
        /// expanded.
        /// </summary>
        private void ProcessAnchorReferencesInXmlImpl(XmlNodeCM node, bool removeWrongRefs = false)
        {
            FillRefsToAnchorAndRemoveNonExistRefs(node, removeWrongRefs);

            if (node.NodeType == XmlNodeType.Element && node.StopProcessAnchorReferences == false)
            {
                ProcessAnchorReferencesInXmlImpl2(node);
            }
        }

        /// <summary>
        /// Expands one node: if it carries an anchor reference found in document.anchorsToNodes,
        /// its content is replaced by a copy of the referenced record. Nothing happens unless
        /// ExpandAnchorRefs is on, and in partial mode only nodes for which IsPartialNode returns
        /// false are expanded.
        /// </summary>
        private void ProcessAnchorReferencesInXmlImpl2(XmlNodeCM node)
        {
            if (ExpandAnchorRefs)
            {
                if (!IsPartialMode || IsPartialNode(node) == false)
                {
                    CAnchor anchor = GetRecordAnchorRef(node, true);
                    if (!anchor.IsEmpty())
                    {
                        XmlNodeCM nodeRef;
                        if (document.anchorsToNodes.TryGetValue( anchor, out nodeRef))
                        {
                            XmlSchemaElement schemaRef = GetSchemaElement(node);
                            XmlNodeCM nodeCopy = CloneNodeWithTempAttributes(nodeRef);
                            // Local edits stored in node's children are applied to the copy before
                            // those children are removed, unless the schema marks the reference
                            // read-only or as a combo-box selection.
                            if (node.HasChildNodes)
                            {
                                if (CanUseLocalReferenceChanges &&
                                    !GetSchemaAttributeInternal(schemaRef, "Lanlara:ReadOnly", false) &&
                                    !HasSchemaAttributeInternal(schemaRef, "Lanlara:ComboBoxSelection")
                                    )
                                {
                                    MergeAfterLoad(nodeCopy, node);
                                }
                                RemoveAllChildrenRecursively(node);
                            }

                            // The loop ends only because AppendChild takes each child out of
                            // nodeCopy, so FirstChild is read again each time.
                            XmlNodeCM child = nodeCopy.FirstChild;
                            while(child != null)
                            {
                                node.AppendChild(child);
                                child = nodeCopy.FirstChild;
                            }

                            // The mark keeps the helper and later passes from expanding this node
                            // again.
                            node.StopProcessAnchorReferences = true;

                            if (GetSchemaAttributeInternal(schemaRef, "Lanlara:ReadOnly", false))
                            {
                                SetNodeChildrenReadOnly(node, true, false);
                            }

                            // Children of the copied content may hold references of their own, so
                            // they are expanded next.
                            ProcessAnchorReferencesInXmlImplHelper(node);
                        }
                    }
                    else
					{
						// An empty node with no reference gets a placeholder item when its schema
						// sequence has exactly one child declared with Lanlara:AnchorRef. The
						// particle is cast to XmlSchemaSequence, so the type's particle must be a
						// sequence.
						if(!node.HasChildNodes)
						{
							XmlSchemaElement schemaFromOrg = GetSchemaElement(node);
                            XmlSchemaComplexType SchemaComplexType = CheckSchemaComplexType(schemaFromOrg);
                            if(SchemaComplexType != null && SchemaComplexType.Particle != null) {
								XmlSchemaObjectCollection items = ((XmlSchemaSequence)SchemaComplexType.Particle).Items;
								if(items.Count == 1 ) {
									XmlSchemaElement element = (XmlSchemaElement)items[0];
									if(HasSchemaAttributeInternal(element, "Lanlara:AnchorRef")) 
									{
										node.AppendChild(this.CreateFakeRefCollectionItem(element));
									} 
								}
							}
						}
						else if(node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
						{
							ProcessAnchorReferencesInXmlImplHelper(node);
						}
					}
				}
            }
        }


        /// <summary>
        /// Walks node's element children and expands each one not yet expanded that is either a
        /// leaf with an anchor reference or a container of elements. With local reference changes
        /// on, each element child also gets a Number attribute holding its position among element
        /// siblings, counting from 0.
        /// </summary>
        private void ProcessAnchorReferencesInXmlImplHelper(XmlNodeCM node)
        {
            int childPositionNumberInList = 0;
            for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    if (CanUseLocalReferenceChanges)
                    {
                        AddXmlAttribute(child, "Number", childPositionNumberInList++.ToString());
                    }
                
                    CAnchor anchor = GetRecordAnchorRef(child, true);
                    bool alreadyProcessed = child.StopProcessAnchorReferences;
                    bool isRecAnchor = child.HasChildNodes;
                    // Если есть анкорРеф, то необходимо пройти в ProcessAnchorReferencesInXmlImpl2
                    // Если анкора нет, то мы все равно можем пройти в ProcessAnchorReferencesInXmlImpl2
                    // только если у нас есть дочерние элементы.
                    if (!alreadyProcessed && (
                        !isRecAnchor && !anchor.IsEmpty() || isRecAnchor && child.FirstChild.NodeType == XmlNodeType.Element
                        ))
                    {
                        ProcessAnchorReferencesInXmlImpl2(child);
                    }                
                }
            }
        }

        /// <summary>
        /// Runs after a child named childName with a dangling reference was removed from node. If
        /// the schema declares that child with Lanlara:AnchorRef plus ComboBoxSelection or
        /// AnchorIdentity, a replacement is appended: a default node when MinOccurs is above 0,
        /// otherwise a placeholder item. Returns false when it appended a child, true otherwise.
        /// </summary>
        private bool CheckRemovedDirectAnchorRef(XmlNodeCM node,string childName)
        {
            bool result = true;
            XmlSchemaElement schemaFromOrg = GetSchemaElement(node);
            XmlSchemaComplexType SchemaComplexType = CheckSchemaComplexType(schemaFromOrg);
            if(SchemaComplexType != null && SchemaComplexType.Particle != null) {
                XmlSchemaObjectCollection items = ((XmlSchemaSequence)SchemaComplexType.Particle).Items;
                foreach(XmlSchemaObject item in items) {
                    var element = (XmlSchemaElement)item;

                    if (element.Name == childName) {
                        if(HasSchemaAttributeInternal(element, "Lanlara:ComboBoxSelection") || HasSchemaAttributeInternal(element, "Lanlara:AnchorIdentity"))
                        {
                            if (HasSchemaAttributeInternal(element, "Lanlara:AnchorRef")) {
								// MinOccurs is a decimal in the schema object model; here it is
								// cast to int only to compare it with 0.
								int minOccurs = (int)element.MinOccurs;
								node.AppendChild(minOccurs > 0? CreateDefaultXmlNode(element, false, 0) : this.CreateFakeRefCollectionItem(element));
								result = false;
                            }
                        }
                    }

                }
            }
             
             return result;
        }

        /// <summary>
        /// Walks node's subtree. Each element whose anchor reference resolves is registered in
        /// refsToAnchor under that reference. With removeNonExistRefs on, each element whose
        /// reference does not resolve is removed along with its own anchor entry. Elements without
        /// a reference are searched recursively when they hold elements.
        /// </summary>
        private void FillRefsToAnchorAndRemoveNonExistRefs(XmlNodeCM node, bool removeNonExistRefs)
        {
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                bool childPassed = true;
                if (child.NodeType == XmlNodeType.Element)
                {
                    CAnchor anchorRef = GetRecordAnchorRef(child, true);
                    if (!anchorRef.IsEmpty())
                    {
                        XmlNodeCM anchorRecordNode;
                        if (document.anchorsToNodes.TryGetValue(anchorRef, out anchorRecordNode))
                        {
                            HashSet<XmlNodeCM> refChildren;
                            // refChildren is a set, so registering the same child twice has no
                            // effect.
                            if (!refsToAnchor.TryGetValue(anchorRef, out refChildren))
                            {
                                refChildren = new HashSet<XmlNodeCM>();
                                refsToAnchor.TryAdd(anchorRef, refChildren);
                            }
                            refChildren.Add(child);
                        }
                        else
                        {
                            if (removeNonExistRefs)
                            {
                                // The previous sibling is taken before removal so that the walk
                                // can continue from it.
                                XmlNodeCM previousSibling = child.PreviousSibling;
                                string childName = child.Name;
                                node.RemoveChild(child);

                                CAnchor anchor = GetRecordAnchor(child, true);
                                if (!anchor.IsEmpty())
                                {
                                    document.anchorsToNodes.Remove(anchor);
                                }

                                // With a previous sibling the cursor steps back to it, and the
                                // normal advance then lands on the node that followed the removed
                                // one. Without one, the walk restarts at the new first child,
                                // which must not be skipped.
                                if (previousSibling != null)
                                {
                                    child = previousSibling;
                                }
                                else
                                {
                                    child = node.FirstChild;
                                    childPassed = false;
                                }

                                // If no replacement child was appended, the cursor is not
                                // advanced, so the node it now points at is examined on the next
                                // pass of the loop.
                                if (CheckRemovedDirectAnchorRef(node, childName)) {
                                    childPassed = false;
                                }
                            }
                        }
						// When references are not expanded, read-only marking is applied here
						// instead of during expansion. After a removal, child at this point is the
						// moved cursor.
						if(!ExpandAnchorRefs)
						{
							XmlSchemaElement childSchema = GetSchemaElement(child);
							if(GetSchemaAttributeInternal(childSchema, "Lanlara:ReadOnly", false))
							{
								SetNodeChildrenReadOnly(child, true, false);
							}
                        }
                    }
                    else if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                    {
                        FillRefsToAnchorAndRemoveNonExistRefs(child, removeNonExistRefs);
                    }
                }

                // A false childPassed holds the cursor in place for the next iteration.
                if (childPassed) child = child.NextSibling;
            }
        }
        #endregion

        #region Merge After Load
        /// <summary>
        /// Applies local edits, stored as reserved-tag children of changes, to copy, a fresh clone
        /// of the referenced record. Each edit's Path attribute is a colon-separated list of child
        /// indexes walked from copy. Example: "2:0" means copy.ChildNodes[2].ChildNodes[0]. An
        /// index out of range skips that edit, and Convert.ToInt32 throws on a non-numeric part.
        /// Edits run in document order, so later paths see the copy as earlier edits left it.
        /// </summary>
        private void MergeAfterLoad(XmlNodeCM copy, XmlNodeCM changes)
        {
            foreach (XmlNodeCM change in changes.ChildNodes)
            {
                if (IsReservedTagName(change.Name))
                {
                    XmlAttributeCM path = change.GetAttributeNode("Path");
                    if (path != null && !String.IsNullOrEmpty(path.Value))
                    {
                        string reference = path.Value;
                        char[] splitted = { ':' };
                        string[] refIndices = reference.Split(splitted);

                        XmlNodeCM refCopyNode = copy;

                        bool incorrectPath = false;
                        foreach (string refIndex in refIndices)
                        {
                            int refIndexInt = Convert.ToInt32(refIndex);
                            if (refCopyNode.ChildNodes.Count <= refIndexInt)
                            {
                                incorrectPath = true;
                                break;
                            }
                            refCopyNode = refCopyNode.ChildNodes[refIndexInt];
                        }

                        if (!incorrectPath)
                        {
                            switch (change.Name)
                            {
                                case strInsert:
                                    // An insert into a node that holds only a no-item placeholder
                                    // removes the placeholder first.
                                    if (IsContainOnlyOneChild(refCopyNode) && IsNoItemNode(refCopyNode.FirstChild))
                                    {
                                        RemoveChildNode(refCopyNode, refCopyNode.FirstChild, true);
                                    }

                                    XmlNodeCM cloneNode = CloneNodeWithTempAttributes(change.FirstChild);

                                    if (change.HasChildNodes)
                                    {
                                        // Index is the position the new child takes: 0 puts it
                                        // first, and n puts it right after the current child n-1.
                                        // Example: Index 2 inserts after ChildNodes[1].
                                        int insertIndex = Convert.ToInt32(change.Attributes["Index"].Value);
                                        if (insertIndex == 0)
                                        {
                                            refCopyNode.InsertBefore(cloneNode, refCopyNode.FirstChild);
                                        }
                                        else
                                        {
                                            refCopyNode.InsertAfter(cloneNode, refCopyNode.ChildNodes[insertIndex - 1]);
                                        }
                                    }
                                    else
                                    {
                                        // When the change has no children, the clone is appended
                                        // at the end.
                                        refCopyNode.AppendChild(cloneNode);
                                    }
                                    break;
                                case strRemove:
                                    // Remove deletes the node at the path from its parent.
                                    RemoveChildNode(refCopyNode.ParentNode, refCopyNode, false);                         
                                    break;
                                case strChange:
                                    // Change overwrites the target's text with the recorded text.
                                    refCopyNode.InnerText = change.InnerText;                            
                                    break;
                            }             
                          
                        }
                    }               
                }                
            }
        }
        #endregion

        /// <summary>
        /// Applies enumeration handling to node and its subtree. When ProcessEnumerationsHelper
        /// returns false for this element, each child declared in its sequence is matched by name
        /// against every element child of node and processed recursively. Non-sequence particles
        /// and nodes without children stop the descent.
        /// </summary>
        public static void ProcessEnumerations(XmlSchemaElement e, XmlNodeCM node)
        {
            if (!ProcessEnumerationsHelper(e, node))
            {
                XmlSchemaComplexType SchemaComplexType = CheckSchemaComplexType(e);
                
                if (SchemaComplexType != null)
                {
                    var schemaParticle = SchemaComplexType.Particle as XmlSchemaSequence;
                    if ((schemaParticle != null) && node.HasChildNodes)
                    {
                        foreach (XmlSchemaObject x in schemaParticle.Items)
                        {
                            var child = (XmlSchemaElement)x;
                            foreach (XmlNodeCM childNode in node.ChildNodes)
                            {
                                if (childNode.NodeType == XmlNodeType.Element && childNode.Name.Equals(child.Name))
                                {
                                    ProcessEnumerations(child, childNode);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
