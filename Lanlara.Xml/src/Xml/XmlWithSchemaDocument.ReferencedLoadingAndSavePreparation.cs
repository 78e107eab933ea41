/*
 * Loads dictionary records from the database, either only the records that other loaded records
 * point to or whole dictionaries marked for publishing, and builds copies of the document to be
 * saved to a file or to the database. LoadOnlyReferencedNodes loads one batch of anchors per
 * dictionary. It then collects the anchors referenced from the records it just loaded and calls
 * itself again with them, until a pass collects nothing. The public load wrappers snapshot
 * changedAnchors, removedAnchors, removedAnchorsDictionaries and Modified, and restore them
 * afterwards, so loading never shows up as an edit. The save-preparation methods do their work on
 * a copy, or on a new XmlWithSchemaDocument built from the changed records, and run PrepareToSave
 * on that copy.
 */
#region Using directives
using System;
using System.IO;
using System.Xml;
using System.Data.Common;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Lanlara.ConfigMaster;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara;
using Lanlara.XMl;

#endregion

namespace Lanlara.Xml
{
	/// <summary>
	/// Represents the opened XML document and provides managing methods.
	/// </summary>
	public partial class XmlWithSchemaDocument
	{
        /// <summary>
        /// listDictionaries maps each dictionary node to the anchors to load in this pass.
        /// alreadyLoadedDictionaries and needRemoveOldSet are carried through every pass and grow
        /// as it runs, so a dictionary is cleared at most once per top-level call. Keys listed in
        /// excludeFromLoading are never loaded.
        /// </summary>
        protected void LoadOnlyReferencedNodes(Dictionary<XmlNodeCM, UniqueList<CAnchor>> listDictionaries, Dictionary<XmlNodeCM, UniqueList<CAnchor>> alreadyLoadedDictionaries, bool needRemoveOld, HashSet<XmlNodeCM> needRemoveOldSet, HashSet<XmlNodeCM> excludeFromLoading, bool keepExisting, Dictionary<XmlSchemaElement, bool> subDictionariesClearedFlag, ProgressIndication progressI)
        {
            // When existing records must be kept and nothing is cleared, each anchor whose record
            // is already present is dropped from the request. Keys stay in the new map even if
            // their list ends up empty; such keys are skipped below.
            if (keepExisting && !needRemoveOld)
            {
                var newListDictionaries = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
                foreach (XmlNodeCM node in listDictionaries.Keys)
                {
                    newListDictionaries.Add(node, new UniqueList<CAnchor>());

                    foreach (var anchor in listDictionaries[node])
                    {
                        if (GetDictionaryRecord(anchor) == null)
                        {
                            newListDictionaries[node].Add(anchor);
                        }
                    }
                }
                // Only the method's local variable is replaced. The caller's dictionary is left as
                // it was.
                listDictionaries = newListDictionaries;
            }

            // Collects the dictionaries to process, in order. A key is added only if it has
            // anchors left and is not excluded.
            UniqueList<XmlNodeCM> listRoots = new UniqueList<XmlNodeCM>();

            foreach (XmlNodeCM keyNode in listDictionaries.Keys)
            {
                if (listDictionaries[keyNode].Count > 0 && !excludeFromLoading.Contains(keyNode))
                {
                    listRoots.Add(keyNode);
                    int index = listRoots.IndexOf(keyNode);

                    // Every other key for which IsParentOf(node, keyNode) holds is inserted right
                    // after keyNode, so it is processed after keyNode. Each new insert goes to
                    // index + 1, so these keys end up in the reverse of their order in the map.
                    foreach (XmlNodeCM node in listDictionaries.Keys)
                    {
                        if (node != keyNode && IsParentOf(node, keyNode))
                        {
                            listRoots.Insert(index + 1, node);
                        }
                    }
                }
            }

            // Collects, across every dictionary in this pass, the anchors that the loaded records
            // refer to. It becomes the request for the next pass.
            var nextListDictionaries = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();

            for (int i = 0; i < listRoots.Count; i++)
            {
                var node = listRoots[i];

                // This check repeats the one above because inserted nodes may have empty lists or
                // be excluded. Those entries only fix the order and are not loaded themselves.
                if (listDictionaries[node].Count > 0 && !excludeFromLoading.Contains(node))
                {
                    // словарь вида <узел, старый_путь_от_корня>
                    // нужен, чтобы узнать, какие дочерние узлы придётся искать заново,
                    // когда мы очистим корневой словарь
                    var mapDescendantsNodeToPath = new Dictionary<string, XmlNodeCM>();

                    // нужен, чтобы правильно удалить записи, если есть подзаписи;
                    // у словариков с записями без Key могут быть подзаписи
                    bool isRootNodeNeedLast = false;

                    // Clearing happens only once per dictionary. After that, needRemoveOldSet
                    // holds the node, and later passes just add records to it.
                    if (needRemoveOld && !needRemoveOldSet.Contains(node))
                    {
                        // если надо, очищаем словарь от записей
                        foreach (XmlNodeCM descendant in listDictionaries.Keys)
                        {
                            // Paths of the other keys are saved before clearing. Once the
                            // dictionary is rebuilt, these paths are the only way to find the new
                            // node objects that replace the old keys.
                            if (descendant != node && IsParentOf(descendant, node))
                            {
                                mapDescendantsNodeToPath.Add(GetFullNodePath(descendant, GetSchemaElement(descendant), true), descendant);
                            }
                        }

                        RemoveAllChildrenRecursivelyFromRootDictionary(node);

                        needRemoveOldSet.Add(node);

                        // When the schema lists exactly one sub-dictionary and its name equals the
                        // node's name, no empty placeholder anchor is added.
                        var tmpList = GetSubDictionaries(GetSchemaElement(node));

                        isRootNodeNeedLast = tmpList.Count == 1 && node.Name == tmpList[0].Name;

                        // добавляем фиктивную запись, которая имеет позицию, как будто её загрузили (0),
                        // чтобы при загрузке подзаписей она не удалялась в LoadDictionary() из-за обновления номера после INSERT
                        if (!isRootNodeNeedLast)
                        {
                            listDictionaries[node].Insert(0, CAnchor.Empty());
                        }
                    }


                    // Progress is optional. A null progressI loads silently.
                    if (progressI != null)
                    {
                        progressI.Progress_TaskStarted(String.Format(Messages.Get("LoadingDictionary"), GetNodeUINameInternal(node, GetSchemaElement(node), false, null)), 0, false);
                        progressI.Progress_Step();
                    }

                    // Loads only the requested anchors, with sub-dictionaries, and passes
                    // subDictionariesClearedFlag along.
                    LoadDictionaryByFilterFromDB(node, listDictionaries[node], true, false, false, subDictionariesClearedFlag);

                    // проверяем, надо ли перезагружать (обновлять) какие-либо узлы, которые изначально были

                    var all = GetAllAnchors(node);

                    // если from (первая) - фиктивная запись, добавляем её снова,
                    // так как она в loadDictionaryNodesByAnchors() удалялась (в нормальном случае)
                    if (!isRootNodeNeedLast)
                    {
                        all.Insert(0, CAnchor.Empty());
                    }


                    // Looks for requested anchors that did not come back from the load. Each one
                    // may point to a sub-dictionary record that is missing.
                    var needReload = false;
                    var listReload = new List<CAnchor>();
                    foreach (var anchor in listDictionaries[node])
                    {
                        if (!all.Contains(anchor))
                        {
                            bool allLoaded = false;

                            // The helper clears the list it is given, so each call gets its own.
                            var part = new List<CAnchor>();
                            needReload |= GetRecordsListForLoadSubdictsHelper(anchor, node, part, out allLoaded);
                            listReload.AddRange(part);

                            // Once the helper has fetched the whole dictionary, the remaining
                            // missing anchors are already covered, so the scan stops.
                            if (allLoaded)
                            {
                                break;
                            }
                        }
                    }

                    // если была попытка загрузить запись, которая ссылается на несуществующую запись в подсловаре,
                    // загружаем все записи из словаря-владельца подсловаря

                    if (needReload)
                    {
                        // удаляем заново загруженные записи, чтобы не загружать две одинаковые записи
                        foreach (var anchor in all)
                        {
                            // Example: loaded {A, B} and helper returned {B, C}. Only C is loaded
                            // again and appended to the request list.
                            listReload.Remove(anchor);
                        }
                        LoadDictionaryByFilterFromDB(node, listReload, true, false, false);
                        listDictionaries[node].AddRange(listReload);
                    }

                    // alreadyLoadedDictionaries records the requested anchors, including the empty
                    // placeholder. It does not check that each one was found.
                    if (!alreadyLoadedDictionaries.ContainsKey(node))
                    {
                        alreadyLoadedDictionaries.Add(node, new UniqueList<CAnchor>());
                    }

                    alreadyLoadedDictionaries[node].AddRange(listDictionaries[node]);


                    // обновляем ссылки на родительские узлы для перезагруженных (обновлённых) узлов
                    //
                    // обновлять надо, так как при перезагрузке (обновлении) словаря порождается новый узел,
                    // в котором нет ссылок на родительские узлы
                    // поэтому не остаётся другого способа
                    if (mapDescendantsNodeToPath.Count > 0)
                    {
                        foreach (string path in mapDescendantsNodeToPath.Keys)
                        {
                            // After the load, the path is resolved against the rebuilt tree. A
                            // path that no longer exists leaves the old key in place.
                            XmlNodeCM rebuiltNode = GetNodeByPath(document.DocumentElement, path);
                            if (rebuiltNode != null)
                            {
                                foreach (var root in listRoots)
                                {
                                    // Both the ordered root list and the key of the request map
                                    // are switched to the rebuilt node. This lets later iterations
                                    // index listDictionaries with listRoots[i].
                                    if (root == mapDescendantsNodeToPath[path])
                                    {
                                        var ind = listRoots.IndexOf(root);
                                        listRoots[ind] = rebuiltNode;
                                        // Add throws if rebuiltNode is already a key; the old key is
                                        // removed only after its anchor list has been copied to
                                        // the new one.
                                        listDictionaries.Add(rebuiltNode, listDictionaries[root]);
                                        listDictionaries.Remove(root);
                                        break;
                                    }
                                }
                            }
                        }
                    }


                    // Узнаём, в каких нодах есть ссылки на загруженные записи
                    foreach (CAnchor anchor in listDictionaries[node])
                    {
                        // GetAnchorsReferencedFrom adds into nextListDictionaries, grouped by
                        // referenced dictionary. The map therefore grows across all anchors and
                        // all roots in this pass.
                        XmlNodeCM dictionaryRecord = GetDictionaryRecord(anchor);

                        GetAnchorsReferencedFrom(dictionaryRecord, nextListDictionaries);


                        foreach (XmlNodeCM referencedDictionary in nextListDictionaries.Keys)
                        {
                            // Only the current anchor is checked. It is removed from any collected
                            // list whose dictionary already has it loaded.
                            bool newAnchorWasLoaded = alreadyLoadedDictionaries.ContainsKey(referencedDictionary) && alreadyLoadedDictionaries[referencedDictionary].Contains(anchor);

                            if (alreadyLoadedDictionaries.ContainsKey(referencedDictionary))
                            {
                                if (newAnchorWasLoaded)
                                {
                                    // удаляем из списка на загрузку если уже загружено
                                    nextListDictionaries[referencedDictionary].Remove(anchor);
                                }
                            }
                        }
                    }
                }
            }

            // цикл, нужный, чтобы удалить те анкоры, которые относятся к нормальным словарям (т.е. САМИ не ссылаются)
            foreach (XmlNodeCM keyNode in alreadyLoadedDictionaries.Keys)
            {
                // Trims the next request using everything loaded so far. Dictionaries that were
                // never loaded keep their collected anchors unchanged.
                if (nextListDictionaries.ContainsKey(keyNode))
                {
                    // For a normal dictionary, anchors already loaded are just subtracted from the
                    // request.
                    if (IsNormalDictionary(GetSchemaElement(keyNode)))
                    {
                        foreach (CAnchor anchor in alreadyLoadedDictionaries[keyNode])
                        {
                            nextListDictionaries[keyNode].Remove(anchor);
                        }
                    }
                    else // если не нормальный - сделать проверку, что подгружаемый или новый загруженный набора анкоров идентичны существующему в загруженных (и в списке на загрузку)
                    {
                        // For any other dictionary, the request is either cleared or expanded to
                        // the full loaded set. For example, with loaded {A, B}: a request {B} is
                        // cleared, and a request {C} becomes {C, A, B}.
                        var needAppend = false;
                        foreach (CAnchor anchorForLoad in nextListDictionaries[keyNode])
                        {
                            // Compared with everything already loaded for keyNode, which also
                            // covers a dictionary loaded in an earlier call.
                            if (!alreadyLoadedDictionaries[keyNode].Contains(anchorForLoad))
                            {
                                needAppend = true;
                                break;
                            }
                        }

                        if (needAppend)
                        {
                            nextListDictionaries[keyNode].AddRange(alreadyLoadedDictionaries[keyNode]);
                        }
                        else
                        {
                            nextListDictionaries[keyNode].Clear();
                        }
                    }
                }
            }

            // Count is the number of keys, so keys whose lists ended up empty still cause another
            // pass. That pass skips them at the root selection, collects nothing and ends.
            if (nextListDictionaries.Count > 0)
            {
                LoadOnlyReferencedNodes(nextListDictionaries, alreadyLoadedDictionaries, needRemoveOld, needRemoveOldSet, excludeFromLoading, keepExisting, progress);
            }
        }

        public void LoadDictionary(XmlNodeCM dictionary)
        {
            if (isDataBase)
            {
                // State is saved before the load and put back in the finally block. This happens
                // even if the load throws, so loading is never counted as a user change or as a
                // removal.
                bool modified = Modified;
                UniqueList<CAnchor> anchors = new UniqueList<CAnchor>(changedAnchors);
                UniqueList<CAnchor> removed = new UniqueList<CAnchor>(removedAnchors);
                var dictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);

                try
                {
                    // Loads the whole dictionary: nulls and zeros go in for the selection
                    // arguments, and the document's DictionarySort sets the order.
                    LoadDictionaryFromDB(dictionary, null, null, null, 0, 0, true, true, DictionarySort, false);
                }
                finally
                {
                    changedAnchors.Clear();
                    removedAnchors.Clear();
                    changedAnchors.AddRange(anchors);
                    removedAnchors.AddRange(removed);
                    removedAnchorsDictionaries = new Dictionary<CAnchor, string>(dictionaries);
                    Modified = modified;
                }
            }
        }


        /// <summary>
        /// Does nothing unless the document is backed by a database. Otherwise it does the same as
        /// LoadDictionary but for listForLoad only, and honours IsPartialMode.
        /// </summary>
        public void LoadDictionaryByFilter(XmlNodeCM dictionary, List<CAnchor> listForLoad, bool loadSubdictionariesFromDatabaseTables = true)
        {
            if (isDataBase)
            {
                bool modified = Modified;
                UniqueList<CAnchor> anchors = new UniqueList<CAnchor>(changedAnchors);
                UniqueList<CAnchor> removed = new UniqueList<CAnchor>(removedAnchors);
                var dictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);

                try
                {
                    LoadDictionaryByFilterFromDB(dictionary, listForLoad, loadSubdictionariesFromDatabaseTables, false, IsPartialMode);
                }
                finally
                {
                    changedAnchors.Clear();
                    removedAnchors.Clear();
                    changedAnchors.AddRange(anchors);
                    removedAnchors.AddRange(removed);
                    removedAnchorsDictionaries = new Dictionary<CAnchor, string>(dictionaries);
                    Modified = modified;
                }
            }
        }


        /// <summary>
        /// Static; works on the given document. Each top-level dictionary marked Lanlara:Published
        /// is loaded in full. So is each one marked Lanlara:ForceLoadAllWhenPaging when the flag is
        /// set. The dictionaries their records point to are then loaded as well.
        /// </summary>
        public static void LoadForcedForPublishDictionaries(XmlWithSchemaDocument document, bool loadForceLoadAllWhenPaging = false)
        {
            bool storeFilesOnDisk = CheckSchemaFlagsAttribute(document.Schema, StoreFilesOnDiskFlag);
            bool doNotCheckFilesInDatabase = CheckSchemaFlagsAttribute(document.Schema, DoNotCheckFilesInDatabase);

            // File paths are collected only when files are kept in the database and checking is
            // enabled. Otherwise the map is null, and that null is what reaches
            // CheckNodesWithFilesInDatabase.
            var mapFilePaths = (storeFilesOnDisk || doNotCheckFilesInDatabase) ? null : new Dictionary<string, Pair<bool?, List<XmlNodeCM>>>();

            // Walks the children of the first child of the document, one sibling at a time.
            for (XmlNodeCM node = document.Xml.FirstChild.FirstChild; node != null; node = node.NextSibling)
            {
                XmlSchemaElement schemaElement = document.GetSchemaElement(node);
                if (GetSchemaAttribute(schemaElement, "Lanlara:Published", false) || 
                    (loadForceLoadAllWhenPaging && GetSchemaAttribute(schemaElement, "Lanlara:ForceLoadAllWhenPaging", false)))
                {
                    document.LoadDictionaryFromDB(node, null, null, null, 0, 0, true, true, document.DictionarySort, false);
                    ConcurrentDictionary<string, XmlSchemaElement> childrenDict = document.GetSchemaChildrenDictionaryInternal(schemaElement);
                    if (childrenDict.Count > 0)
                    {
                        // Normalization runs only when the schema element has child definitions.
                        // It also fills mapFilePaths when that map exists.
                        document.NormalizeNodeHelper(node, childrenDict, mapFilePaths);
                    }
                    // Pulls in every dictionary that the freshly loaded records point to.
                    LoadForcedForPublishDictionariesHelper(node, document);
                }
            }

            CheckNodesWithFilesInDatabase(mapFilePaths, document.DBConnection);
        }

        /// <summary>
        /// Recursive walk over the subtree under node. Every anchor reference whose target record
        /// is not yet loaded causes the target dictionary to be loaded in full and walked in turn.
        /// Each call builds its own file-path map and checks it before returning.
        /// </summary>
        private static void LoadForcedForPublishDictionariesHelper(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            bool storeFilesOnDisk = CheckSchemaFlagsAttribute(document.Schema, StoreFilesOnDiskFlag);
            bool doNotCheckFilesInDatabase = CheckSchemaFlagsAttribute(document.Schema, DoNotCheckFilesInDatabase);

            var mapFilePaths = (storeFilesOnDisk || doNotCheckFilesInDatabase) ? null : new Dictionary<string, Pair<bool?, List<XmlNodeCM>>>();

            for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
            {
                var schemaElement = document.GetSchemaElement(child);
                string refPath = GetSchemaAttribute(schemaElement, "Lanlara:AnchorRef", null);
                // Only children whose schema declares Lanlara:AnchorRef, with a non-empty anchor,
                // are followed. Every child is still descended into at the end of the loop.
                if (!string.IsNullOrEmpty(refPath))
                {
                    CAnchor anchor = GetRecordAnchorRef(child, false);
                    if (!anchor.IsEmpty())
                    {
                        XmlNodeCM dictionaryRecord = document.GetDictionaryRecord(anchor);
                        // A target record that is already present is not reloaded. Since a
                        // dictionary is loaded in full, its records are found here on later
                        // visits.
                        if (dictionaryRecord == null)
                        {
                            XmlNodeCM dictionary = document.GetNodeByPath(document.Xml.DocumentElement, refPath);
                            if (dictionary == null)
                            {
                                // When the path does not resolve, the second segment is used as
                                // the dictionary name. For example, "/Cities/City" splits into "",
                                // "Cities" and "City", so "Cities" is looked up. A path with fewer
                                // than two segments leaves dictionary null.
                                var split = refPath.Split(new[] { '/', '\\' });

                                if (split.Length >= 2)
                                {
                                    dictionary = GetDictionary(document.Xml, split[1]);
                                }
                            }
                            else
                            {
                                // The resolved path may point inside a dictionary, so the walk
                                // goes up to the dictionary that owns that node.
                                dictionary = GetDictionaryForNode(dictionary);
                            }

                            document.LoadDictionaryFromDB(dictionary, null, null, null, 0, 0, true, true, document.DictionarySort, false);
                            ConcurrentDictionary<string, XmlSchemaElement> childrenDict = document.GetSchemaChildrenDictionaryInternal(document.GetSchemaElement(dictionary));
                            if (childrenDict.Count > 0)
                            {
                                document.NormalizeNodeHelper(dictionary, childrenDict, mapFilePaths);
                            }
                            LoadForcedForPublishDictionariesHelper(dictionary, document);
                        }
                    }
                }
                // Descends into every child, whether or not it carried a reference.
                LoadForcedForPublishDictionariesHelper(child, document);
            }

            CheckNodesWithFilesInDatabase(mapFilePaths, document.DBConnection);
        }

		/// <summary>
		/// Возвращает (через параметры) список 
		/// listForLoad записей, которые претендуют на загрузку и a (анкор родительской записи) и allOnPage (все записи считаются для загрузки).
		/// </summary>
		/// <returns></returns>
		private bool GetRecordsListForLoadSubdictsHelper(CAnchor a, XmlNodeCM dict, List<CAnchor> anchorsForLoad, out bool allLoaded)
		{
			// The output list is cleared on every call, so the caller passes a fresh list for each
			// anchor and collects the results.
			allLoaded = false;
			// The return value is true only when the anchor's reference cannot be resolved to a
			// dictionary schema. A resolvable reference returns false with an empty list.
			anchorsForLoad.Clear();
			bool needReload = false;
			
			bool StoreAsXml = DBConnection.IsStoreAsXml;

			// Finds the node in the live tree that holds anchor a. From its schema's
			// Lanlara:AnchorRef path it then resolves the referenced schema from SchemaRoot.
			XmlNodeCM parentNode = FindAnchorRef(document.DocumentElement, a);
			var parentNodeSchemaElement = GetSchemaElement(parentNode);
			string referencePath = GetSchemaAttributeInternal(parentNodeSchemaElement, "Lanlara:AnchorRef", null);
			XmlSchemaElement referencedDictionary = document.GetSchemaChildInternal(SchemaRoot, referencePath);

			if (referencedDictionary == null || !IsDictionaryNode(referencedDictionary))
			{
				// The logged path is empty when the holding node or its schema is missing.
				string path = parentNode != null && parentNodeSchemaElement != null ? GetFullNodePath(parentNode, parentNodeSchemaElement, true) : "";
				Lanlara.LogRoute.Log.Write(String.Format("WARNING: reference to subdictionary in unknown dictionary record: {0} ({1})", path, a), Lanlara.LogRoute.Log.LogLevel.WARNING);

				needReload = true;

				if (StoreAsXml)
				{
					// Временное решение, чтобы очищать ссылки в парных записях.
					if (referencedDictionary != null && GetSchemaAttributeInternal(referencedDictionary, "Lanlara:DatabaseColumn", false))
					{
						// Fetches the records of dict whose column, named after the referenced
						// schema element, equals a.
						var temp = new Dictionary<string, string>();
						temp.Add(referencedDictionary.Name, a.ToString());
						anchorsForLoad.AddRange(database.GetRecordsIdByFilteredColumns(dict.Name, temp, false, false, DictionarySort));
					}
					else
					{
						// Without a column to filter on, every record of dict is fetched.
						// allLoaded tells the caller to stop scanning further anchors.
						anchorsForLoad.AddRange(database.GetDictionaryRecords(dict.Name, 0, 0, DictionarySort));
						allLoaded = true;
					}
				}
				else
				{
					// With table storage, the walk starts only if the parent table of the
					// referenced schema really has a record with id a.
					XmlSchemaElement dictOrDictDatabaseNonexistent = XmlSchemaElementUtils.GetSchemaParent(referencedDictionary);

					if (dictOrDictDatabaseNonexistent != null && database.CheckRecordId(dictOrDictDatabaseNonexistent.Name, a))
					{
						// Это обратный маршрут, не прямой. а проверить надо что существуют следующие дочерние элементы.
						XmlSchemaElement schemaBase = GetSchemaElement(dict);
						// Each pair from GetSubTablesInDictionary is matched on Second against the
						// current schema. First is the table used for the next step.
						XmlSchemaElement recordBase = GetDictionaryRecordSchema(schemaBase);
						UniqueList<Pair<XmlSchemaElement, XmlSchemaElement>> subTables = XmlSchemaElementUtils.GetSubTablesInDictionary(recordBase, schemaBase);
						CAnchor currentAnchor = a;
						XmlSchemaElement theTable = null;
						XmlSchemaElement theSchema = dictOrDictDatabaseNonexistent;
						do
						{
							foreach (var st in subTables)
							{
								if (st.Second == theSchema)
								{
									theTable = st.First;
									break;
								}
							}

							// If no sub-table matches the current schema, theTable stays null and
							// the walk stops at this level.
							if (theTable != null && theSchema != null)
							{
								// Each step follows the link table between the two tables in the
								// inverted direction, moving currentAnchor one level up.
								string linkTableName = DatabaseUtil.GetTablesLinksTableName(theTable.Name, theSchema.Name);
								var res = database.LoadNodesLinkedByInverted(XmlSchemaElementUtils.GetSchemaParent(theTable).Name, currentAnchor, theSchema.Name, linkTableName);
								// Only the first linked record is used. If none is found, the walk
								// stops with the anchor reached so far.
								if (res.Count > 0)
								{
									// У таблицы режим "без ключа", так что никакого разделения нет.
									currentAnchor = res[0];
								}
								else
								{
									break;
								}

								// На следующий шаг.
								theSchema = XmlSchemaElementUtils.GetSchemaParent(theTable);
								// Moves up to the parent of the matched table. The loop ends when
								// no parent is left or when it reaches the schema of dict itself.
								theTable = null;
							}
							else
							{
								break;
							}
						} while (theSchema != null && theSchema != schemaBase);

						// If no step succeeded, this is a itself. Otherwise it is the anchor
						// reached at the highest level the walk got to.
						anchorsForLoad.Add(currentAnchor);
					}
				}
			}
			return needReload;
		}

		/// <summary>
		/// Prepares XmlWithSchemaDocument instance to save. Uses underlying XML document to create new copy of schema document.
		/// </summary>
		/// <param name="fileName">XML file path, used to configure relative path schema locator.</param>
		public System.IO.StringWriter SavePreparation(string fileName)
		{
			// Writes indented output, one tab per level, into an in-memory buffer that is returned
			// to the caller.
			System.IO.StringWriter stringWriter = new System.IO.StringWriter();
			XmlTextWriter writer = new XmlTextWriter(stringWriter) { Formatting = Formatting.Indented, Indentation = 1, IndentChar = '\t' };

			XmlDocumentCM copiedDocument = new XmlDocumentCM { PreserveWhitespace = true };

			try
			{
				// The comment carries the program name from Messages and the version of the
				// assembly that called this method.
				copiedDocument.Comment = String.Format("Created by {0} {1}", Messages.Get("FullProgramName"), System.Reflection.Assembly.GetCallingAssembly().GetName().Version);

				Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
				Progress.Progress_TaskStarted(String.Format(Messages.Get("ReferencesRefreshing"), 0), 0, false);
				Progress.Progress_Step();

				// The copy is what gets edited and written. The schema attributes below and
				// PrepareToSave change only copiedDocument.
				CopyXmlDocument(copiedDocument, document.DocumentElement);
			}
			finally
			{
				// Closes the progress job even if the copy throws.
				Progress.Progress_JobStopped();
			}

			XmlNodeCM currentRoot = copiedDocument.DocumentElement;

			string version = SchemaVersion;


			// A schemaLocation already present is rewritten relative to fileName. When it is
			// missing, a rel: locator built from the schema root name is added. Without a file
			// name or a root element, the locator is left alone.
			if (!String.IsNullOrEmpty(fileName) && currentRoot != null)
			{
				var schemaLocation = currentRoot.GetAttributeNode("schemaLocation");
				if (schemaLocation != null)
				{
					// schema path should be relative to the document
					schemaLocation.Value = Util.CreateRelativePath(fileName, SchemaPath);
				}
				else
				{
					SetXmlAttribute(currentRoot, "schemaLocation", "rel:" + documentSchemaRoot.Name + ".xsd");
				}
			}

			// Version and name are always written, as empty strings when they are null.
			SetXmlAttribute(currentRoot, "schemaVersion", version ?? "");
			SetXmlAttribute(currentRoot, "schemaName", SchemaName ?? "");

			// Threshold taken from the live document: 101 mapped anchors gives true, 100 gives
			// false.
			bool foldersHaveManyFiles = document.anchorsToNodes.Count > 100;

			PrepareToSave(copiedDocument, foldersHaveManyFiles, false);

			// Writes the document, then flushes so the StringWriter holds all of the text before
			// it is returned.
			copiedDocument.WriteTo(writer, false);
			writer.Flush();

			return stringWriter;
		}


		public XmlWithSchemaDocument SavePreparationAsDocument(string fileName)
		{
			// The new document shares Schema, the modes, the security instance and the database.
			// ExpandAnchorRefs is off.
			XmlWithSchemaDocument retValue = new XmlWithSchemaDocument(Schema, IsPartialMode, IsPagingEnabled, configManagerSecurityInstance, database) { ExpandAnchorRefs = false };
			try
			{
				Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
				Progress.Progress_TaskStarted(String.Format(Messages.Get("ReferencesRefreshing"), 0), 0, false);
				Progress.Progress_Step();

				XmlDocumentCM copiedDocument = new XmlDocumentCM();
				Lanlara.LogRoute.Log.Write(GetType().Name, "CopyXmlDocument() Begin", Lanlara.LogRoute.Log.LogLevel.WARNING);
				CopyXmlDocument(copiedDocument, document.DocumentElement);
				Lanlara.LogRoute.Log.Write(GetType().Name, "CopyXmlDocument() End", Lanlara.LogRoute.Log.LogLevel.WARNING);
				// Специальный вызов метода смены документа.
				retValue.ChangeXmlDocument(copiedDocument);

				List<XmlNodeCM> refreshedRefs = new List<XmlNodeCM>();

				// Anchors are processed on the copy, which refreshes its references, and the nodes
				// that were refreshed are collected.
				retValue.ProcessAnchors(retValue.Xml.DocumentElement, refreshedRefs, true);
				retValue.Xml.PreserveWhitespace = true;
				Progress.Progress_Step();
			}
			finally
			{
				Progress.Progress_JobStopped();
			}

			XmlNodeCM currentRoot = retValue.Xml.DocumentElement;

			string version = SchemaVersion;

			if (!String.IsNullOrEmpty(fileName) && currentRoot != null)
			{
				// Unlike SavePreparation, the locator here is always overwritten with the relative
				// schema path.
				SetXmlAttribute(currentRoot, "schemaLocation", Util.CreateRelativePath(fileName, SchemaPath));
			}

			SetXmlAttribute(currentRoot, "schemaVersion", version ?? "");
			SetXmlAttribute(currentRoot, "schemaName", SchemaName ?? "");

			bool foldersHaveManyFiles = document.anchorsToNodes.Count > 100;

            // Events are wired to the new XML first. Change handling is then turned off around
            // PrepareToSave and turned back on in the finally block.
            retValue.SubscribeToRawDocumentEvents();

			RemovePartialNodes(retValue);

			// Так как клонирование документа не требуется, отключаем обработчик событий на клонированном документе.
			retValue.ProcessNodeChangedEvents = false;

			try
			{
				PrepareToSave(retValue.Xml, foldersHaveManyFiles, false);
			}
			finally
			{
				retValue.ProcessNodeChangedEvents = true;
			}

			return retValue;
		}


		/// <summary>
		/// Use this method to prepare doc for Save directly into database (without call of "save") for one node only.
		/// Sequence of actions: DocumentAppliedToDatabase; SavePreparationAsDocumentForDB.
		/// </summary>
		/// <returns></returns>
		public XmlWithSchemaDocument SavePreparationAsDocumentForDB()
		{

			// Builds a new document holding only changed records, the records they reference, and
			// the whole top-level nodes that are changed without anchors.
			XmlWithSchemaDocument retValue = new XmlWithSchemaDocument(Schema, IsPartialMode, IsPagingEnabled, configManagerSecurityInstance, database) { ExpandAnchorRefs = false };
			try
			{
				Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
				Progress.Progress_TaskStarted(String.Format(Messages.Get("ReferencesRefreshing"), 0), 0, false);
				Progress.Progress_Step();

				UniqueList<CAnchor> changedAnchorsRefs = new UniqueList<CAnchor>();
				// Each changed anchor is listed together with every anchor referenced from its
				// record.
				foreach (CAnchor anchor in changedAnchors)
				{
					UniqueList<CAnchor> changedAnchorsRefsRef = new UniqueList<CAnchor>();

					XmlNodeCM dictRecord = GetDictionaryRecord(anchor);
					GetAnchorsReferencedFrom(dictRecord, changedAnchorsRefsRef);

					changedAnchorsRefs.Add(anchor);
					changedAnchorsRefs.AddRange(changedAnchorsRefsRef);
				}

				// A dictionary is marked for full saving when its schema has a child without
				// Lanlara:AutoAnchor and the anchor was itself changed, not just referenced.
				UniqueList<XmlNodeCM> anchorsForSaveNonDictionaryRoot = new UniqueList<XmlNodeCM>();
				foreach (CAnchor anchor in changedAnchorsRefs)
				{
					XmlNodeCM record = GetDictionaryRecord(anchor);
					if (record != null)
					{
						XmlNodeCM dictNon = GetDictionaryForNode(record);
						if (dictNon != null)
						{
							XmlSchemaElement dictNonElem = GetSchemaElement(dictNon);
							XmlSchemaObjectCollection dictNonElemColl = GetSchemaChildren(dictNonElem);
							foreach (XmlSchemaObject schObjInternal in dictNonElemColl)
							{
								XmlSchemaElement schInternalElem = (XmlSchemaElement)schObjInternal;
								if (!GetSchemaAttributeInternal(schInternalElem, "Lanlara:AutoAnchor", false))
								{
									if (changedAnchors.Contains(anchor))
									{
										anchorsForSaveNonDictionaryRoot.Add(dictNon);
										break;
									}
								}
							}
						}
					}
				}
				// Referenced anchors are pruned by RemoveNonDictionaryAnchors before their records
				// are copied.
				RemoveNonDictionaryAnchors(changedAnchorsRefs);

				foreach (CAnchor anchor in changedAnchorsRefs)
				{
					XmlNodeCM node = GetDictionaryRecord(anchor);
					if (node != null)
					{
						// Each remaining record is imported into the new document. It is added
						// under the node found at the path of its source dictionary.
						XmlNodeCM tempNode = retValue.Xml.ImportNode(node, true);
						XmlNodeCM dict = GetDictionaryForNode(node);
						if (dict != null)
						{
							XmlNodeCM tempNodeParent = retValue.GetNodeByPath(retValue.Xml, GetFullNodePath(dict));

							retValue.AddChildNode(tempNodeParent, tempNode);
						}
					}
				}

				// Walks the top-level nodes. Only the first schema child without
				// Lanlara:AutoAnchor decides what happens to each node.
				for (XmlNodeCM node = Xml.FirstChild.FirstChild; node != null; node = node.NextSibling)
				{
					XmlSchemaElement nodeSchema = GetSchemaElement(node);
					XmlSchemaObjectCollection nodeSchemaColl = GetSchemaChildren(nodeSchema);
					foreach (XmlSchemaObject schObjInternal in nodeSchemaColl)
					{
						// если схемма еще дочек сожержит - значит надо менять содержимое узла
						XmlSchemaElement schInternalElem = (XmlSchemaElement)(schObjInternal);
						if (!GetSchemaAttributeInternal(schInternalElem, "Lanlara:AutoAnchor", false))
						{
							// A node is replaced only if its schema name is in changedWOAnchors or
							// it was marked above. Otherwise it is skipped.
							if (!changedWOAnchors.Contains(nodeSchema.Name) && !anchorsForSaveNonDictionaryRoot.Contains(node))
							{
								break;
							}

							XmlNodeCM tempNode = retValue.Xml.ImportNode(node, true);
							XmlNodeCM tempNodeParent = retValue.GetNodeByPath(retValue.Xml, GetFullNodePath(node));
							// The node at the same path is removed from the new document, and a
							// full imported copy is added under the root.
							retValue.RemoveNode(tempNodeParent);

							retValue.AddChildNode(retValue.Xml.DocumentElement, tempNode);
							break;
						}
					}
				}

				List<XmlNodeCM> refreshedRefs = new List<XmlNodeCM>();

				retValue.ProcessAnchors(retValue.Xml.DocumentElement, refreshedRefs, true);
				retValue.Xml.PreserveWhitespace = true;
				Progress.Progress_Step();
			}
			finally
			{
				Progress.Progress_JobStopped();
			}

			XmlNodeCM currentRoot = retValue.Xml.DocumentElement;

			string version = SchemaVersion;

			// No file is involved, so only version and name are set; no schemaLocation is written.
			SetXmlAttribute(currentRoot, "schemaVersion", version ?? "");
			SetXmlAttribute(currentRoot, "schemaName", SchemaName ?? "");

			bool foldersHaveManyFiles = document.anchorsToNodes.Count > 100;

            retValue.SubscribeToRawDocumentEvents();

			RemovePartialNodes(retValue);

			// Так как клонирование документа не требуется, отключаем обработчик событий на клонированном документе.
			retValue.ProcessNodeChangedEvents = false;

			try
			{
				PrepareToSave(retValue.Xml, foldersHaveManyFiles, false);
			}
			finally
			{
				retValue.ProcessNodeChangedEvents = true;
			}

			return retValue;
		}


		/// <summary>
		/// Fills anchorsForSave with the anchors to save, keyed by element name, without building a
		/// document. Both changed and removed anchors mark dictionaries for full saving, but only
		/// changed ones are listed as records.
		/// </summary>
		private void SavePreparationAsListForDB(Dictionary<string, UniqueList<CAnchor>> anchorsForSave, bool silent)
		{
			UniqueList<CAnchor> changedAnchorsRefs = new UniqueList<CAnchor>(changedAnchors);
			UniqueList<XmlNodeCM> anchorsForSaveNonDictionaryRoot = new UniqueList<XmlNodeCM>();
			// Removed anchors are included so that their dictionaries are marked too.
			UniqueList<CAnchor> changedAnchorsRemoveds = new UniqueList<CAnchor>(changedAnchors);
			changedAnchorsRemoveds.AddRange(removedAnchors);

			int counter = 0;
			foreach (CAnchor anchor in changedAnchorsRemoveds)
			{
				if (!silent)
				{
					// With 250 anchors, progress steps at 100 and 200.
					if ((++counter) % 100 == 0)
					{
						Progress.Progress_Step();
					}
				}

				XmlNodeCM record = GetDictionaryRecord(anchor);
				// A removed record is no longer in the tree, so its dictionary is looked up by the
				// name stored in removedAnchorsDictionaries. If neither source yields a
				// dictionary, the anchor is skipped.
				XmlNodeCM dictNon = record != null ? GetDictionaryForNode(record) : removedAnchorsDictionaries.ContainsKey(anchor) ? GetDictionary(document, removedAnchorsDictionaries[anchor]) : null;
				if (dictNon != null)
				{
					XmlSchemaElement dictNonElem = GetSchemaElement(dictNon);
					XmlSchemaObjectCollection dictNonElemColl = GetSchemaChildren(dictNonElem);
					foreach (XmlSchemaObject schObjInternal in dictNonElemColl)
					{
						XmlSchemaElement schInternalElem = (XmlSchemaElement)schObjInternal;
						if (!GetSchemaAttributeInternal(schInternalElem, "Lanlara:AutoAnchor", false))
						{
							if (changedAnchors.Contains(anchor) || removedAnchors.Contains(anchor))
							{
								anchorsForSaveNonDictionaryRoot.Add(dictNon);
								break;
							}
						}
					}
				}
			}
			// Prunes the list built only from changedAnchors. removedAnchors are not part of it.
			RemoveNonDictionaryAnchors(changedAnchorsRefs);

			counter = 0;
			foreach (CAnchor anchor in changedAnchorsRefs)
			{
				if (!silent)
				{
					if ((++counter) % 100 == 0)
					{
						Progress.Progress_Step();
					}
				}

				// Changed anchors that were also removed are not listed for saving as records.
				if (removedAnchors.Contains(anchor))
				{
					continue;
				}

				XmlNodeCM node = GetDictionaryRecord(anchor);
				if (node != null)
				{
					// Записи со ссылкой на ключ пропускаем, берём только записи без неё.
					CAnchor nodeAnchorRef = GetRecordAnchorRef(node, true);
					if (nodeAnchorRef.IsEmpty())
					{
						// Records are grouped under the element name of their saving dictionary,
						// with one list created per name on first use.
						XmlNodeCM dict = GetSavingDictionaryForNode(node, GetSchemaElement(node));
						if (dict != null)
						{
							if (!anchorsForSave.ContainsKey(dict.Name))
							{
								anchorsForSave.Add(dict.Name, new UniqueList<CAnchor>());
							}

							anchorsForSave[dict.Name].Add(anchor);
						}
					}
				}
			}

			// Same top-level check as in SavePreparationAsDocumentForDB. A node whose schema name
			// is in changedWOAnchors, or that was marked above, gets a list entry.
			for (XmlNodeCM node = Xml.FirstChild.FirstChild; node != null; node = node.NextSibling)
			{
				XmlSchemaElement nodeSchema = GetSchemaElement(node);
				XmlSchemaObjectCollection nodeSchemaColl = GetSchemaChildren(nodeSchema);
				foreach (XmlSchemaObject schObjInternal in nodeSchemaColl)
				{
					XmlSchemaElement schInternalElem = (XmlSchemaElement)(schObjInternal);
					if (!GetSchemaAttributeInternal(schInternalElem, "Lanlara:AutoAnchor", false))
					{
						if (!changedWOAnchors.Contains(nodeSchema.Name) && !anchorsForSaveNonDictionaryRoot.Contains(node))
						{
							break;
						}

						if (!anchorsForSave.ContainsKey(node.Name))
						{
							anchorsForSave.Add(node.Name, new UniqueList<CAnchor>());
						}

						// The empty anchor is added first to stand for the node itself. It is
						// followed by each changed record that belongs directly to this node and
						// has no anchor reference of its own.
						anchorsForSave[node.Name].Add(CAnchor.Empty());
						foreach (CAnchor anchor in changedAnchors)
						{
							XmlNodeCM record = GetDictionaryRecord(anchor);
							XmlNodeCM dict = GetDictionaryForNode(record);
							if (dict == node)
							{
								if (GetRecordAnchorRef(record, true).IsEmpty())
								{
									anchorsForSave[node.Name].Add(anchor);
								}
							}
						}
						break;
					}
				}
			}
		}
	}
}
