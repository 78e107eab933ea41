/*
 * Declares the enumerations of the Lanlara.DB namespace: the database kind, the kinds of table a
 * create request can name, dictionary sort orders and the actions taken on a record.
 */
namespace Lanlara.DB
{
    /// <summary>
    /// Each member has an explicit value, so adding or reordering members does not shift the
    /// integers of existing ones.
    /// </summary>
    public enum DatabaseType
    {
        Xml = 0,
		NonXml = 1
    }

    public enum CreateTableType
    {
        Dictionary = 0,
        ForFiles = 1,
        ForLock = 2,
        ForFileChecksum = 3,
        ForXmlData = 4,
        ForTableBackup = 5,
        ForRecordBackup = 6,
        ForXmlDataBackup = 7,
        ForReferences = 8,
        ForReferencesBackup = 9,
        ForTablesLinks = 10,
        ForTablesLinksBackup = 11,
        ForTablesLinksNoConstraint = 12,
    }

    public enum DictionarySortType
    {
        SortByIdAsc = 0,
        SortByIdDesc = 1,
        SortByCreationDateOldFirst = 2,
        SortByCreationDateNewFirst = 3,
        SortByIdentityAsc = 4,
        SortByIdentityDesc = 5,
        SortByModificationDateOldFirst = 6,
        SortByModificationDateNewFirst = 7,
        None = 8,
        Default = 9,
        Tree = 10,
        Date = 11,
        DisabledRecordsFirst = 12
    }

    public enum ActionRecordType
    {
        Delete = 0,
        Modify = 1
    };
}
