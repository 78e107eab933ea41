using System;
using System.Collections.Generic;
using System.Data.Odbc;
using Lanlara.Xml;

namespace Lanlara.DB
{
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        #region " Types and Enums"

        /// <summary>
        /// Results of opening a database connection
        /// </summary>
        public enum OpenDBErrors
        {
            /// <summary>
            /// Unknown error
            /// </summary>
            UnknownError = 0,
            /// <summary>
            /// DSN is opened successfully
            /// </summary>
            OK,
            /// <summary>
            /// Attempt to open connection to DSN (even DSN-less) still failed. 
            /// It's means that the limit of connections to the MS Access file is exceeded.
            /// </summary>
            MaxConnectionsExceeded,
            /// <summary>
            /// DSN or driver was not found at all.
            /// </summary>
            DSNNotFound
        }

        /// <summary>
        /// Flags of weekdays
        /// </summary>
        [Flags]
        public enum WeekDays
        {
            /// <summary>
            /// Each day is a distinct bit, so days combine with bitwise OR; Monday | Friday gives
            /// 17. None is zero and means no day is set.
            /// </summary>
            None = 0,
            Monday = 1,
            Tuesday = 2,
            Wednesday = 4,
            Thursday = 8,
            Friday = 16,
            Saturday = 32,
            Sunday = 64
        }

        /// <summary>
        /// Says when a database update is run: on the first client run, on the first server run, or
        /// on demand.
        /// </summary>
        public enum UpdateDatabaseMethodType
        {
            OnFirstRunClient,
            OnFirstRunServer,
            ManualRun,
            Direct
        }
        #endregion

        #region " Events & Delegates "

        public enum DatabaseConnectionEvents
        {
            HeartBeat,
            RecordChanged,
            RecordAdded,
            RecordRemoved,
            RecordChangedEx,
            RecordAddedEx,
            RecordRemovedEx,
            SendEventFromPlugin
        }

        private class FireEventHandlerInfo
        {
            public DatabaseConnection databaseConnectionObject;
            /// <summary>
            /// Carries the event kind paired with a Guid and an object argument for that event.
            /// </summary>
            public Pair<DatabaseConnectionEvents, Pair<Guid, object>> eventInfo;
        }
        
        private class FireEventDelegateHandlerInfo
        {
            public DatabaseConnection databaseConnectionObject;
            public DatabaseConnectionEvents dbEvent;
            public Guid clientId;
            public Delegate function;
            /// <summary>
            /// Kept next to clientId so the handler can be invoked under one id while it is
            /// registered under another.
            /// </summary>
            public Guid realClientId;            
            public object arguments;
        }

        private class FireChangeEventHandlerInfo
        {
            public DatabaseConnection databaseConnectionObject;
            /// <summary>
            /// One entry per changed record, so several changes are delivered together in a single
            /// call.
            /// </summary>
            public List<RecordChangedHandlerArgs> eventsInfo;
        }

        public delegate void HeartBeatHandler(object arg);
        /// <summary>
        /// Receives the whole batch of extended change details in one list, not one call per
        /// record.
        /// </summary>
        public delegate void RecordsChangedExHandler(List<RecordChangedExHandlerArgs> args);
        #endregion

        #region " connections array class "

        private class ConnectionInfo
        {
            /// <summary>
            /// ODBC database connection instance
            /// </summary>
            public OdbcConnection connection;
            /// <summary>
            /// Indicates whether the current connection reads / writes bytes (images, Office documents)
            /// </summary>
            public bool isWorkWithBlobs;
            /// <summary>
            /// Holds the hash of the connection string rather than the string itself, so
            /// connections can be compared by that value.
            /// </summary>
            public int connectionStringHash;
            public string dsnName;
            public Guid selfGuid;

            /// <summary>
            /// Storage format flags for this connection, kept with the schema and version that
            /// apply to it.
            /// </summary>
            public bool isStoreAsXml;  
            public bool isSaveBothXmlNonXml;  
            public System.Xml.Schema.XmlSchema schema;
            public Version version;
        }
        #endregion
    }
}
