/*
 * Serves remote clients of a database connection. It fills extra column values into dictionary
 * records, runs free-form selects, and delivers events to client callbacks. Subscriptions live in
 * the events map, keyed by event kind, then client id, then a list of delegates, and every change
 * to that map locks it. Events enter through AddEvent or AddChangeEvent into two concurrent
 * queues. Two background loops drain these queues onto the thread pool, where FireEvent or
 * FireChangeEvent copies the matching subscriber lists under the lock and queues one invocation
 * per delegate. A failing callback is unsubscribed, and a failing heartbeat removes the whole
 * client through RemoveClientInternal, which also closes that client's reader and connection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using System.Timers;
using Lanlara.ConfigManagerServer.Automation;
using Lanlara.PublishLoadingService.Automation;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Timer = System.Timers.Timer;

namespace Lanlara.DB
{
    /// <summary>
    /// Class representing the connection to database.
    /// Events are queued with <see cref="AddEvent"/> and fired in additional threads (threadpool),
    /// see <see cref="EventsThreadFunc"/>, <see cref="FireEvent"/>.
    /// </summary>
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Static, so one lock is shared by all instances. It serializes heartbeat scheduling in
        /// OnTimerTick with client removal. Monitor locks are reentrant, so RemoveClient can call
        /// RemoveClientInternal while it already holds this lock.
        /// </summary>
        private static readonly object currentConnectionsLock = new object();

        /// <summary>
        /// Loads additional columns.
        /// </summary> 
        /// <param name="dictionaryName">Name of the dictionary.</param>
        /// <param name="recs">The recs.</param>
        /// <param name="clientId">The client id.</param>
        /// <returns>List with records from dictionary <paramref name="dictionaryName"/>.
        /// May return SAME instances of the records <paramref name="recs"/> (if OK!).</returns>
        public List<ConfigDBRecord> LoadAdditionalColumns(string dictionaryName, List<ConfigDBRecord> recs, Guid clientId)
        {
            // Runs before connectionsOdbc[clientId] is read just below. With an empty list no
            // query is made and an empty copy is returned.
            this.CheckConnectedClient(clientId);
            if (recs.Count > 0)
            {
                // GetData, ReadReader, GetReaderString and CloseReader take only a client id.
                // Locking that client's connection entry keeps two calls for the same client from
                // interleaving on its reader. RemoveClientInternal takes the same lock before it
                // closes the connection.
                lock (this.connectionsOdbc[clientId])
                {
                    try
                    {
                        // The map lets each returned row find its record by id. The ids list feeds
                        // the IN-clause blocks. A duplicate id makes Dictionary.Add throw, which
                        // the outer catch logs before any query runs.
                        var map = new Dictionary<CAnchor, ConfigDBRecord>(recs.Count);
                        var ids = new List<CAnchor>(recs.Count);
                        foreach (var rec in recs)
                        {
                            map.Add(rec.Id, rec);
                            ids.Add(rec.Id);
                        }

                        var columns = new StringBuilder();
                        // The column set is taken from the first record only, and every row's
                        // values are written under those same keys in each matching record.
                        var columnList = new List<string>(recs[0].additionalColumns.Count);
                        int i = 0;
                        // PostgreSQL and Oracle get bare column names. Other databases get
                        // bracketed names, so a mapped name X becomes [X].
                        string columnPattern = IsPostGre(clientId) || IsOracle(clientId) ? "{0}" : "[{0}]";
                        foreach (var pair in recs[0].additionalColumns)
                        {
                            columns.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(pair.Key));
                            columnList.Add(pair.Key);
                            // Adds a separator after every column but the last, so columns A, B
                            // and C produce "[A], [B], [C]" with no trailing comma.
                            if (i < recs[0].additionalColumns.Count - 1)
                                columns.Append(", ");
                            i++;
                        }

                        var tableName = DatabaseUtil.GetTableName(dictionaryName);

                        // Splits the ids into blocks bounded by MaxSQLQueryLength. Each MoveNext
                        // gives a placeholder list (CurrentParameters) and the matching values
                        // (CurrentBlock), so a long id list becomes several queries.
                        WhereConditionsAndParameters conditions = new WhereConditionsAndParameters(ids, MaxSQLQueryLength);
                        while (conditions.MoveNext())
                        {
                            // id sits at ordinal 0 and the extra columns follow in columnList
                            // order, which is why the value loop below starts at ordinal 1.
                            var query = $"SELECT id, {columns} FROM {tableName} WHERE id IN ({conditions.CurrentParameters})";
                            using (DbDataReader r = GetData(query, conditions.CurrentBlock, Guid.Empty, clientId))
                            {
                                try
                                {
                                    if (GetReaderHasRows(clientId))
                                    {
                                        while (ReadReader(clientId))
                                        {
                                            // The row id is rebuilt as a CAnchor so it can key
                                            // into map. An id that is not in the map throws
                                            // KeyNotFoundException, which the outer catch logs,
                                            // and the remaining rows are skipped.
                                            var id = CAnchor.CreateNew(GetReaderString(0, clientId));
                                            var rec = map[id];
                                            // i is reused as the reader ordinal and reset to 1 for
                                            // every row to skip the id column.
                                            i = 1;
                                            foreach (var s in columnList)
                                            {
                                                // Writes into the caller's own record instances.
                                                // Unlike the single-record overload, there is no
                                                // DBNull test here.
                                                rec.additionalColumns[s] = GetReaderString(i, clientId);
                                                i++;
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releases the client's reader even when reading throws,
                                    // before the using block disposes r.
                                    CloseReader(clientId);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and swallowed. Records keep any values filled before
                        // the failure, and the method still returns normally.
                        LogRoute.Log.Write(e);
                    }
                }
            }
            // A new list, but holding the same record instances that were just updated.
            return new List<ConfigDBRecord>(recs);
        }

        /// <summary>
        /// Loads the extra columns of one record with a single id-bound query. If that fails, it
        /// asks UpdateDictionaryColumns to add the columns and runs the query once more.
        /// </summary>
        public void LoadAdditionalColumns(ConfigDBRecord rec, Guid clientId)
        {
            this.CheckConnectedClient(clientId);
            if (rec.additionalColumns.Count > 0)
            {
                lock (this.connectionsOdbc[clientId])
                {
                    // The query text is built outside the try so the catch can rerun exactly the
                    // same statement.
                    StringBuilder query = new StringBuilder("SELECT ");
                    List<string> columnsList = new List<string>(rec.additionalColumns.Count);
                    try
                    {
                        int i = 0;
                        string columnPattern = IsPostGre(clientId) || IsOracle(clientId) ? "{0}" : "[{0}]";
                        foreach (var pair in rec.additionalColumns)
                        {
                            query.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(pair.Key));
                            columnsList.Add(pair.Key);
                            if (i < rec.additionalColumns.Count - 1)
                                query.Append(", ");
                            i++;
                        }
                        // Uses rec.tableName as given, not DatabaseUtil.GetTableName. The single ?
                        // placeholder is bound to rec.Id through the one-element list passed to
                        // GetData.
                        query.AppendFormat(" FROM {0} WHERE id = ?", rec.tableName);

                        using (var r = GetData(query.ToString(), new List<CAnchor> { rec.Id }, Guid.Empty, clientId))
                        {
                            try
                            {
                                // Only the first row is read. If there is no row, the record's
                                // existing values stay as they were.
                                if (ReadReader(clientId))
                                {
                                    // Ordinals start at 0 because this query selects no id column.
                                    i = 0;
                                    foreach (var column in columnsList)
                                    {
                                        // A database NULL is stored as an empty string.
                                        rec.additionalColumns[column] = IsReaderDBNull(i, clientId) ? "" : GetReaderString(i, clientId);
                                        i++;
                                    }
                                }
                            }
                            finally
                            {
                                CloseReader(clientId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //Добавленные опции зачастую отсутствуют в БД.
                        //Поэтому при ошибке добавим в таблицу все указанные в additional options столбцы.
                        UpdateDictionaryColumns(rec.tableName, rec.additionalColumns, Guid.Empty, clientId);

                        //Выполним запрос еще раз.
                        try
                        {
                            // This retry follows the UpdateDictionaryColumns call. An exception
                            // from UpdateDictionaryColumns itself is not caught inside this catch
                            // and leaves the method. A failing retry is swallowed, and the first
                            // exception is logged instead.
                            using (var r = GetData(query.ToString(), new List<CAnchor> { rec.Id }, Guid.Empty, clientId))
                            {
                                try
                                {
                                    if (ReadReader(clientId))
                                    {
                                        // A fresh i is declared because the try block's i is out
                                        // of scope in this catch.
                                        int i = 0;
                                        foreach (var column in columnsList)
                                        {
                                            rec.additionalColumns[column] = IsReaderDBNull(i, clientId) ? "" : GetReaderString(i, clientId);
                                            i++;
                                        }
                                    }
                                }
                                finally
                                {
                                    CloseReader(clientId);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            //Логируем исходное исключение.
                            LogRoute.Log.Write(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns one list of strings per row, with values in the order of fields. Field names and
        /// postfix are inserted into the SQL text unchanged, and only the table name is mapped.
        /// This method does not lock the client's connection entry.
        /// </summary>
        public List<List<string>> GetCustomSelect(List<string> fields, string tableName, string postfix, Guid clientId)
        {
            var result = new List<List<string>>();
            tableName = DatabaseUtil.GetTableName(tableName);
            try
            {
                var commands = new StringBuilder();
                int i;
                // For example, fields ["id", "name"], mapped table T and postfix "WHERE x = 1"
                // give "SELECT id, name FROM T WHERE x = 1". A null postfix leaves only a trailing
                // space.
                for (i = 0; i < fields.Count; i++)
                {
                    commands.Append(fields[i]);
                    if (i != fields.Count - 1)
                        commands.Append(", ");
                }
                string query = string.Format("SELECT {0} FROM {1} {2}", commands, tableName, postfix ?? "");
                using (var r = GetData(query, Guid.Empty, clientId))
                {
                    try
                    {
                        if (GetReaderHasRows(clientId))
                        {
                            while (ReadReader(clientId))
                            {
                                var item = new List<string>();
                                for (i = 0; i < fields.Count; i++)
                                {
                                    // A database NULL becomes a null entry, unlike the empty
                                    // string used by LoadAdditionalColumns.
                                    object value = IsReaderDBNull(i, clientId) ? null : GetReaderValue(i, clientId);

                                    string s = value as string;
                                    // Strings pass through unchanged. Ints use ToString, and any
                                    // other non-null value goes through Convert.ToString, which
                                    // formats with the current culture.
                                    if (s == null && value is int)
                                    {
                                        s = ((int)value).ToString();
                                    }
                                    else if (s == null && value != null)
                                    {
                                        s = Convert.ToString(value);
                                    }
                                    item.Add(s);
                                }
                                result.Add(item);
                            }
                        }
                    }
                    finally
                    {
                        CloseReader(clientId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the rows gathered before the failure are still returned.
                LogRoute.Log.Write(ex);
            }
            return result;
        }

        #region Events

        /// <summary>
        /// Adds func to the delegate list of client id for event ev. It creates the inner
        /// dictionary on the first subscription to ev, and the client's list on that client's first
        /// subscription. A null func is ignored, and nothing is logged for it.
        /// </summary>
        public void SubscribeEvent(DatabaseConnectionEvents ev, Delegate func, Guid id)
        {
            lock (events)
            {
                if (func != null)
                {
                    if (!this.events.ContainsKey(ev))
                    {
                        Dictionary<Guid, UniqueList<Delegate>> setOfEvents = new Dictionary<Guid, UniqueList<Delegate>>();
                        setOfEvents.Add(id, new UniqueList<Delegate> { func });
                        this.events.Add(ev, setOfEvents);
                    }
                    else
                    {
                        Dictionary<Guid, UniqueList<Delegate>> set = this.events[ev];
                        if (!set.ContainsKey(id))
                        {
                            set.Add(id, new UniqueList<Delegate>());
                        }
                        set[id].Add(func);
                    }

                    LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("AddedEvent_CMServer"), ev, id), Log.LogLevel.INFO);
                }
            }
        }

        /// <summary>
        /// Removes the first stored delegate equal to func, using Delegate equality, which compares
        /// target and method. The loop stops right after Remove, so the modified list is never
        /// enumerated further. The client's key stays in the set even if its list becomes empty.
        /// </summary>
        public void UnsubscribeEvent(DatabaseConnectionEvents ev, Delegate func, Guid id)
        {
            lock (events)
            {
                if (this.events.ContainsKey(ev) && func != null)
                {
                    Dictionary<Guid, UniqueList<Delegate>> set = this.events[ev];
                    if (set.ContainsKey(id))
                    {
                        foreach (Delegate function in set[id])
                        {
                            if (function == func)
                            {
                                set[id].Remove(function);
                                LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("RemovedEvent_CMServer"), ev, id), Log.LogLevel.INFO);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the client's delegate list for every event kind but keeps the empty lists and
        /// keys. A log line is written only for lists that held something.
        /// </summary>
        public void UnsubscribeAllEvents(Guid id)
        {
            lock (events)
            {
                // Iterates a snapshot of the event kinds rather than the live key collection.
                List<DatabaseConnectionEvents> keys = new List<DatabaseConnectionEvents>(events.Keys);
                foreach (DatabaseConnectionEvents databaseConnectionEvents in keys)
                {
                    Dictionary<Guid, UniqueList<Delegate>> set = this.events[databaseConnectionEvents];
                    if (set.ContainsKey(id) && set[id].Count > 0)
                    {
                        set[id].Clear();
                        LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("RemovedEvent_CMServer"), databaseConnectionEvents, id), Log.LogLevel.INFO);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all of one client's delegates for one event kind. It logs whenever the client key
        /// exists, even if the list was already empty.
        /// </summary>
        private void UnsubscribeEvent(DatabaseConnectionEvents ev, Guid id)
        {
            lock (events)
            {
                if (this.events.ContainsKey(ev))
                {
                    Dictionary<Guid, UniqueList<Delegate>> set = this.events[ev];
                    if (set.ContainsKey(id))
                    {
                        set[id].Clear();
                        LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("RemovedEvent_CMServer"), ev, id), Log.LogLevel.INFO);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on its own thread with the connection as argument, until stopEvent is signalled.
        /// The 1 ms wait is the pause between drain passes. The inner loop empties the queue but
        /// checks stop before every item.
        /// </summary>
        private static void EventsThreadFunc(Object arg)
        {
            DatabaseConnection db = (DatabaseConnection)arg;
            while (!db.stopEvent.WaitOne(1, false))
            {
                while (!db.stopEvent.WaitOne(0, false) && !db.eventsQueue.IsEmpty)
                {
                    Pair<DatabaseConnectionEvents, Pair<Guid, Object>> eventInfo;
                    // A false return simply rechecks the loop condition.
                    if (db.eventsQueue.TryDequeue(out eventInfo))
                    {
                        FireEventHandlerInfo info = new FireEventHandlerInfo { databaseConnectionObject = db, eventInfo = eventInfo };
                        try
                        {
                            // Each event becomes a separate work item, so events can reach
                            // subscribers in a different order than they were queued. A failed
                            // hand-off is logged and that event is dropped.
                            ThreadPool.QueueUserWorkItem(FireEventHandler, info);
                        }
                        catch (Exception ex)
                        {
                            LogRoute.Log.Write(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks the queued (event, (client id, argument)) pair and fires it on the pool thread.
        /// </summary>
        private static void FireEventHandler(Object obj)
        {
            FireEventHandlerInfo info = (FireEventHandlerInfo)obj;
            DatabaseConnection db = info.databaseConnectionObject;
            Pair<DatabaseConnectionEvents, Pair<Guid, Object>> eventInfo = info.eventInfo;
            db.FireEvent(eventInfo.First, eventInfo.Second.First, eventInfo.Second.Second);
        }

        /// <summary>
        /// Copies the subscriber lists for ev under the events lock and then queues the delegates
        /// without holding it, so callbacks can subscribe or unsubscribe without deadlock. If ev
        /// has no entry, nothing happens.
        /// </summary>
        private void FireEvent(DatabaseConnectionEvents ev, Guid id, Object evArg)
        {
            Dictionary<Guid, UniqueList<Delegate>> setCopy = null;
            try
            {
                lock (events)
                {
                    if (events.ContainsKey(ev))
                    {
                        setCopy = new Dictionary<Guid, UniqueList<Delegate>>();
                        foreach (Guid clientId in this.events[ev].Keys)
                        {
                            setCopy.Add(clientId, new UniqueList<Delegate>(this.events[ev][clientId]));
                        }
                    }
                }
                if (setCopy != null)
                {
                    // Guid.Empty means broadcast: every client's delegates for ev receive the
                    // argument.
                    if (id == Guid.Empty)
                    {
                        foreach (Guid clientId in setCopy.Keys)
                        {
                            foreach (Delegate function in setCopy[clientId])
                            {
                                // clientId keeps the requested target (Guid.Empty here) for
                                // logging. realClientId is the actual subscriber, which is what
                                // the failure handling unsubscribes or removes.
                                FireEventDelegateHandlerInfo info = new FireEventDelegateHandlerInfo { databaseConnectionObject = this, function = function, arguments = evArg, dbEvent = ev, clientId = id, realClientId = clientId };
                                try
                                {
                                    ThreadPool.QueueUserWorkItem(FireEventDelegateHelper, info);
                                }
                                catch (Exception e)
                                {
                                    LogRoute.Log.Write(e);
                                }
                            }
                        }
                        // Returns so a broadcast does not also look up Guid.Empty as a client key.
                        return;
                    }
                    // An event aimed at a client with no subscription for ev is dropped without a
                    // log line.
                    if (setCopy.ContainsKey(id))
                    {
                        foreach (Delegate function in setCopy[id])
                        {
                            FireEventDelegateHandlerInfo info = new FireEventDelegateHandlerInfo { databaseConnectionObject = this, function = function, arguments = evArg, dbEvent = ev, clientId = id, realClientId = id };
                            try
                            {
                                ThreadPool.QueueUserWorkItem(FireEventDelegateHelper, info);
                            }
                            catch (Exception e)
                            {
                                LogRoute.Log.Write(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
        }

        /// <summary>
        /// Invokes one subscriber with a single argument, so each delegate must take exactly one
        /// parameter that accepts evArg. For batched record lists the log shows the count instead
        /// of the list.
        /// </summary>
        private static void FireEventDelegateHelper(Object obj)
        {
            FireEventDelegateHandlerInfo info = (FireEventDelegateHandlerInfo)obj;
            try
            {
                var records = info.arguments as List<RecordChangedExHandlerArgs>;
                LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("ExecutingEventEx"),
                    info.clientId, info.dbEvent, info.realClientId, (records != null ? (object)records.Count : info.arguments)),
                LogRoute.Log.LogLevel.VERBOSE);
                // DynamicInvoke wraps exceptions thrown by the target in
                // TargetInvocationException. A remoting failure surfaces as RemotingException, and
                // a parameter mismatch falls to the last catch.
                info.function.DynamicInvoke(new Object[] { info.arguments });
            }
            catch (RemotingException e)
            {
                LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("ErrorOnClientSide"), info.clientId, info.dbEvent, info.realClientId));
                LogRoute.Log.Write(e);
                // All three catches do the same thing: log, then drop this delegate for
                // realClientId. In a broadcast, this means the subscriber that failed, not
                // Guid.Empty.
                info.databaseConnectionObject.UnsubscribeEvent(info.dbEvent, info.function, info.realClientId);
                // A failing heartbeat callback counts as a lost client. RemoveClientInternal then
                // drops its connection, subscriptions and pending transaction events.
                if (info.dbEvent == DatabaseConnectionEvents.HeartBeat)
                {
                    info.databaseConnectionObject.RemoveClientInternal(info.realClientId);
                }
            }
            catch (TargetInvocationException e)
            {
                LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("ErrorOnClientSide"), info.clientId, info.dbEvent, info.realClientId));
                LogRoute.Log.Write(e);
                info.databaseConnectionObject.UnsubscribeEvent(info.dbEvent, info.function, info.realClientId);
                if (info.dbEvent == DatabaseConnectionEvents.HeartBeat)
                {
                    info.databaseConnectionObject.RemoveClientInternal(info.realClientId);
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("ErrorOnClientSide"), info.clientId, info.dbEvent, info.realClientId));
                LogRoute.Log.Write(e);
                info.databaseConnectionObject.UnsubscribeEvent(info.dbEvent, info.function, info.realClientId);
                if (info.dbEvent == DatabaseConnectionEvents.HeartBeat)
                {
                    info.databaseConnectionObject.RemoveClientInternal(info.realClientId);
                }
            }
        }

        /// <summary>
        /// Wakes every 400 ms, or at once when stopEvent is signalled. Each pass takes up to
        /// DatabaseWrapper.maxChangeEvents items as one batch. For example, with a limit of 100 and
        /// 250 queued items and nothing new arriving, batches of 100, 100 and 50 go out over three
        /// ticks.
        /// </summary>
        private static void ChangeEventsThreadFunc(Object arg)
        {
            DatabaseConnection db = (DatabaseConnection)arg;
            while (!db.stopEvent.WaitOne(400, false))
            {
                if (!db.changeEventsQueue.IsEmpty)
                {
                    int i = 0;
                    List<RecordChangedHandlerArgs> eventsList = new List<RecordChangedHandlerArgs>(DatabaseWrapper.maxChangeEvents);
                    // The counter advances even when TryDequeue fails, so a batch can be smaller
                    // than the limit while items remain.
                    for (; i < DatabaseWrapper.maxChangeEvents && !db.changeEventsQueue.IsEmpty; i++)
                    {
                        RecordChangedHandlerArgs evArg;

                        if (db.changeEventsQueue.TryDequeue(out evArg))
                        {
                            eventsList.Add(evArg);
                        }
                    }
                    try
                    {
                        if (eventsList.Count > 0)
                        {
                            FireChangeEventHandlerInfo info = new FireChangeEventHandlerInfo { databaseConnectionObject = db, eventsInfo = eventsList };
                            // The whole batch is one work item, so all of its changes reach a
                            // subscriber in a single call.
                            ThreadPool.QueueUserWorkItem(FireChangeEventHandler, info);
                        }
                    }
                    catch (Exception e)
                    {
                        LogRoute.Log.Write(e);
                    }
                }
            }
        }

        private static void FireChangeEventHandler(Object obj)
        {
            FireChangeEventHandlerInfo info = (FireChangeEventHandlerInfo)obj;
            info.databaseConnectionObject.FireChangeEvent(info.eventsInfo);
        }

        /// <summary>
        /// Keeps only RecordChangedEx, RecordAddedEx and RecordRemovedEx entries from the batch. It
        /// delivers them together to the RecordChangedEx subscribers, and other kinds are not
        /// forwarded here. If an entry with one of these ids is not a RecordChangedExHandlerArgs,
        /// the cast throws, and the catch below logs it and drops the batch.
        /// </summary>
        private void FireChangeEvent(Object evArg)
        {
            Dictionary<Guid, UniqueList<Delegate>> setCopy = null;
            try
            {
                var multiArgs = (List<RecordChangedHandlerArgs>)evArg;
                var multiExArgs = new List<RecordChangedExHandlerArgs>(multiArgs.Count);

                foreach (RecordChangedHandlerArgs args in multiArgs)
                {
                    if (args.eventId == DatabaseConnectionEvents.RecordChangedEx ||
                        args.eventId == DatabaseConnectionEvents.RecordAddedEx ||
                        args.eventId == DatabaseConnectionEvents.RecordRemovedEx)
                    {
                        multiExArgs.Add((RecordChangedExHandlerArgs)args);
                    }
                }

                lock (events)
                {
                    // Nothing is sent when the batch has no extended entries or nobody subscribed
                    // to RecordChangedEx.
                    if (multiExArgs.Count > 0 && events.ContainsKey(DatabaseConnectionEvents.RecordChangedEx))
                    {
                        setCopy = new Dictionary<Guid, UniqueList<Delegate>>();
                        foreach (Guid clientId in this.events[DatabaseConnectionEvents.RecordChangedEx].Keys)
                        {
                            setCopy.Add(clientId, new UniqueList<Delegate>(this.events[DatabaseConnectionEvents.RecordChangedEx][clientId]));
                        }
                    }
                }
                if (setCopy != null)
                {
                    foreach (Guid clientId in setCopy.Keys)
                    {
                        foreach (Delegate function in setCopy[clientId])
                        {
                            // clientId is Guid.Empty because the batch goes to every subscriber,
                            // and each one receives the same list instance.
                            FireEventDelegateHandlerInfo info = new FireEventDelegateHandlerInfo { databaseConnectionObject = this, function = function, arguments = multiExArgs, dbEvent = DatabaseConnectionEvents.RecordChangedEx, clientId = Guid.Empty, realClientId = clientId };
                            try
                            {
                                ThreadPool.QueueUserWorkItem(FireEventDelegateHelper, info);
                            }
                            catch (Exception e)
                            {
                                LogRoute.Log.Write(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
        }

        #endregion Events

        #region Service API

        /// <summary>
        /// Returns at once; delivery happens later through EventsThreadFunc and FireEvent.
        /// Guid.Empty addresses every subscriber, and any other id addresses one client.
        /// </summary>
        public void AddEvent(DatabaseConnectionEvents ev, Guid id, Object evArg)
        {
            Pair<Guid, object> evPair = new Pair<Guid, object>(id, evArg);
            Pair<DatabaseConnectionEvents, Pair<Guid, object>> fullPair = new Pair<DatabaseConnectionEvents, Pair<Guid, object>>(ev, evPair);
            this.eventsQueue.Enqueue(fullPair);
        }

        /// <summary>
        /// Change events are batched by ChangeEventsThreadFunc instead of going through the
        /// single-event queue.
        /// </summary>
        private void AddChangeEvent(RecordChangedHandlerArgs evArg)
        {
            this.changeEventsQueue.Enqueue(evArg);
        }

        /// <summary>
        /// Queues a broadcast heartbeat every 30 seconds. It also runs a memory cleanup and logs
        /// cache statistics every clearMemIdleTimeoutMinutes. Errors are logged so that the finally
        /// block can still restart the timer.
        /// </summary>
        protected void OnTimerTick(Object sender, EventArgs e)
        {
            try
            {
                //HEART_BEAT
                if (DateTime.Now >= this.nextHeartBeatTime)
                {
                    lock (DatabaseConnection.currentConnectionsLock)
                    {
                        // The next time is set before the event is queued. Holding
                        // currentConnectionsLock keeps this from interleaving with client removal.
                        this.nextHeartBeatTime = DateTime.Now.AddSeconds(30);
                        this.AddEvent(DatabaseConnectionEvents.HeartBeat, Guid.Empty, null);
                    }
                }

                //CLEAR MEMORY
                if (DateTime.Now >= this.nextClearMemTime)
                {
                    LogRoute.Log.Write("Cleaning memory...", Log.LogLevel.VERBOSE);
                    Lanlara.Xml.Util.ClearMem(true);
                    LogRoute.Log.Write(this.cache.GetStatistic(), Log.LogLevel.VERBOSE);
                    // Measured from when the cleanup ends; with a value of 10, the next run is due
                    // 10 minutes after this one finished.
                    this.nextClearMemTime = DateTime.Now.AddMinutes(clearMemIdleTimeoutMinutes);
                }

            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            finally
            {
                // WaitOne(0) polls the stop signal without blocking. The timer is restarted only
                // while the connection is still running.
                if (!this.stopEvent.WaitOne(0, false))
                {
                    this.timer.Start();
                }
            }
        }

        /// <summary>
        /// If the parent transaction exists and the event's client has a pending list for it, the
        /// change is kept in that list rather than queued now. Otherwise it goes straight to the
        /// change queue.
        /// </summary>
        private void AddEventForCommit(Guid parentTransactionId, RecordChangedHandlerArgs evArg)
        {
            var transaction = this.GetTransaction(parentTransactionId);
            if (transaction != null && this.eventsTransactions.ContainsKey(evArg.clientId))
            {
                if (this.eventsTransactions[evArg.clientId].ContainsKey(transaction))
                {
                    this.eventsTransactions[evArg.clientId][transaction].Add(evArg);
                    return;
                }
            }
            
            this.AddChangeEvent(evArg);
        }

        #region Client Managing

        /// <summary>
        /// Removes every trace of one client id: reader, counts, additional-client links,
        /// subscriptions, pending transaction events, connection and user name. It runs under
        /// currentConnectionsLock and is safe to call for an id that is only partly registered.
        /// </summary>
        private void RemoveClientInternal(Guid clientId)
        {
            lock (DatabaseConnection.currentConnectionsLock)
            {
                if (this.hearBeatClients.Contains(clientId))
                {
                    this.CloseReader(clientId);
                }
                this.countedClients.Remove(clientId);
                // The connection-count log line is written only when the id really was a heartbeat
                // client.
                if (this.hearBeatClients.Remove(clientId))
                {
                    // Logs the current count against License.MaxConnections.
                    LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("CurrentAndMaxConnections_CMServer"), this.countedClients.Count, License.MaxConnections));
                }
                this.RemoveFromAdditionalClients(clientId);
                this.UnsubscribeAllEvents(clientId);
                if (this.eventsTransactions.ContainsKey(clientId))
                {
                    this.eventsTransactions[clientId].Clear();
                    this.eventsTransactions.Remove(clientId);
                }
                if (this.connectionsOdbc.ContainsKey(clientId))
                {
                    // Taking the connection entry's lock waits for any LoadAdditionalColumns call
                    // still using this client's reader before the connection is closed.
                    lock (this.connectionsOdbc[clientId])
                    {
                        this.connectionsOdbc[clientId].connection.Close();
                        this.connectionsOdbc.Remove(clientId);
                    }
                }
                string removedUser;
                this.users.TryRemove(clientId, out removedUser);
            }
            LogRoute.Log.Write(Lanlara.Xml.Messages.Get("RemoveClientHeartBeatLost_CMServer"));
        }

        /// <summary>
        /// Resolves the id to its owning client: the id itself if counted, otherwise the owner
        /// whose additional set contains it. It then removes every additional client of that owner,
        /// followed by the owner. For example, owner A with additional B and C: RemoveClient(B)
        /// removes B, C, then A. An unknown id leaves realClientId as Guid.Empty.
        /// </summary>
        public void RemoveClient(Guid clientId)
        {
            try
            {
                lock (DatabaseConnection.currentConnectionsLock)
                {
                    Guid realClientId = Guid.Empty;
                    if (this.countedClients.Contains(clientId))
                    {
                        realClientId = clientId;
                    }
                    else
                    {
                        foreach (var pair in this.additionalClients)
                        {
                            if (pair.Value.Contains(clientId))
                            {
                                realClientId = pair.Key;
                                break;
                            }
                        }
                    }
                    if (this.additionalClients.ContainsKey(realClientId))
                    {
                        // Iterates a copy, so the loop does not enumerate the stored set while
                        // RemoveClientInternal runs RemoveFromAdditionalClients.
                        var addClients = new List<Guid>(this.additionalClients[realClientId]);
                        foreach (Guid id in addClients)
                        {
                            this.RemoveClientInternal(id);
                        }
                    }
                    this.RemoveClientInternal(realClientId);
                }
                LogRoute.Log.Write(Lanlara.Xml.Messages.Get("RemoveClientHeartBeatLost_CMServer"));
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown to the caller.
                LogRoute.Log.Write(e);
            }
        }

        #endregion Client Managing

        #region Automation

        private void AutoApplication_OnSendEventFromPlugin(PluginEventParameters parameters)
        {
            // Plugin events are broadcast to all subscribers, with the plugin's parameters as the
            // argument.
            this.AddEvent(DatabaseConnectionEvents.SendEventFromPlugin, Guid.Empty, parameters);
        }
                
        #endregion Automation

        #endregion Service API


        internal static DatabaseConnection Instance
        {
            get
            {
                // Creates the shared instance on first read and returns that same object
                // afterwards.
                return instance ?? (instance = new DatabaseConnection());
            }
        }

        public bool IsBackupRecords { get; set; }
        /// <summary>
        /// Reads and writes go straight to the cache object, so the cache holds the setting.
        /// </summary>
        public bool IsUseRecordsCache
        {
            get { return this.cache.IsUseRecordsCache; }
            set { this.cache.IsUseRecordsCache = value; }
        }
        public int RecordsCacheSize
        {
            get { return this.cache.RecordsCacheSize; }
            set { this.cache.RecordsCacheSize = value; }
        }
        /// <summary>
        /// Gets a value indicating whether is zip xml data. 
        /// it is read only property.
        /// </summary>
        /// <value><c>true</c> if is zip xml data; otherwise, <c>false</c>.</value>
        public bool IsZipXmlData { get; internal set; }

        /// <summary>
        /// Gets or sets the additional DS ns.
        /// </summary>
        /// <value>The additional DS ns.</value>
        public List<string> AdditionalDSNs { get; set; }

        /// <summary>
        /// Lists RecentDSN first, then AdditionalDSNs in their order, each passed through
        /// DatabaseUtil.GetDSN. AdditionalDSNs must be non-null because its Count is read.
        /// </summary>
        public String[] AvailableDSNs
        {
            get
            {
                var list = new List<String>(AdditionalDSNs.Count + 1);
                list.Add(DatabaseUtil.GetDSN(RecentDSN));
                foreach (var dsn in AdditionalDSNs)
                {
                    list.Add(DatabaseUtil.GetDSN(dsn));
                }
                return list.ToArray();
            }
        }


        public String RecentDSN { get; set; }
        /// <summary>
        /// Upper bound handed to WhereConditionsAndParameters when it splits id lists into
        /// IN-clause blocks.
        /// </summary>
        public int MaxSQLQueryLength { get; set; }
        public bool IsUseSinglePageQuery { get; set; }
        public bool IsUseCachingLinkedRecords { get; set; }
        public bool DefaultIsSaveBothXmlNonXml { get; set; }
        public ConfigManagerServerApplication AutoApplication { get; set; }

        /// <summary>Memory clean up period, minutes</summary>
        public int GCTimeout { get; set; }
        public bool SaveAllAsOneTransaction { get; set; }
        public bool IsUseMultiInsert { get; set; }
        public UpdateDatabaseMethodType UpdateDatabaseMethod { get; set; }
        public string SettingsPath { get; set; }
    }
}
