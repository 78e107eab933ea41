/*
 * Gives callers one API for reading and writing records, files, locks, references, links and
 * backups, whether the work goes over a direct ODBC connection or through a proxy to a server, as
 * IsUseConfigManagerServer selects. Most public methods take the shared databaseLock, pick
 * connectionProxy or connectionOdbc and forward the call, and many first ensure the needed tables
 * through TestTableExists, whose per-connection cache testDictionaryFlag is cleared by Close.
 * Write paths often begin a transaction under an optional parent and commit or roll it back
 * themselves, while others leave that to the caller. Open must come first: it connects, copies
 * settings kept in fields, attaches the change-event forwarder and reads the database ID, version
 * and storage type from fixed files. Missing tables and columns are created or altered from
 * provider-specific SQL scripts held in DatabaseUtil.dbScriptsContainer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Data.Odbc;

using Lanlara.Xml;
using Lanlara.LogRoute;

namespace Lanlara.DB
{
    /// <summary>
    /// Every operation chooses between connectionProxy, used when IsUseConfigManagerServer is true,
    /// and connectionOdbc otherwise. The flag is read again on each call, so it should be set
    /// before Open and left unchanged while a connection is open. Settings that may be chosen
    /// before connecting are kept in fields and copied into the ODBC connection by Open, while
    /// properties with no backing field only reach a connection that already exists.
    /// </summary>
    public class DatabaseWrapper
    {
        #region Fields

        //таймаут в миллисекундах выполнения события RecordsChangedEx. По превышении этого таймаута запись в очередь на выполнение игнорируется
        internal const int changeEventsTimeout = 400;    
        //максимальное количество событий для выполнения
        internal const int maxChangeEvents = 100;

        //событие происходит при изменении содержимого таблицы через клиент другим процессом
        private event DatabaseConnection.RecordsChangedExHandler RecordsChangedExByServer;
        //событие происходит при изменении содержимого таблицы через ODBC
        private event DatabaseConnection.RecordsChangedExHandler RecordsChangedExByODBC;
        //прокси для взаимодействия через клиенский процесс
        private DatabaseConnectionProxyWrapper connectionProxy;
        //коннект для взаимодействия через ODBC
        private DatabaseConnectionODBC connectionOdbc;

        /// <summary>
        /// Backing fields for settings that callers may set before Open. Each setter writes its
        /// field and also the ODBC connection if one exists, and Open copies most of these fields
        /// into a newly created ODBC connection.
        /// </summary>
        private bool isUseRecordsCache;
        private int recordsCacheSize;
        private int maxSQLQueryLength;
        private bool isUseSinglePageQuery;
        /// <summary>
        /// The one field-backed setting that Open does not copy, so its value only reaches an ODBC
        /// connection that is already open when the property is set.
        /// </summary>
        private bool isUseMultiInsert;
        /// <summary>
        /// Holds the user name given before or without a connection. The UserName getter falls back
        /// to it only while no connection of the current mode exists, and Open pushes it to the new
        /// proxy or ODBC connection.
        /// </summary>
        private string userName;
        /// <summary>
        /// Backing field for IsBackupRecords. In ODBC mode the getter returns it while no
        /// connection exists, and Open copies it to each new ODBC connection; over the server this
        /// field is not read.
        /// </summary>
        private bool isBackupRecords;

        //структура для контролирования портов
        private static readonly HashSet<int> usedSinkPorts = new HashSet<int>();

        /// <summary>
        /// True while OnRecordsChangedExODBC is not attached to the ODBC connection. Open and
        /// SubscribeToChangeEvents check it so the forwarder is attached once per connection, and
        /// Close checks it so it only detaches what was attached.
        /// </summary>
        private bool notSubscribedChangeODBC = true;

        // Object for locking thread
        private readonly object databaseLock = new object();

        /// <summary>
        /// Names of tables already checked to exist on this connection, so TestTableExists does not
        /// query again.
        /// </summary>
        private readonly HashSet<string> testDictionaryFlag = new HashSet<string>();
        #endregion

        #region Constructors

        /// <summary>
        /// Sets defaults only; no connection is made until Open, so values that need a connection
        /// are applied later.
        /// </summary>
        public DatabaseWrapper()
        {
            // ODBC is the default mode; callers set IsUseConfigManagerServer to true before Open
            // to route every call through the server proxy.
            IsUseConfigManagerServer = false;
            // IsWorkWithBlobs keeps no value of its own: once connected the getter reports
            // whatever the connection holds, and while there is no connection it reads false.
            IsWorkWithBlobs = true;
            IsZipXmlData = false;
            // Stored in the isBackupRecords field, which Open later copies to the ODBC connection.
            IsBackupRecords = false;

            // 64000 is the default cache size. Values set before Open are copied to the ODBC
            // connection when it opens.
            IsUseRecordsCache = true;
            RecordsCacheSize = 64000;
            // Written to the fields directly instead of through the properties; with no connection
            // yet the effect is the same, and Open copies both values to the ODBC connection.
            maxSQLQueryLength = 1024;
            isUseSinglePageQuery = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Takes one string that is handed to DatabaseConnectionODBC.Open in ODBC mode; in server
        /// mode the string is not used and CreateConnectionProxy gets a null DSN and an empty
        /// client id. After connecting, the database ID, version and storage type are read from
        /// stored files, so an error while reading or creating those files fails the whole Open.
        /// </summary>
        public void Open(string mdbPath)
        {
            try
            {
                if (IsUseConfigManagerServer)
                {
                    // Result codes: 1 is connected, -1 is the connection limit reached, -2 is no
                    // DSN, and any other value is a general failure. Only the first two keep their
                    // own exception IDs past the catch below.
                    switch (CreateConnectionProxy(null, Guid.Empty, true))
                    {
                        case -1:
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.MaxConnectionNumError, Messages.Get("MaxDBConnectionsExceeded"));
                        case -2:
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.ErrorConnectionDB, Messages.Get("NoDSNFound"));
                        case 1:
                            // The name set before Open is pushed to the new proxy; from here on
                            // the UserName getter reads it back from the proxy instead of the
                            // field.
                            connectionProxy.UserName = userName;
                            // Copies license limits from the server status into License right
                            // after connecting; an error here fails Open and is wrapped by the
                            // general catch below.
                            CheckServerLicense();
                            break;
                        // Also reached with 0, which CreateConnectionProxy returns when no sink
                        // port could be reserved, and with any other code the proxy reports.
                        default:
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"));
                    }
                }
                else
                {
                    // Any previous ODBC connection, along with its change subscription, is closed
                    // before a new one is made.
                    Close();
                    // A new connection object is made on every Open; the previous one was closed
                    // just above, so settings and the event subscription are applied again below.
                    connectionOdbc = new DatabaseConnectionODBC();
                    // DatabaseConnectionODBC.Open reports failure by returning false, not by
                    // throwing; the exception thrown here is wrapped as OpenDatabaseFailed by the
                    // catch below.
                    if (!connectionOdbc.Open(mdbPath))
                    {
                        throw new Exception(Messages.Get("ConnectionWithDatabaseFailed"));
                    }

                    // Settings set before Open are kept in fields and copied to the new connection
                    // here, since the property setters skip a connection that does not exist yet.
                    connectionOdbc.IsBackupRecords = isBackupRecords;
                    connectionOdbc.UserName = userName;
                    connectionOdbc.IsZipXmlData = IsZipXmlData;
                    connectionOdbc.IsUseRecordsCache = IsUseRecordsCache;
                    connectionOdbc.RecordsCacheSize = RecordsCacheSize;
                    connectionOdbc.MaxSQLQueryLength = MaxSQLQueryLength;
                    connectionOdbc.IsUseSinglePageQuery = IsUseSinglePageQuery;
                    // Handlers added before Open, or kept after Close, are attached to the new
                    // connection here; Close reset notSubscribedChangeODBC, so this is what
                    // re-attaches the forwarder after a reconnect.
                    if (RecordsChangedExByODBC != null)
                    {
                        connectionOdbc.SubscribeToChangeEvents(OnRecordsChangedExODBC);
                        notSubscribedChangeODBC = false;
                    }
                }

                // The ID is read first. On a new database, this also creates the files table and
                // writes the ID.
                DatabaseID = CheckDatabaseID();
                // Null when the version file is absent, empty or not parseable; Open still
                // succeeds in that case.
                DatabaseVersion = GetDatabaseVersion();
                // IsStoreAsXml has no backing field, so this assignment reaches the connection
                // opened above. When the type file is absent, GetDatabaseType returns Xml.
                IsStoreAsXml = GetDatabaseType() == DatabaseType.Xml;
            }
            catch (ConfigManagerException ex)
            {
                // This overload lets both connection-limit and DSN errors through unchanged. The
                // other Open overloads let only the connection-limit error through.
                if (ex.Id == (UInt32)ConfigManagerExceptionIDs.MaxConnectionNumError ||
                    ex.Id == (UInt32)ConfigManagerExceptionIDs.ErrorConnectionDB)
                {
                    throw;
                }
                else
                {
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed, ex);
                }
            }
            catch(Exception ex)
            {
                // Any other failure, such as a failed ODBC Open or a license check error, becomes
                // OpenDatabaseFailed with the original as inner exception.
                throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed, ex);
            }
        }

        /// <summary>
        /// Same steps as Open(string), but the name is sent as the DSN and mainClientId and
        /// checkConnectedCount go to CreateConnectionProxy unchanged. In ODBC mode only the name is
        /// used, as the argument to DatabaseConnectionODBC.Open.
        /// </summary>
        public void Open(string name, Guid mainClientId, bool checkConnectedCount = true)
        {
            try
            {
                if (IsUseConfigManagerServer)
                {
                    switch (CreateConnectionProxy(name, mainClientId, checkConnectedCount))
                    {
                        case -1:
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.MaxConnectionNumError, Messages.Get("MaxDBConnectionsExceeded"));
                        case -2:
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.ErrorConnectionDB, Messages.Get("NoDSNFound"));
                        case 1:
                            connectionProxy.UserName = userName;
                            CheckServerLicense();
                            break;
                        default:
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"));
                    }
                }
                else
                {
                    Close();
                    connectionOdbc = new DatabaseConnectionODBC();
                    if (!connectionOdbc.Open(name))
                    {
                        throw new Exception(Messages.Get("ConnectionWithDatabaseFailed"));
                    }

                    connectionOdbc.IsBackupRecords = isBackupRecords;
                    connectionOdbc.UserName = userName;
                    connectionOdbc.IsZipXmlData = IsZipXmlData;
                    connectionOdbc.IsUseRecordsCache = IsUseRecordsCache;
                    connectionOdbc.RecordsCacheSize = RecordsCacheSize;
                    connectionOdbc.MaxSQLQueryLength = MaxSQLQueryLength;
                    connectionOdbc.IsUseSinglePageQuery = IsUseSinglePageQuery;
                    if (RecordsChangedExByODBC != null)
                    {
                        connectionOdbc.SubscribeToChangeEvents(OnRecordsChangedExODBC);
                        notSubscribedChangeODBC = false;
                    }
                }

                DatabaseID = CheckDatabaseID();
                DatabaseVersion = GetDatabaseVersion();
                IsStoreAsXml = GetDatabaseType() == DatabaseType.Xml;
            }
            catch (ConfigManagerException ex)
            {
                if(ex.Id == (UInt32)ConfigManagerExceptionIDs.MaxConnectionNumError)
                {
                    throw;
                }
                else
                {
                    // The original exception, a no-DSN error included, is kept as the inner
                    // exception of the new one.
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed, ex);
                }
            }
            catch (Exception ex)
            {
                throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed, ex);
            }
        }

        /// <summary>
        /// Used on the server side with a proxy that already exists. Without server mode it always
        /// fails with OpenDatabaseFailed.
        /// </summary>
        public void Open(DatabaseConnectionProxyWrapper connProxy)
        {
            // для открытия на стороне конфигменеджер-сервера
            try
            {
                // The given proxy is used as is: no sink port is reserved, no server change
                // subscription is made and no license check runs, unlike the path through
                // CreateConnectionProxy.
                if (IsUseConfigManagerServer)
                {
                    connectionProxy = connProxy;
                }
                else
                {
                    // This exception is caught by the handler below and wrapped again, so the
                    // caller receives OpenDatabaseFailed with another OpenDatabaseFailed inside.
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed);
                }

                // Reads the same metadata files as the other overloads, through the adopted proxy.
                DatabaseID = CheckDatabaseID();
                DatabaseVersion = GetDatabaseVersion();
                IsStoreAsXml = GetDatabaseType() == DatabaseType.Xml;
            }
            catch (ConfigManagerException ex)
            {
                if (ex.Id == (UInt32)ConfigManagerExceptionIDs.MaxConnectionNumError)
                {
                    throw;
                }
                else
                {
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed, ex);
                }
            }
            catch (Exception ex)
            {
                throw new ConfigManagerException(ConfigManagerExceptionIDs.OpenDatabaseFailed, ex);
            }
        }

        /// <summary>
        /// Closes only the connection of the current mode; a proxy or ODBC connection left from the
        /// other mode is not touched. Calling it with nothing open does nothing but clear the table
        /// cache.
        /// </summary>
        public void Close()
        {
            if (IsUseConfigManagerServer)
            {
                // DeleteConnectionProxy releases the reserved sink port and the server event
                // subscription and logs its own errors, so Close does not throw in server mode.
                DeleteConnectionProxy(false);
            }
            else
            {
                if (connectionOdbc != null)
                {
                    // Only unsubscribes if SubscribeToChangeEvents or Open attached the ODBC
                    // handler. The flag is reset so the next connection subscribes again.
                    if (!notSubscribedChangeODBC)
                    {
                        connectionOdbc.UnsubscribeChangeEvents(OnRecordsChangedExODBC);
                        notSubscribedChangeODBC = true;
                    }

                    connectionOdbc.Close();
                    // Clearing the reference makes CheckOpened report closed and lets the property
                    // getters fall back to their stored fields.
                    connectionOdbc = null;
                }
            }

            // Cached "table exists" flags belong to this connection and must be checked again
            // after reopening.
            testDictionaryFlag.Clear();
        }

        /// <summary>
        /// Reconnects with the same connection string. In server mode Open(string) does not use the
        /// string, so the proxy is recreated with a null DSN.
        /// </summary>
        public void Reopen()
        {
            // The connection string is read before Close, because Close sets the connection to
            // null and the string would then be null.
            string connStr = ConnectionString;
            Close();
            Open(connStr);
        }

        /// <summary>
        /// For the proxy, tryReconnect is passed on and the proxy decides what to do; for ODBC the
        /// flag is not used and only IsOpened is read.
        /// </summary>
        public bool CheckOpened(bool tryReconnect)
        {
            if (IsUseConfigManagerServer)
            {
                return connectionProxy != null && connectionProxy.CheckOpened(tryReconnect);
            }
            else
            {
                return connectionOdbc != null && connectionOdbc.IsOpened;
            }
        }

        /// <summary>
        /// Either argument may be null to register only the other. Server handlers are kept in a
        /// private event and reached through OnRecordsChangedExByServer, which
        /// CreateConnectionProxy subscribes on the proxy.
        /// </summary>
        public void SubscribeToChangeEvents(DatabaseConnection.RecordsChangedExHandler recordsChangedExByODBC,
                                            DatabaseConnection.RecordsChangedExHandler recordsChangedExByServer)
        {
            if (recordsChangedExByODBC != null)
            {
                RecordsChangedExByODBC += recordsChangedExByODBC;

                // The ODBC connection gets a single forwarding handler however many handlers are
                // added. A handler added before Open is attached by Open.
                if (notSubscribedChangeODBC && connectionOdbc != null)
                {
                    connectionOdbc.SubscribeToChangeEvents(OnRecordsChangedExODBC);
                    notSubscribedChangeODBC = false;
                }
            }

            if (recordsChangedExByServer != null)
            {
                RecordsChangedExByServer += recordsChangedExByServer;
            }
        }

        /// <summary>
        /// Removing the last ODBC handler leaves the forwarder attached to the connection; it then
        /// finds no subscribers and does nothing. Nothing is detached from the proxy here either.
        /// </summary>
        public void UnsubscribeToChangeEvents(DatabaseConnection.RecordsChangedExHandler recordsChangedExByODBC,
                                            DatabaseConnection.RecordsChangedExHandler recordsChangedExByServer)
        {
            if (recordsChangedExByODBC != null)
            {
                RecordsChangedExByODBC -= recordsChangedExByODBC;
            }

            if (recordsChangedExByServer != null)
            {
                RecordsChangedExByServer -= recordsChangedExByServer;
            }
        }

        /// <summary>
        /// The single handler attached to the ODBC connection. It re-raises the change list to this
        /// wrapper's subscribers, which can come and go without touching the connection. Exceptions
        /// thrown by those subscribers are not caught here, unlike in OnRecordsChangedExByServer.
        /// </summary>
        private void OnRecordsChangedExODBC(List<RecordChangedExHandlerArgs> args)
        {
            if (RecordsChangedExByODBC != null)
            {
                RecordsChangedExByODBC(args);
            }
        }

        /// <summary>
        /// Runs the query outside any transaction by passing an empty transaction id.
        /// </summary>
        public DatabaseReader GetData(string sqlStatement)
        {
            return GetData(sqlStatement, Guid.Empty);
        }

        /// <summary>
        /// The query runs on the connection first, and the DatabaseReader is then built around that
        /// same connection object to read the result.
        /// </summary>
        private DatabaseReader GetData(string sqlStatement, Guid transaction)
        {
            try
            {
                if (IsUseConfigManagerServer)
                {
                    // In server mode the proxy is not checked for null; a missing proxy fails
                    // inside the try and surfaces as GetDataFailed.
                    connectionProxy.GetData(sqlStatement, transaction);

                    return new DatabaseReader(connectionProxy);
                }
                else if (connectionOdbc != null)
                {
                    connectionOdbc.GetData(sqlStatement, transaction);

                    return new DatabaseReader(connectionOdbc);
                }
            }
            catch (Exception ex)
            {
                throw new ConfigManagerException(ConfigManagerExceptionIDs.GetDataFailed, ex);
            }

            // Returns null when neither a proxy nor an ODBC connection exists.
            return null;
        }

        /// <summary>
        /// cmdTimeout reaches only the ODBC connection; the proxy call takes no timeout. Callers in
        /// this class also pass DatabaseTransaction objects to the Guid parameter, which compiles
        /// through an implicit conversion defined on DatabaseTransaction.
        /// </summary>
        public int Execute(string sqlStatement, Guid parentTransaction, int cmdTimeout = 30)
        {
            try
            {
                if (IsUseConfigManagerServer)
                {
                    // Int32.MinValue from the proxy, or a missing proxy, means the server could
                    // not be reached.
                    int result = connectionProxy != null ? connectionProxy.Execute(sqlStatement, parentTransaction) : Int32.MinValue;
                    if (result == Int32.MinValue)
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"));
                    return result;
                }
                else
                {
                    // With no ODBC connection this throws, and the catch wraps it like any other
                    // failure.
                    return connectionOdbc.Execute(sqlStatement, parentTransaction, cmdTimeout);
                }
            }
            catch (Exception ex)
            {
                // Every failure, the server-unreachable case included, leaves as
                // ExecuteCommandFailed with the cause kept as inner exception.
                throw new ConfigManagerException(ConfigManagerExceptionIDs.ExecuteCommandFailed, ex);
            }
        }

        public DatabaseTransaction BeginTransaction()
        {
            return BeginTransaction(Guid.Empty);
        }

        /// <summary>
        /// Both connections are handed over whichever mode is active, and the transaction is
        /// started before it is returned, so the caller holds a live transaction and must commit or
        /// roll it back.
        /// </summary>
        public DatabaseTransaction BeginTransaction(Guid parentTransaction)
        {
            DatabaseTransaction transaction = new DatabaseTransaction(connectionOdbc, connectionProxy, parentTransaction);
            transaction.BeginTransaction();

            return transaction;
        }

        /// <summary>
        /// A null transaction is ignored; commit errors propagate to the caller.
        /// </summary>
        public void CommitTransaction(DatabaseTransaction transaction)
        {
            if (transaction != null)
            {
                transaction.CommitTransaction();
            }
        }

        /// <summary>
        /// Rollback errors are swallowed because callers roll back inside catch blocks before
        /// rethrowing; an error raised here would otherwise replace the exception that caused the
        /// rollback.
        /// </summary>
        public void RollbackTransaction(DatabaseTransaction transaction)
        {
            try
            {
                if (transaction != null)
                {
                    transaction.RollbackTransaction();
                }
            }
            catch { }
        }
        #endregion

        #region Private methods

        public int DeleteNode(ConfigDBRecord record)
        {
            return DeleteNode(record, Guid.Empty);
        }

        /// <summary>
        /// Unlike the anchor-list DeleteNodes, no backup row is written and no transaction is
        /// opened; the record goes to the connection as is, under the parent transaction when one
        /// is given.
        /// </summary>
        public int DeleteNode(ConfigDBRecord record, Guid parentTransaction)
        {
            lock (databaseLock)
            {
                if (IsUseConfigManagerServer)
                {
                    // Over the server, a record without a user takes this instance's user name.
                    if (String.IsNullOrEmpty(record.userName))
                        record.userName = UserName;
                    return connectionProxy.DeleteNode(record, parentTransaction);
                }
                else
                {
                    return connectionOdbc.DeleteNode(record, parentTransaction);
                }
            }
        }

        /// <summary>
        /// Runs in its own transaction with no parent.
        /// </summary>
        public int DeleteNodes(List<CAnchor> records, string tableName,
            Dictionary<string, string> additionalColumns, bool excludeFromBackup)
        {
            return DeleteNodes(records, tableName, additionalColumns, excludeFromBackup, Guid.Empty);
        }

        /// <summary>
        /// Deletes many records of one table by anchor, writing a backup row for each one before
        /// the delete. Returns the count reported by the connection.
        /// </summary>
        public int DeleteNodes(List<CAnchor> records, string tableName,
            Dictionary<string, string> additionalColumns, bool excludeFromBackup, Guid parentTransaction)
        {
            int result = 0;
            lock (databaseLock)
            {
                // Every backup and the delete run in one transaction. Any exception rolls back the
                // backups together with the delete.
                var transaction = BeginTransaction(parentTransaction);

                try
                {
                    // Read once, so every backup row carries the same user, whichever connection
                    // supplies the name.
                    string user = UserName;
                        
                    foreach (var record in records)
                    {
                        // A temporary record per anchor carries table, user, backup flag and extra
                        // columns for MakeRecordBackup only; the delete below works from the
                        // anchor list, not from these records.
                        var rec = new ConfigDBRecord() {
                            Id = record,
                            tableName = tableName,
                            userName = user,
                            backup = !excludeFromBackup
                        };
                        // additionalColumns must not be null; the same pairs are copied into every
                        // backup record.
                        foreach (KeyValuePair<string, string> column in additionalColumns)
                        {
                            rec.additionalColumns.Add(column.Key, column.Value);
                        }

                        // сохранение записей в таблице с бекапом данных, нужно делать до удаления, чтобы залочить записи
                        MakeRecordBackup(rec, ActionRecordType.Delete, transaction);
                    }

                    if (IsUseConfigManagerServer)
                    {
                        result = connectionProxy.DeleteNodes(records, tableName, transaction);
                    }
                    else if (connectionOdbc != null)
                    {
                        result = connectionOdbc.DeleteNodes(records, tableName, transaction);
                    }

                    // The transaction began in this method, so it is committed or rolled back here
                    // even when a parent transaction was passed in.
                    CommitTransaction(transaction);
                }
                catch
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }
            return result;
        }

        public int DeleteNodes(string tableName, ICollection<KeyValuePair<string, string>> filteredColumns, ICollection<KeyValuePair<string, string>> filteredNotColumns)
        {
            return DeleteNodes(tableName, filteredColumns, filteredNotColumns, Guid.Empty);
        }

        /// <summary>
        /// Both filter collections go to the connection unchanged; no backup rows are written and
        /// no transaction is begun here, unlike the anchor-based overload.
        /// </summary>
        public int DeleteNodes(string tableName, ICollection<KeyValuePair<string, string>> filteredColumns, ICollection<KeyValuePair<string, string>> filteredNotColumns, Guid parentTransaction)
        {
            int result;
            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.DeleteNodes(tableName, filteredColumns, filteredNotColumns, parentTransaction) :
                             connectionOdbc.DeleteNodes(tableName, filteredColumns, filteredNotColumns, parentTransaction);
            }

            return result;
        }

        /// <summary>
        /// Сохранение записи в таблицу
        /// </summary>
        /// <param name="rec"></param>
        /// <returns>
        /// 1 - успешное выполнение;
        /// int.MinValue - ошибка выполнения;
        /// -1 - превышено количество максимально допустимых записей в одной таблице
        /// </returns>
        public int SaveNode(ConfigDBRecord rec, bool useShortDateFormat)
        {
            // No references, no links and no parent transaction; only the date format is chosen by
            // the caller.
            return SaveNode(rec, null, null, Guid.Empty, useShortDateFormat);
        }

        /// <summary>
        /// Calling SaveNode(rec) alone saves the record with no references or links and the long
        /// date format.
        /// </summary>
        public int SaveNode(ConfigDBRecord rec, ReferencesInfo referencesInfo = null)
        {
            return SaveNode(rec, referencesInfo, null, Guid.Empty, false);
        }

        public int SaveNode(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links)
        {
            return SaveNode(rec, referencesInfo, links, Guid.Empty, false);
        }

        /// <summary>
        /// Трансакция не была создана при сохранении на стороне сервера 
        /// Трансакция создается при сохранении 
        /// в ODBCConnection при сохранении
        /// в ODBCConnection в методе UpdateDictionaryColumns
        /// 	AddColumnHelper при добавлении новой колонки в одну из таблиц
        /// 	AddTableHelper	при создании или добавлении новой таблицы
        /// Данная трансакция не является вложенной!
        /// </summary>
        /// <param name="rec"></param>
        /// <param name="referencesInfo"></param>
        /// <param name="links"></param>
        /// <param name="parentTransaction"></param>
        /// <returns></returns>
        public int SaveNode(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, bool useShortDateFormat = false)
        {
            int ret;
            lock (databaseLock)
            {
                try
                {
                    // Results other than the two error codes return from inside the lock straight
                    // away.
                    ret = IsUseConfigManagerServer ? connectionProxy.SaveNode(rec, referencesInfo, links, parentTransaction, useShortDateFormat) :
                                 connectionOdbc.SaveNode(rec, referencesInfo, links, parentTransaction, useShortDateFormat);

                    // Int32.MinValue (lost server connection) and Int32.MinValue + 1 (the licence
                    // limit on elements) do not return here. They fall through to the message
                    // checks after the lock.
                    if (ret == Int32.MinValue || ret == -2147483647)
                    {
                    }
                    else
                        return ret;
                }
                catch (ConfigManagerException)
                {
                    // ConfigManagerException is rethrown untouched, so the repair-and-retry path
                    // below runs only for other exception types.
                    throw;
                }
                catch (Exception ex)
                {
                    // если возникла непредвиденная ошибка, попробуем обновить (модифицировать)
                    // таблицу и выполнить запись заново
                    try
                    {
                        // Repair path: run the table's update scripts, add every additional column
                        // the record carries to the table and its B_ backup table, then save once
                        // more. For example, a save that fails because the record has a column the
                        // table lacks can succeed on the second attempt.
                        UpdateDictionaryHelper(rec.tableName, CreateTableType.Dictionary, parentTransaction);
                        UpdateDictionaryColumns(rec, parentTransaction);

                        if (IsUseConfigManagerServer)
                        {
                            ret = connectionProxy.SaveNode(rec, referencesInfo, links, parentTransaction, useShortDateFormat);
                            // Over the server, a result other than Int32.MinValue returns at once.
                            // The ODBC result always goes on to the checks below.
                            if (ret != Int32.MinValue)
                                return ret;
                        }
                        else
                            ret = connectionOdbc.SaveNode(rec, referencesInfo, links, parentTransaction, useShortDateFormat);
                    }
                    catch 
                    {
                        // If the repair or the retry throws, the first save's exception is
                        // rethrown instead, so the caller sees why the original save failed.
                        throw ex;
                    }
                }
            }

            // MessagesGUI.ThrowMessage turns these error codes into user-facing messages. Any
            // other value, including -1, is returned to the caller.
            if (ret == Int32.MinValue)
                MessagesGUI.ThrowMessage("ConnectionWithConfigManagerServerFailed");
            // Like the check above, this runs after the lock is released, so whatever
            // MessagesGUI.ThrowMessage does happens without databaseLock held.
            if (ret == -2147483647)
                MessagesGUI.ThrowMessage("MaxElementsExceededInDBAllowedByLicense");

            // If ThrowMessage returns without throwing, the error code itself is returned to the
            // caller.
            return ret;
        }

        /// <summary>
        /// Passes no parent transaction, so in one-transaction mode this call begins its own
        /// transaction and commits or rolls it back itself.
        /// </summary>
        public int SaveNodes(List<ConfigDBRecord> recordsForSave, List<ConfigDBRecord> recordsForDelete,
                              List<ReferencesInfo> referencesForSave, List<LinksInfo> linksForSave,
                              ProgressIndication progress = null)
        {
            return SaveNodes(recordsForSave, recordsForDelete, referencesForSave, linksForSave,
                              progress, null);
        }

        /// <summary>
        /// Saves a batch in a fixed order: tables are prepared, deletions run, records are saved,
        /// and in one-transaction mode references and links follow in bulk. Returns 1 when every
        /// step finishes; any failure leaves as an exception, never as a result code.
        /// </summary>
        public int SaveNodes(List<ConfigDBRecord> recordsForSave, List<ConfigDBRecord> recordsForDelete,
                              List<ReferencesInfo> referencesForSave, List<LinksInfo> linksForSave,
                              ProgressIndication progress, DatabaseTransaction parentTransaction)
        {
            int result = 0;
            lock (databaseLock)
            {
                // Read once, so the mode cannot change between choosing the transaction and
                // deciding whether to commit.
                bool saveAllAsOneTransaction = SaveAllAsOneTransaction;

                // Runs before any transaction is begun, so its reads are outside the transaction
                // and the dates it fills stay on the records even if the save fails.
                SaveNodesCheckTablesHelper(recordsForSave);

                // разобрать список ссылок по отношению к сохраняемым записям
                Dictionary<CAnchor, Dictionary<string, ReferencesInfo>> referencesForRecords = null;
                Dictionary<CAnchor, Dictionary<string, LinksInfo>> linksForRecords = null;
                // In one-transaction mode, references and links are saved in bulk after the
                // records. Otherwise they are paired with each record and saved together with it.
                if (!saveAllAsOneTransaction)
                {
                    // The caller's reference and link lists are not changed; the split works on
                    // copies.
                    SplitReferencesAndLinksByRecords(recordsForSave, referencesForSave, linksForSave,
                                                      out referencesForRecords, out linksForRecords);
                }

                // запуск транзакции
                DatabaseTransaction transaction = saveAllAsOneTransaction
                                                       ? BeginTransaction(parentTransaction)
                                                       : parentTransaction;

                try
                {
                    // recordsForDelete may be null to skip deletion, but recordsForSave must not
                    // be, because its Count is read without a check below.
                    if (progress != null && recordsForDelete != null)
                        progress.Progress_TaskStarted(Messages.Get("DeletingFromDatabase"), recordsForDelete.Count, false);

                    // сначала удаление
                    if (recordsForDelete != null)
                        foreach (var record in recordsForDelete)
                        {
                            // Deletes go through DeleteNode, so no backup rows are written for
                            // them. Outside one-transaction mode they run under the parent
                            // transaction, or with none.
                            DeleteNode(record, transaction);
                            if (progress != null)
                                progress.Progress_Step();
                        }

                    if (progress != null)
                        progress.Progress_TaskStarted(String.Format(Messages.Get("SavingToDatabaseEx"),
                                                             recordsForSave.Count > 0 ? recordsForSave[0].dictionary : ""), recordsForSave.Count, false);

                    string nowDictionary = recordsForSave.Count > 0 ? recordsForSave[0].dictionary : "";
                    // добавление новых записей
                    foreach (var record in recordsForSave)
                    {
                        LinksInfo recordLinksForLinksTables = null;
                        ReferencesInfo recordReferencesForReferencesTable = null;
                        if (!saveAllAsOneTransaction)
                        {
                            // References are found by record id and then by the record's
                            // dictionary, the same two keys SplitReferencesAndLinksByRecords used
                            // to store them.
                            if (referencesForRecords.TryGetValue(record.Id, out Dictionary<string, ReferencesInfo> referencesInfos))
                            {
                                referencesInfos.TryGetValue(record.dictionary, out recordReferencesForReferencesTable);
                            }
                            if (linksForRecords.TryGetValue(record.Id, out Dictionary<string, LinksInfo> linksInfos))
                            {
                                linksInfos.TryGetValue(record.dictionary, out recordLinksForLinksTables);
                            }
                        }

                        // Each record is saved by its own call, so SaveNode's repair-and-retry and
                        // error-code handling apply to every record in turn.
                        SaveNode(record, recordReferencesForReferencesTable, recordLinksForLinksTables, transaction, false);
                        if (progress != null)
                        {
                            // The progress text starts with the first record's dictionary; a
                            // record from a different dictionary sets new text and passes 0 as the
                            // step argument.
                            if (record.dictionary != nowDictionary)
                                progress.Progress_Step(String.Format(Messages.Get("SavingToDatabaseEx"), record.dictionary), 0);
                            else
                                progress.Progress_Step();
                        }
                    }

                    // In one-transaction mode references and links were not paired with records
                    // above, so they are saved here in list order.
                    if (saveAllAsOneTransaction)
                    {
                        if (progress != null && referencesForSave != null)
                            progress.Progress_TaskStarted(Messages.Get("SavingReferencesToDatabase"), referencesForSave.Count, false);

                        // сохранить справочно-ссылочную информацию
                        if (referencesForSave != null)
                            foreach (var data in referencesForSave)
                            {
                                // Each SaveReferences call begins and ends its own transaction
                                // under this one.
                                SaveReferences(data, transaction);
                                if (progress != null)
                                    progress.Progress_Step();
                            }

                        if (progress != null && linksForSave != null)
                            progress.Progress_TaskStarted(Messages.Get("SavingReferencesToDatabase"), linksForSave.Count, false);

                        if (linksForSave != null && linksForSave.Count > 0)
                        {
                            // One bulk call handles all links; a null or empty list skips it.
                            SaveLinksTable(linksForSave, transaction);
                        }

                        // Commit and rollback happen here only when this method opened the
                        // transaction. With a parent transaction, the caller owns the outcome.
                        if (parentTransaction == null)
                            CommitTransaction(transaction);
                    }

                    result = 1;
                }
                catch
                {
                    // Outside one-transaction mode transaction is the parent itself, so with no
                    // parent this rolls back null, which RollbackTransaction ignores.
                    if (parentTransaction == null)
                        RollbackTransaction(transaction);
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Prepares a batch: touches each distinct table once, then gives records without a
        /// modification date consecutive timestamps. An empty list does nothing.
        /// </summary>
        private void SaveNodesCheckTablesHelper(List<ConfigDBRecord> recordsForSave)
        {
            if (recordsForSave.Count > 0)
            {
                var tables = new HashSet<string>();
                // One clock reading is taken for the whole batch, so the stamps depend only on
                // list position.
                var date = DateTime.Now;
                foreach (var rec in recordsForSave)
                {
                    // Runs once per table name. GetRecordIdentity and LoadAdditionalColumns run
                    // here only as a warm-up to touch the table; their results are not used.
                    if (!tables.Contains(rec.tableName))
                    {
                        DateTime creationDate;
                        int recordVersion;
                        // Errors from this call are logged inside GetRecordIdentity and do not
                        // stop the batch; errors from LoadAdditionalColumns do propagate.
                        GetRecordIdentity(rec.tableName, CAnchor.Empty(), out creationDate, out recordVersion, Guid.Empty);
                        // A copy is loaded so that the caller's record keeps its own additional
                        // columns.
                        LoadAdditionalColumns(new ConfigDBRecord(rec));
                        // The table is marked as done only after both warm-up calls return.
                        tables.Add(rec.tableName);
                    }
                    if (rec.modificationDate == DateTime.MinValue)
                    {
                        rec.modificationDate = date;
                        // Records without a modification date get the current time plus 1 ms per
                        // record. This keeps their timestamps distinct and in list order. For
                        // example, three records get now, now+1 ms and now+2 ms.
                        date = date.AddMilliseconds(1);
                    }
                }
            }
        }

        /// <summary>
        /// Builds lookups keyed by record id and then by the record's dictionary. Each record scans
        /// the remaining entries, so cost grows with records times entries. Example: records A in
        /// dictX and B in dictY, with references rB and rA, give {A: {dictX: rA}, B: {dictY: rB}};
        /// an entry matching no record is left out. Each record takes at most one reference and one
        /// link.
        /// </summary>
        public static void SplitReferencesAndLinksByRecords(List<ConfigDBRecord> recordsForSave,
                                                            List<ReferencesInfo> referencesInfos,
                                                            List<LinksInfo> links,
                                                            out Dictionary<CAnchor, Dictionary<string, ReferencesInfo>> referencesForRecords,
                                                            out Dictionary<CAnchor, Dictionary<string, LinksInfo>> linksForRecords)
        {
            // разобрать список ссылок по отношению к сохраняемым записям;
            List<ReferencesInfo> referencesInfosForProcessing =
                referencesInfos != null ? new List<ReferencesInfo>(referencesInfos) : null;
            // Copies of both input lists are taken, so the removals below never change the
            // caller's lists; a null input list yields no entries of that kind.
            List<LinksInfo> linksForProcessing =
                links != null ? new List<LinksInfo>(links) : null;

            // Both outputs are new dictionaries, empty when nothing matched.
            referencesForRecords = new Dictionary<CAnchor, Dictionary<string, ReferencesInfo>>();
            linksForRecords = new Dictionary<CAnchor, Dictionary<string, LinksInfo>>();

            foreach (var record in recordsForSave)
            {
                // References
                if (referencesInfosForProcessing != null)
                {
                    foreach (var data in referencesInfosForProcessing)
                    {
                        // References match on the record held inside ReferencesInfo; links below
                        // match on LinksInfo.Id.
                        if (record.Id == data.Record.Id)
                        {
                            if (!referencesForRecords.ContainsKey(record.Id))
                                referencesForRecords.Add(record.Id, new Dictionary<string, ReferencesInfo>());
                            // Dictionary.Add throws if two records with the same Id and dictionary
                            // both match an entry.
                            referencesForRecords[record.Id].Add(record.dictionary, data);

                            // Removing the matched entry means each ReferencesInfo goes to at most
                            // one record. The break is required, because the foreach must not
                            // continue after the list changes.
                            referencesInfosForProcessing.Remove(data);
                            break;
                        }
                    }
                }

                // Links
                if (linksForProcessing != null)
                {
                    foreach (var linksInfo in linksForProcessing)
                    {
                        if (record.Id == linksInfo.Id)
                        {
                            if (!linksForRecords.ContainsKey(record.Id))
                                linksForRecords.Add(record.Id, new Dictionary<string, LinksInfo>());
                            linksForRecords[record.Id].Add(record.dictionary, linksInfo);

                            // Same one-to-one rule for links. The break leaves the loop before the
                            // modified list is enumerated again.
                            linksForProcessing.Remove(linksInfo);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is a best-effort save. Each record that succeeds moves from recordsForSave to
        /// savedRecords, and its references and links move to the saved dictionaries. Failed
        /// records stay in the input lists and are only logged, so the caller can retry with what
        /// is left.
        /// </summary>
        public int SaveNodes(List<ConfigDBRecord> recordsForSave, List<ConfigDBRecord> savedRecords, List<ConfigDBRecord> recordsForDelete,
                                List<ConfigDBRecord> deletedRecords, Dictionary<CAnchor, Dictionary<string, ReferencesInfo>> referencesForRecords,
                                Dictionary<CAnchor, Dictionary<string, ReferencesInfo>> savedReferencesForRecords,
                                Dictionary<CAnchor, Dictionary<string, LinksInfo>> linksForRecords,
                                Dictionary<CAnchor, Dictionary<string, LinksInfo>> savedLinksForRecords,
                                ProgressIndication progress, DatabaseTransaction parentTransaction)
        {
            int result;

            lock (databaseLock)
            {
                SaveNodesCheckTablesHelper(recordsForSave);

                // запуск транзакции
                DatabaseTransaction transaction = parentTransaction;

                // No transaction is begun here: deletes and saves run under the caller's
                // transaction, or none, and this method never commits.
                try
                {
                    if (progress != null && recordsForDelete != null)
                        progress.Progress_TaskStarted(Messages.Get("DeletingFromDatabase"), recordsForDelete.Count, false);

                    // сначала удаление
                    if (recordsForDelete != null)
                    {
                        // Example: [a, b, c] with b failing. a is removed and i steps back to -1,
                        // then to 0; b fails and stays, so i becomes 1; c is removed.
                        // recordsForDelete ends as [b] and deletedRecords as [a, c].
                        for (int i = 0; i < recordsForDelete.Count; i++)
                        {
                            var rec = recordsForDelete[i];
                            try
                            {
                                DeleteNode(rec, transaction);
                                // The record moves to deletedRecords only after DeleteNode returns
                                // without throwing.
                                deletedRecords.Add(rec);
                                // The index is decremented after RemoveAt so that the element
                                // which shifted into slot i is not skipped.
                                recordsForDelete.RemoveAt(i); --i;
                            }
                            catch (Exception exRecord)
                            {
                                // A failed delete is logged and left in recordsForDelete for the
                                // caller to retry.
                                Log.Write(exRecord);
                            }

                            // Progress advances for failed and successful deletions alike.
                            if (progress != null)
                                progress.Progress_Step();
                        }
                    }

                    if (progress != null)
                        progress.Progress_TaskStarted(
                            String.Format(Messages.Get("SavingToDatabaseEx"),
                                          recordsForSave.Count > 0 ? recordsForSave[0].dictionary : ""),
                            recordsForSave.Count, false);

                    string nowDictionary = recordsForSave.Count > 0 ? recordsForSave[0].dictionary : "";
                    // добавление новых записей
                    for (int k = 0; k < recordsForSave.Count; k++)
                    {
                        var record = recordsForSave[k];
                        LinksInfo recordLinksForLinksTables = null;
                        ReferencesInfo recordReferencesForReferencesTable = null;
                        // referencesForRecords and linksForRecords must not be null here; unlike
                        // the other overload, this one does not build them.
                        if (referencesForRecords.TryGetValue(record.Id, out Dictionary<string, ReferencesInfo> referencesInfos))
                        {
                            referencesInfos.TryGetValue(record.dictionary, out recordReferencesForReferencesTable);
                        }
                        if (linksForRecords.TryGetValue(record.Id, out Dictionary<string, LinksInfo> linksInfos))
                        {
                            linksInfos.TryGetValue(record.dictionary, out recordLinksForLinksTables);
                        }

                        try
                        {
                            // SaveNode's error codes still apply: Int32.MinValue goes to
                            // MessagesGUI.ThrowMessage, and if that throws, the record counts as
                            // failed.
                            SaveNode(record, recordReferencesForReferencesTable, recordLinksForLinksTables, transaction, false);

                            // savedRecords gets the record only after SaveNode returns without
                            // throwing.
                            savedRecords.Add(record);
                            // The record is removed at once. The k-- at the end of the try block
                            // keeps the index on the next element.
                            recordsForSave.RemoveAt(k);

                            if (recordReferencesForReferencesTable != null)
                            {
                                if (!savedReferencesForRecords.ContainsKey(record.Id))
                                    savedReferencesForRecords.Add(record.Id, new Dictionary<string, ReferencesInfo>());
                                savedReferencesForRecords[record.Id].Add(record.dictionary, recordReferencesForReferencesTable);
                                // The entry is dropped once saved, and the outer key is dropped
                                // when empty. Only unsaved references are left in the input
                                // dictionary.
                                referencesForRecords[record.Id].Remove(record.dictionary);
                                if (referencesForRecords[record.Id].Count == 0)
                                    referencesForRecords.Remove(record.Id);
                            }
                            if (recordLinksForLinksTables != null)
                            {
                                if (!savedLinksForRecords.ContainsKey(record.Id))
                                    savedLinksForRecords.Add(record.Id, new Dictionary<string, LinksInfo>());
                                savedLinksForRecords[record.Id].Add(record.dictionary, recordLinksForLinksTables);
                                linksForRecords[record.Id].Remove(record.dictionary);
                                if (linksForRecords[record.Id].Count == 0)
                                    linksForRecords.Remove(record.Id);
                            }
                            // This decrement pairs with the RemoveAt above. It runs only on
                            // success, because a failed record stays in place and the loop moves
                            // past it.
                            k--;
                        }
                        catch (Exception exRecord)
                        {
                            // A failed record is logged; it and its references and links stay in
                            // the input collections for a retry.
                            Log.Write(exRecord);
                        }

                        if (progress != null)
                        {
                            if (record.dictionary != nowDictionary)
                                progress.Progress_Step(
                                    String.Format(Messages.Get("SavingToDatabaseEx"), record.dictionary), 0);
                            else
                                progress.Progress_Step();
                        }
                    }

                    // 1 is returned even when some records failed; compare the input and saved
                    // collections to see what was written.
                    result = 1;
                }
                catch
                {
                    // Reached only by errors outside the per-record handlers, such as from
                    // progress reporting or the reference and link lookups.
                    if (parentTransaction == null)
                        RollbackTransaction(transaction);
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes only the record's additional column values; unlike SaveNode there is no repair or
        /// retry on failure.
        /// </summary>
        public void UpdateNodeAdditionalColumns(ConfigDBRecord rec, Guid parentTransaction, bool useShortDateFormat = false)
        {
            lock (databaseLock)
            {
                if (IsUseConfigManagerServer)
                {
                    connectionProxy.UpdateNodeAdditionalColumns(rec, parentTransaction, useShortDateFormat);
                }
                else
                {
                    connectionOdbc.UpdateNodeAdditionalColumns(rec, parentTransaction, useShortDateFormat);
                }
            }
        }

        /// <summary>
        /// Updates additional columns for a batch; in one-transaction mode all updates share one
        /// transaction begun here.
        /// </summary>
        public void UpdateNodesAdditionalColumns(List<ConfigDBRecord> records, ProgressIndication progress, DatabaseTransaction parentTransaction)
        {
            lock (databaseLock)
            {
                bool saveAllAsOneTransaction = SaveAllAsOneTransaction;

                // Without one-transaction mode, each record is updated under the parent
                // transaction, or with none, and this method never commits.
                DatabaseTransaction transaction = saveAllAsOneTransaction
                                                       ? BeginTransaction(parentTransaction)
                                                       : parentTransaction;
                try
                {
                    foreach (var record in records)
                    {
                        if (progress != null)
                            progress.Progress_TaskStarted(String.Format(Messages.Get("SavingToDatabaseEx"),
                                                                 records.Count > 0 ? records[0].dictionary : ""), records.Count, false);

                        // Goes through the public single-record method, which takes databaseLock
                        // again; Monitor locks are reentrant, so this does not block.
                        UpdateNodeAdditionalColumns(record, transaction, false);
                        if (progress != null)
                            progress.Progress_Step();
                    }

                    // all phases completed successfully - so commit the transaction
                    if (saveAllAsOneTransaction && parentTransaction == null)
                        CommitTransaction(transaction);
                }
                catch
                {
                    // Outside one-transaction mode and with no parent, transaction is null and
                    // RollbackTransaction ignores it.
                    if (parentTransaction == null)
                        RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes every row of one dictionary and of its backup table. Returns false instead of
        /// throwing when either delete fails.
        /// </summary>
        public bool RemoveAllRecords(string dictionaryName, DatabaseTransaction parentTransaction)
        {
            bool result = true;

            lock (databaseLock)
            {
                // Uses the caller's transaction when one is given. Otherwise it opens one and
                // commits or rolls back here.
                var transaction = parentTransaction ?? BeginTransaction();
                try
                {
                    // The dictionary name is mapped to its table name; the backup name is built
                    // from that mapped name and mapped again.
                    string tableName = DatabaseUtil.GetTableName(dictionaryName);
                    Execute(String.Format("DELETE FROM {0}", tableName), transaction);
                    // The B_ backup table of the dictionary is cleared in the same transaction as
                    // the dictionary itself.
                    Execute(String.Format("DELETE FROM {0}", DatabaseUtil.GetTableName("B_" + tableName)), transaction);

                    if (parentTransaction == null)
                        CommitTransaction(transaction);
                }
                catch (Exception ex)
                {
                    if (parentTransaction == null)
                        RollbackTransaction(transaction);
                    Log.Write(ex);

                    // Errors are logged and reported through the false result instead of being
                    // thrown.
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Clears the shared service tables. RemoveAllFromDictionary swallows its own errors, so
        /// one failing delete neither stops the others nor undoes them; a false result comes from
        /// errors outside those calls, such as a failed commit.
        /// </summary>
        public bool RemoveAllFromServiceTables(DatabaseTransaction parentTransaction)
        {
            bool result = true;

            lock (databaseLock)
            {
                var transaction = parentTransaction ?? BeginTransaction();
                try
                {
                    // The XmlDataTable tables are cleared only when blobs are not used. Otherwise
                    // they are left as they are.
                    if (!IsWorkWithBlobs)
                    {
                        RemoveAllFromDictionary("XmlDataTable", transaction);
                        RemoveAllFromDictionary("B_XmlDataTable", transaction);
                    }
                    RemoveAllFromDictionary("ReferencesTable", transaction);
                    RemoveAllFromDictionary("B_ReferencesTable", transaction);
                    RemoveAllFromDictionary("ConfigManagerBackupTable", transaction);

                    if (parentTransaction == null)
                        CommitTransaction(transaction);
                }
                catch (Exception ex)
                {
                    if (parentTransaction == null)
                        RollbackTransaction(transaction);
                    Log.Write(ex);

                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Загружает запись из БД
        /// </summary>
        /// <param name="record">Поля id, tableName и columns должны быть 
        /// заполнены перед вызовом данного метода</param>
        /// <returns>Строка xml или null в случае ошибки</returns>
        public string LoadNode(ConfigDBRecord record)
        {
            // Only the keys of record.columns are used, as the list of columns to load; a null
            // columns dictionary loads all columns.
            List<String> columns = record.columns != null ? new List<string>(record.columns.Keys) : null;
            // record.tableName is passed as the dictionary name and goes through GetTableName
            // inside.
            ConfigDBRecord dbRecord = LoadNode(record.tableName, record.Id, columns);

            return dbRecord == null ? null : dbRecord.xml;
        }

        /// <summary>
        /// Загружает запись из БД
        /// </summary>
        /// <param name="dictionaryName">Имя таблицы</param>
        /// <param name="id">Id записи</param>
        /// <param name="columns">Список дополнительных колонок которые нужно загрузить (указать null чтобы загрузить все)</param>
        /// <returns>DBRecord или null в случае ошибки</returns>
        public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id, List<string> columns)
        {
            ConfigDBRecord rec;

            lock (databaseLock)
            {
                string tableName = DatabaseUtil.GetTableName(dictionaryName);

                // first time try=============================================================
                // или
                // second time try if updating succeeds=======================================
                try
                {
                    // A failed load is taken as a table missing columns. The table is updated and
                    // the load is tried once more. A second failure propagates.
                    rec = LoadNodeHelper(tableName, id, columns);
                }
                catch (Exception)
                {
                    // update table and save column
                    UpdateDictionaryHelper(tableName, CreateTableType.Dictionary, Guid.Empty);
                    // The second attempt has no handler, so a repeat failure propagates after the
                    // update scripts have already run.
                    rec = LoadNodeHelper(tableName, id, columns);
                }
            }

            return rec;
        }

        /// <summary>
        /// Takes no lock of its own; callers hold databaseLock.
        /// </summary>
        private ConfigDBRecord LoadNodeHelper(string tableName, CAnchor id, List<string> columns)
        {
            return IsUseConfigManagerServer ? connectionProxy.LoadNode(tableName, id, columns) :
                         connectionOdbc.LoadNode(tableName, id, columns);
        }

        /// <summary>
        /// A new list is returned, so the caller may change it without touching the list the
        /// connection produced.
        /// </summary>
        public List<ConfigDBRecord> LoadNodes(string nodeDictionaryName, List<CAnchor> filteredNodes, List<string> columns)
        {
            var result = new List<ConfigDBRecord>(filteredNodes.Count);

            lock (databaseLock)
            {
                result.AddRange(IsUseConfigManagerServer ?
                     connectionProxy.LoadNodes(nodeDictionaryName, filteredNodes, columns) :
                     connectionOdbc.LoadNodes(nodeDictionaryName, filteredNodes, columns));
            }

            return result;
        }

        #region load dictionaries

        /// <summary>
        /// Loads records of one dictionary with all filter, paging and sort arguments passed to the
        /// connection unchanged. The table is created first if it cannot be queried, so a first
        /// read of a new dictionary queries a freshly created table.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionary(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns)
        {
            List<ConfigDBRecordBase> result;
            lock (databaseLock)
            {
                // Logged at Info level with the name, page, page size, sort and identity-only
                // flag.
                Log.Write(String.Format(Messages.Get("LoadingDictionaryLogging"), nodeDictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort,
                    loadIdentityOnly), Log.LogLevel.Info);
                string tableName = DatabaseUtil.GetTableName(nodeDictionaryName);
                TestTableExists(tableName, CreateTableType.Dictionary);

                var records = new List<ConfigDBRecordBase>();
                if (IsUseConfigManagerServer)
                    records.AddRange(connectionProxy.LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns));
                else
                    records.AddRange(connectionOdbc.LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns));
                result = records;
            }

            return result;
        }

        /// <summary>
        /// Errors from TestTableExists propagate before either branch runs, and readyEvent is not
        /// set in that case.
        /// </summary>
        public void LoadDictionaryAsync(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryLogging"), nodeDictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort,
                    loadIdentityOnly), Log.LogLevel.Info);
                string tableName = DatabaseUtil.GetTableName(nodeDictionaryName);
                TestTableExists(tableName, CreateTableType.Dictionary);

                // On ODBC the load is synchronous, and readyEvent is set even on failure so that a
                // waiting caller never hangs. Over the server, the proxy is handed the event.
                if (!IsUseConfigManagerServer)
                {
                    try
                    {
                        records.AddRange(connectionOdbc.LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns));
                    }
                    finally
                    {
                        readyEvent.Set();
                    }

                    // The return keeps the ODBC path from also calling the proxy below.
                    return;
                }

                // The proxy is given the caller's list and event; when it fills the list and sets
                // the event is up to the proxy.
                connectionProxy.LoadDictionaryAsync(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns, records, readyEvent);
            }
        }

        /// <summary>
        /// Loads only the records whose ids are in filteredNodes; the result list is sized to that
        /// count.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionaryByFilter(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns)
        {
            List<ConfigDBRecordBase> result;
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryByFilterLogging"), nodeDictionaryName, filteredNodes.Count, loadIdentityOnly), Log.LogLevel.Info);
                string tableName = DatabaseUtil.GetTableName(nodeDictionaryName);
                TestTableExists(tableName, CreateTableType.Dictionary);

                var records = new List<ConfigDBRecordBase>(filteredNodes.Count);
                if (!IsUseConfigManagerServer)
                    records.AddRange(connectionOdbc.LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns));
                else
                    records.AddRange(connectionProxy.LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns));
                result = records;
            }

            return result;
        }
        /// <summary>
        /// Same pattern as LoadDictionaryAsync: the ODBC branch fills records and sets readyEvent
        /// before returning, and the proxy receives both.
        /// </summary>
        public void LoadDictionaryByFilterAsync(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryByFilterLogging"), nodeDictionaryName, filteredNodes.Count, loadIdentityOnly), Log.LogLevel.Info);
                string tableName = DatabaseUtil.GetTableName(nodeDictionaryName);
                TestTableExists(tableName, CreateTableType.Dictionary);

                if (!IsUseConfigManagerServer)
                {
                    try
                    {
                        records.AddRange(connectionOdbc.LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns));
                    }
                    finally
                    {
                        readyEvent.Set();
                    }

                    return;
                }

                connectionProxy.LoadDictionaryByFilterAsync(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, records, readyEvent);
            }
        }

        #endregion

        /// <summary>
        /// Fills the additional columns of rec in place.
        /// </summary>
        public void LoadAdditionalColumns(ConfigDBRecord rec)
        {
            lock (databaseLock)
            {
                if (IsUseConfigManagerServer)
                {
                    connectionProxy.LoadAdditionalColumns(rec);
                }
                else
                {
                    connectionOdbc.LoadAdditionalColumns(rec);
                }
            }
        }

        public void LoadAdditionalColumns(string dictionaryName, List<ConfigDBRecord> recs)
        {
            List<ConfigDBRecord> result;
            lock (databaseLock)
            {
                if (IsUseConfigManagerServer)
                {
                    result = connectionProxy.LoadAdditionalColumns(dictionaryName, recs);
                    // The server returns new record objects, so the caller's list contents are
                    // replaced. On ODBC the records are filled in place.
                    recs.Clear();
                    recs.AddRange(result);
                }
                else
                {
                    connectionOdbc.LoadAdditionalColumns(dictionaryName, recs);
                }
            }
        }

        /// <summary>
        /// Records of dictionary2 linked to one record of dictionary1, loading columns2 for each.
        /// No table check or error handling is added, so errors propagate.
        /// </summary>
        public List<ConfigDBRecordBase> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2, List<string> columns2)
        {
            lock (databaseLock)
            {
                return IsUseConfigManagerServer ? connectionProxy.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2, columns2) :
                                                connectionOdbc.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2, columns2);
            }
        }

        /// <summary>
        /// Batch form: one call for all anchors in anchors1, returning a list per anchor.
        /// </summary>
        public Dictionary<CAnchor, List<ConfigDBRecordBase>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1, string dictionary2, List<string> columns2)
        {
            lock (databaseLock)
            {
                return IsUseConfigManagerServer ? connectionProxy.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, columns2) :
                                                connectionOdbc.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, columns2);
            }
        }

        /// <summary>
        /// Same lookup returning only the ids of the linked records.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2)
        {
            lock (databaseLock)
            {
                return IsUseConfigManagerServer ? connectionProxy.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2) :
                                                connectionOdbc.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2);
            }
        }

        /// <summary>
        /// Batch form returning ids per anchor.
        /// </summary>
        public Dictionary<CAnchor, List<CAnchor>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1, string dictionary2)
        {
            lock (databaseLock)
            {
                return IsUseConfigManagerServer ? connectionProxy.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2) :
                                                connectionOdbc.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2);
            }
        }
        /// <summary>
        /// Starts from an anchor on the dictionary2 side and takes the links table name explicitly.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedByInverted(string dictionary1, CAnchor anchor2, string dictionary2, string tableLinksName)
        {
            lock (databaseLock)
            {
                return IsUseConfigManagerServer ? connectionProxy.LoadNodesLinkedByInverted(dictionary1, anchor2, dictionary2, tableLinksName) :
                                                connectionOdbc.LoadNodesLinkedByInverted(dictionary1, anchor2, dictionary2, tableLinksName);
            }
        }

        /// <summary>
        /// Schema-path overload: no TestTableExists runs, and false is logged in place of the
        /// identity-only flag.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionary(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            List<ConfigDBRecordBase> result;
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryLogging"), dictionarySchemaPath, pageNumber, numberOfRecordsForPage, dictionarySort, false), Log.LogLevel.Info);
                if (IsUseConfigManagerServer)
                    result = connectionProxy.LoadDictionary(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort);
                else
                    result = connectionOdbc.LoadDictionary(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort);
            }

            return result;
        }

        /// <summary>
        /// Both modes return the connection's bool; readyEvent handling is left to the connection
        /// in both.
        /// </summary>
        public bool LoadDictionaryAsync(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            bool result;
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryLogging"), dictionarySchemaPath, pageNumber, numberOfRecordsForPage, dictionarySort, false), Log.LogLevel.Info);
                if (IsUseConfigManagerServer)
                    result = connectionProxy.LoadDictionaryAsync(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent);
                else
                    result = connectionOdbc.LoadDictionaryAsync(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent);
            }

            return result;
        }

        public List<ConfigDBRecordBase> LoadDictionaryByFilter(string dictionarySchemaPath, List<CAnchor> filteredNodes)
        {
            List<ConfigDBRecordBase> result;
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryByFilterLogging"), dictionarySchemaPath, filteredNodes.Count, false), Log.LogLevel.Info);
                if (IsUseConfigManagerServer)
                    result = connectionProxy.LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes);
                else
                    result = connectionOdbc.LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes);
            }

            return result;
        }

        /// <summary>
        /// Only this overload checks for a missing ODBC connection, returning false instead of
        /// throwing.
        /// </summary>
        public bool LoadDictionaryByFilterAsync(string dictionarySchemaPath, List<CAnchor> filteredNodes, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            bool result;
            lock (databaseLock)
            {
                Log.Write(String.Format(Messages.Get("LoadingDictionaryByFilterLogging"), dictionarySchemaPath, filteredNodes.Count, false), Log.LogLevel.Info);
                if (IsUseConfigManagerServer)
                    result = connectionProxy.LoadDictionaryByFilterAsync(dictionarySchemaPath, filteredNodes, records, readyEvent);
                else
                    result = connectionOdbc != null && connectionOdbc.LoadDictionaryByFilterAsync(dictionarySchemaPath, filteredNodes, records, readyEvent);
            }

            return result;
        }

        /// <summary>
        /// SchemaTable is created first if it cannot be queried, so the load always reads from an
        /// existing table.
        /// </summary>
        public string LoadSchemaAsString(bool loadPreprocessedSchema)
        {
            string result;
            lock (databaseLock)
            {
                TestTableExists("SchemaTable", CreateTableType.Dictionary);

                if (IsUseConfigManagerServer)
                    result = connectionProxy.LoadSchemaAsString(loadPreprocessedSchema);
                else
                    result = connectionOdbc.LoadSchemaAsString(loadPreprocessedSchema);
            }

            return result;
        }

        /// <summary>
        /// isPreprocessed reports how the stored schema was saved, as returned by the connection.
        /// </summary>
        public string LoadSchemaAsString(out bool isPreprocessed)
        {
            string result;
            lock (databaseLock)
            {
                TestTableExists("SchemaTable", CreateTableType.Dictionary);

                if (IsUseConfigManagerServer)
                    result = connectionProxy.LoadSchemaAsString(out isPreprocessed);
                else
                    result = connectionOdbc.LoadSchemaAsString(out isPreprocessed);
            }

            return result;
        }

        /// <summary>
        /// The record's tableName is overwritten with SchemaTable, so the caller's object is
        /// changed by this call.
        /// </summary>
        public int SaveNodeAsSchema(ConfigDBRecord dbRecord)
        {
            int result;
            lock (databaseLock)
            {
                TestTableExists("SchemaTable", CreateTableType.Dictionary);

                dbRecord.tableName = "SchemaTable";
                if (IsUseConfigManagerServer)
                    result = connectionProxy.SaveSchema(dbRecord);
                else
                    result = connectionOdbc.SaveSchema(dbRecord);
            }

            return result;
        }

        /// <summary>
        /// Returns a file's bytes from FilesTable, or null if the file is not there, using a local
        /// cache folder keyed by checksum. A cache hit skips the database read; a miss loads from
        /// the database and writes a cache copy.
        /// </summary>
        public byte[] LoadFile(string fileName)
        {
            byte[] data = null;

            lock (databaseLock)
            {
                // Both file tables are ensured first because the cache lookup reads
                // FileChecksumTable.
                TestTableExists("FilesTable", CreateTableType.ForFiles);
                TestTableExists("FileChecksumTable", CreateTableType.ForFileChecksum);

                // An unknown file returns null without touching the cache.
                if (CheckFileExists(fileName))
                {
                    bool loaded = false;
                    // The folder path is used as a prefix below with no separator added, so it
                    // must already end with one.
                    string cacheFolder = Util.GetTempFolder("FilesCache", false);

                    string checksum;
                    string fileNameOnly;
                    // Also yields the stored checksum, null if none, and the short name used to
                    // name the cache file.
                    string foundInCacheFileName = FindFileInCache(fileName, out fileNameOnly, out checksum, Guid.Empty);
                    // A cached copy is used only when its extension equals the checksum stored in
                    // the database. Any read error falls back to loading from the database.
                    if (foundInCacheFileName != null)
                    {
                        // найден в кэше
                        try
                        {
                            // FileShare.Read lets other readers open the cached copy at the same
                            // time.
                            using (var reader = new BinaryReader(File.Open(foundInCacheFileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                            {
                                data = reader.ReadBytes((int)reader.BaseStream.Length);
                                loaded = true;

                                Log.Write(String.Format("File '{0}' loaded from cache", fileName), Log.LogLevel.Debug);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }

                    // не найден в кэше
                    if (!loaded)
                    {
                        // загрузка файла
                        data = IsUseConfigManagerServer ? connectionProxy.LoadFile(fileName) : connectionOdbc.LoadFile(fileName);

                        // A null result from the connection is returned as is and nothing is
                        // cached.
                        if (data != null)
                        {
                            // и сохранить его в кэш
                            try
                            {
                                // The checksum is computed and stored here only when the database
                                // had none for this file. That lets the next load find the cached
                                // copy.
                                if (String.IsNullOrEmpty(checksum))
                                {
                                    // The checksum is computed from the bytes just loaded, so it
                                    // matches the cache file written next.
                                    checksum = DatabaseUtil.CalculateFileChecksum(data);
                                    SaveFileChecksum(fileName, checksum, Guid.Empty);
                                }

                                // Cache entries are named "<short name>.<checksum>". A change in
                                // content gives a new extension, so stale copies are never matched
                                // by FindFileInCache.
                                string cacheSubFolder = String.Format(@"{0}{1}.{2}", cacheFolder, Path.GetFileName(fileNameOnly), checksum);
                                // FileMode.Create replaces any existing file with the same name.
                                using (var writer = new BinaryWriter(File.Open(cacheSubFolder, FileMode.Create, FileAccess.Write)))
                                {
                                    writer.Write(data);
                                    Log.Write(String.Format("File '{0}' saved into cache", Path.GetFileName(cacheSubFolder)), Log.LogLevel.Debug);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cache failures are only logged; the loaded data is still
                                // returned.
                                Log.Write(ex);
                            }
                        }
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Returns null on any error, or when no checksum is stored, so callers treat the file as
        /// not cached. The short name and checksum are still handed back for saving into the cache.
        /// </summary>
        private string FindFileInCache(string fileName, out string fileShortName, out string checksum, Guid parentTransaction)
        {
            // Outputs are set first, so they are defined even when an error occurs.
            fileShortName = null;
            checksum = null;

            try
            {
                // папка кэша
                string cacheFolder = Util.GetTempFolder("FilesCache", false);

                // checksum файла
                checksum = LoadFileChecksum(fileName, parentTransaction);
                // Only the short name is kept; the second output is discarded.
                DatabaseUtil.SplitFileName(fileName, out fileShortName, out _);
                if (checksum != null)
                {
                    // поиск файлов по маске
                    // The mask matches every cached version of this file. The exact one is picked
                    // by checksum below.
                    string mask = String.Format(@"{0}.*", Path.GetFileName(fileShortName));
                    // Example: for the short name "report.xml" the mask is "report.xml.*", which
                    // matches every cached version of that file.
                    string[] foundFiles = Directory.GetFiles(cacheFolder, mask);

                    foreach (var fileFound in foundFiles)
                    {
                        string ext = Path.GetExtension(fileFound);
                        // Path.GetExtension includes the leading dot, so the checksum needs the
                        // dot prefixed to compare equal.
                        if (ext == ("." + checksum))
                        {
                            // The first file whose extension equals the checksum is returned.
                            return fileFound;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Also reached when no checksum is stored or no cached file matches.
            return null;
        }

        /// <summary>
        /// Uses exact comparison.
        /// </summary>
        public bool CheckFileExists(string fileName)
        {
            return CheckFileExists(fileName, true);
        }

        /// <summary>
        /// strongCompare goes to the connection unchanged; FilesTable is ensured first.
        /// </summary>
        public bool CheckFileExists(string fileName, bool strongCompare)
        {
            bool result;

            lock (databaseLock)
            {
                TestTableExists("FilesTable", CreateTableType.ForFiles);

                result = IsUseConfigManagerServer ? connectionProxy.CheckFileExists(fileName, strongCompare) : connectionOdbc.CheckFileExists(fileName, strongCompare);
            }

            return result;
        }

        /// <summary>
        /// fileName is read from local disk in full; fileNameInDB is the name stored in the
        /// database. The disk file is closed before the database save starts.
        /// </summary>
        public int SaveFile(string fileName, string fileNameInDB, bool isSystem)
        {
            byte[] data;
            using (var reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                data = reader.ReadBytes((int)reader.BaseStream.Length);
            }

            return SaveFile(fileNameInDB, data, isSystem);
        }

        /// <summary>
        /// получить список файлов
        /// </summary>
        /// <param name="transaction">трансация (не влияет на результат выборки)</param>
        /// <returns>массив описаний файлов</returns>
        public ConfigFileInfo[] GetFiles(DatabaseTransaction transaction = null)
        {
            var results = new List<ConfigFileInfo>();
            lock (databaseLock)
            {
                // Errors are logged and end as null, the same result as when no files exist.
                try
                {
                    TestTableExists("FilesTable", CreateTableType.ForFiles);

                    if (IsUseConfigManagerServer)
                    {
                        var tempResults = connectionProxy.GetFiles(transaction);

                        if (tempResults != null)
                            results.AddRange(tempResults);
                    }
                    else
                    {
                        var result = connectionOdbc.GetFiles(transaction);

                        if (result != null)
                            results.AddRange(result);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            // No files, or an error, returns null, not an empty array.
            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Unlike the GetFiles variants, errors propagate here instead of being logged.
        /// </summary>
        public ConfigFileInfo GetFile(string fileName)
        {
            ConfigFileInfo result;
            lock (databaseLock)
            {
                TestTableExists("FilesTable", CreateTableType.ForFiles);

                result = IsUseConfigManagerServer ? connectionProxy.GetFile(fileName) : connectionOdbc.GetFile(fileName);
            }

            return result;
        }

        /// <summary>
        /// Name matching is decided by the connection from strongCompare, and onlyNames is passed
        /// on unchanged. Errors are logged and give null.
        /// </summary>
        public ConfigFileInfo[] GetFiles(string fileName, bool strongCompare, bool onlyNames)
        {
            var results = new List<ConfigFileInfo>();

            lock (databaseLock)
            {
                try
                {
                    TestTableExists("FilesTable", CreateTableType.ForFiles);

                    var result = IsUseConfigManagerServer ? connectionProxy.GetFiles(fileName, strongCompare, onlyNames) : connectionOdbc.GetFiles(fileName, strongCompare, onlyNames);
                    if (result != null)
                        results.AddRange(result);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Errors are logged and give null, like no matches.
        /// </summary>
        public ConfigFileInfo[] GetFilesStartedWith(string fileName)
        {
            var results = new List<ConfigFileInfo>();

            lock (databaseLock)
            {
                try
                {
                    TestTableExists("FilesTable", CreateTableType.ForFiles);

                    var result = IsUseConfigManagerServer ? connectionProxy.GetFilesStartedWith(fileName) : connectionOdbc.GetFilesStartedWith(fileName);
                    if (result != null)
                        results.AddRange(result);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Errors are logged and give null, like no matches.
        /// </summary>
        public ConfigFileInfo[] GetFilesEndedWith(string fileName)
        {
            var results = new List<ConfigFileInfo>();

            lock (databaseLock)
            {
                try
                {
                    TestTableExists("FilesTable", CreateTableType.ForFiles);

                    var result = IsUseConfigManagerServer ? connectionProxy.GetFilesEndedWith(fileName) : connectionOdbc.GetFilesEndedWith(fileName);
                    if (result != null)
                        results.AddRange(result);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Both name parts go to the connection together; errors are logged and give null.
        /// </summary>
        public ConfigFileInfo[] GetFilesStartedEndedWith(string fileNameStart, string fileNameEnd)
        {
            var results = new List<ConfigFileInfo>();

            lock (databaseLock)
            {
                try
                {
                    TestTableExists("FilesTable", CreateTableType.ForFiles);

                    var result = IsUseConfigManagerServer ? connectionProxy.GetFilesStartedEndedWith(fileNameStart, fileNameEnd) : connectionOdbc.GetFilesStartedEndedWith(fileNameStart, fileNameEnd);
                    if (result != null)
                        results.AddRange(result);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Same shape as GetFilesStartedEndedWith but a separate connection call; errors give null.
        /// </summary>
        public ConfigFileInfo[] GetFilesNamesStartedEndedWith(string fileNameStart, string fileNameEnd)
        {
            var results = new List<ConfigFileInfo>();

            lock (databaseLock)
            {
                try
                {
                    TestTableExists("FilesTable", CreateTableType.ForFiles);

                    var result = IsUseConfigManagerServer ? connectionProxy.GetFilesNamesStartedEndedWith(fileNameStart, fileNameEnd) : connectionOdbc.GetFilesNamesStartedEndedWith(fileNameStart, fileNameEnd);
                    if (result != null)
                        results.AddRange(result);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Stamps the save with the current local time and leaves the user to the wrapper's
        /// UserName.
        /// </summary>
        public int SaveFile(string fileName, byte[] data, bool isSystem)
        {
            return SaveFile(fileName, data, isSystem, DateTime.Now, null);
        }

        public int SaveFile(string fileName, byte[] data, bool isSystem, DateTime creationDate, string userName)
        {
            int result;
            lock (databaseLock)
            {
                // The transaction has no parent, so a file save cannot join a caller's transaction
                // through this method.
                var transaction = BeginTransaction();
                try
                {
                    // The old row is removed first, so a save acts as a replace. Delete, insert
                    // and checksum share one transaction, so a failure rolls back all three.
                    DeleteFile(fileName, transaction);

                    if (IsUseConfigManagerServer)
                    {
                        // A null userName falls back to UserName; FilesTable is named as the
                        // target table.
                        result = connectionProxy.SaveFile(fileName, data, isSystem, creationDate, 
                            userName ?? UserName, "FilesTable", transaction);
                        // Int32.MinValue from the proxy is turned into an exception so the delete
                        // above is rolled back too.
                        if (result == Int32.MinValue)
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"));
                    }
                    else
                    {
                        result = connectionOdbc.SaveFile(fileName, data, isSystem, creationDate, 
                            userName ?? UserName, "FilesTable", transaction);
                    }

                    // Checksum errors are logged inside SaveFileChecksum and do not roll back the
                    // saved file.
                    SaveFileChecksum(fileName, data, transaction);
                    CommitTransaction(transaction);
                }
                catch
                {
                    // Rolls back the delete as well, so a failed save leaves the old file in
                    // place.
                    RollbackTransaction(transaction);
                    throw;
                }
            }

            return result;
        }

        public int DeleteFile(string fileName)
        {
            return DeleteFile(fileName, Guid.Empty);
        }

        /// <summary>
        /// Deletes a file row and its cached copy. The parent transaction covers the table check
        /// and the delete; removing the cache file happens at once and is not undone by a rollback.
        /// </summary>
        public int DeleteFile(string fileName, Guid parentTransaction)
        {
            int result;
            lock (databaseLock)
            {
                TestTableExists("FilesTable", CreateTableType.ForFiles, parentTransaction);

                // удалить из кэша
                string dummy1;
                string dummy2;
                // The cached path is looked up before the database row is deleted, because the
                // lookup reads the checksum from the database.
                string foundInCacheFileName = FindFileInCache(fileName, out dummy1, out dummy2, parentTransaction);

                result = IsUseConfigManagerServer ? connectionProxy.DeleteFile(fileName, parentTransaction) : connectionOdbc.DeleteFile(fileName, parentTransaction);

                // Failing to remove the cached copy is only logged. The stale entry cannot be
                // matched later, because a new save stores a new checksum.
                if (foundInCacheFileName != null)
                {
                    try
                    {
                        File.Delete(foundInCacheFileName);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Загрузить сообщения из базы данных
        /// </summary>
        public void LoadMessagesFromDB()
        {
            // Does nothing when IsOpened is false; that check passes true as tryReconnect to a
            // proxy.
            if (IsOpened)
            {
                // Only names are requested; each file's bytes are read through LoadFile, which can
                // use the local cache.
                var participatesMessages = GetFiles("Messages", false, true);
                var participatesResources = GetFiles(".localization", false, true);

                var participates = new List<ConfigFileInfo>();
                if (participatesMessages != null)
                    participates.AddRange(participatesMessages);
                if (participatesResources != null)
                    participates.AddRange(participatesResources);

                foreach (var participate in participates)
                {
                    // The lookups above match by part of the name. This filter keeps only files
                    // named "Messages*.xml" or ending in ".localization".
                    if (participate.fileName.StartsWith("Messages") && participate.fileName.EndsWith(".xml")
                        || participate.fileName.EndsWith(".localization"))
                    {
                        // A file that cannot be loaded gives null and is skipped.
                        var messageBytes = LoadFile(participate.fileName);

                        if (messageBytes != null)
                        {
                            // Bytes are decoded as UTF-8 whatever encoding the file was saved in.
                            var messageString = Encoding.UTF8.GetString(messageBytes);

                            if (!String.IsNullOrEmpty(messageString))
                            {
                                // 65279 is U+FEFF, the byte-order mark. UTF8.GetString keeps it as
                                // the first character, and it is stripped so the XML parser sees
                                // '<' first.
                                if (messageString[0] == 65279)
                                    messageString = messageString.Substring(1);

                                using (var sr = new StringReader(messageString))
                                {
                                    try
                                    {
                                        // A file that fails to parse is logged and skipped, so the
                                        // other message files still load.
                                        Messages.Load(sr, true);
                                    }
                                    catch (Exception exParse)
                                    {
                                        Log.Write(exParse);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores a checksum for a file name. Errors are logged and never thrown, so the caller
        /// cannot tell whether the checksum was written.
        /// </summary>
        private void SaveFileChecksum(string fileName, string checksum, Guid parentTransaction)
        {
            try
            {
                if (IsUseConfigManagerServer)
                    connectionProxy.SaveFileChecksum(fileName, checksum, parentTransaction);
                else
                    connectionOdbc.SaveFileChecksum(fileName, checksum, parentTransaction);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// The checksum is computed from the bytes being saved, so it matches what FindFileInCache
        /// compares later.
        /// </summary>
        private void SaveFileChecksum(string fileName, byte[] data, Guid parentTransaction)
        {
            try
            {
                string checksum = DatabaseUtil.CalculateFileChecksum(data);
                SaveFileChecksum(fileName, checksum, parentTransaction);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Returns null on any error, which FindFileInCache treats the same as no stored checksum.
        /// </summary>
        public string LoadFileChecksum(string fileName, Guid parentTransaction)
        {
            string result = null;
            try
            {
                result = IsUseConfigManagerServer ? connectionProxy.LoadFileChecksum(fileName, parentTransaction) :
                                     connectionOdbc.LoadFileChecksum(fileName, parentTransaction);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Reads the database ID from its fixed file, creating and storing a new one when the file
        /// is absent or empty.
        /// </summary>
        private Guid CheckDatabaseID()
        {
            // These fixed GUID-named files hold database metadata in FilesTable: the ID here, the
            // version under ...E8 and the storage type under ...E9.
            var databaseIDBinary = LoadFile(@"{D67B38F6-F481-4356-A30F-2074C87185E7}");
            Guid id;
            // A missing or empty ID file means a fresh database. A new GUID is generated and saved
            // as a system file before it is read back below.
            if (databaseIDBinary == null || databaseIDBinary.Length == 0)
            {
                id = Guid.NewGuid();
                databaseIDBinary = id.ToByteArray();

                // SaveFile runs its own transaction, replaces any row with the same name and
                // stores the file's checksum.
                SaveFile(@"{D67B38F6-F481-4356-A30F-2074C87185E7}", databaseIDBinary, true);
            }
            // The ID is rebuilt from the hex text of the 16 stored bytes read in "N" format, not
            // with Guid(byte[]). So its value follows stored byte order, and changing this would
            // change DatabaseID for every existing database.
            Guid.TryParseExact(HexCoder.FromByteToHex(databaseIDBinary), "N", out id);
                // If parsing fails, TryParseExact sets id to Guid.Empty, which is then logged and
                // returned.
                Log.Write(@"DatabaseID: " + id, Log.LogLevel.Debug);
            return id;
        }

        /// <summary>
        /// Null when the file is absent or empty, as well as when parsing fails.
        /// </summary>
        private Version GetDatabaseVersion()
        {
            var databaseVersion = LoadFile(@"{D67B38F6-F481-4356-A30F-2074C87185E8}");
            if (databaseVersion != null && databaseVersion.Length > 0)
            {
                try
                {
                    // The version file holds ASCII text that Version can parse. If parsing fails,
                    // it is logged and null is returned.
                    var result = new Version(Encoding.ASCII.GetString(databaseVersion));
                    Log.Write(@"DatabaseVersion: " + result, Log.LogLevel.Debug);
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return null;
        }

        private DatabaseType GetDatabaseType()
        {
            // When the type file is missing or cannot be parsed, Xml is the default. Enum.TryParse
            // leaves the default in place when parsing fails, and the match ignores case.
            var result = DatabaseType.Xml;
            try
            {
                var databaseType = LoadFile(@"{D67B38F6-F481-4356-A30F-2074C87185E9}");
                if (databaseType != null && databaseType.Length > 0)
                {
                    Enum.TryParse(Encoding.ASCII.GetString(databaseType), true, out result);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            Log.Write(@"DatabaseType: " + result, Log.LogLevel.Debug);

            return result;
        }

        /// <summary>
        /// Writes the current DatabaseVersion, so set the property first; the text comes from
        /// ControlHelper.ToCustomString and is read back through Version's parser. Errors are only
        /// logged.
        /// </summary>
        public void SaveDatabaseVersion()
        {
            try
            {
                SaveFile(@"{D67B38F6-F481-4356-A30F-2074C87185E8}", Encoding.ASCII.GetBytes(Lanlara.Xml.ControlHelper.ToCustomString(DatabaseVersion)),
                          true);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// The enum name is stored as ASCII text, and GetDatabaseType reads it back ignoring case.
        /// Errors are only logged.
        /// </summary>
        public void SaveDatabaseType(DatabaseType dbType)
        {
            try
            {
                SaveFile(@"{D67B38F6-F481-4356-A30F-2074C87185E9}", Encoding.ASCII.GetBytes(dbType.ToString()), true);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Replaces the stored ID with a new random one and reloads it, so DatabaseID changes for
        /// this database from now on.
        /// </summary>
        public void CreateDatabaseID()
        {
            Guid id = Guid.NewGuid();
            SaveFile(@"{D67B38F6-F481-4356-A30F-2074C87185E7}", id.ToByteArray(), true);

            DatabaseID = CheckDatabaseID();
        }

        /// <summary>
        /// Only files and references have a count here; every other table type returns -1, the same
        /// value TestTableExists reads as a table that cannot be queried.
        /// </summary>
        public int GetNumberOfRecords(CreateTableType tableType)
        {
            int result = -1;
            switch (tableType)
            {
                case CreateTableType.ForFiles:
                    result = GetNumberOfRecords("FilesTable");
                    break;
                case CreateTableType.ForReferences:
                    result = GetNumberOfRecords("ReferencesTable");
                    break;
            }

            return result;
        }

        /// <summary>
        /// No filters: counts all rows of the dictionary.
        /// </summary>
        public int GetNumberOfRecords(string dictionaryName)
        {
            return GetNumberOfRecords(dictionaryName, null, null, null, null, false, false);
        }

        /// <summary>
        /// Filters go to the connection unchanged; nothing is caught here.
        /// </summary>
        public int GetNumberOfRecords(string dictionaryName, DateTime? fromDate, DateTime? toDate, string user, ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause)
        {
            int result;

            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.GetNumberOfRecords(dictionaryName, fromDate, toDate, user, filteredColumns, strongCompare, andClause) :
                                                  connectionOdbc.GetNumberOfRecords(dictionaryName, fromDate, toDate, user, filteredColumns, strongCompare, andClause);
            }

            return result;
        }

        /// <summary>
        /// Count under a transaction; TestTableExists uses it to probe whether a table can be
        /// queried.
        /// </summary>
        public int GetNumberOfRecords(string dictionaryName, Guid transaction)
        {
            int result;

            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.GetNumberOfRecords(dictionaryName, transaction) :
                                                  connectionOdbc.GetNumberOfRecords(dictionaryName, transaction);
            }

            return result;

        }

        /// <summary>
        /// Returns an empty list instead of throwing; errors are logged.
        /// </summary>
        public List<CAnchor> GetDictionaryRecords(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            try
            {
                lock (databaseLock)
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort) :
                                                      connectionOdbc.GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return new List<CAnchor>();
        }

        /// <summary>
        /// Errors are only logged; this method never sets readyEvent itself, even when it catches
        /// an error.
        /// </summary>
        public void GetDictionaryRecordsAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<CAnchor> records, EventWaitHandle readyEvent)
        {
            try
            {
                lock (databaseLock)
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.GetDictionaryRecordsAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent);
                    }
                    else
                    {
                        connectionOdbc.GetDictionaryRecordsAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Unlike the neighbouring methods, errors propagate here.
        /// </summary>
        public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            List<ConfigDBRecordBase> result;
            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort) :
                                                  connectionOdbc.GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort);
            }

            return result;
        }

        /// <summary>
        /// As in GetDictionaryRecordsAsync, a caught error is only logged and readyEvent is left to
        /// the connection.
        /// </summary>
        public void GetDictionaryRecordsInfoAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            try
            {
                lock (databaseLock)
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.GetDictionaryRecordsInfoAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent);
                    }
                    else
                    {
                        connectionOdbc.GetDictionaryRecordsInfoAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Filtered form; errors are logged and give an empty list.
        /// </summary>
        public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, List<CAnchor> filteredNodes) {
            try
            {
                lock (databaseLock)
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetDictionaryRecordsInfo(dictionaryName, filteredNodes) :
                                                      connectionOdbc.GetDictionaryRecordsInfo(dictionaryName, filteredNodes);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return new List<ConfigDBRecordBase>();
        }

        public void GetDictionaryRecordsInfoAsync(string dictionaryName, List<CAnchor> filteredNodes, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            try
            {
                lock (databaseLock)
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.GetDictionaryRecordsInfoAsync(dictionaryName, filteredNodes, records, readyEvent);
                    }
                    else
                    {
                        connectionOdbc.GetDictionaryRecordsInfoAsync(dictionaryName, filteredNodes, records, readyEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// False covers both a record that is not found and an error, which is only logged.
        /// </summary>
        public bool CheckRecordId(string dictionaryName, CAnchor id)
        {
            var result = false;
            lock (databaseLock)
            {
                try
                {
                    result = IsUseConfigManagerServer ? connectionProxy.CheckRecordId(dictionaryName, id) :
                        connectionOdbc.CheckRecordId(dictionaryName, id);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses no parent transaction.
        /// </summary>
        public string GetRecordIdentity(string dictionaryName, CAnchor id, out DateTime creationDate, out int recordVersion)
        {
            return GetRecordIdentity(dictionaryName, id, out creationDate, out recordVersion, Guid.Empty);
        }
        public string GetRecordIdentity(string dictionaryName, CAnchor id, out DateTime creationDate, out int recordVersion, Guid parentTransaction)
        {
            string result;

            lock (databaseLock)
            {
                // Outputs are reset before the call, so a failure returns null, DateTime.MinValue
                // and 0.
                result = null;
                creationDate = DateTime.MinValue;
                recordVersion = 0;
                try
                {
                    result = IsUseConfigManagerServer ? connectionProxy.GetRecordIdentity(dictionaryName, id, out creationDate, out recordVersion, parentTransaction) :
                                     connectionOdbc.GetRecordIdentity(dictionaryName, id, out creationDate, out recordVersion, parentTransaction);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return result;
        }

        /// <summary>
        /// On error the value from CAnchor.Empty() is returned and the error is logged.
        /// </summary>
        public CAnchor GetRecordIdByIdentity(string dictionaryName, string identity)
        {
            lock (databaseLock)
            {
                try
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetRecordIdByIdentity(dictionaryName, identity) :
                                     connectionOdbc.GetRecordIdByIdentity(dictionaryName, identity);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return CAnchor.Empty();
        }

        /// <summary>
        /// On error an empty dictionary is returned.
        /// </summary>
        public Dictionary<string, CAnchor> GetRecordsIdByIdentitys(string dictionaryName, List<string> identitys)
        {
            lock (databaseLock)
            {
                try
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetRecordsIdByIdentitys(dictionaryName, identitys) :
                        connectionOdbc.GetRecordsIdByIdentitys(dictionaryName, identitys);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return new Dictionary<string, CAnchor>();
        }
        /// <summary>
        /// No date range.
        /// </summary>
        public List<CAnchor> GetRecordsIdByIdentity(string dictionaryName, string identity, bool strongCompare, DictionarySortType dictionarySort = DictionarySortType.SortByIdAsc)
        {
            return GetRecordsIdByIdentity(dictionaryName, identity, strongCompare, null, null, dictionarySort);
        }

        /// <summary>
        /// Errors are logged and give an empty list.
        /// </summary>
        public List<CAnchor> GetRecordsIdByIdentity(string dictionaryName, string identity, bool strongCompare, DateTime? fromDate, DateTime? toDate, DictionarySortType dictionarySort = DictionarySortType.SortByIdAsc)
        {
            lock (databaseLock)
            {
                try
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetRecordsIdByIdentity(dictionaryName, identity, strongCompare, fromDate, toDate, dictionarySort) :
                                     connectionOdbc.GetRecordsIdByIdentity(dictionaryName, identity, strongCompare, fromDate, toDate, dictionarySort);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return new List<CAnchor>();
        }

        /// <summary>
        /// Passes true for splitMultipleValues; what splitting means is decided by the connection.
        /// </summary>
        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, ICollection<KeyValuePair<string, string>> filteredColumns,
                                                     bool strongCompare, bool andClause, DictionarySortType dictionarySort)
        {
            return GetRecordsIdByFilteredColumns(dictionaryName, filteredColumns, strongCompare, andClause, true, dictionarySort);
        }

        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, ICollection<KeyValuePair<string, string>> filteredColumns,
                                                     bool strongCompare, bool andClause, bool splitMultipleValues, DictionarySortType dictionarySort)
        {
            lock (databaseLock)
            {
                try
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetRecordsIdByFilteredColumns(dictionaryName,
                                                                                       filteredColumns, strongCompare, andClause, splitMultipleValues, dictionarySort) :
                                                    connectionOdbc.GetRecordsIdByFilteredColumns(dictionaryName, filteredColumns, strongCompare, andClause, splitMultipleValues, dictionarySort);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return new List<CAnchor>();
        }

        /// <summary>
        /// Paged form with date range and user; errors give an empty list.
        /// </summary>
        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, DateTime? fromDate, DateTime? toDate, string user,
                                                       ICollection<KeyValuePair<string, string>> filteredColumns,
                                                       bool strongCompare, bool andClause, bool splitMultipleValues, 
                                                     int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            lock (databaseLock)
            {
                try
                {
                    return IsUseConfigManagerServer ? connectionProxy.GetRecordsIdByFilteredColumns(dictionaryName, fromDate, toDate, user,
                                                                                       filteredColumns, strongCompare, andClause, splitMultipleValues,
                                                                                       pageNumber, numberOfRecordsForPage, dictionarySort) :
                                                    connectionOdbc.GetRecordsIdByFilteredColumns(dictionaryName, fromDate, toDate, user, filteredColumns,
                                                                                            strongCompare, andClause, splitMultipleValues,
                                                                                            pageNumber, numberOfRecordsForPage, dictionarySort);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return new List<CAnchor>();
        }

        /// <summary>
        /// Errors propagate here, unlike CheckFavoriteRecord.
        /// </summary>
        public List<CAnchor> GetFavoriteRecordsId(string dictionaryName)
        {
            List<CAnchor> resultIds;
            lock (databaseLock)
            {
                resultIds = IsUseConfigManagerServer ? connectionProxy.GetFavoriteRecordsId(dictionaryName) :
                                                     connectionOdbc.GetFavoriteRecordsId(dictionaryName);
            }

            return resultIds;
        }

        /// <summary>
        /// False covers both a record that is not a favorite and an error.
        /// </summary>
        public bool CheckFavoriteRecord(string dictionaryName, CAnchor id)
        {
            var result = false;
            lock(databaseLock)
            {
                try
                {
                    result = IsUseConfigManagerServer ? connectionProxy.CheckFavoriteRecord(dictionaryName, id) :
                        connectionOdbc.CheckFavoriteRecord(dictionaryName, id);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// On error the empty list created here is returned.
        /// </summary>
        public List<List<string>> GetCustomSelect(List<string> fields, string tableName, string postfix)
        {
            List<List<string>> result = new List<List<string>>();
            lock (databaseLock)
            {
                try
                {
                    result = IsUseConfigManagerServer ? connectionProxy.GetCustomSelect(fields, tableName, postfix) :
                        connectionOdbc.GetCustomSelect(fields, tableName, postfix);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Locks one record; returns true only when the connection reports 1.
        /// </summary>
        public bool LockRecord(CAnchor id, string dictionaryName)
        {
            int result;
            lock (databaseLock)
            {
                // The locks table is ensured before the transaction begins, so its creation is not
                // part of it.
                TestTableExists("LocksTable", CreateTableType.ForLock);
                // The lock is committed only when the connection returns 1. Any other result rolls
                // it back.
                var transaction = BeginTransaction();
                try
                {
                    try
                    {
                        // UserName is sent with the lock request.
                        result = IsUseConfigManagerServer ? connectionProxy.LockRecord(id, dictionaryName, "LocksTable", UserName, transaction) :
                            connectionOdbc.LockRecord(id, dictionaryName, "LocksTable", UserName, transaction);

                    }
                    catch (Exception ex)
                    {
                        // таблица возможно была изменена, обновить таблицу-справочник
                        // и вызвать метод повторно
                        try
                        {
                            // The retry runs in the same transaction after the locks table is
                            // updated; if it also fails, the first exception is rethrown.
                            UpdateDictionaryHelper("LocksTable", CreateTableType.ForLock, transaction);
                            result = IsUseConfigManagerServer ? connectionProxy.LockRecord(id, dictionaryName, "LocksTable", UserName, transaction) :
                                connectionOdbc.LockRecord(id, dictionaryName, "LocksTable", UserName, transaction);
                        }
                        catch
                        {
                            throw ex;
                        }
                    }
                    // Over the server Int32.MinValue means a lost connection and goes to
                    // ThrowMessage before the result is judged.
                    if (IsUseConfigManagerServer && result == Int32.MinValue)
                        MessagesGUI.ThrowMessage("ConnectionWithConfigManagerServerFailed");

                    if (result == 1)
                    {
                        CommitTransaction(transaction);
                    }
                    else
                    {
                        // A result other than 1 rolls back without an exception, and the method
                        // returns false.
                        RollbackTransaction(transaction);
                    }
                }
                catch
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }

            return result == 1;
        }

        /// <summary>
        /// Same flow as LockRecord, also returning lock details from the connection.
        /// </summary>
        public bool LockRecord(CAnchor id, string dictionaryName, out LockRecordInfo lockInfo)
        {
            int result;
            lock (databaseLock)
            {
                TestTableExists("LocksTable", CreateTableType.ForLock);
                var transaction = BeginTransaction();
                try
                {
                    try
                    {
                        // lockInfo is assigned by whichever call returns; if both throw, the
                        // method throws and lockInfo is not read.
                        result = IsUseConfigManagerServer ? connectionProxy.LockRecord(id, dictionaryName, UserName, out lockInfo, transaction) :
                                                          connectionOdbc.LockRecord(id, dictionaryName, UserName, out lockInfo, transaction);
                    }
                    catch (Exception ex)
                    {
                        // таблица возможно была изменена, обновить таблицу-справочник
                        // и вызвать метод повторно
                        try
                        {
                            UpdateDictionaryHelper("LocksTable", CreateTableType.ForLock, transaction);
                            result = IsUseConfigManagerServer ? connectionProxy.LockRecord(id, dictionaryName, UserName, out lockInfo, transaction) :
                                                              connectionOdbc.LockRecord(id, dictionaryName, UserName, out lockInfo, transaction);
                        }
                        catch
                        {
                            throw ex;
                        }
                    }
                    if (IsUseConfigManagerServer && result == Int32.MinValue)
                        MessagesGUI.ThrowMessage("ConnectionWithConfigManagerServerFailed");
                    if (result == 1)
                    {
                        CommitTransaction(transaction);
                    }
                    else
                    {
                        RollbackTransaction(transaction);
                    }
                }
                catch
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }

            // Success also requires that lockInfo does not report the record as locked.
            return result == 1 && !lockInfo.locked;
        }

        /// <summary>
        /// Uses no transaction, unlike LockRecord.
        /// </summary>
        public bool UnlockRecord(CAnchor id, string dictionaryName)
        {
            bool result;
            lock (databaseLock)
            {
                TestTableExists("LocksTable", CreateTableType.ForLock);

                result = IsUseConfigManagerServer ? connectionProxy.UnlockRecord(id, dictionaryName) :
                    connectionOdbc.UnlockRecord(id, dictionaryName);
            }
            return result;
        }

        /// <summary>
        /// Releases several locks in one call to the connection.
        /// </summary>
        public bool UnlockRecords(List<CAnchor> ids, string dictionaryName)
        {
            bool result;
            lock (databaseLock)
            {
                TestTableExists("LocksTable", CreateTableType.ForLock);

                result = IsUseConfigManagerServer ? connectionProxy.UnlockRecords(ids, dictionaryName) :
                                                    connectionOdbc.UnlockRecords(ids, dictionaryName);
            }

            return result;
        }

        /// <summary>
        /// No table check runs here, unlike the other lock methods, and no parent transaction is
        /// used.
        /// </summary>
        public LockRecordInfo GetLockInfo(CAnchor id)
        {
            LockRecordInfo result;
            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.GetLockInfo(id, Guid.Empty) :
                    connectionOdbc.GetLockInfo(id, Guid.Empty);
            }
            return result;
        }

        /// <summary>
        /// Releases every lock held under the given user name.
        /// </summary>
        public bool UnlockRecordsByUser(string user)
        {
            bool result;
            lock (databaseLock)
            {
                TestTableExists("LocksTable", CreateTableType.ForLock);

                result = IsUseConfigManagerServer ? connectionProxy.UnlockRecordsByUser(user) :
                                                  connectionOdbc.UnlockRecordsByUser(user);
            }
            return result;
        }

        /// <summary>
        /// Creates the server proxy: reserves a callback sink port, connects and subscribes to
        /// server change events. Returns 1 on success, the proxy's code on failure, and 0 when no
        /// port was found or ODBC mode is active.
        /// </summary>
        private int CreateConnectionProxy(string dsnName, Guid mainClientId, bool checkConnectedCount)
        {
            int result = 0;

            if (IsUseConfigManagerServer)
            {
                // An existing proxy is reused, and 1 reports success as if newly connected.
                if (connectionProxy != null)
                    return 1;

                // -1 means no port; it stays so when parsing fails or no free port is found, and
                // the method then returns 0.
                int sinkPort = -1;
                TCPIPPortInfo portInfo = new TCPIPPortInfo();
                // Port assignment comes in three cases. A single configured port is stepped upward
                // past ports already taken by other instances in this process. With a port range,
                // a free port is taken from the range. If no port can be found, the connection is
                // not created.
                if (portInfo.Parse(SinkPortForConfigManagerServer))
                {
                    // A configured single port always takes the stepping branch. Without one, the
                    // inner and outer else call GetFreePort the same way, so mainClientId does not
                    // change the outcome here.
                    if (portInfo.SinglePort != -1 || mainClientId != Guid.Empty)
                    {
                        if (portInfo.SinglePort != -1)
                        {
                            sinkPort = portInfo.SinglePort;
                            lock (databaseLock)
                            {
                                // For example, with configured port 9000 and 9000 and 9001 already
                                // taken, this instance gets 9002.
                                while (usedSinkPorts.Contains(sinkPort))
                                    sinkPort++;
                                usedSinkPorts.Add(sinkPort);
                            }
                        }
                        else
                        {
                            // The range port is recorded without consulting usedSinkPorts;
                            // GetFreePort alone decides that it is free.
                            int sinkPortTemp = portInfo.GetFreePort();
                            if (sinkPortTemp != -1)
                            {
                                sinkPort = sinkPortTemp;
                                usedSinkPorts.Add(sinkPort);
                            }
                        }
                    }
                    else
                    {
                        int sinkPortTemp = portInfo.GetFreePort();
                        if (sinkPortTemp != -1)
                        {
                            sinkPort = sinkPortTemp;
                            usedSinkPorts.Add(sinkPort);
                        }
                    }
                }
                if (sinkPort == -1)
                {
                    Log.Write(Messages.Get("SinkPortNotFound"));
                    // Open treats 0 as a general connection failure.
                    return 0;
                }

                connectionProxy = new DatabaseConnectionProxyWrapper();
                // Result 1 is success; -1 and -2 are the limit and no-DSN codes that Open turns
                // into their own exceptions.
                result = connectionProxy.CreateConnectionProxy(ConfigManagerServerAddressPort,
                                                               sinkPort, MachineName, dsnName, mainClientId, checkConnectedCount);
                // Server change events are forwarded only after this subscription.
                // DeleteConnectionProxy removes it, together with the reserved port.
                connectionProxy.RecordsChangedExByServer += OnRecordsChangedExByServer;
                // On failure the proxy is torn down at once, releasing its port and subscription
                // and leaving connectionProxy null.
                if (result != 1)
                    DeleteConnectionProxy(false);
            }

            return result;
        }

        /// <summary>
        /// Tears down the proxy: releases its sink port, removes the event subscription, closes it
        /// and clears the reference.
        /// </summary>
        private void DeleteConnectionProxy(bool deleteChannel)
        {
            try
            {
                if (connectionProxy != null)
                {
                    lock (databaseLock)
                    {
                        // The port is released so that later connections in this process can reuse
                        // it.
                        usedSinkPorts.Remove(connectionProxy.SinkPortForConfigManagerServer);
                    }
                    connectionProxy.RecordsChangedExByServer -= OnRecordsChangedExByServer;

                    // deleteChannel goes to the proxy unchanged; Close passes false.
                    connectionProxy.DeleteConnectionProxy(deleteChannel);
                    connectionProxy = null;
                }
            }
            catch (Exception ex)
            {
                // If a step throws, the error is logged and connectionProxy may still hold the
                // proxy.
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Null in ODBC mode or when the status call fails.
        /// </summary>
        public ConfigManagerServerStatusInfo CheckServerStatus()
        {
            ConfigManagerServerStatusInfo status = null;

            try
            {
                if (IsUseConfigManagerServer)
                {
                    status = connectionProxy.GetStatus();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return status;
        }

        /// <summary>
        /// Copies limits from the server into License; errors propagate so Open fails. In ODBC mode
        /// nothing happens.
        /// </summary>
        private void CheckServerLicense()
        {
            if (IsUseConfigManagerServer)
            {
                var status = connectionProxy.GetStatus();
                License.MaxNodes = status.MaxNodes;
                License.LicenseID = status.LicenseId;
                License.ValidTill = status.ValidTill;
            }
        }

        /// <summary>
        /// Returns 0 on error, which is logged.
        /// </summary>
        public int MakeFullBackup(string comment, UniqueList<string> dictionaries)
        {
            int result = 0;

            lock (databaseLock)
            {
                if (IsUseConfigManagerServer)
                {
                    try
                    {
                        result = connectionProxy.MakeFullBackup(comment, dictionaries);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                else
                {
                    try
                    {
                        result = connectionOdbc.MakeFullBackup(comment, dictionaries);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns 0 on error, which is logged.
        /// </summary>
        public int RestoreFullBackup(DateTime backupDateTime)
        {
            int result = 0;

            lock (databaseLock)
            {
                if (IsUseConfigManagerServer)
                {
                    try
                    {
                        result = connectionProxy.RestoreFullBackup(backupDateTime);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                else
                {
                    try
                    {
                        result = connectionOdbc.RestoreFullBackup(backupDateTime);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// On error the empty list created here is returned.
        /// </summary>
        public List<Pair<DateTime, string>> GetBackups()
        {
            List<Pair<DateTime, string>> resultList = new List<Pair<DateTime, string>>();

            lock (databaseLock)
            {
                try
                {
                    resultList = IsUseConfigManagerServer ? connectionProxy.GetBackups() : connectionOdbc.GetBackups();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return resultList;
        }

        /// <summary>
        /// days goes to the connection unchanged; errors are logged.
        /// </summary>
        public void ClearBackups(int days)
        {
            lock (databaseLock)
            {
                try
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.ClearBackups(days);
                    }
                    else
                    {
                        connectionOdbc.ClearBackups(days);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        public int DeleteFullBackup(DateTime backupDateTime)
        {
            // Unlike the other backup calls, this one takes no lock and catches nothing, so errors
            // reach the caller.
            int result = IsUseConfigManagerServer ? connectionProxy.DeleteFullBackup(backupDateTime) :
                                                    connectionOdbc.DeleteFullBackup(backupDateTime);
            return result;
        }

        /// <summary>
        /// сохранение информации о листом и бекап таблице
        /// </summary>
        /// <param name="rec"></param>
        /// <returns></returns>
        private bool MakeRecordBackup(ConfigDBRecord rec, ActionRecordType action, Guid parentTransaction)
        {
            // Backup tables are ensured under the caller's transaction, so any table creation
            // joins it. B_XmlDataTable is ensured only without blobs.
            TestTableExists(DatabaseUtil.GetTableName("B_" + rec.tableName), CreateTableType.ForRecordBackup, parentTransaction);
            if (!IsWorkWithBlobs)
                TestTableExists("B_XmlDataTable", CreateTableType.ForXmlDataBackup, parentTransaction);
            TestTableExists("B_ReferencesTable", CreateTableType.ForReferencesBackup, parentTransaction);

            // Takes no lock; its caller DeleteNodes already holds databaseLock.
            bool result = IsUseConfigManagerServer ? 
                connectionProxy.MakeRecordBackup(rec, action, parentTransaction) :
                connectionOdbc.MakeRecordBackup(rec, action, parentTransaction);
            return result;
        }

        /// <summary>
        /// The result of the restore comes from the connection; errors propagate.
        /// </summary>
        public bool RestoreRecordBackup(CAnchor backupId, ConfigDBRecord record)
        {
            bool result;
            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.RestoreRecordBackup(backupId, record) :
                                                  connectionOdbc.RestoreRecordBackup(backupId, record);
            }

            return result;
        }

        public bool DeleteRecordBackup(CAnchor backupId, string dictionaryName)
        {
            // The nested lock on the same object re-enters, since Monitor locks are reentrant, and
            // adds nothing.
            var result = true;
            lock (databaseLock)
            {
                lock (databaseLock)
                {
                    result = IsUseConfigManagerServer ? connectionProxy.DeleteRecordBackup(backupId, dictionaryName) :
                                     connectionOdbc.DeleteRecordBackup(backupId, dictionaryName);
                }
            }
            return result;
        }

        /// <summary>
        /// isDeleted goes to the connection unchanged.
        /// </summary>
        public List<BackupRecordInfo> GetRecordBackups(CAnchor recordId, string dictionaryName, bool isDeleted)
        {
            List<BackupRecordInfo> result;
            lock (databaseLock)
            {
                result = IsUseConfigManagerServer ? connectionProxy.GetRecordBackups(recordId, dictionaryName, isDeleted) :
                                                  connectionOdbc.GetRecordBackups(recordId, dictionaryName, isDeleted);
            }

            return result;
        }

        public ConfigDBRecord LoadBackupRecord(CAnchor backupId, string dictionaryName, List<string> columns)
        {
            lock (databaseLock)
            {
                return IsUseConfigManagerServer ? connectionProxy.LoadBackupRecord(backupId, dictionaryName, columns) :
                                                connectionOdbc.LoadBackupRecord(backupId, dictionaryName, columns);
            }
        }

        /// <summary>
        /// The clean-up runs in its own transaction; an error rolls it back, is logged and gives
        /// false.
        /// </summary>
        public bool ClearRecordBackups(int days, string[] dictionariesNames)
        {
            bool result = true;
            lock (databaseLock)
            {
                var transaction = BeginTransaction();

                try
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.ClearRecordBackups(days, dictionariesNames, transaction);
                    }
                    else if (connectionOdbc != null)
                    {
                        connectionOdbc.ClearRecordBackups(days, dictionariesNames, transaction);
                    }

                    CommitTransaction(transaction);
                }
                catch (Exception ex)
                {
                    RollbackTransaction(transaction);
                    Log.Write(ex);

                    result = false;
                }
            }

            return result;
        }

        public int SaveReferences(ReferencesInfo referencesInfo)
        {
            return SaveReferences(referencesInfo, Guid.Empty);
        }

        /// <summary>
        /// Saves references in a transaction begun here under the parent. 1 is the only return
        /// value; failures come as exceptions.
        /// </summary>
        public int SaveReferences(ReferencesInfo referencesInfo, Guid parentTransaction)
        {
            lock (databaseLock)
            {
                // The ForReferences check also ensures B_ReferencesTable.
                TestTableExists("ReferencesTable", CreateTableType.ForReferences, parentTransaction);

                var transaction = BeginTransaction(parentTransaction);

                try
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.SaveReferences(referencesInfo, transaction);
                    }
                    else if (connectionOdbc != null)
                    {
                        connectionOdbc.SaveReferences(referencesInfo, transaction);
                    }

                    CommitTransaction(transaction);

                    return 1;
                }
                catch(Exception)
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        public int LoadReferencesFrom(ReferencesInfo referencesInfo, bool allowIndirect)
        {
            int result;
            lock (databaseLock)
            {
                // The list is cleared first, so it ends up holding only what the load returns.
                referencesInfo.References.Clear();

                // The list was already cleared, so it stays empty if this table check throws.
                TestTableExists("ReferencesTable", CreateTableType.ForReferences);

                result = IsUseConfigManagerServer ? connectionProxy.LoadReferencesFrom(referencesInfo, allowIndirect) :
                                                  connectionOdbc.LoadReferencesFrom(referencesInfo, allowIndirect);
            }

            return result;
        }

        /// <summary>
        /// allowIndirect goes to the connection unchanged.
        /// </summary>
        public UniqueList<ReferenceInfo> LoadReferencesTo(ReferenceInfo node, bool allowIndirect)
        {
            UniqueList<ReferenceInfo> result;
            lock (databaseLock)
            {
                TestTableExists("ReferencesTable", CreateTableType.ForReferences);
                result = IsUseConfigManagerServer ? connectionProxy.LoadReferencesTo(node, allowIndirect) :
                                                  connectionOdbc.LoadReferencesTo(node, allowIndirect);
            }

            return result;
        }

        /// <summary>
        /// The links table name is used as given, without GetTableName, for both table checks.
        /// </summary>
        public int SaveLinksTable(LinkInfo links, Guid parentTransaction)
        {
            lock (databaseLock)
            {
                // Both the constrained and unconstrained link table types are ensured for the same
                // name.
                TestTableExists(links.LinksTableName, CreateTableType.ForTablesLinks, parentTransaction);
                TestTableExists(links.LinksTableName, CreateTableType.ForTablesLinksNoConstraint, parentTransaction);

                var transaction = BeginTransaction(parentTransaction);

                try
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.SaveLinksTable(links, transaction);
                    }
                    else if (connectionOdbc != null)
                    {
                        connectionOdbc.SaveLinksTable(links, transaction);
                    }

                    CommitTransaction(transaction);

                    return 1;
                }
                catch(Exception)
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        public int SaveLinksTable(List<LinksInfo> links)
        {
            return SaveLinksTable(links, Guid.Empty);
        }

        /// <summary>
        /// Unlike the LinkInfo overload, no table check runs before saving.
        /// </summary>
        public int SaveLinksTable(List<LinksInfo> links, Guid parentTransaction)
        {
            lock (databaseLock)
            {
                var transaction = BeginTransaction(parentTransaction);

                try
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.SaveLinksTable(links, transaction);
                    }
                    else if (connectionOdbc != null)
                    {
                        connectionOdbc.SaveLinksTable(links, transaction);
                    }

                    CommitTransaction(transaction);

                    return 1;
                }
                catch(Exception)
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// Single LinksInfo form; same transaction pattern and no table check.
        /// </summary>
        public int SaveLinksTable(LinksInfo links, Guid parentTransaction)
        {
            lock (databaseLock)
            {
                var transaction = BeginTransaction(parentTransaction);

                try
                {
                    if (IsUseConfigManagerServer)
                    {
                        connectionProxy.SaveLinksTable(links, transaction);
                    }
                    else if (connectionOdbc != null)
                    {
                        connectionOdbc.SaveLinksTable(links, transaction);
                    }

                    CommitTransaction(transaction);
                    return 1;
                }
                catch(Exception)
                {
                    RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged, so a failing handler does not propagate back into the
        /// proxy that raised the event.
        /// </summary>
        private void OnRecordsChangedExByServer(List<RecordChangedExHandlerArgs> arg)
        {
            try
            {
                if (RecordsChangedExByServer != null)
                {
                    RecordsChangedExByServer(arg);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }


        #endregion

        #region Properties

        /// <summary>
        /// Each read passes true to CheckOpened, so in server mode reading this may lead the proxy
        /// to try reconnecting.
        /// </summary>
        public bool IsOpened
        {
            get { return CheckOpened(true); }
        }

        /// <summary>
        /// Null when no connection of the current mode exists; Reopen relies on reading it before
        /// Close.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy == null)
                        return null;

                    return connectionProxy.ConnectionString;
                }
                else
                {
                    if (connectionOdbc == null)
                        return null;

                    return connectionOdbc.ConnectionString;
                }
            }
        }

        /// <summary>
        /// The getter prefers the connection's value and falls back to the stored field only while
        /// no connection of the current mode exists.
        /// </summary>
        public string UserName
        {
            get
            {
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy == null)
                        return userName;

                    return connectionProxy.UserName;
                }
                else
                {
                    if (connectionOdbc == null)
                        return userName;

                    return connectionOdbc.UserName;
                }
            }
            set
            {
                // Stored even with no connection, so Open can copy it later.
                userName = value;
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy != null)
                    {
                        connectionProxy.UserName = value;
                    }
                }
                else
                {
                    if (connectionOdbc != null)
                    {
                        connectionOdbc.UserName = value;
                    }
                }
            }
        }

        /// <summary>
        /// Read by almost every method to pick the connection; change it only while nothing is
        /// open.
        /// </summary>
        public bool IsUseConfigManagerServer { get; set; }

        /// <summary>
        /// Passed to the proxy when CreateConnectionProxy creates it.
        /// </summary>
        public string ConfigManagerServerAddressPort { get; set; }

        /// <summary>
        /// Parsed by TCPIPPortInfo as a single port or a range; text it cannot parse leaves no
        /// port, and the proxy is not created.
        /// </summary>
        public string SinkPortForConfigManagerServer { get; set; }

        /// <summary>
        /// Set by Open and CreateDatabaseID from the stored ID file.
        /// </summary>
        public Guid DatabaseID { get; private set; }

        /// <summary>
        /// Set from the version file on Open, null if absent; SaveDatabaseVersion writes the
        /// current value back.
        /// </summary>
        public Version DatabaseVersion { get; set; }

        /// <summary>
        /// Sent to the server when the proxy is created.
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Not GUID for MsAccess database
        /// </summary>
        public Guid ConnectionId
        {
            // Empty when no connection of the current mode exists.
            get
            {
                Guid result = Guid.Empty;
                if (IsUseConfigManagerServer)
                {
                    result = connectionProxy != null ? connectionProxy.ClientId : Guid.Empty;
                }
                else
                {
                    result = connectionOdbc != null ? connectionOdbc.ConnectionId : Guid.Empty;
                }

                return result;
            }
        }

        /// <summary>
        /// False when no connection of the current mode exists.
        /// </summary>
        public bool IsMSAccess
        {
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsMSAccess :
                                                      connectionOdbc != null && connectionOdbc.IsMSAccess;

                return result;
            }
        }

        /// <summary>
        /// False when no connection of the current mode exists.
        /// </summary>
        public bool IsOracle
        {

            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsOracle :
                                                      connectionOdbc != null && connectionOdbc.IsOracle;

                return result;
            }
        }

        /// <summary>
        /// False when no connection of the current mode exists.
        /// </summary>
        public bool IsPostGre
        {
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsPostGre :
                                                      connectionOdbc != null && connectionOdbc.IsPostGre;

                return result;
            }
        }

        /// <summary>
        /// With no connection the getter returns false, so the script helpers pick the VARCHAR
        /// scripts until a connection reports blobs.
        /// </summary>
        public bool IsWorkWithBlobs
        {
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsWorkWithBlobs : 
                                                      connectionOdbc != null && connectionOdbc.IsWorkWithBlobs;

                return result;
            }
            // With no connection of the current mode the value is dropped.
            set
            {
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy != null)
                    {
                        connectionProxy.IsWorkWithBlobs = value;
                    }
                }
                else
                {
                    if (connectionOdbc != null)
                    {
                        connectionOdbc.IsWorkWithBlobs = value;
                    }
                }
            }
        }

        /// <summary>
        /// Plain property; Open copies it to the ODBC connection, but later changes do not reach a
        /// connection that is already open.
        /// </summary>
        public bool IsZipXmlData { get; set; }

        /// <summary>
        /// In server mode with no proxy the getter returns false; in ODBC mode with no connection
        /// it returns the stored field.
        /// </summary>
        public bool IsBackupRecords
        {
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsBackupRecords :
                                                      connectionOdbc != null ? connectionOdbc.IsBackupRecords : isBackupRecords;

                return result;
            }
            // The setter reaches only an ODBC connection. Over the server the value is not passed
            // on.
            set
            {
                isBackupRecords = value;
                if (connectionOdbc != null)
                {
                    connectionOdbc.IsBackupRecords = value;
                }
            }
        }

        /// <summary>
        /// The getter returns the field, not the connection's value.
        /// </summary>
        public bool IsUseRecordsCache
        {
            get
            {
                return isUseRecordsCache;
            }
            set
            {
                isUseRecordsCache = value;
                if (connectionOdbc != null)
                {
                    connectionOdbc.IsUseRecordsCache = value;
                }
            }
        }

        /// <summary>
        /// Field-backed like IsUseRecordsCache; Open copies the value to each new ODBC connection.
        /// </summary>
        public int RecordsCacheSize
        {
            get
            { 
                return recordsCacheSize;
            }
            set
            {
                recordsCacheSize = value;
                if (connectionOdbc != null)
                {
                    connectionOdbc.RecordsCacheSize = value;
                }
            }
        }

        /// <summary>
        /// ODBC mode returns one DSN parsed from the connection string; null with no connection.
        /// </summary>
        public string[] AvailableDSNs
        {
            get
            {
                string[] result = null;
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy != null)
                    {
                        result = connectionProxy.AvailableDSNs;
                    }
                }
                else
                {
                    if (connectionOdbc != null)
                    {
                        result = new string[] { DatabaseUtil.GetDSN(connectionOdbc.ConnectionString) };
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Field-backed, copied to each new ODBC connection by Open.
        /// </summary>
        public int MaxSQLQueryLength
        {
            get
            {
                return maxSQLQueryLength;
            }
            set
            {
                maxSQLQueryLength = value;
                if (connectionOdbc != null)
                {
                    connectionOdbc.MaxSQLQueryLength = value;
                }
            }
        }

        /// <summary>
        /// Field-backed, copied to each new ODBC connection by Open.
        /// </summary>
        public bool IsUseSinglePageQuery
        {
            get
            {
                return isUseSinglePageQuery;
            }
            set
            {
                isUseSinglePageQuery = value;
                if(connectionOdbc != null)
                {
                    connectionOdbc.IsUseSinglePageQuery = value;
                }
            }
        }

        /// <summary>
        /// хранить XmlText дополнительно в базу в виде xml строк
        /// (смотри ODBcConnection.cs, WriteDatabase, WriteCell)
        /// </summary>
        public bool IsStoreAsXml
        {
            // False with no connection of the current mode.
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsStoreAsXml :
                                                      connectionOdbc != null && connectionOdbc.IsStoreAsXml;
                return result;
            }
            // Dropped with no connection; Open sets it from the stored type file after connecting.
            set
            {
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy != null)
                    {
                        connectionProxy.IsStoreAsXml = value;
                    }
                }
                else
                {
                    if (connectionOdbc != null)
                    {
                        connectionOdbc.IsStoreAsXml = value;
                    }
                }
            }
        }

        /// <summary>
        /// False with no connection; the setter drops the value when no connection exists.
        /// </summary>
        public bool IsSaveBothXmlNonXml
        {
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.IsSaveBothXmlNonXml :
                                                      connectionOdbc != null && connectionOdbc.IsSaveBothXmlNonXml;
                return result;
            }
            set
            {
                if (IsUseConfigManagerServer)
                {
                    if (connectionProxy != null)
                    {
                        connectionProxy.IsSaveBothXmlNonXml = value;
                    }
                }
                else
                {
                    if (connectionOdbc != null)
                    {
                        connectionOdbc.IsSaveBothXmlNonXml = value;
                    }
                }
            }
        }

        /// <summary>
        /// Null with no connection. The script helpers read the driver straight from the
        /// connection, so they need one.
        /// </summary>
        public string DriverName
        {
            get
            {
                string result = IsUseConfigManagerServer ? connectionProxy != null ? connectionProxy.DriverName : null : 
                    connectionOdbc != null ? connectionOdbc.DriverName : null;
                return result;
            }
        }

        /// <summary>
        /// Все изменения либо сохраняются , либо ни одна из сохраниемых записей; 
        /// Работает просто когда формат хранения данных Ксмл и запись отправляется одна
        /// Для совместимости ------------------------------
        /// Работает просто когда формат хранения данных и Ксмл и нКсмл и запись отправляется одна    
        /// </summary>
        public bool SaveAllAsOneTransaction
        {
            // False with no connection; SaveNodes and UpdateNodesAdditionalColumns read it once
            // per call.
            get
            {
                bool result = IsUseConfigManagerServer ? connectionProxy != null && connectionProxy.SaveAllAsOneTransaction :
                                                      connectionOdbc != null && connectionOdbc.SaveAllAsOneTransaction;

                return result;
            }
            // Like IsBackupRecords, this only affects an ODBC connection.
            set
            {
                if (connectionOdbc != null)
                {
                    connectionOdbc.SaveAllAsOneTransaction = value;
                }
            }
        }

        /// <summary>
        /// Field-backed, but Open does not copy it, so it reaches only a connection already open
        /// when it is set.
        /// </summary>
        public bool IsUseMultiInsert
        {
            get
            {
                return isUseMultiInsert;
            }
            set
            {
                isUseMultiInsert = value;
                if (connectionOdbc != null)
                {
                    connectionOdbc.IsUseMultiInsert = value;
                }
            }
        }

        /// <summary>
        /// Over the server the proxy reports the method; otherwise the fixed default set below
        /// applies.
        /// </summary>
        public DatabaseConnection.UpdateDatabaseMethodType UpdateDatabaseMethod
        {
            get
            {
                // Without a server proxy this is always OnFirstRunClient.
                DatabaseConnection.UpdateDatabaseMethodType result = DatabaseConnection.UpdateDatabaseMethodType.OnFirstRunClient;
                if (IsUseConfigManagerServer && connectionProxy != null)
                {
                    result = connectionProxy.UpdateDatabaseMethod;
                }

                return result;
            }
        }
        #endregion

        #region New definition of tables

        // Для описания использовать:
        // DatabaseUtil.GetTableName() - для описания имени таблицы
        // ColumnInfo.GetColumnName() - для описания колонок -- называть как в OdbcConnection.WriteDatabase
        //
        // columnTypeRecordId = use from ODBCConnection.WriteDatabase
        //
        //В xml файле создания указывать только host:port, без дополнительных папок через "/" - необходимо для работы кластера
        // host:port/Bases и host:port/Bases2 - не верно !

        public int DropDictionary(string tableName)
        {
            // Uses no transaction.
            return DropDictionary(tableName, null);
        }

        /// <summary>
        /// Drops one table by name after GetTableName mapping and returns 0 whether or not the drop
        /// worked.
        /// </summary>
        public int DropDictionary(string tableName, DatabaseTransaction transaction)
        {
            // Errors are swallowed, so dropping a missing table still returns 0. The cached flag
            // is cleared so TestTableExists checks again.
            try
            {
                string resultTableName = DatabaseUtil.GetTableName(tableName);

                string cmd = String.Format("DROP TABLE {0}", resultTableName);
                Execute(cmd, transaction);

                testDictionaryFlag.Remove(resultTableName);
                // The server keeps its own table-exists cache, so it is told to forget the table
                // too.
                if (IsUseConfigManagerServer)
                    connectionProxy.RemoveFromTestTableExists(resultTableName, transaction);
            }
            catch
            { }

            return 0;
        }

        /// <summary>
        /// Maps a table type to the tables it drops; Dictionary and ForRecordBackup need tableName.
        /// Types not listed, such as the link tables, drop nothing. Returns 1 in every case.
        /// </summary>
        public int DropDictionary(CreateTableType tableType, string tableName = null, DatabaseTransaction transaction = null)
        {
            try
            {
                switch (tableType)
                {
                    case CreateTableType.ForReferences:
                        DropDictionary("ReferencesTable", transaction);
                        break;
                    case CreateTableType.ForReferencesBackup:
                        DropDictionary("B_ReferencesTable", transaction);
                        break;
                    case CreateTableType.ForXmlData:
                        DropDictionary("XmlDataTable", transaction);
                        break;
                    case CreateTableType.ForXmlDataBackup:
                        DropDictionary("B_XmlDataTable", transaction);
                        break;
                    case CreateTableType.ForFiles:
                        // The files type covers both the file table and its checksum table.
                        DropDictionary("FilesTable", transaction);
                        DropDictionary("FileChecksumTable", transaction);
                        break;
                    case CreateTableType.ForTableBackup:
                        DropDictionary("ConfigManagerBackupTable", transaction);
                        break;
                    case CreateTableType.ForLock:
                        DropDictionary("LocksTable", transaction);
                        break;
                    case CreateTableType.Dictionary:
                        DropDictionary(tableName, transaction);
                        break;
                    case CreateTableType.ForRecordBackup:
                        // DropDictionary(string) maps "B_" plus the name through GetTableName.
                        DropDictionary("B_" + tableName, transaction);
                        break;
                }
            }
            catch { }

            return 1;
        }

        public int CreateDictionary(CreateTableType tableType)
        {
            return CreateDictionary(tableType, null, null, null);
        }

        public int CreateDictionary(CreateTableType tableType, string tableName)
        {
            return CreateDictionary(tableType, tableName, null, null);
        }

        /// <summary>
        /// Creates the tables for one type; errors are swallowed and 1 is returned in every case.
        /// Dictionary uses tableName as given, while ForRecordBackup maps "B_" plus it.
        /// </summary>
        public int CreateDictionary(CreateTableType tableType, string tableName, string tableName2, DatabaseTransaction transaction)
        {
            try
            {
                switch (tableType)
                {
                    case CreateTableType.ForReferences:
                        CreateDictionaryHelper("ReferencesTable", CreateTableType.ForReferences, transaction);
                        break;
                    case CreateTableType.ForReferencesBackup:
                        CreateDictionaryHelper("B_ReferencesTable", CreateTableType.ForReferencesBackup, transaction);
                        break;
                    case CreateTableType.ForXmlData:
                        CreateDictionaryHelper("XmlDataTable", CreateTableType.ForXmlData, transaction);
                        break;
                    case CreateTableType.ForXmlDataBackup:
                        CreateDictionaryHelper("B_XmlDataTable", CreateTableType.ForXmlDataBackup, transaction);
                        break;
                    case CreateTableType.ForFiles:
                        CreateDictionaryHelper("FilesTable", CreateTableType.ForFiles, transaction);
                        CreateDictionaryHelper("FileChecksumTable", CreateTableType.ForFileChecksum, transaction);
                        break;
                    case CreateTableType.ForTableBackup:
                        CreateDictionaryHelper("ConfigManagerBackupTable", CreateTableType.ForTableBackup, transaction);
                        break;
                    case CreateTableType.ForLock:
                        CreateDictionaryHelper("LocksTable", CreateTableType.ForLock, transaction);
                        break;
                    case CreateTableType.Dictionary:
                        CreateDictionaryHelper(tableName, CreateTableType.Dictionary, transaction);
                        break;
                    case CreateTableType.ForRecordBackup:
                        CreateDictionaryHelper(DatabaseUtil.GetTableName("B_" + tableName), CreateTableType.ForRecordBackup, transaction);
                        break;
                    case CreateTableType.ForTablesLinks:
                        {
                            // The links table name is derived from both table names; the backup
                            // variant below adds "B_" and maps again.
                            string resultTableName = DatabaseUtil.GetTablesLinksTableName(tableName, tableName2);
                            CreateDictionaryHelper(resultTableName, CreateTableType.ForTablesLinks, transaction);
                            break;
                        }
                    case CreateTableType.ForTablesLinksBackup:
                        {
                            string resultTableName = DatabaseUtil.GetTableName("B_" + DatabaseUtil.GetTablesLinksTableName(tableName, tableName2));
                            CreateDictionaryHelper(resultTableName, CreateTableType.ForTablesLinksBackup, transaction);
                            break;
                        }
                    case CreateTableType.ForTablesLinksNoConstraint:
                        {
                            string resultTableName = DatabaseUtil.GetTablesLinksTableName(tableName, tableName2);
                            CreateDictionaryHelper(resultTableName, CreateTableType.ForTablesLinksNoConstraint, transaction);
                            break;
                        }
                }
            }
            catch { }

            return 1;
        }

        /// <summary>
        /// The XML node's name is mapped here and again inside CreateDictionary(string).
        /// </summary>
        public int CreateDictionary(XmlNode nodeDictionary)
        {
            string resultTableName = DatabaseUtil.GetTableName(nodeDictionary.Name);
            return CreateDictionary(resultTableName);
        }

        /// <summary>
        /// Creates a dictionary table, its B_ backup table and the shared backup log table. Only
        /// the first result is returned.
        /// </summary>
        public int CreateDictionary(string tableName)
        {
            int res = CreateDictionaryHelper(DatabaseUtil.GetTableName(tableName), CreateTableType.Dictionary);
            CreateDictionaryHelper(DatabaseUtil.GetTableName("B_" + tableName), CreateTableType.ForRecordBackup);

            CreateDictionaryHelper("ConfigManagerBackupTable", CreateTableType.ForTableBackup);

            // Without blobs, or when not stored as XML, the tables for separate XML data are also
            // ensured.
            if (!IsWorkWithBlobs || !IsStoreAsXml)
            {
                TestTableExists("XmlDataTable", CreateTableType.ForXmlData);
                TestTableExists("B_XmlDataTable", CreateTableType.ForXmlDataBackup);
            }

            return res;
        }

        private int CreateDictionaryHelper(string tableName, CreateTableType tableType)
        {
            return CreateDictionaryHelper(tableName, tableType, Guid.Empty);
        }

        /// <summary>
        /// Runs the provider's create script for one table type, then its index scripts. Returns 0
        /// on success and 1 otherwise; failures are not thrown.
        /// </summary>
        private int CreateDictionaryHelper(string tableName, CreateTableType tableType, Guid parentTransaction)
        {
            // 0 is success and 1 is failure, the opposite of the usual bool-like convention.
            const int resultCodeSuccess = 0;
            const int resultCodeFail = 1;
            int res = resultCodeFail;

            // A connection of the current mode must exist; its driver name picks the provider
            // script set.
            string driver = IsUseConfigManagerServer ? connectionProxy.DriverName : connectionOdbc.DriverName;
            // Scripts are grouped by storage type: BLOB when IsWorkWithBlobs is true, else
            // VARCHAR.
            string storageType = IsWorkWithBlobs ? "BLOB" : "VARCHAR"; 
            string constraintTableName = DatabaseUtil.GetConstraintTableName(tableName);

            var rootScript = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(driver);
            if (rootScript != null)
            {
                try
                {
                    // First() throws when no section matches. The catch below then swallows it, so
                    // a missing script leaves the result at failure, and the index and fallback
                    // steps are skipped.
                    var node = rootScript.Elements().First(e =>
                    {
                        return e.Name == "CreateScripts" &&
                               e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                    });

                    XElement dictionaryNode = node.Elements().First(e =>
                    {
                        return e.Attribute("tableType") != null &&
                               e.Attribute("tableType").Value == tableType.ToString();
                    });

                    if (dictionaryNode != null)
                    {
                        // Placeholder {0} is the table name and {1} the constraint name from
                        // DatabaseUtil.
                        string cmd = String.Format(dictionaryNode.Value, tableName, constraintTableName);
                        // A failing CREATE, such as for a table that already exists, goes to the
                        // empty catch below, leaving 1 and skipping the index step.
                        Execute(cmd, parentTransaction);

                        res = resultCodeSuccess;
                    }
                    else if (!TryToCreateDictionary(tableName, tableType, parentTransaction))
                    {
                        Log.Write(String.Format(Messages.Get("ErrorNoDBCreateScriptFound"), driver));
                    }

                    // создать индекс
                    CreateDictionaryIndexHelper(tableName, tableType, parentTransaction);
                }
                catch
                {
                }
            }
            else
            {
                Log.Write(String.Format(Messages.Get("ErrorNoDBProviderFound"), driver));
            }

            // TestTableExists ignores this code; CreateDictionary(string) returns it.
            return res;
        }

        /// <summary>
        /// Rebuilds indexes for a dictionary and its backup table, and with
        /// xmlDataIndexAndBackupTable also for the backup log and XML data tables. Returns the main
        /// table's code only.
        /// </summary>
        public int CreateDictionaryIndex(string tableName, bool xmlDataIndexAndBackupTable, DatabaseTransaction transaction)
        {
            TestTableExists(tableName, CreateTableType.Dictionary, transaction);
            int res = CreateDictionaryIndexHelper(tableName, CreateTableType.Dictionary, transaction);

            TestTableExists(DatabaseUtil.GetTableName("B_" + tableName), CreateTableType.ForRecordBackup, transaction);
            CreateDictionaryIndexHelper(DatabaseUtil.GetTableName("B_" + tableName), 
                                                                 CreateTableType.ForRecordBackup, transaction);

            if (xmlDataIndexAndBackupTable)
            {
                TestTableExists("ConfigManagerBackupTable", CreateTableType.ForTableBackup, transaction);
                CreateDictionaryIndexHelper("ConfigManagerBackupTable", CreateTableType.ForTableBackup, transaction);
            }

            if (xmlDataIndexAndBackupTable)
            {
                TestTableExists("XmlDataTable", CreateTableType.ForXmlData, transaction);
                CreateDictionaryIndexHelper("XmlDataTable", CreateTableType.ForXmlData, transaction);

                TestTableExists("B_XmlDataTable", CreateTableType.ForXmlDataBackup, transaction);
                CreateDictionaryIndexHelper("B_XmlDataTable", CreateTableType.ForXmlDataBackup, transaction);
            }

            return res;
        }

        /// <summary>
        /// res |= combines the codes: with 0 for success and 1 for failure, 0 | 1 = 1, so the
        /// result is 1 if either step failed.
        /// </summary>
        public int CreateFileTableIndex()
        {
            TestTableExists("FilesTable", CreateTableType.ForFiles);
            int res = CreateDictionaryIndexHelper("FilesTable", CreateTableType.ForFiles);

            TestTableExists("FileChecksumTable", CreateTableType.ForFileChecksum);
            res |= CreateDictionaryIndexHelper("FileChecksumTable", CreateTableType.ForFileChecksum);

            return res;
        }

        /// <summary>
        /// Returns the code for LocksTable alone.
        /// </summary>
        public int CreateLocksTableIndex()
        {
            TestTableExists("LocksTable", CreateTableType.ForLock);
            return CreateDictionaryIndexHelper("LocksTable", CreateTableType.ForLock);
        }

        /// <summary>
        /// Codes are combined the same way as in CreateFileTableIndex.
        /// </summary>
        public int CreateReferenceTableIndex()
        {
            TestTableExists("ReferencesTable", CreateTableType.ForReferences);
            int res = CreateDictionaryIndexHelper("ReferencesTable", CreateTableType.ForReferences);

            TestTableExists("B_ReferencesTable", CreateTableType.ForReferencesBackup);
            res |= CreateDictionaryIndexHelper("B_ReferencesTable", CreateTableType.ForReferencesBackup);

            return res;
        }

        private int CreateDictionaryIndexHelper(string tableName, CreateTableType tableType)
        {
            return CreateDictionaryIndexHelper(tableName, tableType, Guid.Empty);
        }

        /// <summary>
        /// Drops old indexes and runs every statement of the provider's index script for one table
        /// type. Returns 0 once a script is found and 1 if no script or provider exists.
        /// </summary>
        private int CreateDictionaryIndexHelper(string tableName, CreateTableType tableType, Guid parentTransaction)
        {
            const int resultCodeSuccess = 0;
            const int resultCodeFail = 1;

            int res = resultCodeFail;
            string driver = IsUseConfigManagerServer ? connectionProxy.DriverName : connectionOdbc.DriverName;

            var rootScript = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(driver);
            if (rootScript != null)
            {
                try
                {
                    // First throws when the provider has no IndexScripts section; the catch below
                    // logs it and the result stays 1.
                    var node = rootScript.Elements().First(e =>
                    {
                        return e.Name == "IndexScripts";
                    });

                    XElement dictionaryNode = node.Elements().First(e =>
                    {
                        return e.Attribute("tableType") != null &&
                               e.Attribute("tableType").Value == tableType.ToString();
                    });

                    // This formatting only tests whether the script yields any text. The real
                    // commands are built again per sub-command below.
                    string cmd = String.Format(dictionaryNode.Value, tableName, tableName);

                    if (!String.IsNullOrEmpty(cmd))
                    {
                        // GetTableName is applied to the name again to form the index base name.
                        string indexName = DatabaseUtil.GetTableName(tableName);
                        // Index names get the suffix "_index" plus up to one digit, and the check
                        // keeps room for it within a 30-character limit. For example, a
                        // 28-character name gives 28 + 6 + 2 = 36, which is over 30, so the name
                        // is cut by 8 to 20 characters.
                        if (indexName.Length + "_index".Length + 2 > 30) // 30 - length of Oracle tables and indexes (for old versions)
                        {
                            // Only 8 characters are removed, whatever the excess. A name that
                            // starts above 38 characters is still longer than 30 after trimming.
                            indexName = indexName.Substring(0, indexName.Length - "_index".Length - 2);
                        }
                        {
                            // удалить предыдущие индексы

                            try
                            {
                                // Old indexes are dropped first, so the create scripts below do
                                // not fail on a name that already exists. A failed drop, such as
                                // when no index exists yet, is only logged at debug level.
                                string delCmd = String.Format("DROP INDEX {0}_index", indexName);
                                Execute(delCmd, parentTransaction);
                            }
                            catch
                            {
                                // -1 is logged as the statement result, with the connection id to
                                // tell connections apart.
                                Log.Write(String.Format("{0} ({1})", String.Format(Messages.Get("ExecutingSQLResult"), -1), ConnectionId), Log.LogLevel.Debug);
                            }
                            // Drops the numbered variants "_index0" to "_index3". This covers up
                            // to four sub-commands of an index script.
                            for (int k = 0; k < 4; k++)
                            {
                                try
                                {
                                    // Example: base name T gives T_index0, T_index1, T_index2 and
                                    // T_index3.
                                    string delCmd = String.Format("DROP INDEX {0}_index{1}", indexName, k);
                                    Execute(delCmd, parentTransaction);
                                }
                                catch
                                {
                                    Log.Write(String.Format("{0} ({1})", String.Format(Messages.Get("ExecutingSQLResult"), -1), ConnectionId), Log.LogLevel.Debug);
                                }
                            }
                        }
                        // An index script can hold several statements separated by '^'. Each one
                        // runs on its own, so one failure does not stop the others.
                        string[] subCmds = dictionaryNode.Value.Split(new char[] { '^' });
                        foreach (string dbCmd in subCmds)
                        {
                            // Here placeholder {0} is the shortened index name and {1} is the
                            // table name. The format call above used the table name for both.
                            cmd = String.Format(dbCmd, indexName, tableName);
                            try
                            {
                                Execute(cmd, parentTransaction);
                            }
                            catch
                            {
                                Log.Write(String.Format("{0} ({1})", String.Format(Messages.Get("ExecutingSQLResult"), -1), ConnectionId), Log.LogLevel.Debug);
                            }
                        }
                        // Success is reported once a script was found, even if some of its
                        // statements failed and were only logged.
                        res = resultCodeSuccess;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            else
            {
                Log.Write(String.Format(Messages.Get("ErrorNoDBProviderFound"), driver));
            }

            return res;
        }

        /// <summary>
        /// Runs the provider's update scripts for one table type, falling back to other providers'
        /// scripts when the current driver has none. Returns 0 if any script ran, else 1; errors
        /// are logged, not thrown.
        /// </summary>
        private int UpdateDictionaryHelper(string tableName, CreateTableType tableType, Guid parentTransaction)
        {
            const int resultCodeSuccess = 0;
            const int resultCodeFail = 1;

            int res = resultCodeFail;

            // The table is made to exist first, so the update scripts alter a table that is
            // present.
            TestTableExists(tableName, tableType, parentTransaction);

            string driver = IsUseConfigManagerServer ? connectionProxy.DriverName : connectionOdbc.DriverName;
            string storageType = IsWorkWithBlobs ? "BLOB" : "VARCHAR"; 
            string constraintTableName = DatabaseUtil.GetConstraintTableName(tableName);

            try
            {
                // 1. попробовать обновить на текущем бекенде
                var rootScript = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(driver);
                if (rootScript != null)
                {
                    try
                    {
                        // First throws when no UpdateScripts section matches the storage type; the
                        // error is logged and the result stays 1.
                        var node = rootScript.Elements().First(e =>
                        {
                            return e.Name == "UpdateScripts" && 
                                   e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                        });
                        var dictionaryNodes = node.Elements().Where(e =>
                        {
                            return e.Attribute("tableType") != null &&
                                   e.Attribute("tableType").Value == tableType.ToString();
                        }
                        ).ToList();

                        if (dictionaryNodes.Count != 0)
                        {
                            // Every update script for this table type is run. A statement that
                            // fails, often because its change is already applied, is skipped. One
                            // success is enough to report 0.
                            foreach (var dictionaryNode in dictionaryNodes)
                            {
                                // Placeholders are the table name and the constraint name from
                                // DatabaseUtil.
                                string cmd = String.Format(dictionaryNode.Value, tableName, constraintTableName);

                                // default 'res' value if no cmd is found
                                if (!String.IsNullOrEmpty(cmd))
                                {
                                    try
                                    {
                                        Execute(cmd, parentTransaction);
                                        res = resultCodeSuccess;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                else
                {
                    // Only when the current driver has no script set at all are the other
                    // providers' scripts tried.
                    Log.Write(String.Format(Messages.Get("ErrorNoDBProviderFound"), driver));

                    // 2. попробовать обновить на другом бекенде
                    var otherDbScripts = DatabaseUtil.dbScriptsContainer.GetScriptsExceptProviderName(driver);
                    if (otherDbScripts != null)
                    {
                        try
                        {
                            bool updated = false;
                            foreach (var otherDbScript in otherDbScripts)
                            {
                                // Once another provider's script succeeds, later providers are
                                // skipped, but the rest of that provider's scripts still run.
                                if (updated)
                                    break;
                                // A provider without a matching UpdateScripts section throws here,
                                // ending the loop through the catch below.
                                var node = otherDbScript.Elements().First(e =>
                                {
                                    return e.Name == "UpdateScripts" &&
                                           e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                                });
                                var dictionaryNodes = node.Elements().Where(e =>
                                {
                                    return e.Attribute("tableType") != null &&
                                           e.Attribute("tableType").Value == tableType.ToString();
                                }
                                ).ToList();

                                if (dictionaryNodes.Count != 0)
                                {
                                    foreach (var dictionaryNode in dictionaryNodes)
                                    {
                                        string cmd = String.Format(dictionaryNode.Value, tableName, constraintTableName);

                                        // default 'res' value if no cmd is found
                                        if (!String.IsNullOrEmpty(cmd))
                                        {
                                            try
                                            {
                                                Execute(cmd, parentTransaction);
                                                res = resultCodeSuccess;
                                                updated = true;

                                                // Each successful script from another provider is
                                                // logged with its text.
                                                Log.Write(String.Format(Messages.Get("TryToUpdateDBUsingScript"), cmd));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                            if (!updated)
                            {
                                Log.Write(String.Format(Messages.Get("ErrorNoDBUpdateScriptFound"),
                                                        IsUseConfigManagerServer
                                                            ? connectionProxy.DriverName
                                                            : connectionOdbc.DriverName));
                                // The exception is created only to be logged; it is not thrown.
                                ConfigManagerException ex =
                                    new ConfigManagerException(ConfigManagerExceptionIDs.NoSQLScriptForNonXmlColumns);
                                Log.Write(ex);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                    else
                    {
                        Log.Write(String.Format(Messages.Get("ErrorNoAnyDBProviderFound"), driver));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return res;
        }

        //tableType: Dictionary

        /// <summary>
        /// Создает или обновляет справочник
        /// </summary>
        /// <param name="transaction">Поддерживается только при подключении не через сервис (транзакция openedTransaction при подключении через сервис пока не выполняется)</param>
        /// <returns>список колонок, создание которых было неуспешным</returns>
        public List<string> UpdateDictionary(string dictionaryName, Dictionary<string, string> additionalColumns, UniqueList<Tuple<string, int, string>> columns, DatabaseTransaction transaction)
        {
            // The dictionary name is mapped before the table update.
            string tableName = DatabaseUtil.GetTableName(dictionaryName);
            // The DatabaseTransaction goes to a Guid parameter through its implicit conversion.
            UpdateDictionaryHelper(tableName, CreateTableType.Dictionary, transaction);

            List<string> result = new List<string>();

            // A temporary record carries the column names; only the keys of additionalColumns are
            // used by the scripts.
            ConfigDBRecord rec = new ConfigDBRecord { tableName = dictionaryName };
            if (additionalColumns != null)
            {
                foreach (var column in additionalColumns)
                {
                    rec.additionalColumns.Add(column.Key, column.Value);
                }
                UpdateDictionaryColumns(rec, transaction);
            }

            if (columns != null)
            {
                // Only failures from this step are returned; additional-column failures are not
                // reported.
                result = UpdateNonXmlDictionaryColumns(dictionaryName, columns, transaction);
            }

            return result;
        }

        private void UpdateDictionaryColumns(ConfigDBRecord rec, Guid parentTransaction)
        {
            // The main table first, then the backup table.
            UpdateDictionaryColumnsHelper(rec, parentTransaction);

            string tableName = rec.tableName;
            try
            {
                // Column changes are applied to the B_ backup table too, so backups can keep every
                // column. The name is restored in finally even if an update throws.
                rec.tableName = DatabaseUtil.GetTableName("B_" + rec.tableName);
                UpdateDictionaryColumnsHelper(rec, parentTransaction);
            }
            finally
            {
                rec.tableName = tableName;
            }
        }

        /// <summary>
        /// Adds each additional column of rec to rec.tableName using the first matching
        /// create-column script; every failure is ignored or logged.
        /// </summary>
        private void UpdateDictionaryColumnsHelper(ConfigDBRecord rec, Guid parentTransaction)
        {
            try
            {
                CreateTableType tableType = CreateTableType.Dictionary;

                // TestTableExists runs with the name as given, not mapped.
                TestTableExists(rec.tableName, tableType, parentTransaction);

                string driver = IsUseConfigManagerServer ? connectionProxy.DriverName : connectionOdbc.DriverName;
                string storageType = IsWorkWithBlobs ? "BLOB" : "VARCHAR"; 

                var rootScript = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(driver);
                if (rootScript != null)
                {
                    try
                    {
                        var node = rootScript.Elements().First(e =>
                        {
                            return e.Name == "CreateColumnScripts" && 
                                   e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                        });
                        var dictionaryNodes = node.Elements().Where(e =>
                        {
                            return e.Attribute("tableType") != null && 
                                   e.Attribute("tableType").Value == tableType.ToString();
                        }
                        ).ToList();

                        if (dictionaryNodes.Count != 0)
                        {
                            // Column names are mapped through GetColumnName before use.
                            List<String> columnNames = new List<string>(rec.additionalColumns.Count);
                            foreach (KeyValuePair<string, string> kvp in rec.additionalColumns)
                            {
                                columnNames.Add(DatabaseUtil.GetColumnName(kvp.Key));
                            }

                            foreach (string columnName in columnNames)
                            {
                                // Only the first column script for the table type is used, with
                                // {0} the table name and {1} the column name. Failures, such as an
                                // existing column, are ignored.
                                string cmd = String.Format(dictionaryNodes[0].Value, rec.tableName, columnName);

                                if (!String.IsNullOrEmpty(cmd))
                                {
                                    try
                                    {
                                        Execute(cmd, parentTransaction);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                else
                {
                    Log.Write(String.Format(Messages.Get("ErrorNoDBProviderFound"), driver));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Failed names from both tables are joined, so a column failing on both appears twice.
        /// </summary>
        private List<string> UpdateNonXmlDictionaryColumns(string tableName, UniqueList<Tuple<string, int, string>> columns, Guid parentTransaction)
        {
            List<string> result = new List<string>(UpdateNonXmlDictionaryColumnsHelper(tableName, columns, parentTransaction));

            // The backup name is built from the raw name and mapped again inside the helper.
            tableName = DatabaseUtil.GetTableName("B_" + tableName);
            result.AddRange(UpdateNonXmlDictionaryColumnsHelper(tableName, columns, parentTransaction));

            return result;
        }

        private List<string> UpdateNonXmlDictionaryColumnsHelper(string tableName, UniqueList<Tuple<string, int, string>> columns, Guid parentTransaction)
        {
            List<string> result = new List<string>();
            try
            {
                // Mapped here, so a backup name from the caller is mapped a second time.
                tableName = DatabaseUtil.GetTableName(tableName);
                CreateTableType tableType = CreateTableType.Dictionary;

                TestTableExists(tableName, tableType, parentTransaction);

                string driver = IsUseConfigManagerServer ? connectionProxy.DriverName : connectionOdbc.DriverName;
                string storageType = IsWorkWithBlobs ? "BLOB" : "VARCHAR"; 

                var rootScript = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(driver);
                if (rootScript != null)
                {
                    try
                    {
                        // For each column the create script runs first and the alter script
                        // second; create failures are ignored, and only a failed alter marks the
                        // column.
                        foreach (var column in columns)
                        {
                            List<XElement> dictionaryNodes;
                            // A length of Int32.MaxValue asks for a long-text column, which uses
                            // its own script section.
                            if (column.Item2 == Int32.MaxValue)
                            {
                                var node = rootScript.Elements().First(e =>
                                {
                                    return e.Name == "CreateNonXmlLongColumnScripts" && 
                                           e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                                });
                                dictionaryNodes = node.Elements().Where(e =>
                                {
                                    return e.Attribute("tableType") != null && 
                                           e.Attribute("tableType").Value == tableType.ToString();
                                }
                                ).ToList();
                            }
                            else
                            {
                                var node = rootScript.Elements().First(e =>
                                {
                                    return e.Name == "CreateNonXmlColumnScripts" &&
                                           e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                                });
                                dictionaryNodes = node.Elements().Where(e =>
                                {
                                    return e.Attribute("tableType") != null &&
                                           e.Attribute("tableType").Value == tableType.ToString();
                                }
                                ).ToList();
                            }

                            if (dictionaryNodes.Count != 0)
                            {
                                // The placeholders are: {0} table, {1} column, {2} length and {3}
                                // default value, SQL-escaped.
                                string cmd = String.Format(dictionaryNodes[0].Value, tableName, DatabaseUtil.GetColumnName(column.Item1), column.Item2, DatabaseUtil.EscapeSQLString(column.Item3));

                                if (!String.IsNullOrEmpty(cmd))
                                {
                                    try
                                    {
                                        Execute(cmd, parentTransaction);
                                    }
                                    catch { }
                                }
                            }

                            {
                                // The update-script section is looked up for every column,
                                // whichever create section was used.
                                var node = rootScript.Elements().First(e =>
                                {
                                    return e.Name == "UpdateNonXmlColumnScripts" &&
                                           e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                                });
                                dictionaryNodes = node.Elements().Where(e =>
                                {
                                    return e.Attribute("tableType") != null && 
                                           e.Attribute("tableType").Value == tableType.ToString();
                                }
                                ).ToList();
                            }
                            if (dictionaryNodes.Count != 0)
                            {
                                // Oracle uses MODIFY and the others ALTER COLUMN. An unbounded
                                // length is written as 2000 in the alter statement. Only a failed
                                // alter marks the column as failed.
                                string cmd = String.Format(dictionaryNodes[0].Value, tableName, IsOracle ? "MODIFY" : "ALTER COLUMN" , DatabaseUtil.GetColumnName(column.Item1), column.Item2 == Int32.MaxValue ? DatabaseUtil.MaxVarCharPart : column.Item2); //ALTER COLUMN для самой новой ораклы
                                if (!String.IsNullOrEmpty(cmd))
                                {
                                    try
                                    {
                                        Execute(cmd, parentTransaction);
                                    }
                                    catch
                                    {
                                        result.Add(DatabaseUtil.GetColumnName(column.Item1));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                        // If a script section is missing, every requested column counts as failed.
                        result.AddRange(columns.Select(column => column.Item1));
                    }
                }
                else
                {
                    Log.Write(String.Format(Messages.Get("ErrorNoDBProviderFound"), driver));
                    // Without a provider script set, every column is reported as failed.
                    result.AddRange(columns.Select(column => column.Item1));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                // Any other error also reports every column as failed.
                result.AddRange(columns.Select(column => column.Item1));
            }
            return result;
        }

        /// <summary>
        /// Создать или модифицировать таблицу линков
        /// </summary>
        /// <param name="tableName1">имя первой таблицы</param>
        /// <param name="tableName2">имя второй таблицы</param>
        /// <param name="needConstraint"></param>
        /// <param name="parentTransaction"></param>
        public void UpdateTablesLinksTable(string tableName1, string tableName2, bool needConstraint, Guid parentTransaction)
        {
            // needConstraint picks the script type for the links table; the backup table uses
            // ForTablesLinksBackup either way.
            string resultTableName = DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2);
            UpdateDictionaryHelper(resultTableName, needConstraint ? CreateTableType.ForTablesLinks : CreateTableType.ForTablesLinksNoConstraint, parentTransaction);

            resultTableName = DatabaseUtil.GetTableName("B_" + DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2));
            UpdateDictionaryHelper(resultTableName, CreateTableType.ForTablesLinksBackup, parentTransaction);
        }

        /// <summary>
        /// Tries each provider's create script in turn and returns true when one runs.
        /// </summary>
        private bool TryToCreateDictionary(string tableName, CreateTableType tableType, Guid parentTransaction)
        {
            bool res = false;

            string constraintTableName = DatabaseUtil.GetConstraintTableName(tableName);
            string storageType = IsWorkWithBlobs ? "BLOB" : "VARCHAR"; 

            // The list includes the current provider as well as all others.
            var rootScripts = DatabaseUtil.dbScriptsContainer.ScriptList;
            foreach (var rootScript in rootScripts)
            {
                // Every script element is expected to carry an odbcDriver attribute; it is read
                // only for the log message.
                string scriptDriverName = rootScript.Attribute("odbcDriver").Value;
                // Every provider's create script is tried in turn, and the loop stops at the first
                // that runs. First() throws when a provider has no matching section, which ends
                // the loop.
                var node = rootScript.Elements().First(e =>
                {
                    return e.Name == "CreateScripts" && 
                           e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType;
                });
                var dictionaryNodes = node.Elements();
                XElement dictionaryNode = dictionaryNodes.First(e =>
                {
                    return e.Attribute("tableType") != null && 
                           e.Attribute("tableType").Value == tableType.ToString();
                }
                );

                if (dictionaryNode != null)
                {
                    string cmd = String.Format(dictionaryNode.Value, tableName, constraintTableName);
                    try
                    {
                        Execute(cmd, parentTransaction);
                        res = true;

                        Log.Write(String.Format(Messages.Get("TryToCreateDBUsingScript"), scriptDriverName));
                    }
                    catch { }

                    if (res)
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// Uses no parent transaction.
        /// </summary>
        public void TestTableExists(string tableName, CreateTableType tableType)
        {
            TestTableExists(tableName, tableType, Guid.Empty);
        }

        /// <summary>
        /// Если таблица не существует, она создаётся
        /// </summary>
        /// <param name="tableName"></param>
        public void TestTableExists(string tableName, CreateTableType tableType, Guid parentTransaction)
        {
            // при работе через сервис для ускорения сделать одновременную проверку в таблице и сервере 
            if (IsUseConfigManagerServer)
            {
                // In server mode a cached flag skips even the server call.
                if (testDictionaryFlag.Contains(tableName))
                    return;
                // When the server reports the table, the related tables of that type are marked
                // present too, without checking them here.
                if (connectionProxy.TestTableExists(tableName, tableType, parentTransaction))
                {
                    testDictionaryFlag.Add(tableName);
                    if (tableType == CreateTableType.Dictionary)
                    {
                        testDictionaryFlag.Add("XmlDataTable");
                        testDictionaryFlag.Add("B_XmlDataTable");
                        testDictionaryFlag.Add("ConfigManagerBackupTable");
                        string resultTableName = DatabaseUtil.GetTableName("B_" + tableName);
                        testDictionaryFlag.Add(resultTableName);
                    }
                    else if (tableType == CreateTableType.ForReferences)
                    {
                        testDictionaryFlag.Add("B_ReferencesTable");
                    }
                    // If the server says no, the local path below runs: counts go through the
                    // proxy and creation uses the local scripts.
                    return;
                }
            }
            
            if (!testDictionaryFlag.Contains(tableName))
            {
                // A record count of -1 means the table cannot be queried, so it is treated as
                // missing and created.
                if (GetNumberOfRecords(tableName, parentTransaction) == -1)
                {
                    // Failures inside the script step are swallowed by CreateDictionaryHelper, so
                    // a failed create does not throw here.
                    CreateDictionaryHelper(tableName, tableType, parentTransaction);
                }
                // дополнительные таблицы в случае таблицы-справочника
                if (tableType == CreateTableType.Dictionary && !testDictionaryFlag.Contains("XmlDataTable"))
                {
                    // The XML data tables are ensured on the first Dictionary check whatever
                    // IsWorkWithBlobs says.
                    if (GetNumberOfRecords("XmlDataTable", parentTransaction) == -1)
                    {
                        CreateDictionaryHelper("XmlDataTable", CreateTableType.ForXmlData, parentTransaction);
                    }
                    testDictionaryFlag.Add("XmlDataTable");
                    if (!testDictionaryFlag.Contains("B_XmlDataTable"))
                    {
                        if (GetNumberOfRecords("B_XmlDataTable", parentTransaction) == -1)
                        {
                            CreateDictionaryHelper("B_XmlDataTable", CreateTableType.ForXmlDataBackup, parentTransaction);
                        }
                        testDictionaryFlag.Add("B_XmlDataTable");
                    }
                }
                // The flag is set even if creation failed. Later calls skip this table until the
                // flags are cleared by Close, DropDictionary or RemoveFromTestTableExists.
                testDictionaryFlag.Add(tableName);

                if (tableType == CreateTableType.Dictionary)
                {
                    //таблица backup
                    var backupTableName = DatabaseUtil.GetTableName("B_" + tableName);
                    // Example: a first check of "Orders" as Dictionary also ensures "B_Orders"
                    // mapped through GetTableName, and the backup log table, each only once per
                    // connection.
                    if (!testDictionaryFlag.Contains(backupTableName))
                    {
                        if (GetNumberOfRecords(backupTableName, parentTransaction) == -1)
                        {
                            CreateDictionaryHelper(backupTableName, CreateTableType.ForRecordBackup, parentTransaction);
                        }
                        testDictionaryFlag.Add(backupTableName);
                    }
                    //Журнал изменений для бекапа
                    if (!testDictionaryFlag.Contains("ConfigManagerBackupTable"))
                    {
                        if (GetNumberOfRecords("ConfigManagerBackupTable", parentTransaction) == -1)
                        {
                            CreateDictionaryHelper("ConfigManagerBackupTable", CreateTableType.ForTableBackup, parentTransaction);
                        }
                        testDictionaryFlag.Add("ConfigManagerBackupTable");
                    }
                }
                else if (tableType == CreateTableType.ForReferences)
                {
                    //таблица backup
                    if (!testDictionaryFlag.Contains("B_ReferencesTable"))
                    {
                        // The ForReferences check also ensures B_ReferencesTable.
                        if (GetNumberOfRecords("B_ReferencesTable", parentTransaction) == -1)
                        {
                            CreateDictionaryHelper("B_ReferencesTable", CreateTableType.ForReferencesBackup, parentTransaction);
                        }
                        testDictionaryFlag.Add("B_ReferencesTable");
                    }
                }
            }
        }

        /// <summary>
        /// Maps the name and deletes every row; errors are swallowed and 0 is returned either way.
        /// </summary>
        public int RemoveAllFromDictionary(string tableName, DatabaseTransaction transaction)
        {
            try
            {
                string resultTableName = DatabaseUtil.GetTableName(tableName);

                string cmd = String.Format("DELETE FROM {0}", resultTableName);

                Execute(cmd, transaction);
            }
            catch
            { }

            return 0;
        }

        public void RemoveFromTestTableExists(string table)
        {
            // A null or empty name clears every cached flag, both here and on the server.
            if (string.IsNullOrEmpty(table))
                testDictionaryFlag.Clear();
            else
                testDictionaryFlag.Remove(table);

            // The server cache is cleared with the same argument, null or empty included.
            if (IsUseConfigManagerServer)
                connectionProxy.RemoveFromTestTableExists(table, Guid.Empty);
        }

        #endregion
    }
}
