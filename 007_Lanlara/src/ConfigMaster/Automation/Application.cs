using System;
using System.Collections.Generic;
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
        public event DocumentOpenCloseHandler DocumentOpened;
        public event DocumentOpenCloseHandler DocumentClosed;
        public event DocumentReopeningHandler DocumentReopening;
        public event OnPluginControlsNeededHandler OnPluginControlsNeeded;
        public event OnTabSelectingHandler OnTabSelecting;
        public event OnTabCreatingHandler OnTabCreating;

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

        public void FireBerTlvTagPublished(XmlNodeCM node, int id, object value)
        {
            Log.Write(string.Format("Published tag {0:X} = {1}", id, value), Log.LogLevel.Debug);
        }

        /// <summary>
        /// The parameters given to one plug-in in a "Plugin1,k|v|k|v,Plugin2,..." list.
        /// </summary>
        public static List<Pair<string, string>> GetPluginParameters(string attrValue, string pluginName)
        {
            return ConfigManagerServerApplication.GetPluginParameters(attrValue, pluginName);
        }

        /// <summary>
        /// The parameters given to one plug-in by the element's Lanlara:PluginParameters.
        /// </summary>
        public static List<Pair<string, string>> GetPluginParameters(XmlSchemaElement schemaElement, string pluginName)
        {
            return GetPluginParameters(XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:PluginParameters", null), pluginName);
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
