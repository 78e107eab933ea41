/*
 * Hosts the download server's plugins and the events they use. LoadApplicationPlugins scans a
 * Scripts folder beside the executing assembly. It loads DLLs directly and compiles C#, VB or
 * JScript sources in memory, then creates every type implementing IDownloadServerPlugin and hands
 * each a back-reference through Application. Plugins subscribe to the events declared here; the
 * internal Fire methods raise them and log handler exceptions rather than passing them on.
 * SendMessage, GetPluginsConfigSchemas and UnloadPlugins work over applicationPlugins, which stays
 * null until loading finds the folder, so these calls do nothing useful before
 * LoadApplicationPlugins.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Log = Lanlara.LogRoute.Log;
using Lanlara.PublishLibrary;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace Lanlara.PublishLoadingService.Automation
{
    public class DownloadServerApplication
    {
        /// <summary>
        /// Suffix of a newly installed plugin file. Loading strips it and replaces any file already
        /// holding the shorter name, so "Report.cs.plugin" becomes "Report.cs".
        /// </summary>
        internal const string pluginInstallExt = ".plugin";
        /// <summary>
        /// Null before a successful load and after UnloadPlugins. SendMessage and
        /// GetPluginsConfigSchemas treat null as having no plugins.
        /// </summary>
        internal IDownloadServerPlugin[] applicationPlugins;
        internal void LoadApplicationPlugins()
        {
            try {
                string pluginScriptsFolder = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location) + @"\Scripts";

                // When the folder is missing, applicationPlugins keeps whatever value it had.
                if (Directory.Exists(pluginScriptsFolder)) {
                    List<IDownloadServerPlugin> plugins = new List<IDownloadServerPlugin>();
                
                    // Rename .plugin to .xxx
                    foreach (string fileName in Directory.GetFiles(pluginScriptsFolder, "*" + pluginInstallExt)) {
                        // Each rename has its own try, so a locked or failing file is logged and
                        // the rest still get renamed. The delete comes first because File.Move
                        // fails when the destination exists.
                        try {
                            string newName = fileName.Remove(fileName.Length - pluginInstallExt.Length);
                            File.Delete(newName);
                            File.Move(fileName, newName);
                        } catch (Exception ex) {
                            Log.Write(ex);
                        }
                    }

                    // This runs after the renames, so files installed under the suffix load in
                    // this same pass. Extensions match case-insensitively; any other file is
                    // ignored.
                    foreach (string fileName in Directory.GetFiles(pluginScriptsFolder)) {
                        if (fileName.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ||
                            fileName.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                            fileName.EndsWith(".vb", StringComparison.OrdinalIgnoreCase) ||
                            fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                            // LoadPlugin catches its own errors and returns an empty list rather
                            // than null, so AddRange is always safe here.
                            plugins.AddRange(LoadPlugin(fileName));
                        }
                    }

                    // Replaces the array wholesale; plugins held from an earlier load are not
                    // unloaded here.
                    applicationPlugins = plugins.ToArray();
                }

            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        internal void UnloadPlugins()
        {
            UnloadPlugins(ref applicationPlugins);
        }

        /// <summary>
        /// Turns one file into plugin instances. Failures are logged and end up as an empty or
        /// partial list, never as an exception.
        /// </summary>
        private List<IDownloadServerPlugin> LoadPlugin(string path) {
            List<IDownloadServerPlugin> plugins = new List<IDownloadServerPlugin>();
            try {
                string extension = Path.GetExtension(path);
                if (extension != null) {
                    extension = extension.ToLower();

                    Assembly asm = null;

                    // The extension was lowercased above, so ".DLL" takes this branch as well.
                    if (extension.Equals(".dll")) {
                        if (File.Exists(path)) {
                            try {
                                // A file that is not a managed assembly raises
                                // BadImageFormatException; swallowing it leaves asm null, so the
                                // file yields no plugins.
                                asm = Assembly.LoadFile(path);
                            }
                            catch (BadImageFormatException) {
                            }
                        }
                    }
                    else { // script
                        // Holds the extra references that the script declares in its own directive
                        // lines, before the base set is added.
                        List<string> referencedAssemblies = new List<string>(5);

                        using (TextReader tr = new StreamReader(path)) {
                            string fileLine;
                            // Every line of the file is scanned, not just a header. Lines are
                            // trimmed first, so indented directives still count.
                            while ((fileLine = tr.ReadLine()) != null) {
                                fileLine = fileLine.Trim();
                                string references;
                                // "//%ref" serves C# and JScript and "'%ref" serves VB; the rest
                                // is a comma list. For example, "//%ref Foo.dll, Bar.dll" adds
                                // "Foo.dll" and "Bar.dll".
                                if (fileLine.StartsWith("//%ref")) {
                                    references = fileLine.Substring(6);
                                }
                                else if (fileLine.StartsWith("'%ref")) {
                                    references = fileLine.Substring(5);
                                }
                                else continue;

                                string[] referencedDlls = references.Split(',');
                                foreach (string requiredAssembly in referencedDlls)
                                    referencedAssemblies.Add(requiredAssembly.Trim());
                            }
                        }
                        
                        CodeDomProvider compiler = null;
                        // Only .cs, .vb and .js reach this switch, because LoadApplicationPlugins
                        // filters extensions before calling LoadPlugin.
                        switch(extension) {
                            case ".cs":
                                compiler = CodeDomProvider.CreateProvider("CSharp");
                                break;
                            case ".vb":
                                compiler = CodeDomProvider.CreateProvider("VisualBasic");
                                break;
                            case ".js":
                                compiler = CodeDomProvider.CreateProvider("JScript");
                                break;
                            default:
                                MessagesGUI.ThrowMessage("InvalidScriptFileExtension");
                                break;
                        }
                        // These base references are added to every script. The running host
                        // assembly is included so scripts can use its types, such as
                        // DownloadServerApplication.
                        referencedAssemblies.Add("System.dll");
                        referencedAssemblies.Add("System.Xml.dll");
                        referencedAssemblies.Add("System.Windows.Forms.dll");
                        referencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);

                        // GenerateInMemory leaves no output file in the Scripts folder; the
                        // compiled assembly is used directly.
                        CompilerParameters p = new CompilerParameters(referencedAssemblies.ToArray()) {
                            GenerateExecutable = false, GenerateInMemory = true
                        };
                        
                        if (compiler != null) {
                            
                            CompilerResults r = compiler.CompileAssemblyFromFile( p, new string[] { path } );
                            
                            // Each diagnostic is logged with file, line, column and text before
                            // the compile failure is reported for the whole file.
                            if (r.Errors.Count > 0) {
                                foreach (CompilerError err in r.Errors) {

                                    Log.Write("%ErrorIn%", new string[] { path, err.Line.ToString(), err.Column.ToString(), err.ErrorText });
                                }
                                MessagesGUI.ThrowMessage("ScriptCompileErrors", path);
                            }

                            asm = r.CompiledAssembly;
                        }
                    }

                    //reflect type by IDownloadServerPlugin interface implementation :)
                    if (asm != null)
                    {
                        try {
                            // GetInterfaces includes inherited interfaces, so a type that gets the
                            // interface from a base class also counts. If GetTypes throws
                            // ReflectionTypeLoadException, the assembly contributes nothing.
                            foreach (Type t in asm.GetTypes()) {
                                bool isPlugin = false;
                                foreach (Type i in t.GetInterfaces()) {
                                    if (i == typeof (IDownloadServerPlugin)) {
                                        isPlugin = true;
                                        break;
                                    }
                                }
                                if (isPlugin) {
                                    // Needs a public parameterless constructor. A failure here
                                    // reaches the outer catch, so plugins created before it are
                                    // still returned but later types in the assembly are skipped.
                                    object scriptObject = Activator.CreateInstance(t);
                                    IDownloadServerPlugin plugin = (IDownloadServerPlugin) (scriptObject);
                                    plugins.Add(plugin);
                                    // The back-reference lets the plugin subscribe to this host's
                                    // events and call SendMessage, WriteLog and
                                    // SendEventFromPlugin.
                                    plugin.Application = this;
                                    Log.Write("Script",
                                              string.Format(Lanlara.Xml.Messages.Get("ScriptLoaded"), path, plugin.Version),
                                              Log.LogLevel.ConsoleOnly);
                                }
                            }
                        } catch (ReflectionTypeLoadException) {
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Write(ex);
            }
            return plugins;
        }

        /// <summary>
        /// Takes the array by ref so the caller's field is cleared. If any Unload throws, the
        /// exception is logged, and the remaining plugins and the nulling are skipped.
        /// </summary>
        private void UnloadPlugins(ref IDownloadServerPlugin[] plugins)
        {
            try {
                if (plugins != null) {
                    foreach (IDownloadServerPlugin script in plugins) {
                        script.Unload();
                    }
                    plugins = null;
                }
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Unloads plugins that were never explicitly unloaded. After UnloadPlugins the field is
        /// already null, so nothing runs twice.
        /// </summary>
        ~DownloadServerApplication()
        {

            UnloadPlugins(ref applicationPlugins);
        }

        /// <summary>
        /// The Fire methods all share one pattern. A null backing field means no subscribers. An
        /// exception from one handler stops the rest of the multicast chain and is logged instead
        /// of reaching the caller.
        /// </summary>
        internal void FireTerminalConnecting(TerminalConnectingHandlerArgs args) {
            try {
                if (TerminalConnectingEvent != null)
                    TerminalConnectingEvent(args);
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        internal void FireTerminalConnectingEx(TerminalConnectingExHandlerArgs args) {
            try {
                if (TerminalConnectingExEvent != null)
                    TerminalConnectingExEvent(args);
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        internal void FireTerminalProcessed(TerminalProcessedHandlerArgs args) {
            try {
                if (TerminalProcessedEvent != null)
                    TerminalProcessedEvent(args);
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// Takes NodePublishedInternalHandlerArgs and passes them straight to TerminalPublished
        /// subscribers.
        /// </summary>
        internal void FireTerminalPublished(NodePublishedInternalHandlerArgs args)
        {
            try
            {
                if (TerminalPublishedEvent != null)
                    TerminalPublishedEvent(args);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// A null or empty pluginName matches every plugin, but the first matching plugin that
        /// returns without throwing ends the loop. So only one plugin answers, and a plugin that
        /// throws passes the message on to the next match.
        /// </summary>
        public object SendMessage(string pluginName, string messageName, object parameter)
        {
            if (applicationPlugins != null) {
                foreach (IDownloadServerPlugin plugin in applicationPlugins) {
                    if (string.IsNullOrEmpty(pluginName) || plugin.Name == pluginName) {
                        try {
                            // Logging of each routed message only happens when
                            // IsCreateDebugParametersXml is set.
                            if (PublishPluginSettings.IsCreateDebugParametersXml) {
                                string message = string.Format(Lanlara.Xml.Messages.Get("SendMessage_DS"), messageName, pluginName);

                                Log.Write("Plugin", message, Log.LogLevel.Both);
                            }

                            return plugin.SendMessage(messageName, parameter);
                        }
                        catch (Exception ex) {
                            Log.Write(ex);
                        }
                    }
                }
            }
            // Null means no plugins are loaded, no name matched, or every matching plugin threw.
            return null;
        }

        /// <summary>
        /// Each pair holds the schema and then its localization. A plugin is skipped only when both
        /// are null or empty, so one side of a pair may be empty.
        /// </summary>
        internal List<Pair<string, string>> GetPluginsConfigSchemas()
        {
            List<Pair<string, string>> result = new List<Pair<string, string>>();
            if (applicationPlugins != null)
            {
                foreach (IDownloadServerPlugin plugin in applicationPlugins) {
                    string configXmlSchema = plugin.GetConfigSchema();
                    string configXmlLocSchema = plugin.GetConfigSchemaLocalization();
                    if (!string.IsNullOrEmpty(configXmlSchema) || !string.IsNullOrEmpty(configXmlLocSchema)) {
                        result.Add(new Pair<string, string>(configXmlSchema, configXmlLocSchema));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The accessors here and in every event below are lock-free. Each reads the current
        /// delegate, builds the combined one and publishes it with CompareExchange. If another
        /// thread changed the field in between, CompareExchange returns that newer value and the
        /// loop retries on it, so no concurrent subscription is lost.
        /// </summary>
        public event TerminalConnectingHandler TerminalConnecting
        {
            add
            {
                TerminalConnectingHandler handler = TerminalConnectingEvent;
                TerminalConnectingHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalConnectingHandler newHandler = (TerminalConnectingHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalConnectingHandler>(ref TerminalConnectingEvent, newHandler, priorHandler);
                } while(handler != priorHandler);
            }
            // Delegate.Remove returns the list unchanged when value is not subscribed. Removing
            // the last handler yields null, which the Fire methods treat as no subscribers.
            remove
            {
                TerminalConnectingHandler handler = TerminalConnectingEvent;
                TerminalConnectingHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalConnectingHandler newHandler = (TerminalConnectingHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalConnectingHandler>(ref TerminalConnectingEvent, newHandler, priorHandler);
                } while(handler != priorHandler);
            }
        }
        /// <summary>
        /// Backing field read directly by FireTerminalConnecting; external code can only reach it
        /// through the accessors.
        /// </summary>
        private TerminalConnectingHandler TerminalConnectingEvent;

        public event TerminalConnectingExHandler TerminalConnectingEx
        {
            add
            {
                TerminalConnectingExHandler handler = TerminalConnectingExEvent;
                TerminalConnectingExHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalConnectingExHandler newHandler = (TerminalConnectingExHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalConnectingExHandler>(ref TerminalConnectingExEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
            remove
            {
                TerminalConnectingExHandler handler = TerminalConnectingExEvent;
                TerminalConnectingExHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalConnectingExHandler newHandler = (TerminalConnectingExHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalConnectingExHandler>(ref TerminalConnectingExEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
        }
        private TerminalConnectingExHandler TerminalConnectingExEvent;

        public event TerminalProcessedHandler TerminalProcessed
        {
            add
            {
                TerminalProcessedHandler handler = TerminalProcessedEvent;
                TerminalProcessedHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalProcessedHandler newHandler = (TerminalProcessedHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalProcessedHandler>(ref TerminalProcessedEvent, newHandler, priorHandler);
                } while(handler != priorHandler);
            }
            remove
            {
                TerminalProcessedHandler handler = TerminalProcessedEvent;
                TerminalProcessedHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalProcessedHandler newHandler = (TerminalProcessedHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalProcessedHandler>(ref TerminalProcessedEvent, newHandler, priorHandler);
                } while(handler != priorHandler);
            }
        }
        private TerminalProcessedHandler TerminalProcessedEvent;
		
		/// <summary>
		/// Raised by SendEventFromPlugin, letting a plugin push events to whoever subscribed on
		/// this host.
		/// </summary>
		public event SendEventFromPluginHandler OnSendEventFromPlugin
		{
            add
            {
                SendEventFromPluginHandler handler = SendEventFromPluginEvent;
                SendEventFromPluginHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    SendEventFromPluginHandler newHandler = (SendEventFromPluginHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <SendEventFromPluginHandler>(ref SendEventFromPluginEvent, newHandler, priorHandler);
                } while(handler != priorHandler);
            }
            remove
            {
                SendEventFromPluginHandler handler = SendEventFromPluginEvent;
                SendEventFromPluginHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    SendEventFromPluginHandler newHandler = (SendEventFromPluginHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <SendEventFromPluginHandler>(ref SendEventFromPluginEvent, newHandler, priorHandler);
                } while(handler != priorHandler);
            }
        }

		private SendEventFromPluginHandler SendEventFromPluginEvent;

        /// <summary>
        /// DatabaseOpened and DatabaseClosed both carry a CommandProcessor.DatabaseInfo and are
        /// raised by FireDatabaseOpened and FireDatabaseClosed.
        /// </summary>
        public event DatabaseOpenedHandler DatabaseOpened {
            add {
                DatabaseOpenedHandler handler = DatabaseOpenedEvent;
                DatabaseOpenedHandler priorHandler;
                do {
                    priorHandler = handler;
                    DatabaseOpenedHandler newHandler = (DatabaseOpenedHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <DatabaseOpenedHandler>(ref DatabaseOpenedEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
            remove {
                DatabaseOpenedHandler handler = DatabaseOpenedEvent;
                DatabaseOpenedHandler priorHandler;
                do {
                    priorHandler = handler;
                    DatabaseOpenedHandler newHandler = (DatabaseOpenedHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <DatabaseOpenedHandler>(ref DatabaseOpenedEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
        }
        private DatabaseOpenedHandler DatabaseOpenedEvent;

        public event DatabaseClosedHandler DatabaseClosed {
            add {
                DatabaseClosedHandler handler = DatabaseClosedEvent;
                DatabaseClosedHandler priorHandler;
                do {
                    priorHandler = handler;
                    DatabaseClosedHandler newHandler = (DatabaseClosedHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <DatabaseClosedHandler>(ref DatabaseClosedEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
            remove {
                DatabaseClosedHandler handler = DatabaseClosedEvent;
                DatabaseClosedHandler priorHandler;
                do {
                    priorHandler = handler;
                    DatabaseClosedHandler newHandler = (DatabaseClosedHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <DatabaseClosedHandler>(ref DatabaseClosedEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
        }
        private DatabaseClosedHandler DatabaseClosedEvent;

        internal void FireDatabaseOpened(CommandProcessor.DatabaseInfo args) {
            try {
                if (DatabaseOpenedEvent != null)
                    DatabaseOpenedEvent(args);
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        internal void FireDatabaseClosed(CommandProcessor.DatabaseInfo args) {
            try {
                if (DatabaseClosedEvent != null)
                    DatabaseClosedEvent(args);
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        public event StartedHandler OnStarted
        {
            add
            {
                StartedHandler handler = OnStartedHandler;
                StartedHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    StartedHandler newHandler = (StartedHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <StartedHandler>(ref OnStartedHandler, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
            remove
            {
                StartedHandler handler = OnStartedHandler;
                StartedHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    StartedHandler newHandler = (StartedHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <StartedHandler>(ref OnStartedHandler, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
        }
        /// <summary>
        /// Backing field for OnStarted, despite its handler-like name.
        /// </summary>
        private StartedHandler OnStartedHandler;

        /// <summary>
        /// Raises OnStarted with no arguments, using the same logging guard as the other Fire
        /// methods.
        /// </summary>
        internal void FireOnStarted() {
            try {
                if (OnStartedHandler != null)
                    OnStartedHandler();
            } catch (Exception ex) {
                Log.Write(ex);
            }
        }

        public event TerminalPublishedHandler TerminalPublished
        {
            add
            {
                TerminalPublishedHandler handler = TerminalPublishedEvent;
                TerminalPublishedHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalPublishedHandler newHandler = (TerminalPublishedHandler)Delegate.Combine(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalPublishedHandler>(ref TerminalPublishedEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
            remove
            {
                TerminalPublishedHandler handler = TerminalPublishedEvent;
                TerminalPublishedHandler priorHandler;
                do
                {
                    priorHandler = handler;
                    TerminalPublishedHandler newHandler = (TerminalPublishedHandler)Delegate.Remove(priorHandler, value);
                    handler =
                        System.Threading.Interlocked.CompareExchange
                        <TerminalPublishedHandler>(ref TerminalPublishedEvent, newHandler, priorHandler);
                } while (handler != priorHandler);
            }
        }
        /// <summary>
        /// Backing field for TerminalPublished, read by FireTerminalPublished.
        /// </summary>
        private TerminalPublishedHandler TerminalPublishedEvent;
		
        /// <summary>
        /// The WriteLog overloads give plugins, which hold this object as Application, access to
        /// the shared log without referencing Log themselves.
        /// </summary>
        public void WriteLog(string msg)
        {
            Log.Write(msg);
        }

        public void WriteLog(string msg, Log.LogLevel level)
        {
            Log.Write(msg, level);
        }
		
		public void WriteLog(Exception ex)
        {
            Log.Write(ex);
        }
        
        public void WriteLog(string msg, string[] strFormatParams)
        {
            Log.Write(msg, strFormatParams);
        }

        /// <summary>
        /// Gets plugin custom parameters from publish parameters
        /// </summary>
        /// <param name="parameters">publish parameters</param>
        /// <param name="pluginName">plugin name</param>
        /// <returns>key-value list</returns>
        public static List<Pair<string, string>> GetPluginParameters(string parameters, string pluginName)
        {
            List<Pair<string, string>> result = new List<Pair<string, string>>();

            // Null parameters give an empty list.
            if (parameters != null)
            {
                // The format alternates plugin names and parameter blocks, separated by commas;
                // each block alternates keys and values, separated by pipes. For
                // "A,k1|v1,B,x|1|y|2" with pluginName "B", j=2 matches and yields (x,1) and (y,2).
                // Empty segments are dropped before pairing.
                string[] plugins = parameters.Split(new char[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);

                // Stepping by two, with the bound at Length-1, ignores a trailing name that has no
                // block.
                for (int j = 0; j < plugins.Length - 1; j += 2)
                {
                    // Names match by ordinal, case-sensitive Equals. Only the first match is used,
                    // because of the break below.
                    if (plugins[j].Equals(pluginName))
                    {
                        string[] pluginParametersList = plugins[j + 1].Split(new char[] { '|' },
                        StringSplitOptions.RemoveEmptyEntries);

                        // A key with no value after it, as in "k1|v1|k2", is ignored.
                        for (int i = 0; i < pluginParametersList.Length - 1; i += 2)
                        {
                            result.Add(new Pair<string, string>(pluginParametersList[i],
                                pluginParametersList[i + 1]));
                        }
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike the Fire methods, this raises the event without a try/catch, so a handler's
        /// exception reaches the plugin that called it.
        /// </summary>
        public void SendEventFromPlugin(PluginEventParameters parameters)
        {
            if (SendEventFromPluginEvent != null)
                SendEventFromPluginEvent(parameters);
        }
    }
}
