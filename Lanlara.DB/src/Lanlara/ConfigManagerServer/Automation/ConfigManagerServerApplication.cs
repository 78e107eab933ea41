/*
 * Loads plugins from the Scripts directory beside the executing assembly: pending ".plugin" files
 * first replace their installed counterparts, then each C#, VB or JScript source is compiled in
 * memory or each DLL is loaded, and every type implementing IConfigManagerServerPlugin is created
 * and handed this application. The loaded set lives in applicationPlugins, which SendMessage,
 * GetPluginsConfigSchemas and UnloadPlugins read, so LoadApplicationPlugins must run first or
 * those calls see null and do nothing. Plugins call back through the WriteLog overloads,
 * DBConnection and SendEventFromPlugin. Loading, unloading and messaging log their errors instead
 * of propagating them.
 */
using System;
using Lanlara.DB;
using System.Collections.Generic;
using System.IO;
using Lanlara.Xml;
using Lanlara.LogRoute;
using System.Reflection;
using System.CodeDom.Compiler;
using Lanlara.PublishLoadingService.Automation;

namespace Lanlara.ConfigManagerServer.Automation
{
    /// <summary>
    /// Signature of OnDatabasesOpened, which the host raises with no arguments through
    /// DoDatabasesOpened.
    /// </summary>
    public delegate void DatabasesOpenedHandler();

    /// <summary>
    /// LoadPlugin picks up any type implementing this; it needs a public parameterless constructor
    /// because instances come from Activator.CreateInstance, and Application is assigned right
    /// after construction.
    /// </summary>
    public interface IConfigManagerServerPlugin
    {
        ConfigManagerServerApplication Application { set; }
        string Name { get; }
        string Version { get; }
        /// <summary>
        /// Reached through the application's SendMessage; an exception thrown here is logged and
        /// the next matching plugin is tried.
        /// </summary>
        object SendMessage(string messageName, object parameter);
        /// <summary>
        /// Paired with GetConfigSchemaLocalization by GetPluginsConfigSchemas; if both return null
        /// or empty, the plugin is left out of the schema list.
        /// </summary>
        string GetConfigSchema();
        string GetConfigSchemaLocalization();
        void Unload();
    }

    public class ConfigManagerServerApplication
    {
        /// <summary>
        /// Suffix of a pending install: "Mail.cs.plugin" replaces "Mail.cs" on the next
        /// LoadApplicationPlugins.
        /// </summary>
        internal const string pluginInstallExt = ".plugin";

        public event DatabasesOpenedHandler OnDatabasesOpened;

        public void LoadApplicationPlugins()
        {
            try
            {
                string scriptsPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Scripts";
                if (Directory.Exists(scriptsPath))
                {
                    List<IConfigManagerServerPlugin> plugins = new List<IConfigManagerServerPlugin>();
                    //%Plugin files to be installed
                    string pluginFile;
                    // Installs pending updates before loading, so the freshly renamed files are
                    // found by the load loop below.
                    foreach(string file in Directory.GetFiles(scriptsPath, "*" + pluginInstallExt))
                    {
                        try
                        {
                            // Strips the suffix: "Mail.dll.plugin" (15 characters) minus 7 gives
                            // "Mail.dll".
                            pluginFile = file.Remove(file.Length - pluginInstallExt.Length);
                            // File.Move cannot overwrite an existing file, so the old version is
                            // deleted first; File.Delete does nothing when the target is absent,
                            // so a first install takes the same path.
                            File.Delete(pluginFile);
                            File.Move(file, pluginFile);
                        }
                        catch(Exception ex)
                        {
                            // A failed rename is logged and the loop goes on with the next pending
                            // file.
                            Log.Write(ex);
                        }
                    }
                    //%Load plugins
                    foreach (string file in Directory.GetFiles(scriptsPath))
                    {
                        // The match ignores case, as LoadPlugin lowercases the extension.
                        string ext = Path.GetExtension(file).ToLower();
                        if (ext == ".cs" || ext == ".js" || ext == ".vb" || ext == ".dll")
                        {
                            plugins.AddRange(LoadPlugin(file));
                        }
                    } 
                    // Replaces the whole set; plugins from an earlier call are not unloaded here,
                    // and if the Scripts directory is missing the field keeps its previous value.
                    applicationPlugins = plugins.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
        }

        internal IConfigManagerServerPlugin[] applicationPlugins;

        public void UnloadPlugins()
        {
            UnloadPlugins(ref applicationPlugins);
        }

        #region Plugins

        /// <summary>
        /// Returns every plugin instance found in one file: a DLL is loaded as is, a script is
        /// compiled in memory with the references it declares, and then each implementing type is
        /// instantiated.
        /// </summary>
        private List<IConfigManagerServerPlugin> LoadPlugin(string path)
        {
            List<IConfigManagerServerPlugin> result = new List<IConfigManagerServerPlugin>();
            try
            {
                string extension = Path.GetExtension(path);
                if (extension != null)
                {
                    string ext = extension.ToLower();
                    Assembly pluginImp = null;
                    if (ext.Equals(".dll"))
                    {
                        if (File.Exists(path))
                        {
                            try
                            {
                                pluginImp = Assembly.LoadFile(path);
                            }
                            catch(BadImageFormatException)
                            { 
                            // Assembly is not a valid .NET assembly, just ignore
                            }
                        }
                    }
                    else
                    {
                        // Collects assembly references for the compiler, from the script's own
                        // directives plus the fixed ones added after the switch.
                        List<string> paramsList = new List<string>(5);
                        //%--- Reference detection
                        using (TextReader reader = new StreamReader(path))
                        {
                            // Scans every line of the file, not only a header, so a reference
                            // directive may appear anywhere.
                            do
                            {
                                string line = reader.ReadLine();
                                if (line == null)
                                {
                                    break;
                                }

                                line = line.Trim();
                                string references;
                                if (line.StartsWith("//%ref"))
                                {
                                    // Skips the six characters of "//%ref": "//%ref
                                    // System.Data.dll, Foo.dll" yields the references
                                    // "System.Data.dll" and "Foo.dll" after trimming.
                                    references = line.Substring(6);
                                }
                                else if (line.StartsWith("'%ref"))
                                {
                                    // Visual Basic form of the directive, using its apostrophe
                                    // comment marker.
                                    references = line.Substring(5);
                                }
                                else
                                {
                                    continue;
                                }
                                foreach (string p in references.Split(','))
                                {
                                    paramsList.Add(p.Trim());
                                }
                            } while (true);
                        }
                        CompilerParameters pars;
                        CodeDomProvider codeProvider = null;
                        switch (ext)
                        {
                            case ".cs":
                                codeProvider = CodeDomProvider.CreateProvider("CSharp");
                                break;
                            case ".vb":
                                codeProvider = CodeDomProvider.CreateProvider("VisualBasic");
                                break;
                            case ".js":
                                codeProvider = CodeDomProvider.CreateProvider("JScript");
                                break;
                            default:
                                MessagesGUI.ThrowMessage("InvalidScriptFileExtension");
                                break;
                        }
                        paramsList.Add("System.dll");
                        paramsList.Add("System.Xml.dll");
                        paramsList.Add("System.Windows.Forms.dll");
                        // Referencing the executing assembly lets scripts implement
                        // IConfigManagerServerPlugin and use ConfigManagerServerApplication.
                        paramsList.Add(Assembly.GetExecutingAssembly().Location);
                        // GenerateInMemory keeps the compiled assembly out of the file system.
                        pars = new CompilerParameters(paramsList.ToArray()) { GenerateExecutable = false, GenerateInMemory = true };
                        if (codeProvider != null)
                        {
                            //compile the assembly
                            CompilerResults results = codeProvider.CompileAssemblyFromFile(pars, new string[] { path });
                            // Errors also holds warnings; only real errors fail the load of this
                            // file.
                            if (results.Errors.HasErrors)
                            {
                                foreach (CompilerError ce in results.Errors)
                                {
                                    // One log entry per compiler message, carrying path, line,
                                    // column and text.
                                    LogRoute.Log.Write("%ErrorIn%", new string[] { path, ce.Line.ToString(), ce.Column.ToString(), ce.ErrorText });
                                }
                                MessagesGUI.ThrowMessage("ScriptCompileErrors", path);
                            }
                            pluginImp = results.CompiledAssembly;
                        }
                    }
                    if (pluginImp != null)
                    {
                        //%go thought all the types in the assembly
                        try
                        {
                            // GetTypes throws ReflectionTypeLoadException when any type cannot be
                            // loaded; the catch below then makes the file contribute no plugins.
                            foreach (Type type in pluginImp.GetTypes())
                            {
                                bool isPlugin = false;
                                foreach (Type subType in type.GetInterfaces())
                                {
                                    // Only a direct match against this exact interface type
                                    // counts.
                                    if (subType == typeof(IConfigManagerServerPlugin))
                                    {
                                        isPlugin = true;
                                        break;
                                    }
                                }
                                if (isPlugin)
                                {
                                    //%got one! create and store it
                                    IConfigManagerServerPlugin plugin = (IConfigManagerServerPlugin)Activator.CreateInstance(type);
                                    // Added to the result before Application is set; if a
                                    // constructor throws, the outer catch returns the plugins
                                    // created so far from this file.
                                    result.Add(plugin);
                                    plugin.Application = this;
                                    Log.Write("Script", string.Format(Messages.Get("ScriptLoaded"), path, plugin.Version), Log.LogLevel.Info);
                                }
                            }
                        }
                        catch (ReflectionTypeLoadException)
                        {
                            // Assembly is not a Lanlara plugin, just ignore
                        } 
                    }
                }
            }
            catch(Exception e)
            {
                // Any other failure for this file is logged and the partial list is still
                // returned, so one bad script does not stop the others.
                LogRoute.Log.Write(e);
            }
            return result;
        }

        /// <summary>
        /// Taken by reference so the field itself is cleared; if one Unload throws, the remaining
        /// plugins are skipped and the array stays set.
        /// </summary>
        private void UnloadPlugins(ref IConfigManagerServerPlugin[] plugins)
        {
            try
            {
                if (plugins != null)
                {
                    foreach (IConfigManagerServerPlugin p in plugins)
                    {
                        p.Unload();
                    }
                    plugins = null;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Runs during garbage collection; after an explicit UnloadPlugins the field is already
        /// null and nothing happens.
        /// </summary>
        ~ConfigManagerServerApplication()
        {
            UnloadPlugins();
        }

        #endregion

        #region Messages

        /// <summary>
        /// A null or empty pluginName matches every plugin, but only the first one that returns
        /// without throwing answers; null comes back when none is loaded or all matching plugins
        /// throw.
        /// </summary>
        public object SendMessage(string pluginName, string messageName, object parameter)
        {
            if (applicationPlugins != null)
            {
                foreach (IConfigManagerServerPlugin plugin in applicationPlugins)
                {
                    if (string.IsNullOrEmpty(pluginName) || plugin.Name == pluginName)
                    {
                        try
                        {
                            return plugin.SendMessage(messageName, parameter);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                }
            }
            return null;
        }

        #endregion


        #region Configuration

        /// <summary>
        /// Builds (schema, localization) pairs, one per plugin that supplies at least one of the
        /// two.
        /// </summary>
        internal List<Pair<string, string>> GetPluginsConfigSchemas()
        {
            List<Pair<string, string>> schemas = new List<Pair<string, string>>();
            if (applicationPlugins != null)
            {
                foreach (IConfigManagerServerPlugin p in applicationPlugins)
                {
                    string schema = p.GetConfigSchema();
                    string loc = p.GetConfigSchemaLocalization();
                    if (!string.IsNullOrEmpty(schema) || !string.IsNullOrEmpty(loc))
                    {
                        schemas.Add(new Pair<string, string>(schema, loc));
                    }
                }
            }
            return schemas;
        }

        #endregion

        /// <summary>
        /// Null check keeps raising the event harmless when no handler is attached.
        /// </summary>
        internal void DoDatabasesOpened()
        {
            if (OnDatabasesOpened != null)
            {
                OnDatabasesOpened();
            }
        }


        #region Referenced by plugin

        /// <summary>
        /// Set by the host and read by plugins through their Application reference.
        /// </summary>
        public DatabaseConnection DBConnection
        {
            get;
            set;
        }

        public void WriteLog(string msg)
        {
            LogRoute.Log.Write(msg);
        }

        public void WriteLog(string msg, LogRoute.Log.LogLevel level)
        {
            LogRoute.Log.Write(msg, level);
        }

        public void WriteLog(Exception ex)
        {
            LogRoute.Log.Write(ex);
        }

        public void WriteLog(string msg, string[] strFormatParams)
        {
            LogRoute.Log.Write(msg, strFormatParams);
        }

        /// <summary>
        /// Expects alternating comma-separated names and argument lists, each list of
        /// pipe-separated key/value pairs: "Mail,host|smtp|port|25,Other,x|y" with "Mail" gives
        /// (host, smtp) and (port, 25); name matching is case-sensitive.
        /// </summary>
        public static List<Pair<string, string>> GetPluginParameters(string parameters, string pluginName)
        {
            List<Pair<string, string>> pluginParameters = new List<Pair<string, string>>();
            if (parameters != null)
            {
                string[] plugins = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Bound of Length - 1 keeps i + 1 in range, so a trailing name without an argument
                // list is ignored.
                for (int i = 0; i < plugins.Length - 1; i += 2)
                {
                    if (plugins[i].Equals(pluginName))
                    {
                        string[] pluginArgs = plugins[i + 1].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        // Likewise a key without a following value is dropped.
                        for (int j = 0; j < pluginArgs.Length - 1; j += 2)
                        {
                            pluginParameters.Add(new Pair<string, string>(pluginArgs[j], pluginArgs[j + 1]));
                        }
                        // Only the first entry with a matching name is used.
                        break;
                    }
                }
            }
            return pluginParameters;
        }

        public event SendEventFromPluginHandler OnSendEventFromPlugin;

        /// <summary>
        /// Forwards a plugin's event to the host's handlers; with none attached the call does
        /// nothing.
        /// </summary>
        public void SendEventFromPlugin(PluginEventParameters parameters)
        {
            if (OnSendEventFromPlugin != null)
            {
                OnSendEventFromPlugin(parameters);
            }
        }

        #endregion
    }

    public delegate void SendEventFromPluginHandler(PluginEventParameters parameters);
}
