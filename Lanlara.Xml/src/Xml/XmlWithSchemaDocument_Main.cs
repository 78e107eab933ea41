/*
 * Pairs an XML tree of XmlNodeCM nodes with its XML schema and reads custom "Lanlara:" schema
 * attributes to decide how nodes are found, created, cleaned and collected. Static members take a
 * schema element and step through schema parents and children themselves; the instance "Internal"
 * members look up each node's schema through the document's own lookups and concurrent child
 * dictionaries. Assemblies and their resources come from an open database connection when
 * possible, with a zipped ".dll.zip" copy tried before the plain name, and otherwise from files
 * found by way of the schema path. Cleaning for save strips marked attributes, drops nodes that
 * IsMustDieNode flags, and empties anchor-reference records so only their reference remains. Other
 * walks gather anchors, anchor-ref names, subdictionaries and nodes whose schema carries a given
 * attribute, and the favorite methods record changes in changedAnchors and set Modified.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.IO;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Lanlara;
using Lanlara.LogRoute;
using Lanlara.DB;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.ResourceLibrary;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        /// <summary>
        /// Reads the "Lanlara:Flags" schema attribute, written as "name=value|name=value". Returns
        /// the value of the first pair whose name matches exactly, or null when the schema, the
        /// attribute or the pair is missing.
        /// </summary>
        public static string GetSchemaFlagsAttributeValue(XmlSchema schema, string flagName)
        {
            if (schema == null)
                return null;
            string attr = GetSchemaAttribute(schema, "Lanlara:Flags");
            if (String.IsNullOrEmpty(attr))
                return null;
            // Example: "Sort=Asc|Mode=Full" with flagName "Mode" gives "Full". A pair with no '='
            // splits into one part and is skipped, and "A=b=c" yields "b" because only the second
            // part is returned. The name must match exactly, including case.
            string[] flagValues = attr.Split('|');
            foreach (string flagValue in flagValues)
            {
                string[] nameValue = flagValue.Split('=');
                if (nameValue.Length > 1 && nameValue[0] == flagName)
                    return nameValue[1];
            }
            return null;
        }

        /// <summary>
        /// Tries the database first when the connection is open. For a ".dll" name
        /// (case-insensitive), a stored name+".zip" is preferred and unpacked in memory. Source
        /// files are built into an assembly, and other bytes go to Assembly.Load. fromDatabase is
        /// true whenever bytes came from the database, even if building from source then gives
        /// null.
        /// </summary>
        public static System.Reflection.Assembly LoadAssembly(string resFileName, string schemaPath, out bool fromDatabase, DatabaseWrapper dbConnection)
        {
            fromDatabase = false;
            System.Reflection.Assembly __assembly;
            if (dbConnection != null && dbConnection.IsOpened)
            {
                byte[] bytes = null;
                if(resFileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    if(dbConnection.CheckFileExists(resFileName + ".zip"))
                    {
                        bytes = dbConnection.LoadFile(resFileName + ".zip");
                        // After this the name ends in ".zip", so the log below shows the zipped
                        // name and the source-extension test fails, which sends the unpacked bytes
                        // to Assembly.Load.
                        resFileName += ".zip";
                        // Unzip
                        byte[] dll = null;
                        // Unzip to memory
                        using (ICSharpCode.SharpZipLib.Zip.ZipFile zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(new System.IO.MemoryStream(bytes)))
                        {
                            // Only the first entry that is a file and can be decompressed is read;
                            // the break ends the search once its bytes are taken, and any later
                            // entries are ignored.
                            for (int i = 0; i < zf.Count; ++i)
                            {
                                var zEntry = zf[i];
                                if (zEntry.IsFile && zEntry.CanDecompress)
                                {
                                    using (BinaryReader reader = new BinaryReader(zf.GetInputStream(zEntry)))
                                    {
                                        // The entry's declared Size is cast to int and used as the
                                        // read length.
                                        dll = reader.ReadBytes((int)zEntry.Size);
                                        break;
                                    }
                                }
                            }
                        }
                        bytes = dll;
                    }
                }
                // When the zipped form gave no bytes, the database is asked for the file under the
                // current name.
                if (bytes == null)
                {
                    bytes = dbConnection.LoadFile(resFileName);
                }
                if (bytes != null)
                {
                    // This extension test is case-sensitive, unlike the ".dll" test above, so
                    // "Script.CS" goes to Assembly.Load rather than the source branch.
                    if (resFileName.EndsWith(".cs") || resFileName.EndsWith(".vb") || resFileName.EndsWith(".js") )
                    {
                        string errors;
                        __assembly = Util.LoadAssemblyFromSourceCode(bytes, resFileName, out errors);
                        // A failed build returns null with the error text logged at Debug level;
                        // fromDatabase is still set to true below.
                        if (__assembly == null && errors != null)
                            Log.Write(string.Format(Messages.Get("ScriptCompileErrors"), resFileName, errors), Log.LogLevel.Debug);
                    }
                    else
                        __assembly = System.Reflection.Assembly.Load(bytes);
                    fromDatabase = true;
                    Log.Write(String.Format("{0} loaded from database", resFileName), Log.LogLevel.Debug);
                }
                else
                    __assembly = Util.LoadAssemblyFromFile(resFileName, schemaPath);
                bytes = null;
            }
            else
            {
                // Without an open connection only the file lookup is used, and the location is
                // logged only when an assembly was found.
                __assembly = Util.LoadAssemblyFromFile(resFileName, schemaPath);
                if(__assembly != null)
                    Log.Write(String.Format("{0} loaded from file", __assembly.Location), Log.LogLevel.Debug);
            }
            return __assembly;
        }

        /// <summary>
        /// Follows the same database-then-file order as LoadAssembly but returns a resource stream,
        /// passing the bytes to asmLoader when found and otherwise letting asmLoader read from file
        /// by name and schema path. The stream is rewound before return, and null means neither
        /// source had it.
        /// </summary>
        public static Stream LoadAssemblyResource(string resFileName, string resName, string schemaPath, DatabaseWrapper dbConnection, AssemblyResourceLoader asmLoader)
        {
            Stream stream;
            if (dbConnection != null && dbConnection.IsOpened)
            {
                byte[] bytes = null;
                // Kept so asmLoader receives the name without the ".zip" suffix added below, while
                // the log message shows the zipped name.
                string originalResFileName = resFileName;
                if (resFileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    if (dbConnection.CheckFileExists(resFileName + ".zip"))
                    {
                        bytes = dbConnection.LoadFile(resFileName + ".zip");
                        resFileName += ".zip";
                        // Unzip
                        byte[] dll = null;
                        // Unzip to memory
                        using (ICSharpCode.SharpZipLib.Zip.ZipFile zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(new System.IO.MemoryStream(bytes)))
                        {
                            for (int i = 0; i < zf.Count; ++i)
                            {
                                var zEntry = zf[i];
                                if (zEntry.IsFile && zEntry.CanDecompress)
                                {
                                    using (BinaryReader reader = new BinaryReader(zf.GetInputStream(zEntry)))
                                    {
                                        dll = reader.ReadBytes((int)zEntry.Size);
                                        break;
                                    }
                                }
                            }
                        }
                        bytes = dll;
                    }
                }
                if (bytes == null)
                {
                    bytes = dbConnection.LoadFile(resFileName);
                }
                if (bytes != null)
                {
                    // This overload takes the raw assembly bytes; the fallback calls below pass
                    // schemaPath in the second place instead.
                    stream = asmLoader.LoadAssemblyResource(originalResFileName, resName, bytes);
                    Log.Write(String.Format("{0} loaded from database", resFileName), Log.LogLevel.Debug);
                }
                else
                    stream = asmLoader.LoadAssemblyResource(resFileName, schemaPath, resName);
                bytes = null;
            }
            else
            {
                stream = asmLoader.LoadAssemblyResource(resFileName, schemaPath, resName);
                if (stream != null)
                    Log.Write(String.Format("{0} loaded from file", resFileName), Log.LogLevel.Debug);
            }
            // Rewinds to the start so callers read the whole resource whichever loader produced
            // the stream.
            if (stream != null)
                stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Looks up the full path, then drops trailing segments until a node is found or the path
        /// is empty. Example: for ["Dict","Rec","|x","Field"], a miss removes "Field"; a second
        /// miss sees "|x" last and removes both "|x" and "Rec", then tries ["Dict"]. Returns
        /// whatever the last lookup gave, which may be null.
        /// </summary>
        public XmlNodeCM GetNearestNode(string[] path)
        {
            List<string> blPath = new List<string>(path);
            XmlNodeCM result = GetNodeByPath(document.DocumentElement, path);
            while (result == null && blPath.Count > 0)
            {
                // A missing record's identity filter goes with the record's name, so the walk gives
                // the node that would hold the record, not the first record of that name.
                if (blPath.Count > 1 && blPath[blPath.Count - 1].StartsWith("|"))
                    blPath.RemoveAt(blPath.Count - 1);
                blPath.RemoveAt(blPath.Count - 1);
                result = GetNodeByPath(document.DocumentElement, blPath.ToArray());
            }
            return result;
        }
        
        /// <summary>
        /// True when the element has no (or an empty) Creatable attribute, or has a non-empty
        /// Identity attribute; a creatable element without Identity gives false.
        /// </summary>
        public static bool IsHaveIdentity(XmlSchemaElement nodeSchema)
        {
            return (String.IsNullOrEmpty(GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", null)) ||
                (!String.IsNullOrEmpty(GetSchemaAttribute(nodeSchema, "Lanlara:Identity", null))));
          }

        /// <summary>
        /// Returns the first direct schema child whose Creatable attribute reads true, or null.
        /// Every child must be an XmlSchemaElement, since each is cast directly.
        /// </summary>
        public static XmlSchemaElement GetCreatableChild(XmlSchemaElement schemaElement)
        {
            XmlSchemaElement result = null;
            XmlSchemaObjectCollection children = GetSchemaChildren(schemaElement);
            if (children != null)
            {
                XmlSchemaElement childSchema;
                foreach (XmlSchemaObject sElement in children)
                {
                    childSchema = (XmlSchemaElement)sElement;
                    if (GetSchemaAttribute(childSchema, "Lanlara:Creatable", false))
                    {
                        result = childSchema;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Steps up the node chain and the schema parent chain together, so nodeSchema must
        /// describe node and each schema parent must describe the matching node parent. Returns
        /// node itself when its schema is creatable, else the nearest creatable ancestor, or null.
        /// </summary>
        public static XmlNodeCM GetCreatableParent(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            if (node == null)
                return null;
            if (GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", false))
                return  node;
            XmlNodeCM parent = node.ParentNode;
            XmlSchemaElement parentSchema = GetSchemaParent(nodeSchema);
            while (parent != null)
            {
                if (GetSchemaAttribute(parentSchema, "Lanlara:Creatable", false))
                    return parent;
                parent = parent.ParentNode;
                parentSchema = GetSchemaParent(parentSchema);
            }
            return null;
        }

        /// <summary>
        /// Unlike the static overload, each ancestor's schema is looked up from the node itself, so
        /// no parallel schema chain is needed.
        /// </summary>
        public XmlNodeCM GetCreatableParentInternal(XmlNodeCM node)
        {
            if (node == null)
                return null;
            XmlSchemaElement nodeSchema = GetSchemaElement(node);
            if (GetSchemaAttributeInternal(nodeSchema, "Lanlara:Creatable", false))
                return node;
            XmlNodeCM parent = node.ParentNode;
            while (parent != null)
            {
                XmlSchemaElement parentSchema = GetSchemaElement(parent);
                if (GetSchemaAttributeInternal(parentSchema, "Lanlara:Creatable", false))
                    return parent;
                parent = parent.ParentNode;
            }
            return null;
        }

        /// <summary>
        /// Schema-only form: returns nodeSchema or its nearest schema ancestor marked Creatable, or
        /// null when the chain ends without one.
        /// </summary>
        public static XmlSchemaElement GetCreatableParent(XmlSchemaElement nodeSchema)
        {
            if (GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", false))
                return nodeSchema;
            XmlSchemaElement parentSchema = GetSchemaParent(nodeSchema);
            while (parentSchema != null)
            {
                if (GetSchemaAttribute(parentSchema, "Lanlara:Creatable", false))
                    return parentSchema;
                parentSchema = GetSchemaParent(parentSchema);
            }
            return null;
        }

		/// <summary>
		/// Copies text from src into children of dest that match by name, recursing for element
		/// children; src children with no match in dest are skipped, and nothing is added.
		/// nodeIndex pairs runs of same-named siblings in order. Example: src [A,A,B] into dest
		/// [A,A,B]: the first A matches dest[0] and, since dest[1] is also A, the next search
		/// starts at 1; the second A gets dest[1]; dest[2] is B, so the index resets to 0 and B is
		/// found at dest[2].
		/// </summary>
		public static void CopyNode(XmlNodeCM src, XmlNodeCM dest, int nodeIndex = 0)
		{
			foreach (XmlNodeCM child in src.ChildNodes)
			{
				XmlNodeCM destChild = null;
				for (int i = nodeIndex; i < dest.ChildNodes.Count; ++i)
				{
					XmlNodeCM destItem = dest.ChildNodes[i];
					if (destItem.Name == child.Name)
					{
						destChild = destItem;
						if (i < dest.ChildNodes.Count - 1 && destItem.Name == dest.ChildNodes[i + 1].Name)
						{
							nodeIndex = i + 1;
						}
						else
							nodeIndex = 0;
						break;
					}
				}
				if (destChild != null)
				{
					// Text children overwrite the matched destination's InnerText; element
					// children recurse with a fresh index of 0.
					if (IsText(child))
						destChild.InnerText = child.InnerText;
					else
						CopyNode(child, destChild, 0);
				}
				else
					nodeIndex = 0;
			}
		}

        /// <summary>
        /// Prepares a node for saving. Both attribute sets are removed from the node itself, but
        /// only subtreeCleanAttrs is removed from its descendants.
        /// </summary>
        public static void CleanNode(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            RemoveAttributes(node, false, nodeOnlyCleanAttrs);
            RemoveAttributes(node, false, subtreeCleanAttrs);
            // The walk starts at the node's children, so the node's own content is never emptied
            // here even if it is an anchor reference.
            CleanNodeHelper(node, nodeSchema, subtreeCleanAttrs);
        }

        /// <summary>
        /// Same steps as CleanNode, but the walk uses the document's schema lookups and clears
        /// stray anchor references through SetRecordAnchorRef.
        /// </summary>
        public void CleanNodeInternal(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            RemoveAttributes(node, false, nodeOnlyCleanAttrs);
            RemoveAttributes(node, false, subtreeCleanAttrs);
            CleanNodeInternalHelper(node, nodeSchema, subtreeCleanAttrs);
        }

        /// <summary>
        /// For each element child: nodes flagged by IsMustDieNode are removed; others lose
        /// attrForClean. A child whose schema declares AnchorRef, or which carries an anchor
        /// reference, has all its children removed. Recursion happens only while a child still has
        /// element children, so emptied reference records are not descended into. Children not in
        /// the schema dictionary are walked with a null schema.
        /// </summary>
        private static void CleanNodeHelper(XmlNodeCM node, XmlSchemaElement nodeSchema, HashSet<string> attrForClean)
        {
            if (nodeSchema != null)
            {
                // Text-only content and empty nodes are left alone; the walk runs only when the
                // first child is an element.
                if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
                {
                    Dictionary<string, XmlSchemaElement> childrenDict = GetSchemaChildrenDictionary(nodeSchema);
                    XmlNodeCM childNode = node.FirstChild;
                    while (childNode != null)
                    {
                        if (IsMustDieNode(childNode))
                        {
                            // The next sibling is read before removal so the walk can go on past
                            // the removed node.
                            XmlNodeCM tempNode = childNode.NextSibling;
                            node.RemoveChild(childNode);
                            childNode = tempNode;
                        }
                        else
                        {
                            RemoveAttributes(childNode, false, attrForClean);
                            XmlSchemaElement childSchema;
                            if (childrenDict.TryGetValue(childNode.Name, out childSchema))
                            {
                                string anchorRefName = GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null);
                                CAnchor childAnchorRef = GetRecordAnchorRef(childNode, true);
                                if (!String.IsNullOrEmpty(anchorRefName) || !childAnchorRef.IsEmpty())
                                {
                                    if (childNode.HasChildNodes)
                                    {
                                        while (childNode.HasChildNodes)
                                            childNode.RemoveChild(childNode.FirstChild);
                                    }
                                }
                                // A node carrying a reference where its schema declares none loses
                                // the reference attribute, found by its short name.
                                if (String.IsNullOrEmpty(anchorRefName) && !childAnchorRef.IsEmpty())
                                {
                                    RemoveXmlAttribute(childNode, SchemeAttributes.GetShortName("Lanlara:AnchorRef"));
                                }
                                if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                    CleanNodeHelper(childNode, childSchema, attrForClean);
                            }
                            else
                            {
                                // With no schema for this child, only its own anchor reference
                                // decides whether its content is dropped.
                                CAnchor childAnchorRef = GetRecordAnchorRef(childNode, true);
                                if (!childAnchorRef.IsEmpty())
                                {
                                    while (childNode.HasChildNodes)
                                        childNode.RemoveChild(childNode.FirstChild);
                                }
                                if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                    CleanNodeHelper(childNode, null, attrForClean);
                            }
                            childNode = childNode.NextSibling;
                        }
                    }
                }
            }
            else
            {
                // Schema-less branch: attributes, must-die nodes and anchor references drive the
                // cleanup, and recursion stays schema-less.
                if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
                {
                    XmlNodeCM childNode = node.FirstChild;
                    while (childNode != null)
                    {
                        RemoveAttributes(childNode, false, attrForClean);
                        if (IsMustDieNode(childNode))
                        {
                            XmlNodeCM tempNode = childNode.NextSibling;
                            node.RemoveChild(childNode);
                            childNode = tempNode;
                        }
                        else
                        {
                            CAnchor childAnchorRef = GetRecordAnchorRef(childNode, true);
                            if (!childAnchorRef.IsEmpty())
                            {
                                while (childNode.HasChildNodes)
                                    childNode.RemoveChild(childNode.FirstChild);
                            }
                            if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                CleanNodeHelper(childNode, null, attrForClean);
                            childNode = childNode.NextSibling;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors CleanNodeHelper using the document's concurrent schema-children dictionary and
        /// internal attribute reads.
        /// </summary>
        private void CleanNodeInternalHelper(XmlNodeCM node, XmlSchemaElement nodeSchema, HashSet<string> attrForClean)
        {
            if (nodeSchema != null)
            {
                if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
                {
                    ConcurrentDictionary<string, XmlSchemaElement> childrenDict = GetSchemaChildrenDictionaryInternal(nodeSchema);
                    XmlNodeCM childNode = node.FirstChild;
                    while (childNode != null)
                    {
                        if (IsMustDieNode(childNode))
                        {
                            XmlNodeCM tempNode = childNode.NextSibling;
                            node.RemoveChild(childNode);
                            childNode = tempNode;
                        }
                        else
                        {
                            RemoveAttributes(childNode, false, attrForClean);
                            XmlSchemaElement childSchema;
                            if (childrenDict.TryGetValue(childNode.Name, out childSchema))
                            {
                                string anchorRefName = GetSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef", null);
                                CAnchor childAnchorRef = GetRecordAnchorRef(childNode, true);
                                if (!String.IsNullOrEmpty(anchorRefName) || !childAnchorRef.IsEmpty())
                                {
                                    if (childNode.HasChildNodes)
                                    {
                                        while (childNode.HasChildNodes)
                                            childNode.RemoveChild(childNode.FirstChild);
                                    }
                                }
                                if (String.IsNullOrEmpty(anchorRefName) && !childAnchorRef.IsEmpty())
                                {
                                    // The stored reference and the node's IsAnchorRef flag are
                                    // both cleared so they stay in step.
                                    SetRecordAnchorRef(childNode, CAnchor.Empty());
                                    childNode.IsAnchorRef = false;
                                }
                                if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                    CleanNodeInternalHelper(childNode, childSchema, attrForClean);
                            }
                            else
                            {
                                CAnchor childAnchorRef = GetRecordAnchorRef(childNode, true);
                                if (!childAnchorRef.IsEmpty())
                                {
                                    while (childNode.HasChildNodes)
                                        childNode.RemoveChild(childNode.FirstChild);
                                }
                                if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                    CleanNodeInternalHelper(childNode, null, attrForClean);
                            }
                            childNode = childNode.NextSibling;
                        }
                    }
                }
            }
            else
            {
                if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
                {
                    XmlNodeCM childNode = node.FirstChild;
                    while (childNode != null)
                    {
                        RemoveAttributes(childNode, false, attrForClean);
                        if (IsMustDieNode(childNode))
                        {
                            XmlNodeCM tempNode = childNode.NextSibling;
                            node.RemoveChild(childNode);
                            childNode = tempNode;
                        }
                        else
                        {
                            CAnchor childAnchorRef = GetRecordAnchorRef(childNode, true);
                            if (!childAnchorRef.IsEmpty())
                            {
                                while (childNode.HasChildNodes)
                                    childNode.RemoveChild(childNode.FirstChild);
                            }
                            if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                CleanNodeInternalHelper(childNode, null, attrForClean);
                            childNode = childNode.NextSibling;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers nodes that reference the given node, then nodes that reference each record of
        /// each of its subdictionaries, all into one UniqueList.
        /// </summary>
        private UniqueList<XmlNodeCM> GetAllReferenceNodes(XmlNodeCM node)
        {
            UniqueList<XmlNodeCM> result = new UniqueList<XmlNodeCM>();
            GetAnchorsReferencedTo(node, result, false);
            List<XmlNodeCM> subDicts = GetSubDictionaries(node);
            foreach (XmlNodeCM subDict in subDicts)
            {
                foreach (XmlNodeCM record in subDict.ChildNodes)
                {
                    UniqueList<XmlNodeCM> nodesRefToRec = new UniqueList<XmlNodeCM>();
                    GetAnchorsReferencedTo(record, nodesRefToRec, false);
                    result.AddRange(nodesRefToRec);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a default node from the schema element found under SchemaRoot with the
        /// dictionary's name, so dictNode is looked up as a top-level entry. The node gets the
        /// anchor, is marked PartialNode="true" and is appended before any loading.
        /// LoadNodeAndReferenced takes newNode by ref, so the returned node may not be the one
        /// created here.
        /// </summary>
        private XmlNodeCM CreateAndLoadNode(XmlNodeCM dictNode, CAnchor anc, bool loadNeeded)
        {
            XmlSchemaElement nodeSchema = GetSchemaChildByNameInternal(SchemaRoot, dictNode.Name);
            
            XmlNodeCM newNode = CreateDefaultXmlNode(nodeSchema, false, 0);
            SetRecordAnchor(newNode, anc);

            AddXmlAttribute(newNode, "PartialNode", "true");
            dictNode.AppendChild(newNode);
            if (loadNeeded)
                LoadNodeAndReferenced(dictNode, ref newNode, false);
            return newNode;
        }

        public static bool LookForIdentity(XmlNodeCM parent, string tagName, XmlNodeCM except, string[] identityPath, string identity)
        {
            return LookForIdentityNode(parent, tagName, except, identityPath, identity) != null;
        }

        /// <summary>
        /// Returns the first child of parent named tagName, other than except, whose node at
        /// identityPath has InnerText exactly equal to identity (case-sensitive), or null. Children
        /// without a node at identityPath are skipped; parent must not be null.
        /// </summary>
        public static XmlNodeCM LookForIdentityNode(XmlNodeCM parent, string tagName, XmlNodeCM except, string[] identityPath, string identity)
        {
            XmlNodeCM result = null;
            if (parent.HasChildNodes)
            {
                foreach (XmlNodeCM child in parent.ChildNodes)
                {
                    // The object casts compare references, so any == defined on XmlNodeCM is
                    // bypassed.
                    if ((object)child != (object)except && child.Name.Equals(tagName))
                    {
                        XmlNodeCM identityNode = GetNode(child, identityPath);
                        if (identityNode != null && identityNode.InnerText.Equals(identity))
                        {
                            result = child;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Edits the list in place, removing anchors whose record sits under a non-dictionary
        /// parent. Anchors whose record is not found, or has no parent, are kept.
        /// </summary>
        public void RemoveNonDictionaryAnchors(List<CAnchor> anchors)
        {
            for (int i = 0; i < anchors.Count; ++i)
            {
                CAnchor anc = anchors[i];
                XmlNodeCM dictRec = GetDictionaryRecord(anc);
                // Remove non dictionary anchors
                if (dictRec != null && dictRec.ParentNode != null && !IsDictionary(dictRec.ParentNode))
                {
                    // Stepping i back means the item shifted into slot i is checked next. Example:
                    // removing b from [a,b,c] at i=1 sets i to 0, and the loop's ++i then checks c
                    // at 1.
                    anchors.RemoveAt(i);
                    --i;
                }
            }
        }

        /// <summary>
        /// Walks the schema tree from SchemaRoot and collects the AnchorRef names of its elements.
        /// </summary>
        public UniqueList<string> GetAllAnchorRefs()
        {
            UniqueList<string> result = new UniqueList<string>();
            GetAllAnchorRefsHelper(SchemaRoot, result);
            return result;
        }

        private void GetAllAnchorRefsHelper(XmlSchemaElement nodeSchema, UniqueList<string> result)
        {
            ICollection schemaChildren = GetSchemaChildren(nodeSchema);
            if (schemaChildren != null)
            {
                string anchorRef;
                foreach (XmlSchemaElement child in schemaChildren)
                {
                    // An element with an AnchorRef is recorded and not descended into. Others are
                    // descended into unless CheckRecurseElementTypeInternal returns true for them.
                    anchorRef = GetSchemaAttributeInternal(child, "Lanlara:AnchorRef", null);
                    if (!String.IsNullOrEmpty(anchorRef))
                        result.Add(anchorRef);
                    else if(!CheckRecurseElementTypeInternal(child))
                        GetAllAnchorRefsHelper(child, result);
                }
            }
        }

        /// <summary>
        /// Collects the root-level schema elements named by the AnchorRef of elements that also
        /// carry AnchorIdentity.
        /// </summary>
        public UniqueList<XmlSchemaElement> GetReferencedByAnchorIdentityDictionaries()
        {
            UniqueList<XmlSchemaElement> result = new UniqueList<XmlSchemaElement>();
            GetReferencedByAnchorIdentityDictionariesHelper(SchemaRoot, result);
            return result;
        }

        private void GetReferencedByAnchorIdentityDictionariesHelper(XmlSchemaElement nodeSchema, UniqueList<XmlSchemaElement> result)
        {
            ICollection schemaChildren = GetSchemaChildren(nodeSchema);
            if (schemaChildren != null)
            {
                string anchorRef;
                foreach (XmlSchemaElement child in schemaChildren)
                {
                    if (HasSchemaAttributeInternal(child, "Lanlara:AnchorIdentity"))
                    {
                        anchorRef = GetSchemaAttributeInternal(child, "Lanlara:AnchorRef", null);
                        if (!String.IsNullOrEmpty(anchorRef))
                            result.Add(GetSchemaChild(SchemaRoot, anchorRef));
                    }
                    // Unlike GetAllAnchorRefsHelper, the walk continues below elements that have
                    // an AnchorRef; only CheckRecurseElementTypeInternal stops it.
                    if (!CheckRecurseElementTypeInternal(child))
                        GetReferencedByAnchorIdentityDictionariesHelper(child, result);
                }
            }
        }

        /// <summary>
        /// Walks up from node and returns the first node, starting with node itself, whose parent
        /// is a dictionary. Example: for Dict/Rec/Field, starting at Field returns Rec. Null when
        /// no ancestor is a dictionary.
        /// </summary>
        public static XmlNodeCM GetRootDictionaryRecord(XmlNodeCM node)
        {
            XmlNodeCM result = null;
            while (node != null)
            {
                if (node.ParentNode != null && IsDictionary(node.ParentNode))
                {
                    result = node;
                    break;
                }
                node = node.ParentNode;
            }
            return result;
        }

        /// <summary>
        /// Schema form of the same walk: returns the first schema element up the chain whose schema
        /// parent is a dictionary, or null.
        /// </summary>
        public static XmlSchemaElement GetRootDictionaryRecord(XmlSchemaElement nodeSchema)
        {
            XmlSchemaElement result = null;
            XmlSchemaElement parentSchema;
            while (nodeSchema != null)
            {
                parentSchema = GetSchemaParent(nodeSchema);
                if (parentSchema != null && IsDictionary(parentSchema))
                {
                    result = nodeSchema;
                    break;
                }
                nodeSchema = parentSchema;
            }
            return result;
        }

        /// <summary>
        /// Returns element descendants whose schema marks DatabaseTable true, without looking
        /// inside them. The search goes deeper only through elements that declare no AnchorRef and
        /// whose first child is an element.
        /// </summary>
        public List<XmlNodeCM> GetSubDictionariesWithDatabaseTables(XmlNodeCM node)
        {
            List<XmlNodeCM> result = new List<XmlNodeCM>();
            if (node.HasChildNodes)
            {
                XmlSchemaElement childSchema;
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        childSchema = GetSchemaElement(childNode);
                        if (GetSchemaAttributeInternal(childSchema, "Lanlara:DatabaseTable", false))
                            result.Add(childNode);
                        else if (!HasSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef") && childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                            result.AddRange(GetSubDictionariesWithDatabaseTables(childNode));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// For each child whose schema marks DatabaseTable, every record under it is emptied while
        /// the record elements themselves stay. Children declaring no AnchorRef are searched
        /// recursively; children not in the schema dictionary are skipped.
        /// </summary>
        private void ReplaceSubdictionariesNodes(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            if (node.HasChildNodes)
            {
                ConcurrentDictionary<string, XmlSchemaElement> childrenDict = GetSchemaChildrenDictionaryInternal(nodeSchema);
                if (childrenDict != null && !childrenDict.IsEmpty)
                {
                    XmlSchemaElement childSchema;
                    foreach (XmlNodeCM childNode in node.ChildNodes)
                    {
                        if(childNode.NodeType == XmlNodeType.Element && childrenDict.TryGetValue(childNode.Name, out childSchema))
                        {
                            if (GetSchemaAttributeInternal(childSchema, "Lanlara:DatabaseTable", false))
                            {
                                if (childNode.HasChildNodes)
                                {
                                    foreach (XmlNodeCM childChildNode in childNode.ChildNodes)
                                    {
                                        while (childChildNode.HasChildNodes)
                                            childChildNode.RemoveChild(childChildNode.FirstChild);
                                    }
                                }
                            }
                            else if (String.IsNullOrEmpty(GetSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef", null)))
                            {
                                ReplaceSubdictionariesNodes(childNode, childSchema);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search for the first descendant schema element that has the attribute.
        /// Returns its value, or null when none has it. Each schema element is searched only once.
        /// </summary>
        public static string CheckSchemaContainAttribute(XmlSchemaElement nodeSchema, string attribute)
        {
            HashSet<XmlSchemaElement> visited = new HashSet<XmlSchemaElement>();
            visited.Add(nodeSchema);
            return CheckSchemaContainAttributeHelper(nodeSchema, attribute, visited);
        }

        private static string CheckSchemaContainAttributeHelper(XmlSchemaElement nodeSchema, string attribute, HashSet<XmlSchemaElement> visited)
        {
            ICollection schemaChildren = GetSchemaChildren(nodeSchema);
            if (schemaChildren != null)
            {
                string type;
                foreach (XmlSchemaElement child in schemaChildren)
                {
                    // A child's own attribute is read before the visited test, so an element
                    // reached twice can still match, but its subtree is searched only the first
                    // time.
                    type = GetSchemaAttribute(child, attribute, null);
                    if (type != null)
                        return type;
                    // HashSet.Add returns false for an element already seen, which stops the
                    // recursion from re-entering a schema type that contains itself.
                    if (!visited.Add(child))
                        continue;
                    type = CheckSchemaContainAttributeHelper(child, attribute, visited);
                    if (type != null)
                        return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns every non-empty record anchor among element descendants, depth-first in document
        /// order. It descends only where the first child is an element; a null node gives an empty
        /// list.
        /// </summary>
        public static UniqueList<CAnchor> GetAllAnchors(XmlNodeCM node)
        {
			UniqueList<CAnchor> result = new UniqueList<CAnchor>();
			// Recurse over subnodes
			if (node != null)
				for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
					if (child.NodeType == XmlNodeType.Element)
					{
						// Add anchor of subnode
						CAnchor childAnchor = GetRecordAnchor(child, true);
                        if (!childAnchor.IsEmpty())
                            result.Add(childAnchor);
                        // Recurse to children
                        if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                            result.AddRange(GetAllAnchors(child));
					}
			return result;
		}

        /// <summary>
        /// Collects element descendants, not node itself, whose schema attribute reads true
        /// (booleanAttribute) or merely exists (otherwise). The search continues below matched
        /// nodes too, descending only where the first child is an element.
        /// </summary>
        public List<XmlNodeCM> GetNodesWithSchemaAttribute(XmlNodeCM node, string attributeName, bool booleanAttribute = true)
        {
            List<XmlNodeCM> result = new List<XmlNodeCM>();
            if (node.HasChildNodes)
            {
                XmlSchemaElement childSchema;
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        childSchema = GetSchemaElement(childNode);
                        if (booleanAttribute)
                        {
                            if (GetSchemaAttributeInternal(childSchema, attributeName, false))
                                result.Add(childNode);
                        }
                        else if (HasSchemaAttributeInternal(childSchema, attributeName))
                            result.Add(childNode);
                        if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                            result.AddRange(GetNodesWithSchemaAttribute(childNode, attributeName, booleanAttribute));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// As the overload above, but when processAnchorRef is set and a child holds an anchor
        /// reference, the search goes into the referenced dictionary record instead of the child's
        /// own children. A reference whose record is not found ends that branch.
        /// </summary>
        public List<XmlNodeCM> GetNodesWithSchemaAttribute(XmlNodeCM node, string attributeName, bool booleanAttribute, bool processAnchorRef)
        {
            List<XmlNodeCM> result = new List<XmlNodeCM>();
            if (node.HasChildNodes)
            {
                XmlSchemaElement childSchema;
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        childSchema = GetSchemaElement(childNode);
                        if (booleanAttribute)
                        {
                            if (GetSchemaAttributeInternal(childSchema, attributeName, false))
                                result.Add(childNode);
                        }
                        else if (HasSchemaAttributeInternal(childSchema, attributeName))
                            result.Add(childNode);
                        var anchorRef = GetRecordAnchorRef(childNode, true);
                        if (processAnchorRef && !anchorRef.IsEmpty())
                        {
                            XmlNodeCM refNode = GetDictionaryRecord(anchorRef);
                            if (refNode != null)
                                result.AddRange(GetNodesWithSchemaAttribute(refNode, attributeName, booleanAttribute, processAnchorRef));
                        }
                        else if(childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                            result.AddRange(GetNodesWithSchemaAttribute(childNode, attributeName, booleanAttribute, processAnchorRef));

                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Static form that carries the schema down itself: only children whose name is in
        /// nodeSchema's child dictionary are tested or descended into, and each match is returned
        /// with its schema element. Without booleanAttribute, any non-null attribute value counts.
        /// </summary>
        public static List<Pair<XmlNodeCM, XmlSchemaElement>> GetNodesWithSchemaAttribute(XmlNodeCM node, XmlSchemaElement nodeSchema, string attributeName, bool booleanAttribute = true)
        {
            List<Pair<XmlNodeCM, XmlSchemaElement>> result = new List<Pair<XmlNodeCM, XmlSchemaElement>>();
            if (node.HasChildNodes)
            {
                Dictionary<string, XmlSchemaElement> childrenDict = GetSchemaChildrenDictionary(nodeSchema);
                if (childrenDict.Count > 0)
                {
                    XmlSchemaElement childSchema;
                    foreach (XmlNodeCM childNode in node.ChildNodes)
                    {
                        if (childNode.NodeType == XmlNodeType.Element && childrenDict.TryGetValue(childNode.Name, out childSchema))
                        {
                            if (booleanAttribute)
                            {
                                if (GetSchemaAttribute(childSchema, attributeName, false))
                                    result.Add(new Pair<XmlNodeCM, XmlSchemaElement>(childNode, childSchema));
                            }
                            else if (GetSchemaAttribute(childSchema, attributeName, null) != null)
                                result.Add(new Pair<XmlNodeCM, XmlSchemaElement>(childNode, childSchema));
                            if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                                result.AddRange(GetNodesWithSchemaAttribute(childNode, childSchema, attributeName, booleanAttribute));
                        }
                    }
                }
            }
            return result;
        }

		public static bool IsSchema(string path)
		{
			string ext = Path.GetExtension(path);
			// Case-insensitive: "a.XSD" is true. A path without an extension gives an empty string
			// and so false.
			return ext != null && ext.ToLower().Equals(".xsd");
		}

        /// <summary>
        /// Only nodes with a record anchor can be marked. The attribute is set, the anchor is added
        /// to changedAnchors, the node is removed from partialFullLoadedNodes, and Modified is
        /// raised.
        /// </summary>
        public void MakeNodeFavorite(XmlNodeCM node)
        {
            if (node != null)
            {
                CAnchor anc = GetRecordAnchor(node, true);
                if (!anc.IsEmpty())
                {
                    AddXmlAttribute(node, "FavoriteNode", "true");
                    changedAnchors.Add(anc);
                    partialFullLoadedNodes.Remove(node);
                    Modified = true;
                }
            }
        }

        /// <summary>
        /// Reverse of MakeNodeFavorite, with the same bookkeeping of changedAnchors,
        /// partialFullLoadedNodes and Modified; nodes without an anchor are left untouched.
        /// </summary>
        public void MakeNodeDefavorite(XmlNodeCM node)
        {
            if (node != null)
            {
                CAnchor anc = GetRecordAnchor(node, true);
                if (!anc.IsEmpty())
                {
                    RemoveXmlAttribute(node, "FavoriteNode");
                    changedAnchors.Add(anc);
                    partialFullLoadedNodes.Remove(node);
                    Modified = true;
                }
            }
        }

        /// <summary>
        /// Null-safe; a missing FavoriteNode attribute reads as false.
        /// </summary>
        public static bool IsNodeFavorite(XmlNodeCM node)
        {
            return node != null && GetXmlAttribute(node, "FavoriteNode", false);
        }
    }
}
