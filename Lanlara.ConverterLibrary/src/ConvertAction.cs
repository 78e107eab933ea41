/*
 * Rewrites a document with a schema by walking its node tree and applying rules keyed by each
 * node's full path. A rule can move or copy the node under another path, create or fill child
 * elements, or set the node's text, in some classes only when a condition holds. Each *Parameters
 * class holds one rule dictionary and builds its matching action through GetAction. That is the
 * only way to get an action, because the action constructors are internal. DoConvert starts the
 * recursive ActionFunction at the document root, and each override applies the rule for the
 * current node and then recurses into its children in document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConverterLibrary
{
    /// <summary>
    /// Holds the rules for ConvertMoveNodes; GetAction passes this object to the action, whose
    /// ActionFunction casts parameters back to this exact type.
    /// </summary>
    public class ConvertMoveNodesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertMoveNodes(this);
        }

        /// <summary>
        /// The key is a node's full path as GetFullNodePath returns it; the value is a schema path
        /// resolved from the document root, and the node goes under the first node found there.
        /// </summary>
        public Dictionary<string, string> NamesForMove = new Dictionary<string, string>();   //по какому пути переместить (старый, новый)
    }

    /// <summary>
    /// Base for every action: it stores the parameters object and runs one pass over a document.
    /// The base ActionFunction does nothing, so a plain ConvertAction leaves the document
    /// unchanged.
    /// </summary>
    public class ConvertAction
    {
        /// <summary>
        /// Set once by the constructor. Overrides cast it to their own parameters type, so a
        /// mismatched object throws InvalidCastException at the first node with a non-empty path,
        /// and DoConvert then returns false.
        /// </summary>
        protected IConvertParameters parameters;

        public ConvertAction(IConvertParameters p)
        {
            parameters = p;
        }

        /// <summary>
        /// Runs ActionFunction from doc.Xml, the root, and returns true only when the whole walk
        /// finishes. Nothing is rolled back: if a rule throws midway, nodes already moved, created
        /// or set stay changed, and the method logs the exception and returns false.
        /// </summary>
        public bool DoConvert(XmlWithSchemaDocument doc)
        {
            bool res = true;
            try
            {
                ActionFunction(doc.Xml, doc);
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Called once per node. Overrides handle the node and then recurse into its children, so a
        /// single call on the root covers the whole tree.
        /// </summary>
        protected virtual void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
        }
    }

    public class ConvertMoveNodes : ConvertAction
    {
        internal ConvertMoveNodes(IConvertParameters p) : base(p) { }

        /// <summary>
        /// If nothing exists at the target path, the node stays where it is and no error is raised.
        /// </summary>
        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            // A null or empty path skips both the rule lookup and the parameters cast, but the
            // node's children are still visited.
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            string targetPath;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertMoveNodesParameters)parameters).NamesForMove.TryGetValue(xPath, out targetPath))
            {
                List<XmlNodeCM> nodes = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, targetPath);
                if (nodes.Count > 0)
                {
                    // AddChildNode takes the new parent first and the node second, the same order
                    // the create actions use when they add an element under node.
                    document.AddChildNode(nodes[0], node);
                }
            }
            // The children walked are those of node after the move, so a moved subtree is still
            // processed in its new place.
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                // The next sibling is read before recursing because the recursive call may place
                // the child under another parent. After that, the child's NextSibling would no
                // longer belong to this list.
                var next = child.NextSibling;            
                ActionFunction(child, document);
                child = next;
            }

        }

    }

    /// <summary>
    /// Same shape as ConvertMoveNodesParameters, but ConvertMoveNodesLocal resolves the target path
    /// with GetNode, starting at the node being moved rather than at the document root.
    /// </summary>
    public class ConvertMoveNodesLocalParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertMoveNodesLocal(this);
        }

        public Dictionary<string, string> NamesForMove = new Dictionary<string, string>();   //по какому пути переместить (старый, новый)
    }

    /// <summary>
    /// Differs from ConvertMoveNodes only in how the target is found: GetNode starts from the
    /// current node and yields a single node or null.
    /// </summary>
    public class ConvertMoveNodesLocal : ConvertAction
    {
        internal ConvertMoveNodesLocal(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            string targetPath;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertMoveNodesLocalParameters)parameters).NamesForMove.TryGetValue(xPath, out targetPath))
            {
                XmlNodeCM foundNode = XmlWithSchemaDocument.GetNode(node, targetPath);
                // A null result leaves the node in place.
                if (foundNode != null)
                {
                    document.AddChildNode(foundNode, node);
                }
            }
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                var next = child.NextSibling;
                ActionFunction(child, document);
                child = next;
            }

        }

    }

    /// <summary>
    /// Rules for ConvertCreateNodes: for each key path, a list of (element name, value) pairs to
    /// create or fill under the node at that path.
    /// </summary>
    public class ConvertCreateNodesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertCreateNodes(this);
        }

        public Dictionary<string, List<Pair<string, string>>> NamesForCreateWithValues = new Dictionary<string, List<Pair<string, string>>>();   //по какому пути - какие узлы создать (имя, значение)
    }

    /// <summary>
    /// Like ConvertCreateNodesParameters, but each entry carries a condition first; a null or empty
    /// condition always passes.
    /// </summary>
    public class ConvertConditionalCreateNodesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertConditionalCreateNodes(this);
        }

        public Dictionary<string, List<Tuple<string, string, string>>> NamesForConditionalCreateWithValues = new Dictionary<string, List<Tuple<string, string, string>>>();   //по какому пути - какие узлы создать (условие, имя, значение)
    }

    /// <summary>
    /// Holds the same data as ConvertConditionalCreateNodesParameters but selects
    /// ConvertConditionalCreateNodes2, which passes false instead of true as the fifth argument of
    /// CheckVisibleIf.
    /// </summary>
    public class ConvertConditionalCreateNodesParameters2 : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertConditionalCreateNodes2(this);
        }

        public Dictionary<string, List<Tuple<string, string, string>>> NamesForConditionalCreateWithValues = new Dictionary<string, List<Tuple<string, string, string>>>();   //по какому пути - какие узлы создать (условие, имя, значение)
    }

    /// <summary>
    /// Makes sure the listed child elements exist under each matching node and fills their text,
    /// either from a literal or from another node.
    /// </summary>
    public class ConvertCreateNodes : ConvertAction
    {
        internal ConvertCreateNodes(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            List<Pair<string, string>> values;

            // A key mapped to a null list is skipped like a missing key.
            if (!string.IsNullOrEmpty(xPath) && ((ConvertCreateNodesParameters)parameters).NamesForCreateWithValues.TryGetValue(xPath, out values) && values != null)
            {
                XmlNodeCM found;
                List<XmlNodeCM> nodes;
                // Entries are applied in list order. Two entries with the same name target the
                // same child, so the later value overwrites the earlier one.
                foreach (Pair<string, string> t in values)
                {
                    // An existing child with this name is reused, so running the action twice adds
                    // no duplicates.
                    found = XmlWithSchemaDocument.GetChildByName(node, t.First);
                    if (found == null)
                    {
                        // CreateElement only makes the element; AddChildNode then attaches it
                        // under node.
                        found = document.Xml.CreateElement(t.First);
                        document.AddChildNode(node, found);
                    }                    


                    // A null value creates or keeps the element and leaves its text untouched.
                    if (t.Second != null)
                    {
                        // A value containing a backslash is treated as a schema path relative to
                        // node. For example, "Yes" is written as text, while A\B copies the text
                        // of the first node found along that path, and leaves found unchanged if
                        // nothing is there.
                        if (t.Second.Contains("\\"))
                        {
                            nodes = XmlWithSchemaDocument.GetNodesBySchemaPath(node, t.Second);
                            if (nodes.Count > 0)
                            {
                                found.InnerText = nodes[0].InnerText;
                            }
                        }
                        else
                            found.InnerText = t.Second;
                    }
                }
            }

            {
                // The walk includes the children just created, so rules keyed by their paths apply
                // in the same pass.
                XmlNodeCM child = node.FirstChild;
                while (child != null)
                {
                    // Read before recursing, so the walk over these children keeps its place if
                    // processing a child changes the tree around it.
                    var next = child.NextSibling;
                    ActionFunction(child, document);
                    child = next;
                }
            }
        }


    }

    /// <summary>
    /// Same as ConvertCreateNodes, except each entry is applied only when its condition holds for
    /// the current node.
    /// </summary>
    public class ConvertConditionalCreateNodes : ConvertAction
    {
        internal ConvertConditionalCreateNodes(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            List<Tuple<string, string, string>> values;

            if (!string.IsNullOrEmpty(xPath) && ((ConvertConditionalCreateNodesParameters)parameters).NamesForConditionalCreateWithValues.TryGetValue(xPath, out values) && values != null)
            {
                bool condition;
                XmlNodeCM found;
                List<XmlNodeCM> nodes;
                foreach (Tuple<string, string, string> t in values)
                {
                    // The condition is checked per entry, so entries under one path can pass or
                    // fail independently. CheckVisibleIf gets the document, the schema root, the
                    // node and its schema element, with true as the fifth argument.
                    condition = string.IsNullOrEmpty(t.Item1) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, document.GetSchemaElement(node), true, t.Item1);
                    if (condition)
                    {
                        found = XmlWithSchemaDocument.GetChildByName(node, t.Item2);
                        if (found == null)
                        {
                            found = document.Xml.CreateElement(t.Item2);
                            document.AddChildNode(node, found);
                        }


                        if (t.Item3 != null)
                        {
                            if (t.Item3.Contains("\\"))
                            {
                                nodes = XmlWithSchemaDocument.GetNodesBySchemaPath(node, t.Item3);
                                if (nodes.Count > 0)
                                {
                                    found.InnerText = nodes[0].InnerText;
                                }
                            }
                            else
                                found.InnerText = t.Item3;
                        }
                    }
                }
            }

            {
                XmlNodeCM child = node.FirstChild;
                while (child != null)
                {
                    var next = child.NextSibling;
                    ActionFunction(child, document);
                    child = next;
                }
            }
        }

    }

    /// <summary>
    /// Identical to ConvertConditionalCreateNodes except for the false passed to CheckVisibleIf.
    /// </summary>
    public class ConvertConditionalCreateNodes2 : ConvertAction
    {
        internal ConvertConditionalCreateNodes2(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            List<Tuple<string, string, string>> values;

            if (!string.IsNullOrEmpty(xPath) && ((ConvertConditionalCreateNodesParameters2)parameters).NamesForConditionalCreateWithValues.TryGetValue(xPath, out values) && values != null)
            {
                bool condition;
                XmlNodeCM found;
                List<XmlNodeCM> nodes;
                foreach (Tuple<string, string, string> t in values)
                {
                    // The false fifth argument is the only difference from
                    // ConvertConditionalCreateNodes.
                    condition = string.IsNullOrEmpty(t.Item1) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, document.GetSchemaElement(node), false, t.Item1);
                    if (condition)
                    {
                        found = XmlWithSchemaDocument.GetChildByName(node, t.Item2);
                        if (found == null)
                        {
                            found = document.Xml.CreateElement(t.Item2);
                            document.AddChildNode(node, found);
                        }


                        if (t.Item3 != null)
                        {
                            if (t.Item3.Contains("\\"))
                            {
                                nodes = XmlWithSchemaDocument.GetNodesBySchemaPath(node, t.Item3);
                                if (nodes.Count > 0)
                                {
                                    found.InnerText = nodes[0].InnerText;
                                }
                            }
                            else
                                found.InnerText = t.Item3;
                        }
                    }
                }
            }

            {
                XmlNodeCM child = node.FirstChild;
                while (child != null)
                {
                    var next = child.NextSibling;
                    ActionFunction(child, document);
                    child = next;
                }
            }
        }

    }

    /// <summary>
    /// Rules for ConvertCopyNodes: the key is a source node's path, and the value is a schema path
    /// from the document root under which a clone is added.
    /// </summary>
    public class ConvertCopyNodesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertCopyNodes(this);
        }

        public Dictionary<string, string> NamesForCopy = new Dictionary<string, string>();   //по какому пути - скопировать под какой новый
    }

    /// <summary>
    /// Like ConvertMoveNodes, but it inserts a clone, so the original stays in place and its
    /// children are still visited there.
    /// </summary>
    public class ConvertCopyNodes : ConvertAction
    {
        internal ConvertCopyNodes(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            string targetPath;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertCopyNodesParameters)parameters).NamesForCopy.TryGetValue(xPath, out targetPath))
            {
                List<XmlNodeCM> nodes = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, targetPath);
                if (nodes.Count > 0)
                {
                    // Only the first node at the target path receives a copy, even when several
                    // nodes match.
                    document.AddChildNode(nodes[0], node.Clone());
                }
            }
            // The clone sits elsewhere in the tree. If the walk later reaches it, the rule keyed
            // by its new path, if any, applies to it as well.
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                var next = child.NextSibling;
                ActionFunction(child, document);
                child = next;
            }
        }


    }

    /// <summary>
    /// Rules for ConvertSetValues: one (condition, value) pair per path. The value is a literal,
    /// or, when it contains a backslash, a path to a node whose text is used.
    /// </summary>
    public class ConvertSetValuesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertSetValues(this);
        }
        public Dictionary<string, Pair<string, string>> NamesForSet = new Dictionary<string, Pair<string, string>>();   //по какому пути - какие значения - если элемент перечисляемый - то можно задать узел
    }

    /// <summary>
    /// Same data as ConvertSetValuesParameters; it selects ConvertSetValues2 and so the false
    /// variant of the condition check.
    /// </summary>
    public class ConvertSetValuesParameters2 : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertSetValues2(this);
        }
        public Dictionary<string, Pair<string, string>> NamesForSet = new Dictionary<string, Pair<string, string>>();   //по какому пути - какие значения - если элемент перечисляемый - то можно задать узел
    }

    /// <summary>
    /// Like ConvertSetValuesParameters, but each path has a list of (condition, value) pairs that
    /// are applied in order.
    /// </summary>
    public class ConvertConditionalSetValuesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertConditionalSetValues(this);
        }
        public Dictionary<string, List<Pair<string, string>>> NamesForConditionalSet = new Dictionary<string, List<Pair<string, string>>>();   //по какому пути - какие значения - если элемент перечисляемый - то можно задать узел
    }
    /// <summary>
    /// List form used by ConvertConditionalSetValues2.
    /// </summary>
    public class ConvertConditionalSetValuesParameters2 : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertConditionalSetValues2(this);
        }
        public Dictionary<string, List<Pair<string, string>>> NamesForConditionalSet = new Dictionary<string, List<Pair<string, string>>>();   //по какому пути - какие значения - если элемент перечисляемый - то можно задать узел
    }

    /// <summary>
    /// Sets the text of each node whose path has a rule, after an optional condition check.
    /// </summary>
    public class ConvertSetValues : ConvertAction
    {
        internal ConvertSetValues(IConvertParameters p) : base(p) { }


        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            Pair<string, string> pair;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertSetValuesParameters)parameters).NamesForSet.TryGetValue(xPath, out pair))
            {
                // The schema element drives both the condition check and whether the value is
                // mapped through the enumeration.
                XmlSchemaElement schemaEl = document.GetSchemaElement(node);
                
                bool condition = string.IsNullOrEmpty(pair.First) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, schemaEl, true, pair.First);
                if (condition)
                {
                    // The path test runs on the stored value before any lookup, and the flag is
                    // kept for the enumeration decision below.
                    bool isPath = pair.Second.Contains("\\");

                    if (isPath)
                    {
                        // GetNode resolves the path starting from the node whose text is being
                        // set.
                        XmlNodeCM foundNode = XmlWithSchemaDocument.GetNode(node, pair.Second);
                        if (foundNode != null)
                        {
                            // Pair is a struct, so this changes only the local copy; the stored
                            // rule keeps its path for every later node at this path.
                            pair.Second = foundNode.InnerText;
                        }
                    }

                    // Only literal values go through GetEnumerationName against schemaEl; text
                    // read from another node is written as found, even for an enumeration element.
                    if (document.IsEnumInternal(schemaEl) && !isPath)
                    {
                        document.SetInnerText(node, XmlWithSchemaDocument.GetEnumerationName(pair.Second, schemaEl), true, true);
                    }
                    else
                    {
                        // SetInnerText is called with true, true as its last two arguments on both
                        // branches.
                        document.SetInnerText(node, pair.Second, true, true);
                    }
                }
            }

            // Unlike the move, copy and create actions, NextSibling is read here after the
            // recursive call on the child.
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                ActionFunction(child, document);
                child = child.NextSibling;
            }
        }
    }

    /// <summary>
    /// Same as ConvertSetValues except that CheckVisibleIf receives false as its fifth argument.
    /// </summary>
    public class ConvertSetValues2 : ConvertAction
    {
        internal ConvertSetValues2(IConvertParameters p) : base(p) { }


        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            Pair<string, string> pair;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertSetValuesParameters2)parameters).NamesForSet.TryGetValue(xPath, out pair))
            {
                XmlSchemaElement schemaEl = document.GetSchemaElement(node);
                
                bool condition = string.IsNullOrEmpty(pair.First) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, schemaEl, false, pair.First);
                if (condition)
                {
                    bool isPath = pair.Second.Contains("\\");

                    if (isPath)
                    {
                        XmlNodeCM foundNode = XmlWithSchemaDocument.GetNode(node, pair.Second);
                        if (foundNode != null)
                        {
                            // isPath was computed from the stored path, so the text read here
                            // still bypasses enumeration mapping below.
                            pair.Second = foundNode.InnerText;
                        }
                    }

                    if (document.IsEnumInternal(schemaEl) && !isPath)
                    {
                        document.SetInnerText(node, XmlWithSchemaDocument.GetEnumerationName(pair.Second, schemaEl), true, true);
                    }
                    else
                    {
                        document.SetInnerText(node, pair.Second, true, true);
                    }
                }
            }

            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                ActionFunction(child, document);
                child = child.NextSibling;
            }
        }
    }

    /// <summary>
    /// Applies every pair in the list whose condition holds, in order, so several pairs can write
    /// the same node and the last passing one wins. For example, pairs ("", "A") and ("c", "B")
    /// leave "B" when c holds and "A" when it does not.
    /// </summary>
    public class ConvertConditionalSetValues : ConvertAction
    {
        internal ConvertConditionalSetValues(IConvertParameters p) : base(p) { }


        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            List<Pair<string, string>> pairs;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertConditionalSetValuesParameters)parameters).NamesForConditionalSet.TryGetValue(xPath, out pairs))
            {
                XmlSchemaElement schemaEl = document.GetSchemaElement(node);

                string value;
                bool hasPath;
                XmlNodeCM foundNode;
                foreach (Pair<string, string> pair in pairs)
                {
                    bool condition = string.IsNullOrEmpty(pair.First) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, schemaEl, true, pair.First);
                    if (condition)
                    {
                        // Each pair starts from its own local value, so resolving one pair's path
                        // cannot change what later pairs use.
                        value = pair.Second;
                        hasPath = pair.Second.Contains("\\");

                        if (hasPath)
                        {
                            foundNode = XmlWithSchemaDocument.GetNode(node, pair.Second);
                            if (foundNode != null)
                            {
                                value = foundNode.InnerText;
                            }
                        }

                        if (document.IsEnumInternal(schemaEl) && !hasPath)
                        {
                            document.SetInnerText(node, XmlWithSchemaDocument.GetEnumerationName(value, schemaEl), true, true);
                        }
                        else
                        {
                            document.SetInnerText(node, value, true, true);
                        }
                    }
                }
            }
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                ActionFunction(child, document);
                child = child.NextSibling;
            }
        }
    }

    /// <summary>
    /// List form of ConvertSetValues2: the same per-pair loop as ConvertConditionalSetValues, with
    /// false passed to CheckVisibleIf.
    /// </summary>
    public class ConvertConditionalSetValues2 : ConvertAction
    {
        internal ConvertConditionalSetValues2(IConvertParameters p) : base(p) { }


        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            string xPath = XmlWithSchemaDocument.GetFullNodePath(node);
            List<Pair<string, string>> pairs;
            if (!string.IsNullOrEmpty(xPath) && ((ConvertConditionalSetValuesParameters2)parameters).NamesForConditionalSet.TryGetValue(xPath, out pairs))
            {
                XmlSchemaElement schemaEl = document.GetSchemaElement(node);

                string value;
                bool hasPath;
                XmlNodeCM foundNode;
                foreach (Pair<string, string> pair in pairs)
                {
                    bool condition = string.IsNullOrEmpty(pair.First) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, schemaEl, false, pair.First);
                    if (condition)
                    {
                        value = pair.Second;
                        hasPath = pair.Second.Contains("\\");

                        if (hasPath)
                        {
                            foundNode = XmlWithSchemaDocument.GetNode(node, pair.Second);
                            if (foundNode != null)
                            {
                                value = foundNode.InnerText;
                            }
                        }

                        if (document.IsEnumInternal(schemaEl) && !hasPath)
                        {
                            document.SetInnerText(node, XmlWithSchemaDocument.GetEnumerationName(value, schemaEl), true, true);
                        }
                        else
                        {
                            document.SetInnerText(node, value, true, true);
                        }
                    }
                }
            }
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                ActionFunction(child, document);
                child = child.NextSibling;
            }
        }
    }
}
