/*
 * Copies configuration data from an old database to a new one and supplies conversion actions that
 * rewrite enum values or remove nodes while the data is copied. TransferHelper takes its
 * databases, schemas, security object, page size, preset dictionary names, publish flag and report
 * callback through properties, which must be set before a transfer method is called.
 * TransferSecurity copies every security dictionary page by page, and TransferFiles copies stored
 * files in batches of 100. TransferTerminals loads the chosen terminals and the data they
 * reference into an old-schema document and rebuilds it on the new schema. It then marks the nodes
 * to save, saves them and can publish the terminals, running the "before" actions on the old
 * document and the "after" actions on the new one. Each parameters class returns its matching
 * ConvertAction from GetAction, and ConvertParametersBase runs those actions on a document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Lanlara.Xml;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.ConfigMaster;
using System.Xml.Schema;
using System.Windows.Forms;
using Lanlara.PublishPlugIn;
using Lanlara.ConfigMaster.Automation;

namespace Lanlara.ConverterLibrary
{
	/// <summary>
	/// Перенос данных конфигурации из одной базы данных в другую
	/// </summary>
    public class TransferHelper
    {    
        /// <summary>
        /// Outcome of every transfer step. Ok means the step completed, Failed means an exception
        /// was logged or the save did not report OK, and Break means Progress_Step returned false,
        /// which every loop here treats as a request to stop at once.
        /// </summary>
        public enum TransferResult
        {
            Failed,
            Ok,
            Break
        }

        /// <summary>
        /// Asks the new database whether a record with this anchor already exists in the named
        /// dictionary. CreateAndSaveNewDocument uses it so that possessor and sub-dictionary
        /// records already stored there are not marked for saving again.
        /// </summary>
        private static bool CheckNodeExists(DatabaseWrapper database, string dictionaryName, CAnchor id)
        {
            return database.CheckRecordId(dictionaryName, id);
        }

        /// <summary>
        /// A page of 200 records is used by the paging in TransferDictionaryAsIs and as the
        /// small-dictionary threshold in LoadOldDocument.
        /// </summary>
        public TransferHelper()
        {
            PageNodeSize = 200;
        }

        
        /// <summary>
        /// Copies every dictionary that the security schema declares, from OldDatabase into
        /// NewDatabase. If the schema is null, nothing is copied and the result is Ok. A dictionary
        /// that fails is logged and turns the overall result into Failed, but the remaining
        /// dictionaries are still copied.
        /// </summary>
        public TransferResult TransferSecurity()
        {
            TransferResult result = TransferResult.Ok;
            ProgressIndication process = new ProgressIndication();
            ProgressDialog progressIndicationForm = new ProgressDialog(true);
            try
            {
                Log.Write(Messages.Get("TransferSecurity_CL"), Log.LogLevel.Info);

                // The job is started before the dialog is displayed, and the first step lets a
                // stop request end the run before any dictionary is touched.
                process.Progress_JobStarted(Messages.Get("TransferSecurity_CL"), false);
                progressIndicationForm.Display(process, Messages.Get("TransferSecurity_CL"), null);
                process.Progress_TaskStarted(Messages.Get("TransferSecurity_CL"), 0, true);
                if (!process.Progress_Step())
                    return TransferResult.Break;

                UniqueList<XmlSchemaElement> dictionarySchemas = new UniqueList<XmlSchemaElement>();

                XmlSchema schema = ConfigManagerSecurity.GetSchema();                
                if (schema != null)
                {
                    dictionarySchemas.AddRange(XmlWithSchemaDocument.GetDictionaries(schema));

                    foreach (XmlSchemaElement nodeDictionarySchema in dictionarySchemas)
                    {
                        // One progress step for each dictionary, taken before that dictionary is
                        // dropped and rebuilt, so a stop here leaves it untouched.
                        if (!process.Progress_Step())
                            return TransferResult.Break;

                        // Only a Break from a dictionary stops the loop. A Failed result is kept
                        // in result.
                        var r = TransferDictionaryAsIs(nodeDictionarySchema, process);
                        if (r == TransferResult.Break)
                            return TransferResult.Break;
                        if (r == TransferResult.Failed)
                            result = TransferResult.Failed;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = TransferResult.Failed;
            }
            finally
            {
                // Runs on every exit, including the early Break returns inside the try, so the
                // progress job is always stopped.
                process.Progress_JobStopped();
            }
            return result;
        }

     
        /// <summary>
        /// Replaces one dictionary in the new database with the records of the same dictionary in
        /// the old one. It reads record ids a page at a time in ascending id order, loads each
        /// record, fills its additional columns and saves the whole page with one SaveNodes call. A
        /// page whose save throws is logged and makes the result Failed, but later pages are still
        /// copied. An exception anywhere else ends the copy with Failed.
        /// </summary>
        private TransferResult TransferDictionaryAsIs(XmlSchemaElement nodeDictionarySchema, ProgressIndication progress)
        {
            TransferResult result = TransferResult.Ok;

            try
            {
                // The target dictionary is dropped and recreated first, so whatever it held before
                // is lost even if the copy fails or is stopped later.
                NewDatabase.DropDictionary(nodeDictionarySchema.Name);
                NewDatabase.CreateDictionary(nodeDictionarySchema.Name);

                List<ConfigDBRecord> records = new List<ConfigDBRecord>(PageNodeSize);
                int recordsNumber = OldDatabase.GetNumberOfRecords(nodeDictionarySchema.Name);
                // Index of the last page (ceiling of records / page size, minus one). For example,
                // 450 records with page size 200 give 2 + 1 - 1 = 2, so pages 0, 1 and 2 are read,
                // and 0 records give -1, so the loop does not run.
                int pages = recordsNumber / PageNodeSize + (recordsNumber % PageNodeSize > 0 ? 1 : 0) - 1;
                int count = 0;

                int bufferSize = PageNodeSize;

                // For MS Access sources exactly one pass is made, with page index 0 and buffer
                // size 0 passed to GetDictionaryRecords.
                if (OldDatabase.IsMSAccess)
                {
                    pages = 0;
                    bufferSize = 0;
                }

                
                //Словарь основных полей для узлов схемы
                Dictionary<XmlSchemaElement, List<string>> mainFieldNameDictionary = XmlWithSchemaDocument.GetRecordColumns(nodeDictionarySchema);

                //проверка на xml модель или табличную
                bool isStoreAsXml = OldDatabase.IsStoreAsXml;

                // Runs pages + 1 times. Each pass fetches one page of ids from the old database
                // and saves that page before the next is read.
                for (int i = 0; i <= pages; i++)
                {
                    // The buffer is reused across pages. It is cleared so that records of the
                    // previous page are not saved a second time.
                    records.Clear();

                    List<CAnchor> dictionaryRecords = OldDatabase.GetDictionaryRecords(nodeDictionarySchema.Name, i, bufferSize, DictionarySortType.SortByIdAsc);

                    // The task is restarted for each page with the full record count as its total
                    // and count as its starting position, so the bar continues where the previous
                    // page ended.
                    progress.Progress_TaskStarted(string.Format(Messages.Get("ProcessingNode"), XmlWithSchemaDocument.GetCaptionOrName(nodeDictionarySchema, false)), recordsNumber, false, count);
                    foreach (CAnchor id in dictionaryRecords)
                    {
                        // For XML storage, null is passed as the column list. For table storage,
                        // the main columns that GetRecordColumns found for this dictionary element
                        // are loaded.
                        ConfigDBRecord record = OldDatabase.LoadNode(nodeDictionarySchema.Name, id, isStoreAsXml ? null : mainFieldNameDictionary[nodeDictionarySchema]);
                        XmlWithSchemaDocument.FillAdditionalColumns(nodeDictionarySchema, record, OldDatabase);
                        records.Add(record);
                        // A stop here returns before this page is saved. The new dictionary keeps
                        // only the pages already saved.
                        if (!progress.Progress_Step())
                            return TransferResult.Break;
                    }
                    // The inner try keeps a failing page save from ending the whole dictionary.
                    // Only the result is downgraded.
                    try
                    {
                        NewDatabase.SaveNodes(records, null, null, null, progress);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                        result = TransferResult.Failed;
                    }
                    // Advances by a full page even when the page was shorter. It only feeds the
                    // progress offset.
                    count += PageNodeSize;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = TransferResult.Failed;
            }
            return result;
        }

        /// <summary>
        /// Перенос файлов из одной базы данных в другую
        /// </summary>
        /// <returns>Результат выполнения операции</returns>
        public TransferResult TransferFiles()
        {
            // Reads the file list from the old database and copies the files in batches of 100.
            // For each batch, all contents are loaded into memory first and then written to the
            // new database. Break is returned on a stop request, and Failed is returned after any
            // logged exception.
            ProgressIndication process = new ProgressIndication();
            ProgressDialog progressIndicationForm = new ProgressDialog(true);
            TransferResult result = TransferResult.Ok;
            try
            {
                Log.Write(Messages.Get("TransferFiles_CL"), Log.LogLevel.Info);


                // The number of file records becomes the progress total for the task started
                // below.
                int filesNumber = OldDatabase.GetNumberOfRecords(CreateTableType.ForFiles);

                process.Progress_JobStarted(Messages.Get("TransferFiles_CL"), false);
                progressIndicationForm.Display(process, Messages.Get("TransferFiles_CL"), null);
                process.Progress_TaskStarted(Messages.Get("TransferFiles_CL"), filesNumber, true);

                // A null list leaves nothing to copy, and the method returns Ok.
                ConfigFileInfo[] files = OldDatabase.GetFiles(null); //получение списка файлов

                if (files != null)
                {
                    // Batches start at 0, 100, 200 and so on. With 250 files there are three
                    // batches of 100, 100 and 50, because the inner loop also stops at
                    // files.Length.
                    for (int k = 0; k < files.Length; k += 100)
                    {

                        List<Tuple<string, Byte[], string>> list = new List<Tuple<string, Byte[], string>>(100);

                        for (int l = 0; l < 100 && k + l < files.Length; l++) //чтение файлов из старой
                        {
                            if (!process.Progress_Step())
                                return TransferResult.Break;
                            // Every file content in the batch is held in memory until the whole
                            // batch has been written.
                            Byte[] buf = OldDatabase.LoadFile(files[k + l].fileName);

                            list.Add(new Tuple<string,byte[], string>(files[k + l].fileName, buf, files[k + l].userName));
                        }

                        foreach (var item in list)
                        {
                            // A file with exactly this fixed name is read but never written to the
                            // new database, and it takes no second progress step.
                            if (item.Item1 != "{D67B38F6-F481-4356-A30F-2074C87185E7}")
                            {
                                if (!process.Progress_Step())
                                    return TransferResult.Break;

                                // The save time is the current time, not the time stored in the
                                // old database. The boolean argument is true exactly when the file
                                // has no user name recorded.
                                NewDatabase.SaveFile(item.Item1, item.Item2, string.IsNullOrEmpty(item.Item3), DateTime.Now, item.Item3); //запись файлов в базу

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = TransferResult.Failed;
            }
            finally
            {
                process.Progress_JobStopped();
            }
            return result;
        }

        /// <summary>
        /// Builds a document on the old schema from OldDatabase. Each section's dictionaries are
        /// loaded by one of three rules: preset dictionaries are filtered by the given terminals,
        /// forced or small dictionaries are loaded in full, and the rest are left for the
        /// referenced-node pass. Anchors referenced from loaded nodes are gathered, those nodes are
        /// loaded, and then the "before" actions are applied. On an exception, oldDocument is set
        /// back to null and Failed is returned. On Break, the document may be partly built.
        /// </summary>
        private TransferResult LoadOldDocument(List<CAnchor> terminals, List<IConvertParameters> actions, out XmlWithSchemaDocument oldDocument)
        {
            oldDocument = null;
            ProgressIndication process = new ProgressIndication();
            ProgressDialog progressIndicationForm = new ProgressDialog(true);
            TransferResult result;
            try
            {
                Log.Write(Messages.Get("LoadingOldDataAndCreateDocument_CL"), Log.LogLevel.Info);

                oldDocument = new XmlWithSchemaDocument(OldSchema, false, false, OldConfigManagerSecurity, OldDatabase);

                // Two collections are shared by all sections: the anchors referenced from nodes
                // loaded so far, and the set of dictionaries that were loaded completely.
                var idsExceptPresets = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
                var dictionaryWithUploadedNodes = new HashSet<XmlNodeCM>();

                progressIndicationForm.Display(process, Messages.Get("Preparing_CL"), null);

                process.Progress_JobStarted(Messages.Get("LoadingFromDatabase"), false);
                foreach (XmlNodeCM section in oldDocument.Xml.ChildNodes)
                {
                    for (XmlNodeCM dict = section.FirstChild; dict != null; dict = dict.NextSibling)
                    {
                        process.Progress_TaskStarted(string.Format(Messages.Get("LoadingDictionary"), oldDocument.GetNodeUINameInternal(dict, oldDocument.GetSchemaElement(dict), false, null)), 0, true);
                        if (!process.Progress_Step())
                            return TransferResult.Break;

                        XmlSchemaElement dictSchema = oldDocument.GetSchemaElement(dict);

                        // Dictionaries whose schema has Lanlara:MainDictionary are loaded through
                        // the terminal filter instead of in full.
                        bool isPreset = oldDocument.GetSchemaAttributeInternal(dictSchema, "Lanlara:MainDictionary", false);
                        if (isPreset)
                        {
                            oldDocument.LoadDictionaryByFilterFromDB(dict, terminals, true, true, false);
                            for (XmlNodeCM node = dict.FirstChild; node != null; node = node.NextSibling)
                            {
                                oldDocument.GetAnchorsReferencedFrom(node, idsExceptPresets);
                            }
                        }
                        else
                        {
                            // A dictionary is loaded in full when its schema has
                            // Lanlara:ForceLoadAllWhenPaging or Lanlara:Published.
                            bool isForce = oldDocument.GetSchemaAttributeInternal(dictSchema, "Lanlara:ForceLoadAllWhenPaging", false) ||
                                           oldDocument.GetSchemaAttributeInternal(dictSchema, "Lanlara:Published", false);

                            if (!isForce)
                            {
                                int cnt = oldDocument.DBConnection.GetNumberOfRecords(dictSchema.Name);
                                // For example, with page size 200, a dictionary of 150 records is
                                // loaded in full, while one of exactly 200 is not.
                                if (cnt < PageNodeSize)
                                {
                                    isForce = true; //если узлов меньше, чем PageNodeSize, то будет выгружено все равно
                                }
                            }

                            if (isForce)
                            {
                                // A full load records the dictionary as complete. A dictionary
                                // that is neither preset nor forced gets nodes only through the
                                // referenced-node load below.
                                oldDocument.LoadDictionaryFromDB(dict, null, null, null, 0, 0, true, true);
                                dictionaryWithUploadedNodes.Add(dict);
                                for (XmlNodeCM node = dict.FirstChild; node != null; node = node.NextSibling)
                                {
                                    oldDocument.GetAnchorsReferencedFrom(node, idsExceptPresets);
                                }
                            }
                        }
                    }

                    // Steps are checked once per section, after its dictionaries and again after
                    // its referenced nodes are loaded.
                    if (!process.Progress_Step())
                        return TransferResult.Break;
                    
                    // This runs inside the section loop. The collected anchors are never cleared,
                    // so each later section passes the anchors gathered from all earlier sections
                    // as well.
                    if (idsExceptPresets.Count > 0)
                    {
                        //для подчинения
                        var subNodeDictionary = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
                        // A new empty dictionary is passed on every call, together with the set of
                        // dictionaries already loaded in full.
                        oldDocument.LoadOnlyReferencedNodes(idsExceptPresets, subNodeDictionary, false, null, dictionaryWithUploadedNodes, false);
                    }

                    if (!process.Progress_Step())
                        return TransferResult.Break;
                }        

                
                // The "before" actions run only after every section has been loaded, so they see
                // the complete old document.
                if (actions != null)
                {
                    Log.Write(Messages.Get("ModifyingData_CL"), Log.LogLevel.Info);

                    process.Progress_TaskStarted(Messages.Get("ModifyingData_CL"), 0, true);
                    if (!process.Progress_Step())
                        return TransferResult.Break;

                    // The actions are appended in list order and applied to the old document by
                    // Convert.
                    ConvertParametersBase parameters = new ConvertParametersBase(oldDocument);
                    parameters.ConvertActions.AddRange(actions);
                    parameters.Convert();
                

                    if (!process.Progress_Step())
                        return TransferResult.Break;
                }

                result = TransferResult.Ok;
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = TransferResult.Failed;
                // Cleared so that the caller never receives a half-built document after a failure.
                oldDocument = null;
            }
            finally
            {
                process.Progress_JobStopped();
            }
            return result;
        }

        /// <summary>
        /// Copies the old document into a document on the new schema and applies the actions after
        /// the transfer. It marks which nodes to save, saves them, and can publish the terminals.
        /// Result stays Failed unless the save reports OK. The caller closes
        /// newDocument whatever the result.
        /// </summary>
        private TransferResult CreateAndSaveNewDocument(XmlWithSchemaDocument oldDocument, bool isSaveTerminalsAndPosessorsOnly, List<IConvertParameters> actions, out XmlWithSchemaDocument newDocument)
        {
            // Set to null first so the out value is defined on every path. It stays null only if
            // the document constructor throws, and on Break the built document is still returned
            // for closing.
            newDocument = null;
            TransferResult result = TransferResult.Failed;
            ProgressIndication process = new ProgressIndication();
            try
            {
                Log.Write(Messages.Get("CreatingNewDocumentAndSaving_CL"), Log.LogLevel.Info);

                // The new document is bound to NewSchema and NewDatabase but uses the old security
                // object.
                newDocument = new XmlWithSchemaDocument(NewSchema, false, false, OldConfigManagerSecurity, NewDatabase);

                ProgressDialog progressIndicationForm = new ProgressDialog(true);
                progressIndicationForm.Display(process, Messages.Get("ProcessDocument_CL"), null);
                process.Progress_TaskStarted(Messages.Get("ProcessDocument_CL"), 0, true);
                if (!process.Progress_Step())
                    return TransferResult.Break;

                
                // Copies the loaded old XML into the new document under NewSchema. This happens
                // before the "after" actions, so they operate on new-schema data.
                newDocument.Create(oldDocument.Xml, NewSchema);


                
                if (actions != null)
                {
                    process.Progress_TaskStarted(Messages.Get("ModifyingData_CL"), 0, true);
                    if (!process.Progress_Step())
                        return TransferResult.Break;

                    ConvertParametersBase parameters = new ConvertParametersBase(newDocument);
                    parameters.ConvertActions.AddRange(actions);
                    parameters.Convert();

                    if (!process.Progress_Step())
                        return TransferResult.Break;
                }
            

                
                // The terminal dictionary is used again below for publishing and for the report
                // callback, whichever save mode is chosen.
                XmlNodeCM Dictionary_Terminals = XmlWithSchemaDocument.GetDictionary(newDocument.Xml, TerminalPresetName);
                XmlNodeCM Dictionary_Possessors = XmlWithSchemaDocument.GetDictionary(newDocument.Xml, PossessorPresetName);

                // In terminals-and-possessors mode, every terminal with an anchor is marked
                // whether or not it already exists, while possessors are marked only when absent
                // from the new database. In the other mode, the only records marked here are
                // sub-dictionary records missing from the new database.
                if (isSaveTerminalsAndPosessorsOnly)
                {
                    //добавить весь словарь терминалов
                    if (Dictionary_Terminals.HasChildNodes)
                    {
                        for (XmlNodeCM node = Dictionary_Terminals.FirstChild; node != null; node = node.NextSibling)
                        {
                            // Records whose anchor is empty are never marked.
                            CAnchor id = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                            if (!id.IsEmpty())
                            {
                                newDocument.AddToChangedNodes(id);
                            }
                        }
                    }
                    //добавить словарь владельцев
                    if (Dictionary_Possessors.HasChildNodes)
                    {
                        for (XmlNodeCM node = Dictionary_Possessors.FirstChild; node != null; node = node.NextSibling)
                        {
                            CAnchor id = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                            if (!id.IsEmpty())
                            {
                                // The existence check asks the new database, so possessors that
                                // are already stored there are left unmarked.
                                if (!CheckNodeExists(NewDatabase, Dictionary_Possessors.Name, id))
                                {
                                    newDocument.AddToChangedNodes(id);
                                }
                            }
                        }
                    }
                }
                else
                {
                    //добавить словари подчинения всех справочников рассширенных узлов
                    foreach (XmlNodeCM section in newDocument.Xml.ChildNodes)
                    {
                        for (XmlNodeCM dictionary = section.FirstChild; dictionary != null; dictionary = dictionary.NextSibling)
                        {
                            // Sub-dictionaries are found for each top-level dictionary of each
                            // section, and only those with child nodes are scanned.
                            List<XmlNodeCM> subDictionaries = newDocument.GetSubDictionaries(dictionary);
                            foreach (var subDictionary in subDictionaries)
                            {
                                if (subDictionary.HasChildNodes)
                                {
                                    for (XmlNodeCM node = subDictionary.FirstChild; node != null; node = node.NextSibling)
                                    {
                                        CAnchor id = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                                        if (!id.IsEmpty())
                                        {
                                            if (!CheckNodeExists(NewDatabase, subDictionary.Name, id))
                                            {
                                                newDocument.AddToChangedNodes(id);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                
                Log.Write(Messages.Get("SavingDocument_CL"), Log.LogLevel.Info);
                process.Progress_TaskStarted(Messages.Get("SavingToDatabase"), 0, true);
                if (!process.Progress_Step())
                    return TransferResult.Break;

                // Saves the document to the new database. The returned error decides the final
                // result and the validation flag passed to the report callback.
                XmlWithSchemaDocument.SaveErrorType error = newDocument.SaveToDB(false, null, false, false);

                if (!process.Progress_Step())
                    return TransferResult.Break;


                // Publishes all terminal nodes and then waits up to two minutes for
                // AllPublishedEvent, checking for a stop request about once a second. If the event
                // is not signalled in time, the method carries on without an error.
                if (PublishNeeded)
                {
                    process.Progress_TaskStarted(Messages.Get("Publishing"), 0, true);
                    
                    List<XmlNodeCM> listTerminals = new List<XmlNodeCM>();
                    for (XmlNodeCM node = Dictionary_Terminals.FirstChild; node != null; node = node.NextSibling)
                    {
                        listTerminals.Add(node);
                    }
                    TerminalPublisherHelper helper = new TerminalPublisherHelper(new DocumentProxy(newDocument), null);
                    helper.Publish(listTerminals);

                    DateTime endPublish = DateTime.Now + TimeSpan.FromMinutes(2);
                    while (DateTime.Now < endPublish)
                    {
                        if (!process.Progress_Step())
                            return TransferResult.Break;

                        // WaitOne(1000) blocks for up to one second and returns true once the
                        // event is signalled, which ends the wait early.
                        if (helper.AllPublishedEvent.WaitOne(1000))
                            break;
                    }
                }

                // Each terminal node is reported, with the flag set only when the save failed
                // validation. Reporting happens whether or not the save succeeded, and is skipped
                // when no callback is set.
                for (XmlNodeCM node = Dictionary_Terminals.FirstChild; node != null; node = node.NextSibling)
                {
                    if (OutputToReportLine != null)
                    {
                        OutputToReportLine(newDocument, node, error.Error == XmlWithSchemaDocument.SaveErrorEnum.ValidationError);
                    }
                }

                // Only an OK save result gives Ok. Every other outcome falls through
                // with result still Failed.
                if (error.Error == XmlWithSchemaDocument.SaveErrorEnum.OK)
                {
                    result = TransferResult.Ok;
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = TransferResult.Failed;
            }
            finally
            {
                // Stops the progress job on every exit, including Break and the early Ok return.
                process.Progress_JobStopped();
            }
            return result;
        }


        /// <summary>
        /// Runs the two phases in order: LoadOldDocument with the terminal filter and "before"
        /// actions, then CreateAndSaveNewDocument with the "after" actions. The second phase is
        /// skipped unless the first returned Ok. The new document is closed whatever the second
        /// phase returned, including Break.
        /// </summary>
        public TransferResult TransferTerminals(List<CAnchor> terminals, bool isSaveTerminalsAndPosessorsOnly, List<IConvertParameters> actionsBefore, List<IConvertParameters> actionsAfter)
        {
            TransferResult result;
            try
            {
                //старый документ (с предварительными действиями)
                XmlWithSchemaDocument oldDocument;
                result = LoadOldDocument(terminals, actionsBefore, out oldDocument);
                if (result != TransferResult.Ok)
                    return result;

                //новый документ (с последующими действиями, сохранение в БД)
                XmlWithSchemaDocument newDocument;
                result = CreateAndSaveNewDocument(oldDocument, isSaveTerminalsAndPosessorsOnly, actionsAfter, out newDocument);
                if (newDocument != null)
                    newDocument.Close(false, true);
                if (result != TransferResult.Ok)
                    return result;
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = TransferResult.Failed;
            }
            return result;
        }

        /// <summary>
        /// Source of all reads. Its storage mode and MS Access flag change how
        /// TransferDictionaryAsIs pages.
        /// </summary>
        public DatabaseWrapper OldDatabase { get; set; }
        /// <summary>
        /// Target of all writes. TransferDictionaryAsIs drops and recreates dictionaries in it.
        /// </summary>
        public DatabaseWrapper NewDatabase { get; set; }
        public XmlSchema OldSchema { get; set; }
        public XmlSchema NewSchema { get; set; }
        public ConfigManagerSecurity OldConfigManagerSecurity { get; set; }
        /// <summary>
        /// Records per page when copying dictionaries, and the threshold below which
        /// LoadOldDocument loads a dictionary in full. The constructor sets it to 200.
        /// </summary>
        public int PageNodeSize { get; set; }
        /// <summary>
        /// When true, CreateAndSaveNewDocument publishes the terminals after saving and waits for
        /// publishing to finish.
        /// </summary>
        public bool PublishNeeded { get; set; }
        /// <summary>
        /// Dictionary names looked up in the new document for the terminal and possessor presets.
        /// </summary>
        public string TerminalPresetName { get; set; }
        public string PossessorPresetName { get; set; }
        /// <summary>
        /// Optional callback invoked once per terminal node after saving. Its boolean is true only
        /// for a validation error, and null disables reporting.
        /// </summary>
        public Action<XmlWithSchemaDocument, XmlNodeCM, bool> OutputToReportLine { get; set; }
    }


    /// <summary>
    ///Замена предопределенного значения перечислений
    /// </summary>
    public class ConvertReplaceEnumsParameters : IConvertParameters
    {
        /// <summary>
        /// Словарь для замены : key - старое значение, value - новое значение
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> EnumsForConvert = new Dictionary<string, Dictionary<string, string>>();

        #region IConvertParameters Members
        /// <summary>
        /// Создание нового экземпляра класса
        /// </summary>
        /// <returns>Созданный экземпляр класса</returns>
        public ConvertAction GetAction()
        {
            // Returns a new enum-replacement action built on these parameters.
            return new ConvertReplaceEnums(this);
        }
        #endregion

    }

    /// <summary>
    ///Замена предопределенного значения перечислений
    /// </summary>
    public class ConvertReplaceEnums : ConvertAction
    {
        #region Constructor
        /// <summary>
        /// Internal, so code outside this assembly obtains instances through GetAction.
        /// </summary>
        internal ConvertReplaceEnums(IConvertParameters p)
            : base(p)
        {
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Walks the node tree from the given node. A node whose schema is an enum, or whose
        /// Lanlara:Converter is TableRadioSelectConverter or MultipleEnumValueConverter, is
        /// converted and not descended into. Other nodes are descended into only when their first
        /// child is an element, so text-only nodes are left as they are.
        /// </summary>
        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            XmlSchemaElement schemaNode = document.GetSchemaElement(node);
            string converter = document.GetSchemaAttributeInternal(schemaNode, "Lanlara:Converter", "");
            if (XmlWithSchemaDocument.IsEnum(schemaNode) || converter == "TableRadioSelectConverter" || converter == "MultipleEnumValueConverter")
            {
                ConvertEnum(node, schemaNode, ((ConvertReplaceEnumsParameters)parameters).EnumsForConvert);
            }
            else
            {
                if (node.HasChildNodes && node.FirstChild.NodeType == System.Xml.XmlNodeType.Element)
                {
                    for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
                    {
                        ActionFunction(child, document);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a replacement map for the node and rewrites its text. Five keys are tried in
        /// order, and the first map found is used: schema type name, element name, the two enum
        /// type names from ConverterParams, and the full schema path. Nothing changes when no map
        /// matches or the element has no simple type.
        /// </summary>
        private static void ConvertEnum(XmlNodeCM node, XmlSchemaElement nodeSchema, Dictionary<string, Dictionary<string, string>> enumsForConvert)
        {
            string converter = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:Converter", "");
            string enumTypeName1 = "";
            string enumTypeName2 = "";
            if (converter == "TableRadioSelectConverter" || converter == "MultipleEnumValueConverter")
            {
                // For these converters, ConverterParams holds at least two '|'-separated parts.
                // The names taken from the first two parts are the enum types of the row keys and
                // of the cell values.
                string converterParams = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:ConverterParams", "");
                string[] p = converterParams.Split(new char[] { '|' });
                if (p.Length >= 2)
                {
                    XmlQualifiedName enumType;
                    enumType = new XmlQualifiedName(p[0]);
                    enumTypeName1 = enumType.Name;
                    enumType = new XmlQualifiedName(p[1]);
                    enumTypeName2 = enumType.Name;
                }
            }

            string path = XmlWithSchemaDocument.GetFullNodePath(nodeSchema);
            Dictionary<string, string> enumsValueAssoc;

            if (enumsForConvert.TryGetValue(nodeSchema.SchemaTypeName.Name, out enumsValueAssoc) ||
                enumsForConvert.TryGetValue(nodeSchema.Name, out enumsValueAssoc) ||
                enumsForConvert.TryGetValue(enumTypeName1, out enumsValueAssoc) ||
                enumsForConvert.TryGetValue(enumTypeName2, out enumsValueAssoc) ||
                enumsForConvert.TryGetValue(path, out enumsValueAssoc)
                )
            {
                XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(nodeSchema);
                if (simpleType != null)
                {
                    XmlSchemaSimpleTypeList elemList = simpleType.Content as XmlSchemaSimpleTypeList;
                    // List, drop-down and multiple-enum values are ';'-separated. Each value is
                    // mapped, and values mapped to an empty string are dropped. For example,
                    // "A;B;" with A mapped to X and B mapped to empty gives "X;".
                    if (elemList != null || XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:ChoiceDropDown", false) ||
                        converter == "MultipleEnumValueConverter")
                    {
                        var values = new UniqueList<string>(node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        for (int i = 0; i < values.Count; i++)
                            values[i] = enumsValueAssoc.ContainsKey(values[i]) ? enumsValueAssoc[values[i]] : values[i];

                        StringBuilder sb = new StringBuilder(node.InnerText.Length);
                        foreach (var value in values)
                        {
                            if (!String.IsNullOrEmpty(value))
                            {
                                sb.Append(value);
                                sb.Append(";");
                            }
                        }
                        node.InnerText = sb.ToString();
                    }
                    else
                    {
                        // TableRadioSelect text holds '|'-separated entries of the form
                        // key#value^extra#. Keys are mapped with the first enum type's map, and
                        // the part before '^' is mapped with the second. A key mapped to an empty
                        // string removes its whole entry. For example, "K#V^1|" with K mapped to
                        // K2 and V mapped to W gives "K2#W^1#|".
                        if (converter == "TableRadioSelectConverter")
                        {
                            StringBuilder sb = new StringBuilder();
                            string[] values = node.InnerText.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                            Dictionary<string, string> trsc1EnumsValueAssoc;
                            Dictionary<string, string> trsc2EnumsValueAssoc;
                            // TryGetValue leaves a map null when its enum name has no entry, and
                            // the null checks below then copy keys or values unchanged.
                            enumsForConvert.TryGetValue(enumTypeName1, out trsc1EnumsValueAssoc);
                            enumsForConvert.TryGetValue(enumTypeName2, out trsc2EnumsValueAssoc);

                            foreach (string value in values)
                            {
                                string[] keyValues = value.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                                string s;
                                bool removeKey = false;
                                if (trsc1EnumsValueAssoc != null)
                                {
                                    if (trsc1EnumsValueAssoc.TryGetValue(keyValues[0], out s))
                                    {
                                        if (!String.IsNullOrEmpty(s))
                                            sb.Append(s);
                                        else
                                            removeKey = true;
                                    }
                                    else
                                        sb.Append(keyValues[0]);
                                }
                                else
                                    sb.Append(keyValues[0]);

                                if (!removeKey)
                                {
                                    sb.Append("#");
                                    for (int i = 1; i < keyValues.Length; i++)
                                    {
                                        if (trsc2EnumsValueAssoc != null)
                                        {
                                            string[] vals = keyValues[i].Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);
                                            sb.Append(trsc2EnumsValueAssoc.ContainsKey(vals[0]) ? trsc2EnumsValueAssoc[vals[0]] : vals[0]);
                                            sb.Append("^");
                                            sb.Append(vals[1]);
                                        }
                                        else
                                            sb.Append(keyValues[i]);

                                        sb.Append("#");
                                    }

                                    sb.Append("|");
                                }
                            }

                            node.InnerText = sb.ToString();
                        }
                        else
                        {
                            // A single plain value is replaced only when the whole text is a key
                            // in the map. Otherwise it is kept.
                            if (enumsValueAssoc.ContainsKey(node.InnerText))
                                node.InnerText = enumsValueAssoc[node.InnerText];
                        }
                    }
                }
            }
        }
        #endregion
    }


    /// <summary>
    ///Удаление заданных узлов документа
    /// </summary>
    public class ConvertRemoveNodesParameters : IConvertParameters
    {
        /// <summary>
        /// Список полных путей узлов, которые необходимо удалить
        /// </summary>
        public HashSet<string> NamesForRemove = new HashSet<string>();

        #region IConvertParameters Members
        /// <summary>
        /// Создание нового экземпляра класса
        /// </summary>
        /// <returns>Созданный экземпляр класса</returns>
        public ConvertAction GetAction()
        {
            // Returns a new node-removal action built on these parameters.
            return new ConvertRemoveNodes(this);
        }
        #endregion

    }

    /// <summary>
    ///Условное удаление заданных узлов документа
    /// </summary>
    public class ConvertConditionalRemoveNodesParameters : IConvertParameters
    {
        /// <summary>
        /// Список имен полей для удаления с указанием условия
        /// </summary>
        public Dictionary<string, string> NamesForConditionalRemove = new Dictionary<string, string>();

        #region IConvertParameters Members
        /// <summary>
        /// Создание нового экземпляра класса
        /// </summary>
        /// <returns>Созданный экземпляр класса</returns>
        public ConvertAction GetAction()
        {
            // Returns a ConvertConditionalRemoveNodes action built on these parameters.
            return new ConvertConditionalRemoveNodes(this);
        }
        #endregion

    }


    /// <summary>
    ///Условное удаление заданных узлов документа
    /// </summary>
    public class ConvertConditionalRemoveNodesParameters2 : IConvertParameters
    {
        /// <summary>
        /// Список имен полей для удаления с указанием условия
        /// </summary>
        public Dictionary<string, string> NamesForConditionalRemove = new Dictionary<string, string>();

        #region IConvertParameters Members
        /// <summary>
        /// Создание нового экземпляра класса
        /// </summary>
        /// <returns>Созданный экземпляр класса</returns>
        public ConvertAction GetAction()
        {
            // Returns a ConvertConditionalRemoveNodes2 action built on these parameters.
            return new ConvertConditionalRemoveNodes2(this);
        }
        #endregion

    }
	
	/// <summary>
	///Удаление заданных узлов из документа
	/// </summary>
    public class ConvertRemoveNodes : ConvertAction
	{
        #region Constructor
        /// <summary>
        /// Internal, so code outside this assembly obtains instances through GetAction.
        /// </summary>
        internal ConvertRemoveNodes(IConvertParameters p)
            : base(p)
			{
        }
	    #endregion

        #region Private Methods

        /// <summary>
        /// When a node's full path is in the set, the node is removed. Otherwise its children are
        /// searched.
        /// </summary>
        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            // An empty path never matches. The lookup uses the set's default string comparison,
            // which is case-sensitive, so paths must match exactly.
            string path = XmlWithSchemaDocument.GetFullNodePath(node);
            if (!string.IsNullOrEmpty(path) && ((ConvertRemoveNodesParameters)parameters).NamesForRemove.Contains(path))
            {
                document.RemoveNode(node);
            }
            else
            {
                // The next sibling is read before recursing, because the call may remove the
                // child, and reading NextSibling from a removed node could lose the rest of the
                // siblings.
                XmlNodeCM child = node.FirstChild;
                while (child != null)
                {
                    XmlNodeCM nextChild = child.NextSibling;
                    ActionFunction(child, document);
                    child = nextChild;
                }
            }
        }

        #endregion

    }


}
