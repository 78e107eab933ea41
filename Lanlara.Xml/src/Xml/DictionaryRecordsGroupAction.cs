/*
 * Runs a caller-supplied delegate over the records of one schema dictionary and can save the
 * records the delegate accepts. The records come either from paging through the database or from a
 * given list of record anchors. Both Process overloads pass batches to ProcessHelper, which loads
 * XML nodes for the batch, calls the delegate for each node, prepares the accepted records and
 * saves them in one SaveNodes call. Progress, StopEvent, the Need* flags and the log delegates are
 * read on every batch, so set them before calling Process. Failures are logged and make the
 * returned flag false instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Schema;

using Lanlara.DB;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
    public class DictionaryRecordsGroupAction
    {
        private readonly string nodeDictionaryUIName;
        private readonly DatabaseWrapper dbConnection;
        private readonly XmlSchemaElement nodeDictionarySchema, dictionaryRecordSchema;
        /// <summary>
        /// Record columns keyed by schema element; only the entry for nodeDictionarySchema is read
        /// here.
        /// </summary>
        private readonly Dictionary<XmlSchemaElement, List<string>> columns;

        /// <summary>
        /// Default log sinks; LogErrorFunc and LogFunc replace them.
        /// </summary>
        private Action<Exception> logErrorFunc = ex => Log.Write(ex);
        private Action<string> logFunc = msg => Log.Write(msg, Log.LogLevel.Info);

        /// <param name="dictionarySchema">Справочник из схемы, на который указывают записи</param>
        public DictionaryRecordsGroupAction(DatabaseWrapper database, XmlSchemaElement dictionarySchema)
        {
            PageNodeSize = 500;
            ProgressStep = 30;
            dbConnection = database;
            nodeDictionaryUIName = XmlWithSchemaDocument.GetCaptionOrName(dictionarySchema, false);
            nodeDictionarySchema = dictionarySchema;
            // The first schema child of the dictionary element serves as the schema of a single
            // record.
            dictionaryRecordSchema = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(nodeDictionarySchema)[0];
            columns = XmlWithSchemaDocument.GetRecordColumns(nodeDictionarySchema);
        }
        public bool Process(DictionaryRecordsGroupActionDelegate ProcessFunc)
        {
            bool result = true;
            try
            {
                int numberOfRecords = dbConnection.GetNumberOfRecords(nodeDictionarySchema.Name);
                // Index of the last page, that is ceil(count / PageNodeSize) - 1. With 1201
                // records and 500 per page this gives 2 + 1 - 1 = 2, so pages 0, 1 and 2 are read.
                // With 0 records it gives -1, the loop never runs and the result is true.
                int nIterations = (numberOfRecords / PageNodeSize) + (numberOfRecords % PageNodeSize > 0 ? 1 : 0) - 1;
                int counter = 0;
                int pageNodeSize = PageNodeSize;
                // For MS Access a single pass reads page 0 with page size 0, and counter starts at
                // the total so the progress text shows count/count.
                if (dbConnection.IsMSAccess)
                {
                    nIterations = 0;
                    pageNodeSize = 0;
                    counter = numberOfRecords;
                }
                for (int page = 0; page <= nIterations; page++)
                {
                    // WaitOne(0) polls the stop handle without blocking; a stop set between pages
                    // returns false, keeping the pages already done.
                    if (StopEvent != null && StopEvent.WaitOne(0))
                    {
                        result = false;
                        break;
                    }
                    var recordPages = dbConnection.GetDictionaryRecords(nodeDictionarySchema.Name, page, pageNodeSize, DictionarySortType.Date);
                    // The &= keeps going after a failed page, but any failed page makes the
                    // overall result false.
                    result &= ProcessHelper(recordPages, ProcessFunc, counter, numberOfRecords);
                    // Advances by the configured size, not the local one; counter only feeds the
                    // "n/total" progress text.
                    counter += PageNodeSize;
                }
            }
            catch (Exception ex)
            {
                logErrorFunc(ex);
                result = false;
            }
            return result;
        }

        /// <param name="records">Список записей, для которых производить действия</param>
        public bool Process(List<CAnchor> records, DictionaryRecordsGroupActionDelegate ProcessFunc)
        {
            // The whole list is one batch, shown as 0/Count; a null list throws here, outside any
            // catch.
            return ProcessHelper(records, ProcessFunc, 0, records.Count);
        }

        private bool ProcessHelper(List<CAnchor> records, DictionaryRecordsGroupActionDelegate ProcessFunc, int counter, int numberOfRecords)
        {
            bool result = true;
            try
            {
                bool isXmlStoring = dbConnection.IsStoreAsXml;
                bool isSaveBoth = dbConnection.IsSaveBothXmlNonXml;
                // Records accepted by the delegate, collected for a single save at the end.
                List<ConfigDBRecord> dbRecords = new List<ConfigDBRecord>(PageNodeSize);
                int progressCounter = 0;
                string message = String.Format(Messages.Get("LoadingDictionary"), nodeDictionaryUIName) + String.Format(" {0}/{1}", counter, numberOfRecords);

                // Messages are logged through LogFunc only when Progress is set.
                if (Progress != null)
                {
                    Progress.Progress_TaskStarted(message, 0, false);
                    Progress.Progress_Step();
                    LogFunc.Invoke(message);
                }

                // When links or references are not requested, null is passed through to the
                // prepare and save calls.
                List<LinksInfo> links = NeedLinks ? new List<LinksInfo>() : null;
                List<ReferencesInfo> references = NeedRefs ? new List<ReferencesInfo>() : null;
                List<XmlNodeCM> outputNodes;
                // Returns a map from each created node to its database record, plus the nodes in
                // output order; the loop below looks records up in that map.
                var nodesAssoc = XmlWithSchemaDocument.LoadAndCreateNodes(records, out outputNodes, dbConnection,
                    nodeDictionarySchema.Name, dictionaryRecordSchema, columns[nodeDictionarySchema], Progress);
                
                message = String.Format(Messages.Get("ProcessingNode"), nodeDictionaryUIName) + String.Format(" {0}/{1}", counter, numberOfRecords);
                if (Progress != null)
                {
                    Progress.Progress_TaskStarted(message, 0, false);
                    Progress.Progress_Step();
                    LogFunc.Invoke(message);
                }
                foreach (var node in outputNodes)
                {
                    try
                    {
                        // Stopping leaves this batch's loop but still falls through to the save
                        // step, so records already accepted are saved when NeedSave is on.
                        if (StopEvent != null && StopEvent.WaitOne(0))
                        {
                            result = false;
                            break;
                        }
                        if (node != null)
                        {
                            var dbRecord = nodesAssoc[node];
                            // A record with an empty Id gets the dictionary schema itself as its
                            // node schema; otherwise the child schema is looked up by node name.
                            // Second is what the delegate and PrepareRecordForSaving receive.
                            var schemas = dbRecord.Id.IsEmpty()
                                ? new Pair<XmlSchemaElement, XmlSchemaElement>(nodeDictionarySchema, nodeDictionarySchema)
                                : XmlWithSchemaDocument.GetSchemaChildAndParentByName(nodeDictionarySchema, node.Name); // формируем схемы узла
                            // If ProcessFunc throws, the record is kept out of the save and
                            // result is cleared.
                            bool flag = true;
                            try
                            {
                                flag = ProcessFunc(node, schemas.Second, dbRecord);
                            }
                            catch (Exception ex)
                            {
                                logErrorFunc(ex);
                                flag = false;
                                result = false;
                            }
                            // A delegate returning false only skips the record; result stays true
                            // unless something threw.
                            if (flag)
                            {
                                XmlWithSchemaDocument.PrepareRecordForSaving(node, schemas.Second, nodeDictionarySchema, dbRecord,
                                    dbRecords, links, references, isXmlStoring, isSaveBoth); //формируем записи
                                dbRecords.Add(dbRecord);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-node failures, such as a node missing from nodesAssoc, are logged
                        // and the loop moves on to the next node.
                        logErrorFunc(ex);
                        result = false;
                    }
                    if (Progress != null)
                    {
                        // With the default ProgressStep of 30 this steps on nodes 0, 30, 60 and so
                        // on; DoEvents lets the form repaint and handle input during the long
                        // loop.
                        if (progressCounter++ % ProgressStep == 0)
                        {
                            Application.DoEvents();
                            Progress.Progress_Step();
                        }
                    }
                }

                // NeedSave defaults to false, so unless it is set the delegate's changes are not
                // written back.
                if (NeedSave == true)
                {
                    message = String.Format(Messages.Get("SavingToDatabaseEx"), nodeDictionaryUIName) + String.Format(" {0}/{1}", counter, numberOfRecords);
                    if (Progress != null)
                    {
                        Progress.Progress_TaskStarted(message, 0, false);
                        Progress.Progress_Step();
                        Application.DoEvents();
                        LogFunc.Invoke(message);
                    }
                    try
                    {
                        // All accepted records go to the database in one call; a failure here
                        // loses the save for the whole batch and clears result.
                        dbConnection.SaveNodes(dbRecords, null, references, links, Progress);
                        if (Progress != null)
                            Progress.Progress_Step();
                    }
                    catch (Exception ex)
                    {
                        logErrorFunc(ex);
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logErrorFunc(ex);
                result = false;
            }

            return result;
        }

        public ProgressIndication Progress { get; set; }
        public int PageNodeSize { get; set; }
        public int ProgressStep { get; set; }
        public EventWaitHandle StopEvent { get; set; }
        public Action<Exception> LogErrorFunc
        {
            get
            {
                return logErrorFunc;
            }
            set
            {
                logErrorFunc = value;
            }
        }
        public Action<string> LogFunc
        {
            get
            {
                return logFunc;
            }
            set
            {
                logFunc = value;
            }
        }

        public bool NeedSave { get; set; }
        public bool NeedLinks { get; set; }
        public bool NeedRefs { get; set; }

        /// <summary>
        /// Returning true marks the record for saving; nodeSchema is the record's resolved schema
        /// element.
        /// </summary>
        public delegate bool DictionaryRecordsGroupActionDelegate(XmlNodeCM node, XmlSchemaElement nodeSchema, ConfigDBRecord dbRecord);
    }
}
