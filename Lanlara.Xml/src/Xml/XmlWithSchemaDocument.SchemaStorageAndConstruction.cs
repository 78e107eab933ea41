/*
 * Loads, checks, customizes and stores the XML schema behind a configuration document, and builds
 * XmlWithSchemaDocument instances around that schema. LoadSchemaFromDB reads the schema from the
 * database, then applies localization data and a stored customization file. The customization file
 * is read through a second XmlWithSchemaDocument built from an embedded settings schema and fed to
 * CustomizeSchema. CustomizeSchema walks the schema tree three times, matching each element's
 * computed path against setting nodes, and marks matches as omitted, defaulted or published. The
 * save path accepts a schema only after its RSA signature verifies, then stores the raw and the
 * prepared text as two records. Create swaps in a new document and schema, normalizes and links
 * the nodes, resets all change tracking, and saves at once if linking queued changed anchors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

using Lanlara.DB;
using Lanlara.Utils;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.Xml.UI;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        private readonly Random rndForFileName = new Random();

        /// <summary>
        /// Runs once per process before any instance or static member is used, filling the shared
        /// fields declared further down.
        /// </summary>
        static XmlWithSchemaDocument()
        {
            rand = new Random();
            // These hashes come from the constant strings, so every instance in one process sees
            // the same three values.
            hashInsert = strInsert.GetHashCode();
            hashChange = strChange.GetHashCode();
            hashRemove = strRemove.GetHashCode();
            // Attribute names that are cleaned from a single node only; the second set below lists
            // names cleaned across a whole subtree.
            nodeOnlyCleanAttrs = new HashSet<string>();
            nodeOnlyCleanAttrs.Add("FavoriteNode");
            nodeOnlyCleanAttrs.Add("PartialNode");

            subtreeCleanAttrs = new HashSet<string>();
            subtreeCleanAttrs.Add("StopProcessAnchorReferences");
            subtreeCleanAttrs.Add("TempAnchor");
            subtreeCleanAttrs.Add("EnumAsIndex");
            subtreeCleanAttrs.Add("EnumAsName");
            subtreeCleanAttrs.Add("RemoveAfterProcessing");
            subtreeCleanAttrs.Add("NoItemNode");
            // One entry goes through SchemeAttributes.GetShortName while "Lanlara:Omit" below is
            // added in its prefixed form, so the set holds both spellings as they are produced.
            subtreeCleanAttrs.Add(SchemeAttributes.GetShortName("Lanlara:ReadOnly"));
            subtreeCleanAttrs.Add("Number");

            subtreeCleanAttrs.Add("Lanlara:Omit");
            // Static state starts out flagged as not database-backed.
            isDataBase = false;

        }

        #region Public properties of schema

        /// <summary>
        /// Builds a path key for a schema element by joining element names from the nearest
        /// Lanlara:Ref ancestor (or the schema root) down to the element, with no separator. For
        /// Root &gt; Group &gt; Item with no Ref above Item, the result is "RootGroupItem". With
        /// replaceAnchorRef, each element carrying Lanlara:AnchorRef is swapped for the element it
        /// names under the first top-level element, and the walk goes on up that element's parents.
        /// Results are memoized per element in schemaElementPaths, which the caller owns and shares
        /// across calls.
        /// </summary>
        private static string GetFullNodePathWithRefTypes(XmlSchemaObject schema, bool replaceAnchorRef, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths)
        {
            // Both halves are stored on the first computation. StringBuilder.ToString does not
            // return null, so a cached entry answers either kind of request from then on.
            Pair<string, string> foundPath;
            // Each element caches two paths: First follows the real parent chain, Second follows
            // the chain with Lanlara:AnchorRef targets swapped in. A cached entry is reused only
            // when the requested half is not null.
            if (schemaElementPaths.TryGetValue(schema, out foundPath) && ((!replaceAnchorRef && foundPath.First != null) || (replaceAnchorRef && foundPath.Second != null)))
            {
                return replaceAnchorRef ? foundPath.Second : foundPath.First;
            }

            // Names are pushed while walking upward and popped later, which reverses them into
            // root-to-leaf order. The running lengths size the builders ahead of time.
            var path = new Stack<string>();
            var pathLength = 0;
            var searchSchema = schema;
            var secondSchema = schema;
            XmlSchema schemaToSearchFor = null;
            XmlSchemaElement rootElement = null;

            var secondPath = new Stack<string>();
            var secondPathLength = 0;

            // Two walks run in step: searchSchema follows real parents and secondSchema follows
            // the anchor-substituted chain. The loop ends only when both have run out.
            while (true)
            {
                // Parents such as complex types, sequences and the XmlSchema itself fail this
                // cast, so they add nothing to either path while the walk moves through them.
                var curSearchSchema = searchSchema as XmlSchemaElement;
                var curSecSchema = secondSchema as XmlSchemaElement;

                // The AnchorRef lookup runs only on the second chain. The first chain keeps the
                // element as declared.
                var anchorRefValue = GetSchemaAttribute(curSecSchema, "Lanlara:AnchorRef", null);
                if (!string.IsNullOrEmpty(anchorRefValue))
                {
                    // The schema root and its first item are resolved once, from the first
                    // AnchorRef met, and are reused for any later AnchorRef higher up.
                    if (schemaToSearchFor == null)
                    {
                        schemaToSearchFor = GetSchemaRoot(curSecSchema);
                        rootElement = (XmlSchemaElement)schemaToSearchFor.Items[0];
                    }
                    // The named target takes the element's place. Its own name is pushed below,
                    // and the walk then climbs from the target's parent, not from the original
                    // parent.
                    secondSchema = GetSchemaChild(rootElement, anchorRefValue);
                    curSecSchema = secondSchema as XmlSchemaElement;
                }

                if (curSearchSchema != null)
                {
                    path.Push(curSearchSchema.Name);
                    pathLength += curSearchSchema.Name.Length;
                }

                if (curSecSchema != null)
                {
                    secondPath.Push(curSecSchema.Name);
                    secondPathLength += curSecSchema.Name.Length;
                }

                // Both cursors advance before the exit and Ref checks. A chain that ended earlier
                // stays null through the null-conditional.
                searchSchema = searchSchema?.Parent;
                secondSchema = secondSchema?.Parent;

                // Example: if the first chain reaches the XmlSchema's null parent while the second
                // is still climbing a target's parents, the loop keeps going for the second chain
                // only.
                if (searchSchema == null && secondSchema == null)
                    break;

                // A Lanlara:Ref element above the start element ends its walk once its own name
                // is pushed, so paths start at the nearest Ref ancestor and not at the document
                // root. The start element itself is never treated as a cut point.
                if (curSearchSchema != null && curSearchSchema != schema && GetSchemaAttribute(curSearchSchema, "Lanlara:Ref", false))
                {
                    searchSchema = null;
                }

                // Same cut rule for the second chain, checked on the element after any AnchorRef
                // swap. A target that carries Lanlara:Ref therefore ends the substituted path at
                // its own name.
                if (curSecSchema != null)
                {
                    if (curSecSchema != schema)
                    {
                        if (GetSchemaAttribute(curSecSchema, "Lanlara:Ref", false))
                        {
                            secondSchema = null;
                        }
                    }
                }
            }

            // Popping empties the stack root-first. For pushes Item, Group, Root the builder
            // receives Root, Group, Item.
            var pathBuilder = new StringBuilder(pathLength);
            while (path.Count > 0)
            {
                pathBuilder.Append(path.Pop());
            }

            var secondPathBuilder = new StringBuilder(secondPathLength);
            while (secondPath.Count > 0)
            {
                secondPathBuilder.Append(secondPath.Pop());
            }

            var foundResultPath = pathBuilder.ToString();
            var foundResultSecondPath = secondPathBuilder.ToString();
            // Storing with the indexer overwrites any earlier entry for this element, unlike
            // Dictionary.Add.
            schemaElementPaths[schema] = new Pair<string, string>(foundResultPath, foundResultSecondPath);
            return replaceAnchorRef ? foundResultSecondPath : foundResultPath;
        }

        #region Schema customization functions

        /// <summary>
        /// Customizes schema with user settings
        /// </summary>
        public static void CustomizeSchema(XmlSchema schema, XmlWithSchemaDocument schemaSettings)
        {
            // One path cache is shared by all three passes, so each element's paths are computed
            // once per call. Order matters: omit flags are set first, then default values, then
            // published flags, each pass matching setting nodes by their PathReal text.
            var schemaElementPaths = new Dictionary<XmlSchemaObject, Pair<string, string>>();

            // remove elements which mark for removing
            ProcessCustomizedSchemaNodes(schema, schemaSettings, "ConfigManagerXSDSettings/ExcludedNodes/ExcludedNode", MarkElementForRemove, schemaElementPaths);

            // set default values for elements
            ProcessCustomizedSchemaNodes(schema, schemaSettings, "ConfigManagerXSDSettings/DefaultValueNodes/DefaultValueNode", MarkElementForDefault, schemaElementPaths);

            // add published flag to elements
            ProcessCustomizedSchemaNodes(schema, schemaSettings, "ConfigManagerXSDSettings/PublishedNodes/PublishedNode", MarkElementForPublishing, schemaElementPaths);
        }

        /// <summary>
        /// Collects every setting node under pathSetting into a map keyed by its PathReal child
        /// text, then walks the schema from its first item and lets the helper call
        /// customizationAction on each match.
        /// </summary>
        private static void ProcessCustomizedSchemaNodes(XmlSchema schema, XmlWithSchemaDocument settings, string pathSetting, CustomizationProcessSchemaDelegate customizationAction, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths)
        {
            var processingNodes = new Dictionary<string, XmlNodeCM>();

            // The XPath runs against the settings document's own XML, not against the schema being
            // customized.
            var navigator = settings.Xml.CreateNavigator();
            var expression = navigator.Compile(pathSetting);
            var settingNodes = (XPathNodeIterator)navigator.Evaluate(expression);
            if (settingNodes != null)
            {
                while (settingNodes.MoveNext())
                {
                    if (settingNodes.Current == null) continue;
                    // Nodes that are not XmlNodeCM are skipped, as are entries with no PathReal
                    // child below.
                    var currentNavigator = settingNodes.Current.UnderlyingObject as XmlNodeCM;

                    if (currentNavigator == null)
                        continue;

                    var pathNode = GetNode(currentNavigator, "PathReal");
                    if (pathNode != null)
                    {
                        // Dictionary.Add throws ArgumentException if two setting nodes carry the
                        // same PathReal text, and that exception leaves this method.
                        processingNodes.Add(pathNode.InnerText, currentNavigator);
                    }
                }
            }

            // The schema's first item is cast directly. A schema whose first item is not an
            // XmlSchemaElement throws InvalidCastException here.
            ProcessCustomizedSchemaNodesHelper((XmlSchemaElement)schema.Items[0], null, processingNodes, customizationAction, schemaElementPaths);
        }

        /// <summary>
        /// Recursive walk that offers each element, and each enumeration value's name, to
        /// customizationAction. pathPrefix carries the anchor-substituted path of enclosing
        /// elements whose content comes from a named complex type, so matches inside shared types
        /// are told apart by where they are used.
        /// </summary>
        private static void ProcessCustomizedSchemaNodesHelper(XmlSchemaElement element, string pathPrefix, Dictionary<string, XmlNodeCM> processingNodes, CustomizationProcessSchemaDelegate customizationAction, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths)
        {
            var path = new StringBuilder();
            if (!string.IsNullOrEmpty(pathPrefix))
            {
                path.Append(pathPrefix);
            }

            // This anchor-substituted path is used only as the prefix for children. The element's
            // own match below uses the plain path.
            path.Append(GetFullNodePathWithRefTypes(element, true, schemaElementPaths));

            // process current schema element
            CheckSchemaNodeForCustomization(element, pathPrefix, processingNodes, customizationAction, schemaElementPaths);

            // process schema children
            var children = GetSchemaChildren(element);
            if (children != null)
            {
                // Computed once, outside the loop, because every child uses the same candidate
                // prefix.
                var curPath = path.ToString();
                foreach (XmlSchemaElement subElement in children)
                {
                    // process child
                    if (!CheckRecurseElementType(subElement))
                    {
                        // The prefix grows only when the element has a complex type from
                        // CheckSchemaComplexType and no inline SchemaType, that is, when its type
                        // is referenced by name. Otherwise children inherit the current prefix
                        // unchanged. Children for which CheckRecurseElementType is true are not
                        // descended into, but their enumeration names are still checked below.
                        ProcessCustomizedSchemaNodesHelper(subElement, CheckSchemaComplexType(element) != null && element.SchemaType == null ? curPath : pathPrefix, processingNodes, customizationAction, schemaElementPaths);
                    }

                    // apply customization to enumerations' "names"
                    if (IsEnum(subElement))
                    {
                        // Enumerations are looked up on the child itself, whether or not it was
                        // recursed into above.
                        var subElementSimpleType = CheckSchemaSimpleType(subElement);
                        if (subElementSimpleType != null)
                        {
                            var restriction = subElementSimpleType.Content as XmlSchemaSimpleTypeRestriction;
                            var list = subElementSimpleType.Content as XmlSchemaSimpleTypeList;
                            if (list != null)
                            {
                                // For a list type, the facets come from the item type's
                                // restriction rather than from the list.
                                restriction = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                            }

                            if (restriction != null)
                            {
                                foreach (var enumObj in restriction.Facets)
                                {
                                    var item = (XmlSchemaFacet)enumObj;
                                    var enumFacet = item as XmlSchemaEnumerationFacet;
                                    if (enumFacet != null)
                                    {
                                        XmlAttribute nameAttr = null;
                                        if (enumFacet.UnhandledAttributes != null)
                                        {
                                            // The match on the Lanlara:Name attribute ignores
                                            // case.
                                            nameAttr = Array.Find(enumFacet.UnhandledAttributes, attr => attr.Name.ToLower() == "Lanlara:Name".ToLower());
                                        }

                                        if (nameAttr != null)
                                        {
                                            string enumNameKey;
                                            // A named simple type keys by type name, so every
                                            // element using that type shares one setting. Example:
                                            // type "ColorType" with facet "Red" gives
                                            // "ColorTypeRedName". An anonymous type keys by the
                                            // element's anchor-substituted path instead, and
                                            // pathPrefix is not part of either key.
                                            if (!subElement.SchemaTypeName.IsEmpty)
                                            {
                                                enumNameKey = subElement.SchemaTypeName.Name + enumFacet.Value + "Name";
                                            }
                                            else
                                            {
                                                enumNameKey = GetFullNodePathWithRefTypes(subElement, true, schemaElementPaths) + enumFacet.Value + "Name";
                                            }

                                            if (processingNodes.ContainsKey(enumNameKey))
                                            {
                                                // The action receives the element that owns the
                                                // enumeration, not the facet.
                                                customizationAction(subElement, processingNodes[enumNameKey]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches one element by pathPrefix plus its plain path, the one with AnchorRef targets
        /// left unswapped. With prefix "RootShared" and plain path "Item", the lookup key is
        /// "RootSharedItem".
        /// </summary>
        private static void CheckSchemaNodeForCustomization(XmlSchemaElement element, string pathPrefix, Dictionary<string, XmlNodeCM> processingNodes, CustomizationProcessSchemaDelegate customizationAction, Dictionary<XmlSchemaObject, Pair<string, string>> schemaElementPaths)
        {
            var path = "";
            if (!string.IsNullOrEmpty(pathPrefix))
            {
                path = pathPrefix;
            }

            path += GetFullNodePathWithRefTypes(element, false, schemaElementPaths);

            // process current schema element
            if (processingNodes.ContainsKey(path))
            {
                customizationAction(element, processingNodes[path]);
            }
        }

        /// <summary>
        /// Sets Lanlara:Omit to true on the element. The setting node's content is not read.
        /// </summary>
        private static void MarkElementForRemove(XmlSchemaElement element, XmlNodeCM settingNode)
        {
            // mark element for removing
            AddSchemaAttribute(element, "Lanlara:Omit", true);
        }

        /// <summary>
        /// Copies the DefaultValue child's text into the element's default. An empty child sets an
        /// empty default. A missing child leaves the element unchanged.
        /// </summary>
        private static void MarkElementForDefault(XmlSchemaElement element, XmlNodeCM settingNode)
        {
            // set default value for element

            // get value for default
            var defaultValueNode = GetNode(settingNode, "DefaultValue");
            if (defaultValueNode != null)
            {
                element.DefaultValue = defaultValueNode.InnerText;
            }
        }

        private static void MarkElementForPublishing(XmlSchemaElement element, XmlNodeCM settingNode)
        {
            // add published attribute for element

            // get value for published
            var node = GetNode(settingNode, "Published");
            if (node != null)
            {
                // Any text other than "true", in any letter case, writes false. A missing
                // Published child writes nothing.
                AddSchemaAttribute(element, "Lanlara:Published", string.Compare(node.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0);
            }
        }

        /// <summary>
        /// Depth-first, parent-before-children walk that collects every descendant carrying the
        /// attribute. The starting node itself is never checked.
        /// </summary>
        private static List<XmlNodeCM> GetNodesWithSchemaAttributeXmlSchema(XmlNodeCM node, string attributeName)
        {
            var assignedNodes = new List<XmlNodeCM>();

            // add child nodes
            if (node.HasChildNodes)
            {
                // Each child is tested, then its own matches are appended, so a match at depth two
                // follows its matching parent in the list.
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (GetXmlAttribute(childNode, attributeName, null) != null)
                    {
                        assignedNodes.Add(childNode);
                    }

                    // go recursive
                    assignedNodes.AddRange(GetNodesWithSchemaAttributeXmlSchema(childNode, attributeName));

                }
            }

            return assignedNodes;
        }

        /// <summary>
        /// Returns true only when an xs:schema child of the document has both a Lanlara:SchemeCRC
        /// attribute and non-empty inner XML, and an RSA SHA-1 signature check of that inner XML
        /// against the attribute's hex bytes succeeds.
        /// </summary>
        public static bool ValidateChecksum(XmlDocument schemaAsXml)
        {
            var result = false;

            // find schema node
            string newCrc = null;
            string checkingString = null;
            // Only the document's direct children are scanned, and the name test ignores case. The
            // first xs:schema node wins.
            foreach (XmlNode node in schemaAsXml.ChildNodes)
            {
                if (!node.Name.Equals("xs:schema", StringComparison.OrdinalIgnoreCase)) continue;

                var xmlAttr = Util.GetAttributeNode(node, "Lanlara:SchemeCRC");

                if (xmlAttr != null)
                    newCrc = xmlAttr.Value;

                // The signed content is the inner XML only, so the schema element's own
                // attributes, the signature included, are outside it.
                checkingString = node.InnerXml;

                break;
            }

            if (!string.IsNullOrEmpty(checkingString) && !string.IsNullOrEmpty(newCrc))
            {

                var rsaKeyInfo = new System.Security.Cryptography.RSAParameters();
                rsaKeyInfo.Exponent = HexCoder.FromHexToByte(publicSchemaKeyExponent);
                rsaKeyInfo.Modulus = HexCoder.FromHexToByte(publicSchemaKeyModulus);

                using (System.Security.Cryptography.RSACryptoServiceProvider rsaCSP = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    rsaCSP.ImportParameters(rsaKeyInfo);
                    // The text is signed as UTF-16 little-endian bytes (Encoding.Unicode), so a
                    // verifier must hash the same encoding.
                    var byteSource = System.Text.Encoding.Unicode.GetBytes(checkingString);
                    // A signature hex string that HexCoder cannot decode, or a key that fails to
                    // import, throws out of this method. SaveSchemaFromStringToDB catches that and
                    // treats it as invalid.
                    result = rsaCSP.VerifyData(byteSource, "SHA1", HexCoder.FromHexToByte(newCrc));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when the database holds no schema text or the text does not load. Otherwise
        /// the schema comes back localized and customized wherever the matching files exist in the
        /// database.
        /// </summary>
        public static XmlSchema LoadSchemaFromDB(DatabaseWrapper dbConnection)
        {
            XmlSchema schema = null;
            var isEncrypted = false;
            var xmlValue = dbConnection.LoadSchemaAsString(out isEncrypted);
            if (xmlValue != null)
            {
                // The encryption flag reported by the database is passed on inverted as
                // LoadSchema's second argument.
                schema = LoadSchema(xmlValue, !isEncrypted);
            }

            if (schema != null)
            {
                // try to load localiztion strings from db
                var locFileName = Util.GetLocalizationFileName(schema);
                // A missing localization file, or one that fails to parse, leaves the schema with
                // its own strings.
                var loadedLoc = dbConnection.LoadFile(locFileName);
                if (loadedLoc != null && LoadLocalizationData(loadedLoc))
                {
                    // localize schema if successfully loaded
                    LocalizeSchema(schema);
                }

                // try to load custom settings from db
                var customSchemaFileName = GetCustomizationSchemaFileName(schema);
                var loadedCustomSchema = dbConnection.LoadFile(customSchemaFileName);
                if (loadedCustomSchema != null)
                {
                    // remove hidden characters
                    var presentationCount = 0;
                    // Skips any number of leading UTF-8 byte order marks (EF BB BF). For EF BB BF
                    // 3C ... the offset becomes 3. The loop needs more bytes than the offset plus
                    // three, so a buffer holding only a BOM is left as it is.
                    while (loadedCustomSchema.Length > presentationCount + 3 && loadedCustomSchema[presentationCount] == 0xEF && loadedCustomSchema[1 + presentationCount] == 0xBB && loadedCustomSchema[2 + presentationCount] == 0xBF)
                    {
                        presentationCount += 3;
                    }

                    // load settings schema from embeded resource
                    XmlSchema customizationSchema = null;

                    // The settings schema is read from a resource embedded in this assembly. If
                    // the resource is absent, the customization file is ignored.
                    System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanlara.Xml.ConfigManagerXSDSettings.xsd");
                    if (stream != null)
                    {
                        using (System.IO.TextReader reader = new System.IO.StreamReader(stream))
                        {
                            customizationSchema = LoadSchema(reader, true);
                        }
                    }

                    if (customizationSchema != null)
                    {
                        // load loaded custom settings
                        var custom = new XmlWithSchemaDocument(customizationSchema, false, false, null, dbConnection);

                        var preparedSettings = new XmlDocumentCM();
                        // The stream starts past the stripped BOM bytes, and its length is reduced
                        // by the same count.
                        preparedSettings.Load(new System.IO.MemoryStream(loadedCustomSchema, presentationCount, loadedCustomSchema.Length - presentationCount));
                        custom.Create(preparedSettings, customizationSchema);

                        // customize loaded schema
                        CustomizeSchema(schema, custom);
                    }
                }
                // Runs whenever a schema was loaded, whether or not localization or customization
                // files were found.
                CustomValueConverterFactory.ResetCache(dbConnection);
            }

            return schema;
        }

        /// <summary>
        /// Returns true for null input, since there is nothing to load. Returns false only when
        /// Messages.Load throws, and that exception is logged rather than rethrown.
        /// </summary>
        public static bool LoadLocalizationData(byte[] localization)
        {
            bool res = true;

            if (localization != null)
            {
                // remove hidden characters
                var presentationCount = 0;
                // Same BOM skip as in LoadSchemaFromDB: repeated EF BB BF prefixes are dropped
                // before UTF-8 decoding.
                while (localization.Length > presentationCount + 3 && localization[presentationCount] == 0xEF && localization[1 + presentationCount] == 0xBB && localization[2 + presentationCount] == 0xBF)
                {
                    presentationCount += 3;
                }

                using (System.IO.TextReader reader = new System.IO.StringReader(System.Text.Encoding.UTF8.GetString(localization, presentationCount, localization.Length - presentationCount)))
                {
                    try
                    {
                        Messages.Load(reader, false);
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                        res = false;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Reads the whole file as text and hands it to SaveSchemaFromStringToDB. A read failure is
        /// logged and yields false.
        /// </summary>
        public static bool SaveSchemaToDB(string path, DatabaseWrapper dbConnection)
        {
            var res = false;
            try
            {
                string schema;
                using (var schemaReader = new System.IO.StreamReader(path))
                {
                    schema = schemaReader.ReadToEnd();
                }
                res = SaveSchemaFromStringToDB(schema, dbConnection);
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return res;
        }

        /// <summary>
        /// Returns false without saving anything when the text parses as XML but its signature does
        /// not verify. Unparseable XML is still stored in raw form and the call returns true.
        /// </summary>
        public static bool SaveSchemaFromStringToDB(string schema, DatabaseWrapper dbConnection)
        {
            var res = false;
            try
            {
                // The first record keeps the text exactly as received and uses the empty anchor as
                // its id.
                ConfigDBRecord record = new ConfigDBRecord() { Id = CAnchor.Empty(), xml = schema };
                XmlDocument readXml;
                try
                {
                    readXml = new XmlDocument();
                    // A parse failure only logs and nulls readXml. The raw record below is saved
                    // anyway.
                    readXml.LoadXml(record.xml);
                }
                catch (Exception ex)
                {
                    LogRoute.Log.Write(ex);
                    readXml = null;
                }
                if (readXml != null)
                {
                    bool isChecksumValid;
                    try
                    {
                        // An exception inside the signature check counts as an invalid signature,
                        // not as a save failure.
                        isChecksumValid = ValidateChecksum(readXml);
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                        isChecksumValid = false;
                    }

                    if (!isChecksumValid)
                    {
                        LogRoute.Log.Write(Messages.Get("FailToOpenSchemaCRC"));
                        return false;
                    }

                    try
                    {
                        // A failure while preparing drops only the second record. The raw one is
                        // still written.
                        PrepareSchemaAsXmlDocument(readXml);
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                        readXml = null;
                    }
                }
                dbConnection.SaveNodeAsSchema(record);
                if (readXml != null)
                {
                    record.xml = readXml.OuterXml;
                    // The prepared text goes into the same record object under anchor "1", so the
                    // database receives two saves: raw first, then prepared.
                    record.Id = CAnchor.CreateNew("1");
                    dbConnection.SaveNodeAsSchema(record);
                }

                res = true;
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return res;
        }

        /// <summary>
        /// Reads a named file through this instance's database connection and parses it as a
        /// schema. A missing file reaches GetString as whatever LoadFile returned.
        /// </summary>
        public XmlSchema LoadFileAsSchemaFromDB(string fileName)
        {
            XmlSchema loadedSchema;
            var loadedData = database.LoadFile(fileName);
            // The file bytes are decoded as UTF-8 and a byte order mark is stripped, as the
            // localization and customization loaders do.
            var schemaString = System.Text.Encoding.UTF8.GetString(loadedData).TrimStart('\uFEFF');
            using (System.IO.TextReader reader = new System.IO.StringReader(schemaString))
            {
                loadedSchema = LoadSchema(reader, true);
            }

            return loadedSchema;
        }

        #endregion



        #region Public delegates

        /// <summary>
        /// Callback run by the customization walk for every schema element whose path key matches a
        /// setting node.
        /// </summary>
        public delegate void CustomizationProcessSchemaDelegate(XmlSchemaElement element, XmlNodeCM settingNode);

        #endregion


        #endregion

        #region Private fields

        #region Private fields of members

        private bool enableEvents = true;

        private DatabaseWrapper database;
        private XmlSchema documentSchema;
        private XmlSchemaElement documentSchemaRoot;
        private bool modified;
        private bool useCaching;
        private ConfigManagerSecurity configManagerSecurityInstance;
        private bool rawDocumentEventsSubscribed;

        /// <summary>
        /// Shared by every instance, and created in the static constructor.
        /// </summary>
        private static Random rand;
        private const string strInsert = "Insert";
        private const string strChange = "Change";
        private const string strRemove = "Remove";
        private static int hashInsert;
        private static int hashChange;
        private static int hashRemove;
        private static HashSet<string> nodeOnlyCleanAttrs;
        private static HashSet<string> subtreeCleanAttrs;

        public const string StoreFilesOnDiskFlag = "StoreFilesOnDisk";
        public const string DoNotCheckFilesInDatabase = "DoNotCheckFilesInDatabase";
        private const string DescriptionFileExtension = ".desc";
        private const string customizationFileExtension = ".Customization.xml";

        // The maker's public schema key is not in the sources: left empty, so every signature check refuses.
        private const string publicSchemaKeyExponent = "";
        private const string publicSchemaKeyModulus = "";

        /// <summary>
        /// Filled either from the list passed to the fullest constructor or by
        /// CreatePrepareToSaveOrder.
        /// </summary>
        private readonly List<string> anchorRefsProcessOrder = new List<string>(32);

        #endregion


        #region Private fields of changes record

        // removed anchors collections
        protected UniqueList<CAnchor> removedAnchors = new UniqueList<CAnchor>(128);
        /// <summary>
        /// Create clears both removal collections together with the changed-anchor list.
        /// </summary>
        protected Dictionary<CAnchor, string> removedAnchorsDictionaries = new Dictionary<CAnchor, string>(128);

        // changed anchors collections
        protected UniqueList<CAnchor> changedAnchors = new UniqueList<CAnchor>(128);
        protected UniqueList<string> changedWOAnchors = new UniqueList<string>(128);
        #endregion

        #region Private fields of changing notification

        private ProgressIndication progress = new ProgressIndication();

        #endregion

        private readonly ConcurrentDictionary<CAnchor, HashSet<XmlNodeCM>> refsToAnchor = new ConcurrentDictionary<CAnchor, HashSet<XmlNodeCM>>();
        private readonly ConcurrentDictionary<XmlSchemaElement, HashSet<XmlNodeCM>> linksToNode = new ConcurrentDictionary<XmlSchemaElement, HashSet<XmlNodeCM>>();

        private readonly Stack<Pair<XmlNodeCM, UndoInformation>> undoValues = new Stack<Pair<XmlNodeCM, UndoInformation>>(128);

        /// <summary>
        /// Anchors queued while a document is being built. The end of Create moves them into
        /// changedAnchors and empties this list.
        /// </summary>
        private readonly UniqueList<CAnchor> fixChangedAnchors = new UniqueList<CAnchor>();

        /// <summary>
        /// Cleared at the end of Create together with the undo stack, so neither survives a
        /// document swap.
        /// </summary>
        private readonly Dictionary<CAnchor, UniqueList<CAnchor>> createdByAnchorIdentityAnchor = new Dictionary<CAnchor, UniqueList<CAnchor>>(512);

        /// <summary>
        /// Both semaphores start with one free slot and a maximum of one. A Semaphore does not
        /// track an owner, so a second wait on the same thread blocks instead of re-entering.
        /// </summary>
        private readonly Semaphore documentLock = new Semaphore(1, 1);
        private readonly Semaphore documentProcessing = new Semaphore(1, 1);

        private readonly Dictionary<CAnchor, string> lockedNodes = new Dictionary<CAnchor, string>(128);

        /// <summary>
        /// Not readonly, unlike allPartialFullLoadedNodes below, so the whole set can be replaced.
        /// </summary>
        private HashSet<XmlNodeCM> partialFullLoadedNodes = new HashSet<XmlNodeCM>();
        private readonly HashSet<XmlNodeCM> allPartialFullLoadedNodes = new HashSet<XmlNodeCM>();
        private readonly ConcurrentDictionary<XmlSchemaEnumerationFacet, string> enumToName = new ConcurrentDictionary<XmlSchemaEnumerationFacet, string>();

        #endregion

        #region Ctors

        /// <summary>
        /// Base constructor. It sets the flags and keeps the security and database references, but
        /// builds no document and assigns no schema, so callers must call Create before the
        /// document is usable.
        /// </summary>
        public XmlWithSchemaDocument(bool isPartialMode, bool isPagingEnabled, ConfigManagerSecurity security, DatabaseWrapper db)
        {
            IsPartialMode = isPartialMode;
            IsPagingEnabled = isPagingEnabled;
            ProcessNodeInsertedEvents = true;
            ProcessNodeRemovedEvents = true;
            ProcessNodeChangedEvents = true;
            DoLockRecords = true;
            DictionarySort = DictionarySortType.None;
            CanUseLocalReferenceChanges = false;
            ExpandAnchorRefs = true;
            configManagerSecurityInstance = security;
            database = db;
            // Goes through the UseCaching property rather than the field.
            this.UseCaching = true;
        }

        public XmlWithSchemaDocument(XmlSchema xmlSchema, bool isPartialMode, bool isPagingEnabled, ConfigManagerSecurity security, DatabaseWrapper db)
            : this(isPartialMode, isPagingEnabled, security, db)
        {
            document = new XmlDocumentCM();
            // Schema is assigned before the default root node is built from documentSchemaRoot on
            // the next line.
            Schema = xmlSchema;
            document.AppendChild(CreateDefaultXmlNode(documentSchemaRoot, false, 0));

            // The save order is derived from the schema before Initialize runs.
            CreatePrepareToSaveOrder();
            Initialize();
        }

        /// <summary>
        /// Same as the constructor above, except that caching is set before the schema is assigned.
        /// </summary>
        public XmlWithSchemaDocument(XmlSchema xmlSchema, bool isPartialMode, bool isPagingEnabled, bool useCaching, ConfigManagerSecurity security, DatabaseWrapper db)
            : this(isPartialMode, isPagingEnabled, security, db)
        {
            document = new XmlDocumentCM();
            UseCaching = useCaching;
            Schema = xmlSchema;
            document.AppendChild(CreateDefaultXmlNode(documentSchemaRoot, false, 0));

            CreatePrepareToSaveOrder();
            Initialize();
        }

        public XmlWithSchemaDocument(XmlSchema xmlSchema, bool isPartialMode, bool isPagingEnabled, bool useCaching, ConfigManagerSecurity security, DatabaseWrapper db, List<string> anchorRefsOrder, List<XmlSchemaElement> lnksToNode)
            : this(isPartialMode, isPagingEnabled, security, db)
        {
            document = new XmlDocumentCM();
            UseCaching = useCaching;
            Schema = xmlSchema;
            document.AppendChild(CreateDefaultXmlNode(documentSchemaRoot, false, 0));

            // Precomputed order and link elements are used only when both lists are supplied. If
            // either is null, the order is rebuilt from the schema.
            if (anchorRefsOrder == null || lnksToNode == null)
            {
                CreatePrepareToSaveOrder();
            }
            else
            {
                anchorRefsProcessOrder.AddRange(anchorRefsOrder);

                foreach (var lnk in lnksToNode)
                {
                    // Every supplied link element gets an empty node set. TryAdd ignores
                    // duplicates in the list.
                    linksToNode.TryAdd(lnk, new HashSet<XmlNodeCM>());
                }
            }
            Initialize();
        }



        #endregion

        #region Public functions

        #region Public functions of creating and changing document

        /// <summary>
        /// Shortcut that lets Create scan the schema for AnchorIdentity and Link elements itself.
        /// </summary>
        public virtual void Create(XmlDocumentCM xmlDocument, XmlSchema xmlSchema)
        {
            Create(xmlDocument, xmlSchema, null);
        }

        /// <summary>
        /// Replaces the document and schema, then normalizes nodes, links them, and resets change
        /// tracking. A non-null elementsWithAnchorIdentityAndLink skips the schema scan, and only
        /// its "Lanlara:AnchorIdentity" and "Lanlara:Link" keys are read.
        /// </summary>
        public void Create(XmlDocumentCM xmlDocument, XmlSchema xmlSchema, Dictionary<string, List<XmlSchemaElement>> elementsWithAnchorIdentityAndLink)
        {
            // remove events
            UnsubscribeToRawDocumentEvents();
            // The previous schema is kept so the save order is rebuilt only when the schema object
            // actually changes.
            var oldSchema = this.Schema;

            documentSchemaRoot = null;
            documentSchema = null;
            document = null;

            // Caches built for the previous document are dropped before the new schema is
            // assigned.
            linksToNode.Clear();
            refsToAnchor.Clear();
            enumToName.Clear();

            // load schema and document
            document = xmlDocument;
            this.Schema = xmlSchema;

            var documentRootElementNode = this.document.DocumentElement;
            // A root element whose name differs from the schema root is moved into a new document
            // under the schema's name. Attributes are copied one by one and children are copied
            // through InnerXml. The caller's document object is then no longer the one held.
            if (documentRootElementNode != null && documentSchemaRoot != null && !documentRootElementNode.Name.Equals(this.documentSchemaRoot.Name))
            {
                document = new XmlDocumentCM();
                var newDocumentRootElementNode = document.CreateElement(documentSchemaRoot.Name);
                foreach (XmlAttributeCM xmlAttribute in documentRootElementNode.Attributes)
                {
                    AddXmlAttribute(newDocumentRootElementNode, xmlAttribute.Name, xmlAttribute.Value);
                }
                newDocumentRootElementNode.InnerXml = documentRootElementNode.InnerXml;
                this.document.AppendChild(newDocumentRootElementNode);
                documentRootElementNode = newDocumentRootElementNode;
            }

            // Without a supplied map, the schema is scanned from its root for elements carrying
            // either attribute.
            if (elementsWithAnchorIdentityAndLink == null)
            {
                elementsWithAnchorIdentityAndLink = new Dictionary<string, List<XmlSchemaElement>>();
                GetSchemaWithSchemaAttributeInternal(documentSchemaRoot,
                    new List<string> {"Lanlara:AnchorIdentity",
                    "Lanlara:Link"}, elementsWithAnchorIdentityAndLink, true);
            }
            // process schema:  prepare standart
            try
            {
                Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);

                // normalize document
                Progress.Progress_TaskStarted(Messages.Get("DocumentNormalizing"), 0, false);

                // After a rename, DocumentElement is the new root, so the schema lookup uses the
                // renamed node.
                var curSchemaElement = GetSchemaElement(document.DocumentElement);
                var curSchemaElementChildren = GetSchemaChildrenDictionaryInternal(curSchemaElement);

                NormalizeNode(documentRootElementNode, curSchemaElementChildren);
                LogRoute.Log.Write(GetType().Name, "Init -> NormalizeNode() End ", LogRoute.Log.LogLevel.Info);

                // Reference comparison: reloading an equal but distinct schema object also
                // rebuilds the order.
                if (oldSchema != this.Schema)
                {
                    CreatePrepareToSaveOrder();
                }

                Initialize();

                // link nodes with identities
                Progress.Progress_TaskStarted(Messages.Get("LinkNodesProcessing"), 0, false);

                // Only element names are kept, so two schema elements sharing a name are treated
                // as one here.
                var elementsWithAnchorIdentity = new HashSet<string>();
                if(elementsWithAnchorIdentityAndLink.ContainsKey("Lanlara:AnchorIdentity"))
                {
                    foreach (var elVal in elementsWithAnchorIdentityAndLink["Lanlara:AnchorIdentity"])
                    {
                        elementsWithAnchorIdentity.Add(elVal.Name);
                    }
                }
                
                var pairIdNode = new Dictionary<string, XmlNodeCM>();
                LinkNodesWithAnchorIdentity(documentRootElementNode,  false, 0, elementsWithAnchorIdentity, pairIdNode);
            }
            finally
            {
                // The progress job is closed even if normalization or linking throws. The Link
                // pass below runs outside this try.
                Progress.Progress_JobStopped();
            }

            LogRoute.Log.Write(GetType().Name, "Init -> LinkNodesWithAnchorIdentity() End ", LogRoute.Log.LogLevel.Info);

            var elementsWithLink = new HashSet<string>();
            if (elementsWithAnchorIdentityAndLink.ContainsKey("Lanlara:Link"))
            {
                foreach (var elVal in elementsWithAnchorIdentityAndLink["Lanlara:Link"])
                {
                    elementsWithLink.Add(elVal.Name);
                }
            }
            LinkNodes(documentRootElementNode, elementsWithLink);
            LogRoute.Log.Write(GetType().Name, "Init -> LinkNodes() End ", LogRoute.Log.LogLevel.Info);

            // reset everything transaction related
            Modified = false;
            // Change tracking is reset after linking, so edits made while linking are not
            // recorded, except anchors queued in fixChangedAnchors.
            changedAnchors.Clear();
            removedAnchors.Clear();
            removedAnchorsDictionaries.Clear();

            createdByAnchorIdentityAnchor.Clear();
            undoValues.Clear();

            this.changedAnchors.AddRange(this.fixChangedAnchors);
            this.fixChangedAnchors.Clear();

            // check if we need to save document to save changes
            if (changedAnchors.Count > 0)
            {
                // With no file path the document is saved to the database, otherwise to XmlPath.
                if (string.IsNullOrEmpty(XmlPath))
                {
                    SaveToDB(false, null, false, true);
                }
                else
                {
                    Save(XmlPath, false);
                }
                // Modified stays true only if anchors are still listed as changed after the save.
                this.Modified = this.changedAnchors.Count > 0;
            }

            PrintDocumentStatistic();
        }

        /// <summary>
        /// Swaps in a new document under the current schema without normalizing or relinking. It
        /// only fixes the root name and re-seeds the root's schema node.
        /// </summary>
        public virtual void ChangeXmlDocument(XmlDocumentCM xmlDocument)
        {
            document = xmlDocument;

            var documentRootElementNode = this.document.DocumentElement;
            // Unlike Create, documentSchemaRoot is dereferenced without a null check, so a schema
            // must already be assigned.
            if (documentRootElementNode != null && !documentRootElementNode.Name.Equals(this.documentSchemaRoot.Name))
            {
                document = new XmlDocumentCM();
                var newDocumentRootElementNode = document.CreateElement(this.documentSchemaRoot.Name);
                foreach (XmlAttributeCM xmlAttribute in documentRootElementNode.Attributes)
                {
                    AddXmlAttribute(newDocumentRootElementNode, xmlAttribute.Name, xmlAttribute.Value);
                }
                newDocumentRootElementNode.InnerXml = documentRootElementNode.InnerXml;
                this.document.AppendChild(newDocumentRootElementNode);
            }

            InitNodesToSchemaCache(document);
        }

        /// <summary>
        /// Sets the document root's SchemaNode to the first global element of the schema. The loop
        /// always stops after one element, and an empty schema or a document with no root leaves it
        /// untouched.
        /// </summary>
        private void InitNodesToSchemaCache(XmlDocumentCM doc)
        {
            if (documentSchema != null)
            {
                foreach (var el in documentSchema.Elements.Values)
                {
                    if (doc.DocumentElement == null) break;

                    doc.DocumentElement.SchemaNode = el as XmlSchemaElement;
                    break;
                }
            }
        }

        /// <summary>
        /// Empties the enumeration-name cache only when caching is on.
        /// </summary>
        private void InitSchemaToChildren()
        {
            if (UseCaching)
            {
                enumToName.Clear();
            }
        }

        /// <summary>
        /// Clears SchemaNode on the node and on every descendant, depth first.
        /// </summary>
        private void ResetNodeSchema(XmlNodeCM node)
        {
            node.SchemaNode = null;
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    ResetNodeSchema(childNode);
                }
            }
        }

        /// <summary>
        /// Despite its name, only re-seeds the root schema node on the current document, using the
        /// same rule as ChangeXmlDocument.
        /// </summary>
        public void ClearCaches()
        {
            InitNodesToSchemaCache(Xml);
        }

        #endregion

        #endregion
    }
}
