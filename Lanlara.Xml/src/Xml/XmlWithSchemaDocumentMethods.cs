/*
 * Keeps a schema-backed XML document's caches consistent and answers schema and database questions
 * about its nodes. Cleanup first drops cache entries whose nodes fail CheckNodeForDocumentParent.
 * The anchor-keyed caches are document.anchorsToNodes, refsToAnchor and
 * createdByAnchorIdentityAnchor, alongside partialFullLoadedNodes and linksToNode. Recursive walks
 * collect descendant elements by attribute, anchor or anchor reference, and also propagate
 * read-only and reference-processing flags. Validation returns the first empty required field, and
 * the database helpers build additional-column values or filter records. Column lists with maximum
 * lengths are derived from the schema, with GetDatabaseColumnsForSchema calling
 * GetRecordColumnsWithLength, which calls GetSchemaElementMaxLength for each column.
 */
using Lanlara.XMl;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
	using Values = System.Collections.Generic.Dictionary<Pair<string, System.Xml.XmlNodeType>, object>;
	public partial class XmlWithSchemaDocument
    {
        //Удаление узлов, у которых нет родительского узла
        private void CleanNodesWithoutDocumentParent()
        {
            // Each cache is checked with CheckNodeForDocumentParent. Failing entries are gathered
            // first and removed in a second loop, so no collection is changed while it is being
            // enumerated.
            List<CAnchor> anchorsToCheck = new List<CAnchor>();

            // Clean 'Document.anchorsToNodes'
            foreach(var anchorToNode in document.anchorsToNodes)
            {
				XmlNodeCM node = anchorToNode.Value;
                if (!CheckNodeForDocumentParent(node))                
                    anchorsToCheck.Add(anchorToNode.Key);
            }

			HashSet<XmlNodeCM> tmp;
			foreach(var anchor in anchorsToCheck)
            {
                // A dropped anchor is removed from all three anchor-keyed maps together, so its
                // reference set and its identity entry do not outlive its node.
                document.anchorsToNodes.Remove(anchor);
				refsToAnchor.TryRemove(anchor, out tmp);
				createdByAnchorIdentityAnchor.Remove(anchor);
            }

            // Clean 'Document.partialFullLoadedNodes'
            var nodesToCheck = new UniqueList<XmlNodeCM>();
            // partialFullLoadedNodes is only maintained in partial mode, so outside it the list is
            // left untouched.
            if(IsPartialMode)
            {
                foreach (var node in partialFullLoadedNodes)
                {
                    if (!CheckNodeForDocumentParent(node))
                        nodesToCheck.Add(node);
                }

                foreach (var node in nodesToCheck)
                    partialFullLoadedNodes.Remove(node);
            }

            // Clean 'Document.linksToNode'
            var nodesToClear = new UniqueList<XmlNodeCM>();
            // Here only the stale nodes inside each set are removed. The key stays even if its set
            // ends up empty, unlike the refsToAnchor pass below.
            foreach (var linkToNode in linksToNode)
            {
                nodesToClear.Clear();
                var nodes = linkToNode.Value;
                foreach (var node in nodes)
                {
                    if (!CheckNodeForDocumentParent(node))
                        nodesToClear.Add(node);
                }

                foreach (var node in nodesToClear)
                {
                    nodes.Remove(node);
                }
            }

            // Clean 'Document.refsToAnchor'
            //Чистим так, чтобы пустые связи не хранились                                   
            anchorsToCheck.Clear();
            foreach (var hash in refsToAnchor)
            {
                nodesToClear.Clear();
                var nodes = hash.Value;
                foreach (var node in nodes)
                {
                    if (!CheckNodeForDocumentParent(node))
                        nodesToClear.Add(node);
                }

                foreach (var node in nodesToClear)
                {
                    nodes.Remove(node);
                    // The key is recorded only once its set has become empty; the removal from
                    // refsToAnchor happens after the enumeration ends.
                    if (nodes.Count == 0)
                        anchorsToCheck.Add(hash.Key);
                }
            }

            foreach (var anchor in anchorsToCheck)
                refsToAnchor.TryRemove(anchor, out tmp);
        }

        private void PrintDocumentStatistic()
        {
        }

        public void CleanReferencesContents()
        {
			CleanReferencesContentsHelper(Xml.DocumentElement);
        }

		/// <summary>
		/// Descends through element children only. A child that carries an anchor reference is
		/// treated as the end of a branch, so its contents are dropped and nothing below it is
		/// visited.
		/// </summary>
		private void CleanReferencesContentsHelper(XmlNodeCM node)
		{
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
					if (childNode.NodeType == XmlNodeType.Element)
					{
						if (!GetRecordAnchorRef(childNode, true).IsEmpty()) // Ending Node; Delete all children to save memory
						{
							childNode.StopProcessAnchorReferences = false;
							// Only the referencing child's own subtree is changed, so the foreach
							// over node.ChildNodes continues unaffected.
							RemoveAllChildrenRecursively(childNode);
						}
						else	// Not ending Node; proceed Recursively
							CleanReferencesContentsHelper(childNode);
					}
                }
            }
		}

        /// <summary>
        /// Registers every schema descendant marked Lanlara:DatabaseColumn as an empty column, then
        /// has the database fill the values. A name already in additionalColumns makes Add throw;
        /// the catch logs it and LoadAdditionalColumns is then not called.
        /// </summary>
        public static void FillAdditionalColumns(XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord, DatabaseWrapper database)
        {
            try
            {                
                if (nodeSchema != null)
                {
					var childrenList = GetSchemaWithSchemaAttribute(nodeSchema, "Lanlara:DatabaseColumn", true);
                    foreach (XmlSchemaElement childNode in childrenList)
                    {
                        dbRecord.additionalColumns.Add(childNode.Name, "");
                    }
                    database.LoadAdditionalColumns(dbRecord);
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        /// <summary>
        /// Takes each node marked Lanlara:DatabaseColumn and merges a value into the column of the
        /// same name. The value is the node's text, a list of sibling anchors for sub-dictionary
        /// nodes, or its anchor reference when it has one.
        /// </summary>
        public static void FillAdditionalColumns(XmlNodeCM node, XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord)
        {
            try
            {
				var childrenList = GetNodesWithSchemaAttribute(node, nodeSchema, "Lanlara:DatabaseColumn", true);
				foreach (var pair in childrenList)
				{
					var valueToAdd = pair.First.InnerText;

					if (IsSubDictionaryNode(pair.First, pair.Second))
					{
						// A node without a parent gives a null start, so the loop does nothing and
						// the value becomes an empty string.
						var itNode = pair.First.ParentNode != null ? pair.First.ParentNode.FirstChild : null ;
						var sb = new StringBuilder();
						for (; itNode != null; itNode = itNode.NextSibling)
						{
							CAnchor newAnchor = GetRecordAnchor(itNode, true);
							if (!newAnchor.IsEmpty())
							{
								sb.AppendFormat("{0};", newAnchor);
							}
						}

						// Siblings with anchors A1 and A2 build "A1;A2;", and the trim leaves
						// "A1;A2". Siblings without an anchor add nothing.
						valueToAdd = sb.ToString().TrimEnd(';');
					}

					// A non-empty anchor reference replaces both the inner text and the sibling
					// list.
					CAnchor newAnchorRef = GetRecordAnchorRef(pair.First, true);
					if (!newAnchorRef.IsEmpty())
						valueToAdd = newAnchorRef.ToString();
                    
					// Repeated names accumulate. With "5" already stored and a new value "7", the
					// column becomes "5;7", while an empty stored value is simply replaced.
					if  (!dbRecord.additionalColumns.ContainsKey(pair.First.Name))
						dbRecord.additionalColumns.Add(pair.First.Name, valueToAdd);
                    else if (string.IsNullOrEmpty(dbRecord.additionalColumns[pair.First.Name]))
                        dbRecord.additionalColumns[pair.First.Name] = valueToAdd;
                    else dbRecord.additionalColumns[pair.First.Name] += ";" + valueToAdd;
				}
				
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

		/// <summary>
		/// Registers the same schema-marked columns without touching the database. The ContainsKey
		/// check keeps existing values and makes repeated calls harmless.
		/// </summary>
		public static void FillAdditionalColumns(XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord)
		{
			try
			{
				var childrenList = GetSchemaWithSchemaAttribute(nodeSchema, "Lanlara:DatabaseColumn", true);
				foreach (XmlSchemaElement childNode in childrenList)
				{
					if (!dbRecord.additionalColumns.ContainsKey(childNode.Name))
						dbRecord.additionalColumns.Add(childNode.Name, "");
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
			}
		}

		/// <summary>
		/// Finds records of dictNode's dictionary whose columns match the filter. It adds the
		/// references that point to each of them, then keeps only items from the main dictionary.
		/// </summary>
		public UniqueList<ReferenceInfo> MakeFilteringByColumnsDB(XmlNodeCM dictNode, Dictionary<string, string> columns, bool andCondition)
		{

			UniqueList<ReferenceInfo> result = new UniqueList<ReferenceInfo>();
			try
			{
				// The column filter and andCondition are passed straight through; the filtering
				// itself happens in the database layer.
				var localResult = DBConnection.GetRecordsIdByFilteredColumns(dictNode.Name, columns, false, andCondition, default(DictionarySortType));
				var toRet = new UniqueList<ReferenceInfo>();
				var mainDictionary = GetMainDictionary();

				foreach (var localItem in localResult)
				{
					var tmpResult = new ReferenceInfo(localItem, dictNode.Name);
					var tmpReferenceList = database.LoadReferencesTo(tmpResult, true);
					toRet.AddRange(tmpReferenceList);
					// Each matched record is added after the references that point to it, so both
					// the record and its referrers are candidates for the main-dictionary filter.
					toRet.Add(tmpResult);
				}

				// Without a main dictionary nothing passes the filter, so the result stays empty.
				if (mainDictionary != null)
				{
					foreach (var item in toRet)
					{
						if (item.Dictionary == mainDictionary.Name)
							result.Add(item);
					}
					// Ids are compared as strings, ordinally, so "10" sorts before "9".
					result.Sort((item1, item2) => string.CompareOrdinal(item1.Id.ToString(), item2.Id.ToString()));
				}
				
			}
			catch (Exception e)
			{
				Log.Write(e);
			}
			// If an exception occurs before the filtering step, it is logged and an empty list is
			// returned.
			return result;
		}

		public static bool IsRefsArray(XmlSchemaElement nodeSchema)
		{
			return nodeSchema.IsRefsArray();
		}

		/// <summary>
		/// Returns matching descendants in document order, with each element listed before its own
		/// matching descendants. In boolean mode the attribute must read true; otherwise any value
		/// that is present counts.
		/// </summary>
		public static List<XmlNodeCM> GetNodesWithAttribute(XmlNodeCM node, string attributeName, bool booleanAttribute, bool stopAtReferences)
		{
			List<XmlNodeCM> toRet = new List<XmlNodeCM> ();

			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					if ( child.NodeType == XmlNodeType.Element )
					{
						if (booleanAttribute)
						{
							if (GetXmlAttribute(child, attributeName, false))
								toRet.Add(child);
						}
						else
						{
							if (GetXmlAttribute(child, attributeName, null) != null)
								toRet.Add(child);
						}

						// The anchor-ref check stops descent into a referenced record. The other
						// two conditions test the parent node, not the child.
						if (stopAtReferences && (!GetRecordAnchorRef(child, true).IsEmpty() || !node.HasChildNodes || node.FirstChild.NodeType != XmlNodeType.Element))
							continue;

						toRet.AddRange(GetNodesWithAttribute (child, attributeName, booleanAttribute, stopAtReferences));
					}
				}
			}
			
			return toRet;
		}
		
		/// <summary>
		/// Same walk as GetNodesWithAttribute, but a node is collected when GetRecordAnchor gives a
		/// non-empty anchor.
		/// </summary>
		public static List<XmlNodeCM> GetNodesWithAnchor(XmlNodeCM node, bool stopAtReferences)
		{
			List<XmlNodeCM> toRet = new List<XmlNodeCM> ();

			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					if ( child.NodeType == XmlNodeType.Element )
					{
						var newAnchor = GetRecordAnchor(child, true);

					    if (!newAnchor.IsEmpty())
							toRet.Add(child);

						if (stopAtReferences && (!GetRecordAnchorRef(child, true).IsEmpty() || !node.HasChildNodes || node.FirstChild.NodeType != XmlNodeType.Element))
							continue;

						toRet.AddRange(GetNodesWithAnchor(child, stopAtReferences));
					}
				}
			}

			return toRet;
		}

		public static List<XmlNodeCM> GetNodesWithAnchorRef(XmlNodeCM node, bool stopAtReferences)
		{
			List<XmlNodeCM> toRet = new List<XmlNodeCM> ();

			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					if ( child.NodeType == XmlNodeType.Element )
					{
						// Collection uses GetRecordAnchorRef with false, while the stop test below
						// uses true. The two checks are therefore made with different flags.
						var newAnchorRef = GetRecordAnchorRef(child, false);

					    if (!newAnchorRef.IsEmpty())
							toRet.Add(child);

						if (stopAtReferences && (!GetRecordAnchorRef(child, true).IsEmpty() || !node.HasChildNodes || node.FirstChild.NodeType != XmlNodeType.Element))
							continue;
						
						toRet.AddRange(GetNodesWithAnchorRef(child, stopAtReferences));
					}
				}
			}

			return toRet;
		}

        /// <summary>
        /// Lists every direct child of the first top-level schema element, then each element
        /// flagged Lanlara:DatabaseTable whose Lanlara:ExcludeFromBackup flag is not set.
        /// </summary>
        public static UniqueList<XmlSchemaElement> GetDictionaries(XmlSchema schema)
        {
            UniqueList<XmlSchemaElement> toRet = new UniqueList<XmlSchemaElement> ();

            // The schema's first item must be an element; an empty Items collection or a different
            // item type throws here.
            XmlSchemaElement root = (XmlSchemaElement)schema.Items[0];

			var rootChildren = GetSchemaChildren(root);
			if (rootChildren != null)
			{
				foreach (XmlSchemaObject item in rootChildren)
				{
					// Every root child is cast directly, so a non-element child throws
					// InvalidCastException.
					var element = (XmlSchemaElement)(item);
					toRet.Add(element);
				}
			}

			var tables = GetElementsWithAttribute(root, "Lanlara:DatabaseTable");
			foreach (var table in tables)
			{
				if (GetSchemaAttribute(table, "Lanlara:DatabaseTable", false)
					&& !GetSchemaAttribute(table, "Lanlara:ExcludeFromBackup", false))
					toRet.Add(table);
			}

            return toRet;
        }

        /// <summary>
        /// Counts any node type, including text. A single text child makes this true, and a node
        /// with no children gives false.
        /// </summary>
        public static bool IsContainOnlyOneChild(XmlNodeCM node)
        {
            return node.FirstChild != null && node.FirstChild == node.LastChild;
        }

        /// <summary>
        /// Returns the Lanlara:SchemaVersion value of the first schema element that has one, or
        /// null when the schema is null or no element carries it.
        /// </summary>
        public static string GetSchemaVersion(XmlSchema schema)
        {
            if (schema != null)
            {
                foreach (XmlSchemaElement element in schema.Elements.Values)
                {                    
                    var schemaVersion = GetSchemaAttribute(element, "Lanlara:SchemaVersion", null);
                    if (schemaVersion != null)
                        return schemaVersion;
                }
            }
            return null;
        }

        private void SetRecordTempAnchor(XmlNodeCM node, CAnchor tempAnchor)
        {
            node.TempAnchor = tempAnchor;
        }

        private CAnchor GetRecordTempAnchor(XmlNodeCM node)
        {
            return node.TempAnchor;
        }

        private void CloneWithTempAttributes(XmlNodeCM clone, XmlNodeCM nodeToClone)
        {
            XmlNodeCM sourceChild = nodeToClone.FirstChild;
            XmlNodeCM cloneChild = clone.FirstChild;
            while (sourceChild != null)
            {
                // The clone and the source are walked in step. If their child counts differ,
                // cloneChild becomes null and the recursion or NextSibling throws.
                if (sourceChild.HasChildNodes && sourceChild.FirstChild.NodeType == XmlNodeType.Element)
                    CloneWithTempAttributes(cloneChild, sourceChild);
                sourceChild = sourceChild.NextSibling;
                cloneChild = cloneChild.NextSibling;
            }
        }

        public XmlNodeCM CloneNodeWithTempAttributes(XmlNodeCM nodeToClone)
        {
            return nodeToClone.Clone();
        }

        private void RemoveFromTempAttributesCache(XmlNodeCM node, bool applyToChildren)
        {
        }

        /// <summary>
        /// Clears the flag on node and its whole subtree.
        /// </summary>
        private void RemoveFromStopProcessAnchorRefCache(XmlNodeCM node)
        {
            node.StopProcessAnchorReferences = false; 
            for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
            {
                // Recursion follows only children whose first child is an element; other children
                // are cleared directly without visiting what they contain.
                if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                    RemoveFromStopProcessAnchorRefCache(child);
                else
                    child.StopProcessAnchorReferences = false;
            }
        }

		/// <summary>
		/// Walks from element up toward dictSchema, counting levels from 0, and reports true at the
		/// first creatable level that is not exempt. A level is exempt only when its parent is
		/// dictSchema and fewer than two levels have been climbed.
		/// </summary>
		public static bool IsCanContainMultipleNodes(XmlSchemaElement element, XmlSchemaElement dictSchema)
		{
			var multipleNodes = false;

			var parentSchema = element;
			var countParent = 0;
			while (parentSchema != null && parentSchema != dictSchema)
			{
				var schemaItemParent = GetSchemaParent(parentSchema);
				if (IsCreatableParent(parentSchema))
				{
					// With element E, parent P and dictSchema D above P: a creatable E gives true
					// at level 0, because its parent is P rather than D. A creatable P gives false
					// at level 1, because its parent is D and the count is 1.
					if (countParent > 1 || schemaItemParent != dictSchema)
					{
						multipleNodes = true;
						break;
					}
				}
				
				parentSchema = GetSchemaParent(parentSchema);
				countParent++;
			}

			return multipleNodes;
		}
		
		/// <summary>
		/// A null node counts as not marked.
		/// </summary>
		public static bool IsMustDieNode(XmlNodeCM node)
		{
			return node != null && node.MustDie;
		}

		public static bool IsNoItemNode(XmlNodeCM node)
		{
			return node != null && node.NoItemNode;
		}

        public static void SetNodeReadOnly(XmlNodeCM node, bool value, bool applyToChildren)
        {
            node.ReadOnly = value;
            if (applyToChildren)
                SetNodeChildrenReadOnly(node, value);
        }

		/// <summary>
		/// Together with SetNodeReadOnly this sets the whole subtree by default. With
		/// immediateChildrenOnly, only the direct children are changed.
		/// </summary>
		protected static void SetNodeChildrenReadOnly(XmlNodeCM node, bool value, bool immediateChildrenOnly = false)
		{
			if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
			{
				// Recursion happens only when the first child is an element. Value-holding leaves
				// are set only by the caller's own assignment.
				foreach (XmlNodeCM child in node.ChildNodes)
					SetNodeReadOnly(child, value, !immediateChildrenOnly);
			}
			else if (node.IsAnchorRef)
				node.AnchorRefChildrenReadOnly = true;
		}
		
		public static bool IsNodeReadOnly(XmlNodeCM node)
		{
			return node != null && node.ReadOnly;
		}

		/// <summary>
		/// Returns the first element, searching depth-first in document order, that is required but
		/// unfilled, or null if all are filled. Child schemas are looked up by name under
		/// nodeSchema, and fields whose VisibleIf condition evaluates false are skipped together
		/// with their subtrees.
		/// </summary>
		public static XmlNodeCM CheckRequiredNodesFilled(XmlNodeCM node, XmlSchemaElement nodeSchema)
		{
			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					if (child.NodeType == XmlNodeType.Element)
					{
						var schemaItemChild = GetImmediateSchemaChildByName(nodeSchema, child.Name);//Выбрали схему текущего узла

						var schemaElementSimpleType = schemaItemChild != null ? CheckSchemaSimpleType(schemaItemChild) : null;

						var visibleIf = GetSchemaAttribute(schemaItemChild, "Lanlara:VisibleIf", null);

						// A simple-typed Required field fails when its text is empty and it is
						// visible.
						if (schemaElementSimpleType != null && GetSchemaAttribute(schemaItemChild, "Lanlara:Required", false))
						{
							if (string.IsNullOrEmpty(child.InnerText) && (string.IsNullOrEmpty(visibleIf) || (!string.IsNullOrEmpty(visibleIf) && CheckVisibleIf(child, schemaItemChild, visibleIf))))
								return child;
						}
						else if (schemaElementSimpleType == null)
						{
							//Проверка атрибута VisibleIf

							if (string.IsNullOrEmpty(visibleIf) || (!string.IsNullOrEmpty(visibleIf) && CheckVisibleIf(child, schemaItemChild, visibleIf)))
							{
								// For a visible element with element children, a missing anchor
								// reference fails only if the schema declares Lanlara:AnchorRef
								// and Required. Otherwise the walk continues inside it, even when
								// a reference is present.
								if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
								{
									var refAnchor = GetRecordAnchorRef(child, true);
									if (refAnchor.IsEmpty())
									{
										if (GetSchemaAttribute(schemaItemChild, "Lanlara:AnchorRef", null) != null)
										{
											if (GetSchemaAttribute(schemaItemChild, "Lanlara:Required", false))
											{
												return child;
											}
										}
									}
									var loadedNodeRef = CheckRequiredNodesFilled(child, schemaItemChild);
									if (loadedNodeRef != null)
										return loadedNodeRef;
								}
								// Any other node that has children, such as a text-valued field,
								// is done here and skips the leaf check below.
								if (child.HasChildNodes)
									continue;
							}
						}

						// This check is reached when a simple field is not marked Required, or for a visible non-simple leaf.
						// The schema element for such a field has no AnchorRef in the usual case,
						// so it rarely matches.
						if (!child.HasChildNodes && GetRecordAnchorRef(child, true).IsEmpty())
						{
							if (GetSchemaAttribute(schemaItemChild, "Lanlara:AnchorRef", null) != null)
							{
								if (GetSchemaAttribute(schemaItemChild, "Lanlara:Required", false))
								{
									return child;
								}
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Instance form of the required-field check. Each child's schema comes from
		/// GetSchemaElement rather than being passed down, and referenced records are followed
		/// through GetDictionaryRecord instead of searching the referencing node's own children.
		/// </summary>
		public XmlNodeCM CheckRequiredNodesFilled(XmlNodeCM node)
		{
			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					if (child.NodeType == XmlNodeType.Element)
					{
						var schemaItemChild = GetSchemaElement(child);

						var schemaElementSimpleType = schemaItemChild != null ? CheckSchemaSimpleType(schemaItemChild) : null;

						var visibleIf = GetSchemaAttributeInternal(schemaItemChild, "Lanlara:VisibleIf", null);

						if (schemaElementSimpleType != null && GetSchemaAttributeInternal(schemaItemChild, "Lanlara:Required", false))
						{
							if (string.IsNullOrEmpty(child.InnerText) && (string.IsNullOrEmpty(visibleIf) || (!string.IsNullOrEmpty(visibleIf) && CheckVisibleIf(child, schemaItemChild, visibleIf))))
								return child;
						}
						else if (schemaElementSimpleType == null)
						{
							//Проверка атрибута VisibleIf
							if (string.IsNullOrEmpty(visibleIf) || (!string.IsNullOrEmpty(visibleIf) && CheckVisibleIf(child, schemaItemChild, visibleIf)))
							{
								if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
								{
									//Если Ref, то искать его в БД
									var refAnchor = GetRecordAnchorRef(child, true);
									// A filled reference is checked by validating the referenced
									// record. An empty field inside that record is what gets
									// returned, not the referencing node.
									if (!refAnchor.IsEmpty())
									{
										var refNodeFinded = GetDictionaryRecord(refAnchor);
										if (refNodeFinded != null)
										{
											var refNode = CheckRequiredNodesFilled(refNodeFinded);
											if (refNode != null)
												return refNode;
										}
										// Once a reference has been followed, or could not be
										// resolved, the referencing node's own children are not
										// searched.
										continue;
									}
									else
									{
										if (GetSchemaAttributeInternal(schemaItemChild, "Lanlara:AnchorRef", null) != null)
										{
											if (GetSchemaAttributeInternal(schemaItemChild, "Lanlara:Required", false))
											{
												return child;
											}
										}
									}
									var loadedNodeRef = CheckRequiredNodesFilled(child);
									if (loadedNodeRef != null)
										return loadedNodeRef;
								}
								else if (!child.HasChildNodes)
								{
									if (GetRecordAnchorRef(child, true).IsEmpty())
									{
										if (GetSchemaAttributeInternal(schemaItemChild, "Lanlara:AnchorRef", null) != null)
										{
											if (GetSchemaAttributeInternal(schemaItemChild, "Lanlara:Required", false))
											{
												return child;
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return null;

		}

		/// <summary>
		/// Gives a column's maximum text length. It is int.MaxValue, meaning unbounded, unless a
		/// simple type supplies a limit; later rules override earlier ones.
		/// </summary>
		public static int GetSchemaElementMaxLength(XmlSchemaElement schemaElement)
		{
			var toRet = int.MaxValue;

			var schemaElementSimpleType = CheckSchemaSimpleType(schemaElement);			

			if (schemaElementSimpleType != null)
			{
				// Arrays
				var arraySize = GetSchemaAttribute(schemaElement, "Lanlara:ArraySize", null);
				if (!string.IsNullOrEmpty(arraySize))
				{
					// Lanlara:ArraySize is "count|length". For "4|10" the result is (10+1)*4 = 44,
					// one extra character per item. Non-numeric parts make Convert.ToInt32 throw.
					string[] itemList = arraySize.Split('|');
					if (itemList.Length >= 2)
					{
						var count = System.Convert.ToInt32(itemList[0]);
						var length = System.Convert.ToInt32(itemList[1]);
						toRet = (length + 1) * count;
					}
				}

				long minLengthValue, maxLengthValue, minInclusiveValue, maxInclusiveValue;
				GetMinMaxLengthValues(schemaElement, out minLengthValue, out maxLengthValue, out minInclusiveValue, out maxInclusiveValue);
				// int.MaxValue is taken here to mean no maxLength facet. An explicit
				// maxLength overrides the ArraySize result computed above, and the fixed widths in
				// the switch below override both.
				if (maxLengthValue != int.MaxValue)
					toRet = (int)maxLengthValue;
				
				// Type names are compared in lower case, so System.Int32 becomes "system.int32".
				var toConvertType = schemaElementSimpleType.Datatype.ValueType.ToString().ToLower();
				var isHex = GetSchemaAttribute(schemaElement, "Lanlara:SaveAsHex", false);

				// Drop-down enums become unbounded. Hex or index enums are sized as int32, and
				// other enums get an empty type name that matches no width below.
				if (IsEnum(schemaElement))
				{
					if (GetSchemaAttribute(schemaElement, "Lanlara:ChoiceDropDown", false))
						toRet = int.MaxValue;
					else if (isHex || GetSchemaAttribute(schemaElement, "Lanlara:SaveAsIndex", false))
						toConvertType = "system.int32";
					else toConvertType = "";
				}
				
				// A Lanlara:Converter attribute keeps whatever length was set above, because the
				// converted text width is not fixed.
				if ( GetSchemaAttribute(schemaElement, "Lanlara:Converter", null) == null)
				{
					if (IsIntType(schemaElementSimpleType.Datatype.ValueType) || isHex)
					{
						switch (toConvertType)
						{
							// Widths fit the longest text form of each type: 18446744073709551615
							// has 20 digits, -2147483648 has 11 characters, -32768 has 6 and -128
							// has 4. Types not listed keep the earlier length.
							case "system.uint64":
								toRet = 20;
								break;
							case "system.int32":
								toRet = 11;
								break;
							case "system.uint32":
								toRet = 11;
								break;
							case "system.int16":
								toRet = 6;
								break;
							case "system.uint16":
								toRet = 6;
								break;
							case "system.sbyte":
								toRet = 4;
								break;
							case "system.datetime":
								toRet = 32;
								break;
						}
					}
				}
			}
			return toRet;
		}

		private static bool IsTable(XmlSchemaElement nodeSchema)
		{
			return nodeSchema.IsTable();
		}

		private static bool IsTableNode(XmlSchemaElement nodeSchema)
		{
			return nodeSchema.IsTableNode();
		}

		/// <summary>
		/// Builds one column list per table schema for every dictionary under the root element. The
		/// same schema element appearing for two dictionaries makes Add throw, since nothing
		/// catches it here.
		/// </summary>
		public static Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> GetDatabaseColumnsForSchema(XmlSchema schema)
		{
			Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> toRet = new Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>>();

			XmlSchemaElement root = (XmlSchemaElement)schema.Items[0];

			var rootChildren = GetSchemaChildren(root);
			foreach (XmlSchemaObject item in rootChildren)
			{
				var element = (XmlSchemaElement)(item);
				var map = GetRecordColumnsWithLength(element);
				foreach(var pair in map) {
					toRet.Add(pair.Key, pair.Value);
				}
			}

            return toRet;
        }

		private static List<Pair<XmlSchemaElement, string>> GetRecordColumnsHelper(XmlSchemaElement nodeSchema, bool needParent, XmlSchemaElement parentSchema)
		{
			return XmlSchemaElementUtils.GetRecordColumnsHelper(nodeSchema, needParent, parentSchema);
		}

		/// <summary>
		/// Maps each table-bearing schema element to its columns as (name, max length, schema
		/// default) tuples; non-simple columns get int.MaxValue.
		/// </summary>
		public static Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> GetRecordColumnsWithLength(XmlSchemaElement dictionarySchema)
		{
			Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> toRet = new Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>>();
            Dictionary<XmlSchemaElement, List<Pair<XmlSchemaElement, string>>> dictNodeInfo = new Dictionary<XmlSchemaElement, List<Pair<XmlSchemaElement, string>>>();

			var record = GetDictionaryRecordSchema(dictionarySchema);
			
			// A table contributes its record's columns under the table element itself, with no
			// parent schema.
			if(IsTable(dictionarySchema))
			{
				var nodeInfo = new List<Pair<XmlSchemaElement, string>>(GetRecordColumnsHelper(record, false, null));
				dictNodeInfo.Add(dictionarySchema, nodeInfo);
			}
			else
			{
				// Each sub-dictionary gets its record's columns, passing the sub-dictionary as the
				// parent schema.
				var subDictsCollection = GetSubDictionariesStatic(dictionarySchema);
				foreach (var subDict in subDictsCollection)
				{
					var subRecord = GetDictionaryRecordSchema(subDict);

					var nodeInfo = new List<Pair<XmlSchemaElement, string>>(GetRecordColumnsHelper(subRecord, false, subDict));
					dictNodeInfo.Add(subDict, nodeInfo);
				}
				
				// The dictionary's own columns are read from the dictionary schema rather than its
				// record, and only when it is not already one of its own sub-dictionaries.
				if (!dictNodeInfo.ContainsKey(dictionarySchema)) {
					var nodeInfo = new List<Pair<XmlSchemaElement, string>>(GetRecordColumnsHelper(dictionarySchema, false, null));
					dictNodeInfo.Add (dictionarySchema, nodeInfo);
				}
			}
			
			foreach (var keyPair in dictNodeInfo)
			{
				var columnsList = new UniqueList<Tuple<string, int, string>>();
                
                toRet.Add(keyPair.Key, columnsList);
				foreach (var valuePair in keyPair.Value)
				{
					var columnName = valuePair.Second;
					string defaultValueWithinSchema = valuePair.First.DefaultValue;
					
					columnsList.Add(CheckSchemaSimpleType(valuePair.First) != null ? new Tuple<string, int, string>(columnName, GetSchemaElementMaxLength(valuePair.First), defaultValueWithinSchema) : new Tuple<string, int, string>(columnName, int.MaxValue, defaultValueWithinSchema));
				}
			}

			return toRet;
		}

		public static Dictionary<XmlSchemaElement, List<string>> GetRecordColumns(XmlSchemaElement dictionarySchema)
		{
			return dictionarySchema.GetRecordColumns();
		}
    }
}
