namespace Lanlara.LogRoute
{
    /// <summary>
    /// Коды ошибок
    /// </summary>
    /// <remarks>Any additional error messages should start with %ErrorLog%.</remarks>
    public enum ConfigManagerExceptionIDs
    {
        ///<summary>
        /// Timeout
        ///</summary>
        CommunicationTimeout = 10066,
        ///<summary>
        /// Socket error: %s
        ///</summary>
        CommunicationSocketError = 10196,

        ///<summary>
        /// RS-232 port error: %s
        ///</summary>
        CommunicationRS232PortError = 10203,

        ///<summary>
        /// Limit on the number of database connections exceeded
        ///</summary>
        LimitDatabaseConnectionsError = 10039,

        ///<summary>
        /// XML file reading error
        ///</summary>
        ConfigurationReadError = 10076,

        ///<summary>
        /// Incorrect Configuration Manager settings
        ///</summary>
        ConfigurationAppError = 10111,

        ///<summary>
        /// Incorrect Configuration Manager settings. There is no REMOTE node in the risk control section
        ///</summary>
        ConfigurationNetError = 10194,

        ///<summary>
        /// Database empty
        ///</summary>
        DatabaseNoDatasetError = 10040,

        ///<summary>
        /// Data source error: %s
        ///</summary>
        DatabaseDSNError = 10041,

        ///<summary>
        /// Database connection error
        ///</summary>
        DatabaseConnectError = 10042,

        ///<summary>
        /// Database opening error: %s
        ///</summary>
        /// <remarks>Все сообщения об ошибках БД можно отправлять с %ErrorLog%</remarks>
        DatabaseOpenError = 10043,

        ///<summary>
        /// SQL command execution error: %s
        ///</summary>
        DatabaseExecuteError = 10048,

        ///<summary>
        /// Incorrect table named %s
        ///</summary>
        DatabaseTableError = 10058,

        /// <summary>
        /// ID constraint violation
        /// </summary>
        DatabaseDuplicateError = 20000,

        ///<summary>
        /// Parameters date file open error
        ///</summary>
        ParametersOpenFileError = 10068,

        ///<summary>
        /// Parameters file reading error
        ///</summary>
        ParametersReadFileError = 10069,

        ///<summary>
        /// Invalid parameter %s
        ///</summary>
        ParametersInvalidID = 10071,

        ///<summary>
        /// The user interrupted the parameters loading operation
        ///</summary>
        ParametersUserBreak = 10072,

        /// <summary>
        /// The words are not equal
        /// </summary>
        ParametersMismatch = 10073,

        // Names the callers across the tree use: the same errors as above under other names, and new ones
        MaxConnectionNumError = LimitDatabaseConnectionsError,
        MaximumConnectionsExceeded = LimitDatabaseConnectionsError,
        DSNNotFound = DatabaseDSNError,
        CanNotInducingODBCDataSource = DatabaseDSNError,
        ErrorConnectionDB = DatabaseConnectError,
        OpenDatabaseFailed = DatabaseOpenError,
        ExecuteCommandFailed = DatabaseExecuteError,
        GetDataFailed = DatabaseNoDatasetError,
        RecordWithIdentityAlreadyExists = DatabaseDuplicateError,
        ERROR_CONFIGMANAGER_DB_DUPLICATE_IDENTITY_STRING_FIELD = DatabaseDuplicateError,
        NoSQLScriptForNonXmlColumns = 10301,
        ManifestNotFound = 10302,
        NoParamsForTerminal = 10303,
        PublishSettingsError = 10304,
        ConfigManagerException_PublishPropsDirectoryNotSet = 10305,
        SerialNumberMismatch = 10306,
    }
}
