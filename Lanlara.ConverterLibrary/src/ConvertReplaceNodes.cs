using System;
using System.Collections.Generic;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConverterLibrary
{
    // Store typed converter changed node names (PathToNode1=>NewNodeName1, PathToNode2=>NewNodeName2, ...)
    // Типизированные параметры для конвертера имен узлов.
    public class ConvertReplaceNodeNamesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertReplaceNodeNames(this);
        }

        /// <summary>
        /// Key is the full path of the node to rename and value is the new element name; a path
        /// with no entry is left as is.
        /// </summary>
        public Dictionary<String, String> NamesForReplace = new Dictionary<String, String>();
    }

    // изменение названий записей (например, за период с 29.01.2011 по 29.01.2013 было название Антикредит,
    // а с 30.01.2013 стало Микрокредит)
    // Конвертер, изменяющий имена записей. Например, в период 1 употребляется одно имя, в период 2 - другое.
    public class ConvertReplaceNodeNames : ConvertAction
    {
        internal ConvertReplaceNodeNames(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            String nodePath = XmlWithSchemaDocument.GetFullNodePath(node);

            string newNodeName;
            if (!String.IsNullOrEmpty(nodePath) && ((ConvertReplaceNodeNamesParameters)parameters).NamesForReplace.TryGetValue(nodePath, out newNodeName))
            {
                // Element names cannot be changed in place, so a deep copy under the new name
                // stands in for the old node.
                XmlNodeCM newNode = (XmlNodeCM)node.CloneNode(true, newNodeName);
                XmlNodeCM parentNode = node.ParentNode;
                if (parentNode != null)
                {
                    // Inserting before the old node keeps the renamed node at the same position
                    // among its siblings, which appending would lose.
                    parentNode.InsertBefore(newNode, node); // Do not use append node to perserve node order 
                    parentNode.RemoveChild(node);
                    // Children are then walked on the copy, so renames further down land in the
                    // tree that stays in the document. A root node with no parent is not replaced,
                    // and its old children are walked instead.
                    node = newNode; // Using new node in processing
                }
            }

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
