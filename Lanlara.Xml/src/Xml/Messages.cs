/*
 * Keeps a process-wide, static table of localized message texts per language, filled from XML
 * whose root holds one child element per language, with one child per message inside it. The first
 * call to Get, Get2, Set or the Language setter runs LoadIfNeeded. That reads matching embedded
 * resources of loaded assemblies, then XML files beside the executing assembly and in its Scripts
 * folder, and then listens for assemblies loaded later. Get falls back to the message name itself
 * when no text exists. Language chooses which per-language dictionary currentMessagesPool shares,
 * and messagesInFiles remembers which names each source supplied so ReloadMessages and SaveToFile
 * can revisit them.
 */
using System.Collections.Generic;
using System.Xml;
using System;
using System.Web;
using System.Reflection;
using System.IO;

namespace Lanlara.Xml
{
    public class Messages
    {
        public const string localizationFileExtension = ".localization";

        /// <summary>
        /// Keyed by the value of each language element's "language" attribute, the form that
        /// Languages lists and that Language, Get2 and Set accept. The value is the element name
        /// that keys messagesPool. The first mapping seen for a key is kept.
        /// </summary>
        static readonly Dictionary<string, string> langNamesToCodes = new Dictionary<string, string>();
        /// <summary>
        /// One dictionary of message name to text per language, keyed by the language element name.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> messagesPool = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Starts as a standalone empty dictionary. Once Language is set it is the same object as
        /// one messagesPool entry, so writes through it change that language. Until then Get finds
        /// nothing and returns names unchanged.
        /// </summary>
        static Dictionary<string, string> currentMessagesPool = new Dictionary<string, string>();
        /// <summary>
        /// For each source file or assembly path, the message names it supplied;
        /// SaveToFile(fileName, originalFileName) and ReloadMessages rely on it.
        /// </summary>
        static readonly Dictionary<string, List<string>> messagesInFiles = new Dictionary<string, List<string>>();
        /// <summary>
        /// Holds a langNamesToCodes key (an attribute value), not a messagesPool key. It is null
        /// until Language is first assigned.
        /// </summary>
        static string currentLanguage;

        /// <summary>
        /// Example: with no "Error" entry in the current language, Get("Error") returns "Error".
        /// </summary>
        public static string Get(string Name)
        {
            LoadIfNeeded();
            string result;
            if (!currentMessagesPool.TryGetValue(Name, out result))
            {
                result = Name;
            }
            return result;
        }

        /// <summary>
        /// Reads from the given language without changing Language. An unknown language or a
        /// missing name yields Name.
        /// </summary>
        public static string Get2(string Name, string language)
        {
            LoadIfNeeded();
            string result;
            string language_code = langNamesToCodes.ContainsKey(language) ? langNamesToCodes[language] : null;
            if (String.IsNullOrEmpty(language_code) || !messagesPool[language_code].TryGetValue(Name, out result))
            {
                result = Name;
            }
            return result;
        }

        /// <summary>
        /// The looked-up text is the format string, so a missing name formats the name itself.
        /// Placeholders in it must match list, or string.Format throws FormatException.
        /// </summary>
        public static string Get(string Name, params object[] list)
        {
            return string.Format(Get(Name), list);
        }

        /// <summary>
        /// Only replaces the text of a name already in the current language. Unknown names are
        /// ignored, not added; AddMessage adds them.
        /// </summary>
        public static void Set(string Name, string newValue)
        {
            LoadIfNeeded();
            if (currentMessagesPool.ContainsKey(Name))
            {
                currentMessagesPool[Name] = newValue;
            }
        }

        /// <summary>
        /// A null or empty language updates the name in every language that already has it.
        /// Otherwise only the given language changes, and only if the name exists there.
        /// </summary>
        public static void Set(string Name, string newValue, string language)
        {
            LoadIfNeeded();
            if (!String.IsNullOrEmpty(language))
            {
                string language_code = langNamesToCodes.ContainsKey(language) ? langNamesToCodes[language] : null;
                if (!String.IsNullOrEmpty(language_code) && messagesPool[language_code].ContainsKey(Name))
                {
                    messagesPool[language_code][Name] = newValue;
                }
            }
            else
            {
                foreach (string language_name in langNamesToCodes.Keys)
                {
                    if (messagesPool[langNamesToCodes[language_name]].ContainsKey(Name))
                    {
                        messagesPool[langNamesToCodes[language_name]][Name] = newValue;
                    }
                }
            }
        }

        //AssemblyLoad event listener
        static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            //Load from assembly
            LoadFromAssembly(args.LoadedAssembly, false);
        }

        /// <summary>
        /// The path is recorded in messagesInFiles, so ReloadMessages and SaveToFile(fileName,
        /// originalFileName) can find it later.
        /// </summary>
        public static void LoadFromFile(string path, bool replaceMessages)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the document does not fetch DTDs or external entities it
            // references.
            doc.XmlResolver = null;
            doc.Load(path);
            LoadDocument(doc, path, replaceMessages);
        }

        /// <summary>
        /// Messages read from a reader have no source name. They are not recorded in
        /// messagesInFiles, and ReloadMessages never revisits them.
        /// </summary>
        public static void Load(TextReader reader, bool replaceMessages)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(reader);
            LoadDocument(doc, null, replaceMessages);
        }

        private static void LoadFromAssembly(Assembly assembly, bool replaceMessages)
        {
            // A dynamic assembly (e.g. one made for a serializer) has no manifest resources to list
            if (assembly.IsDynamic) return;
            // Each matching resource is recorded under assembly.Location, which is how
            // ReloadMessages later falls back to reloading the assembly.
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // Only resources whose names start with "Lanlara.", end with ".xml" and contain
                // "Messages" are read.
                if (resourceName.StartsWith("Lanlara.") && resourceName.EndsWith(".xml") && resourceName.IndexOf("Messages", StringComparison.Ordinal) > 0)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        // A null stream leaves doc empty, and LoadDocument then skips it because
                        // it has no root element.
                        if (stream != null)
                        {
                            doc.Load(stream);
                        }
                    }

                    LoadDocument(doc, assembly.Location, replaceMessages);
                }
            }
        }

        /// <summary>
        /// Later loads overwrite earlier text for the same language and name. In LoadIfNeeded's
        /// order, a Scripts file therefore wins over a file beside the assembly, which wins over an
        /// embedded resource.
        /// </summary>
        private static void LoadDocument(XmlDocument doc, string fileName, bool replaceMessages)
        {
            //Skip empty document
            if (doc.DocumentElement != null)
            {
                //Load messages
                foreach (XmlNode messageForLanguageNode in doc.DocumentElement)
                {
                    // The element name becomes the messagesPool key. For example, <en
                    // language="English"> stores messages under "en" and maps "English" to "en".
                    string language_name = messageForLanguageNode.Name;
                    XmlAttribute languageAttribute = null;
                    // Non-element children such as comments have null Attributes, so they end up
                    // without a language attribute and are skipped below.
                    if (messageForLanguageNode.Attributes != null)
                    {
                        foreach (XmlAttribute attr in messageForLanguageNode.Attributes)
                        {
                            if (attr.Name.Equals("language"))
                            {
                                languageAttribute = attr;
                                break;
                            }
                        }
                    }

                    // A child without a "language" attribute is skipped.
                    if (languageAttribute == null)
                    {
                        continue;
                    }

                    string language_code = languageAttribute.Value;
                    if (!langNamesToCodes.ContainsKey(language_code))
                    {
                        // An existing mapping for the attribute value is never replaced.
                        langNamesToCodes[language_code] = language_name;
                    }

                    Dictionary<string, string> messagesForLanguage;
                    if (messagesPool.ContainsKey(language_name))
                    {
                        messagesForLanguage = messagesPool[language_name];
                    }
                    else
                    {
                        messagesForLanguage = new Dictionary<string, string>();
                        // A language created after Language was set becomes current at once if its
                        // attribute value matches, such as one from a resource in an assembly
                        // loaded later.
                        if (language_code.Equals(currentLanguage))
                        {
                            currentMessagesPool = messagesForLanguage;
                        }

                        messagesPool[language_name] = messagesForLanguage;
                    }

                    // Each child's name is the message key and its InnerText, with XML entities
                    // decoded, is the text. This reverses the HtmlEncode done in SaveToFile.
                    foreach (XmlNode messageNode in messageForLanguageNode.ChildNodes)
                    {
                        messagesForLanguage[messageNode.Name] = messageNode.InnerText;

                        // Without replaceMessages, each name is recorded once per source.
                        if (!String.IsNullOrEmpty(fileName))
                        {
                            if (!messagesInFiles.ContainsKey(fileName))
                            {
                                messagesInFiles.Add(fileName, new List<string>());
                            }
                            if (replaceMessages || !messagesInFiles[fileName].Contains(messageNode.Name))
                            {
                                messagesInFiles[fileName].Add(messageNode.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full discovery only while messagesPool is empty, so it repeats on each call
        /// until some source yields a language.
        /// </summary>
        private static void LoadIfNeeded()
        {
            if (messagesPool.Count == 0)
            {
                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var scriptsPath = exePath + "\\Scripts";

                //Load directly from assemblies
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in assemblies)
                {
                    // Assemblies already loaded are scanned here. Ones loaded later reach
                    // LoadFromAssembly through the AssemblyLoad handler added at the end.
                    LoadFromAssembly(assembly, false);
                }

                //Load from xml files
                if (exePath != null)
                {
                    // Within a folder, Messages*.xml files load before *.localization files, so
                    // the latter win on conflicts. Order among files of one pattern follows
                    // Directory.GetFiles.
                    foreach (string fileName in Directory.GetFiles(exePath, "Messages*.xml"))
                    {
                        LoadFromFile(fileName, false);
                    }
                    foreach (string fileName in Directory.GetFiles(exePath, "*" + localizationFileExtension))
                    {
                        LoadFromFile(fileName, false);
                    }
                }

                // Scripts loads last, so its text overrides everything found above.
                LoadFromFolder(scriptsPath, false);

                //Listener for new assemblies loading
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
            }
        }


        public static void LoadFromFolder(string folder, bool replaceMessages)
        {
            // A null or missing folder is ignored without error.
            if (folder != null && Directory.Exists(folder))
            {
                foreach (string fileName in Directory.GetFiles(folder, "Messages*.xml"))
                {
                    LoadFromFile(fileName, replaceMessages);
                }
                foreach (string fileName in Directory.GetFiles(folder, "*" + localizationFileExtension))
                {
                    LoadFromFile(fileName, replaceMessages);
                }
            }
        }

        /// <summary>
        /// Returns the messagesPool key for an attribute-form language name, or null if it is
        /// unknown. A null language throws ArgumentNullException from ContainsKey.
        /// </summary>
        public static string GetLanguageCode(string language)
        {
            if (!langNamesToCodes.ContainsKey(language))
            {
                return null;
            }
            return langNamesToCodes[language];
        }

        /// <summary>
        /// Adds or replaces text in the current language only. Before Language is set, this goes
        /// into the standalone dictionary and is not part of any language.
        /// </summary>
        public static void AddMessage(string name, string value)
        {
            if (!currentMessagesPool.ContainsKey(name))
            {
                currentMessagesPool.Add(name, value);
            }
            else
            {
                currentMessagesPool[name] = value;
            }
        }

        /// <summary>
        /// The name is recorded under fileName only when it is new to the current language.
        /// Replacing existing text records nothing.
        /// </summary>
        public static void AddMessage(string name, string value, string fileName)
        {
            if (!currentMessagesPool.ContainsKey(name))
            {
                currentMessagesPool.Add(name, value);

                if (!string.IsNullOrEmpty(fileName))
                {
                    if (!messagesInFiles.ContainsKey(fileName))
                    {
                        messagesInFiles.Add(fileName, new List<string>());
                    }
                    if (!messagesInFiles[fileName].Contains(name))
                    {
                        messagesInFiles[fileName].Add(name);
                    }
                }
            }
            else
            {
                currentMessagesPool[name] = value;
            }
        }

        /// <summary>
        /// Parameters follow LoadDocument's roles: languageName is the key callers pass to Language
        /// and Get2, and languageCode keys messagesPool. Existing entries are left as they are, and
        /// the new empty dictionary becomes current if languageName equals the current Language.
        /// </summary>
        public static void AddLanguage(string languageCode, string languageName)
        {
            if (!langNamesToCodes.ContainsKey(languageName))
            {
                langNamesToCodes[languageName] = languageCode;
            }
            if (!messagesPool.ContainsKey(languageCode))
            {
                var new_dictionary = new Dictionary<string, string>();
                if (languageName.Equals(currentLanguage))
                {
                    currentMessagesPool = new_dictionary;
                }

                messagesPool[languageCode] = new_dictionary;
            }
        }

        /// <summary>
        /// Writes every language and message in the layout LoadDocument reads back. Each
        /// messagesPool key becomes an element with its language attribute, holding one child per
        /// message with HTML-encoded text. Message names are written unescaped as element names.
        /// </summary>
        public static void SaveToFile(string fileName)
        {
            // Setting only Archive clears attributes such as ReadOnly, which would otherwise stop
            // the StreamWriter below from opening an existing file.
            if (File.Exists(fileName))
            {
                File.SetAttributes(fileName, FileAttributes.Archive);
            }
            using (StreamWriter sw = new StreamWriter(fileName, false))
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                sw.WriteLine("\t<Messages>");
                foreach (string name in langNamesToCodes.Keys)
                {
                    sw.WriteLine(String.Format("\t\t<{0} language=\"{1}\">", langNamesToCodes[name], name));
                    foreach (string message in messagesPool[langNamesToCodes[name]].Keys)
                    {
                        sw.WriteLine(
                            String.Format("\t\t\t<{0}>{1}</{0}>", message,
                                          HttpUtility.HtmlEncode(messagesPool[langNamesToCodes[name]][message])));
                    }

                    sw.WriteLine(String.Format("\t\t</{0}>", langNamesToCodes[name]));
                }

                sw.WriteLine("\t</Messages>");
            }
        }

        public static void SaveToFile(string fileName, string originalFileName)
        {
            // The messages recorded for originalFileName are written to fileName; an unknown
            // original name writes nothing.
            if (messagesInFiles.ContainsKey(originalFileName))
            {
                if (File.Exists(fileName))
                {
                    File.SetAttributes(fileName, FileAttributes.Archive);
                }
                using (StreamWriter sw = new StreamWriter(fileName, false))
                {
                    sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                    sw.WriteLine("\t<Messages>");
                    foreach (string name in langNamesToCodes.Keys)
                    {
                        sw.WriteLine(String.Format("\t\t<{0} language=\"{1}\">", langNamesToCodes[name], name));
                        // Names are written in the order recorded for the original source. A
                        // language lacking a name skips it but still gets its element.
                        foreach (string message in messagesInFiles[originalFileName])
                        {
                            if (messagesPool[langNamesToCodes[name]].ContainsKey(message))
                            {
                                sw.WriteLine(
                                    String.Format("\t\t\t<{0}>{1}</{0}>", message,
                                                  HttpUtility.HtmlEncode(messagesPool[langNamesToCodes[name]][message])));
                            }
                        }

                        sw.WriteLine(String.Format("\t\t</{0}>", langNamesToCodes[name]));
                    }

                    sw.WriteLine("\t</Messages>");
                }
            }
        }


        /// <summary>
        /// Removes the name from every language, from currentMessagesPool (which may be a separate
        /// dictionary) and from every source record. Absent names are ignored.
        /// </summary>
        public static void Clear(string name)
        {
            foreach (string language_name in langNamesToCodes.Keys)
            {
                messagesPool[langNamesToCodes[language_name]].Remove(name);
            }
            currentMessagesPool.Remove(name);
            foreach (string fileName in messagesInFiles.Keys)
            {
                messagesInFiles[fileName].Remove(name);
            }
        }

        /// <summary>
        /// Keeps only the listed names. The kept entries are copied aside first, then the original
        /// dictionaries are cleared and refilled in place, so currentMessagesPool still shares the
        /// same object as its language.
        /// </summary>
        public static void ClearNotIn(IEnumerable<string> messages)
        {
            var restMessages = new Dictionary<string, Dictionary<string, string>>();
            var restMessagesFiles = new Dictionary<string, List<string>>();
            var restCurrent = new Dictionary<string, string>();

            // A name listed twice that exists anywhere makes the Add calls below throw
            // ArgumentException before anything is cleared, so the list must hold distinct names.
            foreach (string message in messages)
            {
                foreach (string language_name in langNamesToCodes.Keys)
                {
                    if (messagesPool[langNamesToCodes[language_name]].ContainsKey(message))
                    {
                        if (!restMessages.ContainsKey(langNamesToCodes[language_name]))
                        {
                            restMessages.Add(langNamesToCodes[language_name], new Dictionary<string, string>());
                        }
                        restMessages[langNamesToCodes[language_name]].Add(
                            message, messagesPool[langNamesToCodes[language_name]][message]);
                    }
                }
                if (currentMessagesPool.ContainsKey(message))
                {
                    restCurrent.Add(message, currentMessagesPool[message]);
                }
                foreach (string fileName in messagesInFiles.Keys)
                {
                    if (messagesInFiles[fileName].Contains(message))
                    {
                        if (!restMessagesFiles.ContainsKey(fileName))
                        {
                            restMessagesFiles.Add(fileName, new List<string>());
                        }
                        restMessagesFiles[fileName].Add(message);
                    }
                }
            }
            foreach (string language_name in langNamesToCodes.Keys)
            {
                messagesPool[langNamesToCodes[language_name]].Clear();
                Dictionary<string, string> keptMessages;
                if (restMessages.TryGetValue(langNamesToCodes[language_name], out keptMessages))
                {
                    foreach (string message in keptMessages.Keys)
                    {
                        messagesPool[langNamesToCodes[language_name]].Add(
                            message, keptMessages[message]);
                    }
                }
            }
            currentMessagesPool.Clear();
            foreach (string message in restCurrent.Keys)
            {
                currentMessagesPool.Add(message, restCurrent[message]);
            }
            foreach (string fileName in restMessagesFiles.Keys)
            {
                messagesInFiles[fileName].Clear();
                messagesInFiles[fileName].AddRange(restMessagesFiles[fileName]);
            }
        }

        /// <summary>
        /// Rereads every recorded source with replaceMessages true, overwriting the current text.
        /// Names removed since are restored, while names added only in memory stay.
        /// </summary>
        public static void ReloadMessages()
        {
            foreach (string fileName in messagesInFiles.Keys)
            {
                try
                {
                    try
                    {
                        // An assembly path is not XML, so this throws and the assembly is loaded
                        // instead. A source that fails both ways is skipped without notice.
                        LoadFromFile(fileName, true);
                    }
                    catch
                    {
                        LoadFromAssembly(Assembly.LoadFrom(fileName), true);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns the attribute-form keys, the values Language and Get2 accept, in dictionary
        /// enumeration order.
        /// </summary>
        public static string[] Languages
        {
            get
            {
                string[] languages = new string[langNamesToCodes.Keys.Count];
                int i = 0;
                foreach (string language in langNamesToCodes.Keys)
                {
                    languages[i++] = language;
                }
                return languages;
            }
        }

        /// <summary>
        /// The setter loads messages first and then needs a value known to langNamesToCodes; an
        /// unknown one throws KeyNotFoundException. Assigning the current value does nothing.
        /// </summary>
        public static string Language
        {
            get { return currentLanguage; }
            set
            {
                LoadIfNeeded();
                if (currentLanguage == null || !currentLanguage.Equals(value))
                {
                    // Points currentMessagesPool at the shared dictionary rather than a copy, so
                    // Set and AddMessage edit that language directly.
                    currentMessagesPool = messagesPool[langNamesToCodes[value]];
                    currentLanguage = value;
                }
            }
        }
    }
}
