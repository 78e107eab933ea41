/*
 * Walks an XML document tree depth-first and sets references for each node whose full path is a
 * key in NamesForReferencesSet. Candidate targets are the nodes found at the path given by the
 * node's schema attribute Lanlara:AnchorRef. Each condition pair is then applied in turn: First is
 * checked against the node itself, and Second against each candidate target. ChangeReference(node,
 * target) runs for every target that passes both checks. Each parameters class creates its
 * matching action through GetAction, and the two actions differ only in the boolean passed to the
 * node-level CheckVisibleIf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConverterLibrary
{
    /// <summary>
    /// The key is a node's full path. Each pair holds a condition on that node (First) and a
    /// condition on each candidate target (Second), and either may be empty to mean no check.
    /// </summary>
    public class ConvertSetReferencesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertSetRereferences(this);
        }

        public Dictionary<String, List<Pair<String, String>>> NamesForReferencesSet = new Dictionary<String, List<Pair<String, String>>>();
    }

    /// <summary>
    /// Same shape as ConvertSetReferencesParameters, but GetAction yields ConvertSetRereferences2.
    /// </summary>
    public class ConvertSetReferencesParameters2 : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertSetRereferences2(this);
        }

        public Dictionary<String, List<Pair<String, String>>> NamesForReferencesSet = new Dictionary<String, List<Pair<String, String>>>();
    }


    // проставлять линки - вход: имя нода, справочник ссылаемого нода
    public class ConvertSetRereferences : ConvertAction
    {
        internal ConvertSetRereferences(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            String nodePath = XmlWithSchemaDocument.GetFullNodePath(node);

            List<Pair<String, String>> reference;
            if (!String.IsNullOrEmpty(nodePath) && ((ConvertSetReferencesParameters)parameters).NamesForReferencesSet.TryGetValue(nodePath, out reference))
            {
                XmlSchemaElement processedSchemaElement = document.GetSchemaElement(node);
                // The targets come from the Lanlara:AnchorRef attribute on the schema element,
                // not from the parameters; the map only says which nodes to link and under what
                // conditions.
                String referenceNodePath = XmlWithSchemaDocument.GetSchemaAttribute(processedSchemaElement, "Lanlara:AnchorRef", null);
                // The target list is built once per matched node and reused for every pair in that
                // node's list.
                List<XmlNodeCM> referenceNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, referenceNodePath);
                foreach (Pair<String, String> referenceSubNode in reference)
                {
                    // An empty First applies the pair without a node check. Otherwise
                    // CheckVisibleIf is evaluated on the node with its own schema element and true
                    // as the flag.
                    bool mainReference = String.IsNullOrEmpty(referenceSubNode.First) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, processedSchemaElement, true, referenceSubNode.First);
                    if (mainReference)
                    {
                        foreach (XmlNodeCM referenceNode in referenceNodes)
                        {
                            // Second is checked per target with the three-argument CheckVisibleIf
                            // overload, against the target and the target's own schema element.
                            bool eachReference = String.IsNullOrEmpty(referenceSubNode.Second) || XmlWithSchemaDocument.CheckVisibleIf(referenceNode, document.GetSchemaElement(referenceNode), referenceSubNode.Second);
                            if (eachReference)
                            {
                                // For one node this can run many times, in pair order and then
                                // target order. For example, two pairs with three targets that all
                                // pass give six calls.
                                document.ChangeReference(node, referenceNode);
                            }
                        }
                    }
                }
            }

            // Children are visited whether or not this node matched, so a matched node's
            // descendants can also match and be linked.
            XmlNodeCM tempNode = node.FirstChild;
            while (tempNode != null)
            {
                ActionFunction(tempNode, document);
                tempNode = tempNode.NextSibling;
            }
        }
    }

    // проставлять линки - вход: имя нода, справочник ссылаемого нода
    public class ConvertSetRereferences2 : ConvertAction
    {
        internal ConvertSetRereferences2(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            String nodePath = XmlWithSchemaDocument.GetFullNodePath(node);

            List<Pair<String, String>> reference;
            if (!String.IsNullOrEmpty(nodePath) && ((ConvertSetReferencesParameters2)parameters).NamesForReferencesSet.TryGetValue(nodePath, out reference))
            {
                XmlSchemaElement processedSchemaElement = document.GetSchemaElement(node);
                String referenceNodePath = XmlWithSchemaDocument.GetSchemaAttribute(processedSchemaElement, "Lanlara:AnchorRef", null);
                List<XmlNodeCM> referenceNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, referenceNodePath);
                foreach (Pair<String, String> referenceSubNode in reference)
                {
                    // Differs from ConvertSetRereferences only in passing false instead of true to
                    // CheckVisibleIf for the node condition.
                    bool mainReference = String.IsNullOrEmpty(referenceSubNode.First) || XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, processedSchemaElement, false, referenceSubNode.First);
                    if (mainReference)
                    {
                        foreach (XmlNodeCM referenceNode in referenceNodes)
                        {
                            bool eachReference = String.IsNullOrEmpty(referenceSubNode.Second) || XmlWithSchemaDocument.CheckVisibleIf(referenceNode, document.GetSchemaElement(referenceNode), referenceSubNode.Second);
                            if (eachReference)
                            {
                                document.ChangeReference(node, referenceNode);
                            }
                        }
                    }
                }
            }

            XmlNodeCM tempNode = node.FirstChild;
            while (tempNode != null)
            {
                ActionFunction(tempNode, document);
                tempNode = tempNode.NextSibling;
            }
        }
    }
}
