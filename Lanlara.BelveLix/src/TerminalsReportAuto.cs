/*
 * Gathers a fixed set of terminal configuration facts from schema-backed XML documents and exports
 * them as a report to a text file, PDF, Excel, a printer, XML or Word. Each entry of a fixed
 * parameter list evaluates one schema path, attribute or database fact in Process and keeps its
 * outcome in one of three slots: a count, a ';'-separated value string or a yes/no flag. Those
 * slots are never reset, so calling Process once per document and then one Save method reports
 * totals, maxima, merged values and any-true flags across all documents. Exporters walk the list
 * in order and render the typed tokens from GetText, the flat text from GetRowText or the markup
 * from GetRowXML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lanlara.Xml;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Xml.Schema;
using System.Drawing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Lanlara.BelveLix.Helpers;
using Microsoft.Office.Interop.Excel;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// Holds the report's parameter list and drives evaluation and export. Results live inside the
    /// list entries and nothing here clears them, so starting a fresh report needs a new instance.
    /// </summary>
    public class TerminalsReportAuto
    {
        #region ParametersAutoReportInfo
        /// <summary>
        /// One report row: a path or name to look up, a label, an evaluation kind and an optional
        /// linked parameter evaluated after it. Which of Count, Value and Result becomes non-null
        /// depends on ParameterType, and that choice fixes how GetText and GetRowXML print the row.
        /// </summary>
        private class ParametersAutoReportInfo
        {
            #region construction
            /// <summary>
            /// Builds an unlinked parameter. val is read only by CheckSpecificValue, where it is
            /// the exact text a matched node must equal; every other entry in parametersList passes
            /// null.
            /// </summary>
            public ParametersAutoReportInfo(string path, string name, bool isInGroup, ParameterAutoReportType type, string val)
            {
                ParameterPath = path;
                ParameterName = name;
                IsInGroup = isInGroup;
                ParameterType = type;
                SpecificValue = val;
            }

            /// <summary>
            /// Same as the five-argument constructor, but also attaches linked. Process evaluates
            /// linked after this parameter, and GetText and GetRowXML print it beside or below this
            /// parameter's values.
            /// </summary>
            public ParametersAutoReportInfo(string path, string name, bool isInGroup, ParameterAutoReportType type, string val, ParametersAutoReportInfo linked)
            {
                ParameterPath = path;
                ParameterName = name;
                IsInGroup = isInGroup;
                ParameterType = type;
                SpecificValue = val;

                LinkedParameter = linked;
            }
            #endregion

            #region public voids
            /// <summary>
            /// Evaluates this parameter against one document and folds the outcome into Count,
            /// Value or Result according to ParameterType, then evaluates LinkedParameter against
            /// the same document. Counts, flags and de-duplicated values combine with earlier
            /// calls. CheckSchemeAttribute, DatabaseType and GetSchemeName replace Value, so for
            /// those kinds the last document processed wins.
            /// </summary>
            public void Process(XmlWithSchemaDocument document)
            {
                List<XmlNodeCM> res = new List<XmlNodeCM>();
                // An exception from the path lookup is swallowed and res stays the empty list
                // created above, so the parameter contributes nothing for this document. For
                // CheckSchemeAttribute and GetSchemeName the path holds an attribute or element
                // name, and their cases do not use res.
                try
                {
                    // A null path, as on Group and DatabaseType entries, yields no nodes.
                    if (ParameterPath != null)
                    {
                        res = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml.DocumentElement, ParameterPath);
                    }
                    else
                    {
                        res = new List<XmlNodeCM>();
                    }
                }
                catch
                {
                }

                // Each case updates only the slot that belongs to its kind; the other slots keep
                // whatever they held.
                switch (ParameterType)
                {
                    case ParameterAutoReportType.GetCount:
                        // Count starts at 0 on the first call and then sums matches over every
                        // processed document. For example, 2 nodes in one document and 3 in the
                        // next give 5.
                        if (Count == null) Count = 0;
                        Count += res.Count;

                        break;
                    case ParameterAutoReportType.GetMaxCount:
                        if (Count == null) Count = 0;
                        string[] pathSegments;
                        // With a null path the segment array is empty, but res is then empty too,
                        // so the loop below never reads pathSegments[0].
                        if(ParameterPath==null) pathSegments=new string[0];
                        else pathSegments=ParameterPath.Split('/');

                        // A two-segment path such as "CurrencyPreset/Currency" matches direct
                        // children of the document element, so the largest per-document match
                        // count is kept.
                        if (pathSegments.Length==2)
                        {
                            if (res.Count > Count) Count = res.Count;
                        }
                        else
                        {
                            // For deeper paths, each matched node is charged to its ancestor just
                            // below the element named by the first path segment, and the largest
                            // tally wins. For
                            // "TerminalPreset/Terminal/PossessorLinks/PossessorLink" that ancestor
                            // is the Terminal element, so terminals with 3 and 5 links give 5.
                            Dictionary<XmlNodeCM, int> countsPerRecord = new Dictionary<XmlNodeCM, int>();
                            foreach(XmlNodeCM node in res)
                            {
                                XmlNodeCM par_node=node.ParentNode;
                                XmlNodeCM prev_node=par_node;
                                // If no ancestor has that name, the walk runs off the top and
                                // prev_node is the outermost ancestor reached. A node without a
                                // parent leaves prev_node null and is skipped.
                                while (par_node!=null && par_node.Name!=pathSegments[0])
                                {
                                    prev_node = par_node;
                                    par_node = par_node.ParentNode;
                                }
                                if (prev_node != null)
                                {
                                    if(!countsPerRecord.ContainsKey(prev_node)) countsPerRecord.Add(prev_node, 1);
                                    else countsPerRecord[prev_node]++;
                                }
                            }
                            // Each tally is also compared with the maximum kept from earlier
                            // documents, so Count holds the single largest tally seen.
                            foreach (KeyValuePair<XmlNodeCM, int> item in countsPerRecord)
                            {
                                if (item.Value > Count) Count = item.Value;
                            }
                        }

                        break;
                    case ParameterAutoReportType.GetValue:
                        XmlSchemaElement valueSchema;
                        // The schema element is looked up from the path rather than from the
                        // matched nodes, so every match in this document follows the same branch
                        // below.
                        valueSchema = XmlWithSchemaDocument.GetSchemaChild(document.SchemaRoot, ParameterPath);
                        XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(valueSchema);
                        XmlSchemaSimpleTypeList simpleTypeList = null;
                        // Only a simple type whose content is a list type selects the raw-append
                        // branch. Restriction or union types take the de-duplicating branch unless
                        // the ChoiceDropDown attribute is set.
                        if (simpleType != null) simpleTypeList = simpleType.Content as XmlSchemaSimpleTypeList;
                        StringBuilder sb = new StringBuilder();

                        // Free-form values are merged with the earlier result through a
                        // UniqueList, so each distinct ';'-separated token appears once, e.g.
                        // "A;B;" then "B;C" gives "A;B;C;". Drop-down and list-typed values skip
                        // de-duplication and append this document's matches to Value.
                        if (!XmlWithSchemaDocument.GetSchemaAttribute(valueSchema, "Lanlara:ChoiceDropDown", false) && simpleTypeList == null)
                        {
                            UniqueList<string> list=new UniqueList<string>();
                            // Earlier tokens are loaded first, so their order is kept and this
                            // document only adds tokens not already present.
                            if (Value != null) list.AddRange(Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

                            foreach (XmlNodeCM node in res)
                            {
                                // Node text is split on ';' as well, so a node holding "A;B" adds
                                // two tokens.
                                string[] s = node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                list.AddRange(s);
                            }
                            foreach (string s in list)
                            {
                                sb.Append(s + ";");
                            }
                        }
                        else
                        {
                            // Value grows by every match's text plus ';', so the same value found
                            // in two documents is listed twice. A node whose text contains ';'
                            // still becomes several tokens when printed.
                            if (Value != null) sb.Append(Value);
                            foreach (XmlNodeCM node in res)
                            {
                                sb.Append(node.InnerText + ";");
                            }
                        }
                        // When nothing matched, Value becomes an empty string rather than null.
                        // For a row without a linked parameter, GetText prints that as the
                        // Missed_BRAVADOR message.
                        Value = sb.ToString();
                        break;
                    case ParameterAutoReportType.GetBoolValue:
                        // Result is set to false even when no node matched, so the row still
                        // prints No. A node counts as yes when its enumeration value, mapped
                        // through its schema element, is anything other than "0"; once true, it
                        // stays true for later documents.
                        if (Result == null) Result = false;
                        foreach (XmlNodeCM node in res)
                        {
                            string val = XmlWithSchemaDocument.GetEnumerationValue(node.InnerText, document.GetSchemaElement(node));
                            Result = (val != "0") ? true : Result;
                        }
                        break;
                    case ParameterAutoReportType.GetBoolCountValue:
                        if (Result == null) Result = false;
                        // Yes as soon as any processed document has at least one node on the path,
                        // whatever the nodes contain.
                        Result = (res.Count > 0) ? true : Result;
                        break;
                    case ParameterAutoReportType.CheckFilled:
                        // Yes when any matched node has non-empty inner text; whitespace-only text
                        // counts as filled.
                        if (Result == null) Result = false;
                        foreach (XmlNodeCM node in res)
                        {
                            if (!string.IsNullOrEmpty(node.InnerText))
                            {
                                Result = true;
                                break;
                            }
                        }
                        break;
                    case ParameterAutoReportType.CheckSpecificValue:
                        // Exact, case-sensitive comparison of the node text with SpecificValue;
                        // the first match ends the scan.
                        if (Result == null) Result = false;
                        foreach (XmlNodeCM node in res)
                        {
                            if (node.InnerText == SpecificValue)
                            {
                                Result = true;
                                break;
                            }
                        }
                        break;
                    case ParameterAutoReportType.CheckSchemeAttribute:
                        // Here ParameterPath is a schema attribute name such as "Converter", not a
                        // node path. The root element is included only when it has a non-empty
                        // value for that attribute, followed by the elements returned by
                        // GetSchemaWithSchemaAttribute.
                        List<XmlSchemaElement> attributeSchemas = new List<XmlSchemaElement>();
                        string rootAttributeValue = XmlWithSchemaDocument.GetSchemaAttribute(document.SchemaRoot, ParameterPath, null);
                        if (!string.IsNullOrEmpty(rootAttributeValue))
                        {
                            attributeSchemas.Add(document.SchemaRoot);
                        }
                        attributeSchemas.AddRange(XmlWithSchemaDocument.GetSchemaWithSchemaAttribute(document.SchemaRoot, ParameterPath, true));
                        StringBuilder attributeValues = new StringBuilder();
                        foreach (XmlSchemaElement schemaElement in attributeSchemas)
                        {
                            // Each element contributes its attribute text plus ';'. An element
                            // whose attribute reads empty contributes a bare ';', which disappears
                            // when GetText splits with RemoveEmptyEntries.
                            attributeValues.Append(XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, ParameterPath, "") + ";");
                        }
                        // Value is replaced, not merged, so after several documents only the last
                        // document's schema is reported.
                        Value = attributeValues.ToString();
                        break;
                    case ParameterAutoReportType.DatabaseType:
                        // The checks run in this order, and a connection that is none of Access,
                        // Oracle or PostGre is reported as MS SQL.
                        if (document.DBConnection.IsMSAccess)
                        {
                            Value = "MS Access";
                        }
                        else if (document.DBConnection.IsOracle)
                        {
                            Value = "Oracle";
                        }
                        else if (document.DBConnection.IsPostGre)
                        {
                            Value = "PostGre";
                        }
                        else
                        {
                            Value = "MS SQL";
                        }
                        break;
                    case ParameterAutoReportType.CustomScheme:
                        // Without a linked parameter there is nothing to evaluate inside the
                        // embedded documents, so no temp folder is requested and no node is
                        // unpacked.
                        if (LinkedParameter != null)
                        {
                            // The folder is joined to file names by plain concatenation, so it is
                            // expected to end with a path separator.
                            string customSchemeFolder = Util.GetTempFolder("CustomScheme", false);
                            foreach (XmlNodeCM node in res)
                            {
                                XmlSchema customSchema = null;

                                string xmlScheme = null;
                                string schemeName = null;
                                XmlSchemaElement nodeSchema = document.GetSchemaElement(node);
                                // Nodes whose schema element lacks the Lanlara:PublisherParams
                                // attribute are skipped. The attribute holds an archive name and a
                                // schema file name separated by '|'.
                                string publishParams = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:PublisherParams", null);
                                if (publishParams != null)
                                {
                                    // Each node's schema archive is unpacked and loaded from its
                                    // own publisher parameters.
                                    if (customSchema == null)
                                    {
                                        // paramParts[0] names the archive loaded through the
                                        // database connection, and paramParts[1] names the schema
                                        // file inside it. For example, "pack|main.xsd" loads
                                        // archive "pack" and then schema "main.xsd" from the
                                        // extracted files.
                                        string[] paramParts = publishParams.Split('|');
                                        if (paramParts.Length > 1)
                                        {
                                            xmlScheme = paramParts[1];
                                            schemeName = paramParts[0];
                                        }
                                        byte[] schemeArhive = document.DBConnection.LoadFile(schemeName);
                                        using (ZipFile zipFile = new ZipFile(new MemoryStream(schemeArhive)))
                                        {
                                            for (int i = 0; i < zipFile.Count; i++)
                                            {
                                                ZipEntry zipEntry = zipFile[i];

                                                if (zipEntry.IsFile && zipEntry.CanDecompress)
                                                {
                                                    using (BinaryReader sourceFile = new BinaryReader(zipFile.GetInputStream(zipEntry)))
                                                    {
                                                        // Path.GetFileName drops any folder part of the
                                                        // entry name. All entries land flat in one folder,
                                                        // and an entry sharing a file name with an earlier
                                                        // one overwrites it.
                                                        string entryFileName = customSchemeFolder + Path.GetFileName(zipEntry.Name);
                                                        using (BinaryWriter destinationFile = new BinaryWriter(File.Open(entryFileName, FileMode.Create, FileAccess.Write)))
                                                        {
                                                            // The entry is read in one call sized by its
                                                            // uncompressed size, cast to int.
                                                            destinationFile.Write(sourceFile.ReadBytes((int)zipEntry.Size));
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        customSchema = XmlWithSchemaDocument.LoadSchema(customSchemeFolder + xmlScheme);
                                    }
                                    // An empty node means no embedded data, so a document is built
                                    // from the custom schema and saved so the load below still
                                    // finds a file. Otherwise the node text is hex-decoded into
                                    // the raw bytes of the embedded document.
                                    if(string.IsNullOrEmpty(node.InnerText))
                                    {
                                        XmlWithSchemaDocument defaultDocument = new XmlWithSchemaDocument(customSchema, false, false, null, document.DBConnection);
                                        defaultDocument.Save(customSchemeFolder + "CustomScheme.xml", true);
                                    }
                                    else
                                    {
                                        byte[] documentBytes = HexCoder.FromHexToByte(node.InnerText);
                                        string fileName = string.Format("{0}{1}", customSchemeFolder, "CustomScheme.xml");
                                        using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.Write)))
                                        {
                                            writer.Write(documentBytes);
                                        }
                                    }
                                    
                                    // Both branches leave CustomScheme.xml in the folder. It is
                                    // loaded and wrapped with the custom schema so the linked
                                    // parameter can run its own path lookups on the embedded
                                    // content.
                                    XmlDocumentCM customXml = new XmlDocumentCM();
                                    customXml.Load(customSchemeFolder + "CustomScheme.xml");
                                    XmlWithSchemaDocument customDocument = new XmlWithSchemaDocument(customSchema, false, false, null, document.DBConnection);
                                    customDocument.Create(customXml, customSchema);

                                    // Runs once per embedded document, with results adding up like
                                    // any other Process call.
                                    LinkedParameter.Process(customDocument);
                                }
                            }
                            // Reached only when the loop completes; an exception inside the loop
                            // propagates out of Process.
                            Directory.Delete(customSchemeFolder, true);
                        }
                        break;
                    // Group rows collect no data; they exist only to print a heading through
                    // GetText.
                    case ParameterAutoReportType.Group:
                        break;
                    case ParameterAutoReportType.GetSchemeName:
                        XmlSchemaElement schemeElement;
                        // ParameterPath is an element name here. When no child element has it, the
                        // schema root itself is used if its name matches.
                        schemeElement = XmlWithSchemaDocument.GetSchemaChild(document.SchemaRoot, ParameterPath);
                        if (schemeElement == null && document.SchemaRoot.Name == ParameterPath) schemeElement = document.SchemaRoot;
                        // If neither matches, Value keeps whatever an earlier document set, or
                        // stays null so the row prints only its line prefix.
                        if (schemeElement != null)
                        {
                            Value = XmlWithSchemaDocument.GetSchemaAttribute(schemeElement, "Lanlara:Name", "");
                        }
                        break;
                    default:
                        break;
                }
                // Runs for every kind, including CustomScheme, so a linked parameter also sees the
                // outer document in addition to any embedded ones.
                if (LinkedParameter != null)
                {
                    LinkedParameter.Process(document);
                }
            }
            #endregion

            #region public getters
            /// <summary>
            /// Flattens GetText by joining each token's text, so Newline tokens become line breaks
            /// and Tab tokens become tab characters. The text file and printer exports use this.
            /// </summary>
            public string GetRowText()
            {
                List<ParameterPrintInfo> list = GetText();
                StringBuilder sb = new StringBuilder();
                foreach(ParameterPrintInfo item in list)
                {
                    sb.Append(item.Text);
                }

                return sb.ToString();
            }
            /// <summary>
            /// Returns the row as typed tokens that the PDF, Excel and Word exporters each render
            /// in their own way. A Group row first gets its heading; every row then gets a tab if
            /// IsInGroup or a line break otherwise. After that, the first non-null of Result, Count
            /// and Value, checked in that order, decides the body.
            /// </summary>
            public List<ParameterPrintInfo> GetText()
            {
                List<ParameterPrintInfo> res = new List<ParameterPrintInfo>();

                if (ParameterType == ParameterAutoReportType.Group)
                {
                    // A Group row yields Newline, the group name as a Group token, then the
                    // Newline from the prefix below, since Group entries in the list are not
                    // marked IsInGroup.
                    res.Add(new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                    res.Add(new ParameterPrintInfo(ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Group));
                }
                if(IsInGroup)
                {
                    res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                }
                else
                {
                    res.Add(new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                }
                // Yes/no rows print the caption, " : " and the localized Yes or No message.
                if(Result!=null)
                {
                    res.Add(new ParameterPrintInfo(ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Caption));
                    res.Add(new ParameterPrintInfo(" : ", ParameterPrintInfo.ParameterPrintInfoType.Delimiter));
                    res.Add(new ParameterPrintInfo((Result == true) ? Messages.Get("Yes") : Messages.Get("No"), ParameterPrintInfo.ParameterPrintInfoType.Text));
                    return res;
                }
                if (Count != null)
                {
                    // Count rows use the same caption, separator and number layout on one line.
                    res.Add(new ParameterPrintInfo(ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Caption));
                    res.Add(new ParameterPrintInfo(" : ", ParameterPrintInfo.ParameterPrintInfoType.Delimiter));
                    res.Add(new ParameterPrintInfo(Count.Value.ToString(), ParameterPrintInfo.ParameterPrintInfoType.Text));
                    return res;
                }
                // Each ';'-separated token goes on its own indented line under a "Name:" caption,
                // with one extra tab when the row belongs to a group.
                if (Value != null)
                {
                    string[] values=Value.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
                    res.Add(new ParameterPrintInfo(ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Caption));
                    res.Add(new ParameterPrintInfo(":", ParameterPrintInfo.ParameterPrintInfoType.Delimiter));
                    res.Add(new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                    if (LinkedParameter != null)
                    {
                        // Own tokens and the linked parameter's tokens are paired by position.
                        // With Value "COM1;COM2;" and linked Value "1;", COM1 pairs with 1 and
                        // COM2 with the Missed_BRAVADOR message; surplus linked tokens are not
                        // printed.
                        if (LinkedParameter.ParameterType == ParameterAutoReportType.GetValue)
                        {
                            // A null linked Value counts as no tokens, so every own value pairs
                            // with the Missed_BRAVADOR message.
                            string[] listVal = LinkedParameter.Value != null ? LinkedParameter.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                            for (int i = 0; i < values.Length; i++)
                            {
                                res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                if (IsInGroup)
                                {
                                    res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                }
                                res.Add(new ParameterPrintInfo(values[i], ParameterPrintInfo.ParameterPrintInfoType.Text));
                                res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                res.Add(new ParameterPrintInfo(LinkedParameter.ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Caption));
                                res.Add(new ParameterPrintInfo(" : ", ParameterPrintInfo.ParameterPrintInfoType.Delimiter));
                                res.Add(new ParameterPrintInfo((i < listVal.Length) ? listVal[i] : Messages.Get("Missed_BRAVADOR"), ParameterPrintInfo.ParameterPrintInfoType.Text));
                                res.Add(new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                            }
                            // Drops the Newline after the last pair, so the exporter's own line
                            // break ends the row. With no tokens nothing was added, so nothing is
                            // removed.
                            if (values.Length > 0) res.RemoveAt(res.Count - 1);
                        }
                        else
                        {
                            // A linked parameter of another kind prints its whole row after this
                            // parameter's token list, preceded by a tab.
                            foreach (string s in values)
                            {
                                res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                if (IsInGroup)
                                {
                                    res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                }
                                res.Add(new ParameterPrintInfo(s, ParameterPrintInfo.ParameterPrintInfoType.Text));
                                res.Add(new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                            }
                            if (values.Length > 0) res.RemoveAt(res.Count - 1);
                            res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                            res.AddRange(LinkedParameter.GetText());

                        }
                    }
                    else
                    {
                        if (values.Length > 0)
                        {
                            foreach (string s in values)
                            {
                                res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                if (IsInGroup)
                                {
                                    res.Add(new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab));
                                }
                                res.Add(new ParameterPrintInfo(s, ParameterPrintInfo.ParameterPrintInfoType.Text));
                                res.Add(new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                            }
                            // Removes the trailing Newline after the last token, as in the
                            // branches above.
                            res.RemoveAt(res.Count - 1);
                        }
                        else
                        {
                            // With no tokens, the caption-and-colon layout built so far is
                            // discarded and replaced by one line holding the name and the
                            // Missed_BRAVADOR message, keeping the tab or line-break prefix.
                            res.Clear();
                            res.Add(IsInGroup ? new ParameterPrintInfo("\t", ParameterPrintInfo.ParameterPrintInfoType.Tab) : new ParameterPrintInfo("\n", ParameterPrintInfo.ParameterPrintInfoType.Newline));
                            res.Add(new ParameterPrintInfo(ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Caption));
                            res.Add(new ParameterPrintInfo(" : ", ParameterPrintInfo.ParameterPrintInfoType.Delimiter));
                            res.Add(new ParameterPrintInfo(Messages.Get("Missed_BRAVADOR"), ParameterPrintInfo.ParameterPrintInfoType.Text));
                        }
                    }
                    return res;
                }
                {
                    // Reached when no slot is set. A row with a linked parameter, such as the
                    // CustomScheme row, prints its caption and the linked row. Any other row, such
                    // as a Group heading, returns only the tokens added above.
                    if (LinkedParameter != null)
                    {
                        res.Add(new ParameterPrintInfo(ParameterName, ParameterPrintInfo.ParameterPrintInfoType.Caption));
                        res.Add(new ParameterPrintInfo(":", ParameterPrintInfo.ParameterPrintInfoType.Delimiter));
                        res.AddRange(LinkedParameter.GetText());
                    }
                    return res;
                }
            }
            #endregion

            #region public getters
            /// <summary>
            /// XML counterpart of GetText. Names and values are escaped, so XML special characters
            /// in them keep the output well-formed.
            /// </summary>
            public string GetRowXML()
            {
                StringBuilder sb = new StringBuilder();

                // Yes/no rows become a param element with a single value child holding the
                // localized answer.
                if (Result != null)
                {
                    sb.AppendFormat("<param name=\"{0}\">\n", System.Security.SecurityElement.Escape(ParameterName));
                    sb.AppendFormat("\t<value>{0}</value>\n", (Result == true) ? Messages.Get("Yes") : Messages.Get("No"));
                    sb.Append("</param>\n");
                    return sb.ToString();
                }
                // Count rows do not return here and fall through to the Value check; no kind sets
                // both Count and Value, so the param closes right after the count.
                if (Count != null)
                {
                    sb.AppendFormat("<param name=\"{0}\">\n", System.Security.SecurityElement.Escape(ParameterName));
                    sb.AppendFormat("\t<value>{0}</value>\n", Count.Value.ToString());
                    sb.Append("</param>\n");
                }
                if (Value != null)
                {
                    string[] values = Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    sb.AppendFormat("<param name=\"{0}\">\n", System.Security.SecurityElement.Escape(ParameterName));
                    if (LinkedParameter != null)
                    {
                        // Paired layout as in GetText. Each own value is followed by a linked
                        // element holding the linked parameter's value at the same position, or
                        // the Missed_BRAVADOR message.
                        if (LinkedParameter.ParameterType == ParameterAutoReportType.GetValue)
                        {
                            string[] listVal = LinkedParameter.Value != null ? LinkedParameter.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                            for (int i = 0; i < values.Length; i++)
                            {
                                sb.Append("\t");
                                sb.AppendFormat("<value>{0}</value>\n", System.Security.SecurityElement.Escape(values[i]));
                                sb.Append("\t");
                                sb.AppendFormat("<linked name=\"{0}\">\n", System.Security.SecurityElement.Escape(LinkedParameter.ParameterName));
                                sb.Append("\t");
                                sb.AppendFormat("\t<value>{0}</value>\n", System.Security.SecurityElement.Escape((i < listVal.Length) ? listVal[i] : Messages.Get("Missed_BRAVADOR")));
                                sb.Append("\t");
                                sb.AppendLine("</linked>");
                            }
                        }
                        else
                        {
                            // Otherwise all own values come first, then one linked element
                            // wrapping the linked parameter's complete param markup.
                            foreach (string s in values)
                            {
                                sb.AppendFormat("\t<value>{0}</value>\n", System.Security.SecurityElement.Escape(s));
                            }
                            sb.AppendLine("<linked>");
                            sb.Append(LinkedParameter.GetRowXML());
                            sb.AppendLine("</linked>");
                        }
                    }
                    else
                    {
                        if (values.Length > 0)
                        {
                            foreach (string s in values)
                            {
                                sb.AppendFormat("\t<value>{0}</value>\n", System.Security.SecurityElement.Escape(s));
                            }
                        }
                        else
                        {
                            // A Value with no tokens discards the opened param and writes one
                            // holding the Missed_BRAVADOR message.
                            sb.Clear();
                            sb.AppendFormat("<param name=\"{0}\">\n", System.Security.SecurityElement.Escape(ParameterName));
                            sb.AppendFormat("\t<value>{0}</value>\n", Messages.Get("Missed_BRAVADOR"));
                            sb.AppendFormat("</param>\n");
                            return sb.ToString();
                        }
                    }
                    sb.Append("</param>\n");
                }
                // A row with no slot set, such as a Group heading or the CustomScheme row, returns
                // an empty string, so its linked parameter does not appear in XML output.
                return sb.ToString();
            }
            #endregion

            #region Info Classes
            /// <summary>
            /// One printable piece of a row: its text plus a kind that each exporter maps to its
            /// own formatting, cell placement or spacing.
            /// </summary>
            public class ParameterPrintInfo
            {
                #region Types
                /// <summary>
                /// Newline and Tab tokens carry "\n" and "\t" as their text, so GetRowText can join
                /// tokens directly. Delimiter tokens are written by the PDF and Word exporters but
                /// skipped by Excel.
                /// </summary>
                public enum ParameterPrintInfoType { Text, Caption, Newline, Tab, Delimiter, Group };
                #endregion

                #region construction
                public ParameterPrintInfo(string txt, ParameterPrintInfoType type)
                {
                    Text=txt;
                    Type=type;
                }
                #endregion

                #region public members
                /// <summary>
                /// Readonly fields keep each token unchanged once built.
                /// </summary>
                public readonly string Text;
                public readonly ParameterPrintInfoType Type;
                #endregion
            }
            #endregion

            #region Types
            /// <summary>
            /// Характер параметра
            /// </summary>
            public enum ParameterAutoReportType
            {
                /// <summary>
                /// Вернуть непустое значение себя
                /// </summary>
                GetValue,
                /// <summary>
                /// Вернуть да/нет
                /// </summary>
                GetBoolValue,
                /// <summary>
                /// Вернуть кол-во
                /// </summary>
                GetCount,
                /// <summary>
                /// Вернуть максимальное кол-во
                /// </summary>
                GetMaxCount,
                /// <summary>
                /// Вернуть значение не нулевого кол-ва
                /// </summary>
                GetBoolCountValue,
                /// <summary>
                /// Вернуть соответствие указанию
                /// </summary>
                CheckSpecificValue,
                /// <summary>
                /// Вернуть заполненность
                /// </summary>
                CheckFilled,
                /// <summary>
                /// Проверка атрибута схемы
                /// </summary>
                CheckSchemeAttribute,
                /// <summary>
                /// Проверка типа базы данных
                /// </summary>
                DatabaseType,
                /// <summary>
                /// группа параметров
                /// </summary>
                Group,
                /// <summary>
                /// кастомизированная схема
                /// </summary>
                CustomScheme,
                /// <summary>
                /// Имя схемы
                /// </summary>
                GetSchemeName,
            }
            #endregion

            #region public members

            /// <summary>
            /// Evaluated after this parameter in Process and printed alongside it by GetText and
            /// GetRowXML.
            /// </summary>
            public ParametersAutoReportInfo LinkedParameter{set;get;}

            /// <summary>
            /// A schema node path for most kinds, an attribute name for CheckSchemeAttribute and an
            /// element name for GetSchemeName; null for Group and DatabaseType.
            /// </summary>
            public string ParameterPath { set; get; }

            /// <summary>
            /// Localized label shown as the row caption or group heading, and as the name attribute
            /// in XML output.
            /// </summary>
            public string ParameterName { set; get; }

            public ParameterAutoReportType ParameterType { set; get; }

            public string SpecificValue { set; get; }

            /// <summary>
            /// Grouped rows start with a tab instead of a line break and indent their value lines
            /// one tab further.
            /// </summary>
            public bool IsInGroup { get; set; }

            /// <summary>
            /// Null until a GetCount or GetMaxCount evaluation runs; the first evaluation sets it
            /// to 0 before adding.
            /// </summary>
            public int? Count { get; private set; }

            /// <summary>
            /// ';'-separated tokens, usually with a trailing ';'. It stays null until a
            /// value-producing kind runs.
            /// </summary>
            public string Value { get; private set; }

            /// <summary>
            /// Null until a yes/no kind runs; a true result stays true across later documents.
            /// </summary>
            public bool? Result { get; private set; }
            #endregion
        }
        #endregion

        #region public voids
        /// <summary>
        /// Evaluates every parameter in list order against one document. Call it once per document
        /// before exporting: results accumulate in the entries, and no exporter evaluates anything.
        /// </summary>
        public void Process(XmlWithSchemaDocument document)
        {
            foreach (ParametersAutoReportInfo par in parametersList)
            {
                par.Process(document);
            }
        }

        /// <summary>
        /// Localized report title followed by the current local date and time in the short "g"
        /// pattern of the current culture.
        /// </summary>
        public string GetReportHeader()
        {
            return string.Format("{0}: {1}", Messages.Get("ParametersAutoReport_BRAVADOR"), DateTime.Now.ToString("g"));
        }

        /// <summary>
        /// With silent set, the dialog is skipped and fileName is used as given. Otherwise the
        /// chosen file replaces it, and cancelling returns false without writing. Any exception
        /// while writing is logged and reported as false.
        /// </summary>
        public bool SaveToTextFile(bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            bool success = false;
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = Messages.Get("SelectFileForExport");
            dialog.DefaultExt = "txt";
            dialog.Filter = Messages.Get("TXTFilter");
            if (silent || dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if (!silent) fileName = dialog.FileName;
                    // Any existing file is removed first; File.Delete does nothing when the file
                    // is absent.
                    File.Delete(fileName);
                    using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.Default))
                    {
                        string report = GetReportHeader();
                        sw.WriteLine(report);
                        sw.WriteLine("");
                        int i = 0;
                        foreach (ParametersAutoReportInfo par in parametersList)
                        {
                            // One GetRowText string per parameter. Rows that begin with a line
                            // break leave an empty line before their text.
                            sw.WriteLine(par.GetRowText());
                            // Progress is reported every 100 parameters, with the running
                            // parameter count as the value.
                            if (++i % 100 == 0) progress.Progress_Step(Messages.Get("Progress_Export"), i, jobId);
                        }
                    }
                    Lanlara.LogRoute.Log.Write(string.Format(Messages.Get("LogReportsExportedToFile"), fileName));
                    success = true;
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Same dialog, silent and result rules as the text export. Tokens are drawn in a
        /// monospaced Courier font, with tabs emulated by spaces so values line up.
        /// </summary>
        public bool SaveToPdf(bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            bool success = false;
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = Messages.Get("SelectFileForExport");
            dialog.DefaultExt = "pdf";
            dialog.Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*";
            if (silent || dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if(!silent) fileName = dialog.FileName;
                    File.Delete(fileName);

                    Document document = new Document(iTextSharp.text.PageSize.A4);
                    PdfWriter.GetInstance(document, new FileStream(fileName, FileMode.Create));
                    document.Open();

                    // Loads Courier from the Windows font folder with Identity-H encoding so
                    // non-Latin captions can be drawn; the third argument false leaves the font
                    // unembedded.
                    string fontpath = Environment.ExpandEnvironmentVariables("%WINDIR%\\Fonts\\cour.ttf");
                    BaseFont questionFont = BaseFont.CreateFont(fontpath, BaseFont.IDENTITY_H, false);

                    string report = GetReportHeader();
                    // The header is 10 point bold. Body tokens are 8 point, with captions in bold
                    // and group headings in 10 point bold.
                    document.Add(new iTextSharp.text.Phrase(report, new iTextSharp.text.Font(questionFont, 10, iTextSharp.text.Font.BOLD)));
                    document.Add(Chunk.Newline);

                    int i = 0;
                    foreach (ParametersAutoReportInfo par in parametersList)
                    {
                        List<ParametersAutoReportInfo.ParameterPrintInfo> listPrint = par.GetText();
                        // serialLen counts characters written since the last line break and sets
                        // where the next tab stop falls.
                        int serialLen = 0;
                        foreach(ParametersAutoReportInfo.ParameterPrintInfo pri in listPrint)
                        {
                            switch(pri.Type)
                            {
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Text:
                                    document.Add(new iTextSharp.text.Phrase(pri.Text, new iTextSharp.text.Font(questionFont, 8, iTextSharp.text.Font.NORMAL)));
                                    serialLen += pri.Text.Length;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Delimiter:
                                    document.Add(new iTextSharp.text.Phrase(pri.Text, new iTextSharp.text.Font(questionFont, 8, iTextSharp.text.Font.NORMAL)));
                                    serialLen += pri.Text.Length;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Caption:
                                    document.Add(new iTextSharp.text.Phrase(pri.Text, new iTextSharp.text.Font(questionFont, 8, iTextSharp.text.Font.BOLD)));
                                    serialLen += pri.Text.Length;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Group:
                                    document.Add(new iTextSharp.text.Phrase(pri.Text, new iTextSharp.text.Font(questionFont, 10, iTextSharp.text.Font.BOLD)));
                                    serialLen += pri.Text.Length;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Newline:
                                    document.Add(Chunk.Newline);
                                    serialLen = 0;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Tab:
                                    // Pads to the next multiple of 8 characters. At serialLen 13
                                    // the tab adds 3 spaces to reach 16, and at 0 or 8 it adds a
                                    // full 8.
                                    int tabLen = 8 - serialLen % 8;
                                    if (tabLen == 0) tabLen = 7;
                                    string tabStr = new string(' ', tabLen);
                                    serialLen += tabLen;
                                    document.Add(new iTextSharp.text.Phrase(tabStr, new iTextSharp.text.Font(questionFont, 8, iTextSharp.text.Font.NORMAL)));
                                    break;
                            }
                        }
                        // Ends each parameter's output with a line break.
                        document.Add(Chunk.Newline);
                        if (++i % 100 == 0) progress.Progress_Step(Messages.Get("Progress_Export"), i, jobId);
                    }
                    // Closing the document finishes the PDF output; an exception before this point
                    // is logged and returns false.
                    document.Close();
                    success = true;
                    Lanlara.LogRoute.Log.Write(string.Format(Messages.Get("LogReportsExportedToFile"), fileName));
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Writes the report into a new single-sheet workbook through Excel automation. Excel
        /// starts before the dialog, so it is launched even when the user cancels; the finally
        /// block quits it on every path.
        /// </summary>
        public bool SaveToExcel(bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            bool success = false;
            Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = Messages.Get("SelectFileForExport");
                dialog.DefaultExt = "xlsx";
                dialog.Filter = "MS Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                if (silent || dialog.ShowDialog() == DialogResult.OK)
                {
                    if (!silent) fileName = dialog.FileName;
                    File.Delete(fileName);
                    // xlWBATWorksheet creates a workbook holding one worksheet.
                    Workbook workBook = excelApp.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                    Worksheet workSheet = (Worksheet)workBook.ActiveSheet;
                    excelApp.Visible = false;

                    // Row 1 holds the header and row 2 is blank; report rows start at row 5.
                    TerminalsReportExcel.TextCell(workSheet, "A1", true).Value2 = GetReportHeader();
                    TerminalsReportExcel.TextCell(workSheet, "A2", false).Value2 = "";
                    int rowIndexString = 5;
                    // Widens the columns at indexes 0, 1 and 4 to 30; the row number in the
                    // address only picks a cell in that column.
                    string cell_w = string.Format("{0}3", TerminalsReportExcel.GenerateExcelColumnName(0));
                    Range range_w = workSheet.get_Range(cell_w, cell_w);
                    range_w.ColumnWidth = 30;
                    cell_w = string.Format("{0}3", TerminalsReportExcel.GenerateExcelColumnName(1));
                    range_w = workSheet.get_Range(cell_w, cell_w);
                    range_w.ColumnWidth = 30;
                    cell_w = string.Format("{0}3", TerminalsReportExcel.GenerateExcelColumnName(4));
                    range_w = workSheet.get_Range(cell_w, cell_w);
                    range_w.ColumnWidth = 30;

                    foreach (ParametersAutoReportInfo par in parametersList)
                    {
                        // Each parameter restarts at column index 0 on the current row.
                        int columnIndex = 0;
                        List<ParametersAutoReportInfo.ParameterPrintInfo> list = par.GetText();
                        foreach(ParametersAutoReportInfo.ParameterPrintInfo ppi in list)
                        {
                            switch(ppi.Type)
                            {
                                // Text, Caption and Group tokens each fill one cell and advance
                                // one column. The flag passed to TextCell is true for captions and
                                // headings and false for plain text; Delimiter tokens are not
                                // written.
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Text:
                                    string cell = string.Format("{0}{1}", TerminalsReportExcel.GenerateExcelColumnName(columnIndex), rowIndexString);
                                    ++columnIndex;
                                    TerminalsReportExcel.TextCell(workSheet, cell, false).Value2 = ppi.Text;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Caption:
                                    cell = string.Format("{0}{1}", TerminalsReportExcel.GenerateExcelColumnName(columnIndex), rowIndexString);
                                    ++columnIndex;
                                    TerminalsReportExcel.TextCell(workSheet, cell, true).Value2 = ppi.Text;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Group:
                                    cell = string.Format("{0}{1}", TerminalsReportExcel.GenerateExcelColumnName(columnIndex), rowIndexString);
                                    ++columnIndex;
                                    TerminalsReportExcel.TextCell(workSheet, cell, true).Value2 = ppi.Text;
                                    break;
                                // A line break moves to the next row and back to the first column,
                                // and a tab leaves one column empty. For example, a grouped yes/no
                                // row's tokens Tab, Caption, Delimiter, Text put the caption in
                                // column 1 and the answer in column 2.
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Newline:
                                    columnIndex = 0;
                                    ++rowIndexString;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Tab:
                                    ++columnIndex;
                                    break;
                            }
                        }
                        // The row index advances twice per parameter, once here and once in the
                        // progress check. That row index is the value passed to progress.
                        ++rowIndexString;
                        if (++rowIndexString % 100 == 0) progress.Progress_Step(Messages.Get("Progress_Export"), rowIndexString, jobId);
                    }
                    // Every optional argument is left as Missing, so Excel's defaults apply,
                    // including the file format.
                    workSheet.SaveAs(fileName, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    workBook.Close(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    success = true;
                    Lanlara.LogRoute.Log.Write(string.Format(Messages.Get("LogReportsExportedToFile"), fileName));
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
            finally
            {
                // Quits Excel whether or not the export succeeded.
                excelApp.Quit();
            }
            return success;
        }

        /// <summary>
        /// Collects the header and each parameter's flat text and hands them, with silent and
        /// fileName, to TerminalsReportPrinter. Unlike the file exporters, success starts true and
        /// turns false only when an exception is logged.
        /// </summary>
        public bool SaveToPrinter(bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            bool success = true;
            List<string> listStrings = new List<string>();
            try
            {
                listStrings.Add(GetReportHeader());
                foreach (ParametersAutoReportInfo par in parametersList)
                {
                    listStrings.Add(par.GetRowText());
                }

                TerminalsReportPrinter.Print(listStrings, silent, fileName, progress, jobId);
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Same dialog, silent and result rules as the text export; writes one param element per
        /// row inside an autoreport root.
        /// </summary>
        public bool SaveToXML(bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            bool success = false;
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = Messages.Get("SelectFileForExport");
            dialog.DefaultExt = "xml";
            dialog.Filter = Messages.Get("XmlFilter");
            if (silent || dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if (!silent) fileName = dialog.FileName;
                    File.Delete(fileName);
                    // Encoding.UTF8 makes StreamWriter emit a byte order mark, matching the UTF-8
                    // declaration written next.
                    using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
                    {

                        // The declaration and root tags are written by hand because the row markup
                        // is assembled as plain strings.
                        sw.WriteLine("<?xml version=\"1.0\" encoding='UTF-8' ?>");
                        sw.WriteLine("<autoreport>");
                        int i = 0;
                        foreach (ParametersAutoReportInfo par in parametersList)
                        {
                            // Rows with no slot set produce an empty string, so they leave only an
                            // empty line.
                            sw.WriteLine(par.GetRowXML());
                            if (++i % 100 == 0) progress.Progress_Step(Messages.Get("Progress_Export"), i, jobId);
                        }
                        sw.WriteLine("</autoreport>");
                    }
                    Lanlara.LogRoute.Log.Write(string.Format(Messages.Get("LogReportsExportedToFile"), fileName));
                    success = true;
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Types the GetText tokens into a new Word document through the selection, with the report
        /// header in each section's primary header. Word starts before the dialog and is quit in
        /// finally on every path.
        /// </summary>
        public bool SaveToWord(bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            bool success = false;
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.ApplicationClass();
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = Messages.Get("SelectFileForExport");
                dialog.DefaultExt = "docx";
                dialog.Filter = "MS Word files (*.docx)|*.docx|All files (*.*)|*.*";
                if (silent || dialog.ShowDialog() == DialogResult.OK)
                {
                    if (!silent) fileName = dialog.FileName;
                    File.Delete(fileName);
                    object missing = System.Reflection.Missing.Value;
                    Microsoft.Office.Interop.Word.Document document = wordApp.Documents.Add(ref missing, ref missing, ref missing, ref missing);
                    wordApp.Visible = false;
                    string ReportHeader = GetReportHeader();
                    foreach (Microsoft.Office.Interop.Word.Section section in document.Sections)
                    {
                        // Adds a page-number field to the header range, formats it centred, black
                        // and 10 point, then assigns the report header as its text.
                        Microsoft.Office.Interop.Word.Range headerRange = section.Headers[Microsoft.Office.Interop.Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range;
                        object fieldPage = Microsoft.Office.Interop.Word.WdFieldType.wdFieldPage;
                        object missingx = System.Reflection.Missing.Value;
                        object missingy = System.Reflection.Missing.Value;
                        headerRange.Fields.Add(headerRange, ref fieldPage, ref missingx, ref missingy);
                        headerRange.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        headerRange.Font.ColorIndex = Microsoft.Office.Interop.Word.WdColorIndex.wdBlack;
                        headerRange.Font.Size = 10;
                        headerRange.Text = ReportHeader;
                    }

                    Microsoft.Office.Interop.Word.Selection wordSelect = wordApp.Selection;
                    // Body text is typed at 9 point unless a caption or heading temporarily
                    // changes it.
                    wordSelect.Font.Size = 9;

                    int i = 0;
                    foreach (ParametersAutoReportInfo par in parametersList)
                    {
                        List<ParametersAutoReportInfo.ParameterPrintInfo> listPrint = par.GetText();
                        foreach (ParametersAutoReportInfo.ParameterPrintInfo pri in listPrint)
                        {
                            switch (pri.Type)
                            {
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Text:
                                    wordSelect.TypeText(pri.Text);
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Delimiter:
                                    wordSelect.TypeText(pri.Text);
                                    break;
                                // Captions (10 point) and group headings (11 point) are typed in
                                // bold. The selection is then collapsed to one position before the
                                // end of the content, so the reset to regular 9 point applies only
                                // to text typed after it.
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Caption:
                                    wordSelect.Font.Bold = 1;
                                    wordSelect.Font.Size = 10;
                                    wordSelect.TypeText(pri.Text);
                                    wordSelect.SetRange(document.Content.Text.Length - 1, document.Content.Text.Length - 1);
                                    wordSelect.Font.Bold = 0;
                                    wordSelect.Font.Size = 9;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Group:
                                    wordSelect.Font.Bold = 1;
                                    wordSelect.Font.Size = 11;
                                    wordSelect.TypeText(pri.Text);
                                    wordSelect.SetRange(document.Content.Text.Length - 1, document.Content.Text.Length - 1);
                                    wordSelect.Font.Bold = 0;
                                    wordSelect.Font.Size = 9;
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Newline:
                                    // Line breaks are typed as "\n" and tabs as "\t", leaving
                                    // alignment to Word's default tab stops.
                                    wordSelect.TypeText("\n");
                                    break;
                                case ParametersAutoReportInfo.ParameterPrintInfo.ParameterPrintInfoType.Tab:
                                    wordSelect.TypeText("\t");
                                    break;
                            }
                        }
                        // Each parameter ends with an extra line break.
                        wordSelect.TypeText("\n");
                        if (++i % 100 == 0) progress.Progress_Step(Messages.Get("Progress_Export"), i, jobId);
                    }
                    

                    // SaveAs takes its arguments by reference, so the path is boxed into an object
                    // first.
                    object reportName = fileName; ;
                    document.SaveAs(ref reportName, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    document.Close(ref missing, ref missing, ref missing);
                    success = true;
                    Lanlara.LogRoute.Log.Write(string.Format(Messages.Get("LogReportsExportedToFile"), fileName));
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
            finally
            {
                object missingx = System.Reflection.Missing.Value; object missingy = System.Reflection.Missing.Value;
                // Quits Word on every path, passing Missing for all optional arguments.
                wordApp.Quit(ref missingx, ref missingy, ref missingy);
            }
            return success;
        }
        #endregion

        #region private readolny members
        /// <summary>
        /// Fixed report layout in print order. Group entries (null path, not in a group) print
        /// headings, and the IsInGroup entries after them appear indented below. Labels come from
        /// Messages.Get when the instance is created. Some entries share a path under different
        /// kinds; for example, "CurrencyPreset/Currency" is reported both as present or absent and
        /// as a maximum count. The card technology entries build a bracketed condition from message
        /// texts, so the rule they match depends on those texts. The last entries use an attribute
        /// name, a null path and an element name for the schema-level kinds.
        /// </summary>
        private readonly List<ParametersAutoReportInfo> parametersList = new List<ParametersAutoReportInfo>
        {
            new ParametersAutoReportInfo("TerminalPreset/Terminal/Model", Messages.Get("ParametersAutoReportName01_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName45_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.Group, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/Connections/AuthHostSettings/AuthConnections/Connection/CommunicationPort", Messages.Get("ParametersAutoReportName02_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null,
                new ParametersAutoReportInfo("TerminalPreset/Terminal/Connections/AuthHostSettings/AuthConnections/Connection/UsePreconnection", Messages.Get("ParametersAutoReportName03_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null)
                ),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/Connections/ConfigHostSettings/ConfigConnections/Connection/CommunicationPort", Messages.Get("ParametersAutoReportName04_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("CommonPreset/ConfigurationSettings/ConfigurationHost/PortSet/CommunicationNet/CommunicationType", Messages.Get("ParametersAutoReportName43_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null,
                new ParametersAutoReportInfo("CommonPreset/ConfigurationSettings/ConfigurationHost/PortSet/AppProtocol", Messages.Get("ParametersAutoReportName05_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null)
                ),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName46_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.Group, null),
            new ParametersAutoReportInfo("AcquiringPreset/Acquiring/TechnicalParameters/MAC", Messages.Get("ParametersAutoReportName06_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("AcquiringPreset/Acquiring/TechnicalParameters/SecureIso", Messages.Get("ParametersAutoReportName07_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/Connections/AuthHostSettings/SSLClientCertificatePath", Messages.Get("ParametersAutoReportName08_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.CheckFilled, null),
            new ParametersAutoReportInfo("AcquiringPreset/Acquiring/TechnicalParameters/KeySchema", Messages.Get("ParametersAutoReportName09_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName47_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.Group, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/KKM", Messages.Get("ParametersAutoReportName11_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/KKMConnection/KKMPort", Messages.Get("ParametersAutoReportName12_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/KKMConnection/KKM_Tunnel", Messages.Get("ParametersAutoReportName13_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName48_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.Group, null),
            new ParametersAutoReportInfo("UsersGroupPreset/UsersGroup/UsersGroupEnabledFinOperations", Messages.Get("ParametersAutoReportName42_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalProfilePreset/TerminalProfile/CardProductRules/CardProductRule/EnabledOperations", Messages.Get("ParametersAutoReportName14_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("UsersGroupPreset/UsersGroup/UsersGroupEnabledServiceOperations", Messages.Get("ParametersAutoReportName15_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName49_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.Group, null),
            new ParametersAutoReportInfo("CurrencyPreset/Currency", Messages.Get("ParametersAutoReportName16_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolCountValue, null),
            new ParametersAutoReportInfo("GoodsPreset/GoodsProfile", Messages.Get("ParametersAutoReportName17_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolCountValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PossessorLinks", Messages.Get("ParametersAutoReportName18_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolCountValue, null),
            new ParametersAutoReportInfo("BillPreset/Bills", Messages.Get("ParametersAutoReportName19_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolCountValue, null),
            new ParametersAutoReportInfo("PossessorPreset/Possessor/Logo", Messages.Get("ParametersAutoReportName20_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.CheckFilled, null),
            new ParametersAutoReportInfo("PicturesGroupsPreset/PicturesGroup/PicturesGroupElements/PicturesGroupElementType", Messages.Get("ParametersAutoReportName40_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/UseLogins", Messages.Get("ParametersAutoReportName21_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo(string.Format("TerminalProfilePreset/TerminalProfile/CardProductRules/CardProductRule/CardTechnology[../CardProductRef/Name='{0}']", Messages.Get("Visa_BRAVADOR")), Messages.Get("ParametersAutoReportName22_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.CheckSpecificValue, Messages.Get("Contactless_BRAVADOR")),
            new ParametersAutoReportInfo(string.Format("TerminalProfilePreset/TerminalProfile/CardProductRules/CardProductRule/CardTechnology[../CardProductRef/Name='{0}']", Messages.Get("MasterCard_BRAVADOR")), Messages.Get("ParametersAutoReportName23_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.CheckSpecificValue, Messages.Get("Contactless_BRAVADOR")),
            new ParametersAutoReportInfo("CurrencyPreset/Currency", Messages.Get("ParametersAutoReportName24_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetMaxCount, null),
            new ParametersAutoReportInfo("GoodsPreset/GoodsProfile", Messages.Get("ParametersAutoReportName25_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetMaxCount, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PossessorLinks/PossessorLink", Messages.Get("ParametersAutoReportName26_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetMaxCount, null),
            new ParametersAutoReportInfo("TerminalProfilePreset/TerminalProfile/CardProductRules/MotoOperations", Messages.Get("ParametersAutoReportName27_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalProfilePreset/TerminalProfile/CardProductRules/PartialCancel", Messages.Get("ParametersAutoReportName28_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/KKM/KKMShowDlgMode", Messages.Get("ParametersAutoReportName29_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName50_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.Group, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/GoldCrownParams/UseGoldCrown", Messages.Get("ParametersAutoReportName30_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/FRControl", Messages.Get("ParametersAutoReportName31_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PluginParam|TerminalPreset/Terminal/LoyaltyParam", Messages.Get("ParametersAutoReportName32_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.CustomScheme, null,
                new ParametersAutoReportInfo("TerminalPreset/Terminal/PluginType", Messages.Get("ParametersAutoReportName51_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.CheckSpecificValue, Messages.Get("DK_BRAVADOR"))
                ),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/UseRKeeper", Messages.Get("ParametersAutoReportName33_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/Eslip/EslipTerminal/ServerRef", Messages.Get("ParametersAutoReportName34_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PossessorLinks/PossessorLink/PossessorRef/Possessor/MobiCash/MobiCashUse", Messages.Get("ParametersAutoReportName35_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/UseMonitoring", Messages.Get("ParametersAutoReportName36_BRAVADOR"), true, ParametersAutoReportInfo.ParameterAutoReportType.GetBoolValue, null),
            new ParametersAutoReportInfo("PaymentSystemPreset/PaymentSystem/Name", Messages.Get("ParametersAutoReportName37_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalProfilePreset/TerminalProfile/TerminalType", Messages.Get("ParametersAutoReportName38_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("TerminalPreset/Terminal/PriorLicense", Messages.Get("ParametersAutoReportName39_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetValue, null),
            new ParametersAutoReportInfo("Converter", Messages.Get("ParametersAutoReportName41_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.CheckSchemeAttribute, null),
            new ParametersAutoReportInfo(null, Messages.Get("ParametersAutoReportName44_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.DatabaseType, null),
            new ParametersAutoReportInfo("UNIPOS.Common", Messages.Get("ParametersAutoReportName52_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.GetSchemeName, null),
            new ParametersAutoReportInfo("Lanlara:SchemaVersion", Messages.Get("ParametersAutoReportName53_BRAVADOR"), false, ParametersAutoReportInfo.ParameterAutoReportType.CheckSchemeAttribute, null)
        };
        #endregion

    }
}
