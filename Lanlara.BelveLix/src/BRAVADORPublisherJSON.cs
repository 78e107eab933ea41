/*
 * Publishes a terminal configuration as a JSON file while the base publisher walks the document.
 * GenerateComplexTag reads its settings from Params and picks out the node to publish. It turns
 * that node's children into JSON lines through the recursive GenerateJSONParam, then writes a new
 * file or appends to one already on disk. In every case it returns the base class result. The
 * parsed settings are kept in fields, and only nodes that carry a jsonName attribute appear in the
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lanlara.Xml;
using Lanlara.XMl;
using Lanlara.PublishLibrary;
using System.Xml.Schema;
using System.IO;

namespace Lanlara.BelveLix
{
    public class BRAVADORPublisherJSON : BRAVADORPublisher2
    {
        /// <summary>
        /// Attribute names read from XML nodes: jsonName gives the JSON key, jsonFullFilePath
        /// decides whether a path value is cut to its file name, and jsonNameIf holds conditional
        /// keys.
        /// </summary>
        private const string jsonNameAttribute = "jsonName";
        private const string jsonFullFilePathAttribute = "jsonFullFilePath";
        private const string jsonNameIfAttribute = "jsonNameIf";
        /// <summary>
        /// Settings parsed from Params as file|condition|mainNode; publishIf must be set for
        /// anything to be written, and mainNodeName is optional.
        /// </summary>
        private string configFileName = null;
        private string publishIf = null;
        private string mainNodeName = null;

        public override byte[] GenerateComplexTag(XmlNodeCM node, object valueObject)
        {
            // Params is parsed only while configFileName is null; with fewer than two parts it
            // stays null and parsing repeats on the next call. For example, cfg.json|Visible|Main
            // sets all three fields.
            if (configFileName == null)
            {
                string[] parameters = Params.Split('|');
                if (parameters.Length > 1)
                {
                    configFileName = parameters[0];
                    publishIf = parameters[1];
                }
                if (parameters.Length > 2)
                {
                    mainNodeName = parameters[2];
                }
            }

            // Without a main node name the publisher acts on the terminal node; with one, it acts
            // only on nodes whose name equals it.
            if ((mainNodeName == null && NodeNamesResolverStatic.IsTerminalNode(Document, node, false) ||
                 (mainNodeName != null && node.Name == mainNodeName)))
            {
                var configNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(Document, TerminalName);
                if (mainNodeName != null)
                {
                    // With a main node name, the config node is the child of the terminal node
                    // that has the same name as the matched node.
                    configNode = XmlWithSchemaDocument.GetChildByName(configNode, node.Name);
                }
                var configNodeSchema = Document.GetSchemaElement(configNode);
                // Nothing is written unless a config node was found and the publishIf condition
                // holds for it.
                if (configNode != null && publishIf != null && XmlWithSchemaDocument.CheckVisibleIf(null, Document.SchemaRoot, configNode, configNodeSchema, publishIf))
                {
                    var currentNode = node.FirstChild;
                    List<string> items = new List<string>();
                    while (currentNode != null)
                    {
                        var nodeSchema = XmlWithSchemaDocument.GetImmediateSchemaChildByName(configNodeSchema, currentNode.Name);
                        // Top-level entries start at level 1, so they are indented by two spaces;
                        // children without jsonName return null and are dropped.
                        string str = GenerateJSONParam(currentNode, nodeSchema, 1);
                        if (!string.IsNullOrEmpty(str))
                        {
                            items.Add(str);
                        }
                        currentNode = currentNode.NextSibling;
                    }
                    PublishInfo pinfo = new PublishInfo
                    {
                        Node = configNode,
                        NodeSchema = Document.GetSchemaElement(configNode),
                        ForceFileOnDisk = true,
                        Compress = Document.GetSchemaAttributeInternal(configNodeSchema, "Lanlara:Compress", null)
                    };


                    // The path is a plain concatenation, so FolderName must end with a separator.
                    string fullpath = FolderName + configFileName;
                    if (!File.Exists(fullpath))
                    {
                        // A new file gets the opening brace, one line per item with the trailing
                        // comma removed from the last one, and the closing brace, all in UTF-8
                        // without a byte order mark.
                        StringBuilder sb = new StringBuilder("{\n");
                        for (int i = 0; i < items.Count; i++)
                        {
                            sb.AppendLine((i == (items.Count - 1)) ? items[i].TrimEnd(new char[] { ',' }) : items[i]);
                        }
                        sb.Append("}");
                        using (TextWriter writer = new StreamWriter(FolderName + configFileName, false, new UTF8Encoding(false)))
                        {
                            writer.Write(sb);
                        }
                        // Only the first write of a file registers it in PublishedFiles; the
                        // append branch adds no entry.
                        PublishedFiles.Add(fullpath, pinfo);
                    }
                    else
                    {
                        // The appended text has no opening brace because it continues the object
                        // already in the file.
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < items.Count; i++)
                        {
                            sb.AppendLine((i == (items.Count - 1)) ? items[i].TrimEnd(new char[] { ',' }) : items[i]);
                        }
                        sb.Append("}");
                        // Appending assumes the file ends with the line end of AppendLine and the
                        // "}" written here. Seeking back over both overwrites that tail, adds ",\n"
                        // and the new items, and then closes the object again.
                        using (var stream = File.Open(FolderName + configFileName, FileMode.Open))
                        {
                            // Environment.NewLine is two characters on Windows, so there the seek
                            // goes back three bytes, over the line end and the closing brace.
                            stream.Seek(-(Environment.NewLine.Length + 1), SeekOrigin.End);
                            var bytes = Encoding.UTF8.GetBytes(",\n");
                            stream.Write(bytes, 0, bytes.Length);
                            bytes = Encoding.UTF8.GetBytes(sb.ToString());
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            return base.GenerateComplexTag(node, valueObject);
        }

        /// <summary>
        /// Builds the JSON text for one node and its subtree, indented by two spaces per level, and
        /// returns null when the node has no jsonName attribute. A simple-typed node with a
        /// non-empty name gives one key : value line. Any other node recurses into its children:
        /// with a name it wraps them in key : { ... }, and with an empty name its children are
        /// merged into the parent at the same level. Each entry ends with a comma, which the caller
        /// trims from its last item.
        /// </summary>
        private string GenerateJSONParam(XmlNodeCM node, XmlSchemaElement nodeSchema, int level)
        {
            string att = XmlWithSchemaDocument.GetXmlAttribute(node, jsonNameAttribute, null);
            if (att != null)
            {
                string attIf = XmlWithSchemaDocument.GetXmlAttribute(node, jsonNameIfAttribute, null);
                if (attIf != null)
                {
                    // jsonNameIf is a ^-separated list of condition and name pairs. The first
                    // condition that holds replaces the key, and a trailing unpaired part is
                    // ignored. For example, A^x^B^y gives x if A holds, else y if B holds, else
                    // the jsonName value.
                    string[] ifs = attIf.Split('^');
                    for (int i = 0; i < ifs.Length - 1; i += 2)
                    {
                        string ifName = ifs[i];
                        string ifValue = ifs[i + 1];
                        if (XmlWithSchemaDocument.CheckVisibleIf(null, null, node, nodeSchema, true, ifName))
                        {
                            att = ifValue;
                            break;
                        }
                    }
                }
                string line = new String(' ', level * 2);
                var nodeSchemaType = nodeSchema.CheckSchemaSimpleType();
                // A key containing both braces is resolved through GetNodeUINameByAttributeName2
                // instead of being used as written.
                if (att.Contains("{") && att.Contains("}"))
                {
                    att = XmlWithSchemaDocument.GetNodeUINameByAttributeName2(node, nodeSchema, false, att, false);
                }
                if (nodeSchemaType != null && att != String.Empty)
                {
                    var isItInt = XmlWithSchemaDocument.IsIntType(nodeSchemaType.Datatype.ValueType);
                    bool isEnum = nodeSchema.IsEnum();
                    var jsonFullFilePath = XmlWithSchemaDocument.GetXmlAttribute(node, jsonFullFilePathAttribute, null);
                    // When jsonFullFilePath is present and is not true in any letter case, only
                    // the file name of the node text is written, so C:\a\b.txt becomes b.txt.
                    var value = (jsonFullFilePath != null && !jsonFullFilePath.Equals("true", StringComparison.OrdinalIgnoreCase)) ? Path.GetFileName(node.InnerText) : node.InnerText;
                    // Integer and enum values are written without quotes. CRLF is turned into \n,
                    // and backslashes and quotes are escaped. For example, 5 is written as "x" : 5,
                    // and the text ab as "x" : "ab",.
                    return string.Format("{0}\"{1}\" : {2}{3}{2},", line, att, (isItInt || isEnum) ? "" : "\"", value.Replace("\\", "\\\\").Replace("\r\n", "\\n").Replace("\"", "\\\""));
                }
                else
                {
                    List<string> items = new List<string>();
                    var currentNode = node.FirstChild;
                    while (currentNode != null)
                    {
                        var scheme = XmlWithSchemaDocument.GetImmediateSchemaChildByName(nodeSchema, currentNode.Name);
                        // Children of a named node go one level deeper; children of an unnamed
                        // node stay at this level, since they are merged into the parent.
                        var str = GenerateJSONParam(currentNode, scheme, (att != String.Empty) ? level + 1 : level);
                        if (!string.IsNullOrEmpty(str))
                        {
                            items.Add(str);
                        }
                        currentNode = currentNode.NextSibling;
                    }
                    StringBuilder sb = new StringBuilder();
                    if (att != String.Empty)
                    {
                        sb.AppendFormat("{0}\"{1}\" : {{\n", line, att);
                    }
                    for (int i = 0; i < items.Count; i++)
                    {
                        // In a named object the last child loses its comma before the closing
                        // brace; an unnamed group keeps all its commas, since its items continue
                        // the parent's list.
                        sb.AppendLine((att != String.Empty && i == (items.Count - 1)) ? items[i].TrimEnd(new char[] { ',' }) : items[i]);
                    }
                    if (att != String.Empty)
                    {
                        sb.Append(line);
                        sb.Append("},");
                    }
                    var result = sb.ToString();
                    // An unnamed group drops its final line end, so the caller's AppendLine does
                    // not leave a blank line.
                    return (att != "") ? result : result.TrimEnd(new char[] { '\r', '\n' });
                }
            }

            return null;
        }
    }
}
