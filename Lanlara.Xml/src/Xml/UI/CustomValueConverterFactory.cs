/*
 * Builds value converters from a class reference of the form "TypeName" or "path#TypeName". A bare
 * name selects one of the built-in converters, created anew on every CreateConverter call. A path
 * selects a compiled .dll, or a .cs/.vb/.js source loaded through
 * XmlWithSchemaDocument.LoadAssembly. External converters are cached in a static map shared by all
 * factories, keyed by database ID and then by path plus type name, so one instance serves every
 * caller for that database until ResetCache clears it. InitConverter then pushes the document,
 * node, schema element and parameters into the converter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml.UI;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Чтобы использовать класс:
    /// 1) В классе должен быть реализован интерфейс CustomValueConverter
    /// 2) В файле /Configuration/schema.xsd атрибуту Lanlara:UIClassRef для типа node должно быть присвоено значение "AssemblyName.dll#Lanlara.Xml.UI.ClassName",
    ///    где AssemblyName.dll - полный путь к файлу, содержащему данный класс, например: "C:\ClassLib1.dll",
    ///    Lanlara.Xml.UI - пространство имен, 
    ///    ClassName - имя класса, реализующего интерфейс CustomValueConverter
    /// 3) Если класс описан в исходном файле, то в качестве значения атрибута Lanlara:UIClassRef указывается "SourceFileName.cs#Lanlara.Xml.UI.ClassName",
    ///    где SourceFileName.cs - полный путь к исходному файлу, содержащему данный класс.
    /// </summary>
    public class CustomValueConverterFactory
    {
        /// <summary>
        /// Outer key is DatabaseWrapper.DatabaseID and inner key is editorAssembly + TypeName;
        /// nothing is cached when no database is given.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, ConcurrentDictionary<String, CustomValueConverter>> converterCache = new ConcurrentDictionary<Guid, ConcurrentDictionary<string, CustomValueConverter>>();
        private readonly DB.DatabaseWrapper database;
        /// <summary>
        /// Null when the class reference has no '#', which sends CreateConverter to the built-in
        /// list.
        /// </summary>
        private readonly string editorAssembly;
        public string TypeName { get; private set; }
        public string Params { get; private set; }
        public XmlWithSchemaDocument xmlDocument { get; private set; }

        public CustomValueConverterFactory(string classRef, string param, XmlWithSchemaDocument doc, DatabaseWrapper db)
        {
            string[] split = classRef.Split('#');
            if (split.Length == 1)
            {
                TypeName = classRef;
            }
            else
            {
                if (split.Length != 2)
                {
                    MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
                }
                editorAssembly = split[0];
                // A path that starts neither with a drive letter and colon (as in "C:") nor with
                // two backslashes is taken as relative to the executing assembly's directory, so
                // "Conv.dll" becomes that directory + "\Conv.dll".
                if (!char.IsLetter(editorAssembly[0]) || editorAssembly[1] != ':')
                {
                    if (editorAssembly[0] != '\\' || editorAssembly[1] != '\\')
                    {
                        editorAssembly = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + '\\' + editorAssembly;
                    }
                }
                TypeName = split[1];
            }
            Params = param;
            xmlDocument = doc;
            database = db;
        }

        public CustomValueConverter CreateConverter(XmlNodeCM node)
        {
            CustomValueConverter newConverter = null;
            try
            {
                // Built-in converters are never cached.
                if (editorAssembly == null)
                {
                    switch (TypeName)
                    {
                        case "MultipleEnumValueConverter":
                            newConverter = new MultipleEnumValueConverter();
                            break;
                        case "DSNSettingConverter":
                            newConverter = new DSNSettingConverter();
                            break;
                        case "TableRadioSelectConverter":
                            newConverter = new TableRadioSelectConverter();
                            break;
                        case "PublishFileContentConverter":
                            newConverter = new PublishFileContentConverter();
                            break;
                        case "FileNameOnlyConverter":
                            newConverter = new FileNameOnlyConverter();
                            break;
                        case "DateTimeConverter":
                            newConverter = new DateTimeCustomConverter();
                            break;
                        default:
                            MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
                            break;
                    }
                }
                else
                {
                    ConcurrentDictionary<String, CustomValueConverter> dbConverterHolder;
                    // A cached instance is shared, so each caller's InitConverter reconfigures the
                    // same object.
                    if (database != null && converterCache.TryGetValue(database.DatabaseID, out dbConverterHolder) &&
                        dbConverterHolder.TryGetValue(editorAssembly + TypeName, out newConverter))
                    {
                        return newConverter;
                    }
                    string lowerEditorAssembly = editorAssembly.ToLower();
                    System.Runtime.Remoting.ObjectHandle objectHandle = null;
                    // The extension, compared case-insensitively, decides how the type is loaded;
                    // any other extension leaves objectHandle null, and null is returned.
                    if (lowerEditorAssembly.EndsWith(".dll"))
                    {
                        objectHandle = Activator.CreateInstanceFrom(editorAssembly, TypeName);
                    }
                    else if (lowerEditorAssembly.EndsWith(".cs") || lowerEditorAssembly.EndsWith(".vb") || lowerEditorAssembly.EndsWith(".js"))
                    {
                        bool compilationCached;
                        // Only the file name of the source path is passed on, together with the
                        // document's SchemaPath; without a document no assembly is loaded.
                        Assembly customAssembly = xmlDocument == null ? null : XmlWithSchemaDocument.LoadAssembly(System.IO.Path.GetFileName(editorAssembly), xmlDocument == null ? null : xmlDocument.SchemaPath, out compilationCached, xmlDocument == null ? database : xmlDocument.DBConnection);

                        if (customAssembly != null)
                        {
                            objectHandle = new System.Runtime.Remoting.ObjectHandle(customAssembly.CreateInstance(TypeName));
                        }
                    }
                    if (objectHandle != null)
                    {
                        // A type that does not implement CustomValueConverter makes this cast
                        // throw, and the catch below logs it.
                        newConverter = (CustomValueConverter)objectHandle.Unwrap();
                    }
                    if (database != null && newConverter != null)
                    {
                        dbConverterHolder = new ConcurrentDictionary<string, CustomValueConverter>();
                        // GetOrAdd keeps a holder that another thread added first, and TryAdd
                        // keeps an existing entry under the same key, so concurrent creators do
                        // not replace each other's entries.
                        dbConverterHolder = converterCache.GetOrAdd(database.DatabaseID, dbConverterHolder);
                        dbConverterHolder.TryAdd(editorAssembly + TypeName, newConverter);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so callers must be ready for a null converter.
                Log.Write(e);
            }
            return newConverter;
        }

        /// <summary>
        /// Params is assigned last because a converter such as TableRadioSelectConverter resolves
        /// its schema types from the NodeSchema set just before it; a null converter is ignored.
        /// </summary>
        public void InitConverter(CustomValueConverter custom, XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            if (custom != null)
            {
                custom.Document = xmlDocument;
                custom.Node = node;
                custom.NodeSchema = nodeSchema;
                custom.Params = Params;
            }
        }

        /// <summary>
        /// Passing a database clears only that database's entries; passing null empties the cache
        /// for every database.
        /// </summary>
        public static void ResetCache(DatabaseWrapper database)
        {
            //если сменилась база, значит надо очистить кеш. Иначе конвертер вернет значения с предыдущей базы
            if (database != null)
            {
                ConcurrentDictionary<String, CustomValueConverter> dbConverterHolder;
                if (converterCache.TryGetValue(database.DatabaseID, out dbConverterHolder))
                {
                    dbConverterHolder.Clear();
                }
            }
            else
            {
                converterCache.Clear();
            }
        }
    }
}
