/*
 * Keeps one user group of the configuration security model in step with its XML element. Parsing
 * fills the cached flags and the member table, and moves right elements out to the shared rights
 * section; each flag setter writes both its field and the matching child element. Members are
 * resolved to the ConfigManagerUser instances held by ConfigManagerSecurity, and rights are kept
 * in a path-keyed table whose XML lives under the security's rightsNode. Right additions, removals
 * and changes can push undo entries that UndoRights replays in reverse. Separate methods query and
 * delete this group's right records in the database by group name, without touching the in-memory
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.LogRoute;

namespace Lanlara.ConfigMaster
{
	public class ConfigManagerUserGroup
	{
        #region Members

        /// <summary>
        /// Element name of a group record; the other names below are its child elements, read in
        /// ParseXml and written by the property setters.
        /// </summary>
        public const string ROOT_NODE = "ConfigManagerUserGroup";

	    private const string USERS_NODE = "ConfigManagerUsersRefs";

        private const string USER_NODE = "ConfigManagerUser";

        private const string RIGHTS_NODE = "ConfigManagerSchemeRights";

        private const string RIGHT_NODE = "ConfigManagerSchemeRight";

        private const string NAME_NODE = "Name";

        private const string ADMIN_NODE = "Admin";

        private const string CAN_CREATE_SHARED_NODES_NODE = "CanCreateSharedNodes";

        private const string SECURITY_OFFICIER_NODE = "SecurityOfficier";

        private const string CAN_VIEW_LOGS_NODE = "CanViewLogs";

        private const string CAN_VIEW_NODES_NODE = "CanViewNodes";

        private const string CAN_EDIT_USERS_NODE = "CanEditUsers";

        private const string CAN_EDIT_GROUPS_NODE = "CanEditGroups";

        private const string CAN_PUBLISH_NODE = "CanPublish";

        private const string CAN_CALL_PLUGINS_NODE = "CanCallPlugins";

        private const string CAN_EDIT_GUI_SETTINGS_NODE = "CanEditGUISettings";

        private const string CAN_EDIT_PUBLISH_SETTINGS_NODE = "CanEditPublishSettings";

        /// <summary>
        /// Owner of the shared user list, the shared rights section and the database connection;
        /// used when resolving members and storing rights.
        /// </summary>
        private readonly ConfigManagerSecurity configManagerSecurityInstance;

	    private readonly XmlWithSchemaDocument doc;

        /// <summary>
        /// Members keyed by login, holding the security's own user instances rather than the
        /// temporary ones parsed from this group's reference elements.
        /// </summary>
        private readonly Dictionary<string, ConfigManagerUser> users = new Dictionary<string, ConfigManagerUser>();

        /// <summary>
        /// Rights keyed by path. ParseXml never fills it; entries come from the internal AddRight
        /// overload or from ChangeRight, and ClearRights empties it without touching XML.
        /// </summary>
        private readonly Dictionary<string, ConfigManagerSchemeRights> rights = new Dictionary<string, ConfigManagerSchemeRights>();

        /// <summary>
        /// Undo history as a LIFO stack, so UndoRights reverses the most recent operation first.
        /// </summary>
        private readonly Stack<UndoGroupRightInfo> undoRights= new Stack<UndoGroupRightInfo>();        

	    private enum GroupRightAction
	    {
	        Add,
            Remove,
            Change
	    }

	    /// <summary>
	    /// One undo entry. For Add, rights and customRight hold the values just created; for Remove
	    /// and Change they hold the values that were in place before the operation.
	    /// </summary>
	    private class UndoGroupRightInfo
	    {
	        public GroupRightAction action;

	        public string path;

	        public ConfigManagerSchemeRights.NodeAccessRights rights;

            public int customRight;
	    }
        #endregion

        #region Properties

	    private string name;
	    private bool isAdminGroup;
        private bool isSecurityOfficierGroup;
	    /// <summary>
	    /// Reference-list element found during parsing; it stays null if the group XML has no such
	    /// child, and AddUser and RemoveUser work through it.
	    /// </summary>
	    private XmlNodeCM usersNode;

	    public string Name
	    {
	        set
            {
                // Only this group's Name element changes; rights created earlier keep the
                // GroupName they were given, while the database methods below filter by whatever
                // name holds at call time.
                name = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, NAME_NODE), value, true, true);
	        }

            get { return name; }
	    }

        public bool IsAdminGroup
        {
            set
            {
                isAdminGroup = value;
                // Written as bool.ToString(), i.e. "True" or "False"; ParseXml lowercases the text
                // before comparing, so these round-trip.
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, ADMIN_NODE), value.ToString(), true, true);
            }

            get { return isAdminGroup; }
        }

        /// <summary>
        /// Группа сотрудников службы информационной безопасности
        /// </summary>
        public bool IsSecurityOfficierGroup
        {
            // Same pattern as the other flags: the cached field is what the getter returns, and
            // the element text is written for storage.
            set
            {
                isSecurityOfficierGroup = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, SECURITY_OFFICIER_NODE), value.ToString(), true, true);
            }

            get { return isSecurityOfficierGroup; }
        }

        public XmlNodeCM Node { get; private set; }

        public ConfigManagerSchemeRights[] Rights
        {
            get
            {
                // Returns a fresh array, so callers cannot add or remove table entries through it,
                // though the right objects themselves are shared.
                ConfigManagerSchemeRights[] rightsCopy = new ConfigManagerSchemeRights[rights.Values.Count];
                rights.Values.CopyTo(rightsCopy, 0);
                return rightsCopy;
            }
        }

        /// <summary>
        /// Defaults to true when the element is absent, and ParseXml also reads empty text as true
        /// for this flag.
        /// </summary>
        private bool canCreateSharedNodes = true;

        public bool CanCreateSharedNodes
        {
            set
            {
                canCreateSharedNodes = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_CREATE_SHARED_NODES_NODE), value.ToString(), true, true);
            }

            get { return canCreateSharedNodes; }
        }

        public ConfigManagerUser[] Users
	    {
	        get
	        {
	            // Copies the values into a new array each call; the user objects are the shared
	            // instances, not copies.
	            return new List<ConfigManagerUser>(users.Values).ToArray();
	        }
	    }

	    /// <summary>
	    /// Defaults to false; ParseXml leaves it unchanged when the element is missing or empty.
	    /// </summary>
	    private bool canViewLogs;

        public bool CanViewLogs
	    {
            set
	        {
	            canViewLogs = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_VIEW_LOGS_NODE), value.ToString(), true, true);
	        }

            get { return canViewLogs; }
	    }

        /// <summary>
        /// The flags initialised to true keep true when their element is missing or empty, because
        /// ParseXml skips empty text.
        /// </summary>
        private bool canViewNodes = true;

        public bool CanViewNodes
        {
            set
            {
                canViewNodes = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_VIEW_NODES_NODE), value.ToString(), true, true);
            }

            get { return canViewNodes; }
        }

        private bool canEditUsers;

        public bool CanEditUsers
        {
            set
            {
                canEditUsers = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_EDIT_USERS_NODE), value.ToString(), true, true);
            }

            get { return canEditUsers; }
        }

        private bool canEditGroups;

        public bool CanEditGroups
        {
            set
            {
                canEditGroups = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_EDIT_GROUPS_NODE), value.ToString(), true, true);
            }

            get { return canEditGroups; }
        }

        private bool canPublish = true;

        public bool CanPublish
        {
            set
            {
                canPublish = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_PUBLISH_NODE), value.ToString(), true, true);
            }

            get { return canPublish; }
        }

        private bool canCallPlugins = true;

        /// <summary>
        /// Право на вызов плагинов PSIClient
        /// </summary>
        public bool CanCallPlugins
        {
            set
            {
                canCallPlugins = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_CALL_PLUGINS_NODE), value.ToString(),
                                 true, true);
            }

            get { return canCallPlugins; }
        }

        private bool canEditGUISettings = true;

        /// <summary>
        /// Право на редактирование настроек отображения
        /// </summary>
        public bool CanEditGUISettings
        {
            set
            {
                canEditGUISettings = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_EDIT_GUI_SETTINGS_NODE), value.ToString(),
                                 true, true);
            }

            get { return canEditGUISettings; }
        }

        private bool canEditPublishSettings = true;

        /// <summary>
        /// Право на редактирование настроек порталов
        /// </summary>
        public bool CanEditPublishSettings
        {
            set
            {
                canEditPublishSettings = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, CAN_EDIT_PUBLISH_SETTINGS_NODE), value.ToString(),
                                 true, true);
            }

            get { return canEditPublishSettings; }
        }
        #endregion

	    public ConfigManagerUserGroup(XmlNodeCM xml, XmlWithSchemaDocument doc, ConfigManagerSecurity security)
        {
            // Fields are assigned before ParseXml because parsing uses doc and the security
            // instance when building users and moving rights.
            configManagerSecurityInstance = security;

            this.Node = xml;

            this.doc = doc;

            ParseXml(xml);
        }

		#region methods

		/// <summary>
		/// Reads each direct child by element name; children with other names are ignored, and the
		/// last occurrence of a repeated element wins.
		/// </summary>
		private void ParseXml(XmlNodeCM xml)
		{
			if (xml.HasChildNodes)
			{
                ConfigManagerUser user;
				
				foreach (XmlNodeCM node in xml.ChildNodes)
					switch (node.Name)
					{
						case NAME_NODE:
							name = node.InnerText;
							break;
                        case ADMIN_NODE:
                            // Admin and security-officer flags need the text "true" in any case;
                            // every other value, including empty, gives false.
                            isAdminGroup = node.InnerText.ToLower() == "true";
                            break;
                        case SECURITY_OFFICIER_NODE:
                            isSecurityOfficierGroup = node.InnerText.ToLower() == "true";
                            break;
						case USERS_NODE:
							
							usersNode = node;

							if (node.HasChildNodes)
							{
                                foreach (XmlNodeCM user_node in node.ChildNodes)
								{
                                    if (user_node.Name == USER_NODE)
                                    {
                                        // The parsed user serves only to read the login; it is
                                        // then replaced by the security's instance, and logins the
                                        // security does not know are dropped.
                                        user = new ConfigManagerUser(user_node, doc, configManagerSecurityInstance);
                                        if (!string.IsNullOrEmpty(user.Login))
                                        {
                                            user = configManagerSecurityInstance.GetUser(user.Login);
                                            // Dictionary.Add throws if two reference elements
                                            // carry the same login.
                                            if (user != null)
                                                users.Add(user.Login, user);
                                        }
                                    }
								}
							}

							break;
						case RIGHTS_NODE:
							// Each right element is detached from the group's own rights section
							// and appended to the shared rightsNode, so the loop runs until the
							// section is empty. The group's record anchor is marked changed
							// because its XML was altered.
							while (node.HasChildNodes)
							{
								if (node.FirstChild.Name == RIGHT_NODE)
								{
									XmlNodeCM rightNode = node.FirstChild;

									doc.RemoveChildNode(node, rightNode, false, false);

									XmlNodeCM groupNameNode = XmlWithSchemaDocument.GetChildByName(rightNode, "GroupName");

									if (groupNameNode != null)
										groupNameNode.InnerText = this.name;

									doc.AddChildNode(configManagerSecurityInstance.rightsNode, rightNode);

									doc.AddToChangedNodes(XmlWithSchemaDocument.GetRecordAnchor(node));
								}
							}

							break;
                        case CAN_CREATE_SHARED_NODES_NODE:
                            // Empty text does not match "false", so it turns this flag on, unlike
                            // the flags below that skip empty text.
                            canCreateSharedNodes = (node.InnerText.ToLower() != "false");
                            break;

                        case CAN_VIEW_LOGS_NODE:
                            if (string.IsNullOrEmpty(node.InnerText))
								continue;

                            // Anything other than "false" in any case counts as true: "False"
                            // gives false, "yes" gives true.
                            canViewLogs = (node.InnerText.ToLower() != "false");
                            break;

                        case CAN_VIEW_NODES_NODE:
                            if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

                            canViewNodes = (node.InnerText.ToLower() != "false");
                            break;

                        case CAN_EDIT_USERS_NODE:
                            if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

                            canEditUsers = (node.InnerText.ToLower() != "false");
                            break;

                        case CAN_EDIT_GROUPS_NODE:
                            if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

                            canEditGroups = (node.InnerText.ToLower() != "false");
                            break;
						case CAN_PUBLISH_NODE:
							if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

							canPublish = (node.InnerText.ToLower() != "false");
							break;

                        case CAN_CALL_PLUGINS_NODE:
                            if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

                            canCallPlugins = (node.InnerText.ToLower() != "false");
                            break;

                        case CAN_EDIT_GUI_SETTINGS_NODE:
                            if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

                            canEditGUISettings = (node.InnerText.ToLower() != "false");
                            break;

                        case CAN_EDIT_PUBLISH_SETTINGS_NODE:
                            if (string.IsNullOrEmpty(node.InnerText.ToLower()))
								continue;

                            canEditPublishSettings = (node.InnerText.ToLower() != "false");
                            break;

					}
			}

		}


		/// <summary>
		/// Returns false and changes nothing when the login is already a member. Otherwise it
		/// creates a reference element from the schema default under usersNode and points it at the
		/// user's node.
		/// </summary>
		public bool AddUser(ConfigManagerUser user)
		{
			bool Retvalue = false;

            if (!users.ContainsKey(user.Login))
			{
				XmlSchemaElement schUserNode = XmlWithSchemaDocument.GetSchemaChildByName(doc.GetSchemaElement(usersNode), USER_NODE);

                XmlNodeCM newNode = doc.CreateSubNodeByDefault(usersNode, schUserNode);

                doc.ChangeReference(newNode, user.Node);
                
                users.Add(user.Login, user);

				Retvalue = true;

                // When security officers are in use, joining a group clears the user's approval,
                // as do the right changes below.
                if (configManagerSecurityInstance.AllowSecurityOfficiers)
                    user.ClearApproveBy();
			}

			return Retvalue;
		}

		public void RemoveUser(ConfigManagerUser user)
		{
			// Membership is tested on the value; removal from the table and from XML then goes by
			// login.
			if (users.ContainsValue(user))
			{
                users.Remove(user.Login);

				if (usersNode.HasChildNodes)
				{
					XmlNodeCM userRefNode;
					
					foreach (XmlNodeCM node in usersNode.ChildNodes)
					{
						userRefNode = XmlWithSchemaDocument.GetChildByName(node, "Login");
						// Only the first reference whose Login child matches is removed, and the
						// break also ends enumeration right after the collection is modified.
						if (userRefNode != null && userRefNode.InnerText == user.Login)
						{
							doc.RemoveNode(node);

                            break;
						}
					}
				}

			}
		}

		public ConfigManagerUser GetUser(string login)
		{
            ConfigManagerUser user;
            // Returns null for an unknown login.
            users.TryGetValue(login, out user);
			return user;
		}

        /// <summary>
        /// Nothing happens when the logins are equal or oldLogin is not a member.
        /// </summary>
        public void ChangeUserName(string oldLogin, string newLogin)
        {
            if (oldLogin != newLogin)
            {
                ConfigManagerUser user = GetUser(oldLogin);
                if (user != null)
                {
                    // The user object is renamed before re-keying; if newLogin is already a key,
                    // Add throws after the old key has been removed.
                    user.Login = newLogin;

                    users.Remove(oldLogin);
                    users.Add(newLogin, user);

                    if (configManagerSecurityInstance.AllowSecurityOfficiers)
                        user.ClearApproveBy();

                    // The security instance is told last, after this group's table uses the new
                    // key.
                    configManagerSecurityInstance.ChangeUserName(oldLogin, newLogin);
                }
            }
        }

        /// <summary>
        /// Creates the right's XML under the shared rightsNode, not under the group, and tags it
        /// with this group's name. Returns null, changing nothing and pushing no undo entry, when
        /// path is empty or already present.
        /// </summary>
        private ConfigManagerSchemeRights AddRight(string path, ConfigManagerSchemeRights.NodeAccessRights accessRight, int customRightValue, bool setUserBlocking, bool allowUndo)
		{
			ConfigManagerSchemeRights right = null;

			if (!string.IsNullOrEmpty(path) && !rights.ContainsKey(path))
			{
                XmlSchemaElement schRightNode = XmlWithSchemaDocument.GetSchemaChildByName(doc.GetSchemaElement(configManagerSecurityInstance.rightsNode), RIGHT_NODE);

				XmlNodeCM newNode = doc.CreateSubNodeByDefault(configManagerSecurityInstance.rightsNode,schRightNode);

                right = new ConfigManagerSchemeRights(newNode, doc) { Path = path, Rights = accessRight, CustomRightValue = customRightValue, GroupName = Name };

                rights.Add(right.Path, right);

                if (allowUndo)
			    {
			        UndoGroupRightInfo undoInfo = new UndoGroupRightInfo
                    {
                        action = GroupRightAction.Add,
                        path = path,
                        rights = right.Rights,
                        customRight = right.CustomRightValue
                    };

			        undoRights.Push(undoInfo);
			    }

                if (setUserBlocking && configManagerSecurityInstance.AllowSecurityOfficiers)
                {
                    foreach (ConfigManagerUser user in users.Values)
                        user.ClearApproveBy();
                }
            }

			return right;
		}

        /// <summary>
        /// Registers an already built right without creating XML or undo entries; empty or
        /// duplicate paths are ignored.
        /// </summary>
        internal void AddRight(ConfigManagerSchemeRights accessRight)
        {
            if (!string.IsNullOrEmpty(accessRight.Path) && !rights.ContainsKey(accessRight.Path))
            {
                rights.Add(accessRight.Path, accessRight);
            }
        }

        public void RemoveRight(string path)
        {
            // No approval clearing and no undo entry.
            RemoveRight(path, false, false);
        }

        public void RemoveRight(string path, bool setUserBlocking, bool allowUndo = false)
        {
            ConfigManagerSchemeRights right;
            if (!string.IsNullOrEmpty(path) && rights.TryGetValue(path, out right))
            {
                // The entry is recorded before removal so it still holds the right's current
                // values.
                if (allowUndo)
                {
                    UndoGroupRightInfo undoInfo = new UndoGroupRightInfo
                    {
                        action = GroupRightAction.Remove,
                        path = path,
                        rights = right.Rights,
                        customRight = right.CustomRightValue
                    };

                    undoRights.Push(undoInfo);
                }

                rights.Remove(path);
                // Removes the right's XML node as well as the table entry.
                doc.RemoveNode(right.Node);

                if (setUserBlocking && configManagerSecurityInstance.AllowSecurityOfficiers)
                {
                    foreach (ConfigManagerUser user in users.Values)
                        user.ClearApproveBy();
                }
            }
        }

        public ConfigManagerSchemeRights GetRight(string path)
		{
            ConfigManagerSchemeRights right;
            // Returns null when the path has no right.
            rights.TryGetValue(path, out right);
			return right;
		}

        #region ChangeRight

        public void ChangeRight(string path, ConfigManagerSchemeRights.NodeAccessRights accessRight)
        {
            // These overloads pass 0 as the custom right value and record no undo entry.
            ChangeRight(path, accessRight, 0, false, false);
        }

        public void ChangeRight(string path, ConfigManagerSchemeRights.NodeAccessRights accessRight, bool setUserBlocking)
        {
            ChangeRight(path, accessRight, 0, setUserBlocking, false);
        }

        /// <summary>
        /// Works as an upsert: an existing right is overwritten and logs a Change entry with its
        /// old values, while a missing path goes to AddRight and logs an Add entry.
        /// </summary>
        public void ChangeRight(string path, ConfigManagerSchemeRights.NodeAccessRights accessRight, int customRightValue, bool setUserBlocking, bool allowUndo)
        {
            ConfigManagerSchemeRights right = GetRight(path);
            if (right != null)
            {
                if (allowUndo)
                {
                    UndoGroupRightInfo undoInfo = new UndoGroupRightInfo
                    {
                        action = GroupRightAction.Change,
                        path = path,
                        rights = right.Rights,
                        customRight = right.CustomRightValue
                    };

                    undoRights.Push(undoInfo);
                }

                right.Rights = accessRight;
                right.CustomRightValue = customRightValue;

                if (setUserBlocking && configManagerSecurityInstance.AllowSecurityOfficiers)
                {
                    foreach (ConfigManagerUser user in users.Values)
                        user.ClearApproveBy();
                }
            }
            else
            {
                // The return value is not used; for an empty path nothing is created.
                AddRight(path, accessRight, customRightValue, setUserBlocking, allowUndo);
            }
        }

        #endregion

        /// <summary>
        /// Drains the whole stack. Each replayed call passes allowUndo false so it pushes nothing;
        /// otherwise the loop would keep refilling the stack. Example: an Add of path p, then a
        /// Change of p from value A, replays as Change back to A, then removal of p.
        /// </summary>
        public void UndoRights()
	    {
	        while (undoRights.Count > 0)
	        {
	            UndoGroupRightInfo undoInfo = undoRights.Pop();

	            try
	            {
	                switch (undoInfo.action)
	                {
                        case GroupRightAction.Add:
                            // The one-argument RemoveRight records no undo and clears no
                            // approvals.
                            RemoveRight(undoInfo.path);
	                        break;

                        case GroupRightAction.Change:
                            // If the path no longer exists, ChangeRight adds it with the old
                            // values.
                            ChangeRight(undoInfo.path, undoInfo.rights, undoInfo.customRight, false, false);
	                        break;

                        case GroupRightAction.Remove:
                            AddRight(undoInfo.path, undoInfo.rights, undoInfo.customRight, false, false);
	                        break;
	                }
	            }
	            catch (Exception ex)
	            {
	                Log.Write(ex);
	            }
	        }
	    }

	    public void ClearUndo()
	    {
	        // Drops the history without replaying it.
	        undoRights.Clear();
	    }

	    internal void ClearRights()
	    {
	        // Empties only the table; the right elements under rightsNode stay in the document.
	        rights.Clear();
	    }

	    /// <summary>
	    /// Reads this group's right records straight from the database, sorted as a tree. The
	    /// results are new objects built from loaded XML and are not added to the rights table.
	    /// </summary>
	    public List<ConfigManagerSchemeRights> GetRightsFromDB()
		{
			List<ConfigManagerSchemeRights> Retvalue = new List<ConfigManagerSchemeRights>();

			// Выбираем записи
            Dictionary<string, string> filter = new Dictionary<string, string> {{"GroupName", name}};

            List<CAnchor> anchors = configManagerSecurityInstance.DBConnection.GetRecordsIdByFilteredColumns(configManagerSecurityInstance.rightsNode.Name,
    			                                                           filter, true, true, DictionarySortType.Tree);

			bool storeAsXml = configManagerSecurityInstance.DBConnection.IsStoreAsXml;

            var columns = XmlWithSchemaDocument.GetRecordColumns(configManagerSecurityInstance.rightsNodeSchema);
			ConfigDBRecord record;
			XmlNodeCM recordNode;
			foreach (CAnchor anchor in anchors)
			{
                // When the connection stores XML, no column list is passed; otherwise the columns
                // derived from the rights schema are requested.
                record = configManagerSecurityInstance.DBConnection.LoadNode(configManagerSecurityInstance.rightsNode.Name, anchor, storeAsXml ? null : columns[configManagerSecurityInstance.rightsNodeSchema]);

				// Тут происходит в случае вызова метода из совсем другой формы
				if (record != null)
				{
					recordNode = XmlWithSchemaDocument.LoadXml(record, configManagerSecurityInstance.rightNodeSchema, 
                                                               configManagerSecurityInstance.DBConnection, doc.Xml);
					if (recordNode != null)
					{
						Retvalue.Add(new ConfigManagerSchemeRights(recordNode));
					}
				}

			}

			return Retvalue;
		}

		/// <summary>
		/// Queries by group name and path and uses only the first matching anchor; returns null
		/// when nothing matches or the record cannot be loaded.
		/// </summary>
		public ConfigManagerSchemeRights GetRightFromDB(string rightPath)
		{
			ConfigManagerSchemeRights Retvalue =null;

			Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("GroupName", name);
			filter.Add("Path", rightPath);

            List<CAnchor> anchors = configManagerSecurityInstance.DBConnection.GetRecordsIdByFilteredColumns(configManagerSecurityInstance.rightsNode.Name,
    			                                                           filter, true, true, DictionarySortType.Tree);

			if (anchors.Count > 0)
			{
				bool storeAsXml = configManagerSecurityInstance.DBConnection.IsStoreAsXml;

                var columns = XmlWithSchemaDocument.GetRecordColumns(configManagerSecurityInstance.rightsNodeSchema);
				ConfigDBRecord record = configManagerSecurityInstance.DBConnection.LoadNode(configManagerSecurityInstance.rightsNode.Name, anchors[0], storeAsXml ? null : columns[configManagerSecurityInstance.rightsNodeSchema]);
				// Тут происходит в случае вызова метода из совсем другой формы
				if (record != null)
				{
					XmlNodeCM recordNode = XmlWithSchemaDocument.LoadXml(record, configManagerSecurityInstance.rightNodeSchema, 
                                                                 configManagerSecurityInstance.DBConnection, doc.Xml);
					if (recordNode != null)
						Retvalue = new ConfigManagerSchemeRights(recordNode);
				}
			}

			return Retvalue;

		}

		/// <summary>
		/// Deletes matching records directly in the database. The rights table and the XML document
		/// are left as they are, so callers must update those separately.
		/// </summary>
		public void RemoveRightsInDB(string rightPath)
		{
			Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("GroupName", name);
			filter.Add("Path", rightPath);

            List<CAnchor> anchors = configManagerSecurityInstance.DBConnection.GetRecordsIdByFilteredColumns(configManagerSecurityInstance.rightsNode.Name,
				                                                            filter, true, true, DictionarySortType.Tree);
			if (anchors.Count > 0)
			{
				ConfigDBRecord rightRecord=new ConfigDBRecord();

                // An empty record is filled with the schema's additional columns, which
                // DeleteNodes receives alongside the anchors.
                XmlWithSchemaDocument.FillAdditionalColumns(doc.GetSchemaElement(configManagerSecurityInstance.rightsNode), rightRecord);

                configManagerSecurityInstance.DBConnection.DeleteNodes(anchors, configManagerSecurityInstance.rightsNode.Name, rightRecord.additionalColumns, true);
			}
		}

		/// <summary>
		/// Same deletion as RemoveRightsInDB, filtered only by group name, so every stored right of
		/// this group is deleted.
		/// </summary>
		public void RemoveAllRightsInDB()
		{
			Dictionary<string, string> filter = new Dictionary<string, string>();
            filter.Add("GroupName", name);

            List<CAnchor> anchors = configManagerSecurityInstance.DBConnection.GetRecordsIdByFilteredColumns(configManagerSecurityInstance.rightsNode.Name,
	                                                            filter, true, true, DictionarySortType.Tree);
			if (anchors.Count > 0)
			{
				ConfigDBRecord rightRecord=new ConfigDBRecord();

                XmlWithSchemaDocument.FillAdditionalColumns(doc.GetSchemaElement(configManagerSecurityInstance.rightsNode), rightRecord);

                configManagerSecurityInstance.DBConnection.DeleteNodes(anchors, configManagerSecurityInstance.rightsNode.Name, rightRecord.additionalColumns, true);
			}
		}

		/// <summary>
		/// True when some stored right has exactly the given access value and its key passes
		/// Text.IsPathStartWith(path, key), i.e. path falls under that key as the helper judges.
		/// Stops at the first match.
		/// </summary>
		public bool CheckRightForNesting(string path, ConfigManagerSchemeRights.NodeAccessRights right)
		{
			bool Retvalue = false;

			foreach (KeyValuePair<string, ConfigManagerSchemeRights> r in rights)
            {
				if (Text.IsPathStartWith(path, r.Key)
					&& r.Value.Rights == right)
				{
                    Retvalue = true;
                    break;
                }
			}

            return Retvalue;
		}

	    /// <summary>
	    /// Sorts the keys so nested paths follow their parent, then compares only neighbours. When
	    /// both of a pair are NotVisible and the later is under the earlier, the later right is
	    /// removed from the table and from XML without undo.
	    /// </summary>
	    internal void ClearNestedNotVisibleRights()
	    {
            List<string> keys = new List<string>(rights.Count);
	        keys.AddRange(rights.Keys);
            keys.Sort();

	        for (int i = 1; i < keys.Count; i++)
	        {
                if (Text.IsPathStartWith(keys[i], keys[i - 1])
                    && rights[keys[i]].Rights == ConfigManagerSchemeRights.NodeAccessRights.NotVisible
                    && rights[keys[i - 1]].Rights == ConfigManagerSchemeRights.NodeAccessRights.NotVisible
                    )
                {
                    RemoveRight(keys[i]);
                    keys.RemoveAt(i);
                    // Steps back so the key that moved into slot i is compared with the same
                    // predecessor. Example: A, A/B, A/B/C all NotVisible (if the helper treats
                    // each as under the previous one): A/B is removed, then A/B/C is compared with
                    // A and removed.
                    i--;
                }
	        }
	    }

        #endregion
	}
}
