/*
 * Brings a database in line with its XML schema and moves record data between XML storage and
 * per-field columns. DoUpdateDatabase compares the stored version with the assembly version, then
 * runs UpdateTables, CreateIndexes, FillIdentities and FillReferencesTable on one DatabaseWrapper,
 * and saves the new version only when all of them return true. FillDatabaseColumns,
 * FillReferencesTable and FillTablesLinksTables page through each dictionary's records, rebuild
 * nodes from them and write derived data back. Each public method catches and logs its own
 * exceptions, and UpdateReportLog copies progress messages to an optional report stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.ConfigMaster;
using LogRoute = Lanlara.LogRoute;


namespace Lanlara.Xml
{
    // Utility for Db Update and Migration
    public class DatabaseUpdater
    {
        /// <summary>
        /// UpdateTables and FillDatabaseColumns branch on this option. In UpdateTables,
        /// FromXmlToNonXml and CheckFromXmlToNonXml add per-field columns, sub-tables and link
        /// tables, and only CheckFromXmlToNonXml is wrapped in a transaction that gets rolled back.
        /// In FillDatabaseColumns, CheckFromXmlToNonXml reports over-long values and saves nothing.
        /// </summary>
        public enum ConvertDatabaseOption
        {
            /// <summary>
            /// Don't solve to convert database from xml to non xml or from non xml to xml
            /// </summary>
            None = 0,

            /// <summary>
            /// Always convert database from xml to non xml
            /// Use after migration from xml to non xml database
            /// </summary>
            FromXmlToNonXml = 1,

            /// <summary>
            /// Always convert database from non xml to xml
            /// </summary>
            FromNonXmlToXml = 2,


            /// <summary>
            /// Check is there fields with so much data to convert to non xml database
            /// Use before migration from xml to non xml database
            /// Database will stay unchanged
            /// Only messages in log
            /// </summary>
            CheckFromXmlToNonXml = 3,
        }

        /// <summary>
        /// Number of records fetched per page by FillReferencesTable, FillDatabaseColumns and
        /// FillTablesLinksTables, and the starting capacity of their per-page lists. Each of those
        /// loops derives its last page index from this value. On MS Access the paging collapses
        /// into one pass that requests page 0 with a page size of 0.
        /// </summary>
        private const int pageNodeSize = 500;

        /// <summary>
        /// Creates the file, locks and reference table indexes in that order and advances progress
        /// once after each. The first exception skips the remaining indexes, is logged and makes
        /// the result false. progress may be null.
        /// </summary>
        public static bool CreateIndexes(DatabaseWrapper dbConnection, ProgressIndication progress)
        {
            bool res = true;

            try
            {
                LogRoute.Log.Write(Messages.Get("DatabaseUpdatingIndexes"), LogRoute.Log.LogLevel.Information);


                dbConnection.CreateFileTableIndex();
                if (progress != null)
                    progress.Progress_Step();


                dbConnection.CreateLocksTableIndex();

                if (progress != null)
                    progress.Progress_Step();

                dbConnection.CreateReferenceTableIndex();
                if (progress != null)
                    progress.Progress_Step();
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Creates or extends the tables described by the schema's dictionaries and the security
        /// schema's dictionaries. It walks each top-level dictionary and its sub-dictionaries, and
        /// in the from-XML modes also the nested sub-tables and their link tables. With
        /// dropTablesFirst every table is dropped and recreated before its columns are added. The
        /// method returns false if any step throws, and nothing after the throwing step is
        /// processed.
        /// </summary>
        public static bool UpdateTables(XmlSchema schema, DatabaseWrapper dbConnection, ConvertDatabaseOption convert, bool dropTablesFirst, ProgressIndication progress, Stream report = null)
        {
            bool res = true;

            // Stays null except in check mode. Every table call below receives it, so in the other
            // modes those calls get no transaction from this method.
            DatabaseTransaction transacion = null;
            try
            {
                // Check mode opens a transaction so the table changes it makes can be undone by
                // the rollback after the catch block.
                if (convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                    transacion = dbConnection.BeginTransaction();


                // The security schema's dictionaries are appended when ConfigManagerSecurity
                // supplies a schema, so one pass updates both sets of tables.
                UniqueList<XmlSchemaElement> dictionariesSchemaWithSecurity = XmlWithSchemaDocument.GetDictionaries(schema);
                XmlSchema securitySchema = ConfigManagerSecurity.GetSchema();
                if (securitySchema != null)
                    dictionariesSchemaWithSecurity.AddRange(XmlWithSchemaDocument.GetDictionaries(securitySchema));

                // Column definitions per dictionary element, as tuples whose first item is the
                // field name, are gathered only for the from-XML modes. In the other modes this
                // stays null, so every TryGetValue below is skipped and the column lists passed on
                // stay null.
                Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> dicDatabaseColumns = null;
                if (convert == ConvertDatabaseOption.FromXmlToNonXml || convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                {
                    dicDatabaseColumns = XmlWithSchemaDocument.GetDatabaseColumnsForSchema(schema);
                    Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> dicDatabaseColumnsSecurity = XmlWithSchemaDocument.GetDatabaseColumnsForSchema(securitySchema);
                    foreach (var pair in dicDatabaseColumnsSecurity)
                    {
                        // Dictionary.Add throws when the security schema yields an element already
                        // present as a key, and the outer catch then ends the whole update with
                        // false.
                        dicDatabaseColumns.Add(pair.Key, pair.Value);
                    }
                }

                // Logged at Debug level and, when report is given, also written to it. The message
                // receives the DSN, the driver name and the option value.
                UpdateReportLog(
                    string.Format(Messages.Get("DatabaseUpdatingTables"),
                        DatabaseUtil.GetDSN(dbConnection.ConnectionString),
                        dbConnection.DriverName,
                        convert),
                    report,
                    LogRoute.Log.LogLevel.Debug
                );

                // The shared references table is dropped and recreated once, before any dictionary
                // is touched, and only when dropTablesFirst is set.
                if (dropTablesFirst)
                {
                    dbConnection.DropDictionary(CreateTableType.ForReferences, null, transacion);

                    dbConnection.CreateDictionary(CreateTableType.ForReferences, null, null, transacion);
                }

                // firstIndex is true only for the first CreateDictionaryIndex call of the run.
                // createdFieldsInDictionaries remembers, per table name, every field already sent
                // to UpdateDictionary, so a table reached more than once in this run does not get
                // the same column requested twice.
                bool firstIndex = true;
                Dictionary<string, HashSet<string>> createdFieldsInDictionaries = new Dictionary<string, HashSet<string>>();
                foreach (XmlSchemaElement dictionaries in dictionariesSchemaWithSecurity)
                {
                    // Each top-level dictionary gets one progress task and one step before its
                    // tables are processed.
                    if (progress != null)
                    {
                        progress.Progress_TaskStarted(String.Format(Messages.Get("ProcessingNode"), XmlWithSchemaDocument.GetCaptionOrName(dictionaries, false)), 0, false);
                        progress.Progress_Step();
                    }

                    UniqueList<Tuple<string, int, string>> dictionaryColums = null;
                    // After this loop, the dictionary itself is handled as a table unless it is
                    // the first entry of this list.
                    List<XmlSchemaElement> subDictionaries = XmlWithSchemaDocument.GetSubDictionariesStatic(dictionaries);
                    foreach (XmlSchemaElement dictionariesElement in subDictionaries)
                    {
                        // A fresh record is filled from the sub-dictionary's schema, and only its
                        // additionalColumns list is used.
                        ConfigDBRecord parameters = new ConfigDBRecord();
                        XmlWithSchemaDocument.FillAdditionalColumns(dictionariesElement, parameters);
                        UpdateReportLog(
                                String.Format(Messages.Get("UpdatingDictionary"), dictionariesElement.Name),
                                report,
                                LogRoute.Log.LogLevel.Debug
                        );
                        if (dropTablesFirst)
                        {
                            dbConnection.DropDictionary(dictionariesElement.Name, transacion);
                            dbConnection.CreateDictionary(CreateTableType.Dictionary, dictionariesElement.Name, null, transacion);
                        }

                        // In the from-XML modes, nested tables are searched under the first schema
                        // child of the sub-dictionary. Each parent and sub-table pair then gets
                        // its links table and its own table with columns.
                        if (convert == ConvertDatabaseOption.FromXmlToNonXml || convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                        {
                            // Index 0 is read without a count check, so an element with no schema
                            // children throws and the outer catch ends the update.
                            XmlSchemaElement parentDictionaryNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(dictionariesElement)[0];
                            List<Pair<XmlSchemaElement, XmlSchemaElement>> subDictionariesSchemaList = XmlWithSchemaDocument.GetSubTablesInDictionary(parentDictionaryNode, dictionariesElement);
                            foreach (var pairOfSchemas in subDictionariesSchemaList)
                            {
                                UpdateReportLog(
                                        String.Format(Messages.Get("UpdatingDictionary"), pairOfSchemas.Second.Name),
                                        report,
                                        LogRoute.Log.LogLevel.Debug
                                );
                                if (dropTablesFirst)
                                {
                                    string linksTableName = DatabaseUtil.GetTablesLinksTableName(pairOfSchemas.First.Name, pairOfSchemas.Second.Name);
                                    dbConnection.DropDictionary(linksTableName, transacion);
                                }
                                // The flag passed is the negation of IsRefsArray on the parent
                                // element. The links table is updated for every pair, whether or
                                // not tables were dropped.
                                dbConnection.UpdateTablesLinksTable(pairOfSchemas.First.Name, pairOfSchemas.Second.Name, !XmlWithSchemaDocument.IsRefsArray(pairOfSchemas.First), (Guid)transacion);
                                var subDictionariesWithSubColumns = XmlWithSchemaDocument.GetRecordColumnsWithLength(pairOfSchemas.Second);
                                if (dropTablesFirst)
                                {
                                    dbConnection.DropDictionary(pairOfSchemas.Second.Name, transacion);
                                    dbConnection.CreateDictionary(CreateTableType.Dictionary, pairOfSchemas.Second.Name, null, transacion);
                                }
                                // Only fields not yet created in this table during this run are
                                // passed on, and the update is skipped when none remain. Each
                                // error string returned by UpdateDictionary is reported separately
                                // and does not stop the run.
                                if (CheckCreatedFieldsInTable(pairOfSchemas.Second.Name, subDictionariesWithSubColumns[pairOfSchemas.Second], createdFieldsInDictionaries))
                                {
                                    List<string> errors = dbConnection.UpdateDictionary(pairOfSchemas.Second.Name, null, subDictionariesWithSubColumns[pairOfSchemas.Second], transacion);
                                    foreach (string errorString in errors)
                                        UpdateReportLog(
                                            String.Format(Messages.Get("ErrorUpdatingField"), errorString),
                                            report,
                                            LogRoute.Log.LogLevel.Debug
                                        );
                                }
                                if (progress != null)
                                    progress.Progress_Step();

                                // Only the first index call of the whole run receives true; every
                                // later call receives false.
                                dbConnection.CreateDictionaryIndex(pairOfSchemas.Second.Name, firstIndex, transacion);
                                firstIndex = false;
                            }
                        }
                        else
                            dbConnection.UpdateDictionary(dictionariesElement.Name, parameters.additionalColumns, null, transacion);
                        if (progress != null)
                            progress.Progress_Step();

                        // TryGetValue sets dictionaryColums to null when the element has no entry,
                        // so a missing entry also skips the column update below.
                        if (dicDatabaseColumns != null)
                            dicDatabaseColumns.TryGetValue(dictionariesElement, out dictionaryColums);

                        if (CheckCreatedFieldsInTable(dictionariesElement.Name, dictionaryColums, createdFieldsInDictionaries))
                        {
                            // Sends the additional columns together with the field columns.
                            // CheckCreatedFieldsInTable has already removed from dictionaryColums
                            // every field created earlier in this run.
                            List<string> errors = dbConnection.UpdateDictionary(dictionariesElement.Name, parameters.additionalColumns, dictionaryColums, transacion);
                            foreach (string errorString in errors)
                                UpdateReportLog(
                                    String.Format(Messages.Get("ErrorUpdatingField"), errorString),
                                    report,
                                    LogRoute.Log.LogLevel.Debug
                                );
                        }

                        if (progress != null)
                            progress.Progress_Step();

                        dbConnection.CreateDictionaryIndex(dictionariesElement.Name, firstIndex, transacion);
                        firstIndex = false;
                    }

                    // The top-level dictionary is treated as a table of its own when it has no
                    // sub-dictionaries or is not the same element as the first sub-dictionary.
                    // Otherwise the loop above has already covered it.
                    if (subDictionaries.Count == 0 || dictionaries != subDictionaries[0])
                    {
                        UpdateReportLog(
                                String.Format(Messages.Get("UpdatingDictionary"), dictionaries.Name),
                                report,
                                LogRoute.Log.LogLevel.Debug
                        );
                        ConfigDBRecord parameters = new ConfigDBRecord();
                        XmlWithSchemaDocument.FillAdditionalColumns(dictionaries, parameters);
                        if (progress != null)
                            progress.Progress_Step();

                        if (dicDatabaseColumns != null)
                            dicDatabaseColumns.TryGetValue(dictionaries, out dictionaryColums);
                        if (dropTablesFirst)
                        {
                            dbConnection.DropDictionary(dictionaries.Name, transacion);
                            dbConnection.CreateDictionary(CreateTableType.Dictionary, dictionaries.Name, null, transacion);
                        }
                        if (CheckCreatedFieldsInTable(dictionaries.Name, dictionaryColums, createdFieldsInDictionaries))
                        {
                            List<string> errors = dbConnection.UpdateDictionary(dictionaries.Name, parameters.additionalColumns, dictionaryColums, transacion);
                            foreach (string errorString in errors)
                                UpdateReportLog(
                                    String.Format(Messages.Get("ErrorUpdatingField"), errorString),
                                    report,
                                    LogRoute.Log.LogLevel.Debug
                                );
                        }
                        if (progress != null)
                            progress.Progress_Step();

                        dbConnection.CreateDictionaryIndex(dictionaries.Name, firstIndex, transacion);
                        firstIndex = false;

                        // Unlike the sub-dictionary loop, this block creates the dictionary's own
                        // columns and index before its nested tables. In the non-convert modes the
                        // additional-columns-only update comes after the index.
                        if (convert == ConvertDatabaseOption.FromXmlToNonXml || convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                        {

                            XmlSchemaElement parentDictionaryNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(dictionaries)[0];

                            List<Pair<XmlSchemaElement, XmlSchemaElement>> subDictionariesSchemaList = XmlWithSchemaDocument.GetSubTablesInDictionary(parentDictionaryNode, dictionaries);
                            foreach (var pairOfSchemas in subDictionariesSchemaList)
                            {
                                UpdateReportLog(
                                        String.Format(Messages.Get("UpdatingDictionary"), pairOfSchemas.Second.Name),
                                        report,
                                        LogRoute.Log.LogLevel.Debug
                                );
                                if (dropTablesFirst)
                                {
                                    string linksTableName = DatabaseUtil.GetTablesLinksTableName(pairOfSchemas.First.Name, pairOfSchemas.Second.Name);
                                    dbConnection.DropDictionary(linksTableName, transacion);
                                }
                                dbConnection.UpdateTablesLinksTable(pairOfSchemas.First.Name, pairOfSchemas.Second.Name, !XmlWithSchemaDocument.IsRefsArray(pairOfSchemas.First), (Guid)transacion);
                                var subDictionariesWithSubColumns = XmlWithSchemaDocument.GetRecordColumnsWithLength(pairOfSchemas.Second);
                                if (dropTablesFirst)
                                {
                                    dbConnection.DropDictionary(pairOfSchemas.Second.Name, transacion);
                                    dbConnection.CreateDictionary(CreateTableType.Dictionary, pairOfSchemas.Second.Name, null, transacion);
                                }
                                if (CheckCreatedFieldsInTable(pairOfSchemas.Second.Name, subDictionariesWithSubColumns[pairOfSchemas.Second], createdFieldsInDictionaries))
                                {
                                    List<string> errors = dbConnection.UpdateDictionary(pairOfSchemas.Second.Name, null, subDictionariesWithSubColumns[pairOfSchemas.Second], transacion);
                                    foreach (string errorString in errors)
                                        UpdateReportLog(
                                            String.Format(Messages.Get("ErrorUpdatingField"), errorString),
                                            report,
                                            LogRoute.Log.LogLevel.Debug
                                        );
                                }
                                if (progress != null)
                                    progress.Progress_Step();

                                dbConnection.CreateDictionaryIndex(pairOfSchemas.Second.Name, firstIndex, transacion);
                            }
                        }
                        else
                            dbConnection.UpdateDictionary(dictionaries.Name, parameters.additionalColumns, null, transacion);
                    }
                    // One more progress step per top-level dictionary, after all of its tables.
                    if (progress != null)
                        progress.Progress_Step();
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
                res = false;
            }

            // Runs after the catch block, so in check mode the transaction is rolled back both
            // when the walk completes and when it throws. None of the check's table changes are
            // committed.
            if (convert == ConvertDatabaseOption.CheckFromXmlToNonXml && transacion != null)
                dbConnection.RollbackTransaction(transacion);
            return res;
        }

        /// <summary>
        /// Rebuilds the references table from record contents, but only when GetNumberOfRecords
        /// reports 0 or -1 for it; any other count leaves it untouched and returns true. It creates
        /// the references and references-backup tables, then loads every record of each dictionary
        /// in the given schema, extracts its ReferencesInfo and saves it.
        /// </summary>
        public static bool FillReferencesTable(XmlSchema schema, DatabaseWrapper dbConnection, ProgressIndication progress)
        {
            bool res = true;
            try
            {
                int numberOfReferences = dbConnection.GetNumberOfRecords(CreateTableType.ForReferences);
                if (numberOfReferences == 0 || numberOfReferences == -1)
                {
                    LogRoute.Log.Write(Messages.Get("DatabaseUpdatingReferences"), LogRoute.Log.LogLevel.Information);
                    dbConnection.CreateDictionary(CreateTableType.ForReferences);
                    dbConnection.CreateDictionary(CreateTableType.ForReferencesBackup);
                    // Only the passed schema's dictionaries are walked. Unlike UpdateTables, this
                    // method does not append the security schema.
                    UniqueList<XmlSchemaElement> dictionariesSchemaWithSecurity = XmlWithSchemaDocument.GetDictionaries(schema);

                    // When the store is XML, LoadNode receives null instead of the dictionary's
                    // column list.
                    bool saveAsXml = dbConnection.IsStoreAsXml;
                    foreach (XmlSchemaElement dictionaries in dictionariesSchemaWithSecurity)
                    {
                        Dictionary<XmlSchemaElement, List<string>> columns = XmlWithSchemaDocument.GetRecordColumns(dictionaries);
                        // The first schema child of the dictionary is the record element used to
                        // turn each loaded row into a node.
                        XmlSchemaElement parentDictionaryNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(dictionaries)[0];
                        int numberOfRecords = dbConnection.GetNumberOfRecords(dictionaries.Name);
                        // Last zero-based page index, equal to ceiling(count / pageNodeSize) - 1.
                        // For 1201 records this is 2 + 1 - 1 = 2, so pages 0, 1 and 2 are read.
                        // Exactly 1000 records give 2 + 0 - 1 = 1, and 0 records give -1, so the
                        // page loop does not run.
                        int maxPage = numberOfRecords / pageNodeSize + (numberOfRecords % pageNodeSize > 0 ? 1 : 0) - 1;
                        // record is used only in the "n/total" progress text and grows by
                        // pageNodeSize per page. For 1201 records the task texts show 0, 500 and
                        // 1000.
                        int record = 0;

                        List<Lanlara.DB.ReferencesInfo> allRecords = new List<Lanlara.DB.ReferencesInfo>(pageNodeSize);

                        // i counts loaded and saved items across all pages of this dictionary.
                        // Progress advances when i is 0, 30, 60 and so on.
                        int i = 0;
                        int pageOffset = pageNodeSize;
                        // On MS Access, maxPage 0 makes the loop run once, and that single request
                        // asks for page 0 with a page size of 0.
                        if (dbConnection.IsMSAccess)
                        {
                            maxPage = 0;
                            pageOffset = 0;
                        }
                        for (int page = 0; page <= maxPage; page++)
                        {
                            // The list is reused for every page, so each page's references are
                            // saved before the next page is read.
                            allRecords.Clear();

                            List<CAnchor> ids = dbConnection.GetDictionaryRecords(dictionaries.Name, page, pageOffset, DictionarySortType.DisabledRecordsFirst);

                            if (progress != null)
                                progress.Progress_TaskStarted(String.Format(Messages.Get("ProcessingNode"), XmlWithSchemaDocument.GetCaptionOrName(dictionaries, false)) + String.Format(" {0}/{1}", record, numberOfRecords), 0, false);
                            foreach (CAnchor idAndDate in ids)
                            {
                                ConfigDBRecord row = dbConnection.LoadNode(dictionaries.Name, idAndDate, saveAsXml ? null : columns[dictionaries]);
                                {
                                    // A null node, or a node for which GetReferencesInfo returns
                                    // null, adds nothing for this record.
                                    XmlNodeCM node = XmlWithSchemaDocument.LoadXml(row, parentDictionaryNode, dbConnection);
                                    if (node != null)
                                    {
                                        ReferencesInfo refsInfo = XmlWithSchemaDocument.GetReferencesInfo(node, parentDictionaryNode);
                                        if (refsInfo != null)
                                        {
                                            allRecords.Add(refsInfo);
                                        }
                                    }
                                }
                                if (progress != null)
                                {
                                    if (i++ % 30 == 0)
                                        progress.Progress_Step();
                                }
                            }
                            // Each save has its own try block, so a failing ReferencesInfo is
                            // logged and the rest of the page is still saved. Such failures do not
                            // make the result false.
                            foreach (ReferencesInfo refsInfo in allRecords)
                            {
                                try
                                {
                                    dbConnection.SaveReferences(refsInfo);
                                    if (progress != null)
                                    {
                                        if (i++ % 30 == 0)
                                            progress.Progress_Step();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogRoute.Log.Write(ex);
                                }
                            }

                            record += pageNodeSize;
                        }
                        if (progress != null)
                            progress.Progress_Step();
                    }
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Fills each record's identity from the node at the path named by the Lanlara:Identity
        /// attribute of the dictionary's record element. Without forceFill, only the records
        /// returned by GetRecordsIdByIdentity for a null and for an empty identity are reprocessed,
        /// and each restored value is logged. With forceFill, the Process overload without an id
        /// list is used. Only the given schema's dictionaries are visited, so DoUpdateDatabase
        /// calls this again for the security schema.
        /// </summary>
        public static bool FillIdentities(XmlSchema schema, DatabaseWrapper dbConnection, ProgressIndication progress, bool forceFill = false)
        {
            bool res = true;
            try
            {
                UniqueList<XmlSchemaElement> dictionariesSchemaWithSecurity = XmlWithSchemaDocument.GetDictionaries(schema);
                foreach (XmlSchemaElement dictionaries in dictionariesSchemaWithSecurity)
                {
                    XmlSchemaElement parentDictionaryNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(dictionaries)[0];
                    // Dictionaries whose record element has no Lanlara:Identity attribute are
                    // skipped entirely, including their progress step.
                    if (XmlWithSchemaDocument.GetSchemaAttribute(parentDictionaryNode, "Lanlara:Identity") != null)
                    {
                        // With forceFill, ids stays null. ids.Count is never evaluated in that
                        // case, because the condition below tests forceFill first and
                        // short-circuits.
                        List<CAnchor> ids = forceFill ? null : dbConnection.GetRecordsIdByIdentity(dictionaries.Name, null, true);
                        if (!forceFill)
                           ids.AddRange(dbConnection.GetRecordsIdByIdentity(dictionaries.Name, String.Empty, true));
                        // Without forceFill, a dictionary with no matching records is skipped and
                        // nothing is logged for it.
                        if (forceFill || ids.Count > 0)
                        {
                            LogRoute.Log.Write(Messages.Get("DatabaseUpdatingIdentities"), LogRoute.Log.LogLevel.Information);
                            string identityPath = XmlWithSchemaDocument.GetSchemaAttribute(parentDictionaryNode, "Lanlara:Identity");
                            // The group action is configured with NeedSave true and NeedLinks and
                            // NeedRefs false, and it reports to the caller's progress indicator.
                            DictionaryRecordsGroupAction actionGet = new DictionaryRecordsGroupAction(dbConnection, dictionaries);
                            {
                                actionGet.Progress = progress;
                                actionGet.NeedSave = true;
                                actionGet.NeedLinks = false;
                                actionGet.NeedRefs = false;
                            }
                            if (forceFill)
                            {
                                // The lambda copies the inner text of the node at identityPath
                                // into dbRecord.identity and returns true. It returns false when
                                // identityPath is empty or no node exists there, and in that case
                                // it does not set the identity.
                                actionGet.Process(
                                    (XmlNodeCM node, XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord) =>
                                    {
                                        bool found = false;

                                        if (!String.IsNullOrEmpty(identityPath))
                                        {
                                            XmlNodeCM identityNode = XmlWithSchemaDocument.GetNode(node, identityPath);
                                            if (identityNode != null)
                                            {
                                                dbRecord.identity = identityNode.InnerText;
                                                found = true;
                                            }
                                        }

                                        return found;
                                    }
                                );
                            }
                            else
                                actionGet.Process(
                                    ids, 
                                    (XmlNodeCM node, XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord) =>
                                    {
                                        bool found = false;

                                        if (!String.IsNullOrEmpty(identityPath))
                                        {
                                            XmlNodeCM identityNode = XmlWithSchemaDocument.GetNode(node, identityPath);
                                            if (identityNode != null)
                                            {
                                                dbRecord.identity = identityNode.InnerText;
                                                found = true;

                                                LogRoute.Log.Write(String.Format(Messages.Get("RestoreIdentity"), dbRecord.Id, dbRecord.tableName, dbRecord.identity), LogRoute.Log.LogLevel.Information);
                                            }
                                        }

                                        return found;
                                    }
                                );
                        }

                        // One step for each dictionary that has an identity attribute, whether or
                        // not any record needed filling.
                        if (progress != null)
                            progress.Progress_Step();
                    }
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Rewrites every record of every dictionary, from the main schema and the security schema
        /// when present, page by page. It recomputes additional columns and, in the from-XML modes,
        /// also the per-field record columns, sub-records and links. The connection's IsStoreAsXml
        /// and IsSaveBothXmlNonXml are changed while it runs and restored at the end, even after a
        /// failure. An error in one record or dictionary is reported, makes the result false, and
        /// processing continues with the next one.
        /// </summary>
        public static bool FillDatabaseColumns(XmlSchema schema, DatabaseWrapper dbConnection, ConvertDatabaseOption convert, ProgressIndication progress, Stream report = null)
        {
            bool res = true;
            // The original flags are restored after the outer catch block. isStoreAsXml also
            // decides which column list goes to LoadAndCreateNodes and which save path is taken.
            bool isStoreAsXml = dbConnection.IsStoreAsXml;
            bool isSaveBothXmlNonXml = dbConnection.IsSaveBothXmlNonXml;
            try
            {
                UpdateReportLog(
                    String.Format(Messages.Get("ConvertingDatabase"),
                        DatabaseUtil.GetDSN(dbConnection.ConnectionString),
                        dbConnection.DriverName,
                        convert),
                    report,
                    LogRoute.Log.LogLevel.Debug
                );
                // Both forms are saved for the whole run; the caller's previous value is put back
                // at the end.
                dbConnection.IsSaveBothXmlNonXml = true;

                UniqueList<XmlSchemaElement> dictionariesSchemaWithSecurity = XmlWithSchemaDocument.GetDictionaries(schema);
                XmlSchema securitySchema = ConfigManagerSecurity.GetSchema();
                if (securitySchema != null)
                    dictionariesSchemaWithSecurity.AddRange(XmlWithSchemaDocument.GetDictionaries(securitySchema));
                foreach (XmlSchemaElement dictionaries in dictionariesSchemaWithSecurity)
                {
                    try
                    {
                        // With option None, dictionaries that have no Lanlara:DatabaseColumn
                        // attribute are skipped, so only the additional columns get refreshed.
                        if (convert == ConvertDatabaseOption.None && XmlWithSchemaDocument.GetSchemaWithSchemaAttribute(dictionaries, "Lanlara:DatabaseColumn", false).Count == 0)
                            continue;

                        UpdateReportLog(
                            String.Format(Messages.Get("ConvertingDictionary"), dictionaries.Name),
                            report,
                            LogRoute.Log.LogLevel.Debug
                        );
                        // Index 0 is read without a count check. A dictionary with no schema
                        // children throws into the per-dictionary catch block and is skipped.
                        XmlSchemaElement parentDictionaryNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(dictionaries)[0];
                        Dictionary<XmlSchemaElement, List<string>> columns = XmlWithSchemaDocument.GetRecordColumns(dictionaries);
                        {
                            UpdateReportLog(
                                    Messages.Get("DatabaseUpdatingColumnSchema"),
                                    report,
                                    LogRoute.Log.LogLevel.Information
                            );
                            int numberOfRecords = dbConnection.GetNumberOfRecords(dictionaries.Name);
                            // Same page math as in FillReferencesTable. A count of -1 also yields
                            // -1, because -1 / 500 is 0 and -1 % 500 is -1 in C#, so no page is
                            // read.
                            int maxPage = numberOfRecords / pageNodeSize + (numberOfRecords % pageNodeSize > 0 ? 1 : 0) - 1;
                            int record = 0;
                            int i = 0;

                            List<ConfigDBRecord> allRecords = new List<ConfigDBRecord>(pageNodeSize);
                            int pageOffset = pageNodeSize;
                            if (dbConnection.IsMSAccess)
                            {
                                maxPage = 0;
                                pageOffset = 0;
                            }
                            for (int page = 0; page <= maxPage; page++)
                            {
                                allRecords.Clear();

                                // Set at the start of every page because saving a page in
                                // FromXmlToNonXml switches IsStoreAsXml to false. The next page is
                                // then read with the flag back on.
                                if (convert == ConvertDatabaseOption.FromXmlToNonXml || convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                                    dbConnection.IsStoreAsXml = true;

                                List<CAnchor> ids = dbConnection.GetDictionaryRecords(dictionaries.Name, page, pageOffset, DictionarySortType.DisabledRecordsFirst);
                                if (progress != null)
                                    progress.Progress_TaskStarted(String.Format(Messages.Get("ProcessingNode"), XmlWithSchemaDocument.GetCaptionOrName(dictionaries, false)) + String.Format(" {0}/{1}", record, numberOfRecords), 0, false);
                                if (progress != null)
                                    progress.Progress_Step();

                                List<LinksInfo> allLinksInfos = new List<LinksInfo>();
                                List<XmlNodeCM> allNodes;
                                // The column list is passed only when the option is neither
                                // from-XML mode and the original store was not XML; otherwise null
                                // is passed. allNodes receives the loaded nodes, and childrenNodes
                                // maps each node to its database row.
                                Dictionary<XmlNodeCM, ConfigDBRecord> childrenNodes = XmlWithSchemaDocument.LoadAndCreateNodes(ids, out allNodes, dbConnection, dictionaries.Name, parentDictionaryNode,
                                    convert != ConvertDatabaseOption.FromXmlToNonXml && convert != ConvertDatabaseOption.CheckFromXmlToNonXml && !isStoreAsXml ? columns[dictionaries] : null,
                                    progress);

                                // Null entries in allNodes are skipped but still count toward the
                                // every-thirtieth progress step below.
                                foreach (XmlNodeCM child in allNodes)
                                {
                                    if (child != null)
                                    {
                                        ConfigDBRecord row = childrenNodes[child];
                                        try
                                        {
                                            if (row != null && child != null)
                                            {
                                                // A row with an empty Id is matched to the
                                                // dictionary element for both parent and child.
                                                // Otherwise the child element and its parent are
                                                // looked up by the node name. When no match is found
                                                // (Second is null), the record is left out of this
                                                // page without any error.
                                                Pair<XmlSchemaElement, XmlSchemaElement> namedParent = row.Id.IsEmpty() ? new Pair<XmlSchemaElement, XmlSchemaElement>(dictionaries, dictionaries) : XmlWithSchemaDocument.GetSchemaChildAndParentByName(dictionaries, child.Name);
                                                if (namedParent.Second != null)
                                                {
                                                    // Additional columns are cleared and recomputed from
                                                    // the node, so values from the loaded row are
                                                    // replaced.
                                                    row.additionalColumns.Clear();
                                                    XmlWithSchemaDocument.FillAdditionalColumns(child, namedParent.Second, row);
                                                    if (convert == ConvertDatabaseOption.FromXmlToNonXml || convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                                                    {
                                                        // Убеждаемся, что длины полей записи не выходят за пределы длин полей БД
                                                        if (convert == ConvertDatabaseOption.CheckFromXmlToNonXml)
                                                        {
                                                            // Each returned pair holds a field element and a
                                                            // number, which are reported together with the
                                                            // field's maximum database length. These messages go
                                                            // only to the log and the report stream.
                                                            List<Pair<XmlSchemaElement, int>> fieldsWithWrongValuesLength = XmlWithSchemaDocument.CheckNodeMinMaxValues(child, namedParent.Second);
                                                            if (fieldsWithWrongValuesLength.Count > 0)
                                                            {
                                                                foreach (var fieldInfo in fieldsWithWrongValuesLength)
                                                                {
                                                                    int maxDBLength = XmlWithSchemaDocument.GetSchemaElementMaxLength(fieldInfo.First);
                                                                    UpdateReportLog(
                                                                        String.Format(Messages.Get("RecordFieldContainTooMuchData"),
                                                                            fieldInfo.First.Name,
                                                                            row.Id,
                                                                            row != null ? row.identity : "",
                                                                            fieldInfo.Second,
                                                                            maxDBLength
                                                                        ),
                                                                        report,
                                                                        LogRoute.Log.LogLevel.Debug
                                                                    );
                                                                }
                                                            }
                                                        }

                                                        // Identity checking is turned off for this row
                                                        // before its columns are filled from the node.
                                                        row.checkIdentity = false;
                                                        XmlWithSchemaDocument.FillRecordColumns(child, namedParent.Second, row, true);
                                                        // A row with a non-empty Id gets its parent
                                                        // element's name as table name. It also contributes
                                                        // the sub-records returned by the second
                                                        // FillRecordColumns overload and one LinksInfo. A
                                                        // row with an empty Id is added on its own.
                                                        if (!row.Id.IsEmpty())
                                                            row.tableName = namedParent.First.Name;
                                                        allRecords.Add(row);
                                                        if (!row.Id.IsEmpty())
                                                        {
                                                            allRecords.AddRange(XmlWithSchemaDocument.FillRecordColumns(child, namedParent.Second, true, true));

                                                            allLinksInfos.Add(XmlWithSchemaDocument.GetLinksInfos(child, namedParent.Second, namedParent.First));
                                                        }
                                                    }
                                                    else
                                                        allRecords.Add(row);
                                                }
                                            }
                                        }
                                        catch (System.Exception ex2)
                                        {
                                            // A failing record is reported and logged and makes
                                            // the result false, and the loop moves on to the next
                                            // node.
                                            UpdateReportLog(
                                                String.Format(Messages.Get("ErrorConvertingRecord"), row.Id, row != null ? row.identity : ""),
                                                report,
                                                LogRoute.Log.LogLevel.Error
                                            );

                                            LogRoute.Log.Write(ex2);

                                            res = false;
                                        }
                                    }
                                    if (progress != null)
                                    {
                                        if (i++ % 30 == 0)
                                            progress.Progress_Step();
                                    }
                                }
                                // Check mode saves nothing, and None only updates the additional
                                // columns. Of the remaining options, FromXmlToNonXml turns XML
                                // storage off and saves the records with their links.
                                // FromNonXmlToXml falls to the last branch and saves without
                                // links.
                                if (convert != ConvertDatabaseOption.CheckFromXmlToNonXml)
                                {
                                    if (convert == ConvertDatabaseOption.None)
                                        dbConnection.UpdateNodesAdditionalColumns(allRecords, progress, null);
                                    else if (convert == ConvertDatabaseOption.FromXmlToNonXml || !isStoreAsXml && convert != ConvertDatabaseOption.FromNonXmlToXml)
                                    {
                                        dbConnection.IsStoreAsXml = false;
                                        dbConnection.SaveNodes(allRecords, null, null, allLinksInfos, progress);
                                    }
                                    else
                                        dbConnection.SaveNodes(allRecords, null, null, null, progress);
                                }

                                record += pageNodeSize;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure outside the per-record try ends only this dictionary. Pages
                        // already saved stay saved, and the next dictionary is still processed.
                        UpdateReportLog(
                            String.Format(Messages.Get("ErrorConvertingDictionary"), dictionaries.Name),
                            report,
                            LogRoute.Log.LogLevel.Error
                        );
                        LogRoute.Log.Write(ex);
                        res = false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                UpdateReportLog(
                    Messages.Get("ErrorConvertingDatabase"),
                    report,
                    LogRoute.Log.LogLevel.Error
                );
                LogRoute.Log.Write(ex);
                res = false;
            }
            // Runs after both catch blocks, so the caller's flags come back whether or not the
            // conversion failed.
            dbConnection.IsStoreAsXml = isStoreAsXml;
            dbConnection.IsSaveBothXmlNonXml = isSaveBothXmlNonXml;
            return res;
        }
        /// <summary>
        /// Writes the message to the log at the given level. When a stream is given, it also
        /// appends the message with a CRLF line end, encoded with code page 1251. The stream is
        /// neither flushed nor closed here.
        /// </summary>
        static private void UpdateReportLog(string msg, Stream stream, LogRoute.Log.LogLevel logLevel)
        {
            LogRoute.Log.Write(msg, logLevel);
            if (stream != null)
            {
                byte[] buf = Encoding.GetEncoding(1251).GetBytes(msg + "\r\n");
                stream.Write(buf, 0, buf.Length);
            }
        }
        /// <summary>
        /// Returns true only for an open connection whose stored DatabaseVersion is null or lower
        /// than the executing assembly's version. A null or closed connection gives false, and so
        /// does any exception while reading the versions, which is logged.
        /// </summary>
        public static bool NeedUpdateDatabase(DatabaseWrapper dbConnection)
        {
            bool res = false;

            try
            {
                if (dbConnection != null && dbConnection.IsOpened)
                {
                    Version exeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    Version dbVersion = dbConnection.DatabaseVersion;
                    if (dbVersion == null || dbVersion < exeVersion)
                        res = true;
                }
            }
            catch (System.Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return res;
        }

        /// <summary>
        /// Runs the update sequence when forceUpdate is set or NeedUpdateDatabase returns true.
        /// With silent, no progress indicator or dialog is created, and every step receives null
        /// progress. Exceptions are logged and swallowed, and the indicator's job is stopped in the
        /// finally block.
        /// </summary>
        public static void DoUpdateDatabase(DatabaseWrapper dbConnection, bool silent = false, bool forceUpdate = false)
        {
            if (forceUpdate || NeedUpdateDatabase(dbConnection))
            {
                ProgressIndication progress = silent ? null : new ProgressIndication();
                try
                {
                    {
                        try
                        {
                            ProgressDialog progressDialog = silent ? null : new ProgressDialog(true, false);
                            {
                                if (progressDialog != null)
                                    progressDialog.Display(progress, Messages.Get("DatabaseUpdating"));

                                // The schema that drives every step is read from the database
                                // itself.
                                XmlSchema databaseSchema = XmlWithSchemaDocument.LoadSchemaFromDB(dbConnection);
                                // The table update converts to column form only when the store is
                                // not XML; otherwise it runs with None. Tables are never dropped
                                // here.
                                // Steps run in this order: tables, indexes, identities, then
                                // references. Each step runs even when an earlier one reports
                                // false, and the version is saved only when all succeed.
                                bool ok = DatabaseUpdater.UpdateTables(databaseSchema, dbConnection, dbConnection.IsStoreAsXml ? ConvertDatabaseOption.None : ConvertDatabaseOption.FromXmlToNonXml, false, progress)
                                    & DatabaseUpdater.CreateIndexes(dbConnection, progress)
                                    & DatabaseUpdater.FillIdentities(databaseSchema, dbConnection, progress)
                                    & DatabaseUpdater.FillReferencesTable(databaseSchema, dbConnection, progress);

                                // The security schema's identities are filled in a separate call,
                                // because FillIdentities walks only the schema it is given.
                                XmlSchema securitySchema = ConfigManagerSecurity.GetSchema();
                                if (securitySchema != null)
                                {
                                    ok &= DatabaseUpdater.FillIdentities(securitySchema, dbConnection, progress);
                                }

                                if (ok)
                                {
                                    // The saved version comes from GetCallingAssembly, while
                                    // NeedUpdateDatabase compares against GetExecutingAssembly.
                                    dbConnection.DatabaseVersion = System.Reflection.Assembly.GetCallingAssembly().GetName().Version;

                                    dbConnection.SaveDatabaseVersion();
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            LogRoute.Log.Write(ex);
                        }
                    }
                }
                finally
                {
                    if (progress != null)
                        progress.Progress_JobStopped();
                }
            }
        }
        /// <summary>
        /// Rebuilds the links tables from records for every dictionary of the schema and the
        /// security schema. For each page it loads every row with its column list, builds a
        /// LinksInfo for each loaded node with a non-empty Id, and saves that page's links in one
        /// SaveLinksTable call. It returns nothing. A failed page save is logged and the next page
        /// still runs, while any other exception is logged and ends the whole run.
        /// </summary>
        public static void FillTablesLinksTables(XmlSchema schema, DatabaseWrapper dbConnection, ProgressIndication progress)
        {
            try
            {
                UniqueList<XmlSchemaElement> dictionariesSchemaWithSecurity = XmlWithSchemaDocument.GetDictionaries(schema);
                XmlSchema securitySchema = ConfigManagerSecurity.GetSchema();
                if (securitySchema != null)
                    dictionariesSchemaWithSecurity.AddRange(XmlWithSchemaDocument.GetDictionaries(securitySchema));

                Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> dicDatabaseColumns = XmlWithSchemaDocument.GetDatabaseColumnsForSchema(schema);
                Dictionary<XmlSchemaElement, UniqueList<Tuple<string, int, string>>> dicDatabaseColumnsSecurity = XmlWithSchemaDocument.GetDatabaseColumnsForSchema(securitySchema);
                foreach (var pair in dicDatabaseColumnsSecurity)
                {
                    dicDatabaseColumns.Add(pair.Key, pair.Value);
                }

                LogRoute.Log.Write(Messages.Get("FillTablesLinksTables"), LogRoute.Log.LogLevel.Information);

                foreach (XmlSchemaElement dictionaries in dictionariesSchemaWithSecurity)
                {
                    XmlSchemaElement parentDictionaryNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(dictionaries)[0];
                    Dictionary<XmlSchemaElement, List<string>> columns = XmlWithSchemaDocument.GetRecordColumns(dictionaries);
                    int numberOfRecords = dbConnection.GetNumberOfRecords(dictionaries.Name);
                    // Same ceiling-minus-one page math as the other paging loops. With 0 records
                    // no page is read, and on MS Access one pass with page size 0 replaces the
                    // paging.
                    int maxPage = numberOfRecords / pageNodeSize + (numberOfRecords % pageNodeSize > 0 ? 1 : 0) - 1;
                    int record = 0;
                    int i = 0;

                    int pageOffset = pageNodeSize;
                    if (dbConnection.IsMSAccess)
                    {
                        maxPage = 0;
                        pageOffset = 0;
                    }

                    for (int page = 0; page <= maxPage; page++)
                    {
                        List<CAnchor> ids = dbConnection.GetDictionaryRecords(dictionaries.Name, page, pageOffset, DictionarySortType.DisabledRecordsFirst);
                        if (progress != null)
                            progress.Progress_TaskStarted(String.Format(Messages.Get("ProcessingNode"), XmlWithSchemaDocument.GetCaptionOrName(dictionaries, false)) + String.Format(" {0}/{1}", record, numberOfRecords), 0, false);

                        List<LinksInfo> allLinksInfos = new List<LinksInfo>();
                        foreach (CAnchor idAndDate in ids)
                        {
                            // Rows whose columns list is null are skipped without building a node,
                            // though they still count for progress.
                            ConfigDBRecord row = dbConnection.LoadNode(dictionaries.Name, idAndDate, columns[dictionaries]);
                            if (row.columns != null)
                            {
                                XmlNodeCM node = XmlWithSchemaDocument.LoadXml(row, parentDictionaryNode, dbConnection);
                                if (node != null)
                                {
                                    // An empty Id maps to the dictionary itself, but the Id test
                                    // below stops such rows from adding a LinksInfo.
                                    Pair<XmlSchemaElement, XmlSchemaElement> namedParent = row.Id.IsEmpty() ? new Pair<XmlSchemaElement, XmlSchemaElement>(dictionaries, dictionaries) : XmlWithSchemaDocument.GetSchemaChildAndParentByName(dictionaries, node.Name);
                                    if (namedParent.Second != null)
                                    {
                                        if (!row.Id.IsEmpty())
                                            allLinksInfos.Add(XmlWithSchemaDocument.GetLinksInfos(node, namedParent.Second, namedParent.First));
                                    }
                                }
                            }
                            if (progress != null)
                            {
                                if (i++ % 30 == 0)
                                    progress.Progress_Step();
                            }
                        }

                        // The page's links are saved in one call between two progress steps. A
                        // failure here is logged, and the next page still runs.
                        try
                        {
                            if (progress != null)
                                progress.Progress_Step();

                            dbConnection.SaveLinksTable(allLinksInfos);

                            if (progress != null)
                                progress.Progress_Step();
                        }
                        catch (Exception ex)
                        {
                            LogRoute.Log.Write(ex);
                        }

                        record += pageNodeSize;
                    }
                    if (progress != null)
                        progress.Progress_Step();
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
        }

        /// <summary>
        /// Filters fields in place down to those not yet recorded for tableName, records them, and
        /// returns true when at least one remains. For table A, [x, y] keeps both and returns true;
        /// a later [y, z] becomes [z] and returns true; a later [x] becomes empty and returns
        /// false. A name repeated within one list keeps only its first occurrence. A null list only
        /// registers the table and returns false. Because the caller's list is modified, removed
        /// fields are also missing from what the caller passes on.
        /// </summary>
        static private bool CheckCreatedFieldsInTable(string tableName, UniqueList<Tuple<string, int, string>> fields, Dictionary<string, HashSet<string>> createdFieldsInDictionaries)
        {
            if (!createdFieldsInDictionaries.ContainsKey(tableName))
                createdFieldsInDictionaries.Add(tableName, new HashSet<string>());

            if (fields != null)
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    if (!createdFieldsInDictionaries[tableName].Contains(fields[i].Item1))
                        createdFieldsInDictionaries[tableName].Add(fields[i].Item1);
                    else
                    {
                        // RemoveAt shifts later items down one place, so i is decremented to
                        // examine the item that now sits at this index.
                        fields.RemoveAt(i);
                        i--;
                    }
                }
                return fields.Count > 0;
            }
            return false;
        }
    }
}
