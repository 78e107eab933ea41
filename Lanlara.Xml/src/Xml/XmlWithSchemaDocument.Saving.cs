/*
 * Writes the document's data either to an XML file or to a database, and clears the pending-change
 * tracking once the data is stored. A file save writes a temporary "<name>.new" file and then
 * swaps it in for the target. In partial mode the file is rebuilt from database rows instead of
 * the in-memory tree. A database save collects records to store from SavePreparationAsListForDB
 * and SaveToDBPrepareListHelper, and deletions from removedAnchors, then hands both to SaveNodes
 * in one call. All saves share the same sequence: FireDocumentSaving may cancel or rename,
 * enableEvents is off until the finally block, then FireDocumentSaved runs and Modified is reset.
 */
using System;         
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

using Lanlara.DB;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
	public partial class XmlWithSchemaDocument
	{
		/// <summary>
		/// Clones the source node and deep-imports the clone, so the source is left unchanged and
		/// the appended node belongs to xmlDoc.
		/// </summary>
		private static void CopyXmlDocument(XmlDocumentCM xmlDoc, XmlNodeCM xmlSrc)
		{
			xmlDoc.AppendChild(xmlDoc.ImportNode(xmlSrc.Clone(), true));
		}

		/// <summary>
		/// Saves only when there are pending changes, because forceSave is false.
		/// </summary>
		public void Save(string fileName)
		{
			Save(fileName, false);
		}
		
		/// <summary>
		/// Does nothing but log a warning unless forceSave is set, Modified is true, or an anchor
		/// is changed or removed. The target file is touched only after the full content has been
		/// written to the ".new" file.
		/// </summary>
		public void Save(string fileName, bool forceSave)
		{
			if (forceSave || Modified || changedAnchors.Count > 0 || removedAnchors.Count > 0)
			{
				Log.Write(GetType().Name, "Save() Begin", Log.LogLevel.Debug);

				// Set before the try block so the finally block always has a name to check, even
				// if the saving event throws.
				string	newName		= fileName + ".new";
				bool	saveSuccess = false;

				try
				{
					// Generating event before save
					string newFileName;
					// A false result cancels the save. Modified keeps its value, and the finally
					// block still re-enables events and logs the end.
					if (FireDocumentSaving(fileName, out newFileName))
						fileName = newFileName;
					else
					{
						return;
					}

					enableEvents = false;

					// Recomputed because the saving handler may have supplied a different target
					// name.
					newName = fileName + ".new";

					string schemaLocation;

					// Если мы сохраняемся в файл по частям, то нужно еще и поправить Schema Location в документе
					if (this.IsPartialMode)
					{
						// A relative path from the target file to SchemaPath is used only when the
						// current root carries a schemaLocation attribute. Otherwise it falls back
						// to the schema root name plus ".xsd".
						if (Xml.DocumentElement != null && Xml.DocumentElement.GetAttributeNode("schemaLocation") != null)
						{
							schemaLocation = Util.CreateRelativePath(fileName, SchemaPath);
						}
						else
						{
							schemaLocation = documentSchemaRoot.Name + ".xsd";
						}

						// The partial-mode file is assembled as text. The root element is rebuilt
						// with only the schemaVersion, schemaLocation and schemaName attributes,
						// and record bodies are read back from the database.
						using (StreamWriter sw = File.CreateText(newName))
						{
							sw.WriteLine("<!--Created by {0} {1}-->", Messages.Get("FullProgramName"), Assembly.GetCallingAssembly().GetName().Version);

							sw.WriteLine("<" + ((Xml.DocumentElement != null) ? (Xml.DocumentElement.Name) : "") + " schemaVersion=\"" + SchemaVersion + "\"" + " schemaLocation=\"" + schemaLocation + "\"" + " schemaName=\"" + SchemaName + "\"" + ">");

							foreach (XmlNodeCM child in Xml.ChildNodes)
							{
								// Top-level children with no child nodes produce no output at all.
								if (child.HasChildNodes)
								{
									// Это словари
									foreach (XmlNodeCM record in child.ChildNodes)
									{
										XmlSchemaElement recordSchema = GetSchemaElement(record);
										// Column lists are keyed by schema element. The lookup
										// below indexes them with this same recordSchema for every
										// entry of the record.
										Dictionary<XmlSchemaElement, List<string>> recodyColumsBySchema = GetRecordColumns(recordSchema);

										StringWriter recordWriter = new StringWriter();
										// Entries are indented one tab per level under the
										// hand-written opening tag.
										XmlTextWriter recordTextWriter = new XmlTextWriter(recordWriter) {Formatting = Formatting.Indented, Indentation = 1, IndentChar = '\t'};

										recordWriter.WriteLine("<" + record.Name + ">");

										if (record.HasChildNodes)
										{
											foreach (XmlNodeCM recordEntry in record.ChildNodes)
											{
												XmlSchemaElement recordEntrySchema = GetSchemaElement(recordEntry);
												// Each entry is reloaded by its anchor with the
												// record's column list. An entry the database does
												// not return, or that LoadXml turns into null, is
												// left out of the file.
												ConfigDBRecord recordFromDb = database.LoadNode(record.Name, GetRecordAnchor(recordEntry), recodyColumsBySchema[recordSchema]);
												if (recordFromDb != null)
												{
													XmlNodeCM recordDocument = LoadXml(recordFromDb, recordEntrySchema, database, null);
													// Записываем рекорд
													if (recordDocument != null)
														recordDocument.WriteTo(recordTextWriter, false);
												}
											}
										}

										recordWriter.WriteLine();
										recordWriter.WriteLine("</{0}>", record.Name);

										// The StringWriter's accumulated text is written into the
										// output file.
										sw.Write(recordWriter);
									}
								}
							}
							sw.WriteLine("</" + ((Xml.DocumentElement != null) ? (Xml.DocumentElement.Name) : "") + ">");
						}
					}
					else
					{
						using (StreamWriter sw = File.CreateText(newName))
						{
							// Outside partial mode the whole content comes from SavePreparation's
							// result, written in a single call.
							sw.Write(this.SavePreparation(newName).ToString());
						}
					}

					// XmlPath is switched to the new name before the file swap, so it already
					// holds the new name if the delete or move below throws.
					XmlPath = fileName;

					// Holds the original file's attributes so they can be restored. A target that
					// does not exist yet ends up with Normal.
					FileAttributes ft = FileAttributes.Normal;
					if (File.Exists(fileName))
					{
						ft = File.GetAttributes(fileName);
						// A read-only target cannot be deleted, so its attributes are reset first.
						if ((ft & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
							File.SetAttributes(fileName, FileAttributes.Normal);

						File.Delete(fileName);
					}

					// The original is deleted before the move, so between these two steps no file
					// exists under fileName.
					File.Move(newName, fileName);

					// Restores the saved attributes, including ReadOnly, on the replacement file.
					File.SetAttributes(fileName, ft);

					// Generating event after save
					FireDocumentSaved(fileName, null);

					// Reached only after the swap and the saved event, so any earlier exception
					// leaves Modified set.
					Modified = false;

					saveSuccess = true;

					UnlockRecords(null);
				}
				finally
				{
					// The ".new" file is removed only after a successful save. When an exception
					// escapes, it stays on disk.
					if (saveSuccess && File.Exists(newName))
						File.Delete(newName);

					enableEvents = true;

					Log.Write(GetType().Name, "Save() End", Log.LogLevel.Debug);
				}
			}
			else
				Log.Write(Messages.Get("NothingToSave"), Log.LogLevel.Warning);
		}

		#region SaveToDB

		/// <summary>
		/// Returns a status instead of throwing. A ConfigManagerException with the duplicate id
		/// becomes ErrorDuplicateRecord, and any other exception becomes Error.
		/// </summary>
		public SaveErrorType SaveToDB(bool dropDictionary, DatabaseWrapper newDatabase, bool forceSave, bool silent)
		{
			SaveErrorType res = new SaveErrorType {Error = SaveErrorEnum.OK};
			
			try
			{
				if (forceSave || Modified || changedAnchors.Count > 0 || removedAnchors.Count > 0)
				{
					Log.Write(Messages.Get("SavingToDatabase"));

					string newFileName;
					if (FireDocumentSaving(null, out newFileName) == false)
					{
						res.Error = SaveErrorEnum.DontSave;
						return res;
					}

					if (!silent)
					{
						this.Progress.Progress_JobStarted(Messages.Get("SavingToDatabase"));
						this.Progress.Progress_TaskStarted(Messages.Get("SavingToDatabase"), 0, false);
					}

					enableEvents = false;

					List<ConfigDBRecord> records = new List<ConfigDBRecord>();

					// Three cases are possible. Without forceSave, only tracked changes are saved.
					// With forceSave and dropDictionary, tables are recreated and copied, then
					// tracked changes are saved. With forceSave alone, SaveToDBSaveAllDictionaries
					// replaces this whole block.
					if (!forceSave || dropDictionary)
					{
						// A null newDatabase means the document's current database is the target.
						DatabaseWrapper db = newDatabase ?? database;

						if (dropDictionary) // пересоздаем таблицы
						{
							// Создаем таблицы в бд
							DatabaseUpdater.UpdateTables(Schema, db, db.IsStoreAsXml ? DatabaseUpdater.ConvertDatabaseOption.None : DatabaseUpdater.ConvertDatabaseOption.FromXmlToNonXml, true, Progress, null);

							// Копируем все таблицы в новую бд, если нужно
							if (!SaveToDBCopyAllDatabaseHelper(newDatabase, silent))
								res.Error = SaveErrorEnum.Error;
						}

						// Выншяем из мертвых
						List<ConfigDBRecord> deadRecords = new List<ConfigDBRecord>();
						// Removed anchors without a dictionary name in removedAnchorsDictionaries
						// produce no delete record.
						foreach (CAnchor anchor in removedAnchors)
						{
							string tableName = removedAnchorsDictionaries.ContainsKey(anchor) ? removedAnchorsDictionaries[anchor] : null;

							if (tableName != null)
							{
								ConfigDBRecord deadRecord = new ConfigDBRecord {tableName = tableName, Id = anchor};
								XmlSchemaElement sch = GetDictionaryOrSavingDictionary(SchemaRoot, tableName);
								FillAdditionalColumns(sch, deadRecord);
								deadRecords.Add(deadRecord);
							}
						}

						// выполняем предобработку
						Dictionary<string, UniqueList<CAnchor>> saveList = new Dictionary<string, UniqueList<CAnchor>>();
						// Filled by the preparation step with anchors to save, grouped under each
						// dictionary node name.
						this.SavePreparationAsListForDB(saveList, silent);

						List<LinksInfo> linksInfoList = new List<LinksInfo>();

						// Теперь надо разгрести рефы
						for (int idx = anchorRefsProcessOrder.Count - 1; idx >= 0; idx--)
						{
							// Dictionaries are handled in reverse anchorRefsProcessOrder and
							// removed from saveList as they go. For example, order [A, B, C] with
							// saveList {A, C, D} handles C, then A, and the loop below handles D.
							string nodeName = anchorRefsProcessOrder[idx];
							if (saveList.ContainsKey(nodeName))
							{
								XmlNodeCM node = GetChildByName(Xml.DocumentElement, nodeName);
								string message = string.Format(Messages.Get("ProcessingNode"), GetNodeUINameInternal(node, GetSchemaElement(node), false, null));

								if (!silent)
								{
									this.Progress.Progress_TaskStarted(message, 0, false);
									this.Progress.Progress_Step();
								}

								SaveToDBPrepareListHelper(saveList[nodeName], node, records, linksInfoList, silent, false, message);
								saveList.Remove(nodeName);
							}
						}

						// Dictionaries left over here get no progress message, so their periodic
						// steps show no counts.
						foreach (string nodeName in saveList.Keys)
						{
							XmlNodeCM node = GetChildByName(Xml.DocumentElement, nodeName);

							SaveToDBPrepareListHelper(saveList[nodeName], node, records, linksInfoList, silent, false);
						}

						// Если мы сохраняем документ целиком, то нет смысла учитывать refs, 
						// потому по записям, которые будут сохранены в хд, нужно перестроить 
						// слинкованные значения
						List<ReferencesInfo> referencesInfoList = new List<ReferencesInfo>(records.Count);
						// Records whose anchor no longer resolves to a document node or a schema
						// element contribute no reference info.
						foreach (ConfigDBRecord record in records)
						{
							XmlNodeCM recordDoc = GetDictionaryRecord(record.Id);
							XmlSchemaElement recordSch = GetSchemaElement(recordDoc);
							if (recordDoc != null && recordSch != null)
							{
								ReferencesInfo refInfo = GetReferencesInfo(recordDoc, recordSch);
								if (refInfo != null)
									referencesInfoList.Add(refInfo);
							}
						}

						Log.Write(string.Format(Messages.Get("SavingRecords"), records.Count, deadRecords.Count));

						// Saves and deletions go to the database in one call, together with the
						// reference and link information.
						db.SaveNodes(records, deadRecords, referencesInfoList, linksInfoList, silent ? null : this.Progress);

						UnlockRecordsInDatabase(changedAnchors);

						// Корректируем список изменненых рефов
						foreach (CAnchor anchor in changedAnchors)
						{
							// Every saved anchor is removed from each identity-root set. Only the
							// set contents change, so walking Keys stays valid.
							foreach (CAnchor identityRoot in this.createdByAnchorIdentityAnchor.Keys)
							{
								if (this.createdByAnchorIdentityAnchor[identityRoot].Contains(anchor))
								{
									this.createdByAnchorIdentityAnchor[identityRoot].Remove(anchor);
								}
							}
						}

						UnlockRecordsInDatabase(removedAnchors);

						// After these clears there are no pending changes left, which the
						// dirtiness check at the start depends on.
						changedAnchors.Clear();
						removedAnchors.Clear();
						removedAnchorsDictionaries.Clear();
						changedWOAnchors.Clear();

						// The node-to-schema cache is rebuilt after the save.
						this.InitNodesToSchemaCache(document);
					}
					else
					{
						SaveToDBSaveAllDictionaries(newDatabase);
					}

					// Runs in both branches, and receives dropDictionary and the target database.
					SaveToDBSaveFiles(dropDictionary, newDatabase, silent);

					// In the force-save-all branch records stays empty, so the saved event then
					// receives an empty anchor list.
					List<CAnchor> anchors = new List<CAnchor>(records.Count);
					foreach (ConfigDBRecord rec in records)
						anchors.Add(rec.Id);

					// Generating event after save
					FireDocumentSaved(null, anchors);

					Modified = false;
				}
				else
				{
					res.Error = SaveErrorEnum.NothingToSave;
					Log.Write(Messages.Get("NothingToSave"), Log.LogLevel.Warning);
				}
			}
			catch (ConfigManagerException ex)
			{
				Log.Write(ex);

				// A ConfigManagerException with Id DatabaseDuplicateError is reported as a duplicate record and
				// carries the original message to the caller. All other failures become a generic
				// Error.
				if (ex.Id == (int)ConfigManagerExceptionIDs.DatabaseDuplicateError)
				{
					res.Error = SaveErrorEnum.ErrorDuplicateRecord;
					res.Message = ex.OriginalMessage;
				}
				else
					res.Error = SaveErrorEnum.Error;
			}
			catch (Exception ex)
			{
				Log.Write(ex);

				res.Error = SaveErrorEnum.Error;
			}
			finally
			{
				// Runs on every exit, including the DontSave return. It re-enables events and,
				// when not silent, stops the progress job.
				enableEvents = true;
				if (!silent)
				{
					this.Progress.Progress_JobStopped();
				}
			}

			return res;
		}

		/// <summary>
		/// Always writes to the document's own database and never forces a save. With
		/// allowPartialSave, only the records the database reports as stored are cleared from
		/// tracking.
		/// </summary>
		public SaveErrorType SaveToDB(bool allowPartialSave, bool silent)
		{
			SaveErrorType res = new SaveErrorType{Error = SaveErrorEnum.OK};

			try
			{
				if (Modified || changedAnchors.Count > 0 || removedAnchors.Count > 0)
				{
					Log.Write(Messages.Get("SavingToDatabase"));

					string newFileName;
					if (FireDocumentSaving(null, out newFileName) == false)
					{
						res.Error = SaveErrorEnum.DontSave;
						return res;
					}

					if (!silent)
					{
						this.Progress.Progress_JobStarted(Messages.Get("SavingToDatabase"));
						this.Progress.Progress_TaskStarted(Messages.Get("SavingToDatabase"), 0, false);
					}

					enableEvents = false;

					List<ConfigDBRecord> records = new List<ConfigDBRecord>();

					// Выншяем из мертвых
					List<ConfigDBRecord> deadRecords = new List<ConfigDBRecord>();
					// Builds delete records the same way as the other overload, skipping anchors
					// that have no dictionary name.
					foreach (CAnchor anchor in removedAnchors)
					{
						string tableName = removedAnchorsDictionaries.ContainsKey(anchor) ? removedAnchorsDictionaries[anchor] : null;

						if (tableName != null)
						{
							ConfigDBRecord deadRecord = new ConfigDBRecord {tableName = tableName, Id = anchor};
							XmlSchemaElement sch = GetDictionaryOrSavingDictionary(SchemaRoot, tableName);
							FillAdditionalColumns(sch, deadRecord);
							deadRecords.Add(deadRecord);
						}
					}

					// выполняем предобработку
					Dictionary<string, UniqueList<CAnchor>> saveList = new Dictionary<string, UniqueList<CAnchor>>();
					// The preparation and ordering below match the other overload's incremental
					// path.
					this.SavePreparationAsListForDB(saveList, silent);

					List<LinksInfo> linksInfoList = new List<LinksInfo>();

					// Теперь надо разгрести рефы
					for (int idx = anchorRefsProcessOrder.Count - 1; idx >= 0; idx--)
					{
						string nodeName = anchorRefsProcessOrder[idx];
						if (saveList.ContainsKey(nodeName))
						{
							XmlNodeCM node = GetChildByName(Xml.DocumentElement, nodeName);
							string message = string.Format(Messages.Get("ProcessingNode"), GetNodeUINameInternal(node, GetSchemaElement(node), false, null));

							if (!silent)
							{
								this.Progress.Progress_TaskStarted(message, 0, false);
								this.Progress.Progress_Step();
							}

							SaveToDBPrepareListHelper(saveList[nodeName], node, records, linksInfoList, silent, false, message);
							saveList.Remove(nodeName);
						}
					}

					foreach (string nodeName in saveList.Keys)
					{
						XmlNodeCM node = GetChildByName(Xml.DocumentElement, nodeName);

						SaveToDBPrepareListHelper(saveList[nodeName], node, records, linksInfoList, silent, false);
					}

					// Теперь пошинкуем рефы
					List<ReferencesInfo> referencesInfoList = new List<ReferencesInfo>(records.Count);
					foreach (ConfigDBRecord record in records)
					{
						XmlNodeCM recordDoc = GetDictionaryRecord(record.Id);
						XmlSchemaElement recordSch = GetSchemaElement(recordDoc);
						if (recordDoc != null && recordSch != null)
						{
							ReferencesInfo refInfo = GetReferencesInfo(recordDoc, recordSch);
							if (refInfo != null)
								referencesInfoList.Add(refInfo);
						}
					}

					Log.Write(string.Format(Messages.Get("SavingRecords"), records.Count, deadRecords.Count));

					// Partial mode keeps the change tracking for every record the database did not
					// store.
					if (allowPartialSave)
					{
						// Распилим рефернсы и линки по записям
						Dictionary<CAnchor, Dictionary<string, ReferencesInfo>> referencesInfoListByCAnchor;
						Dictionary<CAnchor, Dictionary<string, LinksInfo>> linksInfoListByCAnchor;
						// Splits reference and link info per record anchor, so each record can be
						// stored together with its own data.
						DatabaseWrapper.SplitReferencesAndLinksByRecords(
							records, referencesInfoList, linksInfoList, out referencesInfoListByCAnchor,
							out linksInfoListByCAnchor);

						List<ConfigDBRecord> savedDbRecords = new List<ConfigDBRecord>();
						List<ConfigDBRecord> savedDbDeadRecords = new List<ConfigDBRecord>();

						Dictionary<CAnchor, Dictionary<string, ReferencesInfo>> referencesInfoListByCAnchorToUpdate =
							new Dictionary<CAnchor, Dictionary<string, ReferencesInfo>>();
						Dictionary<CAnchor, Dictionary<string, LinksInfo>> linksInfoListByCAnchorToUpdate =
							new Dictionary<CAnchor, Dictionary<string, LinksInfo>>();

						// savedDbRecords and savedDbDeadRecords are filled with what was actually
						// stored or deleted, and the tracking updates below rely on these lists.
						database.SaveNodes(
							records, savedDbRecords, deadRecords, savedDbDeadRecords, referencesInfoListByCAnchor,
							referencesInfoListByCAnchorToUpdate, linksInfoListByCAnchor, linksInfoListByCAnchorToUpdate,
							silent ? null : this.Progress, null);

						List<CAnchor> savedAnchors = new List<CAnchor>(savedDbRecords.Count + savedDbDeadRecords.Count);
						foreach (ConfigDBRecord record in savedDbDeadRecords)
						{
							savedAnchors.Add(record.Id);

							// A stored deletion is no longer pending, so it is dropped from both
							// removal collections.
							removedAnchors.Remove(record.Id);
							removedAnchorsDictionaries.Remove(record.Id);
						}

						foreach (ConfigDBRecord record in savedDbRecords)
						{
							savedAnchors.Add(record.Id);

							changedAnchors.Remove(record.Id);

							// Корректируем список изменненых рефов
							foreach (CAnchor identityRoot in this.createdByAnchorIdentityAnchor.Keys)
							{
								if (this.createdByAnchorIdentityAnchor[identityRoot].Contains(record.Id))
								{
									this.createdByAnchorIdentityAnchor[identityRoot].Remove(record.Id);
								}
							}

							// An empty anchor stands for a whole-dictionary record, which
							// changedWOAnchors tracks by dictionary name.
							if (record.Id == CAnchor.Empty() && changedWOAnchors.Contains(record.dictionary))
							{
								changedWOAnchors.Remove(record.dictionary);
							}

							XmlNodeCM parentNodeCM = GetDictionaryRecord(record.Id);
							// Anchors of the record's nested nodes are also cleared, because they
							// were stored with it.
							UniqueList<CAnchor> savedAnchorsAll = GetAllAnchors(parentNodeCM);
							// Запись сохранена вместе с потомками, их анкеры тоже убираем из измененных
							foreach (CAnchor subAnchor in savedAnchorsAll)
								changedAnchors.Remove(subAnchor);
						}

						// Если в changedAnchors что-то осталось без записи в документе, значит оно было мертвым, выкидываем его
						for (int i = 0; i < changedAnchors.Count; i++)
						{
							// Any changed anchor with no matching node in the document is dropped.
							// Decrementing i after RemoveAt keeps the next element from being
							// skipped.
							if (GetDictionaryRecord(changedAnchors[i]) == null)
							{
								changedAnchors.RemoveAt(i);
								i--;
							}
						}

						// Only anchors that were actually stored or deleted are unlocked.
						UnlockRecordsInDatabase(savedAnchors);

						// The saved event receives the stored record anchors but not the deleted
						// ones.
						List<CAnchor> kecksList = new List<CAnchor>(savedDbRecords.Count);
						foreach (var record in savedDbRecords)
							kecksList.Add(record.Id);
						// Calling event after save
						FireDocumentSaved(null, kecksList);

						// Example: three changed anchors of which two were stored leaves one
						// behind, so Modified stays true and the result is PartialSaved.
						Modified = (changedAnchors.Count != 0) || (removedAnchors.Count != 0) || (changedWOAnchors.Count != 0);

						if (Modified)
							res.Error = SaveErrorEnum.PartialSaved;
					}
					else
					{
						// Without partial mode, everything is saved at once and all tracking is
						// cleared, as in the other overload.
						database.SaveNodes(records, deadRecords, referencesInfoList, linksInfoList, silent ? null : this.Progress);

						UnlockRecordsInDatabase(changedAnchors);

						// Корректируем список изменненых рефов
						foreach (CAnchor anchor in changedAnchors)
						{
							foreach (CAnchor identityRoot in this.createdByAnchorIdentityAnchor.Keys)
							{
								if (this.createdByAnchorIdentityAnchor[identityRoot].Contains(anchor))
								{
									this.createdByAnchorIdentityAnchor[identityRoot].Remove(anchor);
								}
							}
						}

						UnlockRecordsInDatabase(removedAnchors);

						changedAnchors.Clear();
						removedAnchors.Clear();
						removedAnchorsDictionaries.Clear();
						changedWOAnchors.Clear();

						this.InitNodesToSchemaCache(document);

						List<CAnchor> kecksList = new List<CAnchor>(records.Count);
						foreach (var record in records)
							kecksList.Add(record.Id);
						// Calling event after save
						FireDocumentSaved(null, kecksList);
					
						Modified = false;
					}
				}
				else
				{
					res.Error = SaveErrorEnum.NothingToSave;
					Log.Write(Messages.Get("NothingToSave"), Log.LogLevel.Warning);
				}
			}
			catch (ConfigManagerException ex)
			{
				Log.Write(ex);

				if (ex.Id == (int)ConfigManagerExceptionIDs.DatabaseDuplicateError)
				{
					res.Error = SaveErrorEnum.ErrorDuplicateRecord;
					res.Message = ex.OriginalMessage;
				}
				else
					res.Error = SaveErrorEnum.Error;
			}
			catch (Exception ex)
			{
				Log.Write(ex);

				res.Error = SaveErrorEnum.Error;
			}
			finally
			{
				enableEvents = true;
				if (!silent)
				{
					this.Progress.Progress_JobStopped();
				}
			}

			return res;
		}

		/// <summary>
		/// Turns the given anchors of one dictionary into ConfigDBRecord entries. For non-XML
		/// storage it also adds rows for child records and link info to the lists passed in.
		/// </summary>
		private void SaveToDBPrepareListHelper(UniqueList<CAnchor> list, XmlNodeCM dictNode, List<ConfigDBRecord> records, List<LinksInfo> links, bool silent, bool forceNoCheckIdentity, string message = null)
		{
			// Counts processed anchors to pace the progress reporting.
			int perc = 0;

			// Stays null only when forceNoCheckIdentity is true. The checkIdentity expression then
			// short-circuits before this list is used.
			UniqueList<XmlSchemaElement> referencedByAnchor = forceNoCheckIdentity ? null : GetReferencedByAnchorIdentityDictionaries();
			XmlSchemaElement dictNodeSchema = GetSchemaElement(dictNode);
			bool dictHasSubdictionaries = CheckForSubdictionaries(dictNodeSchema);

			// Database settings are read once, before the loop.
			string userName			= this.database.UserName;
			bool storedAsXml		= this.database.IsStoreAsXml;
			bool saveSubDictionaries = this.database.IsSaveBothXmlNonXml;

			foreach (CAnchor anchor in list)
			{
				if (!silent)
				{
					perc++;
					// Progress steps every 50th anchor. For example, at 100 of 230 the message
					// reads "message (100/230)".
					if (perc % 50 == 0)
					{
						if (message != null)
						{
							string msgText = string.Format("{0} ({1}/{2})", message, perc, list.Count);
							this.Progress.Progress_Step(msgText);
						}
						else
						{
							this.Progress.Progress_Step();
						}
					}
				}

				XmlNodeCM sourceNodeToSave = null, preparedNodeToSave = null;
				XmlSchemaElement sourceNodeSchemaToSave = null;
				string identity = null;

				if (anchor.IsEmpty())
				{
					// An empty anchor saves the dictionary node itself as one record.
					sourceNodeToSave = dictNode;
					preparedNodeToSave = dictNode.Clone();
					PrepareToSaveForDB(preparedNodeToSave, dictNodeSchema);
				}
				else
				{
					XmlNodeCM nodeToSave = GetDictionaryRecord(anchor);
					// Anchors whose node is missing, or that IsMustDieNode reports, produce no
					// record.
					if (nodeToSave != null && !IsMustDieNode(nodeToSave))
					{
						sourceNodeToSave = nodeToSave;
						// PrepareToSaveForDB works on a clone, so the document's own node is not
						// changed.
						preparedNodeToSave = nodeToSave.Clone();
						sourceNodeSchemaToSave = GetSchemaElement(nodeToSave);
						PrepareToSaveForDB(preparedNodeToSave, sourceNodeSchemaToSave);

						XmlNodeCM identityNode = GetIdentityNode(nodeToSave, sourceNodeSchemaToSave, false);
						if (identityNode != null)
							identity = identityNode.InnerText;
					}
				}

				if (preparedNodeToSave != null)
				{
					// Identity checking is off when forced. It is on for schema-less sources, such
					// as the dictionary itself, and otherwise only when no identity-referenced
					// schema matches the record and the dictionary has no subdictionaries.
					ConfigDBRecord record = new ConfigDBRecord	{ tableName = dictNode.Name
																, Id = anchor
																, identity = identity
																, favorite = IsNodeFavorite(sourceNodeToSave)
																, isMainDictionary = GetSchemaAttributeInternal(dictNodeSchema, "Lanlara:MainDictionary", false)
																, xml = (storedAsXml || saveSubDictionaries) ? preparedNodeToSave.OuterXml : null
																, backup = (!GetSchemaAttributeInternal(dictNodeSchema, "Lanlara:ExcludeFromBackup", false))
																, userName = userName
																, checkIdentity = forceNoCheckIdentity
																				? false
																				: (sourceNodeSchemaToSave == null) ||
																				  (
																					(!referencedByAnchor.Contains(sourceNodeSchemaToSave)) &&
																					(!dictHasSubdictionaries)
																				  )
																};


					// For the dictionary record, both parts of the pair are the dictionary schema.
					// For other records, First supplies the table name and Second the column
					// schema.
					Pair<XmlSchemaElement, XmlSchemaElement> recordSchemas = record.Id.IsEmpty()
																								? new Pair<XmlSchemaElement, XmlSchemaElement>(dictNodeSchema, dictNodeSchema)
																								: GetSchemaChildAndParentByName(dictNodeSchema, preparedNodeToSave.Name);

					if (!storedAsXml)
					{
						FillRecordColumns(preparedNodeToSave, recordSchemas.Second, record);

						if (!record.Id.IsEmpty())
						{
							record.tableName = recordSchemas.First.Name;
						}
					}

					FillAdditionalColumns(preparedNodeToSave, sourceNodeSchemaToSave, record);
					
					records.Add(record);
					// Child rows from the other FillRecordColumns overload are added after the
					// parent record, followed by the record's link info.
					if (!storedAsXml && !record.Id.IsEmpty())
					{
						records.AddRange(FillRecordColumns(preparedNodeToSave, recordSchemas.Second, saveSubDictionaries));
						links.Add(GetLinksInfos(preparedNodeToSave, recordSchemas.Second, recordSchemas.First));
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Writes all dictionary data table by table into the target database, in pages when paging
		/// is on. It returns false if any SaveNodes call failed, and carries on with the remaining
		/// tables after a failure.
		/// </summary>
		private bool SaveToDBCopyAllDatabaseHelper(DatabaseWrapper newDatabase, bool silent)
		{
			bool res = true;

			// Для каждого файла копируем таблицы (порционно, если включено)
			foreach (XmlNodeCM schemaChild in Xml.ChildNodes)
			{
				List<ConfigDBRecord> records = new List<ConfigDBRecord>();
				List<LinksInfo> linksInfo = new List<LinksInfo>();
				List<ReferencesInfo> referencesInfo = new List<ReferencesInfo>();

				List<XmlNodeCM> curSaveNodes = new List<XmlNodeCM>();
				// Each dictionary is followed by its subdictionaries that have database tables, so
				// they are copied as well.
				foreach (XmlNodeCM child in schemaChild.ChildNodes)
				{
					curSaveNodes.Add(child);
					curSaveNodes.AddRange(GetSubDictionariesWithDatabaseTables(child));
				}

				foreach (XmlNodeCM curSaveNode in curSaveNodes)
				{
					if (!silent)
					{
						this.Progress.Progress_TaskStarted(string.Format(Messages.Get("ProcessingNode"), GetNodeUINameInternal(curSaveNode, GetSchemaElement(curSaveNode), false, null)), 0, false);
						this.Progress.Progress_Step();
					}

					// Without paging, each node's records are loaded from offsets 0, 0, and only
					// when newDatabase is given.
					if (!this.IsPagingEnabled)
					{
						records.Clear();
						linksInfo.Clear();
						referencesInfo.Clear();

						if (newDatabase != null)
							records.AddRange(SaveToDBCopyAllLoadRecordsHelper(curSaveNode, linksInfo, referencesInfo, 0, 0, silent));

						DatabaseWrapper db = newDatabase ?? database;

						if (!silent)
						{
							this.Progress.Progress_Step();
						}

						try
						{
							db.SaveNodes(records, null, referencesInfo, linksInfo, !silent ? this.Progress : null);
						}
						catch (Exception ex)
						{
							Log.Write(ex);
							res = false;
						}
					}
					else
					{
						int c = database.GetNumberOfRecords(curSaveNode.Name);
						// The page count rounds up, less one. For example, c = 2500 gives 2 + 1 -
						// 1 = 2, so three pages (0 to 2). c = 1000 gives one page, and c = 0 gives
						// -1, so nothing is loaded.
						int iteration = c / 1000 + (c % 1000 > 0 ? 1 : 0) - 1;

						DatabaseWrapper db = newDatabase ?? database;

						// The list capacity is sized for one page of 1000 records.
						records.Capacity = 1000;

						for (int cnt = 0; cnt <= iteration; cnt++)
						{
							if (!silent)
							{
								this.Progress.Progress_Step(null, cnt * 1000);
							}

							records.Clear();
							linksInfo.Clear();
							referencesInfo.Clear();

							records.AddRange(SaveToDBCopyAllLoadRecordsHelper(curSaveNode, linksInfo, referencesInfo, cnt, 1000, silent));

							if (!silent)
							{
								this.Progress.Progress_Step();
							}

							try
							{
								// A failure on one page is logged and recorded in res, and the
								// remaining pages are still processed.
								db.SaveNodes(records, null, referencesInfo, linksInfo, !silent ? this.Progress : null);
							}
							catch (Exception ex)
							{
								Log.Write(ex);
								res = false;
							}
						}
					}
				}
			}

			return res;
		}
	}
}
