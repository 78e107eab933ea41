/*
 * Tests of users, groups, rights, passwords, log-in and the audit log. Most tests get their
 * security object from LoadSecurity, which reads the embedded schema without the signature check
 * and fills a document either from a per-test database made by CreateDatabase or from the shared
 * security file. It then puts that document into the object through reflection. CreateOperator
 * saves a group and user and reads them back, so those tests start from persisted state. Dialog
 * tests drive WinForms forms with timers that fill text boxes and click buttons. The constructor
 * and Dispose delete the security file, and Dispose drops any database made.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster;
using Lanlara.DB;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// ConfigMaster: users, groups, rights, log-in and audit log through ConfigManagerSecurity, in file
    /// mode (ConfigManagerSecurity.xml in the program folder) and in database mode (an empty database of
    /// its own on the server of the DSN "Lanlara", dropped afterwards).
    /// The security schema is one the program loads through the schema signature check, which refuses
    /// every schema here (the maker's key is not in the tree): Load, and the tables DatabaseUpdater would
    /// make from it, stop there. The tests begin behind that check: the schema is read with the code's own
    /// XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC and handed to the security object where its Load
    /// puts it.
    /// </summary>
    public class ConfigManagerSecurityTests : IDisposable
    {
        /// <summary>
        /// A fixed prefix plus 12 hex digits of a fresh GUID, so each test instance gets its own
        /// database. The name is concatenated into SQL unquoted, so it must stay lower-case
        /// letters, digits and underscores.
        /// </summary>
        private readonly string database = "lanlara_t007cm_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Stays null in file mode. LoadSecurity(db) branches on that, and Dispose drops a database
        /// only when this is set.
        /// </summary>
        private DatabaseWrapper db;
        /// <summary>
        /// One path shared by every test of the class. xUnit runs the tests of one class one after
        /// another, and each deletes the file at start and end, so no test sees another's users.
        /// </summary>
        private static readonly string securityFile = Util.GetProgramFolder() + "ConfigManagerSecurity.xml";

        public ConfigManagerSecurityTests()
        {
            MessagesGUI.HideWindow = true;
            // File.Delete does not throw on a missing file. This gives file-mode tests a run with
            // no users saved.
            File.Delete(securityFile);
        }

        public void Dispose()
        {
            // Reset here because the constructor set it for the whole test.
            MessagesGUI.HideWindow = false;
            File.Delete(securityFile);
            if (db != null)
            {
                // The test's own connection is closed before the drop. WITH (FORCE) ends any other
                // session still attached, which would otherwise make the drop fail.
                db.Close();
                AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
        }

        /// <summary>
        /// Connects through the DSN without a Database= part, so CREATE and DROP run from outside
        /// the test database.
        /// </summary>
        private static void AdminExecute(string sql)
        {
            using (var connection = new OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// LoadSchemaWithoutValidateCRC takes a path, so the embedded resource is first copied to a
        /// temporary file. The finally block removes that file even when loading throws.
        /// </summary>
        private static XmlSchema SchemaWithoutSignatureCheck()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (Stream resource = ResourceLibrary.ResourceLibrary.GetResource("Lanlara.ResourceLibrary.Schemas.ConfigManagerSecurity.xsd"))
                using (FileStream file = File.Create(path))
                    resource.CopyTo(file);
                return XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// An empty database with the security's tables, as DatabaseUpdater makes them for a dictionary.
        /// </summary>
        private void CreateDatabase()
        {
            // Runs on the admin connection. The wrapper below then opens the new database by name.
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            XmlSchema schema = SchemaWithoutSignatureCheck();
            // The reference table is made before any dictionary table.
            db.CreateDictionary(CreateTableType.ForReferences);
            // One table per dictionary of the schema. FillAdditionalColumns gathers that
            // dictionary's extra columns into the record, UpdateDictionary adds them, and an index
            // follows.
            foreach (XmlSchemaElement dictionary in XmlWithSchemaDocument.GetDictionaries(schema))
            {
                ConfigDBRecord columns = new ConfigDBRecord();
                XmlWithSchemaDocument.FillAdditionalColumns(dictionary, columns);
                db.CreateDictionary(dictionary.Name);
                db.UpdateDictionary(dictionary.Name, columns.additionalColumns, null, null);
                db.CreateDictionaryIndex(dictionary.Name, false, null);
            }
        }

        /// <summary>
        /// Passes the instance's db, which is null unless CreateDatabase ran.
        /// </summary>
        private ConfigManagerSecurity LoadSecurity() => LoadSecurity(db);

        /// <summary>
        /// What ConfigManagerSecurity.Load does after GetSchema, with the schema read behind the check.
        /// </summary>
        internal static ConfigManagerSecurity LoadSecurity(DatabaseWrapper db)
        {
            XmlSchema schema = SchemaWithoutSignatureCheck();
            ConfigManagerSecurity security = new ConfigManagerSecurity(db);
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(schema, false, false, security, db) { ExpandAnchorRefs = false };
            // Database mode loads every top-level dictionary except the user log and the scheme
            // rights. Tests read those on demand with LoadLog and LoadRightsForGroup.
            if (db != null)
            {
                foreach (XmlNodeCM dictionary in doc.Xml.DocumentElement.ChildNodes)
                {
                    if (dictionary.Name != "ConfigManagerUserLogs" && dictionary.Name != "ConfigManagerSchemeRights")
                        doc.LoadDictionaryFromDB(dictionary, null, null, null, 0, 0, true, true, doc.DictionarySort, false);
                }
                // Rebuilds the document from the XML just filled from the database.
                doc.Create(doc.Xml, schema);
            }
            else if (File.Exists(securityFile))
            {
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(securityFile);
                doc.Create(xml, schema);
            }
            // Reflection on the private field "doc". If the field is renamed, GetField returns
            // null and SetValue throws a NullReferenceException.
            typeof(ConfigManagerSecurity).GetField("doc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(security, doc);
            // Called with no arguments only after doc is set. A renamed method fails the same way
            // as the field above.
            typeof(ConfigManagerSecurity).GetMethod("LoadHelper", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(security, null);
            return security;
        }

        /// <summary>
        /// A group "Operators" with full access to Terminals and no sight of Keys, and its user "ivan",
        /// saved and read back.
        /// </summary>
        private ConfigManagerSecurity CreateOperator(string password)
        {
            // Rights are keyed by backslash paths. Later tests check them for these two paths and
            // for paths beneath them.
            ConfigManagerSecurity security = LoadSecurity();
            ConfigManagerUserGroup group = security.AddGroup("Operators");
            group.ChangeRight("Config\\Terminals", ConfigManagerSchemeRights.NodeAccessRights.FullAccess);
            group.ChangeRight("Config\\Keys", ConfigManagerSchemeRights.NodeAccessRights.NotVisible);
            ConfigManagerUser user = security.AddUser("ivan");
            security.SetGroupForUser(user, group);
            user.Password = password;
            // Set a month ahead of now so the password is not already out of date at log-in.
            user.PasswordExpires = DateTime.Now.AddDays(30);
            security.Save();
            // The returned object is a fresh load, so tests see what Save persisted, not the
            // in-memory objects.
            return LoadSecurity();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UserOfNewGroupLogsInAndWrongPasswordIsRefused(bool inDatabase)
        {
            if (inDatabase)
                CreateDatabase();
            ConfigManagerSecurity security = CreateOperator("Secret12");

            // Only the first letter's case differs, so a refusal here shows the comparison is
            // case-sensitive. A failed log-in leaves nobody logged in.
            Assert.False(security.LoginAs("ivan", "secret12", null));
            Assert.False(security.IsLogged);
            Assert.True(security.LoginAs("ivan", "Secret12", null));
            Assert.Equal("ivan", security.CurrentUser.Login);
            Assert.Equal("Operators", security.CurrentUserGroup.Name);
            Assert.False(security.IsCurrentUserInAdminGroup);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PasswordChangeFollowsThePolicy(bool inDatabase)
        {
            if (inDatabase)
                CreateDatabase();
            ConfigManagerSecurity security = CreateOperator("Secret12");
            ConfigManagerUser user = security.GetUser("ivan");
            // Policy is length 8 or more, Strong strength and a history of 3. It is saved and
            // reloaded below so the test runs against persisted policy.
            user.PasswordMinLength = 8;
            user.PasswordStrength = ConfigManagerUser.PasswordStrengthType.Strong;
            user.LastPasswordsCount = 3;
            security.Save();
            security = LoadSecurity();
            user = security.GetUser("ivan");
            Assert.Equal(ConfigManagerUser.PasswordStrengthType.Strong, user.PasswordStrength);

            // "Ab1" is too short, and "abcdefgh1" meets the length but is refused under Strong.
            // Neither assignment throws, and VerifyPassword shows the old password is still in
            // place.
            user.Password = "Ab1";
            user.Password = "abcdefgh1";
            Assert.True(user.VerifyPassword("Secret12"));
            // Moscow2024 is accepted. Going back to Secret12 is then refused because it is within
            // the last 3 passwords.
            user.Password = "Moscow2024";
            user.Password = "Secret12";
            Assert.True(user.VerifyPassword("Moscow2024"));
            security.Save();

            // After Save and reload, only the accepted password logs in.
            security = LoadSecurity();
            Assert.False(security.LoginAs("ivan", "Secret12", null));
            Assert.True(security.LoginAs("ivan", "Moscow2024", null));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PathWithoutRightIsDenied(bool inDatabase)
        {
            if (inDatabase)
                CreateDatabase();
            ConfigManagerSecurity security = CreateOperator("Secret12");
            Assert.True(security.LoginAs("ivan", "Secret12", null));

            ConfigManagerUserGroup group = security.CurrentUserGroup;
            Assert.Equal(ConfigManagerSchemeRights.NodeAccessRights.FullAccess, group.GetRight("Config\\Terminals").Rights);
            // Keys\Master has no right of its own, but the NotVisible of its ancestor Keys applies
            // to it. Terminals\T1 inherits FullAccess instead.
            Assert.True(group.CheckRightForNesting("Config\\Keys\\Master", ConfigManagerSchemeRights.NodeAccessRights.NotVisible));
            Assert.False(group.CheckRightForNesting("Config\\Terminals\\T1", ConfigManagerSchemeRights.NodeAccessRights.NotVisible));
        }

        [Fact]
        public void ActionIsLoggedAndReadBackByUserAndDate()
        {
            // Database mode only.
            CreateDatabase();
            ConfigManagerSecurity security = CreateOperator("Secret12");
            ConfigManagerUser olga = security.AddUser("olga");
            security.SetGroupForUser(olga, security.GetGroup("Operators"));
            olga.Password = "Olga1234";
            olga.PasswordExpires = DateTime.Now.AddDays(30);
            security.Save();
            security = LoadSecurity();
            // Switched on after the reload, so only the log-ins and the action below write rows.
            security.LoggingNeeded = true;

            Assert.True(security.LoginAs("olga", "Olga1234", null));
            // The second log-in makes ivan the current user, so the row added next carries his
            // login.
            Assert.True(security.LoginAs("ivan", "Secret12", null));
            security.AddToLog("Terminal T1 published", "Publish");

            // The window of one hour each side of now holds today's rows, filtered to ivan.
            security.LoadLog(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), "ivan", null, 0, 100);
            Assert.NotEmpty(security.Logs);
            Assert.All(security.Logs, log => Assert.Equal("ivan", log.Login));
            Assert.Contains(security.Logs, log => log.LogText == "Terminal T1 published" && log.Action == "Publish");

            // olga's rows must not include ivan's action.
            security.LoadLog(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), "olga", null, 0, 100);
            Assert.DoesNotContain(security.Logs, log => log.LogText == "Terminal T1 published");
            // A window two days to one day back holds none of today's rows, so it is empty.
            security.LoadLog(DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1), "ivan", null, 0, 100);
            Assert.Empty(security.Logs);
        }

        /// <summary>
        /// Answers each log-in dialog the program shows with the next password, by clicking the user's tile.
        /// </summary>
        private static Timer AnswerLoginDialogs(string login, params string[] passwords)
        {
            // The counter and the last form are captured by the tick handler. answered walks
            // through the passwords, and last keeps a dialog that is still open from being
            // answered twice.
            int answered = 0;
            Form last = null;
            // A WinForms timer ticks on the UI thread's message loop, which the program's modal
            // log-in dialog keeps running. Ticks come every 100 ms.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in System.Windows.Forms.Application.OpenForms)
                {
                    // Once every password is used, later dialogs are left unanswered.
                    if (form is LoginDialogEx && form != last && form.Visible && answered < passwords.Length)
                    {
                        last = form;
                        ((TextBoxWithPrompt)form.Controls.Find("passwordTextBox", true)[0]).SetText(passwords[answered++]);
                        foreach (Control tile in form.Controls.Find("flowLayoutPanelAccounts", true)[0].Controls)
                        {
                            // Clicks only the tile whose account equals the login given.
                            if (((AccountButton)tile).Account == login)
                                ((AccountButton)tile).ButtonControl.PerformClick();
                        }
                        // Returns after one dialog per tick, so each password goes to a separate
                        // dialog.
                        return;
                    }
                }
            };
            timer.Start();
            // Returned so the caller's using block disposes it, which stops the ticks.
            return timer;
        }

        [Fact]
        public void LoginDialogLogsInAfterCountedWrongPasswordsAndBlocksAtTheLimitForTheNextStartToo()
        {
            // File mode.
            ConfigManagerSecurity security = CreateOperator("Secret12");
            // Set in memory only, never saved, which is why it is set again after the reload
            // below.
            security.GetUser("ivan").PasswordMaxRetryCount = 2;
            // With a limit of 2, one wrong password and then the right one still logs in.
            using (AnswerLoginDialogs("ivan", "wrong", "Secret12"))
                Assert.True(security.Login());
            Assert.Equal("ivan", security.CurrentUser.Login);

            security = LoadSecurity();
            security.GetUser("ivan").PasswordMaxRetryCount = 2;
            // Two wrong answers reach the limit of 2. Login throws and blocks the user.
            using (AnswerLoginDialogs("ivan", "wrong", "wrong again"))
                Assert.Throws<LoginException>(() => security.Login());
            Assert.True(security.GetUser("ivan").Blocked);
            Assert.False(security.IsLogged);
            // A fresh load still shows the block, so Login itself wrote it to the file without a
            // Save.
            Assert.True(LoadSecurity().GetUser("ivan").Blocked);
        }

        /// <summary>
        /// The log-in as Program.LogIn runs it once the users are read (its Load stops at the signature
        /// check here): the dialog, where the user changes the password with its own button, then Save.
        /// </summary>
        [Fact]
        public void PasswordChangedAtLogInOpensTheNextLogInInDatabaseMode()
        {
            // Database mode.
            CreateDatabase();
            ConfigManagerSecurity security = CreateOperator("Secret12");
            // Set in memory before Login. The change-password button is used only after this.
            security.GetUser("ivan").AllowChangePassword = true;
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in System.Windows.Forms.Application.OpenForms)
                    {
                        // The change dialog, once open, takes precedence. The old password and the
                        // new one twice are entered and confirmed.
                        if (form is ChangePassword && form.Visible)
                        {
                            ((TextBoxWithPrompt)form.Controls.Find("oldPassword", true)[0]).SetText("Secret12");
                            ((TextBoxWithPrompt)form.Controls.Find("newPassword", true)[0]).SetText("Moscow2024");
                            ((TextBoxWithPrompt)form.Controls.Find("newPasswordAgain", true)[0]).SetText("Moscow2024");
                            ((Button)form.Controls.Find("ok", true)[0]).PerformClick();
                            return;
                        }
                    }
                    // Otherwise the change button of the open log-in dialog is clicked.
                    // BeginInvoke posts the click, so the change dialog it opens runs after this
                    // tick handler returns instead of inside it.
                    foreach (Form form in System.Windows.Forms.Application.OpenForms)
                    {
                        if (form is LoginDialogEx && form.Visible)
                            form.BeginInvoke((Action)((Button)form.Controls.Find("changePasswordButton", true)[0]).PerformClick);
                    }
                };
                timer.Start();
                // Log-in succeeds with no password typed into the log-in dialog itself, through
                // the change alone.
                Assert.True(security.Login());
            }
            // Save persists the new password so the reload below can check it.
            security.Save();

            security = LoadSecurity();
            Assert.False(security.LoginAs("ivan", "Secret12", null));
            Assert.True(security.LoginAs("ivan", "Moscow2024", null));
        }

        /// <summary>
        /// The change-password dialog the log-in opens, for a user who keeps a password history:
        /// the password in use is refused as the new one, like those before it.
        /// </summary>
        [Fact]
        public void ChangePasswordDialogRefusesThePasswordInUseWhenAHistoryIsKept()
        {
            ConfigManagerSecurity security = CreateOperator("Secret12");
            ConfigManagerUser user = security.GetUser("ivan");
            user.AllowChangePassword = true;
            // A history of 3 is kept for this user.
            user.LastPasswordsCount = 3;
            using (ChangePassword dialog = new ChangePassword(user, true, 30, false))
            {
                // Show is not modal, so the test keeps running and can fill the controls itself.
                dialog.Show();
                // The current password is typed as old, new and repeat.
                foreach (string box in new[] { "oldPassword", "newPassword", "newPasswordAgain" })
                    ((TextBoxWithPrompt)dialog.Controls.Find(box, true)[0]).SetText("Secret12");
                ((Button)dialog.Controls.Find("ok", true)[0]).PerformClick();
                // The refused change leaves DialogResult at something other than OK.
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
            }
        }

        /// <summary>
        /// A bcrypt password field whose parameters name no salt node: the password typed twice comes back as its hash.
        /// </summary>
        [Fact]
        public void PasswordDialogHashesABcryptPasswordWithoutASaltNode()
        {
            using (PasswordDialog dialog = new PasswordDialog())
            {
                ((Lanlara.Xml.UI.CustomDialog)dialog).Params = "BCRYPT|4|16";
                dialog.Show();
                foreach (string box in new[] { "passwordTextBox", "passwordRepeatTextBox" })
                    ((TextBoxWithPrompt)dialog.Controls.Find(box, true)[0]).SetText("Secret12");
                ((Button)dialog.Controls.Find("okButton", true)[0]).PerformClick();
                Assert.NotEmpty(dialog.Value);
                // Value is hex. Its bytes are read as ASCII to get the bcrypt hash string, which
                // BCrypt.Net verifies against the typed password.
                Assert.True(BCrypt.Net.BCrypt.Verify("Secret12", System.Text.Encoding.ASCII.GetString(HexCoder.FromHexToByte(dialog.Value))));
            }
        }

        [Fact]
        public void FileModeAuditLogKeepsEveryRow()
        {
            // File mode.
            ConfigManagerSecurity security = CreateOperator("Secret12");
            security.LoggingNeeded = true;
            // The log-in writes the WorkStarted row, and AddToLog writes the second.
            Assert.True(security.LoginAs("ivan", "Secret12", null));
            security.AddToLog("Terminal T1 published", "Publish");

            // The file is read with a plain XmlDocument and no Save, so in file mode both rows are
            // written as they happen. The list must hold exactly those two rows, in order.
            XmlDocument file = new XmlDocument();
            file.Load(securityFile);
            Assert.Equal(new[] { Messages.Get("WorkStarted"), "Terminal T1 published" }, file.GetElementsByTagName("LogText").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void FileModeGroupRemovedTakesItsUserAndRightsAndIsLogged()
        {
            ConfigManagerSecurity security = CreateOperator("Secret12");
            security.LoggingNeeded = true;
            Assert.True(security.LoginAs("ivan", "Secret12", null));
            // Removes the group and also its user, as the checks after the reload show.
            security.RemoveGroup("Operators");
            security.Save();

            security = LoadSecurity();
            Assert.Null(security.GetGroup("Operators"));
            Assert.Null(security.GetUser("ivan"));
            XmlDocument file = new XmlDocument();
            file.Load(securityFile);
            // The removal itself is logged with the group name formatted into the message.
            Assert.Contains(Messages.Get("LoggingGroupRemoved", "Operators"), file.GetElementsByTagName("LogText").Cast<XmlNode>().Select(n => n.InnerText));
            // A new group with the same name gets no rights, so the old Terminals and Keys rights
            // were deleted with the group.
            security.AddGroup("Operators");
            security.LoadRightsForGroup("Operators");
            Assert.Empty(security.GetGroup("Operators").Rights);
        }

        [Fact]
        public void FileModeNewGroupCannotViewLogsAfterSaveAndReloadEither()
        {
            ConfigManagerSecurity security = LoadSecurity();
            // A new group starts without log viewing, and Save and reload keep that.
            Assert.False(security.AddGroup("Operators").CanViewLogs);
            security.Save();
            Assert.False(LoadSecurity().GetGroup("Operators").CanViewLogs);
        }

        [Fact]
        public void UnsignedSecuritySchemaIsRefused()
        {
            string message;
            // A null database means file mode. Load goes through the signature check, which
            // refuses the unsigned schema, and the message must be the localized
            // FailToOpenSchemaCRC text.
            Exception refused = Assert.ThrowsAny<Exception>(() => new ConfigManagerSecurity(null).Load(out message));
            Assert.Equal(Messages.Get("FailToOpenSchemaCRC"), refused.Message);
        }
    }
}
