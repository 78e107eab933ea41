/*
 * Drives the wizard's page-by-page navigation and applies the chosen edits to many dictionary
 * records at once. Back and forward move one page at a time. Each stores the target index in
 * selectedTabIndex before switching, and forward first validates the current page by its name.
 * Entering the last page runs SaveChanges synchronously. It gathers record anchors from the node
 * selection, the column filters or the whole dictionary. It edits the records already loaded in
 * the open document in place, and loads the rest in pages of pageNodeSize into temporary documents
 * that are saved to the database. MakeChanges writes each record's outcome to the log box, which
 * can be saved as a report.
 */
using System;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using System.Collections.Generic;
using Lanlara.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.WizardPlugin
{
    public partial class MultipleEditDialog
    {
        /// <summary>
        /// Returns whether the wizard may leave the page named tabPageName. A failed check shows a
        /// balloon tooltip on the control that needs input and returns false; the column-filter and
        /// apply pages always pass. On the edit page, having at least one edited value only leads
        /// to a Yes/No confirmation. Answering No returns false with no tooltip, because
        /// toolTipText stays null.
        /// </summary>
        private bool ValidateStep(string tabPageName)
        {
            string toolTipText = null;
            Control control = null;
            
            switch (tabPageName)
            {
                case "filterNodesTabPage":
                    // Counts list box entries, so the single "*" entry added by the
                    // select-everything button also passes.
                    if (SelectedNodes.Count > 0)
                    {
                        return true;
                    }
                    toolTipText = Messages.Get("SelectedNodesMustBeFilledWizard");
                    control = selectedNodesListBox;
                    break;
                case "filterByColumnsTabPage":
                    return true;
                case "selectParamsTabPage":                    
                    if (SelectedParameters.Count > 0)
                    {
                        return true;
                    }
                    toolTipText = Messages.Get("SelectedParametersMustBeFilledWizard");
                    control = selectedItemsListBox;
                    break;
                case "editParamsTabPage":
                    // Both getters return fresh copies of the parameter control's dictionaries;
                    // either kind of edited value is enough to continue.
                    if ((NodeSchemasAndValues != null && NodeSchemasAndValues.Count > 0) ||
                        (NodesAndValues != null && NodesAndValues.Count > 0))
                    {
                        if (
                            MessagesGUI.MessageBox(Messages.Get("ConfirmProcessingWizard"),
                                                   Messages.Get("Confirm"),
                                                   MessageBoxButtons.YesNo,
                                                   MessageBoxIcon.Question) == DialogResult.Yes)
                            return true;
                    }
                    else
                    {
                        toolTipText = Messages.Get("ParametersMustBeChangedWizard");
                        control = parametersControl;
                    }
                    break;
                case "applyTabPage":
                    return true;
            }

            if (toolTipText != null && control != null)
            {
                // A new balloon ToolTip is created on each failed check and shown at the control
                // for 2000 ms.
                var tt = new ToolTip { IsBalloon = true };
                tt.SetToolTip(control, toolTipText);
                tt.Show(toolTipText, control, 2000);
            }

            return false;
        }

        /// <summary>
        /// Moves one page back without validation. selectedTabIndex is set before SelectedIndex
        /// changes because tabControl_SelectedTabChanged forces the control to that field's value;
        /// setting the field afterwards would snap the control back to the page being left.
        /// </summary>
        private void backButton_Click(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex > 0)
            {
                selectedTabIndex = tabControl.SelectedIndex - 1;

                // Image 0 of the tab image list marks the current page: it is cleared on the page
                // being left and set on the page being entered.
                tabControl.SelectedTab.ImageIndex = -1;
                tabControl.SelectedIndex--;
                tabControl.SelectedTab.ImageIndex = 0;
                backButton.Enabled = tabControl.SelectedIndex > 0;

                // When the tab control's first child is its NTabStrip, the strip is scrolled so
                // the new tab header is visible, then redrawn.
                if (tabControl.Controls[0] is NTabStrip)
                {
                    var tabStrip = tabControl.Controls[0] as NTabStrip;
                    // ReSharper disable PossibleNullReferenceException
                    tabStrip.EnsureVisible(tabStrip.SelectedTab);
                    // ReSharper restore PossibleNullReferenceException
                    tabStrip.UpdateTabs();
                }
            }           
        }

        /// <summary>
        /// On any page but the last, validates the current page, advances one page and runs the
        /// work tied to the page entered. Column filters are rebuilt, the parameter editors are
        /// filled from the chosen parameters, and entering the apply page runs SaveChanges before
        /// this handler returns. On the last page the button, renamed Exit by SaveChanges, closes
        /// the dialog with OK.
        /// </summary>
        private void forwardButton_Click(object sender, EventArgs e)
        {
            if (tabControl.SelectedIndex < tabControl.TabPages.Count - 1)
            {
                if (ValidateStep(tabControl.SelectedTab.Name))
                {
                    selectedTabIndex = tabControl.SelectedIndex + 1;

                    tabControl.SelectedTab.ImageIndex = -1;
                    tabControl.SelectedIndex++;
                    tabControl.SelectedTab.ImageIndex = 0;
                    backButton.Enabled = tabControl.SelectedIndex > 0;

                    // The switch is keyed by page name, not index, so its cases still match when
                    // the constructor has removed the column-filter page and later indices have
                    // shifted.
                    switch (tabControl.SelectedTab.Name)
                    {
                        case "filterByColumnsTabPage":
                            FillAdditionalColumns();
                            break;
                        case "editParamsTabPage":
                            FillParamControls();
                            break;
                        case "applyTabPage":
                            SaveChanges();
                            break;
                    }

                    if (tabControl.Controls[0] is NTabStrip)
                    {
                        var tabStrip = tabControl.Controls[0] as NTabStrip;

                        // ReSharper disable PossibleNullReferenceException
                        tabStrip.EnsureVisible(tabStrip.SelectedTab);
                        // ReSharper restore PossibleNullReferenceException
                        tabStrip.UpdateTabs();
                    }
                } 
            }
            else
            {
                // The last page is the apply page, which ValidateStep passes unconditionally, so
                // this closes the dialog.
                if (ValidateStep(tabControl.SelectedTab.Name))
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }
        
        /// <summary>
        /// Pins the visible page to selectedTabIndex, so clicking a tab header cannot skip pages or
        /// their validation. Only the back and forward handlers, which update the field first,
        /// change the page.
        /// </summary>
        private void tabControl_SelectedTabChanged(object sender, EventArgs e)
        {
            tabControl.SelectedIndex = selectedTabIndex;
        }
        
        /// <summary>
        /// Restores the document's Modified flag to its value when the dialog opened. SaveChanges
        /// disables this button and never enables it again, so after processing the dialog is left
        /// through the forward (Exit) button.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            appl.Document.Modified = isDocumentModified;
        }

        /// <summary>
        /// Applies the edits to every target record and reports progress in the log. Each getter is
        /// read once at the start: the three dictionaries are snapshots, and selectedNodes is a
        /// private list this method may shrink. Targets come from three cases. The column filters
        /// are used when any is set. The explicit anchors left after that come next. Every record
        /// of the root dictionary is used when the single "*" entry is chosen and no filter is set.
        /// Each failure adds one to invalidNodes, which the final log line reports.
        /// </summary>
        private void SaveChanges()
        {
            // All buttons are disabled while processing; only forward and save-report are
            // re-enabled at the end.
            forwardButton.Enabled = false;
            backButton.Enabled = false;
            cancelButton.Enabled = false;
            saveReportButton.Enabled = false;
            int invalidNodes = 0;
            UniqueList<CAnchor> selectedNodes = SelectedNodes;
            progressLabel.Text = Messages.Get("DocumentProcessing");
            loggingTextBox.Text = "";
            OutputToLogWindow(Messages.Get("StartProcessingWizard"));
            Dictionary<XmlSchemaElement, string> selectedChildren = NodeSchemasAndValues;
            Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string> > nodeAndValues = NodesAndValues;
            Dictionary<string, string> additionalColumns = AdditionalColumns;

            if (additionalColumns.Count > 0)
            {
                try
                {
                    DatabaseWrapper db = appl.Document.DBConnection;
                    int maxInt = db.GetNumberOfRecords(rootDictionaryNode.Name, null, null, null, additionalColumns, true, true);
                    // Zero-based number of the last page. For example, 450 matching records give
                    // 450/200 = 2, plus 1 for the remaining 50, minus 1 = 2, so pages 0 to 2 are
                    // read. 400 records give pages 0 and 1, and 0 records give -1, so the loop
                    // does not run.
                    int maxPages = maxInt/pageNodeSize + (maxInt%pageNodeSize > 0 ? 1 : 0) - 1;
                    int pageSize = pageNodeSize;
                    // With an MS Access connection the ids are requested in a single call: page 0
                    // with a page size of 0.
                    if (db.IsMSAccess)
                    {
                        maxPages = 0;
                        pageSize = 0; 
                    }
                    progressBar.Properties.Maximum = maxInt;
                    progressBar.Properties.Value = 0;
                    // All matching ids are read before any record is saved, because saved records
                    // may no longer match the filter and would move the later pages.
                    var filteredPages = new List<List<CAnchor>>();
                    for (int page = 0; page <= maxPages; page++)
                    {
                        progressLabel.Text = Messages.Get("LoadingFromDatabase");
                        OutputToLogWindow(Messages.Get("LoadingFromDatabase"));

                        List<CAnchor> pageAnchors = appl.Document.DBConnection.GetRecordsIdByFilteredColumns(rootDictionaryNode.Name, null,
                                                                                  null, null, additionalColumns, true, true,
                                                                                  true, page, pageSize,
                                                                                  DictionarySortType.Default);
                        filteredPages.Add(pageAnchors);
                    }
                    // Anchors reached through the filter are removed from selectedNodes first, so
                    // the explicit-selection pass below does not process them a second time.
                    foreach (List<CAnchor> pageAnchors in filteredPages)
                    {
                        foreach (CAnchor anc in pageAnchors)
                        {
                            selectedNodes.Remove(anc);
                        }

                        // SaveChangesInCurrentDocumentHelper edits the records already loaded in
                        // the open document, removes them from pageAnchors and records them in
                        // selectedNodesHash. Only what remains is loaded into a temporary
                        // document, which also skips the hashed anchors.
                        var selectedNodesHash = new HashSet<CAnchor>();
                        invalidNodes += SaveChangesInCurrentDocumentHelper(pageAnchors, selectedChildren, nodeAndValues, selectedNodesHash);
                        if (pageAnchors.Count > 0)
                        {
                            SaveChangesInNewDocument(pageAnchors, selectedChildren, nodeAndValues, selectedNodesHash, ref invalidNodes);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the whole filtered pass and counts as a single failure.
                    OutputToLogWindow(ex.ToString());
                    appl.WriteLog(ex);
                    invalidNodes++;
                }

            }

            // An empty anchor at the head of the list is the "*" entry, which means every record
            // and is handled by the last branch. With explicit anchors, the records loaded in the
            // open document are edited first and removed from selectedNodes. The rest are then
            // processed in slices of pageNodeSize.
            if (selectedNodes.Count > 0 && selectedNodes[0] != CAnchor.Empty())
            {
                // The maximum is the count before the in-place pass; MakeChanges advances the bar
                // once per record and never past it.
                progressBar.Properties.Maximum = selectedNodes.Count;
                progressBar.Properties.Value = 0;
                var selectedNodesHash = new HashSet<CAnchor>();
                invalidNodes += SaveChangesInCurrentDocumentHelper(selectedNodes, selectedChildren, nodeAndValues, selectedNodesHash);
                if (selectedNodes.Count > 0)
                {
                    // Slices of at most 200 anchors: with 450 left, slices start at 0, 200 and 400
                    // and hold 200, 200 and 50 anchors. Each slice has its own try, so a failed
                    // slice counts once and the next slice still runs.
                    for (int page = 0; page < selectedNodes.Count; page += pageNodeSize)
                    {
                        try
                        {
                            List<CAnchor> pageAnchors = new List<CAnchor>(pageNodeSize);
                            int nodesCount = page + pageNodeSize < selectedNodes.Count
                                                 ? pageNodeSize
                                                 : selectedNodes.Count - page;
                            pageAnchors.AddRange(selectedNodes.GetRange(page, nodesCount));

                            progressLabel.Text = Messages.Get("DocumentProcessing");
                            SaveChangesInNewDocument(pageAnchors, selectedChildren, nodeAndValues, selectedNodesHash, ref invalidNodes);
                        }
                        catch (Exception ex)
                        {
                            OutputToLogWindow(ex.ToString());
                            appl.WriteLog(ex);
                            invalidNodes++;
                        }                        
                    }
                }                
            }
            else if (selectedNodes.Count > 0 && selectedNodes[0] == CAnchor.Empty() && additionalColumns.Count == 0)
            {
                // This branch covers the "*" entry with no column filter; with a filter set, only
                // the filtered pass above runs. It pages through every record of the root
                // dictionary using the same page arithmetic as the filtered pass.
                try
                {
                    DatabaseWrapper db = appl.Document.DBConnection;
                    int maxInt = db.GetNumberOfRecords(rootDictionaryNode.Name);
                    int maxPages = maxInt/pageNodeSize + (maxInt%pageNodeSize > 0 ? 1 : 0) - 1;
                    int pageSize = pageNodeSize;
                    if (db.IsMSAccess)
                    {
                        maxPages = 0;
                        pageSize = 0; 
                    }
                    progressBar.Properties.Maximum = maxInt;
                    progressBar.Properties.Value = 0;
                    for (int page = 0; page <= maxPages; page ++)
                    {
                        progressLabel.Text = Messages.Get("LoadingFromDatabase");
                        OutputToLogWindow(Messages.Get("LoadingFromDatabase"));
                        List<CAnchor> nodes = db.GetDictionaryRecords(rootDictionaryNode.Name, page, pageSize, DictionarySortType.Default);
                        var selectedNodesHash = new HashSet<CAnchor>();
                        invalidNodes += SaveChangesInCurrentDocumentHelper(nodes, selectedChildren, nodeAndValues, selectedNodesHash);
                        if (nodes.Count > 0)
                        {
                            SaveChangesInNewDocument(nodes, selectedChildren, nodeAndValues, selectedNodesHash, ref invalidNodes);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OutputToLogWindow(ex.ToString());
                    appl.WriteLog(ex);
                    invalidNodes++;
                }
            }

            // The localized message takes the failure count as its format argument. The forward
            // button then reads Exit and, on this last page, closes the dialog with OK.
            OutputToLogWindow(string.Format(Messages.Get("DoneProcessingWizard"), invalidNodes));
            forwardButton.Enabled = true;
            saveReportButton.Enabled = true;
            forwardButton.Text = Messages.Get("Exit");
        }

        /// <summary>
        /// Loads the given records into a new temporary document, applies the changes there and
        /// saves them to the database. The document is closed even when saving fails. The records
        /// that failed are added to invalidNodes.
        /// </summary>
        private void SaveChangesInNewDocument(List<CAnchor> nodes, Dictionary<XmlSchemaElement, string> changes, Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string>> changesNodes, HashSet<CAnchor> processedNodes, ref int invalidNodes)
        {
            var newDocument = new XmlWithSchemaDocument(appl.Document.Schema, false, false,
                                                        appl.ConfigManagerSecurityInstance, appl.Document.DBConnection);
            newDocument.Create(newDocument.Xml, appl.Document.Schema);
            try
            {
                // processedNodes holds the anchors already edited in the open document, and
                // SaveChangesHelper skips any loaded record whose anchor it contains.
                invalidNodes += SaveChangesHelper(newDocument, nodes, changes, changesNodes, processedNodes);

                progressLabel.Text = Messages.Get("SavingToDatabase");
                OutputToLogWindow(Messages.Get("SavingToDatabase"));
                newDocument.SaveToDB(false, null, false, true);
            }
            finally
            {
                newDocument.Close(false);
            }
        }

        /// <summary>
        /// Loads the given records into newDocument and applies MakeChanges to each loaded record
        /// of the edited schema that processedNodes does not hold, returning how many failed. The
        /// local dictionaryNode is the root dictionary inside newDocument and hides the field of
        /// the same name. this.dictionaryNode is the open document's node, and only its schema and
        /// name are used, to find the matching parent inside newDocument.
        /// </summary>
        private int SaveChangesHelper(XmlWithSchemaDocument newDocument, List<CAnchor> nodes, Dictionary<XmlSchemaElement, string> changes, Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string>> changesNodes, HashSet<CAnchor> processedNodes)
        {
            int invalidNodes = 0;
            XmlNodeCM dictionaryNode = XmlWithSchemaDocument.GetDictionary(newDocument.Xml, rootDictionaryNode.Name);
            var referencedCollection = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
            newDocument.LoadRequiredOnlyReferencedNodes(dictionaryNode, nodes, referencedCollection, true, null);

            // Records of a sub-dictionary that is not itself a dictionary sit under a child of the
            // root dictionary node, so that child is looked up by name. Otherwise the dictionary
            // is found at document level.
            XmlNodeCM docParent = XmlWithSchemaDocument.IsSubDictionary(appl.Document.GetSchemaElement(this.dictionaryNode), false) && !XmlWithSchemaDocument.IsDictionary(appl.Document.GetSchemaElement(this.dictionaryNode))
                                      ? XmlWithSchemaDocument.GetChildByName(dictionaryNode, this.dictionaryNode.Name)
                                      : XmlWithSchemaDocument.GetDictionary(newDocument.Xml, this.dictionaryNode.Name);
            progressLabel.Text = Messages.Get("DocumentProcessing");
            for (XmlNodeCM node = docParent.FirstChild; node != null; node = node.NextSibling)
            {
                // Siblings of another schema under the same parent are skipped and left unchanged.
                if (newDocument.GetSchemaElement(node) == selectedNodeSchema && !processedNodes.Contains(XmlWithSchemaDocument.GetRecordAnchor(node)))
                {
                    if (!MakeChanges(node, new DocumentProxy(newDocument), changes, changesNodes))
                    {
                        invalidNodes++;
                    }
                }
            }
            return invalidNodes;
        }

        /// <summary>
        /// Edits, under the document lock, the records of nodes that the open document already
        /// holds. Each record found is removed from nodes and its anchor added to processedNodes.
        /// Anchors whose record is not loaded stay in nodes for the temporary-document pass.
        /// Returns the number of failures.
        /// </summary>
        private int SaveChangesInCurrentDocumentHelper(List<CAnchor> nodes, Dictionary<XmlSchemaElement, string> changes, Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string>> changesNodes, HashSet<CAnchor> processedNodes)
        {
            int invalidNodes = 0;
            for (int i = 0; i < nodes.Count; i++)
            {                
                appl.Document.Lock(-1);
                try
                {
                    CAnchor anc = nodes[i];
                    XmlNodeCM node = appl.Document.GetDictionaryRecord(anc);
                    if (node != null)
                    {
                        // A partially loaded record is loaded fully, with its referenced records,
                        // before it is edited.
                        if (XmlWithSchemaDocument.IsPartialNode(node))
                        {
                            appl.Document.LoadNodeAndReferenced(dictionaryNode, ref node);
                        }
                        if (appl.Document.GetSchemaElement(node) == selectedNodeSchema)
                        {
                            if (!MakeChanges(node, new DocumentProxy(appl.Document), changes, changesNodes))
                            {
                                invalidNodes++;
                            }
                        }
                        // Removing the entry shifts the next anchor into position i, so i is
                        // decremented to examine it on the next iteration. An exception thrown
                        // before this point leaves the anchor in nodes, so the later
                        // temporary-document pass still receives it.
                        nodes.RemoveAt(i);
                        i--;
                        processedNodes.Add(anc);
                    }
                }
                catch (Exception ex)
                {
                    OutputToLogWindow(ex.ToString());
                    appl.WriteLog(ex);
                    invalidNodes++;
                }
                // The catch above handles the exception, so execution reaches this Unlock after a
                // failed record as well.
                appl.Document.Unlock();
            }
            return invalidNodes;
        }

        /// <summary>
        /// Applies both kinds of edit to one record and writes one log line for it: the
        /// ProcessingNode text without a line break, then a tab and Successful or Failed. Each
        /// parameter has its own try, so a failing parameter is logged and marks the record invalid
        /// without stopping the others. Returns false when any parameter failed.
        /// </summary>
        private bool MakeChanges(XmlNodeCM node, DocumentProxy documentProxy, Dictionary<XmlSchemaElement, string> changes, Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string>> changesNodes)
        {
            bool isValid = true;
            XmlNodeCM identityNode = documentProxy.GetIdentityNode(node, documentProxy.GetSchemaElement(node), true);
            OutputToLogWindow(string.Format(Messages.Get("ProcessingNode"), identityNode != null ? identityNode.InnerText : ""), false);

            // The record's log line is still open. On the first error an empty line is written to
            // end it, so error messages start on their own line and only one break is added per
            // record.
            bool needCrLfAfter = true;

            string baseSchemaPath = XmlWithSchemaDocument.GetFullNodePath(selectedNodeSchema);
            // Length of the record's schema path plus one separator character, used to turn full
            // schema paths into paths relative to the record. If the base path has 10 characters,
            // Substring(11) keeps only what follows it and its separator.
            int crLfBeforeMessage = baseSchemaPath.Length + 1;

            foreach (var nodeParam in changesNodes)
            {
                try
                {
                    // Value.First is the edited schema element; its path below the record selects
                    // the nodes to change in this record.
                    string changedPath = XmlWithSchemaDocument.GetFullNodePath(nodeParam.Value.First).Substring(crLfBeforeMessage);
                    List<XmlNodeCM> changedNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(node, changedPath);

                    // For a reference array, Value.Second is the ';'-separated text that
                    // MakeChangesRefsArray parses. Otherwise every child of the template node in
                    // Key is cloned into each matching node, adding to what that node already
                    // holds.
                    if (XmlWithSchemaDocument.IsRefsArray(nodeParam.Value.First))
                    {
                        foreach (XmlNodeCM findedNode in changedNodes)
                        {
                            var refNodeSchema = documentProxy.GetSchemaElement(findedNode);
                            MakeChangesRefsArray(documentProxy, findedNode, refNodeSchema, nodeParam.Value.Second);
                        }
                    }
                    else
                    {
                        for (XmlNodeCM paramNode = nodeParam.Key.FirstChild; paramNode != null; paramNode = paramNode.NextSibling)
                        {
                            foreach (XmlNodeCM findedNode in changedNodes)
                            {
                                XmlNodeCM clone = documentProxy.ImportNode(paramNode, true);
                                documentProxy.AddChildNode(findedNode, clone);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string outputMessage = string.Format(Messages.Get("ErrorChangeParameterWizard"), XmlWithSchemaDocument.GetCaption(nodeParam.Value.First, false), ex);
                    if (needCrLfAfter)
                    {
                        OutputToLogWindow("");
                        needCrLfAfter = false;
                    }
                    OutputToLogWindow(outputMessage);
                    appl.WriteLog(ex);
                    isValid = false;
                }
            }

            foreach (var change in changes)
            {
                try
                {
                    string fullPath = XmlWithSchemaDocument.GetFullNodePath(change.Key);
                    string path = null;
                    // An element outside the record's own schema path is reached through a global
                    // complex type. The loop climbs to the topmost schema element, then searches
                    // its schema-object ancestors for a complex type declared directly in the
                    // XmlSchema, and takes that type's name.
                    if (fullPath.StartsWith(baseSchemaPath))
                    {
                        path = XmlWithSchemaDocument.GetFullNodePath(change.Key).Substring(crLfBeforeMessage);
                    }
                    else
                    {
                        XmlSchemaElement currentElement = change.Key;
                        string ipath = null;
                        while (currentElement != null)
                        {
                            XmlSchemaElement parent = XmlWithSchemaDocument.GetSchemaParent(currentElement);
                            if (parent == null)
                            {
                                for (XmlSchemaObject currentObject = currentElement; currentObject.Parent != null; currentObject = currentObject.Parent)
                                {
                                    if (currentObject.Parent is XmlSchema && currentObject is XmlSchemaComplexType)
                                    {
                                        ipath = ((XmlSchemaComplexType)currentObject).Name;
                                        break;
                                    }
                                }
                                break;
                            }
                            else
                            {
                                currentElement = parent;
                                continue;
                            }
                        }

                        // The first element of that type inside the record schema supplies the
                        // prefix, joined to the full path with a backslash. If no type or element
                        // is found, path stays null and this change is skipped without an error.
                        if (ipath != null)
                        {
                            List<XmlSchemaElement> schemaElements = XmlWithSchemaDocument.GetSchemaElementsBySchemaType(selectedNodeSchema, ipath);
                            if (schemaElements.Count > 0)
                            {
                                path = XmlWithSchemaDocument.GetFullNodePath(schemaElements[0]).Substring(crLfBeforeMessage) + "\\" + fullPath;
                            }
                        }
                    }
                    if (path != null)
                    {
                        List<XmlNodeCM> changedNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(node, path);
                        foreach (XmlNodeCM findedNode in changedNodes)
                        {
                            var refNodeSchema = documentProxy.GetSchemaElement(findedNode);
                            if (XmlWithSchemaDocument.IsRefsArray(refNodeSchema))
                            {
                                MakeChangesRefsArray(documentProxy, findedNode, refNodeSchema, change.Value);
                            }
                            else
                            {
                                // проверка на то, что данный элемент является ссылкой
                                string refSchemaName = null;
                                // For a changeable reference, the value is parsed as an anchor;
                                // when that anchor is empty, null is passed to ChangeReference.
                                if (XmlWithSchemaDocument.IsChangeableReference(documentProxy.GetSchemaElement(findedNode), ref refSchemaName) != 0)
                                {
                                    // попробуем создать ссылку на этот элемент
                                    CAnchor ancRef = CAnchor.CreateNew(change.Value);
                                    XmlNodeCM referencedNode = null;
                                    if (!ancRef.IsEmpty())
                                    {
                                        referencedNode = GetReferencedNode(documentProxy, documentProxy.GetSchemaElement(findedNode), ancRef);
                                    }
                                    documentProxy.ChangeReference(findedNode, referencedNode);
                                }
                                else
                                {
                                    // Plain values are written as inner text, and null is written
                                    // as an empty string.
                                    documentProxy.SetInnerText(findedNode, change.Value ?? "", true, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    appl.WriteLog(ex);
                    string outputMessage = string.Format(Messages.Get("ErrorChangeParameterWizard"), XmlWithSchemaDocument.GetCaption(change.Key, false), ex);
                    if (needCrLfAfter)
                    {
                        OutputToLogWindow("");
                        needCrLfAfter = false;
                    }                    
                    OutputToLogWindow(outputMessage);
                    isValid = false;
                }
            }
            // Advances the bar one step per record, capped at the maximum set by SaveChanges.
            if (progressBar.Properties.Value < progressBar.Properties.Maximum)
            {
                progressBar.Properties.Value++;
            }

            string msgText = string.Format("\t{0}", isValid ? Messages.Get("Successful") : Messages.Get("Failed"));
            OutputToLogWindow(msgText);
            // Processing runs on the UI thread, so pending window messages are pumped here to
            // repaint the log and progress bar between records.
            System.Windows.Forms.Application.DoEvents();
            return isValid;

        }

        /// <summary>
        /// Rebuilds a reference collection from changeValue. The first ';'-separated token is only
        /// a flag: if it equals the localized text for the key Removing, ignoring case, the
        /// collection is set empty. Otherwise the existing references that still resolve are kept,
        /// and the anchors from the second token on are appended, with their records loaded when
        /// needed. For example, "x;A;B" keeps the current references and adds A and B, while the
        /// Removing text alone clears the collection.
        /// </summary>
        private void MakeChangesRefsArray(DocumentProxy documentProxy, XmlNodeCM child, XmlSchemaElement childSchema, string changeValue)
        {
            string[] guids = changeValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            bool clear = String.Equals(guids[0], Messages.Get("Removing"), StringComparison.OrdinalIgnoreCase);

            // список нодов
            var refNodes = new UniqueList<XmlNodeCM>(guids.Length);
            // список добавляемых гуидов
            var anchs = new UniqueList<CAnchor>();
            // начинаем со второго элемента, т.к. первый может указывать на то, что все сбросить
            for (int i = 1; i < guids.Length; i++)
            {
                anchs.Add(CAnchor.CreateNew(guids[i]));
            }
            // Existing references whose record cannot be found in the document are dropped from
            // the new collection.
            for (XmlNodeCM currentRefChild = child.FirstChild; currentRefChild != null; currentRefChild = currentRefChild.NextSibling)
            {
                // берем гуид
                CAnchor anc = XmlWithSchemaDocument.GetRecordAnchorRef(currentRefChild, true);
                // пробуем получить ноду
                XmlNodeCM currentRefNode = documentProxy.GetDictionaryRecord(anc);
                // если нода нашлась, то добавляем ее в список, в противном случае - пропускаем
                if (currentRefNode != null && !clear)
                {
                    refNodes.Add(currentRefNode);
                }
            }

            // если это действительно изменение данного атрибута, то добавляем остальные ноды
            if (!clear)
            {                
                // схема должна быть одна на все элементы в данной ссылке
                XmlSchemaElement schema = XmlWithSchemaDocument.GetSchemaChildren(childSchema)[0] as XmlSchemaElement;
                for (int i = 0; i < anchs.Count; i++)
                {
                    CAnchor anc = anchs[i];
                    XmlNodeCM currentRefNode = GetReferencedNode(documentProxy, schema, anc);
                    if (currentRefNode != null)
                    {
                        refNodes.Add(currentRefNode);
                    }
                }
            }
            // устанавливаем новый список нодов
            documentProxy.ChangeReferencesCollection(child, refNodes);            
        }

        /// <summary>
        /// Returns the record for anc, reading it from the database when the document does not hold
        /// it yet. The target dictionary comes from the schema's Lanlara:AnchorRef attribute and
        /// that element's saving dictionary; if that dictionary node is not in the document, null
        /// is returned. After loading, the anchor is taken off the document's changed-node list.
        /// </summary>
        private XmlNodeCM GetReferencedNode(DocumentProxy documentProxy, XmlSchemaElement childSchema, CAnchor anc)
        {
            XmlNodeCM node = documentProxy.GetDictionaryRecord(anc);
            if (node == null)
            {
                string refAttribute = XmlWithSchemaDocument.GetSchemaAttribute(childSchema, "Lanlara:AnchorRef", null);
                XmlSchemaElement refSchemaNode = XmlWithSchemaDocument.GetSchemaChild(documentProxy.SchemaRoot, refAttribute);
                XmlSchemaElement dictionarySchemaNode = XmlWithSchemaDocument.GetSavingDictionaryForNode(refSchemaNode);
                XmlNodeCM parentDictionaryNode = XmlWithSchemaDocument.GetDictionary(documentProxy.Xml,
                                                                                     dictionarySchemaNode.Name);
                if (parentDictionaryNode != null)
                {
                    List<CAnchor> anch = new List<CAnchor> { anc };
                    documentProxy.LoadDictionaryByFilterFromDB(parentDictionaryNode, anch, true, false, false);
                    Dictionary<XmlNodeCM, UniqueList<CAnchor>> dictionary = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
                    documentProxy.LoadRequiredOnlyReferencedNodes(parentDictionaryNode, new List<CAnchor> { anc }, dictionary, true, null);
                    node = documentProxy.GetDictionaryRecord(anc);
                    documentProxy.RemoveFromChangedNodes(anc);
                }
            }
            return node;
        }

        /// <summary>
        /// Appends text, by default followed by a line break, and scrolls the log to its end. Calls
        /// from another thread are marshalled with Invoke to the log box's thread. Both paths do
        /// the same work with drawing suspended during the update.
        /// </summary>
        private void OutputToLogWindow(string text, bool needCrLf = true)
        {
            MethodInvoker methodInvoker = null;
            if (loggingTextBox.InvokeRequired)
            {
                loggingTextBox.Invoke(methodInvoker = delegate
                {
                    ControlHelper.SuspendDrawing(loggingTextBox);
                    loggingTextBox.AppendText(text);
                    if (needCrLf)
                    {
                        loggingTextBox.AppendText("\r\n");
                    }
                    loggingTextBox.Select(loggingTextBox.Text.Length, 0);
                    loggingTextBox.ScrollToCaret();
                    ControlHelper.ResumeDrawing(loggingTextBox);
                });
            }
            else
            {
                ControlHelper.SuspendDrawing(loggingTextBox);
                loggingTextBox.AppendText(text);
                if (needCrLf)
                {
                    loggingTextBox.AppendText("\r\n");
                }
                loggingTextBox.Select(loggingTextBox.Text.Length, 0);
                loggingTextBox.ScrollToCaret();
                ControlHelper.ResumeDrawing(loggingTextBox);
            }
        }

        /// <summary>
        /// Writes the whole log text to the chosen file, replacing any existing content, using
        /// Encoding.Default.
        /// </summary>
        private void saveReportButton_Click(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = Messages.Get("SaveReportWizard");
                dlg.Filter = Messages.Get("TXTFilter");
                if (dlg.ShowDialog() == DialogResult.OK)
                {
// ReSharper disable AssignNullToNotNullAttribute
                    using (var sr = new System.IO.StreamWriter(dlg.FileName, false, System.Text.Encoding.Default))
// ReSharper restore AssignNullToNotNullAttribute
                    {
                        sr.Write(loggingTextBox.Text);
                    }
                }
            }
        }
    }
}
