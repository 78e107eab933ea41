/*
 * Keeps the configuration tool's user accounts, groups, per-group scheme rights and audit log as
 * nodes of one schema-validated XML document. That document is stored in a database when a
 * DatabaseWrapper was given, and otherwise in an XML file in the program folder. Load builds the
 * document, then LoadHelper wraps its child nodes in the users and groups dictionaries, removes
 * duplicate nodes and enforces the administrator rules; in security-officer mode Load also creates
 * the officer group or trims it to a fixed size. Login and LoginAs check credentials, set the
 * current user and group and pull that group's rights through LoadRightsForGroup. Changing calls
 * lock the document, edit both the dictionaries and the XML nodes, and write an audit entry
 * through AddToLog, while Save persists to whichever store is in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster
{
    public class ConfigManagerSecurity
    {
        #region Node names
        /// <summary>
        /// Names of the four child elements of the document root; LoadFromDB skips the logs and
        /// rights elements when loading from the database, because LoadLog and LoadRightsForGroup
        /// fill those on demand.
        /// </summary>
        private const string GROUPS_NODE = "ConfigManagerUserGroups";
        private const string USERS_NODE = "ConfigManagerUsers";
        private const string LOGS_NODE = "ConfigManagerUserLogs";
        private const string RIGHTS_NODE = "ConfigManagerSchemeRights";

        /// <summary>
        /// Default password lifetime in days, handed to the ChangePassword dialog when a login
        /// finds an expired or first-time password.
        /// </summary>
        public const int DefaultMaxDays = 30;
        /// <summary>
        /// Flag names looked up in the database schema's flags attribute by LoadFromDB; in file
        /// mode the matching properties are not set by this class.
        /// </summary>
        public const string LoggingNeededFlagName = "LoggingNeeded";
        public const string AllowSecurityOfficiersFlagName = "AllowSecurityOfficiers";
        #endregion
        /// <summary>
        /// Exact size Load forces the security-officer group to: members from index 2 on are
        /// removed, and any missing slots are filled by prompting for new accounts.
        /// </summary>
        private const int SecurityOfficiersCount = 2;

        /// <summary>
        /// Appended directly to Util.GetProgramFolder(), so that folder string is expected to end
        /// with a path separator.
        /// </summary>
        private const string configManagerSecurityFileName = "ConfigManagerSecurity.xml";

        /// <summary>
        /// Keyed by login, and each key must equal the wrapped user's Login; ChangeUserName removes
        /// and re-adds the entry so the key follows a rename.
        /// </summary>
        private readonly Dictionary<string, ConfigManagerUser> users = new Dictionary<string, ConfigManagerUser>();
        /// <summary>
        /// Keyed by group name; ChangeGroupName re-keys it the same way as users are re-keyed on a
        /// rename.
        /// </summary>
        private readonly Dictionary<string, ConfigManagerUserGroup> groups = new Dictionary<string, ConfigManagerUserGroup>();
        /// <summary>
        /// Wrapper objects for the nodes currently under logsNode; it is emptied whenever those
        /// nodes are removed and rebuilt by LoadLog.
        /// </summary>
        private readonly List<ConfigManagerUserLog> logs = new List<ConfigManagerUserLog>();

        /// <summary>
        /// Login text pre-filled in the officer dialog for slot i; a slot beyond the array gets an
        /// empty string.
        /// </summary>
        private readonly string[] predefinedSecurityOfficiersNames = { "LSO", "RSO" };

        /// <summary>
        /// Anchors of the log records written during this run; ClearSessionLogsInDatabase deletes
        /// exactly these records from the database, and ClearSessionLogs forgets them.
        /// </summary>
        private readonly List<CAnchor> logsDuringSession = new List<CAnchor>();

        /// <summary>
        /// Replaced by every LoadFromDB and LoadFromFile call, including the file reload inside
        /// LoadLog, so wrappers built before a reload may point into an earlier document.
        /// </summary>
        private XmlWithSchemaDocument doc;
        private XmlNodeCM groupsNode;
        private XmlNodeCM usersNode;
        private XmlNodeCM logsNode;
        internal XmlNodeCM rightsNode;

        /// <summary>
        /// Schema of the rights container and of its first child element; GetRightFromDB uses them
        /// to read database rows back into right nodes.
        /// </summary>
        internal XmlSchemaElement rightsNodeSchema;
        internal XmlSchemaElement rightNodeSchema;

        /// <summary>
        /// Assign through the CurrentUser property instead of this field, because its setter also
        /// passes the login on to the database wrapper.
        /// </summary>
        private ConfigManagerUser currentUser;
        private ConfigManagerUserGroup currentUserGroup;

        /// <summary>
        /// A null value selects file mode everywhere in this class: Load, Save, SaveLogs, LoadLog
        /// and LoadRightsForGroup all branch on it.
        /// </summary>
        private DatabaseWrapper database;

        /// <summary>
        /// Right paths queued by MarkRightForDelete; RemoveMarkedRightsFromDB processes them during
        /// SaveToDB, and ClearRightsHelper discards them when rights are reloaded.
        /// </summary>
        private readonly UniqueList<string> rightsForDelete = new UniqueList<string>();

        /// <summary>
        /// Only stores the connection; Load must run before any other member, since doc and the
        /// node fields stay null until then.
        /// </summary>
        public ConfigManagerSecurity(DatabaseWrapper db)
        {
            database = db;
        }

        /// <summary>
        /// Clears both dictionaries first so a reload does not merge with the old objects. After a
        /// successful load it seeds defaults on a first run and, in officer mode, adjusts the
        /// officer group; if the load fails, none of that runs.
        /// </summary>
        public bool Load(out string resString)
        {
            groups.Clear();
            users.Clear();

            // Preset to the generic error text; in file mode this is the only message the caller
            // gets, while LoadFromDB may replace it with a more specific one.
            resString = Messages.Get("ErrorLoadingUsers");

            bool res = database != null ? LoadFromDB(ref resString) : LoadFromFile(Util.GetProgramFolder() + configManagerSecurityFileName);

            if (res)
            {
                // No groups at all means first use; without officer mode an administrator group is
                // created and, if there are also no users, a first administrator is demanded.
                if (groups.Count == 0)
                {
                    LoadHelper();

                    if (!AllowSecurityOfficiers)
                    {
                        // AddGroup returns null only when the name is already taken, which cannot
                        // happen here because the groups dictionary is empty.
                        ConfigManagerUserGroup gr = AddGroup("Administrators");
                        gr.IsAdminGroup = true;

                        if (users.Count == 0)
                        {
                            NewUserDialog newUserDlg = new NewUserDialog();
                            // The same dialog is shown again until it returns OK with a non-empty
                            // login, so the first administrator cannot be skipped by cancelling.
                            while (newUserDlg.ShowDialog() != DialogResult.OK || String.IsNullOrEmpty(newUserDlg.Login))
                            {
                                MessagesGUI.DisplayError(Messages.Get("AtLeastOneAdminRequired"));
                            }

                            // The users dictionary is empty on this path, so AddUser creates the
                            // account instead of returning null.
                            ConfigManagerUser us = AddUser(newUserDlg.Login);

                            us.AllowEmptyPassword = newUserDlg.AllowEmptyPassword;
                            us.AllowChangePassword = newUserDlg.AllowChangePassword;
                            us.Password = newUserDlg.Password;
                            us.PasswordNeverExpired = newUserDlg.PasswordNeverExpired;
                            gr.AddUser(us);
                        }

                        // Saves the new group even when users already existed and no account was
                        // added to it.
                        Save();
                    }
                }

                if (AllowSecurityOfficiers)
                {
                    bool needsFlush = false;

                    // создадим группу офицеров безопасности при необходимости
                    ConfigManagerUserGroup gr = GetSecurityOfficiersGroup();
                    // Creates the officer group with both the admin and officer flags when it is
                    // missing, and marks the document for saving.
                    if (gr == null)
                    {
                        gr = AddGroup("SecurityOfficiers");
                        gr.IsAdminGroup = true;
                        gr.IsSecurityOfficierGroup = true;
                        needsFlush = true;
                    }

                    // удалим лишних офицеров безопасности
                    List<string> usersToRemove = new List<string>();
                    // Collects every member past the first two; for example, with three officers,
                    // the one at index 2 is removed and the first two stay.
                    for (int i = SecurityOfficiersCount; i < gr.Users.Length; i++)
                    {
                        ConfigManagerUser user = gr.Users[i];
                        usersToRemove.Add(user.Login);
                        needsFlush = true;
                    }

                    // Removal runs after the scan so the loop over gr.Users is not affected by the
                    // removals; each RemoveUser also writes an audit entry.
                    if (usersToRemove.Count > 0)
                    {
                        foreach (string user in usersToRemove)
                        {
                            RemoveUser(user);
                        }
                        usersToRemove.Clear();
                    }

                    // добавим офицеров безопасности при необходимости
                    if (gr.Users.Length < SecurityOfficiersCount)
                    {
                        // Prompts once for each empty slot; with no officers yet, dialogs appear
                        // for i = 0 and i = 1, pre-filled with the two predefined names.
                        for (int i = gr.Users.Length; i < SecurityOfficiersCount; i++)
                        {
                            // The slot number is formatted zero-based into the prompt text.
                            string message = String.Format(Messages.Get("AddSecurityOfficierNumber"), i);
                            NewUserDialog newOfficierDialog = new NewUserDialog(message, i < predefinedSecurityOfficiersNames.Length ? predefinedSecurityOfficiersNames[i] : "", null);
                            while (newOfficierDialog.ShowDialog() != DialogResult.OK || String.IsNullOrEmpty(newOfficierDialog.Login))
                            {
                                MessagesGUI.DisplayError(Messages.Get("AtLeastOneAdminRequired"));
                            }

                            ConfigManagerUser us = AddUser(newOfficierDialog.Login);
                            // AddUser returns null when the login already belongs to another
                            // account; in that case nothing is added for this slot and the loop
                            // moves on.
                            if (us != null)
                            {
                                us.AllowEmptyPassword = newOfficierDialog.AllowEmptyPassword;
                                us.AllowChangePassword = newOfficierDialog.AllowChangePassword;
                                us.Password = newOfficierDialog.Password;
                                us.PasswordNeverExpired = newOfficierDialog.PasswordNeverExpired;

                                gr.AddUser(us);

                                // Officer accounts created here start unblocked regardless of the
                                // account defaults.
                                us.Blocked = false;
                                needsFlush = true;
                            }
                        }
                    }

                    // Writes only when the officer group was created, trimmed or filled.
                    if (needsFlush)
                    {
                        Save();
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Load builds new user and group objects, so the current user and group are re-pointed to
        /// the new instances by key and the group's rights are loaded again; if the key has gone,
        /// the old objects are kept.
        /// </summary>
        public bool Reload(out string resString)
        {
            bool res = Load(out resString);

            if (currentUserGroup != null && groups.ContainsKey(currentUserGroup.Name))
            {
                currentUserGroup = groups[currentUserGroup.Name];
                LoadRightsForGroup(currentUserGroup.Name);
            }
            if (currentUser != null && users.ContainsKey(currentUser.Login))
            {
                currentUser = users[currentUser.Login];
            }

            return res;
        }

        /// <summary>
        /// Reads the users and groups from the open database. Any exception is logged and its
        /// message is returned through resString with a false result, and a null schema also gives
        /// false.
        /// </summary>
        private bool LoadFromDB(ref string resString)
        {
            // A caller-supplied empty or null message is kept; any other text is reset to the
            // generic error.
            if (!String.IsNullOrEmpty(resString))
            {
                resString = Messages.Get("ErrorLoadingUsers");
            }

            bool res = false;

            try
            {
                if (database.IsOpened)
                {
                    XmlSchema schema = GetSchema();

                    // Anchor references are left unexpanded while the document is built.
                    doc = new XmlWithSchemaDocument(schema, false, false, this, database)
                    {
                        ExpandAnchorRefs = false
                    };

                    if (schema != null)
                    {
                        // The schema stored in the database, not the embedded one, decides the
                        // logging and security-officer flags.
                        DocumentSchema = XmlWithSchemaDocument.LoadSchemaFromDB(database);

                        LoggingNeeded = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(DocumentSchema, LoggingNeededFlagName);
                        AllowSecurityOfficiers = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(DocumentSchema, AllowSecurityOfficiersFlagName);

                        // Loads every child dictionary of each top-level node except logs and
                        // rights, which stay empty until LoadLog and LoadRightsForGroup fetch
                        // them.
                        foreach (XmlNodeCM usersGroup in doc.Xml.ChildNodes)
                        {
                            foreach (XmlNodeCM child in usersGroup.ChildNodes)
                            {
                                if (child.Name != LOGS_NODE && child.Name != RIGHTS_NODE)
                                {
                                    doc.LoadDictionaryFromDB(child, null, null, null, 0, 0, true, true, doc.DictionarySort, false);
                                }
                            }
                        }

                        doc.Create(doc.Xml, schema);

                        LoadHelper();
                        res = true;
                    }
                }
                else
                {
                    resString = Messages.Get("DatabaseNotOpened");
                }
            }
            catch (Exception ex)
            {
                resString = ex.Message;
                Log.Write(ex);
            }

            return res;
        }

        /// <summary>
        /// Builds the document from the XML file; when the file is missing or the schema is null it
        /// returns false without running LoadHelper, but doc has already been replaced by an empty
        /// document.
        /// </summary>
        private bool LoadFromFile(string fileName)
        {
            bool res = false;

            XmlSchema schema = GetSchema();

            doc = new XmlWithSchemaDocument(schema, false, false, this, null)
            {
                ExpandAnchorRefs = false
            };

            if (File.Exists(fileName))
            {
                XmlDocumentCM tmp = new XmlDocumentCM();
                // The file is read into a plain document first and then passed to Create together
                // with the schema.
                tmp.Load(fileName);

                if (schema != null)
                {
                    doc.Create(tmp, schema);

                    res = true;
                }
            }

            if (res)
            {
                LoadHelper();
            }

            return res;
        }

        /// <summary>
        /// Binds the schema and node fields, drops duplicate user and group nodes, fills the
        /// dictionaries, and then applies the administrator and password-change rules below.
        /// </summary>
        private void LoadHelper()
        {
            rightsNode = XmlWithSchemaDocument.GetChildByName(doc.Xml.DocumentElement, RIGHTS_NODE);
            rightsNodeSchema = doc.GetSchemaElement(rightsNode);
            XmlSchemaObjectCollection children = XmlWithSchemaDocument.GetSchemaChildren(rightsNodeSchema);
            // The first child element of the rights schema is taken as the schema of a single
            // right record.
            rightNodeSchema = children[0] as XmlSchemaElement;

            usersNode = XmlWithSchemaDocument.GetChildByName(doc.Xml.DocumentElement, USERS_NODE);

            // First pass, for duplicates only: the first node with a given login or name is kept
            // and later ones are queued for removal. For example, two user nodes with login "a"
            // leave only the first. Nodes with an empty login or name are neither kept nor removed
            // here.
            List<XmlNodeCM> nodesForRemove = new List<XmlNodeCM>();

            HashSet<string> usersNames = new HashSet<string>();
            HashSet<string> groupsNames = new HashSet<string>();

            if (usersNode != null && usersNode.HasChildNodes)
            {
                foreach (XmlNodeCM child in usersNode.ChildNodes)
                {
                    ConfigManagerUser user = new ConfigManagerUser(child, doc, this);
                    if (!string.IsNullOrEmpty(user.Login) && !usersNames.Contains(user.Login))
                    {
                        usersNames.Add(user.Login);
                    }
                    else if (!string.IsNullOrEmpty(user.Login))
                    {
                        nodesForRemove.Add(child);
                    }
                }
            }

            groupsNode = XmlWithSchemaDocument.GetChildByName(doc.Xml.DocumentElement, GROUPS_NODE);
            if (groupsNode != null && groupsNode.HasChildNodes)
            {
                foreach (XmlNodeCM child in groupsNode.ChildNodes)
                {
                    ConfigManagerUserGroup group = new ConfigManagerUserGroup(child, doc, this);
                    if (!string.IsNullOrEmpty(group.Name) && !groupsNames.Contains(group.Name))
                    {
                        groupsNames.Add(group.Name);
                    }
                    else if (!string.IsNullOrEmpty(group.Name))
                    {
                        nodesForRemove.Add(child);
                    }
                }
            }

            // Nodes are removed after both scans because removing them while ChildNodes is being
            // enumerated would disturb that enumeration.
            foreach (XmlNodeCM node in nodesForRemove)
            {
                doc.RemoveNode(node);
            }

            // Second pass: fresh wrappers are built over the surviving nodes, and empty logins are
            // skipped again.
            if (usersNode != null && usersNode.HasChildNodes)
            {
                foreach (XmlNodeCM child in usersNode.ChildNodes)
                {
                    ConfigManagerUser user = new ConfigManagerUser(child, doc, this);
                    if (!string.IsNullOrEmpty(user.Login) && !users.ContainsKey(user.Login))
                    {
                        users.Add(user.Login, user);
                    }
                }
            }

            if (groupsNode != null && groupsNode.HasChildNodes)
            {
                foreach (XmlNodeCM child in groupsNode.ChildNodes)
                {
                    ConfigManagerUserGroup group = new ConfigManagerUserGroup(child, doc, this);
                    if (!string.IsNullOrEmpty(group.Name) && !groups.ContainsKey(group.Name))
                    {
                        groups.Add(group.Name, group);
                    }
                }
            }

            logsNode = XmlWithSchemaDocument.GetChildByName(doc.Xml.DocumentElement, LOGS_NODE);

            // Проверка: 
            // 1. В файле должен быть хотя бы 1 администратор.
            // 2. Хотя бы у 1 пользователя должны быть права на смену конфигурации.
            bool addAdmin = true;
            // addAdmin stays true when no admin group has any member.
            foreach (ConfigManagerUserGroup gr in groups.Values)
            {
                if (gr.IsAdminGroup && gr.Users.Length > 0)
                {
                    addAdmin = false;
                    break;
                }
            }
            if (addAdmin)
            {
                // Only when no user belongs to any group is the first user, in dictionary order,
                // put into the first admin group; the outer break limits this to one user. If
                // there is no admin group, nothing changes.
                bool addAllRights = true;
                foreach (ConfigManagerUser us in users.Values)
                {
                    ConfigManagerUserGroup gr = GetGroupForUser(us);
                    if (gr != null)
                    {
                        addAllRights = false;
                        break;
                    }
                }
                if (addAllRights)
                {
                    foreach (ConfigManagerUser us in users.Values)
                    {
                        ConfigManagerUserGroup gr = GetGroupForUser(us);
                        if (gr == null)
                        {
                            foreach (ConfigManagerUserGroup ag in groups.Values)
                            {
                                if (ag.IsAdminGroup && ag.Users.Length == 0)
                                {
                                    ag.AddUser(us);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }

            // If no admin member has a password expiring in the future, the first admin member
            // found gets AllowChangePassword, so an expired administrator can still renew the
            // password.
            bool setChangeRights = true;
            foreach (ConfigManagerUser us in users.Values)
            {
                ConfigManagerUserGroup gr = GetGroupForUser(us);
                // Accounts created with PasswordNeverExpired carry DateTime.MaxValue minus one
                // second, so they count as unexpired here; the group tested is the first one
                // containing the user.
                if (us.PasswordExpires > DateTime.Now && gr != null && gr.IsAdminGroup)
                {
                    setChangeRights = false;
                    break;
                }
            }
            if (setChangeRights)
            {
                foreach (ConfigManagerUser us in users.Values)
                {
                    ConfigManagerUserGroup gr = GetGroupForUser(us);
                    if (gr != null && gr.IsAdminGroup)
                    {
                        us.AllowChangePassword = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// In database mode it fetches the record ids of this group's rights, clears every group's
        /// rights and reloads only this group's records; in file mode the rights node keeps all
        /// groups' records from the file. It throws KeyNotFoundException for an unknown group name.
        /// </summary>
        public void LoadRightsForGroup(string groupName)
        {
            if (database != null)
            {
                Dictionary<string, string> loadConditions = new Dictionary<string, string> { { "GroupName", groupName } };
                List<CAnchor> records = DBConnection.GetRecordsIdByFilteredColumns(rightsNode.Name, loadConditions, true, true, DictionarySortType.Default);
                // Node changed, removed and inserted event handling is switched off while rights
                // are cleared and reloaded, and the finally block turns it back on even if loading
                // throws.
                doc.ProcessNodeChangedEvents = false;
                doc.ProcessNodeRemovedEvents = false;
                doc.ProcessNodeInsertedEvents = false;
                try
                {
                    // Clearing happens even when no records match, so a group without rights ends
                    // up with an empty rights list.
                    ClearRightsHelper();

                    if (records.Count > 0)
                    {
                        doc.LoadDictionaryByFilterFromDB(rightsNode, records, true, true, false);
                        // After the records are inserted, anchors and enumerations are resolved
                        // for the rights subtree.
                        doc.ProcessAnchors();
                        doc.ProcessEnumerationsInternal(doc.GetSchemaElement(rightsNode), rightsNode);
                    }
                }
                finally
                {
                    doc.ProcessNodeChangedEvents = true;
                    doc.ProcessNodeRemovedEvents = true;
                    doc.ProcessNodeInsertedEvents = true;
                }
            }

            LoadRightsHelper();
            groups[groupName].ClearNestedNotVisibleRights();
        }

        /// <summary>
        /// Removes the rights node's children one at a time from the front, empties each group's
        /// rights list, and drops any pending deletions, since those refer to rights that are no
        /// longer loaded.
        /// </summary>
        private void ClearRightsHelper()
        {
            rightsForDelete.Clear();
            while (rightsNode.HasChildNodes)
            {
                doc.RemoveChildNode(rightsNode, rightsNode.FirstChild, false, false);
            }
            foreach (KeyValuePair<string, ConfigManagerUserGroup> pair in groups)
            {
                pair.Value.ClearRights();
            }
        }

        /// <summary>
        /// Each right record goes to the group named in it; records with an empty or unknown group
        /// name are ignored.
        /// </summary>
        private void LoadRightsHelper()
        {
            if (rightsNode != null && rightsNode.HasChildNodes)
            {
                foreach (XmlNodeCM child in rightsNode.ChildNodes)
                {
                    ConfigManagerSchemeRights right = new ConfigManagerSchemeRights(child, doc);
                    if (!String.IsNullOrEmpty(right.GroupName) && groups.ContainsKey(right.GroupName))
                    {
                        groups[right.GroupName].AddRight(right);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up every stored right with the given path across all groups and returns them keyed
        /// by group name; if a group has several records, the first one wins. It requires
        /// DBConnection to be set.
        /// </summary>
        public Dictionary<string, ConfigManagerSchemeRights> GetRightFromDB(string rightPath)
        {
            Dictionary<string, ConfigManagerSchemeRights> rights = new Dictionary<string, ConfigManagerSchemeRights>();

            Dictionary<string, string> loadConditions = new Dictionary<string, string> { { "Path", rightPath } };
            List<CAnchor> records = DBConnection.GetRecordsIdByFilteredColumns(rightsNode.Name, loadConditions, true, true, 
                                                                               DictionarySortType.Default);
            if (records.Count > 0)
            {
                // With XML-format storage no column list is passed; otherwise the record columns
                // derived from the rights schema select what LoadNode reads.
                bool isXmlFormat = DBConnection.IsStoreAsXml;

                Dictionary<XmlSchemaElement, List<string>> schemaColumns = XmlWithSchemaDocument.GetRecordColumns(rightsNodeSchema);

                foreach (CAnchor record in records)
                {
                    ConfigDBRecord dbRecord = DBConnection.LoadNode(rightsNode.Name, record, isXmlFormat ? null : schemaColumns[rightsNodeSchema]);
                    if (dbRecord != null)
                    {
                        // Each database row is rebuilt as a node with the single-right schema in
                        // the context of the current document.
                        XmlNodeCM node = XmlWithSchemaDocument.LoadXml(dbRecord, rightNodeSchema, DBConnection, doc.Xml);
                        if (node != null)
                        {
                            ConfigManagerSchemeRights right = new ConfigManagerSchemeRights(node);
                            if (!rights.ContainsKey(right.GroupName))
                            {
                                rights.Add(right.GroupName, right);
                            }
                        }
                    }
                }
            }
            return rights;
        }

        public void MarkRightForDelete(string path)
        {
            rightsForDelete.Add(path);
        }

        /// <summary>
        /// For each queued path, deletes the rights records with that Path in every group except
        /// the current user's group. For example, path X queued while the group is Admins deletes X
        /// from all groups but Admins. currentUserGroup must be set whenever paths are queued. The
        /// queue is emptied afterwards.
        /// </summary>
        public void RemoveMarkedRightsFromDB()
        {
            foreach (string rightPath in rightsForDelete)
            {
                Dictionary<string, string> loadConditions = new Dictionary<string, string> { { "Path", rightPath } };
                Dictionary<string, string> excludedConditions = new Dictionary<string, string> { { "GroupName", currentUserGroup.Name } };
                DBConnection.DeleteNodes(rightsNode.Name, loadConditions, excludedConditions);
            }
            rightsForDelete.Clear();
        }

        /// <summary>
        /// Reads the schema from an embedded resource and returns null if the resource is absent,
        /// in which case both loaders report failure.
        /// </summary>
        public static XmlSchema GetSchema()
        {
            XmlSchema schema = null;
            Stream schemaStream = ResourceLibrary.ResourceLibrary.GetResource("Lanlara.ResourceLibrary.Schemas.ConfigManagerSecurity.xsd");
            if (schemaStream != null)
            {
                using (TextReader tr = new StreamReader(schemaStream))
                {
                    schema = XmlWithSchemaDocument.LoadSchema(tr, true);
                }
            }
            return schema;
        }

        /// <summary>
        /// Replaces the in-memory log with one page of entries: in database mode it filters by date
        /// range, user and optionally action, and in file mode it reloads the whole file.
        /// </summary>
        public void LoadLog(DateTime? startDate, DateTime? endDate, string user, string action, int pageNumber, int numberOfRecords)
        {
            // The instance is kept in a local because the file-mode reload replaces doc, and
            // Unlock must reach the same object that was locked.
            XmlWithSchemaDocument lockedDoc = doc;
            try
            {
                lockedDoc.Lock();

                logs.Clear();

                while (logsNode.HasChildNodes)
                {
                    // The anchor is read before the node is removed so it can also be dropped from
                    // the changed-node set.
                    CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(logsNode.FirstChild);
                    doc.RemoveChildNode(logsNode, logsNode.FirstChild, false, false);
                    doc.RemoveFromChangedNodes(anchor);
                }

                if (database != null)
                {
                    // A non-empty action needs a filtered id query followed by a load of those
                    // ids; otherwise a whole page is loaded with only the date and user filters.
                    if (!string.IsNullOrEmpty(action))
                    {
                        Dictionary<string, string> valueConditions = new Dictionary<string, string> { { "Action", action } };
                        List<CAnchor> records = doc.DBConnection.GetRecordsIdByFilteredColumns(logsNode.Name, startDate, endDate, user, valueConditions, false, true, true, pageNumber, numberOfRecords, DictionarySortType.Default);
                        doc.LoadDictionaryByFilter(logsNode, records, true);
                    }
                    else
                    {
                        doc.LoadDictionaryFromDB(logsNode, startDate, endDate, user, pageNumber, numberOfRecords, false, true, DictionarySortType.Default, false);
                    }
                }
                else
                {
                    // LoadHelper inside this call rebinds logsNode to the reloaded document, so
                    // the loop below reads the file's log entries.
                    LoadFromFile(Util.GetProgramFolder() + configManagerSecurityFileName);
                }

                foreach (XmlNodeCM node in logsNode.ChildNodes)
                {
                    ConfigManagerUserLog log = new ConfigManagerUserLog(node, doc);
                    logs.Add(log);
                }
            }
            finally
            {
                lockedDoc.Unlock();
            }
        }

        /// <summary>
        /// Drops the in-memory log entries and their nodes, and removes each node's anchor from the
        /// changed-node set; it does nothing when logging is off.
        /// </summary>
        public void ClearLog()
        {
            if (LoggingNeeded)
            {
                try
                {
                    doc.Lock();

                    logs.Clear();

                    while (logsNode.HasChildNodes)
                    {
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(logsNode.FirstChild);
                        doc.RemoveChildNode(logsNode, logsNode.FirstChild, false, false);
                        doc.RemoveFromChangedNodes(anchor);
                    }
                }
                finally
                {
                    doc.Unlock();
                }
            }
        }

        /// <summary>
        /// Forgets this session's log anchors and clears each group's undo data, so a later
        /// UndoLogging neither deletes those records nor reverts those rights.
        /// </summary>
        public void ClearSessionLogs()
        {
            if (LoggingNeeded)
            {
                try
                {
                    doc.Lock();

                    logsDuringSession.Clear();
                    foreach (ConfigManagerUserGroup group in Groups)
                    {
                        group.ClearUndo();
                    }
                }
                finally
                {
                    doc.Unlock();
                }
            }
        }

        /// <summary>
        /// Deletes from the database the log records written in this session, using the extra
        /// columns defined by the log schema, and forgets their anchors. The database field must be
        /// set because IsOpened is read directly.
        /// </summary>
        private void ClearSessionLogsInDatabase()
        {
            if (LoggingNeeded)
            {
                try
                {
                    doc.Lock();

                    if (database.IsOpened)
                    {
                        ConfigDBRecord dbRecord = new ConfigDBRecord();
                        XmlWithSchemaDocument.FillAdditionalColumns(doc.GetSchemaElement(logsNode), dbRecord);
                        database.DeleteNodes(logsDuringSession, logsNode.Name, dbRecord.additionalColumns, true);
                        logsDuringSession.Clear();
                    }
                }
                finally
                {
                    doc.Unlock();
                }
            }
        }

        /// <summary>
        /// Removes this session's audit records first, then has each group revert its rights
        /// through UndoRights.
        /// </summary>
        public void UndoLogging()
        {
            ClearSessionLogsInDatabase();
            foreach (ConfigManagerUserGroup group in Groups)
            {
                group.UndoRights();
            }
        }

        /// <summary>
        /// Counts the stored log records with the same date and user filters as LoadLog, with the
        /// Action condition included in the query.
        /// </summary>
        public int GetLogRecordsCount(DateTime? startDate, DateTime? endDate, string user, string action)
        {
            Dictionary<string, string> valueConditions = new Dictionary<string, string> { { "Action", action } };
            return doc.DBConnection.GetNumberOfRecords(logsNode.Name, startDate, endDate, user, valueConditions, false, true);
        }

        public void Save()
        {
            if (database != null)
            {
                SaveToDB(false);
            }
            else
            {
                SaveToFile(Util.GetProgramFolder() + configManagerSecurityFileName);
            }
        }

        /// <summary>
        /// Writes the document when it is modified or when forceSave is set. Log nodes are removed
        /// first because SaveLogs stores them separately, and queued right deletions run before the
        /// document save.
        /// </summary>
        public void SaveToDB(bool forceSave)
        {
            // database is dereferenced before doc is checked, so it must be non-null; Save only
            // calls this method in database mode.
            if (database.IsOpened && doc != null)
            {
                try
                {
                    doc.Lock();

                    if (doc.Modified || forceSave)
                    {
                        if (forceSave)
                        {
                            // Setting each login and group name to an empty string and back
                            // changes every user and group node, so a forced save writes all of
                            // them.
                            foreach (ConfigManagerUser user in users.Values)
                            {
                                string temp = user.Login;
                                user.Login = "";
                                user.Login = temp;
                            }
                            foreach (ConfigManagerUserGroup group in groups.Values)
                            {
                                string temp = group.Name;
                                group.Name = "";
                                group.Name = temp;
                            }
                        }

                        logs.Clear();

                        while (logsNode.HasChildNodes)
                        {
                            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(logsNode.FirstChild);
                            doc.RemoveChildNode(logsNode, logsNode.FirstChild, false, false);
                            doc.RemoveFromChangedNodes(anchor);
                        }

                        RemoveMarkedRightsFromDB();

                        doc.SaveToDB(forceSave, null, forceSave, false);
                    }
                }
                finally
                {
                    doc.Unlock();
                }
            }
            else
            {
                Log.Write("%ErrorDBConnect%");
            }
        }

        /// <summary>
        /// Writes only a modified document: any existing file is deleted first, and the
        /// schemaLocation attribute is removed from the root element before saving.
        /// </summary>
        private void SaveToFile(string fileName)
        {
            if (doc.Modified)
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                XmlWithSchemaDocument.RemoveXmlAttribute(doc.Xml.DocumentElement, "schemaLocation");

                doc.Save(fileName);
            }
        }

        public void SaveForCurrentGroup()
        {
            Save();
        }

        /// <summary>
        /// In database mode only the logs dictionary is written instead of the whole document;
        /// otherwise the whole file is rewritten, which happens only when doc.Modified is set.
        /// </summary>
        private void SaveLogs()
        {
            if (database != null && database.IsOpened && doc != null)
            {
                // Сохраняем только логи, изменяемые в рамках запуска приложения.
                // Нет смысла сохранять все при изменении одного лога.
                doc.SaveDictionaryToDB(LOGS_NODE, false, false);
            }
            else
            {
                SaveToFile(Util.GetProgramFolder() + configManagerSecurityFileName);
            }
        }

        /// <summary>
        /// Returns null and writes no audit entry when the login exists. Otherwise it creates a
        /// user node with schema defaults. An account that may expire gets DateTime.MinValue plus
        /// one second, which is already past, so LoginAs asks for a new password at the first
        /// login. In officer mode the approval list is cleared.
        /// </summary>
        public ConfigManagerUser AddUser(string login)
        {
            ConfigManagerUser user = null;

            try
            {
                doc.Lock();

                if (!users.ContainsKey(login))
                {
                    XmlSchemaElement schema = XmlWithSchemaDocument.GetSchemaChildByName(doc.GetSchemaElement(usersNode), "ConfigManagerUser");
                    XmlNodeCM node = doc.CreateSubNodeByDefault(usersNode, schema);
                    user = new ConfigManagerUser(node, doc, this);
                    user.Login = login;
                    user.PasswordExpires = user.PasswordNeverExpired ? DateTime.MaxValue.AddSeconds(-1) : DateTime.MinValue.AddSeconds(1);
                    if (AllowSecurityOfficiers)
                    {
                        user.ClearApproveBy();
                    }
                    users.Add(user.Login, user);
                }
            }
            finally
            {
                doc.Unlock();
            }

            if (user != null)
            {
                // The audit entry is written after Unlock, since AddToLog takes the document lock
                // itself.
                AddToLog(String.Format(Messages.Get("LoggingUserAdded"), login), Messages.Get("Created"), false);
            }

            return user;
        }

        /// <summary>
        /// The audit entry is written even when the login is unknown and nothing was removed.
        /// </summary>
        public void RemoveUser(string login)
        {
            RemoveUserHelper(login);

            AddToLog(String.Format(Messages.Get("LoggingUserRemoved"), login), Messages.Get("Deleted"), false);
        }

        /// <summary>
        /// Detaches the user from every group that contains it before dropping the dictionary entry
        /// and the node; an unknown login does nothing.
        /// </summary>
        private void RemoveUserHelper(string login)
        {
            ConfigManagerUser user;
            if (users.TryGetValue(login, out user))
            {
                List<ConfigManagerUserGroup> groupsForUser = GetGroupsForUser(user);
                foreach (ConfigManagerUserGroup group in groupsForUser)
                {
                    group.RemoveUser(user);
                }

                users.Remove(login);
                doc.RemoveNode(user.Node);
            }
        }

        /// <summary>
        /// Returns null for an unknown login; a null login makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public ConfigManagerUser GetUser(string login)
        {
            ConfigManagerUser res;
            users.TryGetValue(login, out res);
            return res;
        }

        /// <summary>
        /// Groups are found before the rename because they are matched by the old login; each group
        /// then renames its own entry. newLogin must not already be a key. One audit entry is
        /// written per group the user belongs to, so a user in no group gets none.
        /// </summary>
        public void ChangeUserName(string oldLogin, string newLogin)
        {
            if (oldLogin != newLogin)
            {
                ConfigManagerUser user = GetUser(oldLogin);
                if (user != null)
                {
                    List<ConfigManagerUserGroup> groupsForUser = GetGroupsForUser(user);

                    users.Remove(oldLogin);
                    users.Add(newLogin, user);

                    user.Login = newLogin;

                    foreach (ConfigManagerUserGroup group in groupsForUser)
                    {
                        group.ChangeUserName(oldLogin, newLogin);

                        AddToLog(String.Format(Messages.Get("LoggingUserChangeName"), oldLogin, newLogin), Messages.Get("Changed"), false);
                    }
                }
            }
        }

        public ConfigManagerUser[] GetSecurityOfficiers()
        {
            List<ConfigManagerUser> officiers = new List<ConfigManagerUser>();
            if (!AllowSecurityOfficiers)
            {
                return null;
            }
            return officiers.ToArray();
        }

        /// <summary>
        /// Returns the first group flagged as the officer group, or null when officer mode is off
        /// or no such group exists.
        /// </summary>
        public ConfigManagerUserGroup GetSecurityOfficiersGroup()
        {
            ConfigManagerUserGroup res = null;
            if (AllowSecurityOfficiers)
            {
                foreach (ConfigManagerUserGroup gr in groups.Values)
                {
                    if (gr.IsSecurityOfficierGroup)
                    {
                        res = gr;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// True when officer mode is off or there is no officer group; otherwise every officer
        /// login must appear in the user's ApprovedBy. For example, with officers A and B and
        /// ApprovedBy {A}, the result is false. The login must belong to an existing user.
        /// </summary>
        public bool IsApprovedByAllSecurityOfficiers(string login)
        {
            bool res = true;

            if (AllowSecurityOfficiers)
            {
                ConfigManagerUser userIsApproving = GetUser(login);
                ConfigManagerUserGroup securityOfficiersGroup = GetSecurityOfficiersGroup();

                if (securityOfficiersGroup != null)
                {
                    foreach (ConfigManagerUser officer in securityOfficiersGroup.Users)
                    {
                        if (Array.Exists(userIsApproving.ApprovedBy, s => s == officer.Login) == false)
                        {
                            res = false;
                            break;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Same check, but the officer named notApproving is not required: with officers A and B,
        /// ApprovedBy {A} and notApproving B, the result is true.
        /// </summary>
        public bool IsApprovedByAllSecurityOfficiersExceptOne(string login, string notApproving)
        {
            bool res = true;

            if (AllowSecurityOfficiers)
            {
                ConfigManagerUser userIsApproving = GetUser(login);
                ConfigManagerUserGroup securityOfficiersGroup = GetSecurityOfficiersGroup();

                if (securityOfficiersGroup != null)
                {
                    foreach (ConfigManagerUser officer in securityOfficiersGroup.Users)
                    {
                        if (Array.Exists(userIsApproving.ApprovedBy, s => s == officer.Login) == false
                            && officer.Login != notApproving)
                        {
                            res = false;
                            break;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Checks one officer name against ApprovedBy; true whenever officer mode is off.
        /// </summary>
        public bool IsApprovedBySecurityOfficier(string login, string securityOfficier)
        {
            bool res = true;

            if (AllowSecurityOfficiers)
            {
                ConfigManagerUser userIsApproving = GetUser(login);
                if (Array.Exists(userIsApproving.ApprovedBy, s => s == securityOfficier) == false)
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns null and writes no audit entry when the name is taken; otherwise it creates a
        /// group node with schema defaults, sets the name and registers it.
        /// </summary>
        public ConfigManagerUserGroup AddGroup(string name)
        {
            ConfigManagerUserGroup group = null;

            try
            {
                doc.Lock();

                if (!groups.ContainsKey(name))
                {
                    XmlSchemaElement schema = XmlWithSchemaDocument.GetSchemaChildByName(doc.GetSchemaElement(groupsNode), "ConfigManagerUserGroup");
                    XmlNodeCM node = doc.CreateSubNodeByDefault(groupsNode, schema);
                    group = new ConfigManagerUserGroup(node, doc, this);
                    group.Name = name;
                    groups.Add(group.Name, group);
                }
            }
            finally
            {
                doc.Unlock();
            }

            if (group != null)
            {
                AddToLog(String.Format(Messages.Get("LoggingGroupAdded"), name), Messages.Get("Created"), false);
            }

            return group;
        }

        /// <summary>
        /// Deletes every member account outright through RemoveUserHelper, which also detaches
        /// those users from other groups. It then removes the group's rights from the database or
        /// from the document, and finally the group itself. The audit entry is written even when
        /// the name is unknown.
        /// </summary>
        public void RemoveGroup(string name)
        {
            try
            {
                doc.Lock();

                ConfigManagerUserGroup group;
                if (groups.TryGetValue(name, out group))
                {
                    // A null Users array is treated as empty, and the list is copied because
                    // RemoveUserHelper changes the group's membership.
                    List<ConfigManagerUser> lstUsers = new List<ConfigManagerUser>(group.Users ?? new ConfigManagerUser[0]);
                    foreach (ConfigManagerUser user in lstUsers)
                    {
                        RemoveUserHelper(user.Login);
                    }
                    if (database != null)
                        group.RemoveAllRightsInDB();
                    else
                        foreach (ConfigManagerSchemeRights right in group.Rights)
                            group.RemoveRight(right.Path);
                    groups.Remove(name);
                    doc.RemoveNode(group.Node);
                }
            }
            finally
            {
                doc.Unlock();
            }

            AddToLog(String.Format(Messages.Get("LoggingGroupRemoved"), name), Messages.Get("Deleted"), false);
        }

        public ConfigManagerUserGroup GetGroup(string name)
        {
            ConfigManagerUserGroup res;
            groups.TryGetValue(name, out res);
            return res;
        }

        /// <summary>
        /// Returns the first group, in dictionary order, that lists the user's login; a null user
        /// or no membership gives null.
        /// </summary>
        public ConfigManagerUserGroup GetGroupForUser(ConfigManagerUser user)
        {
            if (user != null)
            {
                foreach (ConfigManagerUserGroup group in groups.Values)
                {
                    ConfigManagerUser groupUser = group.GetUser(user.Login);
                    if (groupUser != null)
                    {
                        return group;
                    }
                }
            }
            return null;
        }

        public List<ConfigManagerUserGroup> GetGroupsForUser(ConfigManagerUser user)
        {
            List<ConfigManagerUserGroup> result = new List<ConfigManagerUserGroup>();
            if (user != null)
            {
                foreach (ConfigManagerUserGroup group in groups.Values)
                {
                    ConfigManagerUser groupUser = group.GetUser(user.Login);
                    if (groupUser != null)
                    {
                        result.Add(group);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the named group only if it also lists the user; otherwise null.
        /// </summary>
        public ConfigManagerUserGroup GetGroupForUser(ConfigManagerUser user, string groupName)
        {
            if (user != null)
            {
                foreach (ConfigManagerUserGroup group in groups.Values)
                {
                    ConfigManagerUser groupUser = group.GetUser(user.Login);
                    if (groupUser != null && group.Name == groupName)
                    {
                        return group;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first group found is replaced, so a user who is in several groups stays in the
        /// others. An audit entry is written only when the group actually changes.
        /// </summary>
        public void SetGroupForUser(ConfigManagerUser user, ConfigManagerUserGroup newGroup)
        {
            ConfigManagerUserGroup userGroup = null;
            foreach (ConfigManagerUserGroup group in groups.Values)
            {
                ConfigManagerUser groupUser = group.GetUser(user.Login);
                if (groupUser != null)
                {
                    userGroup = group;
                    break;
                }
            }

            if (userGroup != newGroup)
            {
                if (userGroup != null)
                {
                    userGroup.RemoveUser(user);
                }
                newGroup.AddUser(user);

                AddToLog(String.Format(Messages.Get("LoggingUserGroupChanged"), user.Login, newGroup.Name), Messages.Get("Changed"), false);
            }
        }

        /// <summary>
        /// Removes the user from every current group, then adds it to each listed group with one
        /// audit entry per added group; removals alone are not logged.
        /// </summary>
        public void SetGroupsForUser(ConfigManagerUser user, List<ConfigManagerUserGroup> newGroups)
        {
            List<ConfigManagerUserGroup> oldGroups = GetGroupsForUser(user);

            foreach (ConfigManagerUserGroup group in oldGroups)
            {
                group.RemoveUser(user);
            }
            foreach (ConfigManagerUserGroup group in newGroups)
            {
                group.AddUser(user);
                AddToLog(String.Format(Messages.Get("LoggingUserGroupChanged"), user.Login, group.Name), Messages.Get("Changed"), false);
            }
        }

        /// <summary>
        /// The group's own Name is changed before the dictionary is re-keyed; newName must not
        /// already be a key.
        /// </summary>
        public void ChangeGroupName(string oldName, string newName)
        {
            if (oldName != newName)
            {
                ConfigManagerUserGroup group = GetGroup(oldName);
                if (group != null)
                {
                    group.Name = newName;

                    groups.Remove(oldName);
                    groups.Add(newName, group);

                    AddToLog(String.Format(Messages.Get("LoggingGroupChangeName"), oldName, newName), Messages.Get("Changed"), false);
                }
            }
        }

        /// <summary>
        /// Returns false at once when there are no users, and also when the dialog is cancelled; it
        /// returns true once LoginHelper accepts a login. Failed attempts are counted per login for
        /// the whole call. A LoginException from the retry limit clears the current user and group
        /// and is rethrown, and any other exception shows an error and returns false.
        /// </summary>
        public bool Login()
        {
            try
            {
                // Количество неудачных попыток входа данного пользователя в систему.
                Dictionary<string, int> numberOfRetries = new Dictionary<string, int>();

                if (users.Count > 0)
                {
                    if (!UsualLoginDialog)
                    {
                        // Диалог входа в систему по новому ТЗ.
                        while (true)
                        {
                            // A new extended dialog is created for every attempt, while the usual
                            // dialog below is created once and shown again on each attempt.
                            using (LoginDialogEx loginDialog = new LoginDialogEx(this, LastUserName))
                            {
                                // Switching TopMost on and then off brings the dialog to the front
                                // without leaving it permanently on top.
                                loginDialog.TopMost = true;
                                loginDialog.TopMost = false;

                                loginDialog.BringToFront();

                                if (loginDialog.ShowDialog() == DialogResult.OK)
                                {
                                    if (LoginHelper(numberOfRetries, loginDialog.Login, loginDialog.Password, null))
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Диалог "Обычный запуск", в нем можно выбирать группу.
                        using (LoginDialog loginDialog = new LoginDialog(this, LastUserName))
                        {
                            loginDialog.TopMost = true;
                            loginDialog.TopMost = false;

                            loginDialog.BringToFront();

                            while (true)
                            {
                                if (loginDialog.ShowDialog() == DialogResult.OK)
                                {
                                    if (LoginHelper(numberOfRetries, loginDialog.Login, loginDialog.Password, loginDialog.Group))
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (LoginException)
            {
                CurrentUser = null;
                currentUserGroup = null;
                throw;
            }
            catch
            {
                MessagesGUI.DisplayError(Messages.Get("LoginError"));
                CurrentUser = null;
                currentUserGroup = null;
            }

            return false;
        }

        /// <summary>
        /// Counts a failed attempt for the login; unknown logins use a limit of 3, and a limit of
        /// zero or less never blocks. For example, with a limit of 3, the third failure blocks the
        /// account, saves, shows a message and throws LoginException.
        /// </summary>
        private bool LoginHelper(Dictionary<string, int> numberOfRetries, string login, string password, string groupName)
        {
            bool result = LoginAs(login, password, groupName);
            if (!result)
            {
                ConfigManagerUser user = null;
                if (users.ContainsKey(login))
                {
                    user = users[login];
                }
                int maxRetryCount = user != null ? user.PasswordMaxRetryCount : 3;
                if (!numberOfRetries.ContainsKey(login))
                {
                    numberOfRetries.Add(login, 0);
                }
                numberOfRetries[login]++;
                if (maxRetryCount > 0 && numberOfRetries[login] >= maxRetryCount)
                {
                    if (user != null)
                    {
                        // The account is marked blocked before the check below, so that check only
                        // looks for other unblocked administrators.
                        user.Blocked = true;

                        // Without officers, the last unblocked administrator is not blocked: the
                        // block is undone, the call pauses for three seconds and returns false.
                        // The counter is not reset, so each further failure repeats the pause.
                        if (!AllowSecurityOfficiers)
                        {
                            // При работе без офицеров безопасности, если блокируется последний администратор,
                            // то его блокировка снимается, во избежание ситуации запретного входа в программу.
                            ConfigManagerUserGroup group = string.IsNullOrEmpty(groupName) ? GetGroupForUser(user) : GetGroupForUser(user, groupName);
                            if (group != null && group.IsAdminGroup)
                            {
                                bool userIsLast = true;
                                foreach (ConfigManagerUser us in users.Values)
                                {
                                    ConfigManagerUserGroup gr = GetGroupForUser(us);
                                    if (!us.Blocked && gr != null && gr.IsAdminGroup)
                                    {
                                        userIsLast = false;
                                        break;
                                    }
                                }
                                if (userIsLast)
                                {
                                    user.Blocked = false;
                                    System.Threading.Thread.Sleep(3000);
                                    return false;
                                }
                            }
                        }

                        // The blocked flag is saved before the message and the exception end the
                        // login.
                        Save();
                        Lanlara.Xml.MessagesGUI.MessageBox(null, Lanlara.Xml.Messages.Get("ErrorUserBlocked"),
                                                              Lanlara.Xml.Messages.Get("Error"), MessageBoxButtons.OK,
                                                              MessageBoxIcon.Error);
                    }
                    throw new LoginException();
                }
            }
            else
            {
                Log.Write("User: " + login);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the named group when one is given, otherwise the first group containing the user; a
        /// user in no group fails like a wrong password. A blocked user gets only the blocked
        /// message, without the failure audit entry.
        /// </summary>
        public bool LoginAs(string login, string password, string groupName)
        {
            if (users.ContainsKey(login))
            {
                ConfigManagerUser user = users[login];
                ConfigManagerUserGroup group = !string.IsNullOrEmpty(groupName) ? GetGroupForUser(user, groupName) : GetGroupForUser(user);
                if (group != null)
                {
                    if (user.Blocked)
                    {
                        Lanlara.Xml.MessagesGUI.MessageBox(null, Lanlara.Xml.Messages.Get("ErrorUserBlocked"),
                                                               Lanlara.Xml.Messages.Get("Error"), MessageBoxButtons.OK,
                                                               MessageBoxIcon.Error);
                        return false;
                    }

                    if (password != null)
                    {
                        if (user.VerifyPassword(password))
                        {
                            // An expired password or a first login requires a change; declining
                            // the prompt or cancelling the dialog fails the login. For example, a
                            // chosen period of 30 sets the expiry 30 days from now, unless the
                            // account never expires.
                            if (user.PasswordExpires < DateTime.Now || user.FirstLogin)
                            {
                                if (MessagesGUI.MessageBox(user.FirstLogin ? Messages.Get("PasswordFirstLoginChange") : Messages.Get("PasswordExpired"), Messages.Get("Password"),
                                                           MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    ChangePassword changePwdDialog = new ChangePassword(user, false, DefaultMaxDays, false);
                                    if (changePwdDialog.ShowDialog() == DialogResult.OK)
                                    {
                                        if (user.FirstLogin)
                                        {
                                            user.FirstLogin = false;
                                        }

                                        user.Password = changePwdDialog.NewPassword;
                                        if (!user.PasswordNeverExpired)
                                        {
                                            user.PasswordExpires = DateTime.Now.AddDays(changePwdDialog.Period);
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            // A user already logged in gets a "work ended" entry before the
                            // switch, so that entry carries the previous login.
                            if (CurrentUser != null)
                            {
                                AddToLog(Messages.Get("WorkEnded"), Messages.Get("Exit"), false);
                            }

                            CurrentUser = user;

                            currentUserGroup = group;

                            Log.Write("User: " + user.Login);
                            AddToLog(Messages.Get("WorkStarted"), Messages.Get("Enter"), false);

                            // Rights are loaded only after currentUserGroup is set, since
                            // LoadRightsForGroup and the later rights checks use that group.
                            LoadRightsForGroup(currentUserGroup.Name);

                            return true;
                        }
                    }
                    else
                    {
                        if (CurrentUser != null)
                        {
                            AddToLog(Messages.Get("WorkEnded"), Messages.Get("Exit"), false);
                        }

                        CurrentUser = user;

                        currentUserGroup = group;

                        Log.Write("User: " + user.Login);
                        AddToLog(Messages.Get("WorkStarted"), Messages.Get("Enter"), false);

                        LoadRightsForGroup(currentUserGroup.Name);

                        return true;
                    }
                }
            }

            // The failure entry is written before any user change, so it carries the previous
            // user's login, or an empty one.
            AddToLog(String.Format(Messages.Get("LoggingTryLoginUser"), login), Messages.Get("Changed"), false);

            Lanlara.Xml.MessagesGUI.MessageBox(null, users.Count == 0 ? Lanlara.Xml.Messages.Get("UsersNotFound") : Lanlara.Xml.Messages.Get("InvalidLoginOrPassword"),
                                                   Lanlara.Xml.Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Variant that compares the stored password hash string directly instead of verifying a
        /// password. The group is always resolved by the given name, so that name must match a
        /// group containing the user.
        /// </summary>
        public bool LoginAsWithPasswordHash(string login, string passwordHash, string groupName)
        {
            if (users.ContainsKey(login))
            {
                ConfigManagerUser user = users[login];
                ConfigManagerUserGroup group = GetGroupForUser(user, groupName);
                if (group != null)
                {
                    if (user.Blocked)
                    {
                        Lanlara.Xml.MessagesGUI.MessageBox(null, Lanlara.Xml.Messages.Get("ErrorUserBlocked"),
                                                               Lanlara.Xml.Messages.Get("Error"), MessageBoxButtons.OK,
                                                               MessageBoxIcon.Error);
                        return false;
                    }

                    if (passwordHash != null)
                    {
                        if (user.PasswordHash == passwordHash)
                        {
                            if (user.PasswordExpires < DateTime.Now || user.FirstLogin)
                            {
                                if (MessagesGUI.MessageBox(user.FirstLogin ? Messages.Get("PasswordFirstLoginChange") : Messages.Get("PasswordExpired"), Messages.Get("Password"),
                                                           MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    ChangePassword changePwdDialog = new ChangePassword(user, false, DefaultMaxDays, false);
                                    if (changePwdDialog.ShowDialog() == DialogResult.OK)
                                    {
                                        if (user.FirstLogin)
                                        {
                                            user.FirstLogin = false;
                                        }

                                        user.Password = changePwdDialog.NewPassword;
                                        if (!user.PasswordNeverExpired)
                                        {
                                            user.PasswordExpires = DateTime.Now.AddDays(changePwdDialog.Period);
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            if (CurrentUser != null)
                            {
                                AddToLog(Messages.Get("WorkEnded"), Messages.Get("Exit"), false);
                            }

                            CurrentUser = user;

                            currentUserGroup = group;

                            Log.Write("User: " + user.Login);
                            AddToLog(Messages.Get("WorkStarted"), Messages.Get("Enter"), false);

                            return true;
                        }
                    }
                    else
                    {
                        if (CurrentUser != null)
                        {
                            AddToLog(Messages.Get("WorkEnded"), Messages.Get("Exit"), false);
                        }

                        CurrentUser = user;
                        currentUserGroup = group;

                        Log.Write("User: " + user.Login);
                        AddToLog(Messages.Get("WorkStarted"), Messages.Get("Enter"), false);

                        return true;
                    }
                }
            }

            AddToLog(String.Format(Messages.Get("LoggingTryLoginUser"), login), Messages.Get("Changed"), false);

            MessagesGUI.MessageBox(null, users.Count == 0 ? Messages.Get("UsersNotFound") : Messages.Get("InvalidLoginOrPassword"),
                                   Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Does nothing when logging is off. It creates a log node stamped with the current login
        /// (empty if none) and the current time, saves it at once through SaveLogs and remembers
        /// its anchor for UndoLogging. In database mode ClearLog then drops it from memory again.
        /// </summary>
        public void AddToLog(string message, string action, bool addToSession = true)
        {
            if (LoggingNeeded)
            {
                try
                {
                    doc.Lock();

                    bool oldDocModifiedStatus = doc.Modified;

                    XmlSchemaElement schema = XmlWithSchemaDocument.GetSchemaChildByName(doc.GetSchemaElement(logsNode), "ConfigManagerUserLog");
                    XmlNodeCM node = doc.CreateSubNodeByDefault(logsNode, schema);

                    ConfigManagerUserLog log = new ConfigManagerUserLog(node, doc)
                                                    {
                                                        Login = (currentUser != null ? currentUser.Login : ""),
                                                        Datetime = DateTime.Now,
                                                        LogText = message,
                                                        Action = action
                                                    };

                    logs.Add(log);
                    SaveLogs();

                    CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(node);
                    logsDuringSession.Add(anchor);

                    // Restores the earlier Modified flag so an audit entry alone does not make the
                    // document look unsaved.
                    doc.Modified = oldDocModifiedStatus;
                }
                finally
                {
                    doc.Unlock();
                }

                if (database != null && database.IsOpened)
                {
                    ClearLog();
                }
            }
        }

        /// <summary>
        /// The private setter copies the login to database.UserName; assigning null leaves that
        /// name unchanged.
        /// </summary>
        public ConfigManagerUser CurrentUser
        {
            get
            {
                return currentUser;
            }
            private set
            {
                currentUser = value;
                if (currentUser != null && database != null)
                {
                    database.UserName = currentUser.Login;
                }
            }
        }

        public ConfigManagerUserGroup CurrentUserGroup
        {
            get
            {
                return currentUserGroup;
            }
        }

        /// <summary>
        /// Returns a snapshot array in dictionary order, so changing the array does not change the
        /// registered groups.
        /// </summary>
        public ConfigManagerUserGroup[] Groups
        {
            get
            {
                ConfigManagerUserGroup[] groupsCopy = new ConfigManagerUserGroup[groups.Values.Count];
                groups.Values.CopyTo(groupsCopy, 0);
                return groupsCopy;
            }
        }

        public ConfigManagerUser[] Users
        {
            get
            {
                ConfigManagerUser[] usersCopy = new ConfigManagerUser[users.Values.Count];
                users.Values.CopyTo(usersCopy, 0);
                return usersCopy;
            }
        }

        public ConfigManagerUserLog[] Logs
        {
            get
            {
                ConfigManagerUserLog[] logsCopy = new ConfigManagerUserLog[logs.Count];
                logs.CopyTo(logsCopy, 0);
                return logsCopy;
            }
        }

        /// <summary>
        /// Checks only the group chosen at login, not every group the user belongs to.
        /// </summary>
        public bool IsCurrentUserInAdminGroup
        {
            get
            {
                if (CurrentUser != null)
                {
                    ConfigManagerUserGroup group = CurrentUserGroup;
                    if (group != null && group.IsAdminGroup)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsLogged
        {
            get
            {
                return CurrentUser != null;
            }
        }

        public bool LoggingNeeded { get; set; }

        public bool AllowSecurityOfficiers { get; set; }

        /// <summary>
        /// Returns true for every caller when officer mode is off, so callers can gate officer
        /// actions on it without checking the mode.
        /// </summary>
        public bool IsCurrentUserInSecurityOfficiers
        {
            get
            {
                if (!AllowSecurityOfficiers)
                {
                    return true;
                }

                if (CurrentUser != null)
                {
                    ConfigManagerUserGroup group = CurrentUserGroup;
                    if (group != null && group.IsSecurityOfficierGroup)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public XmlSchema DocumentSchema { get; set; }

        public bool UsualLoginDialog { get; set; }

        public string LastUserName { get; set; }

        /// <summary>
        /// The setter writes to doc first, so it fails before Load has run; setting null switches
        /// later saves and loads to file mode.
        /// </summary>
        public DatabaseWrapper DBConnection
        {
            get
            {
                return database;
            }
            set
            {
                doc.DBConnection = value;
                database = value;
            }
        }
    }
}
