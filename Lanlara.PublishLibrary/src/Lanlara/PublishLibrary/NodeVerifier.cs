/*
 * Checks the nodes of a schema-bound XML document before publishing and collects errors and
 * warnings for one terminal. The public VerifyNode checks the given node and then every record
 * under top-level elements whose schema marks them Lanlara:Published. The private VerifyNode
 * checks simple-value nodes (required, file or folder existence, enum membership) and complex
 * nodes (anchor references), then recurses into visible children. Each finding is attached to the
 * node returned by GetNodeOrRef, which follows anchor references up to the dictionary record, and
 * is appended to the caller's VerifyTerminalErrorInfo. Static helpers count the terminals that
 * ended up with errors or warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.IO;
using Lanlara.Xml;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;

namespace Lanlara.PublishLibrary
{
	/// <summary>
	/// Every check reads schema attributes, nodes and storage through the single DocumentProxy
	/// built by either constructor.
	/// </summary>
	public class NodeVerifier
	{
		// entity we work with
		private DocumentProxy document;

		public NodeVerifier(Document autoDoc)
		{
			this.document = new DocumentProxy(autoDoc);
		}

        public NodeVerifier(XmlWithSchemaDocument doc)
        {
            this.document = new DocumentProxy(doc);
        }

        /// <summary>
        /// The record pass does not depend on the node argument, so each call re-verifies every
        /// published record in the document as well as the given node.
        /// </summary>
        public void VerifyNode(XmlNodeCM node, int postpone, VerifyTerminalErrorInfo terminalErrorInfo)
        {
            XmlSchemaElement schemaElement = document.GetSchemaElement(node);

            VerifyNode(node, schemaElement, postpone, terminalErrorInfo);

            // verify records (db nodes)
            for (XmlNodeCM childNode = document.Xml.FirstChild.FirstChild; childNode != null; childNode = childNode.NextSibling)
            {
                var childSchemaElement = document.GetSchemaElement(childNode);
                // Published defaults to false, so top-level elements without the attribute have
                // their records skipped.
                if (document.GetSchemaAttributeInternal(childSchemaElement, "Lanlara:Published", false))
                {
                    for (var recordNode = childNode.FirstChild; recordNode != null; recordNode = recordNode.NextSibling)
                    {
                        VerifyNode(recordNode, document.GetSchemaElement(recordNode), postpone, terminalErrorInfo);
                    }
                }
            }
        }

		/// <summary>
		/// The simple-value and complex branches are tested independently; findings are only
		/// appended to terminalErrorInfo, never removed.
		/// </summary>
		private void VerifyNode(XmlNodeCM node, XmlSchemaElement schemaElement, int postpone, VerifyTerminalErrorInfo terminalErrorInfo)
		{
			XmlSchemaSimpleType schemaSimpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(schemaElement);
			XmlSchemaComplexType schemaComplexType = XmlWithSchemaDocument.CheckSchemaComplexType(schemaElement);
			string visibleIf = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:VisibleIf", null);

			// simple value node
			if (schemaSimpleType != null || !schemaElement.SchemaTypeName.IsEmpty)
			{
				string error = null;
				string warning = null;
				// A node counts as visible when it has no VisibleIf or its VisibleIf evaluates
				// true; hidden nodes get no error or warning at all.
				if (string.IsNullOrEmpty(visibleIf) // actual use is when there is no VisibleIf, but hidden node can't be required
					|| !string.IsNullOrEmpty(visibleIf) && XmlWithSchemaDocument.CheckVisibleIf(null, document.SchemaRoot, node, schemaElement, visibleIf))
				{
					// An empty required value is the only error raised here, and it skips the
					// file, folder and enum checks in the else branch.
					if (document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Required", false) && node.InnerText.Length == 0)
					{
						error = "RequiredParamNotFilled";
					}
					else
					{
						if (document.GetSchemaAttributeInternal(schemaElement, "Lanlara:PublishFile", false))
						{
							// read parameters
							string editorParams = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:EditorParams", null);

							// get grouping suffix
							string groupSuffix = null;
							string storedFileName;
                            // With StoreFilesOnDisk unset, the stored name is the value plus the
                            // group suffix taken from EditorParams; if EditorParams has no group
                            // or the value is empty, storedFileName stays null and the existence
                            // check below is skipped.
                            bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(document.Schema, "StoreFilesOnDisk");
                            if (!storeFilesOnDisk)
							{
                                if (editorParams != null)
                                {
                                    DatabaseUtil.SplitFileName(editorParams, out _, out groupSuffix);
                                }

								// file name with group
								storedFileName = groupSuffix != null && !string.IsNullOrEmpty(node.InnerText)
									? DatabaseUtil.MakeFileNameWithGroup(node.InnerText, groupSuffix)
									: null;
                            }
                            else
                            {
								storedFileName = node.InnerText;
                            }

                            // Disk storage checks the path in the value; DataBase storage checks
                            // the disk path when files are stored on disk, and otherwise looks up
                            // the grouped name in the database. Any other storage type raises no
                            // error here.
                            if (!string.IsNullOrEmpty(storedFileName) // file name must be specified
                                && (
                                    Settings.Storage == Settings.StorageType.Disk && !File.Exists(node.InnerText)
                                    || Settings.Storage == Settings.StorageType.DataBase
                                    && (storeFilesOnDisk && !File.Exists(node.InnerText)
                                    || !storeFilesOnDisk && !document.DBConnection.CheckFileExists(storedFileName))
                                    )
                                )
							{
								// in development mode, unpublish file must be (maybe) searched on the disk
                                if (Settings.Storage != Settings.StorageType.DataBase || storeFilesOnDisk && (storedFileName.StartsWith(@"\\") || storedFileName.Length > 1 && storedFileName[1] == ':'))
                                {
                                    // Reached when storage is not DataBase, or when files live on
                                    // disk and the value is absolute, i.e. a UNC path starting
                                    // with \\ or a drive path such as C:\a.png. A relative disk
                                    // path under DataBase storage gets no error.
                                    error = "PublishingFileNotFound";
                                }
                                else if(!storeFilesOnDisk)
                                {
									// Database retry with only the file-name part, e.g. value
									// dir\a.png is looked up as a.png with the group suffix;
									// groupSuffix is non-null here because storedFileName was only
									// built when it was.
									var fileKey = DatabaseUtil.MakeFileNameWithGroup(Path.GetFileName(node.InnerText), groupSuffix);
									if (!document.DBConnection.CheckFileExists(fileKey))
                                    {
                                        error = "PublishingFileNotFound";
                                    }
                                }
							}
						}
						else if (document.GetSchemaAttributeInternal(schemaElement, "Lanlara:PublishFolder", false))
						{
							// Empty folder values are accepted; only a non-empty path that is not
							// an existing directory is an error.
							if (!string.IsNullOrEmpty(node.InnerText) && !Directory.Exists(node.InnerText))
							{
								error = "PublishingFolderNotFound";
							}
						}

						// Runs even when a file or folder error was set above; it can only add a
						// warning.
						if (schemaSimpleType != null
							&& !string.IsNullOrEmpty(node.InnerText)
							&& XmlWithSchemaDocument.IsEnum(schemaElement))
						{
							string checkValidity = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:CheckValidity", null);
							bool checkValidityBool = true;
							if (!string.IsNullOrEmpty(checkValidity))
							{
								// Only the second |-separated part is read, e.g. "x|False" turns
								// the check off (case-insensitive); a missing second part leaves
								// it on.
								string[] checkValidityParts = checkValidity.Split('|');
								if (checkValidityParts.Length > 1 && checkValidityParts[1].Equals("false", StringComparison.OrdinalIgnoreCase))
									checkValidityBool = false;
							}
							if (checkValidityBool)
							{
								// Enum content other than a restriction produces no warning.
								if (schemaSimpleType.Content is XmlSchemaSimpleTypeRestriction)
								{
									XmlSchemaSimpleTypeRestriction cont = (XmlSchemaSimpleTypeRestriction)schemaSimpleType.Content;
									bool valueInSchema = false;
									if (document.GetSchemaAttributeInternal(schemaElement, "Lanlara:ChoiceDropDown", false))
									{
										// Multi-select value: each ;-separated entry must match an
										// enumeration name, and each facet removes just one
										// matching entry. For "A;A" with a single facet A, one "A"
										// remains, so the warning is raised. A value such as ";"
										// yields no entries and passes.
										var values = new List<string>(node.InnerText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
										foreach (XmlSchemaObject obj in cont.Facets)
										{
											XmlSchemaFacet facet = (XmlSchemaFacet)obj;
											var enumFacet = facet as XmlSchemaEnumerationFacet;

											var enumerationName = enumFacet != null ? XmlWithSchemaDocument.GetEnumerationName(enumFacet.Value, schemaElement) : null;
											if (enumFacet != null && enumerationName != null && values.Contains(enumerationName))
											{
												values.Remove(enumerationName);
											}

											if (values.Count == 0)
												break;
										}
										valueInSchema = values.Count == 0;
									}
									else
									{
										// Single value: matches either the raw facet value or its
										// enumeration name, and the first match ends the loop.
										foreach (XmlSchemaObject obj in cont.Facets)
										{
											XmlSchemaFacet facet = (XmlSchemaFacet)obj;
											var enumFacet = facet as XmlSchemaEnumerationFacet;
											if (enumFacet != null)
											{
												if (node.InnerText == enumFacet.Value || node.InnerText == XmlWithSchemaDocument.GetEnumerationName(enumFacet.Value, schemaElement))
												{
													valueInSchema = true;
													break;
												}
											}
										}
									}

									if (!valueInSchema)
									{
										warning = "EnumValueNotExistInSchema_PubPlugin";
									}
								}
							}
						}
					} // END Checks for not required params

					if (error != null)
					{
                        XmlNodeCM realNode = GetNodeOrRef(node);
						// Messages.Get(error) is used as a format string whose {0} is the path of
						// the resolved node; the caption in parentheses still comes from the
						// original node.
						var message = string.Format(Messages.Get(error), document.GetNodePath(realNode, postpone));
						NodeVerifier.VerifyNodeErrorInfo errorNodeInfo = new NodeVerifier.VerifyNodeErrorInfo(realNode,
							string.Format("{0} ({1})", message, XmlWithSchemaDocument.GetNodeUICaption(node, document.GetSchemaElement(node), false)));
						terminalErrorInfo.errors.Add(errorNodeInfo);
					}

					if (warning != null)
					{
						XmlNodeCM realNode = GetNodeOrRef(node);
						// Warnings put the path after a colon instead of passing it into the
						// message format.
						var message = string.Format("{0}: {1}", Messages.Get(warning), document.GetNodePath(realNode, postpone));
						NodeVerifier.VerifyNodeErrorInfo errorNodeInfo = new NodeVerifier.VerifyNodeErrorInfo(realNode,
							 string.Format("{0} ({1})", message, XmlWithSchemaDocument.GetNodeUICaption(node, schemaElement, false)));
						terminalErrorInfo.warnings.Add(errorNodeInfo);
					}
				}
			} // END simple value node

			// standard node without attributes
			if (schemaComplexType != null && schemaSimpleType == null)
			{
				// Both anchor checks below only apply to required nodes that are visible.
				bool required = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Required", false);
				var anchorValueXPath = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:AnchorRef", null);
				var anchorXPath = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:AnchorXPath", null);

				// check NodeSelector target
				if (anchorValueXPath != null && anchorXPath != null && !anchorXPath.StartsWith("//"))
				{
					// The target check is skipped when AnchorXPath starts with "//", and also when
					// AnchorRef or AnchorXPath is absent.
					if (required)
					{
						if (string.IsNullOrEmpty(visibleIf)
							|| !string.IsNullOrEmpty(visibleIf) && XmlWithSchemaDocument.CheckVisibleIf(null, document.SchemaRoot, node, schemaElement, visibleIf))
						{
							// Only nodes that hold an item and are shown as a combo box selection
							// are checked against their allowed targets.
							if (!XmlWithSchemaDocument.IsNoItemNode(node) && document.HasSchemaAttributeInternal(schemaElement, "Lanlara:ComboBoxSelection"))
							{
								var anchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(node, false);
							
								// replace inner xpath factors (must be placed inside {})
								int openBrace = anchorXPath.IndexOf('{');
								// Only the first {...} pair is replaced. A factor containing ".."
								// is resolved relative to this node, anything else against the
								// whole document. If the factor node is not found, the braces stay
								// in the expression.
								int closeBrace = anchorXPath.IndexOf('}');
								if (openBrace != -1 && closeBrace != -1)
								{
									// get xpath factor text -> find node -> get node inner text -> replace xpath factor
									string xpathFactor = anchorXPath.Substring(openBrace + 1, closeBrace - openBrace - 1);
									XmlNodeCM findNode = xpathFactor.Contains("..")
										? XmlWithSchemaDocument.GetNode(node, xpathFactor)
										: document.GetNode(xpathFactor);
									if (findNode != null)
									{
										anchorXPath = anchorXPath.Replace("{" + xpathFactor + "}", findNode.InnerText);
									}
								}

								// search for node
								XPathNavigator nav = node.CreateNavigator();
								// The expression is evaluated relative to this node; the reference
								// is accepted once any selected XmlNodeCM has a record anchor
								// equal (by ==) to the node's anchor reference.
								XPathExpression comp = nav.Compile(anchorXPath);
								var iterator = nav.Select(comp);
								bool found = false;
								while (iterator.MoveNext())
								{
									var foundNode = iterator.Current.UnderlyingObject as XmlNodeCM;
									if (foundNode != null)
									{
										CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(foundNode);
										if (anchor == anchorRef)
										{
											found = true;
											break;
										}
									}
								}

								// something is wrong
								if (!found)
								{
                                    // Reported when no node selected by the expression carries the
                                    // referenced anchor.
                                    XmlNodeCM realNode = GetNodeOrRef(node);
                                    var message = string.Format(Messages.Get("ReferenceNotAllowed_PubPlugin"), document.GetNodePath(realNode, postpone));
                                    NodeVerifier.VerifyNodeErrorInfo errorNodeInfo = new NodeVerifier.VerifyNodeErrorInfo(realNode,
                                        string.Format("{0} ({1})", message, XmlWithSchemaDocument.GetNodeUICaption(node, schemaElement, false)));
                                    terminalErrorInfo.errors.Add(errorNodeInfo);
                                }
                            }
						}
					}
				}

				// check NodeSelector
				if (anchorValueXPath != null)
				{
					if (required)
					{
						if (string.IsNullOrEmpty(visibleIf)
							|| !string.IsNullOrEmpty(visibleIf) && XmlWithSchemaDocument.CheckVisibleIf(null, document.SchemaRoot, node, schemaElement, visibleIf))
						{
							// Unfilled when the node has no item, or when it is a combo box
							// selection whose anchor reference is empty.
							if (XmlWithSchemaDocument.IsNoItemNode(node)
								|| document.HasSchemaAttributeInternal(schemaElement, "Lanlara:ComboBoxSelection")
								&& XmlWithSchemaDocument.GetRecordAnchorRef(node, true).IsEmpty())
							{
                                XmlNodeCM realNode = GetNodeOrRef(node);
                                var message = string.Format(Messages.Get("RequiredParamNotFilled"), document.GetNodePath(realNode, postpone));
								NodeVerifier.VerifyNodeErrorInfo errorNodeInfo = new NodeVerifier.VerifyNodeErrorInfo(realNode,
									string.Format("{0} ({1})", message, XmlWithSchemaDocument.GetNodeUICaption(node, schemaElement, false)));
								terminalErrorInfo.errors.Add(errorNodeInfo);
								// Returning here means the children of an unfilled selector are
								// not verified.
								return;
							}
						}
					}
				}
				// The particle must be an XmlSchemaSequence, and every item in it an
				// XmlSchemaElement, because both casts are unchecked.
				if (schemaComplexType.Particle != null)
				{
					ICollection items = ((XmlSchemaSequence)schemaComplexType.Particle).Items;

					// Each sequence item is matched against every child by name, so all children
					// sharing a name are checked, each with that item's schema element.
					foreach (XmlSchemaElement se in items)
					{
						if (node.HasChildNodes)
						{
							foreach (XmlNodeCM n in node.ChildNodes)
							{
								if (n.Name.Equals(se.Name))
								{
									// visibleIf and required are reused for the child; the
									// parent's values are no longer needed past this point.
									visibleIf = document.GetSchemaAttributeInternal(se, "Lanlara:VisibleIf", null);
									required = document.GetSchemaAttributeInternal(se, "Lanlara:Required", false);
									// If se is complex-typed, the recursive call below can append
									// an entry equal to this one through its own selector check,
									// since node, message and caption match.
									if (required && document.HasSchemaAttributeInternal(se, "Lanlara:AnchorRef")
										&& XmlWithSchemaDocument.IsNoItemNode(n))
									{
										if (string.IsNullOrEmpty(visibleIf)
											|| !string.IsNullOrEmpty(visibleIf) && XmlWithSchemaDocument.CheckVisibleIf(null, document.SchemaRoot, n, se, visibleIf))
										{
											XmlNodeCM realNode = GetNodeOrRef(n);
											var message = string.Format(Messages.Get("RequiredParamNotFilled"), document.GetNodePath(realNode, postpone));
											NodeVerifier.VerifyNodeErrorInfo errorNodeInfo = new NodeVerifier.VerifyNodeErrorInfo(realNode,
												string.Format("{0} ({1})", message, XmlWithSchemaDocument.GetNodeUICaption(n, se, false)));
											terminalErrorInfo.errors.Add(errorNodeInfo);
										}
									}

									if (string.IsNullOrEmpty(visibleIf)
										|| !string.IsNullOrEmpty(visibleIf) && XmlWithSchemaDocument.CheckVisibleIf(null, document.SchemaRoot, n, se, visibleIf))
									{
										// Recursion happens only for visible children, so anything
										// under a hidden child is never checked.
										VerifyNode(n, se, postpone, terminalErrorInfo);
									}
								}
							}
						}
					}
				}
			} // END standard node without attributes
		}

		/// <summary>
		/// Equality compares node with == and report by string value; GetHashCode mixes both with a
		/// 397 multiplier and uses 0 for null fields.
		/// </summary>
		public class VerifyNodeErrorInfo
		{
			public XmlNodeCM node;
			public string report;
			public VerifyNodeErrorInfo(XmlNodeCM node, string report)
			{
				this.node = node;
				this.report = report;
			}

			public override bool Equals(object obj)
			{
				VerifyNodeErrorInfo info = obj as VerifyNodeErrorInfo;
				return (info != null && node == info.node && report == info.report);
			}

			public override int GetHashCode()
			{
				return ((node != null ? node.GetHashCode() : 0) * 397) ^ (report != null ? report.GetHashCode() : 0);
			}
		}

		/// <summary>
		/// One accumulator per terminal; VerifyNode only appends to errors and warnings, so results
		/// from several calls build up.
		/// </summary>
		public class VerifyTerminalErrorInfo
		{
			public XmlNodeCM terminalNode;
			public UniqueList<VerifyNodeErrorInfo> errors = new UniqueList<VerifyNodeErrorInfo>();
			public UniqueList<VerifyNodeErrorInfo> warnings = new UniqueList<VerifyNodeErrorInfo>();
			public VerifyTerminalErrorInfo(XmlNodeCM terminalNode)
			{
				this.terminalNode = terminalNode;
			}
		}

		/// <summary>
		/// Counts terminals with at least one error; an empty list gives 0.
		/// </summary>
		public static int GetVerifiedTerminalsWithErrorCount(List<VerifyTerminalErrorInfo> terminalsErrorInfo)
		{
			int count = 0;
			foreach (VerifyTerminalErrorInfo info in terminalsErrorInfo)
			{
				if (info.errors.Count > 0)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Dictionary overload: iterates the keys and looks up each value, counting values that
		/// hold at least one error.
		/// </summary>
		public static int GetVerifiedTerminalsWithErrorCount(Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo)
		{
			int count = 0;
			foreach (CAnchor anchor in terminalsErrorInfo.Keys)
			{
				VerifyTerminalErrorInfo info = terminalsErrorInfo[anchor];
				if (info.errors.Count > 0)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Same as the error count, but for terminals with at least one warning.
		/// </summary>
		public static int GetVerifiedTerminalsWithWarningsCount(Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo)
		{
			int count = 0;
			foreach (CAnchor anchor in terminalsErrorInfo.Keys)
			{
				VerifyTerminalErrorInfo info = terminalsErrorInfo[anchor];
				if (info.warnings.Count > 0)
				{
					count++;
				}
			}
			return count;
		}

		// there are two tasks:
		// 1. get node value if it is referenced with some AnchorRef
		// 2. get path to this node (if it is referenced, all path is returned)
		//
		// so node.InnerText and return value of this method may differ
		// because node.InnerText represents reference value
		// but return value represents reference

		// node must be current node (internal logic uses SchemaAttributeInternal from nearest parent)
		// must be called for each node except own anchors !!!
		private XmlNodeCM GetNodeOrRef(XmlNodeCM node)
		{
			// Walks up from node to the document, prepending "Name\" and, when an identity node
			// exists, "|identity\" for each level. Example: Port under Device (identity D1) under
			// Link, whose anchor reference resolves to record R: the path grows to
			// Device\|D1\Port\, then at Link the trailing \ is dropped and Device\|D1\Port is
			// resolved under R. If no level resolves a record, node itself is returned.
			XmlNodeCM initNode = node;
			StringBuilder refBuilder = new StringBuilder();
			CAnchor anchorRef = CAnchor.Empty();
            do
			{
				// A node that itself carries a resolvable reference returns its dictionary record
				// directly, because the path is still empty.
				CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);
				if (!anchor.IsEmpty())
				{
					XmlNodeCM dbNode = document.GetDictionaryRecord(anchor);
					if (dbNode != null)
					{
						XmlNodeCM realNode = null;

						if (!anchorRef.IsEmpty())
						{
							realNode = XmlWithSchemaDocument.FindAnchor(dbNode, anchorRef);

							// remove all between [...\] and node name
							string path = refBuilder.ToString();
                            // When a nearer anchor was remembered, the path is cut to begin at the
                            // first case-insensitive occurrence of the start node's name and
                            // resolved from that anchor inside the record.
                            int index = path.IndexOf(initNode.Name, StringComparison.OrdinalIgnoreCase);
							if (index != -1)
							{
								path = path.Substring(index);
								realNode = XmlWithSchemaDocument.GetNode(realNode, path);
							}
						}
						else if(refBuilder.Length > 0)
						{
							// remove last "\" sign
							refBuilder.Remove(refBuilder.Length - 1, 1);
							realNode = document.GetNodeByPath(dbNode, refBuilder.ToString());
						}

						// Falls back to the record node when the path or anchor lookup finds
						// nothing.
						return realNode ?? dbNode;
					}
				}
				else
				{
					XmlNodeCM identityNode = document.GetIdentityNode(node, document.GetSchemaElement(node), true);
					if (identityNode != null)
					{
						// The identity segment is inserted before the name so that each level
						// reads Name\|identity\.
						refBuilder.Insert(0, "|" + identityNode.InnerText + @"\");
					}

					// build node path
					refBuilder.Insert(0, node.Name + @"\");

					// Only the nearest own record anchor on the way up is kept.
					if (anchorRef.IsEmpty())
					{
						if (!XmlWithSchemaDocument.GetRecordAnchor(node, true).IsEmpty())
						{
							anchorRef = XmlWithSchemaDocument.GetRecordAnchor(node, true);
						}
					}
				}

				// The loop stops at the document node, so the document itself never contributes a
				// path segment.
				node = node.ParentNode;
			} while (node != null && node.NodeType != XmlNodeType.Document);

			return initNode;
		}

	}
}
