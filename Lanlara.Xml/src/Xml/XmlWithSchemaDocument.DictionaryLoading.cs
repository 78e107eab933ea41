/*
 * Loads dictionary records from the database into this schema-driven XML document. There are two
 * public entry points: a load filtered by a list of record anchors, and a load of the whole
 * dictionary with optional date range, user, paging and sort. Each entry point first tries one
 * async query for the full node path and waits on a manual-reset event. If that query is skipped
 * or fails, it queries again per schema element (column group), or once for the whole element when
 * the database stores XML. All rows collected this way go to LoadDictionaryLoadConstructHelper,
 * which does four things: it turns rows with an empty Id into the dictionary's header content,
 * builds the record nodes, merges them into the dictionary and deletes duplicate rows in the
 * database. It then calls LoadDictionaryByFilterFromDB recursively for subdictionaries kept in
 * their own database tables.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Xml.XPath;
using Lanlara;
using Lanlara.LogRoute;
using Lanlara.ConfigMaster;
using Lanlara.ResourceLibrary;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Data.Odbc;
using System.Security.Cryptography.X509Certificates;
#endregion

namespace Lanlara.Xml
{
	using Lanlara.DB;
	using System.IO.Compression;

   partial class XmlWithSchemaDocument
	{
		/// <summary>
		/// Загружает по частям содержимое указанного словаря. Предназначен для больших словарей, все содержимое которых после загрузки того потребуется.
		/// </summary>
		/// <param name="nodeDictionary">Строится из НДА. Если пришел список для конкретного НДА, то первым идет id НДА Const.Empty</param>
		/// <param name="loadSubdictionariesFromTables">Не достаются ли подсловари, перечисленные в схеме с map-атрибутом,</param>
   public void LoadDictionaryByFilterFromDB(XmlNodeCM nodeDictionary, List<CAnchor> filteredNodes, 
				                                 bool loadSubdictionariesFromTables = true, bool clearRecords = false, bool loadIdentityOnly = false)
   {
      // Passes null for the cleared-flags map, so LoadDictionaryLoadConstructHelper creates a
      // fresh map for this call.
      LoadDictionaryByFilterFromDB(nodeDictionary, filteredNodes, loadSubdictionariesFromTables, clearRecords, loadIdentityOnly, null);
   }

   protected void LoadDictionaryByFilterFromDB(XmlNodeCM nodeDictionary, List<CAnchor> filteredNodes, 
				                                 bool loadSubdictionariesFromTables, bool clearRecords, bool loadIdentityOnly,
                                                 Dictionary<XmlSchemaElement, bool> subDictionariesClearedFlag)
   {
			XmlSchemaElement nodeDictionarySchema = GetSchemaElement(nodeDictionary);

			// в заголовке указан список тех нод, которые будут подгружены из БД
      List<XmlSchemaElement> subDictionaries = GetSubDictionaries(nodeDictionarySchema);
			// True when the schema lists exactly one subdictionary and it is the dictionary
			// itself. In that case the rows are the records themselves, and no header row is
			// expected.
			bool standaloneDictionary = subDictionaries.Count == 1 && nodeDictionary.Name == subDictionaries[0].Name;
			// Existing children are removed before the load when clearRecords is set or the
			// dictionary is not standalone. For a non-standalone dictionary an empty anchor is put
			// first in the caller's list, so the query also matches the row with an empty Id,
			// which the helper treats as the header row. The list is restored further down.
			if (clearRecords || !standaloneDictionary)
			{
				RemoveAllChildrenRecursivelyFromRootDictionary(nodeDictionary);
				if(!standaloneDictionary)
				    filteredNodes.Insert(0, CAnchor.Empty());
			}
			// Collects rows from every query of this call before any node is built.
			List<ConfigDBRecordBase> allrecords = new List<ConfigDBRecordBase>();			
			// One event is shared by all async queries. It is reset before each query and waited
			// on after it, so the queries run strictly one after another.
			using (EventWaitHandle h = new EventWaitHandle(false, EventResetMode.ManualReset))
			{
				// Stays true unless the single full-path query was started. When loadIdentityOnly
				// is set, that query is skipped and the per-element path below is always used.
				bool connectIsSevere = true;
				if (!loadIdentityOnly)
				{
					using (ListMarshalAsRef<ConfigDBRecordBase> records = new ListMarshalAsRef<ConfigDBRecordBase>())
					{
						h.Reset();
						string fullName = GetFullNodePath(nodeDictionarySchema);
						// When the async call returns false, the wait is skipped and the fallback
						// path below runs.
						if (database.LoadDictionaryByFilterAsync(fullName, filteredNodes, records, h))
						{
							h.WaitOne();
							allrecords.AddRange(records.list);
							connectIsSevere = false;
						}
					}
				}				
				if (connectIsSevere) //была проблема с сетью
				{
           Dictionary<XmlSchemaElement, List<string>> columns;

           // With column storage the query is split per schema element, each with its own column
           // list. With XML storage there is a single entry whose null column list stands for the
           // whole record.
           if (!database.IsStoreAsXml)
            columns = GetRecordColumns(GetSchemaElement(nodeDictionary));
           else
           {
            columns = new Dictionary<XmlSchemaElement, List<string>>
            {
             {nodeDictionarySchema, null}
            };
           }
           foreach (KeyValuePair<XmlSchemaElement, List<string>> n in columns)
           {
            using (ListMarshalAsRef<ConfigDBRecordBase> nrecords = new ListMarshalAsRef<ConfigDBRecordBase>())
            {
             h.Reset();

             // When there are several column groups, the dictionary's own element is queried only
             // for the empty anchor, which is the header row. Every other element uses
             // filteredNodes, which at this point already contains the inserted empty anchor for a
             // non-standalone dictionary.
             database.LoadDictionaryByFilterAsync(n.Key.Name,
                     (!database.IsStoreAsXml && columns.Count > 1 && n.Key.Name == nodeDictionarySchema.Name) ? (new List<CAnchor>() { CAnchor.Empty() }) : filteredNodes,
                loadIdentityOnly,
                n.Value, nrecords, h);
             h.WaitOne();
             allrecords.AddRange(nrecords.list);
            }
           }
				}
				// тут могут быть задублированные записи
				// поэтому удалять не вызывая схемо-документ не будем, костыль под MSSQL2000
				LoadDictionaryLoadConstructHelper(allrecords, nodeDictionary, true, loadSubdictionariesFromTables, loadIdentityOnly, subDictionariesClearedFlag);
			}

			// Removes the empty anchor inserted above, so the caller gets its list back unchanged.
			if(!standaloneDictionary)
				filteredNodes.RemoveAt(0);			

			try
			{
				// Runs only if some schema element under this dictionary carries the
				// Lanlara:DatabaseTable attribute.
				if (loadSubdictionariesFromTables && GetSchemaWithSchemaAttributeInternal(nodeDictionarySchema, "Lanlara:DatabaseTable", false).Count > 0)
				{
					var subDictionariesWithTables = GetSubDictionariesWithDatabaseTables(nodeDictionary);
					foreach (var subDictionary in subDictionariesWithTables)
					{
						List<CAnchor> currentList = new List<CAnchor>();
						// The anchors of the sub records now present in the tree become the filter
						// for the recursive load. Records without an anchor are skipped.
						foreach (XmlNodeCM subRecordNode in subDictionary.ChildNodes)
						{
							CAnchor currentId = GetRecordAnchor(subRecordNode, true);
							if (!currentId.IsEmpty())
							{
								currentList.Add(currentId);
							}
						}
						// Recurses with clearRecords set, so each subdictionary is emptied and
						// refilled from its own table. The flags map is passed on as received; it
						// is null when entered through the public overload.
						LoadDictionaryByFilterFromDB(subDictionary, currentList, true, true, loadIdentityOnly,
                          subDictionariesClearedFlag);
					}
				}
			}
			catch (Exception e)
			{
				// Errors in the subdictionary pass are logged and not rethrown; the records
				// already loaded stay in the tree.
				Log.Write(e);
			}
		}

		/// <summary>
		/// Загружает указанный словарь за один раз. Предназначен для спискового представления.
		/// </summary>
		/// <param name="nodeDictionary">Словарь</param>
		/// <param name="fromDate">Дата, начиная с которой</param>
		/// <param name="toDate">Дата, по которую</param>
		/// <param name="user">Пользователь, чьи документы</param>
		/// <param name="loadIdentityOnly">Загрузить только идентификатор нода в .xml.InnerText</param>
		public void LoadDictionaryFromDB(XmlNodeCM nodeDictionary, DateTime? fromDate = null, DateTime? toDate = null, string user = null, 
				int pageNumber = 0, int numberOfRecordsForPage = 0, bool deleteDuplicates = true, bool loadSubdictionariesFromTables = true, 
				DictionarySortType dictionarySort = DictionarySortType.None, bool loadIdentityOnly = false)
		{
			// Unlike the filtered load, this method always empties the dictionary before loading.
			RemoveAllChildrenRecursivelyFromRootDictionary(nodeDictionary);
			XmlSchemaElement nodeDictionarySchema = GetSchemaElement(nodeDictionary);
			using (EventWaitHandle h = new EventWaitHandle(false, EventResetMode.ManualReset))
			{
				List<ConfigDBRecordBase> allrecords = new List<ConfigDBRecordBase>();
				bool connectIsSevere = true;
				if (!loadIdentityOnly)
				{
					string fullName = GetFullNodePath(nodeDictionarySchema);
					using (ListMarshalAsRef<ConfigDBRecordBase> records = new ListMarshalAsRef<ConfigDBRecordBase>())
					{
						h.Reset();
						// The single-query path passes the date range, user, page number, page
						// size and sort order directly to the database.
						if (database.LoadDictionaryAsync(fullName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, records, h))
						{
							h.WaitOne();
							allrecords.AddRange(records.list);
							connectIsSevere = false;
						}
					}
				}

				if (connectIsSevere) //была проблема с сетью
				{
					Dictionary<XmlSchemaElement, List<string>> columns;

					if (!database.IsStoreAsXml)
						columns = GetRecordColumns(nodeDictionarySchema);
					else
					{
						columns = new Dictionary<XmlSchemaElement, List<string>>
                                    {
                                        {nodeDictionarySchema, null}
                                    };
					}
					foreach (var cols in columns)
					{
						using (ListMarshalAsRef<ConfigDBRecordBase> records = new ListMarshalAsRef<ConfigDBRecordBase>())
						{
							h.Reset();
							// Same header-row rule as the filtered load. With several column
							// groups, the dictionary's own element is read only for the empty
							// anchor, and the other elements are read with the date, user and
							// paging filters.
							if ((!database.IsStoreAsXml) && (columns.Count > 1) && (cols.Key.Name == nodeDictionarySchema.Name))
							{
								database.LoadDictionaryByFilterAsync(cols.Key.Name, new List<CAnchor> { CAnchor.Empty() }, loadIdentityOnly, cols.Value, records, h);
							}
							else
							{
								database.LoadDictionaryAsync(cols.Key.Name, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort,
									loadIdentityOnly, cols.Value, records, h);
							}
							h.WaitOne();
							allrecords.AddRange(records.list);
						}
					}
				}
				// Duplicate deletion is controlled by the caller here, whereas the filtered load
				// always passes true.
				LoadDictionaryLoadConstructHelper(allrecords, nodeDictionary, deleteDuplicates, loadSubdictionariesFromTables, loadIdentityOnly, null);
			}
		}

		/// <summary>
		/// Builds nodes from the collected rows in several passes: header rows first, then record
		/// nodes (grouped per subdictionary for column-stored non-normal dictionaries), then
		/// insertion into the dictionary, duplicate cleanup, and finally a recursive load of
		/// table-backed subdictionaries.
		/// </summary>
		private void LoadDictionaryLoadConstructHelper(List<ConfigDBRecordBase> records, XmlNodeCM nodeDictionary, bool deleteDuplicates,
				bool loadSubdictionariesFromTables, bool loadIdentityOnly, Dictionary<XmlSchemaElement, bool> subDictionariesClearedFlag)
		{
			XmlSchemaElement nodeDictionarySchema = GetSchemaElement(nodeDictionary);
			List<XmlSchemaElement> subDictionaries = new List<XmlSchemaElement>();
   // When no map is passed, a local one is created, so flags are shared only within this call.
   if(subDictionariesClearedFlag == null)
    subDictionariesClearedFlag = new Dictionary<XmlSchemaElement, bool>();
   
   //есть ли атрибут Lanlara:Standalone. Если да, то считаем данный словарь независимым
			bool standaloneDictionary = GetSchemaAttributeInternal(nodeDictionarySchema, "Lanlara:Standalone", false);
			Dictionary<string, CAnchor> identityToAnchor = new Dictionary<string, CAnchor>();
			List<CAnchor> listDuplicateAnchors = new List<CAnchor>();
			// Registers each subdictionary as not yet cleared, without overwriting a flag already
			// set by an earlier call that shares the map.
			if (!standaloneDictionary)
			{
				subDictionaries = GetSubDictionaries(nodeDictionarySchema);
    foreach (var subDict in subDictionaries)
    {
     if (!subDictionariesClearedFlag.ContainsKey(subDict))
      subDictionariesClearedFlag[subDict] = false;
    }
			}
			try
			{
				var children = GetSchemaChildren(nodeDictionarySchema);
				// The first child of the dictionary schema serves as the record schema. It is null
				// when the schema has no children.
				XmlSchemaElement newNodeSchema = ((children != null) ? children[0] : null) as XmlSchemaElement;

				bool storeAsXml = database.IsStoreAsXml;
				// First pass over the rows. Rows with an empty Id are header rows: they are built
				// with the dictionary schema under column storage and with the record schema under
				// XML storage. Their allowed children are moved into the dictionary.
				for (int i = 0; i < records.Count; ++i)
				{//это верхнего уровня записи
					var currentConfigDBRecord = records[i];

					if (currentConfigDBRecord != null && currentConfigDBRecord.Id.IsEmpty())
					{
						XmlNodeCM headerNode = CreateNodeFromXml(currentConfigDBRecord, loadIdentityOnly, ((!storeAsXml) ? nodeDictionarySchema : newNodeSchema));
						if (headerNode != null 
							&& !LoadDictionaryConstructNode(headerNode, nodeDictionary, children, storeAsXml))
							break;
						// Header rows are removed, even when no node could be built, so the later
						// passes never treat them as records. Decrementing i keeps the loop on the
						// row that moved into this slot.
						records.RemoveAt(i);
						--i;
					}
				}

				List<XmlNodeCM> nodes = new List<XmlNodeCM>();
				// For a column-stored dictionary that is not normal, rows are grouped by the
				// subdictionary name stored in rec.dictionary. Each group is built with that
				// subdictionary's record schema. Rows whose name matches no subdictionary stay in
				// records and are not built here.
				if (!IsNormalDictionary(nodeDictionarySchema) && !database.IsStoreAsXml)
				{
					Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>> cols = new Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>();

					foreach (XmlSchemaElement subDictionary in subDictionaries)
					{
						var dictschema = GetDictionaryRecordSchema(subDictionary);
						cols.Add(dictschema, new List<ConfigDBRecordBase>());
						for (int i = 0; i < records.Count; ++i)
						{
							var rec = records[i];
							if (rec.dictionary == subDictionary.Name)
							{
								cols[dictschema].Add(rec);
								records.RemoveAt(i);
								--i;
							}
						}
					}
					foreach (var list in cols)
					{
						nodes.AddRange(LoadXmlInternalParallel(list.Value, list.Key, loadIdentityOnly));
					}
				}
				else
				{
					// Otherwise every remaining row is built with the single record schema.
					nodes = LoadXmlInternalParallel(records, newNodeSchema, loadIdentityOnly);
				}

				//если стендэл, то просто кидаем в словарь, иначе надо нормализовать идентификаторы субдикта
				bool storedAlone = subDictionaries.Count == 1 && nodeDictionary.Name == subDictionaries[0].Name;
				// Each built record is then added to the dictionary. If the dictionary holds its
				// own records directly, LoadDictionaryHelper2 adds the node. Otherwise the text of
				// the node's identity node is passed to LoadDictionaryHelper together with the
				// subdictionaries and the cleared-flags map, and the loop stops if that helper
				// returns false.
				foreach (XmlNodeCM child  in nodes)
				{
					if (child != null)
					{
						if (storedAlone)
							LoadDictionaryHelper2(nodeDictionary, child, identityToAnchor, listDuplicateAnchors, deleteDuplicates);
						else
						{
							var idNode = GetIdentityNode(child, GetSchemaElement(child), false);
							string id = (idNode != null) ? (idNode).InnerText : null;
							if (!LoadDictionaryHelper(nodeDictionary, child, id, identityToAnchor, subDictionaries, subDictionariesClearedFlag, listDuplicateAnchors, false))
								break;
						}
					}
				}
				// Anchors that the helpers put into listDuplicateAnchors are logged one by one as
				// errors. They are then deleted from the database in one call, using the
				// additional columns the schema defines for this dictionary and its
				// ExcludeFromBackup attribute.
				if (deleteDuplicates && listDuplicateAnchors.Count > 0)
				{
					foreach (CAnchor anc in listDuplicateAnchors)
						Log.Write(string.Format(Messages.Get("RemoveDuplicateNode"), anc), Log.LogLevel.Error);
					var record = new Lanlara.DB.ConfigDBRecord();
					FillAdditionalColumns(nodeDictionarySchema, record);
					database.DeleteNodes(listDuplicateAnchors, nodeDictionary.Name, record.additionalColumns, GetSchemaAttributeInternal(nodeDictionarySchema, "Lanlara:ExcludeFromBackup", false));
				}
				// Same recursive subdictionary load as in LoadDictionaryByFilterFromDB, but made
				// through the public overload, so the flags map is not passed on.
				if (loadSubdictionariesFromTables && GetSchemaWithSchemaAttributeInternal(nodeDictionarySchema, "Lanlara:DatabaseTable", false).Count > 0)
				{
					var subDictionariesWithTables = GetSubDictionariesWithDatabaseTables(nodeDictionary);
					foreach (var subDictionary in subDictionariesWithTables)
					{
						List<CAnchor> currentList = new List<CAnchor>();
						foreach (XmlNodeCM subRecordNode in subDictionary.ChildNodes)
						{
							CAnchor currentId = GetRecordAnchor(subRecordNode, true);
							if (!currentId.IsEmpty())
							{
								currentList.Add(currentId);
							}
						}
						LoadDictionaryByFilterFromDB(subDictionary, currentList, true, true, loadIdentityOnly);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure during node building is logged and swallowed; nodes added before the
				// failure remain in the dictionary.
				Log.Write(e);
			}
		}

		/// <summary>
		/// Builds one node from one row and returns null on any error. In identity-only mode the
		/// row's xml field holds the identity value: it is written into the identity node of a
		/// default node, and the anchor is set only when the row has one. A null schema then yields
		/// null. In full mode the row is parsed as a one-item batch.
		/// </summary>
		private XmlNodeCM CreateNodeFromXml(ConfigDBRecordBase record, bool loadIdentityOnly, XmlSchemaElement newNodeSchema)
		{
			XmlNodeCM thischild = null;
			try
			{
				if (loadIdentityOnly)
				{
					if (newNodeSchema != null)
					{
						var partialNode = CreateDefaultXmlNode(newNodeSchema, true);
						var identityNode = GetIdentityNode(partialNode, newNodeSchema, false);
						if (identityNode != null)
							identityNode.InnerText = record.xml;
						if (!record.Id.IsEmpty())
							SetRecordAnchor(partialNode, record.Id);
						thischild = partialNode;
					}
				}
				else
				{
					var xml = LoadXmlInternalParallel(new List<ConfigDBRecordBase> { record }, newNodeSchema, false);
					thischild = (xml.Count > 0) ? xml[0] : null;
				}
				if (thischild != null)
				{					
					// Every built node is cleaned against the schema. Favorite rows get
					// FavoriteNode, and identity-only nodes get PartialNode so later code can tell
					// them apart from fully loaded ones.
					CleanNodeInternal(thischild, newNodeSchema);
					if (record.favorite)
						AddXmlAttribute(thischild, "FavoriteNode", "true");
					if (loadIdentityOnly)
						AddXmlAttribute(thischild, "PartialNode", "true");
				}
			}
			catch (Exception ex)
			{
				thischild = null;
				Log.Write(ex);
			}
			return thischild;
		}

        /// <summary>
		/// Создает корректные объекты XmlNodeCM, добавленные полям Pair.Second, соответствующих схеме newNodeSchema, 
		/// на основе записей, добавленных в Pair.First.
		/// Записи, которые не могут быть использованны для построения объектов в полях Pair.Second, окажутся проигнорированными.
		/// </summary>
		/// <param name="records">Записи для формирования объектов.</param>
		/// <param name="loadIdentityOnly">Если true, используются только записи, определяющие id объектов,
		/// остальные игнорируются</param>
		/// <returns>Возвращается список пар, где в Pair.First добавлены записи, лежавшие к моменту обработки функцией
		/// в Pair.First результатов работы функции, а Pair.Second - построенный элемент схемы. В случае ошибки 
		/// возвращается null.</returns>
		private List<Pair<ConfigDBRecord, XmlNodeCM>> CreateNodesFromXml(List<ConfigDBRecord> records, bool loadIdentityOnly, XmlSchemaElement newNodeSchema)
		{
			// Batch form of CreateNodeFromXml, pairing each row with its node. In identity-only
			// mode nothing is added when the schema is null. In full mode the nodes come from
			// LoadXmlInternalMultiple and are cleaned with newNodeSchema afterwards, with no
			// PartialNode mark. Any exception discards the whole batch and returns null.
			List<Pair<ConfigDBRecord, XmlNodeCM>> result = new List<Pair<ConfigDBRecord, XmlNodeCM>>(records.Count);
			try
			{
				if (loadIdentityOnly)
				{
					foreach (ConfigDBRecord rec in records)
					{
						if (newNodeSchema != null)
						{
							var partialNode = CreateDefaultXmlNode(newNodeSchema, true);
							var identityNode = GetIdentityNode(partialNode, newNodeSchema, false);
							if (identityNode != null)
								identityNode.InnerText = rec.xml;
							if (!rec.Id.IsEmpty())
								SetRecordAnchor(partialNode, rec.Id);
							CleanNodeInternal(partialNode, newNodeSchema);
							if (rec.favorite)
								AddXmlAttribute(partialNode, "FavoriteNode", "true");
							AddXmlAttribute(partialNode, "PartialNode", "true");
							result.Add(new Pair<ConfigDBRecord, XmlNodeCM>(rec, partialNode));
						}
					}
				}
				else
				{
					result = LoadXmlInternalMultiple(records);
	     foreach (Pair<ConfigDBRecord, XmlNodeCM> p in result)
      {
       CleanNodeInternal(p.Second, newNodeSchema);
       if (p.First.favorite)
        AddXmlAttribute(p.Second, "FavoriteNode", "true");
      }    
     }
			}
			catch (Exception ex)
			{
				result = null;
				Log.Write(ex);
			}
			return result;
		}
		
		/// <summary>
		/// Moves the children of a header node into the dictionary. Each child is matched to a
		/// child schema by element name, and at most MaxOccurs children per schema are appended.
		/// Children with no matching schema are left behind.
		/// </summary>
		private bool LoadDictionaryConstructNode(XmlNodeCM node, XmlNodeCM nodeDictionary, 
				XmlSchemaObjectCollection childSchemas, bool storeAsXml)
		{
			if (node.HasChildNodes)
			{
				// The children are copied to a list first, because AppendChild moves each child
				// out of node, which would end a sibling walk early.
				List<XmlNodeCM> tmpChildren = new List<XmlNodeCM>();
				for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
				{
					tmpChildren.Add(child);
				}
				Dictionary<XmlSchemaElement, int> childNumbers = new Dictionary<XmlSchemaElement, int>();

				foreach (XmlNodeCM child in tmpChildren)
				{					
					XmlSchemaElement schemaOfChild = null;
					foreach(XmlSchemaElement childSchema in childSchemas)
					{
						if (childSchema.Name == child.Name)
						{
							schemaOfChild = childSchema;
							break;
						}
					}

					if (schemaOfChild != null)
					{
						if (!childNumbers.ContainsKey(schemaOfChild))
						{
							childNumbers.Add(schemaOfChild, 0);
						}
						// Example: with MaxOccurs 1 and two children of the same name, the first
						// is appended and the second is left behind. An unbounded element has
						// MaxOccurs equal to decimal.MaxValue, so no limit applies in practice.
						if (childNumbers[schemaOfChild] < schemaOfChild.MaxOccurs)
						{
							nodeDictionary.AppendChild(child);
							childNumbers[schemaOfChild]++;
						}
					}
				}
			}
			return true;
		}
	}
}
