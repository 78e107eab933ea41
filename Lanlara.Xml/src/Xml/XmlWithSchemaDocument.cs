/*
 * Merges an XML data file into the loaded schema-bound document. The file is checked first: root
 * name, schemaName attribute, the target dictionary and its signature.
 * Import_ProcessExistingRecords and its recursive helper then match each incoming record to an
 * existing one by its Lanlara:Identity path, sorting records into add and replace sets and filling
 * an anchor map. Import_ChangeAnchors rewrites the incoming anchors through that map before the
 * sets are written into the document. A backup of the root and of the anchor-tracking collections
 * is taken first, and Import_Undo restores it on cancel, error or exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using Lanlara.DB;

namespace Lanlara.Xml
{
	public partial class XmlWithSchemaDocument
	{

#region Import

		/// <summary>
		/// Импорт данных из указанного файла
		/// </summary>
		/// <param name="xmlData">данные в формате XML</param>
		/// <returns></returns>
		protected ImportExportResult Import(string xmlData, XmlNodeCM importingDictionary, bool allowCancel,
			bool processSubdictionaries, List<string> otherFiles, out string message)
		{
			message = null;
			// Incoming records with no counterpart in the document; after the insert loop this
			// list is swapped for the copies that now live in the document.
			List<XmlNodeCM> addingNodes = new List<XmlNodeCM>();
			// Maps an existing document node to the incoming node whose children will replace its
			// children.
			Dictionary<XmlNodeCM, XmlNodeCM> replacingNodes = new Dictionary<XmlNodeCM, XmlNodeCM>();
			XmlDocumentCM importingDoc = new XmlDocumentCM();
			// Full copy of the current root, with the document's schema, taken before anything is
			// touched; every cancel and failure path swaps this copy back in as the document.
			XmlDocumentCM oldDoc = new XmlDocumentCM { Schema = document.Schema }; // для возможного восстановления при отмене
			// The modified flag and the three anchor collections are copied by value so
			// Import_Undo can put them back even after the loops below have added to
			// changedAnchors.
			bool oldModified = Modified;
			UniqueList<CAnchor> oldChangedAnchors = new UniqueList<CAnchor>(changedAnchors);
			UniqueList<CAnchor> oldRemovedAnchors = new UniqueList<CAnchor>(removedAnchors);
			Dictionary<CAnchor, string> oldRemovedAnchorDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);
			// Filled by the matching pass with incoming anchor → existing anchor, then extended by
			// Import_ChangeAnchors with fresh anchors for records that did not match.
			Dictionary<CAnchor, CAnchor> anchorsMap = new Dictionary<CAnchor, CAnchor>(); //Карта ссылок при загрузке
			Progress.Progress_JobStarted(Messages.Get("Progress_Import"),false);
			try
			{
				try
				{
				// The copy is made inside the try, so the catch below can always hand oldDoc to
				// Import_Undo.
				oldDoc.AppendChild(InterdocCopy(oldDoc, document.DocumentElement));
				importingDoc.LoadXml(xmlData);
				// The check is skipped when either document has no root; otherwise the two root
				// element names must be equal.
				if ((importingDoc.DocumentElement != null) && (document.DocumentElement != null) &&!importingDoc.DocumentElement.Name.Equals(document.DocumentElement.Name))
					MessagesGUI.ThrowMessage("ImportInvalidData");
				// The schemaName attribute on the incoming root must equal this document's
				// SchemaName; a missing attribute gives null and fails unless SchemaName is null
				// too.
				string schemaName = XmlWithSchemaDocument.GetXmlAttribute(importingDoc.DocumentElement, "schemaName", null);
				if(schemaName != this.SchemaName)
					MessagesGUI.ThrowMessage("ImportFileWrongSchemaName");
				// Проверяем, совпадают ли имена импортируемого в словарь элемента и элемента файла
				if (importingDictionary != null)
				{
					// Ищем элемент, по которому создан импортируемый файл
					string importingElementName = "";
					// Looks two levels down (root → dictionary → child) for an element named like
					// the dictionary being imported into; the inner break ends only the inner
					// loop.
					foreach (XmlNodeCM nodeOfDict in importingDoc.ChildNodes)
					{
						foreach (XmlNodeCM childOfNode in nodeOfDict.ChildNodes)
						{
							if (childOfNode.NodeType == XmlNodeType.Element && importingDictionary.Name == childOfNode.Name)
							{
								importingElementName = childOfNode.Name;
								break;
							}
						}
					}
					// No matching element was found, so the file was not exported from this
					// dictionary; a root-level schema element with the found name gives the
					// specific Import_NoSuchDict message naming both dictionaries.
					if (!importingElementName.Equals(importingDictionary.Name))
					{
						XmlSchemaObjectCollection schemaChildsOfRoot = GetSchemaChildren(documentSchemaRoot);
						if (schemaChildsOfRoot != null)
							foreach (XmlSchemaElement e in schemaChildsOfRoot)
							{
								if (e.Name.Equals(importingElementName))
									MessagesGUI.ThrowMessage("Import_NoSuchDict", GetCaption(GetSchemaElement(importingDictionary), false), GetCaption(e,
										false));
							}
						// Reached when no schema element matched, giving the generic invalid-data
						// message.
						MessagesGUI.ThrowMessage("ImportInvalidData");
					}
				}
				// Проверяем файл на подлинность (по сигнатуре) и также проверяем целостность
				Import_VerifyData(importingDoc);
				// Обработка существующих записей
				ImportExportResult result = Import_ProcessExistingRecords(importingDoc.DocumentElement, anchorsMap, addingNodes, replacingNodes,
					allowCancel, processSubdictionaries);
				// A cancel during matching returns before anything has been written, so nothing
				// needs undoing here.
				if (result != ImportExportResult.OK)
					return result;
				// Runs after matching so that every incoming anchor which matched an existing
				// record is already in anchorsMap and is rewritten to that record's anchor.
				Import_ChangeAnchors(anchorsMap, importingDoc.DocumentElement);
				// Загрузка новых записей
				List<XmlNodeCM> addingNodesMoved = new List<XmlNodeCM>(); // для того, чтобы можно было заменить привязку(для DataSet)
				// One progress step per pass a record goes through. An added record passes the
				// insert, attach and enum passes (3); a replaced record passes the replace,
				// attach, enum and propagate passes (4). For example, 2 added and 1 replaced
				// records give 2*3 + 1*4 = 10 steps.
				Progress.Progress_TaskStarted(Messages.Get("Progress_ImportInserting"),addingNodes.Count * 3 + replacingNodes.Count * 4,allowCancel);
				// Insertion events are switched off for the bulk insert and switched back on only
				// in the finally block, on every exit path.
				ProcessNodeInsertedEvents = false;
				enableEvents = false;
				#region l1
				// LONG-TERM PROCESSING
				int numberOfMainDictionaryElements = GetNumberOfMainDictionaryElements();
				foreach (XmlNodeCM addingNode in addingNodes)
				{
					// The node is copied into this document; the incoming node stays in
					// importingDoc and is still used below to read its parent and path.
					XmlNodeCM node = CopyFromAnotherDocument(addingNode);
					addingNodesMoved.Add(node);
					// Добавление узелков
					if (addingNode.ParentNode != null)
					{
						// The parent's path in the incoming file is resolved against the schema
						// and rebuilt with identity values, so GetNearestNode can find the deepest
						// matching node that already exists in the document.
						string path = GetFullNodePath(addingNode.ParentNode);
						XmlSchemaElement schemaOfParentNode = GetSchemaChild(SchemaRoot, path);
						string pathWithIdentity = GetFullNodePath(addingNode.ParentNode, schemaOfParentNode, true);
						XmlNodeCM nearestNode = GetNearestNode(pathWithIdentity.Split('\\'));
						if (nearestNode != null)
						{
							XmlSchemaElement schemaOfNearestNode = GetSchemaElement(nearestNode);
							if(GetSchemaAttribute(schemaOfNearestNode,"Lanlara:MainDictionary",false))
								if (++numberOfMainDictionaryElements > License.MaxNodes)
									MessagesGUI.ThrowMessage("MaxElementsExceededInImportAllowedByLicense");
							// Creates any missing containers between the nearest existing node and
							// the new node's own path, then hangs the copy under the last one.
							XmlNodeCM intNode = CreateIntermediateNodesEx(nearestNode, GetFullNodePath(addingNode).Split('\\'), false);
							if (intNode != null) intNode.AppendChild(node);
							//Добавление в dictionariesAnchors для nearestNode 
							XmlNodeCM record = GetDictionaryRecordForNode(nearestNode);
							CAnchor anchor = GetRecordAnchor(record);
							if (!anchor.IsEmpty())
								changedAnchors.Add(anchor);
						}
					}
					// Marks the incoming source node; the marker is removed from the records in
					// allNodesList in the last pass.
					AddXmlAttribute(addingNode, "Imported", "");
					// On cancel, Import_Undo swaps the backup in and the finally block still
					// re-enables events and stops the progress job.
					if (!Progress.Progress_Step())
					{
						Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
						return ImportExportResult.CancelledByUser;
					}
				}
				// Later passes work only on nodes inside the document, so the list now holds the
				// moved copies.
				addingNodes = addingNodesMoved;
				foreach (XmlNodeCM oldNode in replacingNodes.Keys)
				{
					XmlNodeCM record = GetDictionaryRecordForNode(oldNode);
					CAnchor anchor = GetRecordAnchor(record);
					if (!anchor.IsEmpty())
						changedAnchors.Add(anchor);
					// Replacement is done in place: the existing node keeps its identity in the
					// tree, and only its children are cleared and replaced by copies of the
					// incoming node's children.
					RemoveAllChildren(oldNode);
					if (replacingNodes[oldNode].HasChildNodes)
					{
						foreach (XmlNodeCM child in replacingNodes[oldNode].ChildNodes)
							oldNode.AppendChild(CopyFromAnotherDocument(child));
					}
					AddXmlAttribute(oldNode, "Imported", "");
					if (!Progress.Progress_Step())
					{
						Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
						return ImportExportResult.CancelledByUser;
					}
				}

				// Привязка - как отдельный дополнительный процесс(перенос с более высокого уровня)
				List<XmlNodeCM> allNodesList = new List<XmlNodeCM>(addingNodes.Count + replacingNodes.Count);
				allNodesList.AddRange(addingNodes);
				allNodesList.AddRange(replacingNodes.Keys);
				// This is needed to convert TempAnchors and added references to ones with real anchor values
				foreach (XmlNodeCM record in allNodesList)
				{
					// Registers every record and every element below it in document.anchorsToNodes
					// before any reference is resolved, so references between two newly imported
					// records can find each other.
					Import_ProcessAnchors(record);
				}
				// Attaching each referenced record in given list sequence
				// The list sequence is created on class constructor by enumerating referencing records tree from the LanlaRa schema
				// Don't remove it!
				for (int i = anchorRefsProcessOrder.Count - 1; i >= 0; i--)
				{
					// A record is attached when its parent element's name equals the current item;
					// records whose parent matches no item are skipped in this pass.
					var curItem = anchorRefsProcessOrder[i];
					foreach (XmlNodeCM record in allNodesList)
						if (record.ParentNode != null && record.ParentNode.Name.Equals(curItem))
						{
							Import_ProcessImported(record);
							if (!Progress.Progress_Step())
							{
								Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
								return ImportExportResult.CancelledByUser;
							}
						}
				}
				// Преобразование всех Enum из числового в строковый формат
				foreach (XmlNodeCM record in allNodesList)
				{
					// Runs after the attach pass, converting enumeration values stored in the
					// records to their string form according to each record's schema element.
					ProcessEnumerationsInternal(GetSchemaElement(record),record);
					if (!Progress.Progress_Step())
					{
						Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
						return ImportExportResult.CancelledByUser;
					}
				}
				foreach (XmlNodeCM replacedRecord in replacingNodes.Keys)
				{
					// After a record's content is replaced, other places in the document that
					// refer to it by anchor are updated from the document root.
					CAnchor replacedRecordAnchor = GetRecordAnchor(replacedRecord, true);
					PropagateDictionaryItemReplace(document.DocumentElement, replacedRecord, replacedRecordAnchor);
					if (!Progress.Progress_Step())
					{
						Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
						return ImportExportResult.CancelledByUser;
					}
				}
				//Установка внешних параметров
				foreach (XmlNodeCM record in allNodesList)
				{
					// Last pass: clears the import marker, applies external editing values and
					// queues each record's anchor as changed.
					record.RemoveAttribute("Imported");
					ProcessExternalEditingValues(record, true);
					CAnchor anchor = GetRecordAnchor(record, true);
					if (!anchor.IsEmpty())
						changedAnchors.Add(anchor);
				}
				#endregion //l1
				// Загружаем файлы данных, если они есть и идет импорт в базу
				if (otherFiles != null && !ImportSchemaAndOtherToDB(otherFiles.ToArray(), true, null, out message, database))
				{
					Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
					return ImportExportResult.Error;
				}
				// The structure changed wholesale, so the anchor index and schema cache are
				// rebuilt from scratch rather than patched.
				document.anchorsToNodes.Clear();
				InitNodesToSchemaCache(document);
				ProcessAnchors (document.DocumentElement,null, true);
				// Set only on full success; every cancel or error path restores the saved flag
				// instead.
				Modified = true;
				}
				catch
				{
					// Any exception, including messages raised through MessagesGUI, first restores
					// the backup and is then re-thrown unchanged.
					Import_Undo(oldDoc, oldChangedAnchors, oldRemovedAnchors, oldRemovedAnchorDictionaries, oldModified);
					throw;
				}
			}
			finally
			{
				ProcessNodeInsertedEvents = true;
				enableEvents = true;
				Progress.Progress_JobStopped();
			}
			return ImportExportResult.OK;
		}

		/// <summary>
		/// Reverts an import: the anchor collections and modified flag go back to their saved
		/// values, and the backup document replaces the current one. Because the document object
		/// itself is swapped, its anchor index and schema cache are rebuilt and the raw document
		/// events are subscribed again.
		/// </summary>
		void Import_Undo(XmlDocumentCM backupDocument, IEnumerable<CAnchor> savedChangedAnchors, IEnumerable<CAnchor> savedRemovedAnchors, Dictionary<CAnchor, string> savedRemovedAnchorDictionaries, bool savedModified)
		{
			changedAnchors.Clear();
			removedAnchors.Clear();
			changedAnchors.AddRange(savedChangedAnchors);
			removedAnchors.AddRange(savedRemovedAnchors);
			// A new dictionary is built from the saved one, so later changes to the backup copy do
			// not leak into the restored state.
			removedAnchorsDictionaries = new Dictionary<CAnchor, string>(savedRemovedAnchorDictionaries);
			Modified = savedModified;
			document = backupDocument;
			document.anchorsToNodes.Clear();
			InitNodesToSchemaCache(document);
			ProcessAnchors(document.DocumentElement, null, true);
			SubscribeToRawDocumentEvents();
		}

		/// <summary>
		/// Finishes one imported record in three steps. It assigns temporary anchors, resolves the
		/// record's anchor references in the XML, then checks the schema's minOccurs rules against
		/// the record's children.
		/// </summary>
		void Import_ProcessImported(XmlNodeCM record)
		{
			AssignTempAnchors(record);
			ProcessAnchorReferencesInXmlImpl(record, true);
			CheckMinOccurs(record, GetSchemaChildrenDictionaryInternal(GetSchemaElement(record)));
		}

		/// <summary>
		/// Walks a record and every element below it, pointing each non-empty anchor at its node in
		/// document.anchorsToNodes; if an anchor repeats, the later node wins.
		/// </summary>
		void Import_ProcessAnchors(XmlNodeCM record)
		{
			CAnchor anchor = GetRecordAnchor(record, true);
			if (!anchor.IsEmpty())
				document.anchorsToNodes[anchor] = record;
			if (record.HasChildNodes)
				foreach(XmlNodeCM node in record.ChildNodes)
					if (node.NodeType == XmlNodeType.Element) Import_ProcessAnchors(node);
		}

		/// <summary>
		/// Returns its argument unchanged when it is not null, so it can wrap a lookup inline; a
		/// null input is reported as ImportInvalidData.
		/// </summary>
		static object Import_CheckNull(object o)
		{
			if (o == null)
				MessagesGUI.ThrowMessage("ImportInvalidData");
			return o;
		}
		/// <summary>
		/// Сравнивает записи в существующем XML-документе и импортируемом с целью обнаружения возможных совпадений.
		/// При нахождении обнаруживаемых записей предлагает перечисленные далее возможности разрешения
		/// конфликтов при импорте: <list>
		/// <item>Перезаписать записи в имеющемся документе записями из импортируемого документа</item>
		/// <item>Использовать имеющиеся записи вместо записей импортируемого документа</item>
		/// <item>Прервать процесс сравнения записей.</item>
		/// </list>
		/// В требуемых случаях создаются новые записи и заносятся для добавления в структуру документа.
		/// </summary>
		/// <param name="importingData">Документ XML, импортируемый файл</param>
		/// <param name="anchorsMap">Карта замены якорей</param>
		/// <param name="addingNodes">Список записей на вставку в новом документе</param>
		/// <param name="replacingNodes">Список записей, которые должны быть заменены записями из импортируемого документа.</param>
		/// <param name="allowCancel">Отображать кнопку Cancel в прогрессе</param>
		/// <param name="processSubdictionaries">Следует ли производить поиск во вложенных словарях при импорте</param>
		private ImportExportResult Import_ProcessExistingRecords(XmlNodeCM importingData,
			Dictionary<CAnchor, CAnchor> anchorsMap, List<XmlNodeCM> addingNodes, Dictionary<XmlNodeCM, XmlNodeCM> replacingNodes,
			bool allowCancel, bool processSubdictionaries)
		{
			// Shared by all records: once forAll or forDictionary is set, this last chosen
			// resolution is reused without asking again.
			ImportCollisionResolve res = XmlWithSchemaDocument.ImportCollisionResolve.Cancel;
			bool forAll = false;
			// Set when the user answers Yes to the no-identity prompt, which suppresses that
			// prompt for the rest of the import, including the recursive helper.
			bool noIdentityForAll = false;

			// Started with a total of 0 steps; Progress_Step is still called once per incoming
			// record so the user can cancel.
			Progress.Progress_TaskStarted(Messages.Get("Progress_ImportFileLoading"), 0, allowCancel);
			//Обрабатывать каждую запись в указанном файле:
			foreach (XmlNodeCM dictionaryInImportingXml in importingData.ChildNodes)
			{
				// Reset for each top-level dictionary, so a "for this dictionary" answer does not
				// carry over to the next one.
				bool forDictionary = false; // способ, выбранный для текущего словаря
				// Each top-level element of the file must have a same-named child under the
				// document root; otherwise the file is rejected.
				XmlNodeCM dictionaryInDoc = Import_CheckNull(GetImmediateChildByName(document.DocumentElement, dictionaryInImportingXml.Name)) as XmlNodeCM; // словарь в текущем документе
				XmlSchemaElement dictionarySchema = GetSchemaElement(dictionaryInDoc); // схема текущего словаря
				List<XmlSchemaElement> subDictionaries = GetSubDictionaries(dictionarySchema);
				// Производим обработку записей и их вложенных словарей
				foreach (XmlSchemaElement candidatesDict in subDictionaries)
				{
					// When the sub-dictionary schema is the dictionary itself, the dictionary node
					// holds the records; otherwise they are under its same-named child.
					var docCandidates = (XmlNodeCM)Import_CheckNull(dictionaryInDoc.Name == candidatesDict.Name ? dictionaryInDoc : XmlWithSchemaDocument.GetChildByName(dictionaryInDoc, candidatesDict.Name));
					XmlSchemaObjectCollection candidatesList = XmlWithSchemaDocument.GetSchemaChildren(candidatesDict);
					XmlSchemaElement recordComplexSchemaElement = null;
					// The record schema is the first child marked Lanlara:Creatable, falling back
					// to the first child of the dictionary schema.
					foreach (XmlSchemaElement currentCandidate in candidatesList)
					{
						if (XmlWithSchemaDocument.GetSchemaAttribute(currentCandidate,"Lanlara:Creatable",false))
						{
							recordComplexSchemaElement = currentCandidate;
							break;
						}
					}
					if (recordComplexSchemaElement == null)
						recordComplexSchemaElement = (XmlSchemaElement) candidatesList[0];
					// The identity path names the node whose text identifies a record; it is split
					// on either slash, e.g. "Info\Code" gives ["Info", "Code"].
					string identityPath = XmlWithSchemaDocument.GetSchemaAttribute(recordComplexSchemaElement, "Lanlara:Identity", null);
					bool noIdentity = identityPath == null;
					// Проверка на возможность выборки записей из файла по схеме текущего элемента или вложенного словаря
					if (identityPath == null && !noIdentityForAll)
					{
						// With the default OnImportNoIdentityResolve (Cancel), a dictionary
						// without identity always ends in ImportImpossible_NoIdentity; Yes
						// continues and stops asking, No continues for this dictionary only.
						DialogResult dr = OnImportNoIdentityResolve(docCandidates,recordComplexSchemaElement);
						switch(dr)
						{
							case DialogResult.Yes:
								noIdentityForAll = true;
								break;
							case DialogResult.No:
								break;
							default:
								MessagesGUI.ThrowMessage("ImportImpossible_NoIdentity", XmlWithSchemaDocument.GetCaption(recordComplexSchemaElement, false));
								break;
						}
					}
					string[] identityNodes = identityPath != null ? identityPath.Split('\\', '/') : null;
					XmlNodeCM importingCandidates = dictionaryInImportingXml.Name == candidatesDict.Name ? dictionaryInImportingXml : XmlWithSchemaDocument.GetChildByName(dictionaryInImportingXml, candidatesDict.Name);
					// Простые значения словаря заменяются значениями из импортируемого файла
					if (dictionaryInImportingXml.Name != candidatesDict.Name && importingCandidates != null && dictionaryInImportingXml.HasChildNodes)
					{
						foreach (XmlNodeCM importingChild in dictionaryInImportingXml.ChildNodes)
						{
							XmlSchemaElement importingChildSchema = GetSchemaChildByName(dictionarySchema, importingChild.Name);
							if (CheckSchemaSimpleType(importingChildSchema) != null)
							{
								XmlNodeCM existingChild = GetChildByName(dictionaryInDoc, importingChild.Name);
								if (existingChild != null)
									replacingNodes[existingChild] = importingChild;
							}
							else if (importingChild.HasChildNodes)
							{
								foreach (XmlNodeCM importingGrandChild in importingChild.ChildNodes)
								{
									XmlSchemaElement importingGrandChildSchema = GetSchemaChildByName(importingChildSchema, importingGrandChild.Name);
									if (CheckSchemaSimpleType(importingGrandChildSchema) != null)
									{
										XmlNodeCM existingParent = GetChildByName(dictionaryInDoc, importingChild.Name);
										XmlNodeCM existingGrandChild = GetChildByName(existingParent, importingGrandChild.Name);
										if (existingGrandChild != null)
											replacingNodes[existingGrandChild] = importingGrandChild;
									}
								}
							}
						}
					}

					if (importingCandidates != null && importingCandidates.HasChildNodes)
					foreach (XmlNodeCM importingNewDictCandidate in importingCandidates.ChildNodes)
					{
						// Подготавливаем значение атрибута для тестирования на равенство

						XmlNodeCM importingNewDictCandidateId = GetNode(importingNewDictCandidate, identityNodes);
						// Identity value of the incoming record; when its identity node is absent
						// it stays null, no search is made and the record is added as new.
						string identityVal = importingNewDictCandidateId != null ? ((XmlNodeCM) Import_CheckNull(importingNewDictCandidateId)).InnerText : null;

						//ВАЖНО!!!! Контроль identity!!!!
						//if we processing struct and identityValue==null then don't find equal record
						XmlNodeCM foundEqual = null;
						if (identityVal != null)
						{
							//Ищем совпадения:
							if(docCandidates.HasChildNodes)
								foreach (XmlNodeCM importedExistDictCandidate in docCandidates.ChildNodes)
								{
									// Without an identity, an existing element counts as a
									// candidate when its name matches the incoming one, and the
									// first such element is taken as equal. With an identity,
									// candidates must be named like the record schema.
									bool isValidElement = noIdentity ? importingNewDictCandidate.Name.Equals(importedExistDictCandidate.Name) :
										importedExistDictCandidate.Name.Equals(recordComplexSchemaElement.Name);

									if (isValidElement)
									{
										XmlNodeCM nodeExpr = GetNode(importedExistDictCandidate, identityNodes);
										string transformed = identityVal;

										// An enumeration identity is compared by name: the
										// incoming value is converted with GetEnumerationName
										// before being compared with the existing text.
										if (IsEnum(GetSchemaElement(nodeExpr)))
										{
											transformed = GetEnumerationName(identityVal, GetSchemaElement(nodeExpr));
										}
										// выставляем условие для KadrsEntry, как для справочника!
										if ((nodeExpr.InnerText.Equals(transformed)) || noIdentity)
										{
											foundEqual = importedExistDictCandidate;
											break;
										}
									}
								}
							// With paging, the matching record may not be in memory, so the
							// database is searched by identity, and the record and its required
							// references are loaded before it is fetched by anchor.
							if (isDataBase && IsPagingEnabled && (!noIdentity) && (foundEqual == null))
							{
								CAnchor anchor = database.GetRecordIdByIdentity(docCandidates.Name, identityVal);
								if (!anchor.IsEmpty())
								{
									Dictionary<XmlNodeCM, UniqueList<CAnchor>>
										references = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();

									LoadRequiredOnlyReferencedNodes(docCandidates, new List<CAnchor> {anchor},
										references, true, progress);
									foundEqual = GetDictionaryRecord(anchor);
								}
							}
						}
						if (foundEqual != null)
						{
							// A partially loaded record is loaded in full, together with its
							// references, before it can be shown in the collision prompt or
							// overwritten.
							if (IsPartialNode(foundEqual))
							{
								LoadNodeAndReferenced(docCandidates, ref foundEqual, false);
							}

							// Если не выбран распространяющийся способ обработки, то возвращает способ выбранный пользователем для текущей записи
							if (forAll == false && forDictionary == false)
								res = OnImportCollision(foundEqual,importingNewDictCandidate, recordComplexSchemaElement, candidatesDict, ref forDictionary, ref forAll);

							// Any resolution other than Cancel or Overwrite keeps the existing
							// record as it is.
							switch (res)
							{
								case ImportCollisionResolve.Cancel:
									return ImportExportResult.CancelledByUser;
								case ImportCollisionResolve.Overwrite:
									replacingNodes[foundEqual] = importingNewDictCandidate;
									break;
							}
							// In every non-cancel case, the incoming anchor is mapped to the
							// existing record's anchor so that references in the file end up
							// pointing at the kept record.
							CAnchor importingNewDictCandidateAnchor = GetRecordAnchor(importingNewDictCandidate, true);
							if (!importingNewDictCandidateAnchor.IsEmpty())
								anchorsMap[importingNewDictCandidateAnchor] = GetRecordAnchor(foundEqual, true);

							if (processSubdictionaries)
							{
								// Производится обработка всех вложенных словарей в порядке их задания в схеме
								List<XmlSchemaElement> schemaSubSubDicts = GetSubDictionaries(recordComplexSchemaElement);
								foreach (XmlSchemaElement subSubDictSchema in schemaSubSubDicts)
								{
									XmlNodeCM subSubDictDataFileRecord = XmlWithSchemaDocument.GetChildByName(foundEqual, subSubDictSchema.Name);
									// The first child of each nested dictionary schema is used as
									// its record schema.
									XmlSchemaElement subSubDictSchemaComplexRecord = (XmlSchemaElement) XmlWithSchemaDocument.GetSchemaChildren(subSubDictSchema)[0];
									XmlNodeCM importingDictCandidateSubSubDict = XmlWithSchemaDocument.GetChildByName(importingNewDictCandidate, subSubDictSchema.Name);
									// Запись vs. вложенный словарь - делаем так же, как и для случая Dictionary vs. Record 
									if (importingDictCandidateSubSubDict != null)
									{
										ImportExportResult ier = Import_ProcessExistingRecordsHelper(importingDictCandidateSubSubDict, subSubDictSchema,
											subSubDictDataFileRecord, subSubDictSchemaComplexRecord, ref noIdentityForAll, ref forAll,
											ref forDictionary, anchorsMap, addingNodes, replacingNodes, ref res);
										if (ier != ImportExportResult.OK)
											return ier;
									}
								}
							}
						}
						else
							addingNodes.Add(importingNewDictCandidate);

						if (!Progress.Progress_Step())
							return ImportExportResult.CancelledByUser;
					}
				}
			}
			return ImportExportResult.OK;
		}

		/// <summary>
		/// Recursive form of the matching pass for dictionaries nested inside a matched record. It
		/// shares the prompt flags and the resolution by ref, and fills the same add, replace and
		/// anchor-map collections. Its identity node may hold the identity text itself, or an empty
		/// element carrying an anchor reference to a record elsewhere in the file; in that case
		/// records are matched through the referenced record.
		/// </summary>
		ImportExportResult Import_ProcessExistingRecordsHelper(XmlNodeCM importDictionary, XmlSchemaElement importDictionarySchema,
			XmlNodeCM dictionaryRecordInDoc, XmlSchemaElement dictionaryRecordSchema, ref bool noIdentityForAll, ref bool forAll,
			ref bool forDictionary, Dictionary<CAnchor, CAnchor> anchorsMap, List<XmlNodeCM> addingNodes,
			Dictionary<XmlNodeCM, XmlNodeCM> replacingNodes, ref ImportCollisionResolve collisionResolveWay)
		{
			string identity = GetSchemaAttribute(dictionaryRecordSchema, "Lanlara:Identity", null);
			bool noIdentity = identity == null;
			if (identity == null && !noIdentityForAll)
			{
				DialogResult result = OnImportNoIdentityResolve(dictionaryRecordInDoc, dictionaryRecordSchema);
				switch (result)
				{
					case DialogResult.Yes:
						noIdentityForAll = true;
						break;
					case DialogResult.No:
						break;
					default:
						MessagesGUI.ThrowMessage("ImportImpossible_NoIdentity", GetCaption(dictionaryRecordSchema, false));
						break;
				}
			}
			string[] identityNodes = identity != null ? identity.Split('\\', '/') : null;

			// The records sit either directly in the given node or in its child named like the
			// dictionary schema.
			XmlNodeCM importDict = importDictionary.Name == importDictionarySchema.Name ? importDictionary : GetChildByName(importDictionary, importDictionarySchema.Name);
			if (importDict.HasChildNodes)
				foreach (XmlNodeCM importDictCandidate in importDict.ChildNodes)
				{
					XmlNodeCM importDictCandidateId = GetNode(importDictCandidate, identityNodes);
					CAnchor importDictCandidateAnchorRef = GetRecordAnchorRef(importDictCandidateId, true);

					string transformed = "";
					XmlNodeCM referenced = null;
					XmlNodeCM firstReferencingChild = dictionaryRecordInDoc.FirstChild;
					// The identity schema is taken from the first existing record's identity node
					// when the dictionary has records; otherwise it comes from the record schema
					// along the identity path.
					var identitySchema = firstReferencingChild == null ? (identityNodes == null ? dictionaryRecordSchema : GetSchemaChild(dictionaryRecordSchema, identityNodes)) : GetSchemaElement(GetNode(firstReferencingChild, identityNodes));
					string referencedNodeName = "";
					// An identity node with a non-empty anchor reference and no children is a
					// link: the referenced record is searched among the siblings at the
					// Lanlara:AnchorRef path in the incoming file.
					if (importDictCandidateId != null && !importDictCandidateAnchorRef.IsEmpty() && importDictCandidateId.FirstChild == null)
					{
						if (firstReferencingChild != null)
						{
							XmlNodeCM root = importDictionary.OwnerDocument.DocumentElement;
							XmlNodeCM nodeLink = GetNodeByPath(root, GetSchemaAttribute(identitySchema, "Lanlara:AnchorRef", null));
							while (nodeLink != null)
							{
								CAnchor curAnchor = GetRecordAnchor(nodeLink, true);
								if (importDictCandidateAnchorRef == curAnchor)
								{
									referenced = nodeLink;
									// The Identity attribute of the referenced dictionary's
									// schema; null means that dictionary has no identity, which
									// changes how the comparison below is made.
									referencedNodeName =
										GetSchemaAttribute(GetSchemaChild(SchemaRoot, GetSchemaAttribute(identitySchema, "Lanlara:AnchorRef", null)),
											"Lanlara:Identity", null);
									break;
								}
								nodeLink = nodeLink.NextSibling;
							}
						}
					}
					else
						transformed = GetExpandedInnerText((XmlNodeCM)Import_CheckNull(importDictCandidateId), identitySchema, true).ToString();
					XmlNodeCM dictRecordInDoc = null;
					if (dictionaryRecordInDoc.HasChildNodes)
						foreach (XmlNodeCM node in dictionaryRecordInDoc.ChildNodes)
						{
							if (
								!(noIdentity
								? importDictCandidate.Name.Equals(node.Name)
								: node.Name.Equals(dictionaryRecordSchema.Name)))
								continue;

							if (referenced != null)
							{
								// With no identity on the referenced dictionary, the expanded
								// texts of the incoming referenced record and of the record the
								// existing one points to are compared whole.
								if (referencedNodeName == null)
								{
									XmlSchemaElement referenceIdentity =
										GetSchemaChild(SchemaRoot, GetSchemaAttribute(identitySchema, "Lanlara:AnchorRef", null));
									string currentNewValue = GetExpandedInnerText(referenced, referenceIdentity, true).ToString();
									XmlNodeCM referencedNode = GetDictionaryRecord(GetRecordAnchorRef(GetNode(node, identityNodes), true));
									string currentValue = GetExpandedInnerText(referencedNode, referenceIdentity, false).ToString();

									if (currentNewValue == currentValue)
									{
										dictRecordInDoc = node;
										break;
									}
								}
								else
								{
									// Otherwise only the referenced records' identity values are
									// compared, read from the existing record's identity node and
									// from the incoming referenced record.
									XmlNodeCM referencingIdentity = GetNode(GetNode(node, identityNodes), referencedNodeName);
									if (referencingIdentity != null && referencingIdentity.InnerText == GetNode(referenced, referencedNodeName).InnerText)
									{
										dictRecordInDoc = node;
										break;
									}
								}

							}
							else
							{
								XmlNodeCM expr = GetNode(node, identityNodes);
								string transformed2 = transformed;
								// As in the outer pass, an enumeration identity is compared by its
								// name.
								if (IsEnum(GetSchemaElement(expr)))
								{
									transformed2 = GetEnumerationName(transformed2, GetSchemaElement(expr));
								}
								string restored = GetExpandedInnerText(expr, identitySchema, false).ToString();
								if (restored.Equals(transformed2))
								{
									dictRecordInDoc = node;
									break;
								}
							}
						}
					if (dictRecordInDoc != null)
					{
						// The resolution is asked for only when no "for all" or "for dictionary"
						// choice is active; with the default hook this is Cancel.
						if (!forAll && !forDictionary)
							collisionResolveWay = OnImportSubdictionaryCollision(dictRecordInDoc, importDictCandidate,
								dictionaryRecordSchema, importDictionarySchema, ref forDictionary, ref forAll);

						switch (collisionResolveWay)
						{
							case ImportCollisionResolve.Overwrite:
								replacingNodes[dictRecordInDoc] = importDictCandidate;
								break;
							case ImportCollisionResolve.LeaveExists:
								// Keeping this record means no ancestor may still be scheduled for
								// overwrite, because replacing an ancestor clears its children and
								// would drop the kept record.
								XmlNodeCM parentOfFound = dictRecordInDoc.ParentNode;
								while (parentOfFound != null)
								{
									replacingNodes.Remove(parentOfFound);
									parentOfFound = parentOfFound.ParentNode;
								}
								break;
							case ImportCollisionResolve.Cancel:
								return ImportExportResult.CancelledByUser;
						}
						CAnchor importDictCanAnchor = GetRecordAnchor(importDictCandidate, true);
						if (!importDictCanAnchor.IsEmpty())
							anchorsMap[importDictCanAnchor] = GetRecordAnchor(dictRecordInDoc, true);
						// Goes on down through every nested dictionary of the matched record that
						// the incoming record also carries, using each nested schema's first child
						// as the record schema.
						List<XmlSchemaElement> dictionaryRecordSubSchemaElement = GetSubDictionaries(dictionaryRecordSchema);
						foreach (XmlSchemaElement dictionarySubSchema in dictionaryRecordSubSchemaElement)
						{
							XmlNodeCM subDictionary = GetChildByName(dictRecordInDoc, dictionarySubSchema.Name);
							XmlSchemaElement recordSchemaInSubDictionary = (XmlSchemaElement) GetSchemaChildren(dictionarySubSchema)[0];
							XmlNodeCM checkDict = GetChildByName(importDictCandidate, dictionarySubSchema.Name);
							if (checkDict != null)
							{
								ImportExportResult ier = Import_ProcessExistingRecordsHelper(checkDict, dictionarySubSchema, subDictionary,
									recordSchemaInSubDictionary, ref noIdentityForAll, ref forAll, ref forDictionary, anchorsMap, addingNodes, replacingNodes, ref collisionResolveWay);
								if (ier != ImportExportResult.OK)
									return ier;
							}
						}
					}
					else
						addingNodes.Add(importDictCandidate);
				}
			return ImportExportResult.OK;
		}

		/// <summary>
		/// Decides how to resolve an incoming record that matches an existing one, and may set
		/// forDictionary or forAll so the choice is reused. This default returns Cancel, which
		/// stops the import.
		/// </summary>
		protected virtual ImportCollisionResolve OnImportCollision(XmlNodeCM documentRecord, XmlNodeCM importingRecord, XmlSchemaElement recordSchema, XmlSchemaElement dictionarySchema, ref bool forDictionary, ref bool forAll)
		{
			return ImportCollisionResolve.Cancel;
		}

		/// <summary>
		/// Asks what to do when a record schema has no identity; Yes stops further asking, No
		/// continues, anything else aborts. This default returns Cancel, which aborts.
		/// </summary>
		protected virtual DialogResult OnImportNoIdentityResolve(XmlNodeCM dictionary, XmlSchemaElement dictionarySchema)
		{
			return DialogResult.Cancel;
		}

		/// <summary>
		/// Collision hook for records in nested dictionaries, used in the same way as
		/// OnImportCollision; this default returns Cancel.
		/// </summary>
		protected virtual ImportCollisionResolve OnImportSubdictionaryCollision(XmlNodeCM documentRecord, XmlNodeCM importingRecord, XmlSchemaElement recordSchema, XmlSchemaElement dictionarySchema, ref bool forDictionary, ref bool forAll)
		{
			return ImportCollisionResolve.Cancel;
		}

		/// <summary>
		/// Recursively rewrites every anchor and anchor reference in the incoming tree through
		/// anchorsMap. An anchor with no entry gets a fresh one, which is stored so that every
		/// later occurrence of the same old anchor maps to it too. For example, with A→B in the map
		/// and C absent, id A becomes B, and both id C and a reference to C become one new anchor
		/// N. This keeps links inside the file intact.
		/// </summary>
		static void Import_ChangeAnchors(Dictionary<CAnchor,CAnchor> anchorsMap, XmlNodeCM node)
		{
			CAnchor id = GetRecordAnchor(node, true);
			CAnchor idRef = GetRecordAnchorRef(node, true);
			if (!id.IsEmpty() || !idRef.IsEmpty())
			{
				if (!id.IsEmpty())
				{
					if (anchorsMap.ContainsKey(id))
						id = anchorsMap[id]; else
					{
						anchorsMap[id] = CAnchor.CreateNew();
						id = anchorsMap[id];
					}
					SetRecordAnchor(node, id);
				}
				if (!idRef.IsEmpty())
				{
					if (anchorsMap.ContainsKey(idRef))
						idRef = anchorsMap[idRef]; else
					{
						anchorsMap[idRef] = CAnchor.CreateNew();
						idRef = anchorsMap[idRef];
					}
					SetRecordAnchorRef(node, idRef);
				}
			}
			if (node.HasChildNodes)
				foreach(XmlNodeCM child in node.ChildNodes)
					if (child.NodeType == XmlNodeType.Element) Import_ChangeAnchors(anchorsMap, child);
		}
#endregion //Import
	}
}
