/*
 * Walks an XML document tree depth-first and removes each node whose full path has an entry in the
 * parameters' map, when CheckVisibleIf returns true for that entry's expression. Nodes with no
 * entry are descended into. A node that has an entry is either removed or left in place, and in
 * both cases its children are not visited. The two classes differ only in the parameters type they
 * cast to and the boolean they pass to CheckVisibleIf.
 */
using System;
using System.Linq;
using Lanlara.Xml;

namespace Lanlara.ConverterLibrary
{
    // Условное удаление узлов из XML документа.
    // Узлы удаляются в случае, если на них есть ограничения с логическим в[ы]ражением
    // и проверка логического выражения срабатывает.
    // The Class to do conditional remove nodes from XML document.
    // Node will be removed if it has restrictions with logical expression
    // and the check of the logical expression succeeds.
    public class ConvertConditionalRemoveNodes : ConvertAction
    {
        public ConvertConditionalRemoveNodes(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            String nodePath = XmlWithSchemaDocument.GetFullNodePath(node);
            string valueIf;
            // A null or empty path skips the lookup and falls through to the child walk. The cast
            // throws InvalidCastException if the action was built with any other parameters type.
            if (!String.IsNullOrEmpty(nodePath) && ((ConvertConditionalRemoveNodesParameters)parameters).NamesForConditionalRemove.TryGetValue(nodePath, out valueIf))
            {
                bool isVisible = XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, document.GetSchemaElement(node), true, valueIf);
                if (isVisible)
                {
                    document.RemoveNode(node);
                    return;
                }
            }
            else
            {
                XmlNodeCM tempNode = node.FirstChild;
                XmlNodeCM nextNode;
                while (tempNode != null)
                {
                    // The next sibling is read before recursing because the recursive call may
                    // remove tempNode from the tree.
                    nextNode = tempNode.NextSibling;
                    ActionFunction(tempNode, document);
                    tempNode = nextNode;
                }
            }
        }
    }

    public class ConvertConditionalRemoveNodes2 : ConvertAction
    {
        public ConvertConditionalRemoveNodes2(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            String nodePath = XmlWithSchemaDocument.GetFullNodePath(node);
            string valueIf;
            if (!String.IsNullOrEmpty(nodePath) && ((ConvertConditionalRemoveNodesParameters2)parameters).NamesForConditionalRemove.TryGetValue(nodePath, out valueIf))
            {
                // Same logic as ConvertConditionalRemoveNodes, except that false is passed as the
                // fifth argument of CheckVisibleIf.
                bool isVisible = XmlWithSchemaDocument.CheckVisibleIf(document, document.SchemaRoot, node, document.GetSchemaElement(node), false, valueIf);
                if (isVisible)
                {
                    document.RemoveNode(node);
                    return;
                }
            }
            else
            {
                XmlNodeCM tempNode = node.FirstChild;
                XmlNodeCM nextNode;
                while (tempNode != null)
                {
                    nextNode = tempNode.NextSibling;
                    ActionFunction(tempNode, document);
                    tempNode = nextNode;
                }
            }
        }
    }
}
