/*
 * Gives plug-ins one object through which they reach the main window, the single document, the
 * user's security, logging and messages. It also raises the document, tab and plug-in-control
 * events that plug-ins subscribe to. A configuration is opened either from the database or from
 * schema and XML files; both paths build an XmlDocumentCM and go through the private Open. Open
 * asks subscribers before replacing a loaded configuration and then refills the same Document.
 * Save writes back to wherever the static isDataBase flag, set by Open, says the configuration
 * came from. Plug-ins are created by scanning a folder of DLLs and are held in a list until
 * UnloadPlugins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Schema;
using Lanlara.ConfigManagerServer.Automation;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// The host as plug-ins see it: its main window, the open document, the signed-in user's
    /// security, the log and the messages, and the events of the document's life.
    /// </summary>
    public class Application
    {
        /// <summary>
        /// Plug-ins subscribe to these events; they are raised only through the Fire methods below,
        /// each of which first checks whether there are any subscribers.
        /// </summary>
        public event DocumentOpenCloseHandler DocumentOpened;
        public event DocumentOpenCloseHandler DocumentClosed;
        public event DocumentReopeningHandler DocumentReopening;
        public event OnPluginControlsNeededHandler OnPluginControlsNeeded;
        public event OnTabSelectingHandler OnTabSelecting;
        public event OnTabCreatingHandler OnTabCreating;

        /// <summary>
        /// Holds the plug-ins created by LoadPlugins so that UnloadPlugins can reach each one.
        /// </summary>
        private readonly List<IPlugin> plugins = new List<IPlugin>();

        /// <summary>
        /// Document is created before Window, so Document is already set when the Window
        /// constructor receives this Application.
        /// </summary>
        public Application(ConfigManagerSecurity security, DatabaseWrapper db)
        {
            ConfigManagerSecurityInstance = security;
            Document = new Document(security, db);
            Window = new Window(this);
        }

        public Window Window { get; private set; }

        public Document Document { get; private set; }

        public ConfigManagerSecurity ConfigManagerSecurityInstance { get; private set; }

        public void WriteLog(Exception ex)
        {
            Log.Write(ex);
        }

        public void WriteLog(string msg)
        {
            Log.Write(msg);
        }

        public void WriteLog(string msg, Log.LogLevel level)
        {
            Log.Write(msg, level);
        }

        public string GetMessage(string key)
        {
            return Messages.Get(key);
        }

        /// <summary>
        /// Called by a publisher before it writes a file; the name may be changed on the way.
        /// </summary>
        public void FireFilePublishing(ref string fileName, XmlNodeCM node)
        {
            Log.Write(string.Format("Publishing {0}", fileName), Log.LogLevel.Debug);
        }

        public void FireFilePublished(string fileName, XmlNodeCM node)
        {
            Log.Write(string.Format("Published {0}", fileName), Log.LogLevel.Debug);
        }

        /// <summary>
        /// The tag id is written in hexadecimal; for example, id 40705 is logged as "Published tag
        /// 9F01 = " followed by the value.
        /// </summary>
        public void FireBerTlvTagPublished(XmlNodeCM node, int id, object value)
        {
            Log.Write(string.Format("Published tag {0:X} = {1}", id, value), Log.LogLevel.Debug);
        }

        /// <summary>
        /// The parameters given to one plug-in in a "Plugin1,k|v|k|v,Plugin2,..." list.
        /// </summary>
        public static List<Pair<string, string>> GetPluginParameters(string attrValue, string pluginName)
        {
            // The parsing is done by ConfigManagerServerApplication.GetPluginParameters; this
            // overload only forwards to it.
            return ConfigManagerServerApplication.GetPluginParameters(attrValue, pluginName);
        }

        /// <summary>
        /// The parameters given to one plug-in by the element's Lanlara:PluginParameters.
        /// </summary>
        public static List<Pair<string, string>> GetPluginParameters(XmlSchemaElement schemaElement, string pluginName)
        {
            // The attribute is read with a null default, so for an element without it the string
            // overload receives null.
            return GetPluginParameters(XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:PluginParameters", null), pluginName);
        }

        /// <summary>
        /// Opens the configuration stored in the database of Settings.RecentDSN: its schema (signature
        /// checked) and every dictionary.
        /// </summary>
        public bool OpenFromDatabase()
        {
            try
            {
                // Reuses the document's connection when it is open. Otherwise a new one is built
                // from the settings and kept on the Document for later loads and saves.
                DatabaseWrapper db = Document.DBConnection;
                if (db == null || !db.IsOpened)
                {
                    db = new DatabaseWrapper();
                    db.IsUseConfigManagerServer = Settings.IsUseConfigManagerServer;
                    db.ConfigManagerServerAddressPort = Settings.ConfigManagerServerAddressPort;
                    db.SinkPortForConfigManagerServer = Settings.SinkPortForConfigManagerServer;
                    db.Open(Settings.RecentDSN);
                    Document.DBConnection = db;
                }
                // The update runs only when the database needs it and the user answers Yes.
                // Answering No carries on loading against the database as it is.
                if (DatabaseUpdater.NeedUpdateDatabase(db) && MessagesGUI.MessageBox(Window.MainWindowInstance, Messages.Get("NeedUpdateDatabase"), Messages.Get("DatabaseUpdating"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    DatabaseUpdater.DoUpdateDatabase(db, Window.HideWindow);
                // A null schema means the database holds none; the user is told and nothing is
                // opened.
                XmlSchema schema = XmlWithSchemaDocument.LoadSchemaFromDB(db);
                if (schema == null)
                {
                    MessagesGUI.DisplayError(Window.MainWindowInstance, Messages.Get("NoSchemaInDatabase"));
                    return false;
                }
                XmlDocumentCM xml = new XmlDocumentCM();
                // The XML starts as the empty skeleton generated from the schema; the records are
                // filled in afterwards by LoadDictionary.
                xml.LoadXml(new XmlWithSchemaDocument(schema, false, false, null, null).Xml.OuterXml);
                // Passing fromDatabase as true makes Open set the static isDataBase flag and turn
                // on record locking. Save later relies on that flag to choose the database path.
                if (!Open(xml, schema, null, null, true))
                    return false;
                // Dictionaries are loaded only after Open, because Open is what refills the
                // Document with this schema, and GetNode finds each dictionary node by its schema
                // element's name.
                foreach (XmlSchemaElement dictionary in XmlWithSchemaDocument.GetDictionaries(schema))
                    Document.LoadDictionary(Document.GetNode(dictionary.Name));
                Window.Refresh();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure here, including one while opening the connection, is logged and
                // shown to the user, and the method then returns false.
                Log.Write(ex);
                MessagesGUI.DisplayError(Window.MainWindowInstance, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Opens the configuration file against its schema (signature checked); a file that does not
        /// exist yet gives a new configuration.
        /// </summary>
        public bool OpenFromFiles(string schemaPath, string xmlPath)
        {
            try
            {
                XmlSchema schema = XmlWithSchemaDocument.LoadSchema(schemaPath);
                XmlDocumentCM xml = new XmlDocumentCM();
                // A missing XML file is not an error: the schema's skeleton document is used, so a
                // new configuration can be built and later saved to xmlPath.
                if (File.Exists(xmlPath))
                    xml.Load(xmlPath);
                else
                    xml.LoadXml(new XmlWithSchemaDocument(schema, false, false, null, null).Xml.OuterXml);
                // Passing fromDatabase as false clears isDataBase, so a later Save writes to
                // xmlPath instead of the database.
                if (!Open(xml, schema, schemaPath, xmlPath, false))
                    return false;
                Window.Refresh();
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessagesGUI.DisplayError(Window.MainWindowInstance, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Puts the configuration into the one Document, unless a plug-in refuses to let the open one go.
        /// </summary>
        private bool Open(XmlDocumentCM xml, XmlSchema schema, string schemaPath, string xmlPath, bool fromDatabase)
        {
            // A non-null Schema means a configuration is already loaded. Subscribers may refuse to
            // let it be replaced; if they accept, DocumentClosed is raised for the old content
            // before the same Document object is refilled.
            if (Document.Schema != null)
            {
                if (!FireDocumentReopening())
                    return false;
                FireDocumentClosed();
            }
            // isDataBase is static on XmlWithSchemaDocument, so its value is shared by every
            // document instance, not only by this Document.
            XmlWithSchemaDocument.isDataBase = fromDatabase;
            Document.DoLockRecords = fromDatabase;
            Document.Create(xml, schema);
            // The paths are set after Create. After a database open both are null, so Save finds
            // no file path to fall back on.
            Document.SchemaPath = schemaPath;
            Document.XmlPath = xmlPath;
            FireDocumentOpened();
            return true;
        }

        /// <summary>
        /// Saves the changes: to the database the configuration came from, or to its file.
        /// </summary>
        public void Save()
        {
            // With no configuration open there is nothing to save.
            if (Document.Schema == null)
                return;
            try
            {
                // The database path is taken only when the configuration came from a database and
                // its connection is still open; otherwise the file path is used. When neither
                // applies nothing is written, but the current node is still refreshed.
                if (XmlWithSchemaDocument.isDataBase && Document.DBConnection != null && Document.DBConnection.IsOpened)
                {
                    XmlWithSchemaDocument.SaveErrorType result = Document.SaveToDB(false, null, false, Window.HideWindow);
                    // A non-OK result that carries a message is shown as it is. An Error result
                    // without a message falls back to the generic SaveError text. Any other non-OK
                    // result without a message is not shown.
                    if (result.Error != XmlWithSchemaDocument.SaveErrorEnum.OK && !string.IsNullOrEmpty(result.Message))
                        MessagesGUI.DisplayError(Window.MainWindowInstance, result.Message);
                    else if (result.Error == XmlWithSchemaDocument.SaveErrorEnum.Error)
                        MessagesGUI.DisplayError(Window.MainWindowInstance, Messages.Get("SaveError"));
                }
                else if (!string.IsNullOrEmpty(Document.XmlPath))
                {
                    Document.Save(Document.XmlPath);
                }
                Window.RefreshCurrentNode();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessagesGUI.DisplayError(Window.MainWindowInstance, ex.Message);
            }
        }

        /// <summary>
        /// Creates every plug-in of the DLLs in the folder (each type that is an IPlugin, a
        /// CMDefaultPlugin among them, with a parameterless constructor) and gives it this
        /// Application.
        /// </summary>
        public void LoadPlugins(string folder)
        {
            // Only the *.dll files directly in the folder are scanned. Each file is handled inside
            // its own try block, so one bad DLL does not stop the others from loading.
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    Assembly assembly = Assembly.LoadFrom(file);
                    foreach (Type type in assembly.GetTypes())
                    {
                        // Interfaces and abstract types, CMDefaultPlugin itself among them, are
                        // skipped. So are types with no public parameterless constructor for
                        // Activator to call.
                        if (typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                        {
                            IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
                            // The plug-in is added to the list before Application is set, so if
                            // that setter throws, the plug-in is still unloaded later. The general
                            // catch below then skips the remaining types in the same DLL.
                            plugins.Add(plugin);
                            plugin.Application = this;
                            Log.Write("Plugin", string.Format(Messages.Get("ScriptLoaded"), file, plugin.Version), Log.LogLevel.Info);
                        }
                    }
                }
                catch (BadImageFormatException)
                {
                    // A native DLL beside the program, not a plug-in
                }
                catch (ReflectionTypeLoadException)
                {
                    // Assembly is not a Lanlara plugin, just ignore
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        public void UnloadPlugins()
        {
            // Each Unload runs inside its own try block, so one failing plug-in does not stop the
            // others from unloading; the list is cleared afterwards in either case.
            foreach (IPlugin plugin in plugins)
            {
                try
                {
                    plugin.Unload();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            plugins.Clear();
        }

        internal void FireDocumentOpened()
        {
            if (DocumentOpened != null)
                DocumentOpened(Document);
        }

        internal void FireDocumentClosed()
        {
            if (DocumentClosed != null)
                DocumentClosed(Document);
        }

        /// <summary>
        /// False when a plug-in refuses the reopening.
        /// </summary>
        internal bool FireDocumentReopening()
        {
            // Handlers run in subscription order with one shared args object. The first handler
            // that returns false or sets Cancel ends the loop, and later handlers are not called.
            // For example, with three subscribers where the second sets Cancel, the third never
            // runs and the result is false.
            DocumentReopeningArgs args = new DocumentReopeningArgs();
            if (DocumentReopening != null)
            {
                foreach (DocumentReopeningHandler handler in DocumentReopening.GetInvocationList())
                {
                    if (!handler(args) || args.Cancel)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Follows the same stop-at-the-first-refusal rule as FireDocumentReopening.
        /// </summary>
        internal bool FireTabSelecting()
        {
            TabSelectingArgs args = new TabSelectingArgs();
            if (OnTabSelecting != null)
            {
                foreach (OnTabSelectingHandler handler in OnTabSelecting.GetInvocationList())
                {
                    if (!handler(args) || args.Cancel)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Follows the same stop-at-the-first-refusal rule as FireDocumentReopening.
        /// </summary>
        internal bool FireTabCreating()
        {
            TabCreatingArgs args = new TabCreatingArgs();
            if (OnTabCreating != null)
            {
                foreach (OnTabCreatingHandler handler in OnTabCreating.GetInvocationList())
                {
                    if (!handler(args) || args.Cancel)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The tool panels every plug-in asks to have docked.
        /// </summary>
        internal List<System.Windows.Forms.Control> FirePluginControlsNeeded()
        {
            List<System.Windows.Forms.Control> controls = new List<System.Windows.Forms.Control>();
            if (OnPluginControlsNeeded != null)
            {
                foreach (OnPluginControlsNeededHandler handler in OnPluginControlsNeeded.GetInvocationList())
                {
                    // Each handler gets fresh args, so the next plug-in neither sees nor replaces
                    // the controls of the one before. A null Controls list adds nothing.
                    PluginControlsArgs args = new PluginControlsArgs();
                    handler(args);
                    if (args.Controls != null)
                        controls.AddRange(args.Controls);
                }
            }
            return controls;
        }
    }
}
