/*
 * Turns schema-described XML nodes into flat database records and link lists for saving, and
 * rebuilds XML nodes from stored records. To get columns, FillRecordColumns walks a record node
 * with FillRecordColumnsHelper. Its list overload uses GetAllTables to find table nodes and makes
 * one ConfigDBRecord per row, giving rows without an anchor a new one.
 * GetTablesNodesInDictionaryNode gathers the anchors of nested table rows and reference arrays,
 * which GetLinksInfos turns into link-table entries; PrepareRecordForSaving runs these steps for
 * one node. The custom-scheme loaders unpack a zipped schema named by the Lanlara:PublisherParams
 * schema attribute into a temp folder and load it.
 */
namespace Lanlara.Xml
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using System.Xml.Schema;

	using ICSharpCode.SharpZipLib.Zip;

	using Lanlara.DB;
	using Lanlara.LogRoute;
	using Lanlara.Xml;
	using Lanlara.XMl;

	public partial class XmlWithSchemaDocument
	{
		#region Helpers
		/// <summary>
		/// Turns the direct children of node into column name/value pairs for one record. Children
		/// that are simple-typed or carry Lanlara:AnchorRef become columns. Complex children that
		/// count as a table-like complex type and are not reference arrays are flattened into the
		/// same list by recursion. With addParent false the plain schema name is the column name;
		/// nested columns are named by Util.GetColumnName from the child, node and parentSchema
		/// names.
		/// </summary>
		private static List<Pair<string, string>> FillRecordColumnsHelper(XmlNodeCM node, XmlSchemaElement nodeSchema, bool addParent, XmlSchemaElement parentSchema, bool checkEnumValues)
		{
			List<Pair<string, string>> list = new List<Pair<string, string>>();

			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					XmlSchemaElement childSchema = GetImmediateSchemaChildByName(nodeSchema, child.Name);
				 
					// Columns hold the inner text, except that for an anchor reference they hold
					// the string form of the referenced anchor.
					if (CheckSchemaSimpleType(childSchema) != null || GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null) != null)
					{
						string value = child.InnerText;
						if (GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null) != null)
						{
							CAnchor anchor = child.AnchorRef;
							value = anchor.ToString();
						}
						else if (checkEnumValues)
						{
							bool saveAsIndex = GetSchemaAttribute(childSchema, "Lanlara:SaveAsIndex", false);
							bool saveAsHex = GetSchemaAttribute(childSchema, "Lanlara:SaveAsHex", false);
							bool isChoice = GetSchemaAttribute(childSchema, "Lanlara:ChoiceDropDown", false);

							// An enum name is converted only when it is saved as index or hex, is
							// not a choice drop-down and is not already all digits. All returns
							// true on an empty string, so an empty value is left as it is. A name
							// GetEnumerationValue does not find falls back to the schema default,
							// and then to an empty string.
							if (IsEnum(childSchema) && (saveAsIndex || saveAsHex) && !isChoice && !value.All(c => Char.IsDigit(c)))
							{
								string resultValue = GetEnumerationValue(value, childSchema) ?? childSchema.DefaultValue;
								resultValue = resultValue ?? String.Empty;
								value = resultValue;
							}
						}

						// Values longer than the schema's maximum length are cut, so with a
						// maximum of 5 the value "ABCDEFG" is stored as "ABCDE".
						int length = GetSchemaElementMaxLength(childSchema);
						if (value.Length > length)
						{
							value = value.Remove(length);
						}
						list.Add(new Pair<string, string>(addParent ? Util.GetColumnName(childSchema.Name, nodeSchema.Name, parentSchema != null ? parentSchema.Name : null) : childSchema.Name, value));
					}
					else if (childSchema.IsComplexTypeForTable() && !IsRefsArray(childSchema))
					{
						// The nested call gets nodeSchema as its parent name source only when
						// nodeSchema is plain structure. When nodeSchema is a table node, table or
						// dictionary, null is passed instead, so that name is left out of the
						// grandchildren's column names.
						list.AddRange(FillRecordColumnsHelper(child, childSchema, true, XmlSchemaElementUtils.IsTableNode(nodeSchema) || 
                                                                                             XmlSchemaElementUtils.IsTable(nodeSchema) ||
							                                                                 XmlSchemaElementUtils.IsDictionary(nodeSchema) ? null : nodeSchema, checkEnumValues));
					}
				}
			}

			return list;
		}
		#endregion

		/// <summary>
		/// Fills the columns of an existing record. Any failure is logged and thrown on, so that a
		/// partly filled record is not saved.
		/// </summary>
		public static void FillRecordColumns(XmlNodeCM node, XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord, bool checkEnumValues = false)
		{
			try
			{
				List<Pair<string, string>> list = new List<Pair<string, string>>();
				XmlSchemaElement parent = GetSchemaParent(nodeSchema);

				// A node whose schema parent is a table is a row and is filled with its own
				// schema.
				if (IsTable(parent))
				{
					list.AddRange(FillRecordColumnsHelper(node, nodeSchema, false, null, checkEnumValues));
				}
				else
				{
					// A node without a record anchor is filled with the given schema.
					if (GetRecordAnchor(node, true).IsEmpty())
					{
						list.AddRange(FillRecordColumnsHelper(node, nodeSchema, false, null, checkEnumValues));
					}
					else
					{
						// For an anchored node, the first sub-dictionary whose record schema has
						// the node's name supplies both the schema and the record's table name. If
						// none matches, nodeSchema and tableName stay as given.
						List<XmlSchemaElement> dictionary = GetSubDictionariesStatic(parent);
						foreach (XmlSchemaElement subdict in dictionary)
						{
							XmlSchemaElement recordSchema = GetDictionaryRecordSchema(subdict);
							if (recordSchema.Name == node.Name)
							{
								nodeSchema = recordSchema;
								dbRecord.tableName = subdict.Name;
								break;
							}
						}
						list.AddRange(FillRecordColumnsHelper(node, nodeSchema, false, null, checkEnumValues));
					}
				}

				foreach (Pair<string, string> pair in list)
				{
					// A duplicate column name makes Add throw, and the catch below logs it and
					// throws it on to the caller.
					dbRecord.columns.Add(pair.First, pair.Second);
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				throw;
			}
		}

		/// <summary>
		/// Returns one record per row of every table node that GetAllTables finds under node. Each
		/// record's Id is the row's anchor and its table name is the table node's name; the first
		/// overload may overwrite that name. Rows without an anchor get a new one written into the
		/// XML, so node is changed by this call.
		/// </summary>
		public static List<ConfigDBRecord> FillRecordColumns(XmlNodeCM node, XmlSchemaElement nodeSchema, bool needXml, bool checkEnumValues = false)
		{
			List<ConfigDBRecord> list = new List<ConfigDBRecord>();
			Dictionary<XmlNodeCM, XmlSchemaElement> tables = GetAllTables(node, nodeSchema);

			foreach (KeyValuePair<XmlNodeCM, XmlSchemaElement> pair in tables)
			{
				// GetAllTables also returns dictionary nodes, so only entries whose schema is a
				// table and that have rows are turned into records.
				if (pair.Key.HasChildNodes && IsTable(pair.Value))
				{
					foreach (XmlNodeCM child in pair.Key.ChildNodes)
					{
						XmlSchemaElement schema = GetImmediateSchemaChildByName(pair.Value, child.Name);
						ConfigDBRecord rec = new ConfigDBRecord { Id = GetRecordAnchor(child, true), tableName = pair.Key.Name };
						if (rec.Id.IsEmpty())
						{
							rec.Id = CAnchor.CreateNew();
							SetRecordAnchor(child, rec.Id);
						}
						// When needXml is set, the XML is captured after a new anchor is set, so
						// it contains that anchor.
						rec.xml = needXml ? child.OuterXml : null;
						FillRecordColumns(child, schema, rec, checkEnumValues);
						list.Add(rec);
					}
				}
			}
			return list;
		}

		public static UniqueList<Pair<XmlSchemaElement, XmlSchemaElement>> GetSubTablesInDictionary(XmlSchemaElement nodeSchema, XmlSchemaElement prevDictSchema)
		{
			return XmlSchemaElementUtils.GetSubTablesInDictionary(nodeSchema, prevDictSchema);
		}

		public static bool IsSubDictionary(XmlSchemaElement nodeSchema, bool isNormalSubdictionary = false)
		{
			return XmlSchemaElementUtils.IsSubDictionary(nodeSchema, isNormalSubdictionary);
		}

		public static bool IsRefsArrayNode(XmlSchemaElement nodeSchema)
		{
			return XmlSchemaElementUtils.IsRefsArrayNode(nodeSchema);
		}

		/// <summary>
		/// Adds to list, keyed by an owner node, the anchors of linked records found under node.
		/// Each value pairs the owner's schema with a map from linked table schema to anchors.
		/// prevDictNode is the owner used for table rows met under node. Rows and plain children
		/// pass themselves down as the next owner, while anchor references are not entered.
		/// Repeated owners and tables share one entry, because each key is added only once.
		/// </summary>
		public static void GetTablesNodesInDictionaryNode(XmlNodeCM node, XmlSchemaElement nodeSchema, XmlNodeCM prevDictNode, XmlSchemaElement prevDictNodeSchema, Dictionary<XmlNodeCM, Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>> list)
		{
			if (node.HasChildNodes)
			{
				foreach (XmlNodeCM child in node.ChildNodes)
				{
					XmlSchemaElement childSchema = GetImmediateSchemaChildByName(nodeSchema, child.Name);
					// A table row adds its non-empty anchor under its owner and the table schema
					// nodeSchema. The row then becomes the owner of any tables nested in it.
					if (XmlSchemaElementUtils.IsTableNode(childSchema, nodeSchema))
					{
						if (!list.ContainsKey(prevDictNode))
						{
							list.Add(prevDictNode, new Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>(prevDictNodeSchema, new Dictionary<XmlSchemaElement, List<CAnchor>>()));
						}

						if (!list[prevDictNode].Second.ContainsKey(nodeSchema))
						{
							list[prevDictNode].Second.Add(nodeSchema, new List<CAnchor>());
						}
						CAnchor anchor = GetRecordAnchor(child, true);
						if (!anchor.IsEmpty())
						{
							list[prevDictNode].Second[nodeSchema].Add(anchor);
						}

						if (GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null) == null)
						{
							GetTablesNodesInDictionaryNode(child, childSchema, child, childSchema, list);
						}
					}
					else if (XmlSchemaElementUtils.IsRefsArray(childSchema))
					{
						XmlSchemaElement recordSchema = GetDictionaryRecordSchema(childSchema);
						if (recordSchema != null)
						{
							XmlSchemaElement dict = GetReferencedDictionary(recordSchema);
							if (child.HasChildNodes)
							{
								if (!list.ContainsKey(child))
								{
									list.Add(child, new Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>(childSchema, new Dictionary<XmlSchemaElement, List<CAnchor>>()));
								}
								if (!list[child].Second.ContainsKey(dict))
								{
									list[child].Second.Add(dict, new List<CAnchor>());
								}
								foreach (XmlNodeCM ch in child.ChildNodes)
								{
									CAnchor anchor = GetRecordAnchorRef(ch, false);
									if (!anchor.IsEmpty())
									{
										list[child].Second[dict].Add(anchor);
									}
								}
							}
						} 
					}
					else if (GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null) == null)
					{
						GetTablesNodesInDictionaryNode(child, childSchema, node, nodeSchema, list);
					}
				}
			}
			else
			{
				// A table with no rows still registers its owner, and also the table itself when
				// it has a record schema, so it appears with an empty anchor list.
				if (XmlSchemaElementUtils.IsTable(nodeSchema))
				{
					if (!list.ContainsKey(prevDictNode))
					{
						list.Add(prevDictNode, new Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>(prevDictNodeSchema, new Dictionary<XmlSchemaElement, List<CAnchor>>()));
					}

					XmlSchemaElement recordSchema = GetDictionaryRecordSchema(nodeSchema);
					if (recordSchema != null)
					{
						if (!list[prevDictNode].Second.ContainsKey(nodeSchema))
						{
							list[prevDictNode].Second.Add(nodeSchema, new List<CAnchor>());
						}
					}
				}
			}
		}

		/// <summary>
		/// Depth-first search for schema elements that have a sub-dictionary node as a direct
		/// child; the element itself is added, not the child. Once such a child is found, the
		/// element's remaining children are skipped. Children before the match are still searched.
		/// </summary>
		public static List<XmlSchemaElement> GetSubDictionariesStatic(XmlSchemaElement dictionary)
		{
			List<XmlSchemaElement> list = new List<XmlSchemaElement>();
			XmlSchemaObjectCollection collection = GetSchemaChildren(dictionary);
			if (collection != null)
			{
				foreach (XmlSchemaElement child in collection)
				{
					if (child.IsSubDictionaryNode())
					{
						list.Add(dictionary);
						break;
					}
					list.AddRange(GetSubDictionariesStatic(child));
				}
			}
			return list;
		}

		/// <summary>
		/// Maps each element under dictionary, and dictionary itself, to its schema when it has a
		/// child that is a sub-dictionary or reference-array node relative to it. Children are
		/// matched to schemas by name; non-element nodes and names the schema lacks are skipped.
		/// </summary>
		public static Dictionary<XmlNodeCM, XmlSchemaElement> GetAllTables(XmlNodeCM dictionary, XmlSchemaElement dictionarySchema)
		{
			Dictionary<XmlNodeCM, XmlSchemaElement> list = new Dictionary<XmlNodeCM, XmlSchemaElement>();
			if (dictionary.HasChildNodes)
			{
				Dictionary<string, XmlSchemaElement> childSchemas = dictionarySchema.GetSchemaChildrenDictionary();
				if (childSchemas.Count > 0)
				{
					XmlSchemaElement childSchema = null;
					foreach (XmlNodeCM child in dictionary.ChildNodes)
					{
						if (child.NodeType == XmlNodeType.Element && childSchemas.TryGetValue(child.Name, out childSchema))
						{
							if (childSchema.IsSubDictionaryNode(dictionarySchema) || childSchema.IsRefsArrayNode(dictionarySchema))
							{
								if (!list.ContainsKey(dictionary))
								{
									list.Add(dictionary, dictionarySchema);
								}
							}

							// Recursion stops at anchor references and at nodes whose first child
							// is not an element, such as text-only values.
							if (String.IsNullOrEmpty(GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null)) && child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
							{
								Util.AddRange(list, GetAllTables(child, childSchema));
							}
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Each owner found by GetTablesNodesInDictionaryNode yields one LinkInfo per linked table.
		/// The link table is named by DatabaseUtil.GetTablesLinksTableName from the owner and
		/// linked table names, and the entry carries the owner's anchor and the linked anchors.
		/// </summary>
		private static List<LinkInfo> GetLinksInfosHelper(XmlNodeCM node, XmlSchemaElement nodeSchema, XmlSchemaElement nodeSchemaParent)
		{
			List<LinkInfo> list = new List<LinkInfo>();

			Dictionary<XmlNodeCM, Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>> tableslist = new Dictionary<XmlNodeCM, Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>>();
			GetTablesNodesInDictionaryNode(node, nodeSchema, node, nodeSchema, tableslist);

			foreach (KeyValuePair<XmlNodeCM, Pair<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>> pair in tableslist) 
			{
				CAnchor rec = GetRecordAnchor(pair.Key);
				string ownerTableName = pair.Value.First.Name;
				// When the owner schema is a table, the link is named after nodeSchemaParent
				// instead of the table.
				if (IsTable(pair.Value.First))
				{
					ownerTableName = nodeSchemaParent.Name;
				}
				if (ownerTableName != null)
				{
					foreach (KeyValuePair<XmlSchemaElement, List<CAnchor>> linkedTable in pair.Value.Second)
					{
						String tableName = linkedTable.Key.Name;
						if (tableName != null)
						{
							list.Add(new LinkInfo(DatabaseUtil.GetTablesLinksTableName(ownerTableName, tableName), rec, linkedTable.Value));
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Wraps the links of node in one LinksInfo that carries the node's own anchor and
		/// nodeSchemaParent's name.
		/// </summary>
		public static LinksInfo GetLinksInfos(XmlNodeCM node, XmlSchemaElement nodeSchema, XmlSchemaElement nodeSchemaParent)
		{
			LinksInfo links = new LinksInfo(GetRecordAnchor(node), nodeSchemaParent.Name);
			links.Links.AddRange(GetLinksInfosHelper(node, nodeSchema, nodeSchemaParent));
			return links;
		}

		public static XmlNodeCM LoadXml(ConfigDBRecordBase record, XmlSchemaElement nodeSchema, DatabaseWrapper database, XmlDocumentCM doc = null)
		{
			// The same method group is bound to two delegate types, so C# picks for each the
			// LoadNodesLinkedBy2 overload whose signature fits.
			return LoadXml(record, nodeSchema, new CreateXmlNodeCMWrapper.LoadNodesAnchorsLinkedBy2Handler(database.LoadNodesLinkedBy2), new CreateXmlNodeCMWrapper.LoadNodesLinkedBy2Handler(database.LoadNodesLinkedBy2), doc);
		}

		/// <summary>
		/// Loads the given record into a new XmlDocumentCM and returns the first node built from
		/// it. Schema caches are copied from doc when one is given. The result is null when nothing
		/// loads or when an exception occurs; exceptions are logged, not thrown.
		/// </summary>
		public static XmlNodeCM LoadXml(ConfigDBRecordBase record, XmlSchemaElement nodeSchema, CreateXmlNodeCMWrapper.LoadNodesAnchorsLinkedBy2Handler LoadNodesAnchorsLinkedBy2, CreateXmlNodeCMWrapper.LoadNodesLinkedBy2Handler LoadNodesLinkedBy2, XmlDocumentCM doc = null)
		{
			XmlNodeCM result = null;
			try
			{
				XmlDocumentCM xmlDocumentCM = new XmlDocumentCM();
				if (doc != null)
				{
					xmlDocumentCM.CopySchemaCaches(doc);
				}
				List<XmlNodeCM> results = new List<XmlNodeCM>();
				CreateXmlNodeCMWrapper xmlNodeCMWrapper = new CreateXmlNodeCMWrapper(xmlDocumentCM, new List<ConfigDBRecordBase> { record }, nodeSchema, null, 0, LoadNodesAnchorsLinkedBy2, LoadNodesLinkedBy2);
				List<XmlNodeCM> loadedNodes = xmlNodeCMWrapper.LoadNodes(true);
				if (loadedNodes.Count > 0)
				{
					results.Add(loadedNodes[0]);
				}
				result = (results.Count > 0) ? results[0] : null;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return result;
		}

		public static List<XmlNodeCM> LoadXml(List<ConfigDBRecordBase> records, XmlSchemaElement nodeSchema, DatabaseWrapper database, XmlDocumentCM doc = null)
		{
			return LoadXml(records, nodeSchema, new CreateXmlNodeCMWrapper.LoadNodesAnchorsLinkedBy2Handler(database.LoadNodesLinkedBy2), new CreateXmlNodeCMWrapper.LoadNodesLinkedBy2Handler(database.LoadNodesLinkedBy2), doc);
		}

		/// <summary>
		/// Same as the single-record overload, but it returns every loaded node. The list is filled
		/// only after LoadNodes returns, so on an exception the result is empty.
		/// </summary>
		public static List<XmlNodeCM> LoadXml(List<ConfigDBRecordBase> records, XmlSchemaElement nodeSchema, CreateXmlNodeCMWrapper.LoadNodesAnchorsLinkedBy2Handler LoadNodesAnchorsLinkedBy2, CreateXmlNodeCMWrapper.LoadNodesLinkedBy2Handler LoadNodesLinkedBy2, XmlDocumentCM doc = null)
		{
			List<XmlNodeCM> list = new List<XmlNodeCM>();
			try
			{
				XmlDocumentCM xdoc = new XmlDocumentCM();
				if (doc != null)
				{
					xdoc.CopySchemaCaches(doc);
				}
				CreateXmlNodeCMWrapper xmlNodeCMWrapper = new CreateXmlNodeCMWrapper(xdoc, records, nodeSchema, null, 0, LoadNodesAnchorsLinkedBy2, LoadNodesLinkedBy2);
				list.AddRange(xmlNodeCMWrapper.LoadNodes(true));
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return list;
		}

		private static XmlSchemaElement GetReferencedDictionary(XmlSchemaElement nodeSchema)
		{
			return XmlSchemaElementUtils.GetReferencedDictionary(nodeSchema);
		}

		/// <summary>
		/// Depth-first search for the first schema element named name; it returns that element as
		/// Second and its parent as First. Children for which CheckRecurseElementType is true are
		/// matched by name but not searched into. When nothing matches, both halves are null, never
		/// the pair itself.
		/// </summary>
		public static Pair<XmlSchemaElement, XmlSchemaElement> GetSchemaChildAndParentByName(XmlSchemaElement schema, String name)
		{
			ICollection collection = GetSchemaChildren(schema);
			if (collection != null)
			{
				foreach (XmlSchemaElement child in collection)
				{
					if (child.Name == name)
					{
						return new Pair<XmlSchemaElement, XmlSchemaElement>(schema, child);
					}
					if (!CheckRecurseElementType(child))
					{
						Pair<XmlSchemaElement, XmlSchemaElement> existedChild = GetSchemaChildAndParentByName(child, name);
						if (existedChild.Second != null)
						{
							return existedChild;
						}
					}
				}
			}
			return new Pair<XmlSchemaElement, XmlSchemaElement>(null, null);
		}

		public static XmlSchemaElement GetDictionaryRecordSchema(XmlSchemaElement dictionarySchema)
		{
			return XmlSchemaElementUtils.GetDictionaryRecordSchema(dictionarySchema);
		}

		/// <summary>
		/// Fills rec for saving from savingNode. A record without an Id uses dictSchema as both the
		/// schema and its parent. Otherwise the node's schema and parent are found by name inside
		/// dictSchema. Additional columns and references are always collected, and column records
		/// are built only when the node is not stored as XML.
		/// </summary>
		public static void PrepareRecordForSaving(XmlNodeCM savingNode, XmlSchemaElement nodeSchema, XmlSchemaElement dictSchema, ConfigDBRecord rec, List<ConfigDBRecord> records, List<LinksInfo> links, List<ReferencesInfo> refsInfo, bool isStoreAsXml, bool isSaveBothXmlNonXml)
		{
			Pair<XmlSchemaElement, XmlSchemaElement> childSchema = rec.Id.IsEmpty() ? new Pair<XmlSchemaElement, XmlSchemaElement>(dictSchema, dictSchema) : GetSchemaChildAndParentByName(dictSchema, savingNode.Name);

			if (!isStoreAsXml)
			{
				rec.columns.Clear();
				FillRecordColumns(savingNode, childSchema.Second, rec, false);
				if (!rec.Id.IsEmpty())
				{
					// For an anchored record the table name is taken from the schema parent,
					// replacing any name FillRecordColumns set.
					rec.tableName = childSchema.First.Name;
				}
			}
			FillAdditionalColumns(savingNode, nodeSchema, rec);
 
			if (refsInfo != null)
			{
				ReferencesInfo refinf = GetReferencesInfo(savingNode, nodeSchema);
				if (refinf != null)
				{
					refsInfo.Add(refinf);
				}
			}
 
			if (!isStoreAsXml && !rec.Id.IsEmpty())
			{
				if (records != null)
				{
					// Nested table rows become extra records, with their XML when
					// isSaveBothXmlNonXml is set. Their links are added to links.
					records.AddRange(FillRecordColumns(savingNode, childSchema.Second, isSaveBothXmlNonXml, false));
				}
				if (links != null)
				{
					links.Add(GetLinksInfos(savingNode, childSchema.Second, childSchema.First));
				}
			}
			// This runs after the nested rows were given any new anchors, so the stored XML
			// contains them.
			rec.xml = isStoreAsXml || isSaveBothXmlNonXml ? savingNode.OuterXml : null;
		}

		/// <summary>
		/// The Lanlara:PublisherParams value is split as "parameter|schema file": the first part
		/// names the zip loaded from DBConnection, the second the schema inside it. Every file in
		/// the zip is written to tempFolder under its file name alone, with folders dropped.
		/// tempFolder is joined by plain concatenation, so it needs a trailing separator. Returns
		/// null when the attribute is absent or on any logged failure.
		/// </summary>
		public XmlWithSchemaDocument LoadCustomSchemeParameter(XmlNodeCM xmlNode, String tempFolder)
		{
			try
			{
				string customSchemeFileName = null;
				string parameterName = null;

				XmlSchemaElement nodeSchema = GetSchemaElement(xmlNode);
				string privateParamName = GetSchemaAttribute(nodeSchema, "Lanlara:PublisherParams", null);
				
				if (privateParamName != null)
				{
					string[] publisherInfo = privateParamName.Split(new Char[] { '|' });
					if (publisherInfo.Length > 1)
					{
						customSchemeFileName = publisherInfo[1];
						parameterName = publisherInfo[0];
					}

					byte[] bytes = DBConnection.LoadFile(parameterName);

					using (ZipFile zip = new ZipFile(new System.IO.MemoryStream(bytes)))
					{
						for (int i = 0; i < zip.Count; i++)
						{
							ZipEntry entry = zip[i];
							if (entry.IsFile && entry.CanDecompress)
							{
								using (System.IO.BinaryReader reader = new System.IO.BinaryReader(zip.GetInputStream(entry)))
								{
									string filePath = String.Format("{0}{1}", tempFolder, System.IO.Path.GetFileName(entry.Name));
									using (System.IO.BinaryWriter schemaFile = new System.IO.BinaryWriter(System.IO.File.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
									{
										// Each entry is read in one call of entry.Size bytes, cast
										// to int.
										schemaFile.Write(reader.ReadBytes((int)entry.Size));
									}
								}
							}
						}
					}

					XmlSchema customSchema = LoadSchema(String.Concat(tempFolder, customSchemeFileName));
					XmlWithSchemaDocument xmlCustomScheme;
					// An empty node gets a new document for the schema saved as CustomScheme.xml.
					// Otherwise the node text is hex-decoded and written to that file as it is.
					if (String.IsNullOrEmpty(xmlNode.InnerText))
					{
						xmlCustomScheme = new XmlWithSchemaDocument(customSchema, false, false, null, DBConnection);
						xmlCustomScheme.Save(String.Concat(tempFolder, "CustomScheme.xml"), true);
					}
					else
					{
						byte[] bytesXml = HexCoder.FromHexToByte(xmlNode.InnerText);
						string filePathXml = String.Format("{0}{1}", tempFolder, "CustomScheme.xml");
						using (System.IO.BinaryWriter customSchemeWriter = new System.IO.BinaryWriter(System.IO.File.Open(filePathXml, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
						{
							customSchemeWriter.Write(bytesXml);
						}
					}

					// Both branches leave CustomScheme.xml on disk, and the document is always
					// rebuilt from that file with XmlPath pointing at it.
					XmlDocumentCM document = new XmlDocumentCM();
					document.Load(String.Concat(tempFolder, "CustomScheme.xml"));
					xmlCustomScheme = new XmlWithSchemaDocument(customSchema, false, false, null, DBConnection);
					xmlCustomScheme.Create(document, customSchema);
					xmlCustomScheme.XmlPath = String.Concat(tempFolder, "CustomScheme.xml");
					return xmlCustomScheme;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return null;
		}

		/// <summary>
		/// Does what the zip-reading overload does, but uses the given schema instead of unpacking
		/// one. It still returns null when the node's schema has no Lanlara:PublisherParams
		/// attribute.
		/// </summary>
		public XmlWithSchemaDocument LoadCustomSchemeParameter(XmlNodeCM xmlNode, XmlSchema customSchema, String tempFolder)
		{
			try
			{
				XmlSchemaElement nodeSchema = GetSchemaElement(xmlNode);
				string privateParamName = GetSchemaAttribute(nodeSchema, "Lanlara:PublisherParams", null);

				if (privateParamName != null)
				{
					XmlWithSchemaDocument xmlCustomScheme;
					if (String.IsNullOrEmpty(xmlNode.InnerText))
					{
						xmlCustomScheme = new XmlWithSchemaDocument(customSchema, false, false, null, DBConnection);
						xmlCustomScheme.Save(tempFolder + "CustomScheme.xml", true);
					}
					else
					{
						byte[] bytes = HexCoder.FromHexToByte(xmlNode.InnerText);
						string filePath = String.Format("{0}{1}", tempFolder, "CustomScheme.xml");
						using (System.IO.BinaryWriter customSchemeWriter = new System.IO.BinaryWriter(System.IO.File.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
						{
							customSchemeWriter.Write(bytes);
						}
					}
						
					{
						// The document is reloaded from the file that either branch wrote, so both
						// paths are parsed the same way.
						XmlDocumentCM document = new XmlDocumentCM();
						document.Load(tempFolder + "CustomScheme.xml");
						xmlCustomScheme = new XmlWithSchemaDocument(customSchema, false, false, null, DBConnection);
						xmlCustomScheme.Create(document, customSchema);
						xmlCustomScheme.XmlPath = String.Concat(tempFolder, "CustomScheme.xml");
						return xmlCustomScheme;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return null;
		}

		/// <summary>
		/// Unpacks the zip named in Lanlara:PublisherParams from dbConnection into tempFolder and
		/// returns only the schema file named there. It returns null when the attribute is absent
		/// or after a logged failure.
		/// </summary>
		public static XmlSchema LoadCustomScheme(XmlSchemaElement xmlNodeSchema, DatabaseWrapper dbConnection, string tempFolder)
		{
			try
			{
				string customSchemeFileName = null;
				string parameterName = null;

				string privateParamName = GetSchemaAttribute(xmlNodeSchema, "Lanlara:PublisherParams", null);
				if (privateParamName != null)
				{
					string[] publisherInfo = privateParamName.Split(new Char[] { '|' });
					if (publisherInfo.Length > 1)
					{
						customSchemeFileName = publisherInfo[1];
						parameterName = publisherInfo[0];
					}

					byte[] bytes = dbConnection.LoadFile(parameterName);

					using (ZipFile zip = new ZipFile(new System.IO.MemoryStream(bytes)))
					{
						for (int i = 0; i < zip.Count; i++ )
						{
							ZipEntry entry = zip[i];
							if (entry.IsFile && entry.CanDecompress)
							{
								using (System.IO.BinaryReader reader = new System.IO.BinaryReader(zip.GetInputStream(entry)))
								{
									string filePath = String.Format("{0}{1}", tempFolder, System.IO.Path.GetFileName(entry.Name));
									using (System.IO.BinaryWriter schemaFile = new System.IO.BinaryWriter(System.IO.File.Open(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write)))
									{
										schemaFile.Write(reader.ReadBytes((int)entry.Size));
									}
								}
							}
						}
					}
					return LoadSchema(String.Concat(tempFolder, customSchemeFileName));
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return null;
		}
	}
}
