/*
 * Builds a report of terminal records from the configuration database and writes it as PDF, Excel,
 * text, printer output, XML, Word or CSV, either from the dialog or as a batch run driven by
 * command-line switches. The constructor reads the terminal schema once to fix the columns. After
 * that, every change of page, date range or identity filter ends in LoadAndFill, which builds a
 * separate document through LoadDocumentHelper and turns it into rows through Fill, FillHelper and
 * FillHelperHelper. The fields from, to, nodePageActive, numberOfRecordsForCache, filterNodePage
 * and allFilterNodePage carry the load state between these handlers. Exports either rebuild row
 * objects from the selected grid cells or reload every page through ExportAllHelperHelper, which
 * may run on a worker thread. The auto report takes its own path through TerminalsReportAuto.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;
using NDataGridView = Nevron.UI.WinForm.Controls.NDataGridView;
using System.Threading;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// Dialog that loads terminal records page by page, shows them in the grid and exports the
    /// selected rows or all pages. Grid and data-table columns come in a fixed order: the designer
    /// columns, then the schema-driven report columns, then the custom-scheme columns, and a hidden
    /// XML column last. Fill and ExportHelper both index cells by that order.
    /// </summary>
    public class TerminalsReportDialog : LocalizableDialog
    {
        /// <summary>
        /// Starting value only. The constructor replaces it with the saved page size, and
        /// applyFilterButton_Click replaces it again with the value from nodePageSizeNumericUpDown.
        /// </summary>
        private int numberOfRecordsForCache = 400;

        /// <summary>
        /// Dictionary name passed to GetNumberOfRecords in the constructor. applyFilterButton_Click
        /// and nodePageNavigator_OnApplyFilterButtonClicked write the same name out as a literal,
        /// so a change here has to be made there as well.
        /// </summary>
        private const string terminalsDictionaryName = "TerminalPreset";
        internal const string terminalNodeName = "Terminal";
        internal const string terminalPresetName = "TerminalPreset";
        /// <summary>
        /// Preset paths that document.GetNode turns into dictionary nodes. Each dictionary that
        /// LoadDocumentHelper loads has exactly one path in this block. terminalPreset is also the
        /// node that FillHelper walks and the node read back from each parsed custom-scheme
        /// document.
        /// </summary>
        internal const string terminalPreset = "UNIPOS.Common/TerminalPreset";
        internal const string logPreset = "UNIPOS.Common/LogPreset";
        internal const string possessorPreset = "UNIPOS.Common/PossessorPreset";
        internal const string terminalProfilePreset = "UNIPOS.Common/TerminalProfilePreset";
        internal const string acquiringPreset = "UNIPOS.Common/AcquiringPreset";
        internal const string installationPreset = "UNIPOS.Common/InstallationPreset";
        internal const string picturesGroupsPreset = "UNIPOS.Common/PicturesGroupsPreset";
        internal const string currencyPreset = "UNIPOS.Common/CurrencyPreset";
        internal const string goodsPreset = "UNIPOS.Common/GoodsPreset";
        internal const string commonPreset = "UNIPOS.Common/CommonPreset";
        internal const string paymentSystemPreset = "UNIPOS.Common/PaymentSystemPreset";
        internal const string communicationPreset = "UNIPOS.Common/CommunicationNetPreset";
        internal const string customTerminalPresetName = "TerminalPreset";
        internal const string customTerminalPreset = "UNIPOS.Common/TerminalPreset";
        /// <summary>
        /// Names of direct children of a terminal node, read with GetChildByName in FillHelper.
        /// Together with serialNumberName, addressName and modelName, they give the id, serial,
        /// address and model columns.
        /// </summary>
        internal const string terminalIdName = "TerminalId";
        internal const string serialNumberName = "SerialNo";//Заводской номер
        internal const string logName = "log";
        /// <summary>
        /// Paths that start with the terminal element name are matched with GetNodesBySchemaPath
        /// from the whole terminal dictionary node. They collect the references whose records
        /// LoadDocumentHelper loads for one page. The unprefixed forms, such as possessorRefName,
        /// are resolved from a single terminal node in FillHelper instead.
        /// </summary>
        internal const string dictLogName = "Terminal/log";
        /// <summary>
        /// Children of the referenced log record, read through GetRefNodeFromDictionary.
        /// licensedName below comes from the same record, so a terminal without a log reference
        /// gets empty strings in all of these columns.
        /// </summary>
        internal const string creationDateName = "dateTimeCreated";
        internal const string loadedDateName = "dateTimeUploaded";
        internal const string changedDateName = "dateTimeChanged";
        internal const string publishedDateName = "dateTimePublished";
        internal const string addressName = "Address";
        /// <summary>
        /// Relative path from one terminal node to its possessor reference. The record it leads to
        /// supplies the Name child for the Possessor column and the payment system registrations
        /// for the MID column.
        /// </summary>
        internal const string possessorRefName = "PossessorLinks/PossessorLink/PossessorRef";
        internal const string dictPossessorRefName = "Terminal/PossessorLinks/PossessorLink/PossessorRef";
        internal const string dictTerminalProfileRefName = "Terminal/PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/TerminalProfileRef";
        internal const string dictPictureGroupsRefName = "Terminal/PicturesGroupSelectedTerminal";
        /// <summary>
        /// Both constants name a child called Name, but they are looked up in different records:
        /// one in the possessor record, the other in the terminal profile record.
        /// </summary>
        internal const string possessorName = "Name";
        internal const string terminalProfileName = "Name";
        internal const string pictureGroupName = "PicturesGroupName";
        internal const string modelName = "Model";
        internal const string pictureGroupRef = "PicturesGroupSelectedTerminal";
        internal const string pictureGroupType = "PicturesGroupTypeSelectedTerminal";
        /// <summary>
        /// Resolved on the terminal node itself with GetNode, with no dictionary lookup. Its text
        /// becomes the TerminalPort column.
        /// </summary>
        internal const string authHostPortName = "Connections/AuthHostSettings/AuthConnections/Connection/CommunicationPort";
        internal const string smartSaleName = "KKM";
        internal const string kkmPortName = "KKMConnection/KKMPort";
        internal const string combineFunctionsName = "CombineFunctions";
        /// <summary>
        /// The leading './' makes this path relative when it is matched with GetNodesBySchemaPath
        /// from a terminal node. Each match is one registered terminal, and the VirtualPOSID child
        /// of each gives one TID value.
        /// </summary>
        internal const string tidName = "./PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal";
        internal const string tidSubName = "VirtualPOSID";
        /// <summary>
        /// The MID lookup goes through the possessor record: its PaymentSystemRegistrations child
        /// holds PaymentSystemRegistration nodes, and each of those has a MerchantId child.
        /// </summary>
        internal const string paymentSystemsRegistrationsName = "PaymentSystemRegistrations";
        internal const string paymentSystemsRegistrationName = "PaymentSystemRegistration";
        internal const string midSubName = "MerchantId";
        internal const string licensedName = "licensed";
        internal const string dictAcquiringRefName = "Terminal/PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/AcquiringRef";
        /// <summary>
        /// The acquiring port lookup starts from the AuthorisationHost child of each acquiring
        /// record. Every NetPort Address found under that child is added to the
        /// AcquiringAuthHostPorts column.
        /// </summary>
        internal const string acquiringAuthHostPortName = "PortSets/PortSet/NetPorts/NetPort/Address";
        internal const string acquiringAuthHostName = "AuthorisationHost";
        internal const string acquiringNameName = "AcquiringName";
        /// <summary>
        /// Unprefixed acquiring reference path. FillHelper resolves it with GetNode for the single
        /// AcquiringName value, and with GetNodesBySchemaPath to gather ports from every acquiring
        /// reference.
        /// </summary>
        internal const string terminalAcquiringRefName = "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/AcquiringRef";
        internal const string terminalProfileRefName = "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/TerminalProfileRef";
        /// <summary>
        /// Name of the child that holds the installed software name. It is looked for under the top
        /// segment of the configured install path and, failing that, in the referenced installation
        /// record.
        /// </summary>
        internal const string softInstallName = "InstallName";

        /// <summary>
        /// One recognised command-line switch. The prefixes are matched without regard to case, and
        /// each switch's parameter is whatever follows its colon.
        /// </summary>
        private class CommandArgument
        {
            /// <summary>
            /// One value per recognised switch. Unknown is the first member, so it is the default
            /// value when the constructor matches no prefix, and ProcessCmdLine drops arguments of
            /// that type.
            /// </summary>
            public enum CommandArgumentType
            {
                Unknown,
                TerminalsReport_FromDate,
                TerminalsReport_ToDate,
                TerminalsReport_FilterValue,
                TerminalsReport_ReportFileFormat,
                TerminalsReport_Columns,
                TerminalsReport_FileName,
                TerminalsReport_AutoReport,
                TerminalsReport_CSVDelimiter,
                TerminalsReport_MultinodeDelimiter
            }

            /// <summary>
            /// No prefix is the start of another, so the order of these tests does not change the
            /// result. A switch that matches none of them keeps the type Unknown and a null
            /// parameter.
            /// </summary>
            public CommandArgument(string arg)
            {
                if (arg.StartsWith("/terminalsreportfromdate:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_FromDate;
                    CommandParameter = arg.Substring("/terminalsreportfromdate:".Length);
                }
                else if (arg.StartsWith("/terminalsreporttodate:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_ToDate;
                    CommandParameter = arg.Substring("/terminalsreporttodate:".Length);
                }
                else if (arg.StartsWith("/terminalsreportfiltervalue:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_FilterValue;
                    CommandParameter = arg.Substring("/terminalsreportfiltervalue:".Length);
                }
                else if (arg.StartsWith("/terminalsreportfileformat:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_ReportFileFormat;
                    CommandParameter = arg.Substring("/terminalsreportfileformat:".Length);
                }
                else if (arg.StartsWith("/terminalsreportcolumns:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_Columns;
                    CommandParameter = arg.Substring("/terminalsreportcolumns:".Length);
                }
                else if (arg.StartsWith("/terminalsreportfilename:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_FileName;
                    // Substring keeps the parameter exactly as it was typed, with its case. For
                    // example, "/TERMINALSREPORTFILENAME:out.pdf" matches without regard to case
                    // and gives the parameter "out.pdf".
                    CommandParameter = arg.Substring("/terminalsreportfilename:".Length);
                }
                else if (arg.StartsWith("/terminalsreportautoreport", StringComparison.OrdinalIgnoreCase))
                {
                    // This switch takes no colon or parameter, so CommandParameter stays null. Any
                    // text after the prefix is ignored, because only the type is used, to tick the
                    // auto report checkbox.
                    CommandType = CommandArgumentType.TerminalsReport_AutoReport;
                }
                else if (arg.StartsWith("/terminalsreportcsvdelimiter:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_CSVDelimiter;
                    CommandParameter = arg.Substring("/terminalsreportcsvdelimiter:".Length);
                }
                else if (arg.StartsWith("/terminalsreportmultinodedelimiter:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.TerminalsReport_MultinodeDelimiter;
                    CommandParameter = arg.Substring("/terminalsreportmultinodedelimiter:".Length);
                }
            }

            /// <summary>
            /// Assigned only in the constructor. It stays Unknown when no branch matched.
            /// </summary>
            public CommandArgumentType CommandType
            {
                get;
                private set;
            }

            /// <summary>
            /// The text after the colon, which may be empty. It is null for the auto report switch
            /// and for unknown arguments, so a consumer must not call string methods on it for
            /// those types.
            /// </summary>
            public string CommandParameter
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Builds the grid's columns from the schema before any data is loaded. Fill later adds row
        /// values in this same column order.
        /// </summary>
        public TerminalsReportDialog(Lanlara.ConfigMaster.Automation.Application application)
        {
            // InitializeComponent must run first. It creates every control used below and the 27
            // designer columns in both the grid and the data table, and the dynamic columns are
            // appended after those.
            InitializeComponent();
            Localize();

            // Double buffering reduces flicker when a page with many rows and columns is redrawn
            // or scrolled.
            ControlHelper.SetDoubleBuffered(terminalsReportDataGridView, true);

            // The page size persisted from the previous session overrides the field's initial
            // value.
            numberOfRecordsForCache = BelveLixPluginSettings.TerminalReportPageNodeSize;

            // The page-size control's designer range is 10 to 5000, so the saved page size has to
            // fall inside that range when it is assigned here.
            nodePageSizeNumericUpDown.Value = numberOfRecordsForCache;
            
            // Created before the schema scan below fills it. LoadAddedToReportDictionaries,
            // FillHelperHelper, the column dialog and the column-key maps all read this list
            // later.
            this.reportNodesSchemas = new UniqueList<System.Xml.Schema.XmlSchemaElement>();

            // The application is kept for the HideWindow checks, for the security instance needed
            // to build each page document, and for the status messages shown after an export.
            this.appl = application;

            //Opened main XML document
            this.mainDoc = application.Document;

            // This scan only decides whether the ZIP test button is shown. CommandArgument
            // recognises no /testreport prefix, so the same argument is dropped as Unknown in
            // ProcessCmdLine.
            var cmdArgs = Environment.GetCommandLineArgs();
            // Index 0 is the program path, so the scan starts at 1.
            for (var i = 1; i < cmdArgs.Length; i++)
            {
                // Matched by prefix and without regard to case, so any argument that begins with
                // /testreport reveals the button.
                if (cmdArgs[i].StartsWith("/testreport", StringComparison.OrdinalIgnoreCase))
                {
                    testZIPButton.Visible = true;
                }
            }

            //Dictionaries for choosen xml node from opened XML document 
            XmlNodeCM terminalPresetNode = application.Document.GetNode(terminalPreset);

            //Gets schema for terminal node preset
            System.Xml.Schema.XmlSchemaElement terminalNodeTypeSchema = application.Document.GetSchemaElement(terminalPresetNode);

            //Gets children for schema
            System.Xml.Schema.XmlSchemaObjectCollection terminalNodeTypeSchemaChildren = XmlWithSchemaDocument.GetSchemaChildren(terminalNodeTypeSchema);

            //Gets terminal node 
            this.terminalNodeSchema = (System.Xml.Schema.XmlSchemaElement)terminalNodeTypeSchemaChildren[0];

            //Gets all schemas with "Lanlara:AddToReport" attribute
            this.reportNodesSchemas.AddRange(new UniqueList<System.Xml.Schema.XmlSchemaElement>(application.Document.GetSchemaWithSchemaAttributeInternal(this.terminalNodeSchema, "Lanlara:AddToReport", true)));
            // Both kinds of report field, unconditional and conditional, share one list.
            // UniqueList keeps a schema element from being added twice when it carries both
            // attributes.
            this.reportNodesSchemas.AddRange(application.Document.GetSchemaWithSchemaAttributeInternal(this.terminalNodeSchema, "Lanlara:AddToReportIf", true));

            //Get custom scheme schemas
            List<System.Xml.Schema.XmlSchemaElement> terminalCustomSchemes = mainDoc.GetSchemaWithSchemaAttributeInternal(this.terminalNodeSchema, "Lanlara:Editor", false);

            // Only elements edited by the custom scheme plugin get their own schema loaded.
            // Elements with any other editor are left out of the report.
            List<System.Xml.Schema.XmlSchemaElement> filteredTerminalCustomSchemes = new List<System.Xml.Schema.XmlSchemaElement>();
            // Holds the Lanlara:Editor value of each candidate in turn. The candidates come from a
            // search for that attribute, so each one carries an editor value to compare.
            string editorAliasValue;
            foreach (System.Xml.Schema.XmlSchemaElement terminalCustomScheme in terminalCustomSchemes)
            {
                editorAliasValue = mainDoc.GetSchemaAttributeInternal(terminalCustomScheme, "Lanlara:Editor");
                // The whole editor string is compared, ignoring case. Elements edited by any other
                // editor add no columns and are never parsed per terminal.
                if (editorAliasValue.Equals("CustomSchemePlugin.dll#Lanlara.CustomSchemePlugin.CustomSchemePluginDialog", StringComparison.OrdinalIgnoreCase))
                {
                    filteredTerminalCustomSchemes.Add(terminalCustomScheme);
                }
            }
            // Custom scheme schemas are written to this folder when they load. The same folder is
            // used again for each terminal in FillHelper.
            tempFolder = Util.GetTempFolder("CustomScheme", false);
            // Each custom scheme is loaded only once, here. Its schema and report fields are kept
            // in customSchemasForProcess, and FillHelper parses only the per-terminal parameter
            // value again.
            foreach (System.Xml.Schema.XmlSchemaElement customSchemeSchemaElementInMainDoc in filteredTerminalCustomSchemes)
            {
                System.Xml.Schema.XmlSchema customSchemeSchema = XmlWithSchemaDocument.LoadCustomScheme(customSchemeSchemaElementInMainDoc, mainDoc.DBConnection, tempFolder);
                // A custom scheme that fails to load contributes no columns.
                if (customSchemeSchema != null)
                {
                    // The first item of the custom schema is taken to be its root element.
                    System.Xml.Schema.XmlSchemaElement customSchemeSchemaElement = (System.Xml.Schema.XmlSchemaElement)customSchemeSchema.Items[0];
                    // The custom schema is searched for the same two report attributes as the main
                    // schema, starting from its own root element. UniqueList again keeps an
                    // element that carries both attributes to one entry.
                    UniqueList<System.Xml.Schema.XmlSchemaElement> reportSchemes = new UniqueList<System.Xml.Schema.XmlSchemaElement>(XmlWithSchemaDocument.GetSchemaWithSchemaAttribute(customSchemeSchemaElement, "Lanlara:AddToReport", true));
                    reportSchemes.AddRange(XmlWithSchemaDocument.GetSchemaWithSchemaAttribute(customSchemeSchemaElement, "Lanlara:AddToReportIf", true));
                    // A custom scheme whose schema marks no report fields adds no columns and is
                    // skipped during fill.
                    if (reportSchemes.Count > 0)
                    {
                        // Links the field in the main schema, used to find each terminal's
                        // parameter node by name, with the loaded schema, used to parse that node,
                        // and with the report fields, used to build columns and pick values.
                        CustomSchemeParameterInfo param = new CustomSchemeParameterInfo()
                        {
                            schemaElementInMainDoc = customSchemeSchemaElementInMainDoc,
                            customSchema = customSchemeSchema,
                            reportNodesSchemas = reportSchemes
                        };
                        // The order of entries here fixes both the order of the custom-scheme
                        // column groups and the order in which FillHelper appends their values.
                        this.customSchemasForProcess.Add(param);
                    }
                }
            }



            //Processes "Lanlara:AddToReport" schemas for datatable for grid view
            if (this.reportNodesSchemas.Count > 0)
            {
                // These columns follow the 27 designer columns. Their order has to match the order
                // of the values that FillHelperHelper returns for this.reportNodesSchemas.
                foreach (System.Xml.Schema.XmlSchemaElement schema in this.reportNodesSchemas)
                {
                    // FillHelperHelper keys each value by the caption from this same call, so a
                    // header and its value come from one source.
                    string caption = XmlWithSchemaDocument.GetCaption(schema, false);

                    //Creates new column in data table
                    System.Data.DataColumn dc = new System.Data.DataColumn() { Caption = caption, ColumnName = XmlWithSchemaDocument.GetFullNodePath(schema) };
                    // The column name is the full node path, so two fields that have the same
                    // caption still get distinct column names.
                    terminalsReportDataTable.Columns.Add(dc);

                    //Creates new column in dataGridView
                    System.Windows.Forms.DataGridViewTextBoxColumn dgvcol = new System.Windows.Forms.DataGridViewTextBoxColumn() { DataPropertyName = XmlWithSchemaDocument.GetFullNodePath(schema), HeaderText = caption, Name = XmlWithSchemaDocument.GetFullNodePath(schema), ReadOnly = true };
                    // The grid binds the column to the data-table column through DataPropertyName,
                    // which is the full node path. The caption is used only as the header text.
                    this.terminalsReportDataGridView.Columns.Add(dgvcol);
                }
            }

            // Custom-scheme columns come after the main report columns, one group per scheme, in
            // the order of customSchemasForProcess.
            if (this.customSchemasForProcess.Count > 0)
            {
                foreach (CustomSchemeParameterInfo schemaInfo in this.customSchemasForProcess)
                {
                    foreach (System.Xml.Schema.XmlSchemaElement schema in schemaInfo.reportNodesSchemas)
                    {
                        // Same steps as for the main report fields, but over the report fields of
                        // one custom scheme.
                        string caption = XmlWithSchemaDocument.GetCaption(schema, false);

                        //Creates new column in data table
                        System.Data.DataColumn dc = new System.Data.DataColumn() { Caption = caption, ColumnName = XmlWithSchemaDocument.GetFullNodePath(schema) };
                        // DataTable column names must be unique, and adding a name that is already
                        // present throws. The full node path is used as the name here as well.
                        terminalsReportDataTable.Columns.Add(dc);

                        //Creates new column in dataGridView
                        System.Windows.Forms.DataGridViewTextBoxColumn dgvcol = new System.Windows.Forms.DataGridViewTextBoxColumn() { DataPropertyName = XmlWithSchemaDocument.GetFullNodePath(schema), HeaderText = caption, Name = XmlWithSchemaDocument.GetFullNodePath(schema), ReadOnly = true };
                        // Added in the same loop as the data-table column, so the grid and the
                        // table gain custom columns in the same order.
                        this.terminalsReportDataGridView.Columns.Add(dgvcol);
                    }
                }
            }

            //Creates XML column with default parameters
            {
                //Creates new column in data table
                System.Data.DataColumn dc = new System.Data.DataColumn() { Caption = "xmlColumn", ColumnName = "xmlColumn" };
                // The XML column must stay last. ExportHelper reads the terminal XML from the
                // final cell, and logsDataGridView_Resize leaves the last column out when it sizes
                // widths.
                this.terminalsReportDataTable.Columns.Add(dc);

                //Creates new column in dataGridView
                System.Windows.Forms.DataGridViewTextBoxColumn dgvcol = new System.Windows.Forms.DataGridViewTextBoxColumn() { DataPropertyName = "xmlColumn", HeaderText = "xmlColumn", Name = "xmlColumn", ReadOnly = true, Visible = false };
                // Visible is false, so the XML text stays out of view. It still travels with each
                // row into the selected-rows export.
                this.terminalsReportDataGridView.Columns.Add(dgvcol);
            }

            // Both navigator events are wired only after every column exists. The page event
            // reloads the grid, and the filter event rebuilds the identity filter.
            nodePageNavigator.OnPageValueChanged += nodePageNavigator_OnPageValueChanged;
            nodePageNavigator.OnApplyFilterButtonClicked += nodePageNavigator_OnApplyFilterButtonClicked;

            // The caption of the identity field is shown as a hint next to the navigator's filter
            // box.
            string identityPath = application.Document.GetSchemaAttributeInternal(terminalNodeSchema, "Lanlara:Identity");
            // A schema without a Lanlara:Identity attribute leaves the navigator's prompt addition
            // at its empty designer value.
            if (identityPath != null)
            {
                var identitySchemaElement = XmlWithSchemaDocument.GetSchemaChildByName(terminalNodeSchema, identityPath);
                if (identitySchemaElement != null)
                {
                    nodePageNavigator.PromptAddition = XmlWithSchemaDocument.GetCaption(identitySchemaElement, false);
                }
            }

            findTextBox.Prompt = Messages.Get("InputSearchString");
            findTextBox.Text = "";
            // The CSV box is filled from the saved delimiter. csvDelimiterTextBox_Leave writes a
            // new value back, and both export paths pass the box's text, not the setting, to the
            // CSV saver.
            this.csvDelimiterTextBox.Text = BelveLixPluginSettings.TerminalReportCSVDelimiter;
            // Called once by hand so the columns added above get even widths before the first
            // resize event arrives.
            logsDataGridView_Resize(null, null);

            // The total shown in the title counts records within the current date range. The
            // paging decision below counts all records.
            this.totalRecordsSize = mainDoc.DBConnection.GetNumberOfRecords(terminalsDictionaryName, from, to, null, null, false, false);
            // Paging turns on only when the dictionary holds more records than one page. In the
            // constructor this does not check for MS Access, while applyFilterButton_Click does.
            nodePageActive = mainDoc.DBConnection.GetNumberOfRecords(terminalsDictionaryName) > numberOfRecordsForCache;
            // No rows are loaded here. The grid stays empty until Apply, a page change, an
            // identity filter or a batch run calls LoadAndFill. The navigator's MaxPage also keeps
            // its designer value until SetMaxPage is called in one of those handlers.
            this.Text = string.Format("{0} - {1}: {2}", Messages.Get("TerminalsReportDialog_BRAVADOR"), Messages.Get("TotalNodes"), this.totalRecordsSize);

            // With paging on, the in-grid search would only see the current page, so the search
            // panel is taken out of the layout.
            if (nodePageActive)
            {
                nExplorerBar1.Controls.Remove(searchExpander);
            }

            // When the host window is hidden the dialog is made invisible too, so a command-line
            // run shows no UI.
            if (application.Window.HideWindow)
            {
                this.Opacity = 0;
                this.WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Applies the command-line switches to the dialog's controls and settings. When any report
        /// switch is present it loads the data, exports, and closes the dialog.
        /// </summary>
        private void ProcessCmdLine()
        {
            // All recognised switches are collected and applied before any load or export starts,
            // so the order in which they appear does not change which settings the export sees.
            List<CommandArgument> reportArgs = new List<CommandArgument>();
            string[] args = Environment.GetCommandLineArgs();
            // With only the program path there are no switches. The list stays empty, and the
            // dialog remains interactive.
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    // Arguments that are not report switches are dropped here, so passing only
                    // /testreport does not start an export.
                    CommandArgument arg = new CommandArgument(args[i]);
                    if (arg.CommandType != CommandArgument.CommandArgumentType.Unknown)
                    {
                        reportArgs.Add(arg);
                    }
                }
            }

            // Stays null when no filter switch is given. An empty filter parameter is treated the
            // same way below, and the date-filtered load runs instead.
            string filterValue = null;
            for (int i = 0; i < reportArgs.Count; i++)
            {
                var arg = reportArgs[i];
                // Each switch is logged with its type and parameter before it is applied. The
                // parameter is null for the auto report switch.
                Log.Write(string.Format(Messages.Get("ProcessingCommandArgument"), arg.CommandType, arg.CommandParameter), Log.LogLevel.Info);
                switch (arg.CommandType)
                {
                    case CommandArgument.CommandArgumentType.TerminalsReport_FromDate:
                        {
                            DateTime fromDate;
                            // A date that cannot be parsed is ignored, and the picker keeps its
                            // current value.
                            if (Util.TryParseDateTime(arg.CommandParameter, out fromDate))
                            {
                                // Only the picker is set here. The date takes effect when
                                // applyFilterButton_Click or the identity filter reads the
                                // pickers, later in this method.
                                startFilterDateTimePicker.Value = fromDate;
                                startFilterDateTimePicker.Checked = true;
                            }
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_ToDate:
                        {
                            DateTime toDate;
                            if (Util.TryParseDateTime(arg.CommandParameter, out toDate))
                            {
                                endFilterDateTimePicker.Value = toDate;
                                endFilterDateTimePicker.Checked = true;
                            }
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_FilterValue:
                        {
                            // Only the last filter switch counts. It is applied after all the
                            // other switches, so the date pickers are already set when it runs.
                            filterValue = arg.CommandParameter;
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_ReportFileFormat:
                        {
                            // An unknown format name leaves the designer default in place, which
                            // is PDF.
                            if (arg.CommandParameter.Equals("pdf", StringComparison.OrdinalIgnoreCase))
                            {
                                pdfRadioButton.Checked = true;
                            }
                            else if (arg.CommandParameter.Equals("excel", StringComparison.OrdinalIgnoreCase))
                            {
                                excelRadioButton.Checked = true;
                            }
                            else if (arg.CommandParameter.Equals("text", StringComparison.OrdinalIgnoreCase))
                            {
                                textRadioButton.Checked = true;
                            }
                            else if (arg.CommandParameter.Equals("printer", StringComparison.OrdinalIgnoreCase))
                            {
                                printerRadioButton.Checked = true;
                            }
                            else if (arg.CommandParameter.Equals("xml", StringComparison.OrdinalIgnoreCase))
                            {
                                xmlRadioButton.Checked = true;
                            }
                            else if (arg.CommandParameter.Equals("word", StringComparison.OrdinalIgnoreCase))
                            {
                                wordRadioButton.Checked = true;
                            }
                            else if (arg.CommandParameter.Equals("csv", StringComparison.OrdinalIgnoreCase))
                            {
                                csvRadioButton.Checked = true;
                            }
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_Columns:
                        {
                            // "all" builds the column list from every known column key, both fixed
                            // and added, joined with ';'.
                            if (arg.CommandParameter.Equals("all", StringComparison.OrdinalIgnoreCase))
                            {
                                // These maps are keyed by column key. ExportHelper builds the same
                                // two maps, so every key written here resolves there.
                                var reportColumns = TerminalsReport.GetColumns();
                                var reportAddedColumns = TerminalsReport.GetAddedColumns(this.reportNodesSchemas);
                                foreach (var schemaInfo in this.customSchemasForProcess)
                                {
                                    // Custom-scheme report fields are merged into the added-column
                                    // map, so "all" covers them as well.
                                    Util.AddRange(reportAddedColumns, TerminalsReport.GetAddedColumns(schemaInfo.reportNodesSchemas));
                                }
                                // UniqueList keeps a key once, even if it appears among both the
                                // fixed and the added keys.
                                UniqueList<string> columns = new UniqueList<string>(reportColumns.Count + reportAddedColumns.Count);
                                foreach (string key in reportColumns.Keys)
                                {
                                    columns.Add(key);
                                }
                                foreach (string key in reportAddedColumns.Keys)
                                {
                                    columns.Add(key);
                                }

                                StringBuilder cb = new StringBuilder();
                                foreach (string col in columns)
                                {
                                    // Each key gets a trailing ';', so splitting the string later
                                    // gives an empty last entry. That entry matches no column and
                                    // is skipped.
                                    cb.Append(col + ";");
                                }

                                // Stored in the plugin settings, where the silent branch of
                                // ExportHelper reads it back and splits it on ';'.
                                BelveLixPluginSettings.TerminalReportColumns = cb.ToString();
                                // continue goes straight to the next argument, so the literal
                                // "all" below is never stored as the column list.
                                continue;
                            }
                            // Expected to be a ';'-separated list of column keys, the same form
                            // ExportHelper splits in silent mode.
                            BelveLixPluginSettings.TerminalReportColumns = arg.CommandParameter;
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_AutoReport:
                        {
                            // Ticking the box also fires
                            // parametersAutoReportCheckBox_CheckedChanged, which disables the
                            // filter panel. ExportHelper then takes the auto report branch and
                            // ignores the selected columns and rows.
                            parametersAutoReportCheckBox.Checked = true;
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_FileName:
                        {
                            // Open on each saver, and every TerminalsReportAuto save method, take
                            // the output path from this setting.
                            BelveLixPluginSettings.TerminalReportFile = arg.CommandParameter;
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_CSVDelimiter:
                        {
                            BelveLixPluginSettings.TerminalReportCSVDelimiter = arg.CommandParameter;
                            break;
                        }
                    case CommandArgument.CommandArgumentType.TerminalsReport_MultinodeDelimiter:
                        {
                            // FillHelper and FillHelperHelper use this delimiter to join
                            // multi-valued fields and to trim them, so it applies to the load that
                            // follows in this method.
                            BelveLixPluginSettings.TerminalReportMultinodeDelimiter = arg.CommandParameter;
                            break;
                        }
                }
            }

            // Any recognised switch makes this a batch run: load, export silently, then close the
            // form.
            if (reportArgs.Count > 0)
            {
                // A filter value loads only matching terminals by identity. Without one, the
                // normal date-filtered load runs.
                if (!string.IsNullOrEmpty(filterValue))
                {
                    // The identity filter handler reads the date pickers itself, so any date
                    // switches applied above also narrow the matched ids.
                    nodePageNavigator_OnApplyFilterButtonClicked(filterValue);
                }
                else
                {
                    // With null arguments the handler reads the page size, the dates and the
                    // paging state from the controls, just as a button click would.
                    applyFilterButton_Click(null, null);
                }
                // silent=true skips the column dialog and message boxes and takes the columns from
                // the settings.
                this.ExportHelper(true);
                this.Close();
            }
        }

        /// <summary>
        /// Loads the current page, or all records when paging is off, into a new document and
        /// refills the grid. Errors are logged and not shown.
        /// </summary>
        private void LoadAndFill()
        {
            // A new progress object is made for each load. The progress dialog is attached only
            // when the host window is visible, but job start and stop are reported in both cases.
            ProgressIndication progress = new ProgressIndication();
            try
            {
                var progressDlg = new ProgressDialog(true);
                if (!this.appl.Window.HideWindow)
                {
                    progressDlg.Display(progress, Messages.Get("LoadingFromDatabase"));
                }
                progress.Progress_JobStarted(Messages.Get("LoadingFromDatabase"));
                // The cursor is set back to the default in the finally block, whether the load
                // succeeds or not.
                this.Cursor = Cursors.WaitCursor;

                // With paging on, a negative current page means there is nothing to show, so the
                // grid is just cleared.
                if ((this.nodePageActive && this.nodePageNavigator.CurrentPage >= 0) || !nodePageActive)
                {
                    // Memory is cleared before a new document is built, because each load makes a
                    // full in-memory copy of the dictionaries.
                    Util.ClearMem(true);
                    // Passes the dialog's from/to range, the navigator's current page, the paging
                    // flag and the current identity-filter slice. With paging off,
                    // LoadDocumentHelper does not use the page number.
                    XmlWithSchemaDocument document = LoadDocumentHelper(mainDoc.Schema, from, to, this.nodePageNavigator.CurrentPage, this.nodePageActive, this.filterNodePage, progress, Guid.Empty);
                    // Fill clears the table before it adds rows, so rows from the previous page
                    // never mix with the new ones.
                    Fill(document, progress);
                }
                else
                {
                    this.terminalsReportDataTable.Rows.Clear();
                }
            }
            catch (Exception exc)
            {
                // A failure while the document is built leaves the previous rows in place, because
                // Fill has not yet cleared the table.
                Log.Write(exc);
            }
            finally
            {
                this.Cursor = Cursors.Default;
                // This runs even if the load fails, so the progress dialog never stays open.
                progress.Progress_JobStopped();
            }
        }

        /// <summary>
        /// Builds a separate document that holds the terminal dictionary, which is paged or
        /// filtered, plus the dictionaries its fields point to. With paging on, the referenced
        /// dictionaries are loaded only for the records that the loaded terminals refer to, which
        /// keeps each page small.
        /// </summary>
        private XmlWithSchemaDocument LoadDocumentHelper(System.Xml.Schema.XmlSchema schema, DateTime? fromDate, DateTime? toDate, Int32 currentPage, bool pageActive, List<CAnchor> filter, ProgressIndication progress, Guid jobId)
        {
            // Anchor references are left unexpanded during loading. ProcessAnchorReferencesInXml
            // resolves them at the end, once every dictionary is present.
            var document = new XmlWithSchemaDocument(schema, true, false, this.appl.ConfigManagerSecurityInstance, mainDoc.DBConnection) { ExpandAnchorRefs = false };
            // One dictionary node per preset in the new document. LoadHelper skips any of them
            // that is null, so a preset that does not resolve adds no records.
            XmlNodeCM terminalPresetNode = document.GetNode(terminalPreset);
            XmlNodeCM logPresetNode = document.GetNode(logPreset);
            XmlNodeCM possessorPresetNode = document.GetNode(possessorPreset);
            XmlNodeCM terminalProfilePresetNode = document.GetNode(terminalProfilePreset);
            XmlNodeCM acquiringPresetNode = document.GetNode(acquiringPreset);
            XmlNodeCM installationPresetNode = document.GetNode(installationPreset);
            XmlNodeCM picturesGroupsPresetNode = document.GetNode(picturesGroupsPreset);
            XmlNodeCM currencyPresetNode = document.GetNode(currencyPreset);
            XmlNodeCM goodsPresetNode = document.GetNode(goodsPreset);
            XmlNodeCM commonPresetNode = document.GetNode(commonPreset);
            XmlNodeCM paymentSystemPresetNode = document.GetNode(paymentSystemPreset);
            XmlNodeCM communicationPresetNode = document.GetNode(communicationPreset);
            // Records which dictionaries this document already holds. It is local, so every page
            // document starts with none loaded, and later loads of the same dictionary are
            // skipped.
            UniqueList<XmlNodeCM> loadedDictionaries = new UniqueList<XmlNodeCM>();

            string taskName = string.Format(Messages.Get("LoadingDictionary"), XmlWithSchemaDocument.GetNodeUICaption(terminalPresetNode, document.GetSchemaElement(terminalPresetNode), false, null));
            // The page number in the task caption helps tell the pages apart during a multi-page
            // export.
            if (pageActive)
            {
                taskName += string.Format(" ({0} {1})", Messages.Get("NodePage"), currentPage);
            }
            progress.Progress_TaskStarted(taskName, 0, false, jobId);
            progress.Progress_Step(jobId);

            // The plugin parameters come from the terminal schema. Only the configured
            // software-name path is used here, to find which installation records the page needs.
            var pluginInfo = new Models.PluginParametersInfo();
            BRAVADORHelpers.ParsePluginParameters(this.terminalNodeSchema, pluginInfo);

            if (pageActive)
            {
                // A filter is a list of record ids that has already been cut to one page, so the
                // page number is not passed here.
                if (filter != null)
                {
                    document.LoadDictionaryByFilterFromDB(terminalPresetNode, filter, true, true, false);
                }
                else
                {
                    // numberOfRecordsForCache is passed as the page size. applyFilterButton_Click
                    // passes the same value to SetMaxPage, so page numbers here match the
                    // navigator's page count.
                    document.LoadDictionaryFromDB(terminalPresetNode, fromDate, toDate, null, currentPage, numberOfRecordsForCache, true, true, document.DictionarySort, false);
                }

                // Each reference list gathers the anchors used by the loaded terminals only. The
                // dictionaries below are then loaded for exactly those records.
                List<CAnchor> possessors = LoadHelperGetReferences(terminalPresetNode, dictPossessorRefName, progress, jobId);
                List<CAnchor> terminalProfiles = LoadHelperGetReferences(terminalPresetNode, dictTerminalProfileRefName, progress, jobId);
                List<CAnchor> logs = LoadHelperGetReferences(terminalPresetNode, dictLogName, progress, jobId);
                List<CAnchor> acquirings = LoadHelperGetReferences(terminalPresetNode, dictAcquiringRefName, progress, jobId);
                List<CAnchor> pictureGroups = LoadHelperGetReferences(terminalPresetNode, dictPictureGroupsRefName, progress, jobId);
                // The software-name path ends in a field name. Dropping the last segment leaves
                // the node that holds the reference. For example, "A/B/Name" becomes "A/B", and a
                // path without '/' stays as it is.
                int pathToInstalledSoftNameLastSlashIndex = pluginInfo.pathToInstalledSoftName.LastIndexOf('/');
                string InstalledSoftNamePathWithoutFilename = pathToInstalledSoftNameLastSlashIndex != -1 ? pluginInfo.pathToInstalledSoftName.Substring(0, pathToInstalledSoftNameLastSlashIndex) : pluginInfo.pathToInstalledSoftName;
                List<CAnchor> installSoftware = new List<CAnchor>();
                // Walks only the terminals just loaded for this page, so installation records are
                // loaded only for software that those terminals refer to.
                for (XmlNodeCM terminalNode = terminalPresetNode.FirstChild; terminalNode != null; terminalNode = terminalNode.NextSibling)
                {
                    XmlNodeCM pathToInstalledSoftNameNode = XmlWithSchemaDocument.GetNode(terminalNode, InstalledSoftNamePathWithoutFilename);
                    if (pathToInstalledSoftNameNode != null)
                    {
                        // An empty anchor means the node holds no reference, so it is left out of
                        // the list.
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(pathToInstalledSoftNameNode, true);
                        if (!anchor.IsEmpty())
                        {
                            installSoftware.Add(anchor);
                        }
                    }
                }

                // Every reference list was gathered from the terminal dictionary before this first
                // call. The order of the LoadHelper calls therefore does not change which records
                // are loaded.
                LoadHelper(document, logPresetNode, logs, loadedDictionaries, progress, jobId);
                LoadHelper(document, possessorPresetNode, possessors, loadedDictionaries, progress, jobId);
                LoadHelper(document, terminalProfilePresetNode, terminalProfiles, loadedDictionaries, progress, jobId);
                LoadHelper(document, acquiringPresetNode, acquirings, loadedDictionaries, progress, jobId);
                // Dictionaries passed a null list are loaded in full, because no per-terminal
                // reference is collected for them.
                LoadHelper(document, paymentSystemPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, communicationPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, picturesGroupsPresetNode, pictureGroups, loadedDictionaries, progress, jobId);
                LoadHelper(document, installationPresetNode, installSoftware, loadedDictionaries, progress, jobId);
                LoadHelper(document, currencyPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, goodsPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, commonPresetNode, null, loadedDictionaries, progress, jobId);

                // Runs after the fixed dictionaries. Any dictionary already loaded above is
                // skipped through loadedDictionaries.
                LoadAddedToReportDictionaries(document, loadedDictionaries, progress, jobId);
            }
            else
            {
                // Without paging, every dictionary is loaded in full, and only the terminal list
                // may be narrowed by a filter.
                if (filter != null)
                {
                    document.LoadDictionaryByFilterFromDB(terminalPresetNode, filter, true, true, false);
                }
                else
                {
                    // Passes no dates and zero page values, the same arguments LoadHelper uses for
                    // a full load. In this mode the date range is applied row by row in
                    // FillHelper.
                    document.LoadDictionaryFromDB(terminalPresetNode, null, null, null, 0, 0, true, true, document.DictionarySort, false);
                }

                LoadHelper(document, logPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, possessorPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, terminalProfilePresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, acquiringPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, paymentSystemPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, communicationPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, picturesGroupsPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, installationPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, currencyPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, goodsPresetNode, null, loadedDictionaries, progress, jobId);
                LoadHelper(document, commonPresetNode, null, loadedDictionaries, progress, jobId);

                LoadAddedToReportDictionaries(document, loadedDictionaries, progress, jobId);
            }
            // The order matters. Anchors must be indexed before enumerations and external values
            // are processed, and references can only be resolved at the very end, once every
            // record they point to is loaded.
            document.ProcessAnchors();
            document.ProcessEnumerations();
            document.ProcessExternalEditingValues(document.Xml.DocumentElement, true);
            document.ProcessAnchorReferencesInXml(false);
            // The caller owns the returned document. ExportAllHelperHelper closes each page
            // document after its rows are saved.
            return document;
        }

        /// <summary>
        /// Collects the non-empty record anchors that the nodes at the given schema path point to.
        /// The list may repeat an anchor when several terminals share one record.
        /// </summary>
        private List<CAnchor> LoadHelperGetReferences(XmlNodeCM terminalPresetNode, string anchorRef, ProgressIndication progress, Guid jobId)
        {
            // The path begins with the terminal element name and is matched below the terminal
            // dictionary node, so one call covers every terminal loaded for the page.
            var refs = XmlWithSchemaDocument.GetNodesBySchemaPath(terminalPresetNode, anchorRef);
            List<CAnchor> result = new List<CAnchor>();
            foreach (var @ref in refs)
            {
                // One progress step is taken for each reference node found, whether or not it
                // yields an anchor.
                progress.Progress_Step(jobId);
                var anchor = XmlWithSchemaDocument.GetRecordAnchorRef(@ref, true);
                if (!anchor.IsEmpty())
                {
                    result.Add(anchor);
                }
            }
            return result;
        }

        /// <summary>
        /// Loads one dictionary at most once per document. A null dictionary is ignored. A null
        /// record list loads the whole dictionary, and a list loads only those records.
        /// </summary>
        private void LoadHelper(XmlWithSchemaDocument document, XmlNodeCM dictionary, List<CAnchor> records, UniqueList<XmlNodeCM> loadedDictionaries, ProgressIndication progress, Guid jobId)
        {
            if (dictionary != null && !loadedDictionaries.Contains(dictionary))
            {
                progress.Progress_TaskStarted(string.Format(Messages.Get("ProcessingNode"), XmlWithSchemaDocument.GetNodeUICaption(dictionary, document.GetSchemaElement(dictionary), false, null)), 0, false, jobId);
                progress.Progress_Step(jobId);
                if (records != null)
                {
                    // An empty list still takes this filtered branch and not the full load.
                    document.LoadDictionaryByFilterFromDB(dictionary, records, true, true, false);
                }
                else
                {
                    document.LoadDictionaryFromDB(dictionary, null, null, null, 0, 0, true, true, document.DictionarySort, false);
                }
                // The dictionary is marked only after the load call returns. If that call throws,
                // the dictionary stays unmarked and the exception reaches the caller.
                loadedDictionaries.Add(dictionary);
            }
        }

        /// <summary>
        /// Makes sure every dictionary named by the AnchorRef of a report field is loaded, so that
        /// FillHelperHelper can resolve the field's value through its identity node.
        /// </summary>
        private void LoadAddedToReportDictionaries(XmlWithSchemaDocument document, UniqueList<XmlNodeCM> loadedDictionaries, ProgressIndication progress, Guid jobId)
        {
            //Выбираем словари, которые надо подгрузить из БД (задаются с помощью атрибута Lanlara:AnchorRef у полей, которые добавляются в отчет (Lanlara:AddToReport))
            foreach (System.Xml.Schema.XmlSchemaElement reportNodesSchemas in this.reportNodesSchemas)
            {
                // Only the main report fields are scanned. Custom-scheme report fields do not
                // bring their AnchorRef dictionaries in through this method.
                string anchorRef = XmlWithSchemaDocument.GetSchemaAttribute(reportNodesSchemas, "Lanlara:AnchorRef", null);
                if (!string.IsNullOrEmpty(anchorRef))
                {
                    // The AnchorRef path is matched from the document root, so a dictionary that
                    // already holds records is found through its first match.
                    var anchorRefDictionaries = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml.DocumentElement, anchorRef);
                    XmlNodeCM anchorRefDictionary = null;
                    // If the path matches no node yet, the dictionary is found by the name of the
                    // second path segment among the root's children. For example, a path that
                    // starts "/X/..." splits to "", "X", ..., so "X" is used.
                    if (anchorRefDictionaries.Count == 0)
                    {
                        string[] anchorRefParts = anchorRef.Split('/', '\\');
                        if (anchorRefParts.Length > 1)
                        {
                            // A relative path is read the same way: for "A/B", index 1 is "B", so
                            // "B" is looked up as a child of the root.
                            anchorRefDictionary = XmlWithSchemaDocument.GetImmediateChildByName(document.Xml.DocumentElement, anchorRefParts[1]);
                        }
                    }
                    else
                    {
                        // Only the first match decides which dictionary is loaded.
                        anchorRefDictionary = XmlWithSchemaDocument.GetDictionaryForNode(anchorRefDictionaries[0]);
                    }
                    // LoadHelper ignores a null result, so a field whose dictionary cannot be
                    // found simply shows its raw value.
                    LoadHelper(document, anchorRefDictionary, null, loadedDictionaries, progress, jobId);
                }
            }
        }

        /// <summary>
        /// Turns every terminal node in the document into one report row. The row's date is taken
        /// from the record anchor, and only rows whose date falls within fromDate..toDate are kept.
        /// Null bounds mean the range is open on that side.
        /// </summary>
        private List<TerminalsReport.TerminalInfo> FillHelper(XmlWithSchemaDocument document, DateTime? fromDate, DateTime? toDate, ProgressIndication progress, Guid jobId)
        {
            // The terminal dictionary of the given document. It holds only the page or filter
            // slice that LoadDocumentHelper loaded.
            var terminalPresetNode = document.GetNode(terminalPreset);
            // The capacity is the number of terminal nodes. Rows outside the date range make the
            // returned list shorter.
            var reportList = new List<TerminalsReport.TerminalInfo>(terminalPresetNode.ChildNodes.Count);
            var pluginInfo = new Models.PluginParametersInfo();
            BRAVADORHelpers.ParsePluginParameters(this.terminalNodeSchema, pluginInfo);

            // Counts every terminal visited, including those dropped by the date check. It is used
            // only for progress.
            int index = 0;
            for (XmlNodeCM terminalNode = terminalPresetNode.FirstChild; terminalNode != null; terminalNode = terminalNode.NextSibling)
            {
                XmlNodeCM logNode = XmlWithSchemaDocument.GetChildByName(terminalNode, logName);
                XmlNodeCM terminalIdNode = XmlWithSchemaDocument.GetChildByName(terminalNode, terminalIdName);
                XmlNodeCM serialNode = XmlWithSchemaDocument.GetChildByName(terminalNode, serialNumberName);
                XmlNodeCM addressNode = XmlWithSchemaDocument.GetChildByName(terminalNode, addressName);
                // Each reference path gives one node through GetNode. The TID, MID and port loops
                // below walk every match instead.
                XmlNodeCM possessorRefNode = XmlWithSchemaDocument.GetNode(terminalNode, possessorRefName);
                XmlNodeCM terminalRefNode = XmlWithSchemaDocument.GetNode(terminalNode, terminalProfileRefName);
                XmlNodeCM terminalAcquiringNode = XmlWithSchemaDocument.GetNode(terminalNode, terminalAcquiringRefName);
                XmlNodeCM modelNode = XmlWithSchemaDocument.GetChildByName(terminalNode, modelName);
                //Get the Name in the selected image group
                XmlNodeCM picturesGroupNode = XmlWithSchemaDocument.GetNode(terminalNode, pictureGroupRef);
                XmlNodeCM authHostPortNode = XmlWithSchemaDocument.GetNode(terminalNode, authHostPortName);
                XmlNodeCM smartSaleNode = XmlWithSchemaDocument.GetNode(terminalNode, smartSaleName);
                //Get the Name of the update's combine function(s)
                XmlNodeCM combineFunctionsNode = XmlWithSchemaDocument.GetNode(terminalNode, combineFunctionsName);
                // Worked out for every terminal, even though it depends only on the plugin
                // parameters. See the matching step in LoadDocumentHelper.
                int pathToInstalledSoftNameLastSlashIndex = pluginInfo.pathToInstalledSoftName.LastIndexOf('/');
                string InstalledSoftNamePathWithoutFilename = pathToInstalledSoftNameLastSlashIndex != -1 ? pluginInfo.pathToInstalledSoftName.Substring(0, pathToInstalledSoftNameLastSlashIndex) : pluginInfo.pathToInstalledSoftName;
                XmlNodeCM pathToInstalledSoftNameNode = XmlWithSchemaDocument.GetNode(terminalNode, InstalledSoftNamePathWithoutFilename);

                // Each date comes from the referenced log record, not from the terminal, so a
                // terminal without a log reference gets empty strings in these columns.
                XmlNodeCM creationDateNode = GetRefNodeFromDictionary(document, logNode, creationDateName);
                XmlNodeCM loadingDateNode = GetRefNodeFromDictionary(document, logNode, loadedDateName);
                XmlNodeCM changingDateNode = GetRefNodeFromDictionary(document, logNode, changedDateName);
                XmlNodeCM publishingDateNode = GetRefNodeFromDictionary(document, logNode, publishedDateName);
                // Name children of referenced records. They are found only when LoadDocumentHelper
                // loaded the matching records into this document, and otherwise the column is
                // empty.
                XmlNodeCM possessorNode = GetRefNodeFromDictionary(document, possessorRefNode, possessorName);
                XmlNodeCM terminalProfileNode = GetRefNodeFromDictionary(document, terminalRefNode, terminalProfileName);
                XmlNodeCM acquiringNode = GetRefNodeFromDictionary(document, terminalAcquiringNode, acquiringNameName);
                XmlNodeCM pictureGroupNode = GetRefNodeFromDictionary(document, picturesGroupNode, pictureGroupName);

                //Get the TID
                //Template for the search tags TID
                List<XmlNodeCM> tidNode = XmlWithSchemaDocument.GetNodesBySchemaPath(terminalNode, tidName);
                // Values from several registered terminals are joined with the multinode
                // delimiter, and the trailing delimiter is trimmed.
                string tid = "";
                foreach (XmlNodeCM registeredTerminal in tidNode)
                {
                    XmlNodeCM tidSubNode = XmlWithSchemaDocument.GetChildByName(registeredTerminal, tidSubName);
                    if (tidSubNode != null)
                    {
                        // For example, with the delimiter "," and the TIDs "A1" and "B2", this
                        // builds "A1,B2," and the trim below leaves "A1,B2".
                        tid += tidSubNode.InnerText + BelveLixPluginSettings.TerminalReportMultinodeDelimiter;
                    }
                }
                // TrimEnd treats the delimiter as a set of characters. A value that itself ends in
                // one of those characters loses it too.
                tid = tid.TrimEnd(BelveLixPluginSettings.TerminalReportMultinodeDelimiter.ToCharArray());

                //Get the MID
                string mid = "";
                // The MID values come from the possessor's payment system registrations, not from
                // the terminal node itself.
                if (possessorRefNode != null)
                {
                    // The registrations container is a child of the possessor record, reached
                    // through the same reference as the Possessor column.
                    XmlNodeCM paymentSystemRegistrationsNode = GetRefNodeFromDictionary(document, possessorRefNode, paymentSystemsRegistrationsName);

                    if (paymentSystemRegistrationsNode != null)
                    {
                        var paymentSystemRegistrationNodes = XmlWithSchemaDocument.GetNodes(paymentSystemRegistrationsNode, paymentSystemsRegistrationName);
                        foreach (XmlNodeCM paymentSystemRegistration in paymentSystemRegistrationNodes)
                        {
                            XmlNodeCM paymentSystemRegistrationMIDSubNode = XmlWithSchemaDocument.GetChildByName(paymentSystemRegistration, midSubName);
                            if (paymentSystemRegistrationMIDSubNode != null)
                            {
                                mid += paymentSystemRegistrationMIDSubNode.InnerText + BelveLixPluginSettings.TerminalReportMultinodeDelimiter;
                            }
                        }
                        mid = mid.TrimEnd(BelveLixPluginSettings.TerminalReportMultinodeDelimiter.ToCharArray());
                    }
                }

                //Get the AcquiringAuthHostPorts
                string acquiringAuthHostPorts = "";
                // Ports from every acquiring reference are gathered into one string. The trim runs
                // once, after the last acquiring, so separators are kept only between values.
                var terminalAcquiringNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(terminalNode, terminalAcquiringRefName);
                // Each acquiring reference leads to its own record. A record without an
                // AuthorisationHost child adds no ports.
                foreach (XmlNodeCM terminalAcquiringNodeInfo in terminalAcquiringNodes)
                {
                    XmlNodeCM acquiringAuthHostNode = GetRefNodeFromDictionary(document, terminalAcquiringNodeInfo, acquiringAuthHostName);
                    if (acquiringAuthHostNode != null)
                    {
                        var acquiringAuthHostNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(acquiringAuthHostNode, acquiringAuthHostPortName);
                        foreach (XmlNodeCM nodeInfo in acquiringAuthHostNodes)
                        {
                            acquiringAuthHostPorts += nodeInfo.InnerText + BelveLixPluginSettings.TerminalReportMultinodeDelimiter;
                        }
                    }
                }
                acquiringAuthHostPorts = acquiringAuthHostPorts.TrimEnd(BelveLixPluginSettings.TerminalReportMultinodeDelimiter.ToCharArray());

                //Get date
                CAnchor terminalAnchor = XmlWithSchemaDocument.GetRecordAnchor(terminalNode);
                // The record anchor holds a tick count. For example, 630822816000000000 ticks is
                // 2000-01-01 00:00. This date, not the creation date field, is what the date range
                // is checked against.
                DateTime terminalDate = new DateTime(Convert.ToInt64(terminalAnchor.ToString()));

                // The licensed flag also comes from the log record, so it is empty when the
                // terminal has no log reference.
                XmlNodeCM licensedNode = GetRefNodeFromDictionary(document, logNode, licensedName);

                // These paths come from the plugin parameters. A path that matches nothing leaves
                // the node null and the column empty.
                XmlNodeCM pathToLoadSoftDateTimeNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginInfo.pathToLoadSoftDateTime);
                XmlNodeCM pathToSoftwareVersionNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginInfo.pathToSoftwareVersion);
                XmlNodeCM pathToOSVersionNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginInfo.pathToOSVersion);
                XmlNodeCM pathToCTLSVersionNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginInfo.pathToCTLSVersion);
                XmlNodeCM pathToEOSVersionNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginInfo.pathToEOSVersion);

                // The configured path may end in an attribute. If it does not resolve, the last
                // segment is looked up as a direct child of the terminal instead.
                if (pathToOSVersionNode == null) {
                    // For example, the path "A/B" splits into "A" and "B", and the fallback looks
                    // for a child "B" directly under the terminal. A path without '/' or '\' skips
                    // the fallback.
                    string[] pathToOSVersionWithoutAttr = pluginInfo.pathToOSVersion.Split('\\', '/');
                    if (pathToOSVersionWithoutAttr.Length > 1)
                    {
                        pathToOSVersionNode = XmlWithSchemaDocument.GetChildByName(terminalNode, pathToOSVersionWithoutAttr[pathToOSVersionWithoutAttr.Length - 1]);
                    }
                }

                if (pathToCTLSVersionNode == null)
                {
                    string[] pathToCTLSVersionWithoutAttr = pluginInfo.pathToCTLSVersion.Split('\\', '/');
                    if (pathToCTLSVersionWithoutAttr.Length > 1)
                    {
                        pathToCTLSVersionNode = XmlWithSchemaDocument.GetChildByName(terminalNode, pathToCTLSVersionWithoutAttr[pathToCTLSVersionWithoutAttr.Length - 1]);
                    }
                }

                // Same fallback as for the OS version: only the last path segment is tried as a
                // direct child.
                if (pathToEOSVersionNode == null)
                {
                    string[] pathToEOSVersionWithoutAttr = pluginInfo.pathToEOSVersion.Split('\\', '/');
                    if (pathToEOSVersionWithoutAttr.Length > 1)
                    {
                        pathToEOSVersionNode = XmlWithSchemaDocument.GetChildByName(terminalNode, pathToEOSVersionWithoutAttr[pathToEOSVersionWithoutAttr.Length - 1]);
                    }
                }

                XmlNodeCM pathToInstalledFlagNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginInfo.pathToInstalledFlag);
                // Only the first segment is kept. For "A/B/C" the lookup path becomes
                // "A/InstallName", and a path without '/' is used whole.
                string[] InstalledSoftNameSplitArray = pluginInfo.pathToInstalledSoftName.Split('/');
                // The installed-software name is first looked up under the top segment of the
                // configured path. If it is not found there, it is taken from the referenced
                // installation record.
                XmlNodeCM pathToInstalledSoftNameWithoutFilenameNode = XmlWithSchemaDocument.GetNode(terminalNode, InstalledSoftNameSplitArray[0] + "/" + softInstallName) ?? GetRefNodeFromDictionary(document, pathToInstalledSoftNameNode, softInstallName);

                // Read in every case. It may be set to null by the visibility check below.
                XmlNodeCM KKMportNode = XmlWithSchemaDocument.GetNode(terminalNode, kkmPortName);
                // The KKM port is blanked when its VisibleIf condition does not list the current
                // smart-sale value, so a hidden field is not reported. The check is a substring
                // test.
                if (smartSaleNode != null)
                {
                    System.Xml.Schema.XmlSchemaElement smartSaleSchemaElement = document.GetSchemaElement(smartSaleNode);
                    string smartSaleValue = XmlWithSchemaDocument.GetEnumerationValue(smartSaleNode.InnerText, smartSaleSchemaElement);
                    System.Xml.Schema.XmlSchemaElement KKMportSchemaElement = document.GetSchemaElement(KKMportNode);
                    string VisibleIfSWS = XmlWithSchemaDocument.GetSchemaAttribute(KKMportSchemaElement, "Lanlara:VisibleIf", string.Empty);
                    if (!string.IsNullOrEmpty(VisibleIfSWS) && !string.IsNullOrEmpty(smartSaleValue))
                    {
                        if (!VisibleIfSWS.Contains(smartSaleValue))
                        {
                            KKMportNode = null;
                        }
                    }
                }
                // The same visibility rule applies to the picture group: its name is blanked when
                // the group type is not listed in the VisibleIf of the reference.
                if (pictureGroupNode != null)
                {
                    // The group type is a separate child of the terminal from the group reference,
                    // and it decides whether the referenced name stays.
                    XmlNodeCM pictureGroupInfo = XmlWithSchemaDocument.GetNode(terminalNode, pictureGroupType);
                    System.Xml.Schema.XmlSchemaElement pictureGroupSchemaElement = document.GetSchemaElement(pictureGroupInfo);
                    string pictureGroupValue = XmlWithSchemaDocument.GetEnumerationValue(pictureGroupInfo.InnerText, pictureGroupSchemaElement);
                    System.Xml.Schema.XmlSchemaElement picturesGroupSchemaElement = document.GetSchemaElement(picturesGroupNode);
                    string VisibleIfPicture = XmlWithSchemaDocument.GetSchemaAttribute(picturesGroupSchemaElement, "Lanlara:VisibleIf", string.Empty);
                    if (!string.IsNullOrEmpty(VisibleIfPicture) && !string.IsNullOrEmpty(pictureGroupValue))
                    {
                        if (!VisibleIfPicture.Contains(pictureGroupValue))
                        {
                            pictureGroupNode = null;
                        }
                    }
                }

                // Values for the schema-driven columns, in the order of this.reportNodesSchemas.
                // The custom-scheme values are then appended in the order the columns were
                // created.
                var markedForReportColumns = FillHelperHelper(document, terminalNode, this.reportNodesSchemas);
                if (this.customSchemasForProcess.Count > 0)
                {
                    foreach (CustomSchemeParameterInfo schemaInfo in this.customSchemasForProcess)
                    {
                        // The parameter node is found by the element name of the custom-scheme
                        // field in the main schema.
                        XmlNodeCM customSchemeNode = XmlWithSchemaDocument.GetNode(terminalNode, schemaInfo.schemaElementInMainDoc.Name);
                        // Each terminal's custom scheme parameter is parsed into its own document,
                        // and the fields it marks are read from its children.
                        XmlWithSchemaDocument customDocument = document.LoadCustomSchemeParameter(customSchemeNode, schemaInfo.customSchema, this.tempFolder);
                        // The parsed parameter document has its own terminal preset node. Each
                        // child of that node is read with this scheme's report fields.
                        XmlNodeCM customSchemeShouldBeTerminalNode = customDocument.GetNode(terminalPreset);
                        for (XmlNodeCM customSchemeChildNodeInfo = customSchemeShouldBeTerminalNode.FirstChild; customSchemeChildNodeInfo != null; customSchemeChildNodeInfo = customSchemeChildNodeInfo.NextSibling)
                        {
                            // Gives one dictionary per child, and the dictionaries are merged into
                            // the row's values in child order.
                            var currentCustomDocData = FillHelperHelper(customDocument, customSchemeChildNodeInfo, schemaInfo.reportNodesSchemas);
                            Util.AddRange(markedForReportColumns, currentCustomDocData);
                        }
                    }
                }

                // Bounds are inclusive. The upper bound carries 23:59:59, so the whole end day is
                // included.
                if (fromDate == null || terminalDate >= fromDate)
                {
                    if (toDate == null || terminalDate <= toDate)
                    {
                        // Each missing node gives an empty value. The xml field holds the
                        // terminal's full XML only when the XML option is checked at the time the
                        // rows are built, and otherwise the hidden column gets null.
                        var terminal = new TerminalsReport.TerminalInfo
                        {
                            CreationDate = (creationDateNode != null) ? creationDateNode.InnerText : "",
                            TerminalId = (terminalIdNode != null) ? terminalIdNode.InnerText : "",
                            SerialNumber = (serialNode != null) ? serialNode.InnerText : "",
                            TerminalAddress = (addressNode != null) ? addressNode.InnerText : "",
                            Possessor = (possessorNode != null) ? possessorNode.InnerText : "",
                            TerminalModel = (modelNode != null) ? modelNode.InnerText : null,
                            TerminalPort = (authHostPortNode != null) ? authHostPortNode.InnerText : "",
                            SmartSale = (smartSaleNode != null) ? smartSaleNode.InnerText : "",
                            TID = tid,
                            MID = mid,
                            Licensed = (licensedNode != null) ? licensedNode.InnerText : "",
                            SoftVersion = (pathToSoftwareVersionNode != null) ? pathToSoftwareVersionNode.InnerText : "",
                            AcquiringAuthHostPorts = acquiringAuthHostPorts,
                            DateTimeChanging = (changingDateNode != null) ? changingDateNode.InnerText : "",
                            DateTimePublishing = (publishingDateNode != null) ? publishingDateNode.InnerText : "",
                            DateTimeLoading = (loadingDateNode != null) ? loadingDateNode.InnerText : "",
                            InstallSoftFlag = (pathToInstalledFlagNode != null) ? pathToInstalledFlagNode.InnerText : "",
                            InstallSoftName = (pathToInstalledSoftNameWithoutFilenameNode != null) ? pathToInstalledSoftNameWithoutFilenameNode.InnerText : "",
                            LoadingSoftDateTime = (pathToLoadSoftDateTimeNode != null) ? pathToLoadSoftDateTimeNode.InnerText : "",
                            TerminalProfile = (terminalProfileNode != null) ? terminalProfileNode.InnerText : "",
                            AcquiringName = (acquiringNode != null) ? acquiringNode.InnerText : "",
                            CombineFunctions = (combineFunctionsNode != null) ? combineFunctionsNode.InnerText : "",
                            ImageGroup = (pictureGroupNode != null) ? pictureGroupNode.InnerText : "",
                            TerminalPort2 = (KKMportNode != null) ? KKMportNode.InnerText : "",
                            OSVersion = (pathToOSVersionNode != null) ? pathToOSVersionNode.InnerText : "",
                            CTLSVersion = (pathToCTLSVersionNode != null) ? pathToCTLSVersionNode.InnerText : "",
                            EOSVersion = (pathToEOSVersionNode != null) ? pathToEOSVersionNode.InnerText : "",
                            MarkedForReportColumns = markedForReportColumns,
                            xml = (this.xmlRadioButton.Checked ? terminalNode.OuterXml : null)
                        };

                        reportList.Add(terminal);
                    }
                }

                // Progress is reported every 100 terminals to limit UI updates. Rows outside the
                // date range still count toward this.
                if ((++index) % 100 == 0)
                {
                    if (progress != null)
                    {
                        progress.Progress_Step(Messages.Get("FillDataForReport_BRAVADOR"), index, jobId);
                    }
                }
            }

            return reportList;
        }

        /// <summary>
        /// Returns one entry per report schema, keyed by caption, and always adds the key even when
        /// the terminal has no such node. The dictionary's order has to line up with the grid
        /// columns made from the same schema list.
        /// </summary>
        private static Dictionary<string, string> FillHelperHelper(XmlWithSchemaDocument document, XmlNodeCM terminal, UniqueList<System.Xml.Schema.XmlSchemaElement> reportSchemas)
        {
            // All marked nodes under the terminal are fetched once, then matched to each report
            // schema below.
            List<XmlNodeCM> markedForReportNodes = document.GetNodesWithSchemaAttribute(terminal, "Lanlara:AddToReport", true, true);
            markedForReportNodes.AddRange(document.GetNodesWithSchemaAttribute(terminal, "Lanlara:AddToReportIf", false, true));
            Dictionary<string, string> markedForReportColumns = new Dictionary<string, string>();
            foreach (System.Xml.Schema.XmlSchemaElement reportSchema in reportSchemas)
            {
                List<XmlNodeCM> nodesForCurrentColumn = new List<XmlNodeCM>();
                foreach (XmlNodeCM markedForReportNode in markedForReportNodes)
                {
                    // Compares object references, so a node counts for a column only if its schema
                    // element is the same object that is held in reportSchemas.
                    if (document.GetSchemaElement(markedForReportNode) == reportSchema)
                    {
                        nodesForCurrentColumn.Add(markedForReportNode);
                    }
                }
                string currentLabel = XmlWithSchemaDocument.GetCaption(reportSchema, false);
                string visibleIf = document.GetSchemaAttributeInternal(reportSchema, "Lanlara:VisibleIf", null);
                string addToReportIf = document.GetSchemaAttributeInternal(reportSchema, "Lanlara:AddToReportIf", null);
                // Captions that repeat get trailing spaces until they are unique. For example, a
                // second "Port" becomes "Port ". This keeps one value for each column.
                while (markedForReportColumns.ContainsKey(currentLabel))
                {
                    currentLabel = currentLabel + " ";
                }
                markedForReportColumns.Add(currentLabel, "");
                // With no matching nodes the value stays the empty string added just above, so the
                // column is still filled.
                if (nodesForCurrentColumn.Count > 0)
                {
                    foreach (XmlNodeCM nodeForCurrentColumn in nodesForCurrentColumn)
                    {
                        // Reference fields show the identity value of the record they point to,
                        // not the raw anchor.
                        XmlNodeCM identityNode = nodeForCurrentColumn.IsAnchorRef ? document.GetIdentityNode(nodeForCurrentColumn, document.GetSchemaElement(nodeForCurrentColumn), false) : null;
                        // A reference node whose identity node cannot be found falls back to its
                        // own text.
                        string tempValue = identityNode != null ? identityNode.InnerText : nodeForCurrentColumn.InnerText;

                        // A node that fails its AddToReportIf condition adds nothing. A node that
                        // fails VisibleIf still adds an empty slot, so the positions of multiple
                        // values stay in line.
                        if (string.IsNullOrEmpty(addToReportIf) || document.CheckVisibleIf(nodeForCurrentColumn, addToReportIf))
                        {
                            // For example, with the delimiter "," and three nodes of which the
                            // second fails VisibleIf, the value builds "a,,c," and the trim leaves
                            // "a,,c".
                            if (string.IsNullOrEmpty(visibleIf) || document.CheckVisibleIf(nodeForCurrentColumn, visibleIf))
                            {
                                markedForReportColumns[currentLabel] += tempValue + BelveLixPluginSettings.TerminalReportMultinodeDelimiter;
                            }
                            else
                            {
                                markedForReportColumns[currentLabel] += BelveLixPluginSettings.TerminalReportMultinodeDelimiter;
                            }
                        }
                    }
                    // Trims the trailing delimiter. A field whose values are all hidden ends up as
                    // an empty string.
                    markedForReportColumns[currentLabel] = markedForReportColumns[currentLabel].TrimEnd(BelveLixPluginSettings.TerminalReportMultinodeDelimiter.ToCharArray());
                }
            }
            return markedForReportColumns;
        }

        /// <summary>
        /// Rebuilds the grid rows from a loaded document. Any error is logged and leaves the rows
        /// added so far in place.
        /// </summary>
        private void Fill(XmlWithSchemaDocument document, ProgressIndication progress)
        {
            try
            {
                progress.Progress_TaskStarted(Messages.Get("FillDataForReport_BRAVADOR"), 0, false);
                // Cleared before FillHelper runs. An exception inside FillHelper therefore leaves
                // the table empty, not a mix of old and new rows.
                this.terminalsReportDataTable.Rows.Clear();
                // Uses the dialog's from/to fields and not the pickers, so the rows match the
                // range that was last applied.
                List<TerminalsReport.TerminalInfo> reportList = FillHelper(document, from, to, progress, Guid.Empty);
                foreach (TerminalsReport.TerminalInfo item in reportList)
                {
                    // This order follows the data-table columns, not the grid columns. The grid
                    // binds by DataPropertyName, so its own column order can differ.
                    var values = new List<object>() {
                        item.CreationDate,
                        item.TerminalId,
                        item.SerialNumber,
                        item.TerminalAddress,
                        item.Possessor,
                        item.TerminalModel,
                        item.TerminalPort,
                        item.SmartSale,
                        item.TID,
                        item.MID,
                        item.Licensed,
                        item.SoftVersion,
                        item.AcquiringAuthHostPorts,
                        item.DateTimeChanging,
                        item.DateTimePublishing,
                        item.DateTimeLoading,
                        item.InstallSoftFlag,
                        item.InstallSoftName,
                        item.LoadingSoftDateTime,
                        item.TerminalProfile,
                        item.AcquiringName,
                        item.CombineFunctions,
                        item.ImageGroup,
                        item.TerminalPort2,
                        item.OSVersion,
                        item.CTLSVersion,
                        item.EOSVersion
                    };
                    // Added values are appended in the dictionary's order, which matches the order
                    // of the dynamic columns created in the constructor.
                    if (item.MarkedForReportColumns != null)
                    {
                        foreach (KeyValuePair<string, string> kv in item.MarkedForReportColumns)
                        {
                            values.Add(kv.Value);
                        }
                    }
                    // Always last, to fill the hidden xmlColumn.
                    values.Add(item.xml);

                    // Rows.Add with an object array fills the columns by position, so this array
                    // must follow the table's column order, including the dynamic columns and the
                    // XML column.
                    this.terminalsReportDataTable.Rows.Add(values.ToArray());
                }
            }
            catch (Exception exc)
            {
                Log.Write(exc);
            }
        }

        /// <summary>
        /// Follows the anchor reference in refNode to its dictionary record and returns that
        /// record's named child. Returns null when the reference, the record or the child is
        /// missing.
        /// </summary>
        private static XmlNodeCM GetRefNodeFromDictionary(XmlWithSchemaDocument document, XmlNodeCM refNode, string childName)
        {
            XmlNodeCM n = null;

            if (refNode != null)
            {
                CAnchor refAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(refNode, false);
                XmlNodeCM refDict = document.GetDictionaryRecord(refAnchor);

                if (refDict != null)
                {
                    n = XmlWithSchemaDocument.GetChildByName(refDict, childName);
                }
            }
            return n;
        }

        private void TerminalsReportDialog_Load(object sender, EventArgs e)
        {
            // Runs on Load, not in the constructor, so the form handle and controls exist before a
            // batch export runs and closes the form.
            ProcessCmdLine();
        }

        /// <summary>
        /// Index of the row after the last match on the current page, where Find Next resumes. It
        /// goes back to 0 when a search moves to another page and when the date filter is applied.
        /// </summary>
        private int searchNextIndex = 0;

        /// <summary>
        /// Starts from the first row of the current page and matches the text, ignoring case,
        /// against the terminal id (cell 1) and then the serial number (cell 2). When nothing is
        /// found, it moves to the following pages until the last one.
        /// </summary>
        private void findButton_Click(object sender, EventArgs e)
        {
            try
            {
                searchNextIndex = 0;

                int index = 0;

                // Clearing the selection first leaves only the match found selected.
                terminalsReportDataGridView.ClearSelection();

                bool foundValue = false;
                // Each pass scans the grid as it is loaded now. It stops on a match, stops on the
                // last page, or moves to the next page and scans again.
                while (!foundValue)
                {
                    for (index = 0; index < terminalsReportDataGridView.Rows.Count; index++)
                    {
                        // Cells 1 and 2 hold the terminal id and the serial number, by the fixed
                        // column order. Values that are not strings, such as DBNull, read as null
                        // and are skipped.
                        string terminalId = terminalsReportDataGridView.Rows[index].Cells[1].Value as string;
                        string terminalSerial = terminalsReportDataGridView.Rows[index].Cells[2].Value as string;
                        // The id is tested before the serial, so a row that matches on both gets
                        // its id cell selected.
                        if (terminalId != null && terminalId.IndexOf(findTextBox.Text, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            searchNextIndex = index + 1;
                            terminalsReportDataGridView.Rows[index].Selected = true;
                            // Setting CurrentCell also scrolls the grid to bring the match into
                            // view.
                            terminalsReportDataGridView.CurrentCell = terminalsReportDataGridView.Rows[index].Cells[1];

                            break;
                        }
                        if (terminalSerial != null && terminalSerial.IndexOf(findTextBox.Text, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            searchNextIndex = index + 1;
                            terminalsReportDataGridView.Rows[index].Selected = true;
                            terminalsReportDataGridView.CurrentCell = terminalsReportDataGridView.Rows[index].Cells[2];

                            break;
                        }
                    }

                    // The loop left without a break, so there is no match on this page.
                    if (index >= terminalsReportDataGridView.Rows.Count) //The value is not found
                    {
                        // On the last page the search ends with a not-found message instead of
                        // moving on.
                        if (this.nodePageNavigator.CurrentPage == this.nodePageNavigator.MaxPage)
                        {
                            // Moves the resume point past the last row of this page.
                            this.searchNextIndex = terminalsReportDataGridView.Rows.Count;

                            MessagesGUI.MessageBox(Messages.Get("FindNotFound"), Messages.Get("Find"),
                                           MessageBoxButtons.OK, MessageBoxIcon.Information);

                            foundValue = true;
                        }
                        else
                        {
                            // Changing the page fires OnPageValueChanged, which reloads the grid
                            // before the while loop searches again.
                            this.nodePageNavigator.CurrentPage += 1;
                            this.searchNextIndex = 0;
                        }
                    }
                    else
                    {
                        // Find Next starts disabled in the designer and is enabled only after a
                        // first match.
                        this.findNextButton.Enabled = true;
                        foundValue = true;
                    }
                }
            }
            catch(Exception exc)
            {
                Log.Write(exc);
            }
        }

        /// <summary>
        /// Goes on from the row after the last match, across pages. If nothing more is found on the
        /// last page, it re-selects the previous match and turns off the Next button.
        /// </summary>
        private void findNextButton_Click(object sender, EventArgs e)
        {
            try
            {
                int index;
                // Remembered so the previous match can be selected again when the search runs out.
                int searchNextIndexPrevious = this.searchNextIndex;

                this.terminalsReportDataGridView.ClearSelection();

                bool foundValue = false;

                while (!foundValue)
                {
                    // Resumes at the row after the previous match. After a page change the index
                    // is 0.
                    for (index = this.searchNextIndex; index < this.terminalsReportDataGridView.Rows.Count; index++)
                    {
                        string terminalId = this.terminalsReportDataGridView.Rows[index].Cells[1].Value as string;
                        string terminalSerial = this.terminalsReportDataGridView.Rows[index].Cells[2].Value as string;
                        if (terminalId != null && terminalId.IndexOf(findTextBox.Text, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            this.searchNextIndex = index + 1;
                            this.terminalsReportDataGridView.Rows[index].Selected = true;
                            this.terminalsReportDataGridView.CurrentCell = this.terminalsReportDataGridView.Rows[index].Cells[1];

                            break;
                        }
                        if (terminalSerial != null && terminalSerial.IndexOf(findTextBox.Text, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            this.searchNextIndex = index + 1;
                            this.terminalsReportDataGridView.Rows[index].Selected = true;
                            this.terminalsReportDataGridView.CurrentCell = this.terminalsReportDataGridView.Rows[index].Cells[2];

                            break;
                        }
                    }

                    if (index >= this.terminalsReportDataGridView.Rows.Count) //The value is not found
                    {
                        if (this.nodePageNavigator.CurrentPage == this.nodePageNavigator.MaxPage)
                        {
                            if (searchNextIndexPrevious < this.terminalsReportDataGridView.Rows.Count)
                            {
                                this.terminalsReportDataGridView.Rows[searchNextIndexPrevious].Selected = true;
                            }
                            // Disabling the button also stops F4 in TerminalsReportDialog_KeyDown
                            // until a new Find enables it.
                            this.findNextButton.Enabled = false;
                            this.searchNextIndex = this.terminalsReportDataGridView.Rows.Count;
                            MessagesGUI.MessageBox(Messages.Get("FindNotFound"), Messages.Get("Find"),
                                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                            foundValue = true;
                        }
                        else
                        {
                            this.nodePageNavigator.CurrentPage += 1;
                            this.searchNextIndex = 0;
                            // Reset together with the page, because row indices from the old page
                            // do not apply to the new one.
                            searchNextIndexPrevious = 0;
                        }
                    }
                    else
                    {
                        foundValue = true;
                    }
                }
            }
            catch(Exception exc)
            {
                Log.Write(exc);
            }
        }

        private void exportButton_Click(object sender, EventArgs e)
        {
            // generateReportThread is static, so a background export from any instance of this
            // dialog blocks a new one.
            if (generateReportThread != null && generateReportThread.IsAlive)
            {
                MessagesGUI.MessageBox(Messages.Get("ExportAlreadyGenerated"), Messages.Get("Export"),
                                       MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // Interactive export: the column dialog and the message boxes are shown.
                ExportHelper(false);
            }
        }

        /// <summary>
        /// Exports in one of three ways: the auto report, the selected rows when more than one row
        /// is selected, or all pages through ExportAllHelper. silent skips the dialogs and takes
        /// the columns from the settings.
        /// </summary>
        private void ExportHelper(bool silent)
        {
            try
            {
                // Custom-scheme report fields are passed to the column dialog as a separate list
                // from the main report fields.
                var columnPrompts = new UniqueList<System.Xml.Schema.XmlSchemaElement>();
                foreach (var custSchemas in this.customSchemasForProcess)
                {
                    columnPrompts.AddRange(custSchemas.reportNodesSchemas);
                }
                var chooseColumnsDialog = new TerminalsReportChooseColumnsDialog(this.reportNodesSchemas, columnPrompts);
                // The column dialog appears only in interactive mode without the auto report.
                // Cancelling it ends the export.
                if (silent || parametersAutoReportCheckBox.Checked || chooseColumnsDialog.ShowDialog() == DialogResult.OK)
                {
                    bool result = false;
                    // From and To are rebuilt from the pickers here, not taken from the from/to
                    // fields, so a picker changed after the last Apply still sets the exported
                    // range.
                    var terminalsInfo = new TerminalsReport.TerminalsInfo
                    {
                        From = (this.startFilterDateTimePicker.Checked == false) ? null : new DateTime?(new DateTime(this.startFilterDateTimePicker.Value.Year, this.startFilterDateTimePicker.Value.Month, this.startFilterDateTimePicker.Value.Day)),
                        To = (this.endFilterDateTimePicker.Checked == false) ? null : new DateTime?(new DateTime(this.endFilterDateTimePicker.Value.Year, this.endFilterDateTimePicker.Value.Month, this.endFilterDateTimePicker.Value.Day, 23, 59, 59)),
                        TerminalNodeSchema = this.terminalNodeSchema,
                        Document = mainDoc
                    };

                    List<string> columns = new List<string>();

                    if (silent)
                    {
                        // A null setting gives no columns, so only the fixed structure of the
                        // report is written.
                        string[] splitArray = BelveLixPluginSettings.TerminalReportColumns != null ? BelveLixPluginSettings.TerminalReportColumns.Split(';') : new string[] { };

                        foreach (string s in splitArray)
                        {
                            columns.Add(s);
                        }
                    }
                    else
                    {
                        columns = chooseColumnsDialog.SelectedColumns;
                    }

                    // ProcessCmdLine builds the same maps for the "all" switch, so every key
                    // stored there resolves here.
                    var reportColumns = TerminalsReport.GetColumns();
                    var reportAddedColumns = TerminalsReport.GetAddedColumns(this.reportNodesSchemas);
                    foreach (var schemaInfo in this.customSchemasForProcess)
                    {
                        Util.AddRange(reportAddedColumns, TerminalsReport.GetAddedColumns(schemaInfo.reportNodesSchemas));
                    }

                    // A key can match a fixed column, an added column, or neither. Unknown keys
                    // are dropped without notice.
                    foreach (string column in columns)
                    {
                        // A fixed key maps to its column entry. An added key is kept as its own
                        // text.
                        if ((reportColumns.ContainsKey(column)))
                        {
                            terminalsInfo.Columns.Add(reportColumns[column]);
                        }
                        if ((reportAddedColumns.ContainsKey(column)))
                        {
                            terminalsInfo.AddedColumns.Add(column);
                        }
                    }

                    // Starts at MaxValue so that the first parsed date replaces it.
                    DateTime minCreationDate = DateTime.MaxValue;

                    // ExportAutoReport receives nothing from terminalsInfo, so the chosen columns,
                    // dates and selection do not affect it.
                    if (parametersAutoReportCheckBox.Checked)
                    {
                        ExportAutoReport(silent);
                    }
                    else if (terminalsReportDataGridView.SelectedRows.Count > 1)
                    {
                        // Reached only when more than one row is selected. Only those rows are
                        // exported, taken from the grid cells as shown, with no reload from the
                        // database. A single selected row falls through to the all-pages export.
                        foreach (DataGridViewRow terminalsReportDataGridViewSelectedRow in terminalsReportDataGridView.SelectedRows)
                        {
                            // A negative index is how DataGridView marks a shared or new row, so
                            // such rows are skipped.
                            if (terminalsReportDataGridViewSelectedRow.Index >= 0)
                            {
                                DateTime tempDate = DateTime.MinValue;
                                // The earliest parsable creation date among the selected rows
                                // becomes the From date when no start date was set.
                                if (Util.TryParseDateTime(terminalsReportDataGridViewSelectedRow.Cells[0].Value as string, out tempDate) && tempDate < minCreationDate)
                                {
                                    minCreationDate = tempDate;
                                }

                                // Cells are read by the grid's column positions, which follow the
                                // designer column list. Cells 16 to 18 hold the software loading
                                // date, the install flag and the install name, in that order.
                                TerminalsReport.TerminalInfo terminal = new TerminalsReport.TerminalInfo
                                {
                                    CreationDate = terminalsReportDataGridViewSelectedRow.Cells[0].Value as string,
                                    TerminalId = terminalsReportDataGridViewSelectedRow.Cells[1].Value as string,
                                    SerialNumber = terminalsReportDataGridViewSelectedRow.Cells[2].Value as string,
                                    TerminalAddress = terminalsReportDataGridViewSelectedRow.Cells[3].Value as string,
                                    Possessor = terminalsReportDataGridViewSelectedRow.Cells[4].Value as string,
                                    TerminalModel = terminalsReportDataGridViewSelectedRow.Cells[5].Value as string,
                                    TerminalPort = terminalsReportDataGridViewSelectedRow.Cells[6].Value as string,
                                    SmartSale = terminalsReportDataGridViewSelectedRow.Cells[7].Value as string,
                                    TID = terminalsReportDataGridViewSelectedRow.Cells[8].Value as string,
                                    MID = terminalsReportDataGridViewSelectedRow.Cells[9].Value as string,
                                    Licensed = terminalsReportDataGridViewSelectedRow.Cells[10].Value as string,
                                    SoftVersion = terminalsReportDataGridViewSelectedRow.Cells[11].Value as string,
                                    AcquiringAuthHostPorts = terminalsReportDataGridViewSelectedRow.Cells[12].Value as string,
                                    DateTimeChanging = terminalsReportDataGridViewSelectedRow.Cells[13].Value as string,
                                    DateTimePublishing = terminalsReportDataGridViewSelectedRow.Cells[14].Value as string,
                                    DateTimeLoading = terminalsReportDataGridViewSelectedRow.Cells[15].Value as string,
                                    LoadingSoftDateTime = terminalsReportDataGridViewSelectedRow.Cells[16].Value as string,
                                    InstallSoftFlag = terminalsReportDataGridViewSelectedRow.Cells[17].Value as string,
                                    InstallSoftName = terminalsReportDataGridViewSelectedRow.Cells[18].Value as string,
                                    TerminalProfile = terminalsReportDataGridViewSelectedRow.Cells[19].Value as string,
                                    AcquiringName = terminalsReportDataGridViewSelectedRow.Cells[20].Value as string,
                                    CombineFunctions = terminalsReportDataGridViewSelectedRow.Cells[21].Value as string,
                                    ImageGroup = terminalsReportDataGridViewSelectedRow.Cells[22].Value as string,
                                    TerminalPort2 = terminalsReportDataGridViewSelectedRow.Cells[23].Value as string,
                                    OSVersion = terminalsReportDataGridViewSelectedRow.Cells[24].Value as string,
                                    CTLSVersion = terminalsReportDataGridViewSelectedRow.Cells[25].Value as string,
                                    EOSVersion = terminalsReportDataGridViewSelectedRow.Cells[26].Value as string
                                };
                                // 27 fixed cells plus the XML cell make 28. Only a larger count
                                // means there are added columns, and those sit at indices 27 up to
                                // Count-2.
                                if (terminalsReportDataGridViewSelectedRow.Cells.Count > 28)
                                {
                                    terminal.MarkedForReportColumns = new Dictionary<string, string>();
                                    for (int i = 27; i < terminalsReportDataGridViewSelectedRow.Cells.Count - 1; i++)
                                    {
                                        // The header text is the key. It is the caption, which for
                                        // added columns matches the keys that
                                        // TerminalsReport.GetAddedColumns produces, as long as the
                                        // captions are unique.
                                        terminal.MarkedForReportColumns.Add(this.terminalsReportDataGridView.Columns[terminalsReportDataGridViewSelectedRow.Cells[i].ColumnIndex].HeaderText, terminalsReportDataGridViewSelectedRow.Cells[i].Value as string);
                                    }
                                }
                                terminal.xml = terminalsReportDataGridViewSelectedRow.Cells[terminalsReportDataGridViewSelectedRow.Cells.Count - 1].Value as string;
                                terminalsInfo.Terminals.Add(terminal);
                            }
                        }

                        // MaxValue stays here when no selected row had a parsable creation date.
                        if (!terminalsInfo.From.HasValue) { terminalsInfo.From = minCreationDate; }

                        if (!silent)
                        {
                            // Progress is shown only in interactive mode. The matching stop is in
                            // the finally block below.
                            mainDoc.Progress.Progress_JobStarted(Messages.Get("Progress_Export"));
                            mainDoc.Progress.Progress_TaskStarted(Messages.Get("Progress_Export"), terminalsInfo.Terminals.Count, false);
                        }

                        try
                        {
                            Helpers.TerminalsReportSaveInterface saver;

                            if (pdfRadioButton.Checked)
                            {
                                saver = new Helpers.TerminalsReportPDF();
                            }
                            else if (excelRadioButton.Checked)
                            {
                                saver = new Helpers.TerminalsReportExcel();
                            }
                            else if (textRadioButton.Checked)
                            {
                                saver = new Helpers.TerminalsReportText();
                            }
                            else if (printerRadioButton.Checked)
                            {
                                saver = new Helpers.TerminalsReportPrinter();
                            }
                            else if (xmlRadioButton.Checked)
                            {
                                saver = new Helpers.TerminalsReportXML();
                            }
                            else if (wordRadioButton.Checked)
                            {
                                saver = new Helpers.TerminalsReportWord();
                            }
                            else if (csvRadioButton.Checked)
                            {
                                var csvSaver = new Helpers.TerminalsReportCSV();
                                // The delimiter is taken from the text box, not from the setting.
                                csvSaver.Delimiter = this.csvDelimiterTextBox.Text;
                                saver = csvSaver;
                            }
                            else
                            {
                                // With no format selected, nothing is written and no message
                                // appears.
                                return;
                            }

                            // A failed Open ends the export before anything is saved. When silent
                            // is false, the finally block still stops the progress job.
                            if (!saver.Open(terminalsInfo, BelveLixPluginSettings.TerminalReportFile, silent, mainDoc.Progress)) { return; };
                            // Save receives every selected terminal in a single call. Close is
                            // reached only when Open succeeded.
                            result = saver.Save(terminalsInfo);
                            saver.Close();
                        }
                        finally
                        {
                            if (!silent)
                            {
                                mainDoc.Progress.Progress_JobStopped();
                            }
                        }

                        if (!silent)
                        {
                            MessagesGUI.MessageBox((result ? Messages.Get("ExportDone") : Messages.Get("SaveError")), Messages.Get("Export"),
                                                   MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        // terminalsInfo already carries the chosen columns and the picker range.
                        // ExportAllHelperHelper replaces its Terminals list with each page in
                        // turn.
                        ExportAllHelper(terminalsInfo, silent);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Write(exc);
            }
        }

        /// <summary>
        /// Sets up the chosen saver, then loads and saves every node page, on a background thread
        /// in interactive mode or inline when silent.
        /// </summary>
        private void ExportAllHelper(TerminalsReport.TerminalsInfo terminals, bool silent)
        {
            //Получаем чекер, для того, чтобы понять, какой формат отчета выбран
            Helpers.TerminalsReportSaveInterface saver;
            // The page range and filters are taken now, so later UI changes or page navigation do
            // not affect a running export.
            int maxPage = nodePageNavigator.MaxPage;
            //Берем копию фильтра "Collection was modified; enumeration operation may not execute"
            List<CAnchor> filter = this.filterNodePage != null ? new List<CAnchor>(this.filterNodePage) : null;
            List<CAnchor> allFilter = this.allFilterNodePage != null ? new List<CAnchor>(this.allFilterNodePage) : null;
            //Берем выбранный фильтрация по датам
            DateTime? fromDate = this.from;
            DateTime? toDate = this.to;
            // The schema and the progress object are copied into locals, which the worker lambda
            // captures.
            var schema = mainDoc.Schema;
            ProgressIndication progress = mainDoc.Progress;
            //Определяем, какой формат отчета выбран
            if (pdfRadioButton.Checked)
            {
                saver = new Helpers.TerminalsReportPDF();
            }
            else if (excelRadioButton.Checked)
            {
                saver = new Helpers.TerminalsReportExcel();
            }
            else if (textRadioButton.Checked)
            {
                saver = new Helpers.TerminalsReportText();
            }
            else if (printerRadioButton.Checked)
            {
                saver = new Helpers.TerminalsReportPrinter();
            }
            else if (xmlRadioButton.Checked)
            {
                saver = new Helpers.TerminalsReportXML();
            }
            else if (wordRadioButton.Checked)
            {
                saver = new Helpers.TerminalsReportWord();
            }
            else if (csvRadioButton.Checked)
            {
                var csvSaver = new Helpers.TerminalsReportCSV();
                csvSaver.Delimiter = this.csvDelimiterTextBox.Text;
                saver = csvSaver;
            }
            else
            {
                return;
            }

            // Open runs on the calling thread, before the worker starts, so any file dialog it
            // shows belongs to the UI thread.
            if (!saver.Open(terminals, BelveLixPluginSettings.TerminalReportFile, silent, progress)) { return; };

            if (!silent)
            {
                // The thread is stored in the static field before it starts, so exportButton_Click
                // can check IsAlive on it.
                generateReportThread = new Thread(() =>
                {
                    // Covers pages 0 through maxPage inclusive. numberOfRecordsForCache and
                    // nodePageActive are not captured, because ExportAllHelperHelper reads those
                    // fields directly.
                    ExportAllHelperHelper(saver, terminals, schema, fromDate, toDate, 0, maxPage, filter, allFilter, progress);
                });
                // The worker uses a single-threaded apartment, the same model as the UI thread,
                // because the savers may use components that need it.
                generateReportThread.SetApartmentState(ApartmentState.STA);
                generateReportThread.Start();
            }
            else
            {
                // Silent mode runs inline, so ProcessCmdLine closes the form only after the export
                // has finished.
                ExportAllHelperHelper(saver, terminals, schema, fromDate, toDate, 0, maxPage, filter, allFilter, progress);
            }
        }

        /// <summary>
        /// Saves the report page by page. Each page is loaded into its own document, converted to
        /// rows, passed to saver.Save, and closed. The loop stops at the first failed save.
        /// </summary>
        private void ExportAllHelperHelper(Helpers.TerminalsReportSaveInterface saver, TerminalsReport.TerminalsInfo terminals, System.Xml.Schema.XmlSchema schema, DateTime? fromDate, DateTime? toDate, Int32 currentPage, Int32 maxPage, List<CAnchor> filter, List<CAnchor> allFilter, ProgressIndication progress)
        {
            // A separate progress job whose id is passed through LoadDocumentHelper and
            // FillHelper, so every page task appears under one job.
            var jobId = progress.Progress_JobStarted(Messages.Get("Progress_Export"), true);
            try
            {
                bool result = false;
                // Gives the saver the same job id for its own progress reports.
                saver.jobId = jobId;
                //Проходим по страницам нодов
                for (; currentPage <= maxPage; currentPage++)
                {
                    //Если фильтр терминалов есть, то заполняем его для конкретной страницы нодов
                    if (filter != null && allFilter != null)
                    {
                        // Takes this page's part of the full id list. Example: with 400 per page,
                        // 950 ids and page 2, the start is 800, and since 800+400 is not less than
                        // 950 the count is 150.
                        int tempLastIndex = this.numberOfRecordsForCache * currentPage;
                        // filter is the copy made in ExportAllHelper, so clearing it does not
                        // touch filterNodePage, which the grid uses.
                        filter.Clear();
                        int tempFilterListCountPerPage = (tempLastIndex + this.numberOfRecordsForCache) < allFilter.Count ? this.numberOfRecordsForCache : (allFilter.Count - tempLastIndex);
                        filter.AddRange(allFilter.GetRange(tempLastIndex, tempFilterListCountPerPage));
                    }

                    // One separate document per page, loaded with the same page size as the
                    // navigator.
                    XmlWithSchemaDocument tempDocument = LoadDocumentHelper(schema, fromDate, toDate, currentPage, nodePageActive, filter, progress, jobId);

                    progress.Progress_TaskStarted(Messages.Get("FillDataForReport_BRAVADOR"), 0, false, jobId);
                    // FillHelper also checks xmlRadioButton.Checked to decide whether each
                    // exported row keeps its XML.
                    List<TerminalsReport.TerminalInfo> reportList = FillHelper(tempDocument, fromDate, toDate, progress, jobId);

                    // The list is replaced, not added to, so each Save call receives one page
                    // only.
                    terminals.Terminals.Clear();
                    terminals.Terminals.AddRange(reportList);
                    // Each page document is closed before the next one is loaded, so only one page
                    // is held in memory at a time.
                    tempDocument.Close(false, true);

                    //Если отчет генерится сам, то выводим в прогрессе страницы нодов
                    progress.Progress_TaskStarted(Messages.Get("Progress_Export"), 0, false, jobId);
                    result = saver.Save(terminals);

                    //Если сохранение не удачно или мы обработали все страницы, то выходим из цикла
                    // Without paging or a filter, the first load already held the whole dictionary.
                    if (!result || currentPage == maxPage || (!nodePageActive && filter == null))
                    {
                        // For example, with maxPage 2 and paging on, pages 0, 1 and 2 are saved
                        // and the loop ends after page 2.
                        break;
                    }
                }

                // A start date that is still missing becomes MinValue before the saver is closed.
                if (!terminals.From.HasValue) { terminals.From = DateTime.MinValue; }

                //Закрываем сохраняльщик (текст файл или PDF или Excel)
                saver.Close();
                // The result is reported through the host window, not a message box, in both
                // interactive and silent mode.
                appl.Window.PrintInfoMessage((result ? Messages.Get("ExportDone") : Messages.Get("SaveError")), result ? Color.Green : Color.Red, 30);
            }
            catch (Exception exc)
            {
                // An exception skips saver.Close and the status message. It is only logged.
                Log.Write(exc);
            }
            finally
            {
                progress.Progress_JobStopped(jobId);
            }
        }

        /// <summary>
        /// Feeds every node page, with no date range or filter, into a TerminalsReportAuto, and
        /// then writes one result in the selected format.
        /// </summary>
        private void ExportAutoReport(bool silent)
        {
            // Runs on the calling thread in both modes, unlike the all-pages export.
            ProgressIndication progress = mainDoc.Progress;
            Guid jobId = progress.Progress_JobStarted(Messages.Get("Progress_Export"), true);
            try
            {
                Int32 currentPage = 0;
                Int32 maxPage = this.nodePageNavigator.MaxPage;
                bool result = false;
                // Results from all pages are gathered here, and nothing is written until the loop
                // has processed the last page.
                TerminalsReportAuto terminalReportAuto = new TerminalsReportAuto();
                //Проходим по страницам нодов
                for (; currentPage <= maxPage; currentPage++)
                {
                    // Date and filter arguments are null, so the auto report always covers all
                    // terminals, whatever the filter panel shows.
                    XmlWithSchemaDocument tempDocument = LoadDocumentHelper(mainDoc.Schema, null, null, currentPage, nodePageActive, null, progress, jobId);

                    // Process reads the page document. Writing happens only after the loop, in the
                    // selected format.
                    terminalReportAuto.Process(tempDocument);

                    //Если мы обработали все страницы, то выходим из цикла
                    // Without paging, the first load already held the whole dictionary.
                    if (currentPage == maxPage || !nodePageActive)
                    {
                        break;
                    }
                }

                progress.Progress_TaskStarted(Messages.Get("Progress_Export"), 0, false, jobId);
                if (pdfRadioButton.Checked)
                {
                    result = terminalReportAuto.SaveToPdf(silent, BelveLixPluginSettings.TerminalReportFile, progress, jobId);
                }
                else if (excelRadioButton.Checked)
                {
                    result = terminalReportAuto.SaveToExcel(silent, BelveLixPluginSettings.TerminalReportFile, progress, jobId);
                }
                else if (textRadioButton.Checked)
                {
                    result = terminalReportAuto.SaveToTextFile(silent, BelveLixPluginSettings.TerminalReportFile, progress, jobId);
                }
                else if (printerRadioButton.Checked)
                {
                    result = terminalReportAuto.SaveToPrinter(silent, BelveLixPluginSettings.TerminalReportFile, progress, jobId);
                }
                else if (xmlRadioButton.Checked)
                {
                    result = terminalReportAuto.SaveToXML(silent, BelveLixPluginSettings.TerminalReportFile, progress, Guid.Empty);
                }
                else if (wordRadioButton.Checked)
                {
                    result = terminalReportAuto.SaveToWord(silent, BelveLixPluginSettings.TerminalReportFile, progress, jobId);
                }

                appl.Window.PrintInfoMessage((result ? Messages.Get("ExportDone") : Messages.Get("SaveError")), result ? Color.Green : Color.Red, 30);
            }
            catch (Exception exc)
            {
                Log.Write(exc);
            }
            finally
            {
                progress.Progress_JobStopped(jobId);
            }
        }

        /// <summary>
        /// Saves the page size, then reloads from page 0 with the current date range. If an
        /// identity filter is active, it reapplies that filter instead.
        /// </summary>
        private void applyFilterButton_Click(object sender, EventArgs e)
        {
            try
            {
                this.numberOfRecordsForCache = (int)nodePageSizeNumericUpDown.Value;
                BelveLixPluginSettings.TerminalReportPageNodeSize = this.numberOfRecordsForCache;

                if (this.filterNodePage == null)
                {
                    // A new range makes the old search position meaningless.
                    this.searchNextIndex = 0;

                    this.from = (this.startFilterDateTimePicker.Checked == false) ? null : new DateTime?(new DateTime(this.startFilterDateTimePicker.Value.Year, this.startFilterDateTimePicker.Value.Month, this.startFilterDateTimePicker.Value.Day));
                    this.to = (this.endFilterDateTimePicker.Checked == false) ? null : new DateTime?(new DateTime(this.endFilterDateTimePicker.Value.Year, this.endFilterDateTimePicker.Value.Month, this.endFilterDateTimePicker.Value.Day, 23, 59, 59));
                    // Counts the records in the chosen range. This total sets the title and the
                    // page count.
                    this.totalRecordsSize = mainDoc.DBConnection.GetNumberOfRecords("TerminalPreset", this.from, this.to, null, null, false, false);
                    // MS Access connections never use paging, so the whole dictionary is loaded at
                    // once.
                    nodePageActive = !mainDoc.DBConnection.IsMSAccess && (mainDoc.DBConnection.GetNumberOfRecords("TerminalPreset") > this.numberOfRecordsForCache);
                    this.Text = string.Format("{0} - {1}: {2}", Messages.Get("TerminalsReportDialog_BRAVADOR"), Messages.Get("TotalNodes"), this.totalRecordsSize);
                    // The page count follows the total within the range. nodePageActive is decided
                    // from the size of the whole dictionary.
                    this.nodePageNavigator.SetMaxPage(this.totalRecordsSize, numberOfRecordsForCache);
                    // Setting CurrentPage to 0 fires OnPageValueChanged, which loads the data. The
                    // explicit load below covers the case where the page is already 0 and no event
                    // fires.
                    if (this.nodePageNavigator.CurrentPage != 0)
                    {
                        this.nodePageNavigator.CurrentPage = 0;
                    }
                    else
                    {
                        this.LoadAndFill();
                    }
                }
                else
                {
                    // Reapplies the navigator's current filter text with the new page size and the
                    // current picker dates.
                    this.nodePageNavigator_OnApplyFilterButtonClicked(this.nodePageNavigator.FilterValue);
                }
            }
            catch (Exception exc)
            {
                Log.Write(exc);
            }
        }

        /// <summary>
        /// Shares the grid width evenly among all columns except the last, which is the hidden XML
        /// column. Example: 720 px and 28 columns gives 27 columns of 720/27-1 = 25 px.
        /// </summary>
        private void logsDataGridView_Resize(object sender, EventArgs e)
        {
            int columnCount = this.terminalsReportDataGridView.ColumnCount - 1;
            // When the grid has only one column, columnCount is 0 and the loop does not run, so
            // there is no division by zero.
            for (int index = 0; index < columnCount; index++)
            {
                System.Windows.Forms.DataGridViewColumn column = this.terminalsReportDataGridView.Columns[index];
                // Integer division, so any pixels left over from the division stay unused.
                column.Width = this.terminalsReportDataGridView.Width / columnCount - 1;
            }
        }

        private void printerRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // The export button reads Print while the printer option is checked.
            this.exportButton.Text = Messages.Get(this.printerRadioButton.Checked ? "Print" : "ExportNode");
        }

        private int totalRecordsSize;// A total size of records returned from a database for the current filters

        private void TerminalsReportDialog_KeyDown(object sender, KeyEventArgs e)
        {
            // F4 repeats Find Next. KeyPreview lets the form see the key before the focused
            // control does.
            if (this.findNextButton.Enabled && e.KeyCode == Keys.F4)
            {
                findNextButton_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Set from the pickers by applyFilterButton_Click and by the identity filter. Fill and the
        /// all-pages export use these fields, not the pickers.
        /// </summary>
        DateTime? from;
        DateTime? to;
        /// <summary>
        /// True when the dictionary holds more records than one page. It chooses between
        /// page-limited and full loads in LoadDocumentHelper and decides whether the export loops
        /// continue past the first load.
        /// </summary>
        bool nodePageActive;

        /// <summary>
        /// Schema element of one terminal record, taken in the constructor from the first child of
        /// the terminal preset schema.
        /// </summary>
        private readonly System.Xml.Schema.XmlSchemaElement terminalNodeSchema;

        private void testZIPButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The check's result decides only which message appears.
                if (TerminalsReport.CheckSignatureZIPReport())
                {
                    MessagesGUI.MessageBox(Messages.Get("TestReportZIP_Success"), Messages.Get("TestReportZIP_BRAVADOR"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessagesGUI.MessageBox(Messages.Get("TestReportZIP_Fail"), Messages.Get("TestReportZIP_BRAVADOR"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception exc)
            {
                Log.Write(exc);
            }
        }

        /// <summary>
        /// Reloads the grid for the new page. When an identity filter is active, it first swaps
        /// filterNodePage to that page's slice of allFilterNodePage, using the same arithmetic as
        /// ExportAllHelperHelper.
        /// </summary>
        private void nodePageNavigator_OnPageValueChanged(int currPage)
        {
            //Если фильтр терминалов есть, то заполняем его для конкретной страницы нодов
            if (filterNodePage != null)
            {
                int tempLastIndex = this.numberOfRecordsForCache * currPage;
                this.filterNodePage.Clear();
                int tempFilterListCountPerPage = (tempLastIndex + this.numberOfRecordsForCache) < this.allFilterNodePage.Count ? this.numberOfRecordsForCache : (this.allFilterNodePage.Count - tempLastIndex);
                this.filterNodePage.AddRange(this.allFilterNodePage.GetRange(tempLastIndex, tempFilterListCountPerPage));
            }
            LoadAndFill();
        }

        /// <summary>
        /// Applies or clears the identity filter. An empty value with no active filter does
        /// nothing. An empty value with an active filter clears it and goes back to unfiltered
        /// paging.
        /// </summary>
        private void nodePageNavigator_OnApplyFilterButtonClicked(string filterValue)
        {
            if (this.filterNodePage != null || !string.IsNullOrEmpty(filterValue))
            {
                this.from = (this.startFilterDateTimePicker.Checked == false) ? null : new DateTime?(new DateTime(this.startFilterDateTimePicker.Value.Year, this.startFilterDateTimePicker.Value.Month, this.startFilterDateTimePicker.Value.Day));
                this.to = (this.endFilterDateTimePicker.Checked == false) ? null : new DateTime?(new DateTime(this.endFilterDateTimePicker.Value.Year, this.endFilterDateTimePicker.Value.Month, this.endFilterDateTimePicker.Value.Day, 23, 59, 59));

                // The ids come from the database already limited to the date range. A non-empty
                // value that matches nothing gives an empty list, not null.
                this.filterNodePage = !string.IsNullOrEmpty(filterValue) ? mainDoc.DBConnection.GetRecordsIdByIdentity("TerminalPreset", filterValue, false, this.from, this.to) : null;

                // allFilterNodePage keeps the full match list, and filterNodePage is cut down to
                // the first page below.
                this.allFilterNodePage = (this.filterNodePage != null) ? new List<CAnchor>(this.filterNodePage) : null;

                if (this.allFilterNodePage != null)
                {
                    // The total and the page count follow the number of matches, not the size of
                    // the dictionary.
                    this.totalRecordsSize = this.allFilterNodePage.Count;
                    this.nodePageNavigator.SetMaxPage(allFilterNodePage.Count, this.numberOfRecordsForCache);
                }
                else
                {
                    // Clearing the filter restores the count of the whole dictionary, with no date
                    // range.
                    this.totalRecordsSize = mainDoc.DBConnection.GetNumberOfRecords("TerminalPreset");
                    this.nodePageNavigator.SetMaxPage(totalRecordsSize, this.numberOfRecordsForCache);
                }

                // Keeps only the first page of ids. Later pages are sliced from allFilterNodePage
                // when the page changes.
                if (this.filterNodePage != null && this.filterNodePage.Count > numberOfRecordsForCache)
                {
                    // For example, with 950 matches and 400 per page, 550 ids are removed, which
                    // leaves the first 400.
                    this.filterNodePage.RemoveRange(numberOfRecordsForCache, this.filterNodePage.Count - numberOfRecordsForCache);
                }
                this.Text = string.Format("{0} - {1}: {2}", Messages.Get("TerminalsReportDialog_BRAVADOR"), Messages.Get("TotalNodes"), this.totalRecordsSize);
                // LoadAndFill uses the first-page slice prepared just above.
                LoadAndFill();
            }
        }

        /// <summary>
        /// Ids for the page being shown. It is null when no identity filter is active.
        /// </summary>
        private List<CAnchor> filterNodePage;
        /// <summary>
        /// Every id that the identity filter matched. Page slices are cut from this list.
        /// </summary>
        private List<CAnchor> allFilterNodePage;
        private void parametersAutoReportCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The auto report ignores the filters, so the filter panel is turned off while the
            // auto report is checked.
            this.filterExpander.Enabled = !this.parametersAutoReportCheckBox.Checked;
        }

        private void csvRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            this.csvDelimiterTextBox.Visible = this.csvRadioButton.Checked;
            // Each time the CSV option changes, the box is reset to the stored delimiter, and any
            // unsaved typing is lost.
            this.csvDelimiterTextBox.Text = BelveLixPluginSettings.TerminalReportCSVDelimiter;
        }

        private void csvDelimiterTextBox_Leave(object sender, EventArgs e)
        {
            // An empty box keeps the stored delimiter. The box allows at most one character.
            if (!string.IsNullOrEmpty(csvDelimiterTextBox.Text))
            {
                BelveLixPluginSettings.TerminalReportCSVDelimiter = this.csvDelimiterTextBox.Text;
            }
        }

        /// <summary>
        /// Report fields of the main terminal schema, in the order of their grid columns.
        /// </summary>
        private readonly UniqueList<System.Xml.Schema.XmlSchemaElement> reportNodesSchemas;
        /// <summary>
        /// One entry for each custom scheme that has report fields, in the order of their column
        /// groups.
        /// </summary>
        private readonly List<CustomSchemeParameterInfo> customSchemasForProcess = new List<CustomSchemeParameterInfo>();
        /// <summary>
        /// Folder used by LoadCustomScheme in the constructor and by LoadCustomSchemeParameter in
        /// FillHelper.
        /// </summary>
        private readonly string tempFolder;

        /// <summary>
        /// Links one custom-scheme field of the main schema to its loaded schema and to the report
        /// fields it marks.
        /// </summary>
        private class CustomSchemeParameterInfo
        {
            public System.Xml.Schema.XmlSchemaElement schemaElementInMainDoc;
            public System.Xml.Schema.XmlSchema customSchema;
            public UniqueList<System.Xml.Schema.XmlSchemaElement> reportNodesSchemas;
        }

        /// <summary>
        /// Shared by every instance, so the export-in-progress check in exportButton_Click covers
        /// all open dialogs.
        /// </summary>
        private static Thread generateReportThread;

        /// <summary>
        /// Document open in the host application. Its database connection and schema back every
        /// load, and exports use its Progress object.
        /// </summary>
        readonly Lanlara.ConfigMaster.Automation.Document mainDoc;
        readonly Lanlara.ConfigMaster.Automation.Application appl;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, the 27 grid columns and the 27 matching data-table columns, and
        /// binds the grid to TerminalsReportTable through the data set with AutoGenerateColumns
        /// off, so only the columns created in code appear.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TerminalsReportDialog));
            this.nDecorator1 = new NDecorator();
            this.nodePageNavigator = new NodePageNavigator();
            this.nExplorerBar1 = new NExplorerBar();
            this.filterExpander = new NExpander();
            this.nodePageSizeNumericUpDown = new NNumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.applyFilterButton = new NButton();
            this.endFilterDateTimePicker = new NDateTimePicker();
            this.startFilterDateTimePicker = new NDateTimePicker();
            this.searchExpander = new NExpander();
            this.findTextBox = new TextBoxWithPrompt();
            this.findNextButton = new NButton();
            this.findButton = new NButton();
            this.exportExpander = new NExpander();
            this.csvDelimiterTextBox = new NTextBox();
            this.csvRadioButton = new NRadioButton();
            this.wordRadioButton = new NRadioButton();
            this.parametersAutoReportCheckBox = new NCheckBox();
            this.xmlRadioButton = new NRadioButton();
            this.testZIPButton = new NButton();
            this.printerRadioButton = new NRadioButton();
            this.textRadioButton = new NRadioButton();
            this.excelRadioButton = new NRadioButton();
            this.pdfRadioButton = new NRadioButton();
            this.exportButton = new NButton();
            this.terminalsReportDataGridView = new NDataGridView();
            this.dateColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.terminalIdColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.serialNumberColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.addressColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ownerColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.terminalModelColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.authHostColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.smartSaleColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tIDColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mIDColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.licensedColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.softVersionColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.acquiringAuthHostPortsDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.changingDateColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.publishingDateColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.loadingDateColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.loadingSoftDateTimeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.installSoftFlagColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.installSoftNameColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.terminalProfileColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.acquiringNameColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.combineFunctionsColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.imageGroupColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.terminalPortColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.osVersionColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ctlsVersionColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.eosVersionColumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.terminalsReportDataSet = new System.Data.DataSet();
            this.terminalsReportDataTable = new System.Data.DataTable();
            this.dateDataColumn = new System.Data.DataColumn();
            this.terminalIdColumn = new System.Data.DataColumn();
            this.serialNumberDataColumn = new System.Data.DataColumn();
            this.dataColumn1 = new System.Data.DataColumn();
            this.dataColumn2 = new System.Data.DataColumn();
            this.dataColumn3 = new System.Data.DataColumn();
            this.dataColumn4 = new System.Data.DataColumn();
            this.dataColumn5 = new System.Data.DataColumn();
            this.TIDdataColumn = new System.Data.DataColumn();
            this.MIDataColumn = new System.Data.DataColumn();
            this.licensedDataColumn = new System.Data.DataColumn();
            this.softVersionDataColumn = new System.Data.DataColumn();
            this.AcquiringAuthHostPortsDataColumn = new System.Data.DataColumn();
            this.changingDateColumn = new System.Data.DataColumn();
            this.publishingDateColumn = new System.Data.DataColumn();
            this.loadingDateColumn = new System.Data.DataColumn();
            this.installSoftFlagColumn = new System.Data.DataColumn();
            this.installSoftNameColumn = new System.Data.DataColumn();
            this.loadingSoftDateTimeColumn = new System.Data.DataColumn();
            this.terminalProfileDataColumn = new System.Data.DataColumn();
            this.acquiringNameDataColumn = new System.Data.DataColumn();
            this.combineFunctionsDataColumn = new System.Data.DataColumn();
            this.imageGroupDataColumn = new System.Data.DataColumn();
            this.terminalPortDataColumn = new System.Data.DataColumn();
            this.osVersionDataColumn = new System.Data.DataColumn();
            this.ctlsVersionDataColumn = new System.Data.DataColumn();
            this.eosVersionDataColumn = new System.Data.DataColumn();
            this.okButton = new NButton();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nExplorerBar1)).BeginInit();
            this.nExplorerBar1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.filterExpander)).BeginInit();
            this.filterExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nodePageSizeNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchExpander)).BeginInit();
            this.searchExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.exportExpander)).BeginInit();
            this.exportExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.terminalsReportDataGridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.terminalsReportDataSet)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.terminalsReportDataTable)).BeginInit();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.nodePageNavigator);
            this.nDecorator1.Controls.Add(this.nExplorerBar1);
            this.nDecorator1.Controls.Add(this.terminalsReportDataGridView);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(934, 749);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // nodePageNavigator
            // 
            this.nodePageNavigator.AllowFind = true;
            this.nodePageNavigator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.nodePageNavigator.CurrentPage = 0;
            this.nodePageNavigator.FilterBy = 0;
            this.nodePageNavigator.FilterBy2 = "";
            this.nodePageNavigator.FilterValue = "";
            this.nodePageNavigator.History = ((UniqueList<string>)(resources.GetObject("nodePageNavigator.History")));
            this.nodePageNavigator.IsUseHistory = false;
            this.nodePageNavigator.Location = new System.Drawing.Point(4, 693);
            this.nodePageNavigator.MaxPage = 0;
            this.nodePageNavigator.Name = "nodePageNavigator";
            this.nodePageNavigator.PromptAddition = "";
            this.nodePageNavigator.Size = new System.Drawing.Size(720, 52);
            this.nodePageNavigator.TabIndex = 5;
            // 
            // nExplorerBar1
            // 
            this.nExplorerBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.nExplorerBar1.BackColor = System.Drawing.Color.Transparent;
            this.nExplorerBar1.ClientPadding = new Nevron.UI.NPadding(8);
            this.nExplorerBar1.Controls.Add(this.filterExpander);
            this.nExplorerBar1.Controls.Add(this.searchExpander);
            this.nExplorerBar1.Controls.Add(this.exportExpander);
            this.nExplorerBar1.Location = new System.Drawing.Point(730, 4);
            this.nExplorerBar1.Name = "nExplorerBar1";
            this.nExplorerBar1.Size = new System.Drawing.Size(200, 683);
            this.nExplorerBar1.TabIndex = 1;
            this.nExplorerBar1.Text = "nExplorerBar1";
            // 
            // filterExpander
            // 
            this.filterExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.filterExpander.BackColor = System.Drawing.Color.FromArgb(255, 255, 255);
            this.filterExpander.Controls.Add(this.nodePageSizeNumericUpDown);
            this.filterExpander.Controls.Add(this.label2);
            this.filterExpander.Controls.Add(this.label3);
            this.filterExpander.Controls.Add(this.label1);
            this.filterExpander.Controls.Add(this.applyFilterButton);
            this.filterExpander.Controls.Add(this.endFilterDateTimePicker);
            this.filterExpander.Controls.Add(this.startFilterDateTimePicker);
            this.filterExpander.Location = new System.Drawing.Point(8, 8);
            this.filterExpander.Name = "filterExpander";
            this.filterExpander.Size = new System.Drawing.Size(184, 197);
            this.filterExpander.TabIndex = 0;
            this.filterExpander.Text = "%FilterBy%";
            // 
            // nodePageSizeNumericUpDown
            // 
            this.nodePageSizeNumericUpDown.Location = new System.Drawing.Point(9, 137);
            this.nodePageSizeNumericUpDown.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.nodePageSizeNumericUpDown.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nodePageSizeNumericUpDown.Name = "nodePageSizeNumericUpDown";
            this.nodePageSizeNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.nodePageSizeNumericUpDown.TabIndex = 8;
            this.nodePageSizeNumericUpDown.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 71);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(36, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "%To%";
            // 
            // label3
            // 
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Location = new System.Drawing.Point(9, 121);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(175, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "%NodePageSizeForReport_BRAVADOR%";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "%From%";
            // 
            // applyFilterButton
            // 
            this.applyFilterButton.Location = new System.Drawing.Point(51, 171);
            this.applyFilterButton.Name = "applyFilterButton";
            this.applyFilterButton.Size = new System.Drawing.Size(75, 23);
            this.applyFilterButton.TabIndex = 4;
            this.applyFilterButton.Text = "%Apply%";
            this.applyFilterButton.UseVisualStyleBackColor = false;
            this.applyFilterButton.Click += new System.EventHandler(this.applyFilterButton_Click);
            // 
            // endFilterDateTimePicker
            // 
            this.endFilterDateTimePicker.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.endFilterDateTimePicker.CalendarForeColor = System.Drawing.Color.FromArgb(0, 0, 0);
            this.endFilterDateTimePicker.CalendarMonthBackground = System.Drawing.Color.FromArgb(235, 235, 235);
            this.endFilterDateTimePicker.CalendarTitleBackColor = System.Drawing.Color.FromArgb(76, 76, 76);
            this.endFilterDateTimePicker.CalendarTitleForeColor = System.Drawing.Color.FromArgb(242, 242, 242);
            this.endFilterDateTimePicker.CalendarTrailingForeColor = System.Drawing.Color.FromArgb(153, 153, 153);
            this.endFilterDateTimePicker.Checked = false;
            this.endFilterDateTimePicker.ForeColor = System.Drawing.Color.FromArgb(0, 0, 0);
            this.endFilterDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.endFilterDateTimePicker.Location = new System.Drawing.Point(9, 87);
            this.endFilterDateTimePicker.Name = "endFilterDateTimePicker";
            this.endFilterDateTimePicker.ShowCheckBox = true;
            this.endFilterDateTimePicker.Size = new System.Drawing.Size(117, 21);
            this.endFilterDateTimePicker.TabIndex = 3;
            // 
            // startFilterDateTimePicker
            // 
            this.startFilterDateTimePicker.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.startFilterDateTimePicker.CalendarForeColor = System.Drawing.Color.FromArgb(0, 0, 0);
            this.startFilterDateTimePicker.CalendarMonthBackground = System.Drawing.Color.FromArgb(235, 235, 235);
            this.startFilterDateTimePicker.CalendarTitleBackColor = System.Drawing.Color.FromArgb(76, 76, 76);
            this.startFilterDateTimePicker.CalendarTitleForeColor = System.Drawing.Color.FromArgb(242, 242, 242);
            this.startFilterDateTimePicker.CalendarTrailingForeColor = System.Drawing.Color.FromArgb(153, 153, 153);
            this.startFilterDateTimePicker.Checked = false;
            this.startFilterDateTimePicker.ForeColor = System.Drawing.Color.FromArgb(0, 0, 0);
            this.startFilterDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.startFilterDateTimePicker.Location = new System.Drawing.Point(9, 40);
            this.startFilterDateTimePicker.Name = "startFilterDateTimePicker";
            this.startFilterDateTimePicker.ShowCheckBox = true;
            this.startFilterDateTimePicker.Size = new System.Drawing.Size(117, 21);
            this.startFilterDateTimePicker.TabIndex = 1;
            // 
            // searchExpander
            // 
            this.searchExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchExpander.BackColor = System.Drawing.Color.FromArgb(255, 255, 255);
            this.searchExpander.Controls.Add(this.findTextBox);
            this.searchExpander.Controls.Add(this.findNextButton);
            this.searchExpander.Controls.Add(this.findButton);
            this.searchExpander.Location = new System.Drawing.Point(8, 213);
            this.searchExpander.Name = "searchExpander";
            this.searchExpander.Size = new System.Drawing.Size(184, 126);
            this.searchExpander.TabIndex = 1;
            this.searchExpander.Text = "%Find%";
            // 
            // findTextBox
            // 
            this.findTextBox.CustomCopyPasteKeyHandle = false;
            this.findTextBox.DelayedChangedEventTimeout = 500;
            this.findTextBox.EnableDelayedChangedEvent = false;
            this.findTextBox.Location = new System.Drawing.Point(9, 27);
            this.findTextBox.Name = "findTextBox";
            this.findTextBox.Prompt = "";
            this.findTextBox.Size = new System.Drawing.Size(117, 18);
            this.findTextBox.TabIndex = 0;
            this.findTextBox.TrimWhenPaste = false;
            // 
            // findNextButton
            // 
            this.findNextButton.Enabled = false;
            this.findNextButton.Location = new System.Drawing.Point(9, 100);
            this.findNextButton.Name = "findNextButton";
            this.findNextButton.Size = new System.Drawing.Size(117, 23);
            this.findNextButton.TabIndex = 2;
            this.findNextButton.Text = "%Next%";
            this.findNextButton.UseVisualStyleBackColor = false;
            this.findNextButton.Click += new System.EventHandler(this.findNextButton_Click);
            // 
            // findButton
            // 
            this.findButton.Location = new System.Drawing.Point(9, 71);
            this.findButton.Name = "findButton";
            this.findButton.Size = new System.Drawing.Size(117, 23);
            this.findButton.TabIndex = 1;
            this.findButton.Text = "%MenuEditFind%";
            this.findButton.UseVisualStyleBackColor = false;
            this.findButton.Click += new System.EventHandler(this.findButton_Click);
            // 
            // exportExpander
            // 
            this.exportExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.exportExpander.BackColor = System.Drawing.Color.FromArgb(255, 255, 255);
            this.exportExpander.Controls.Add(this.csvDelimiterTextBox);
            this.exportExpander.Controls.Add(this.csvRadioButton);
            this.exportExpander.Controls.Add(this.wordRadioButton);
            this.exportExpander.Controls.Add(this.parametersAutoReportCheckBox);
            this.exportExpander.Controls.Add(this.xmlRadioButton);
            this.exportExpander.Controls.Add(this.testZIPButton);
            this.exportExpander.Controls.Add(this.printerRadioButton);
            this.exportExpander.Controls.Add(this.textRadioButton);
            this.exportExpander.Controls.Add(this.excelRadioButton);
            this.exportExpander.Controls.Add(this.pdfRadioButton);
            this.exportExpander.Controls.Add(this.exportButton);
            this.exportExpander.Location = new System.Drawing.Point(8, 347);
            this.exportExpander.Name = "exportExpander";
            this.exportExpander.Size = new System.Drawing.Size(184, 287);
            this.exportExpander.TabIndex = 2;
            this.exportExpander.Text = "%ExportNode%";
            // 
            // csvDelimiterTextBox
            // 
            this.csvDelimiterTextBox.Location = new System.Drawing.Point(154, 164);
            this.csvDelimiterTextBox.MaxLength = 1;
            this.csvDelimiterTextBox.Name = "csvDelimiterTextBox";
            this.csvDelimiterTextBox.Size = new System.Drawing.Size(14, 18);
            this.csvDelimiterTextBox.TabIndex = 10;
            this.csvDelimiterTextBox.Visible = false;
            this.csvDelimiterTextBox.Leave += new System.EventHandler(this.csvDelimiterTextBox_Leave);
            // 
            // csvRadioButton
            // 
            this.csvRadioButton.AutoSize = true;
            this.csvRadioButton.ButtonProperties.BorderOffset = 2;
            this.csvRadioButton.Location = new System.Drawing.Point(9, 165);
            this.csvRadioButton.Name = "csvRadioButton";
            this.csvRadioButton.Size = new System.Drawing.Size(62, 17);
            this.csvRadioButton.TabIndex = 9;
            this.csvRadioButton.Text = "%CSV%";
            this.csvRadioButton.TransparentBackground = true;
            this.csvRadioButton.UseVisualStyleBackColor = false;
            this.csvRadioButton.CheckedChanged += new System.EventHandler(this.csvRadioButton_CheckedChanged);
            // 
            // wordRadioButton
            // 
            this.wordRadioButton.AutoSize = true;
            this.wordRadioButton.ButtonProperties.BorderOffset = 2;
            this.wordRadioButton.Location = new System.Drawing.Point(9, 142);
            this.wordRadioButton.Name = "wordRadioButton";
            this.wordRadioButton.Size = new System.Drawing.Size(67, 17);
            this.wordRadioButton.TabIndex = 8;
            this.wordRadioButton.Text = "%Word%";
            this.wordRadioButton.TransparentBackground = true;
            this.wordRadioButton.UseVisualStyleBackColor = false;
            // 
            // parametersAutoReportCheckBox
            // 
            this.parametersAutoReportCheckBox.AutoSize = true;
            this.parametersAutoReportCheckBox.ButtonProperties.BorderOffset = 2;
            this.parametersAutoReportCheckBox.Location = new System.Drawing.Point(9, 267);
            this.parametersAutoReportCheckBox.Name = "parametersAutoReportCheckBox";
            this.parametersAutoReportCheckBox.Size = new System.Drawing.Size(180, 17);
            this.parametersAutoReportCheckBox.TabIndex = 7;
            this.parametersAutoReportCheckBox.Text = "%ParametersAutoReport_BRAVADOR%";
            this.parametersAutoReportCheckBox.CheckedChanged += new System.EventHandler(this.parametersAutoReportCheckBox_CheckedChanged);
            // 
            // xmlRadioButton
            // 
            this.xmlRadioButton.AutoSize = true;
            this.xmlRadioButton.ButtonProperties.BorderOffset = 2;
            this.xmlRadioButton.Location = new System.Drawing.Point(9, 118);
            this.xmlRadioButton.Name = "xmlRadioButton";
            this.xmlRadioButton.Size = new System.Drawing.Size(63, 17);
            this.xmlRadioButton.TabIndex = 6;
            this.xmlRadioButton.Text = "%XML%";
            this.xmlRadioButton.TransparentBackground = true;
            this.xmlRadioButton.UseVisualStyleBackColor = false;
            // 
            // testZIPButton
            // 
            this.testZIPButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.testZIPButton.Location = new System.Drawing.Point(62, 209);
            this.testZIPButton.Name = "testZIPButton";
            this.testZIPButton.Size = new System.Drawing.Size(117, 23);
            this.testZIPButton.TabIndex = 5;
            this.testZIPButton.Text = "%TestReportZIP_BRAVADOR%";
            this.testZIPButton.UseVisualStyleBackColor = false;
            this.testZIPButton.Visible = false;
            this.testZIPButton.Click += new System.EventHandler(this.testZIPButton_Click);
            // 
            // printerRadioButton
            // 
            this.printerRadioButton.AutoSize = true;
            this.printerRadioButton.ButtonProperties.BorderOffset = 2;
            this.printerRadioButton.Location = new System.Drawing.Point(9, 95);
            this.printerRadioButton.Name = "printerRadioButton";
            this.printerRadioButton.Size = new System.Drawing.Size(71, 17);
            this.printerRadioButton.TabIndex = 3;
            this.printerRadioButton.Text = "%Printer%";
            this.printerRadioButton.TransparentBackground = true;
            this.printerRadioButton.UseVisualStyleBackColor = false;
            this.printerRadioButton.CheckedChanged += new System.EventHandler(this.printerRadioButton_CheckedChanged);
            // 
            // textRadioButton
            // 
            this.textRadioButton.AutoSize = true;
            this.textRadioButton.ButtonProperties.BorderOffset = 2;
            this.textRadioButton.Location = new System.Drawing.Point(9, 72);
            this.textRadioButton.Name = "textRadioButton";
            this.textRadioButton.Size = new System.Drawing.Size(62, 17);
            this.textRadioButton.TabIndex = 2;
            this.textRadioButton.Text = "%Text%";
            this.textRadioButton.TransparentBackground = true;
            this.textRadioButton.UseVisualStyleBackColor = false;
            // 
            // excelRadioButton
            // 
            this.excelRadioButton.AutoSize = true;
            this.excelRadioButton.ButtonProperties.BorderOffset = 2;
            this.excelRadioButton.Location = new System.Drawing.Point(9, 50);
            this.excelRadioButton.Name = "excelRadioButton";
            this.excelRadioButton.Size = new System.Drawing.Size(67, 17);
            this.excelRadioButton.TabIndex = 1;
            this.excelRadioButton.Text = "%Excel%";
            this.excelRadioButton.TransparentBackground = true;
            this.excelRadioButton.UseVisualStyleBackColor = false;
            // 
            // pdfRadioButton
            // 
            this.pdfRadioButton.AutoSize = true;
            this.pdfRadioButton.ButtonProperties.BorderOffset = 2;
            this.pdfRadioButton.Checked = true;
            this.pdfRadioButton.Location = new System.Drawing.Point(9, 27);
            this.pdfRadioButton.Name = "pdfRadioButton";
            this.pdfRadioButton.Size = new System.Drawing.Size(62, 17);
            this.pdfRadioButton.TabIndex = 0;
            this.pdfRadioButton.TabStop = true;
            this.pdfRadioButton.Text = "%PDF%";
            this.pdfRadioButton.TransparentBackground = true;
            this.pdfRadioButton.UseVisualStyleBackColor = false;
            // 
            // exportButton
            // 
            this.exportButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.exportButton.Location = new System.Drawing.Point(62, 238);
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new System.Drawing.Size(117, 23);
            this.exportButton.TabIndex = 4;
            this.exportButton.Text = "%ExportNode%";
            this.exportButton.UseVisualStyleBackColor = false;
            this.exportButton.Click += new System.EventHandler(this.exportButton_Click);
            // 
            // terminalsReportDataGridView
            // 
            this.terminalsReportDataGridView.AllowUserToAddRows = false;
            this.terminalsReportDataGridView.AllowUserToDeleteRows = false;
            this.terminalsReportDataGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.terminalsReportDataGridView.AutoGenerateColumns = false;
            this.terminalsReportDataGridView.BackgroundColor = System.Drawing.Color.FromArgb(225, 225, 225);
            this.terminalsReportDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.terminalsReportDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dateColumnDataGridViewTextBoxColumn,
            this.terminalIdColumnDataGridViewTextBoxColumn,
            this.serialNumberColumnDataGridViewTextBoxColumn,
            this.addressColumnDataGridViewTextBoxColumn,
            this.ownerColumnDataGridViewTextBoxColumn,
            this.terminalModelColumnDataGridViewTextBoxColumn,
            this.authHostColumnDataGridViewTextBoxColumn,
            this.smartSaleColumnDataGridViewTextBoxColumn,
            this.tIDColumnDataGridViewTextBoxColumn,
            this.mIDColumnDataGridViewTextBoxColumn,
            this.licensedColumnDataGridViewTextBoxColumn,
            this.softVersionColumnDataGridViewTextBoxColumn,
            this.acquiringAuthHostPortsDataGridViewTextBoxColumn,
            this.changingDateColumnDataGridViewTextBoxColumn,
            this.publishingDateColumnDataGridViewTextBoxColumn,
            this.loadingDateColumnDataGridViewTextBoxColumn,
            this.loadingSoftDateTimeDataGridViewTextBoxColumn,
            this.installSoftFlagColumnDataGridViewTextBoxColumn,
            this.installSoftNameColumnDataGridViewTextBoxColumn,
            this.terminalProfileColumnDataGridViewTextBoxColumn,
            this.acquiringNameColumnDataGridViewTextBoxColumn,
            this.combineFunctionsColumnDataGridViewTextBoxColumn,
            this.imageGroupColumnDataGridViewTextBoxColumn,
            this.terminalPortColumnDataGridViewTextBoxColumn,
            this.osVersionColumnDataGridViewTextBoxColumn,
            this.ctlsVersionColumnDataGridViewTextBoxColumn,
            this.eosVersionColumnDataGridViewTextBoxColumn});
            this.terminalsReportDataGridView.DataMember = "TerminalsReportTable";
            this.terminalsReportDataGridView.DataSource = this.terminalsReportDataSet;
            this.terminalsReportDataGridView.GridColor = System.Drawing.Color.FromArgb(180, 180, 180);
            this.terminalsReportDataGridView.Location = new System.Drawing.Point(4, 4);
            this.terminalsReportDataGridView.Name = "terminalsReportDataGridView";
            this.terminalsReportDataGridView.ReadOnly = true;
            this.terminalsReportDataGridView.RowHeadersWidth = 11;
            this.terminalsReportDataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.terminalsReportDataGridView.Size = new System.Drawing.Size(720, 683);
            this.terminalsReportDataGridView.TabIndex = 0;
            this.terminalsReportDataGridView.Resize += new System.EventHandler(this.logsDataGridView_Resize);
            // 
            // dateColumnDataGridViewTextBoxColumn
            // 
            this.dateColumnDataGridViewTextBoxColumn.DataPropertyName = "dateColumn";
            this.dateColumnDataGridViewTextBoxColumn.HeaderText = "%CreationDate%";
            this.dateColumnDataGridViewTextBoxColumn.Name = "dateColumnDataGridViewTextBoxColumn";
            this.dateColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // terminalIdColumnDataGridViewTextBoxColumn
            // 
            this.terminalIdColumnDataGridViewTextBoxColumn.DataPropertyName = "terminalIdColumn";
            this.terminalIdColumnDataGridViewTextBoxColumn.HeaderText = "%TerminalID_BRAVADOR%";
            this.terminalIdColumnDataGridViewTextBoxColumn.Name = "terminalIdColumnDataGridViewTextBoxColumn";
            this.terminalIdColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // serialNumberColumnDataGridViewTextBoxColumn
            // 
            this.serialNumberColumnDataGridViewTextBoxColumn.DataPropertyName = "serialNumberColumn";
            this.serialNumberColumnDataGridViewTextBoxColumn.HeaderText = "%SerialNumber_BRAVADOR%";
            this.serialNumberColumnDataGridViewTextBoxColumn.Name = "serialNumberColumnDataGridViewTextBoxColumn";
            this.serialNumberColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // addressColumnDataGridViewTextBoxColumn
            // 
            this.addressColumnDataGridViewTextBoxColumn.DataPropertyName = "addressColumn";
            this.addressColumnDataGridViewTextBoxColumn.HeaderText = "%Address_BRAVADOR%";
            this.addressColumnDataGridViewTextBoxColumn.Name = "addressColumnDataGridViewTextBoxColumn";
            this.addressColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // ownerColumnDataGridViewTextBoxColumn
            // 
            this.ownerColumnDataGridViewTextBoxColumn.DataPropertyName = "ownerColumn";
            this.ownerColumnDataGridViewTextBoxColumn.HeaderText = "%Owner_BRAVADOR%";
            this.ownerColumnDataGridViewTextBoxColumn.Name = "ownerColumnDataGridViewTextBoxColumn";
            this.ownerColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // terminalModelColumnDataGridViewTextBoxColumn
            // 
            this.terminalModelColumnDataGridViewTextBoxColumn.DataPropertyName = "terminalModelColumn";
            this.terminalModelColumnDataGridViewTextBoxColumn.HeaderText = "%TerminalModel_BRAVADOR%";
            this.terminalModelColumnDataGridViewTextBoxColumn.Name = "terminalModelColumnDataGridViewTextBoxColumn";
            this.terminalModelColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // authHostColumnDataGridViewTextBoxColumn
            // 
            this.authHostColumnDataGridViewTextBoxColumn.DataPropertyName = "authHostColumn";
            this.authHostColumnDataGridViewTextBoxColumn.HeaderText = "%AuthHostPort_BRAVADOR%";
            this.authHostColumnDataGridViewTextBoxColumn.Name = "authHostColumnDataGridViewTextBoxColumn";
            this.authHostColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // smartSaleColumnDataGridViewTextBoxColumn
            // 
            this.smartSaleColumnDataGridViewTextBoxColumn.DataPropertyName = "smartSaleColumn";
            this.smartSaleColumnDataGridViewTextBoxColumn.HeaderText = "%SmartSale_BRAVADOR%";
            this.smartSaleColumnDataGridViewTextBoxColumn.Name = "smartSaleColumnDataGridViewTextBoxColumn";
            this.smartSaleColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // tIDColumnDataGridViewTextBoxColumn
            // 
            this.tIDColumnDataGridViewTextBoxColumn.DataPropertyName = "TIDColumn";
            this.tIDColumnDataGridViewTextBoxColumn.HeaderText = "%TID_BRAVADOR%";
            this.tIDColumnDataGridViewTextBoxColumn.Name = "tIDColumnDataGridViewTextBoxColumn";
            this.tIDColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // mIDColumnDataGridViewTextBoxColumn
            // 
            this.mIDColumnDataGridViewTextBoxColumn.DataPropertyName = "MIDColumn";
            this.mIDColumnDataGridViewTextBoxColumn.HeaderText = "%MID_BRAVADOR%";
            this.mIDColumnDataGridViewTextBoxColumn.Name = "mIDColumnDataGridViewTextBoxColumn";
            this.mIDColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // licensedColumnDataGridViewTextBoxColumn
            // 
            this.licensedColumnDataGridViewTextBoxColumn.DataPropertyName = "LicensedColumn";
            this.licensedColumnDataGridViewTextBoxColumn.HeaderText = "%Licensed_BRAVADOR%";
            this.licensedColumnDataGridViewTextBoxColumn.Name = "licensedColumnDataGridViewTextBoxColumn";
            this.licensedColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // softVersionColumnDataGridViewTextBoxColumn
            // 
            this.softVersionColumnDataGridViewTextBoxColumn.DataPropertyName = "SoftVersionColumn";
            this.softVersionColumnDataGridViewTextBoxColumn.HeaderText = "%SoftVersion_BRAVADOR%";
            this.softVersionColumnDataGridViewTextBoxColumn.Name = "softVersionColumnDataGridViewTextBoxColumn";
            this.softVersionColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // acquiringAuthHostPortsDataGridViewTextBoxColumn
            // 
            this.acquiringAuthHostPortsDataGridViewTextBoxColumn.DataPropertyName = "AcquiringAuthHostPorts";
            this.acquiringAuthHostPortsDataGridViewTextBoxColumn.HeaderText = "%AcquiringAuthHostPorts_BRAVADOR%";
            this.acquiringAuthHostPortsDataGridViewTextBoxColumn.Name = "acquiringAuthHostPortsDataGridViewTextBoxColumn";
            this.acquiringAuthHostPortsDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // changingDateColumnDataGridViewTextBoxColumn
            // 
            this.changingDateColumnDataGridViewTextBoxColumn.DataPropertyName = "changingDateColumn";
            this.changingDateColumnDataGridViewTextBoxColumn.HeaderText = "%ChangingDate_BRAVADOR%";
            this.changingDateColumnDataGridViewTextBoxColumn.Name = "changingDateColumnDataGridViewTextBoxColumn";
            this.changingDateColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // publishingDateColumnDataGridViewTextBoxColumn
            // 
            this.publishingDateColumnDataGridViewTextBoxColumn.DataPropertyName = "publishingDateColumn";
            this.publishingDateColumnDataGridViewTextBoxColumn.HeaderText = "%PublishingDate_BRAVADOR%";
            this.publishingDateColumnDataGridViewTextBoxColumn.Name = "publishingDateColumnDataGridViewTextBoxColumn";
            this.publishingDateColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // loadingDateColumnDataGridViewTextBoxColumn
            // 
            this.loadingDateColumnDataGridViewTextBoxColumn.DataPropertyName = "loadingDateColumn";
            this.loadingDateColumnDataGridViewTextBoxColumn.HeaderText = "%LoadingDate_BRAVADOR%";
            this.loadingDateColumnDataGridViewTextBoxColumn.Name = "loadingDateColumnDataGridViewTextBoxColumn";
            this.loadingDateColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // loadingSoftDateTimeDataGridViewTextBoxColumn
            // 
            this.loadingSoftDateTimeDataGridViewTextBoxColumn.DataPropertyName = "loadingSoftDateTime";
            this.loadingSoftDateTimeDataGridViewTextBoxColumn.HeaderText = "%LoadingSoftDate_BRAVADOR%";
            this.loadingSoftDateTimeDataGridViewTextBoxColumn.Name = "loadingSoftDateTimeDataGridViewTextBoxColumn";
            this.loadingSoftDateTimeDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // installSoftFlagColumnDataGridViewTextBoxColumn
            // 
            this.installSoftFlagColumnDataGridViewTextBoxColumn.DataPropertyName = "installSoftFlagColumn";
            this.installSoftFlagColumnDataGridViewTextBoxColumn.HeaderText = "%InstallSoftFlag_BRAVADOR%";
            this.installSoftFlagColumnDataGridViewTextBoxColumn.Name = "installSoftFlagColumnDataGridViewTextBoxColumn";
            this.installSoftFlagColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // installSoftNameColumnDataGridViewTextBoxColumn
            // 
            this.installSoftNameColumnDataGridViewTextBoxColumn.DataPropertyName = "installSoftNameColumn";
            this.installSoftNameColumnDataGridViewTextBoxColumn.HeaderText = "%InstallSoft_BRAVADOR%";
            this.installSoftNameColumnDataGridViewTextBoxColumn.Name = "installSoftNameColumnDataGridViewTextBoxColumn";
            this.installSoftNameColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // terminalProfileColumnDataGridViewTextBoxColumn
            // 
            this.terminalProfileColumnDataGridViewTextBoxColumn.DataPropertyName = "TerminalProfileColumn";
            this.terminalProfileColumnDataGridViewTextBoxColumn.HeaderText = "%TerminalProfile_BRAVADOR%";
            this.terminalProfileColumnDataGridViewTextBoxColumn.Name = "terminalProfileColumnDataGridViewTextBoxColumn";
            this.terminalProfileColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // acquiringNameColumnDataGridViewTextBoxColumn
            // 
            this.acquiringNameColumnDataGridViewTextBoxColumn.DataPropertyName = "AcquiringNameColumn";
            this.acquiringNameColumnDataGridViewTextBoxColumn.HeaderText = "%AcquiringName_BRAVADOR%";
            this.acquiringNameColumnDataGridViewTextBoxColumn.Name = "acquiringNameColumnDataGridViewTextBoxColumn";
            this.acquiringNameColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // combineFunctionsColumnDataGridViewTextBoxColumn
            // 
            this.combineFunctionsColumnDataGridViewTextBoxColumn.DataPropertyName = "CombineFunctionsColumn";
            this.combineFunctionsColumnDataGridViewTextBoxColumn.HeaderText = "%CombineFunctions_BRAVADOR%";
            this.combineFunctionsColumnDataGridViewTextBoxColumn.Name = "combineFunctionsColumnDataGridViewTextBoxColumn";
            this.combineFunctionsColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // imageGroupColumnDataGridViewTextBoxColumn
            // 
            this.imageGroupColumnDataGridViewTextBoxColumn.DataPropertyName = "ImageGroupColumn";
            this.imageGroupColumnDataGridViewTextBoxColumn.HeaderText = "%ImageGroup_BRAVADOR%";
            this.imageGroupColumnDataGridViewTextBoxColumn.Name = "imageGroupColumnDataGridViewTextBoxColumn";
            this.imageGroupColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // terminalPortColumnDataGridViewTextBoxColumn
            // 
            this.terminalPortColumnDataGridViewTextBoxColumn.DataPropertyName = "TerminalPortColumn";
            this.terminalPortColumnDataGridViewTextBoxColumn.HeaderText = "%TerminalPort_BRAVADOR%";
            this.terminalPortColumnDataGridViewTextBoxColumn.Name = "terminalPortColumnDataGridViewTextBoxColumn";
            this.terminalPortColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // osVersionColumnDataGridViewTextBoxColumn
            // 
            this.osVersionColumnDataGridViewTextBoxColumn.DataPropertyName = "OSVersionColumn";
            this.osVersionColumnDataGridViewTextBoxColumn.HeaderText = "%OSVersion_BRAVADOR%";
            this.osVersionColumnDataGridViewTextBoxColumn.Name = "osVersionColumnDataGridViewTextBoxColumn";
            this.osVersionColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // ctlsVersionColumnDataGridViewTextBoxColumn
            // 
            this.ctlsVersionColumnDataGridViewTextBoxColumn.DataPropertyName = "CTLSVersionColumn";
            this.ctlsVersionColumnDataGridViewTextBoxColumn.HeaderText = "%CTLSVersion_BRAVADOR%";
            this.ctlsVersionColumnDataGridViewTextBoxColumn.Name = "ctlsVersionColumnDataGridViewTextBoxColumn";
            this.ctlsVersionColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // eosVersionColumnDataGridViewTextBoxColumn
            // 
            this.eosVersionColumnDataGridViewTextBoxColumn.DataPropertyName = "EOSVersionColumn";
            this.eosVersionColumnDataGridViewTextBoxColumn.HeaderText = "%EOSVersion_BRAVADOR%";
            this.eosVersionColumnDataGridViewTextBoxColumn.Name = "eosVersionColumnDataGridViewTextBoxColumn";
            this.eosVersionColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // terminalsReportDataSet
            // 
            this.terminalsReportDataSet.DataSetName = "TerminalsReportDataSet";
            this.terminalsReportDataSet.Tables.AddRange(new System.Data.DataTable[] {
            this.terminalsReportDataTable});
            // 
            // terminalsReportDataTable
            // 
            this.terminalsReportDataTable.Columns.AddRange(new System.Data.DataColumn[] {
            this.dateDataColumn,
            this.terminalIdColumn,
            this.serialNumberDataColumn,
            this.dataColumn1,
            this.dataColumn2,
            this.dataColumn3,
            this.dataColumn4,
            this.dataColumn5,
            this.TIDdataColumn,
            this.MIDataColumn,
            this.licensedDataColumn,
            this.softVersionDataColumn,
            this.AcquiringAuthHostPortsDataColumn,
            this.changingDateColumn,
            this.publishingDateColumn,
            this.loadingDateColumn,
            this.installSoftFlagColumn,
            this.installSoftNameColumn,
            this.loadingSoftDateTimeColumn,
            this.terminalProfileDataColumn,
            this.acquiringNameDataColumn,
            this.combineFunctionsDataColumn,
            this.imageGroupDataColumn,
            this.terminalPortDataColumn,
            this.osVersionDataColumn,
            this.ctlsVersionDataColumn,
            this.eosVersionDataColumn});
            this.terminalsReportDataTable.TableName = "TerminalsReportTable";
            // 
            // dateDataColumn
            // 
            this.dateDataColumn.Caption = "%Date%";
            this.dateDataColumn.ColumnName = "dateColumn";
            // 
            // terminalIdColumn
            // 
            this.terminalIdColumn.Caption = "%TerminalId%";
            this.terminalIdColumn.ColumnName = "terminalIdColumn";
            // 
            // serialNumberDataColumn
            // 
            this.serialNumberDataColumn.Caption = "%serialNumber%";
            this.serialNumberDataColumn.ColumnName = "serialNumberColumn";
            // 
            // dataColumn1
            // 
            this.dataColumn1.Caption = "%Address_BRAVADOR%";
            this.dataColumn1.ColumnName = "addressColumn";
            // 
            // dataColumn2
            // 
            this.dataColumn2.Caption = "%Owner_BRAVADOR%";
            this.dataColumn2.ColumnName = "ownerColumn";
            // 
            // dataColumn3
            // 
            this.dataColumn3.Caption = "%TerminalModel_BRAVADOR%";
            this.dataColumn3.ColumnName = "terminalModelColumn";
            // 
            // dataColumn4
            // 
            this.dataColumn4.Caption = "%AuthHost_BRAVADOR%";
            this.dataColumn4.ColumnName = "authHostColumn";
            // 
            // dataColumn5
            // 
            this.dataColumn5.Caption = "%SmartSale_BRAVADOR%";
            this.dataColumn5.ColumnName = "smartSaleColumn";
            // 
            // TIDdataColumn
            // 
            this.TIDdataColumn.Caption = "%TID_BRAVADOR%";
            this.TIDdataColumn.ColumnName = "TIDColumn";
            // 
            // MIDataColumn
            // 
            this.MIDataColumn.Caption = "%MID_BRAVADOR%";
            this.MIDataColumn.ColumnName = "MIDColumn";
            // 
            // licensedDataColumn
            // 
            this.licensedDataColumn.Caption = "%Licensed_BRAVADOR%";
            this.licensedDataColumn.ColumnName = "LicensedColumn";
            // 
            // softVersionDataColumn
            // 
            this.softVersionDataColumn.Caption = "%SoftVersion_BRAVADOR%";
            this.softVersionDataColumn.ColumnName = "SoftVersionColumn";
            // 
            // AcquiringAuthHostPortsDataColumn
            // 
            this.AcquiringAuthHostPortsDataColumn.Caption = "%AcquiringAuthHostPorts_BRAVADOR%";
            this.AcquiringAuthHostPortsDataColumn.ColumnName = "AcquiringAuthHostPorts";
            // 
            // changingDateColumn
            // 
            this.changingDateColumn.Caption = "%ChangingDate_BRAVADOR%";
            this.changingDateColumn.ColumnName = "changingDateColumn";
            // 
            // publishingDateColumn
            // 
            this.publishingDateColumn.Caption = "%PublishingDate_BRAVADOR%";
            this.publishingDateColumn.ColumnName = "publishingDateColumn";
            // 
            // loadingDateColumn
            // 
            this.loadingDateColumn.Caption = "%loadingDate_BRAVADOR%";
            this.loadingDateColumn.ColumnName = "loadingDateColumn";
            // 
            // installSoftFlagColumn
            // 
            this.installSoftFlagColumn.Caption = "%InstallSoftFlag_BRAVADOR%";
            this.installSoftFlagColumn.ColumnName = "installSoftFlagColumn";
            // 
            // installSoftNameColumn
            // 
            this.installSoftNameColumn.Caption = "%InstallSoft_BRAVADOR%";
            this.installSoftNameColumn.ColumnName = "installSoftNameColumn";
            // 
            // loadingSoftDateTimeColumn
            // 
            this.loadingSoftDateTimeColumn.Caption = "%LoadingSoftDateTime_BRAVADOR%";
            this.loadingSoftDateTimeColumn.ColumnName = "loadingSoftDateTime";
            // 
            // terminalProfileDataColumn
            // 
            this.terminalProfileDataColumn.Caption = "%TerminalProfile_BRAVADOR%";
            this.terminalProfileDataColumn.ColumnName = "TerminalProfileColumn";
            // 
            // acquiringNameDataColumn
            // 
            this.acquiringNameDataColumn.Caption = "%AcquiringName_BRAVADOR%";
            this.acquiringNameDataColumn.ColumnName = "AcquiringNameColumn";
            // 
            // combineFunctionsDataColumn
            // 
            this.combineFunctionsDataColumn.Caption = "%CombineFunctions_BRAVADOR%";
            this.combineFunctionsDataColumn.ColumnName = "CombineFunctionsColumn";
            // 
            // imageGroupDataColumn
            // 
            this.imageGroupDataColumn.Caption = "%ImageGroup_BRAVADOR%";
            this.imageGroupDataColumn.ColumnName = "ImageGroupColumn";
            // 
            // terminalPortDataColumn
            // 
            this.terminalPortDataColumn.Caption = "%TerminalPort_BRAVADOR%";
            this.terminalPortDataColumn.ColumnName = "TerminalPortColumn";
            // 
            // osVersionDataColumn
            // 
            this.osVersionDataColumn.Caption = "%OSVersion_BRAVADOR%";
            this.osVersionDataColumn.ColumnName = "OSVersionColumn";
            // 
            // ctlsVersionDataColumn
            // 
            this.ctlsVersionDataColumn.Caption = "%CTLSVersion_BRAVADOR%";
            this.ctlsVersionDataColumn.ColumnName = "CTLSVersionColumn";
            // 
            // eosVersionDataColumn
            // 
            this.eosVersionDataColumn.Caption = "%EOSVersion_BRAVADOR%";
            this.eosVersionDataColumn.ColumnName = "EOSVersionColumn";
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(847, 714);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // TerminalsReportDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(934, 749);
            this.Controls.Add(this.nDecorator1);
            this.KeyPreview = true;
            this.Name = "TerminalsReportDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%TerminalsReportDialog_BRAVADOR%";
            this.Load += new System.EventHandler(this.TerminalsReportDialog_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TerminalsReportDialog_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nExplorerBar1)).EndInit();
            this.nExplorerBar1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.filterExpander)).EndInit();
            this.filterExpander.ResumeLayout(false);
            this.filterExpander.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nodePageSizeNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchExpander)).EndInit();
            this.searchExpander.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.exportExpander)).EndInit();
            this.exportExpander.ResumeLayout(false);
            this.exportExpander.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.terminalsReportDataGridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.terminalsReportDataSet)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.terminalsReportDataTable)).EndInit();
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components = null;
        private NDecorator nDecorator1;
        /// <summary>
        /// Its DialogResult is OK, which closes the form when it is shown modally.
        /// </summary>
        private NButton okButton;
        private NButton exportButton;
        private NButton findButton;
        /// <summary>
        /// Grid bound to terminalsReportDataTable. Search and the selected-rows export rely on its
        /// cell positions.
        /// </summary>
        private NDataGridView terminalsReportDataGridView;
        private System.Data.DataSet terminalsReportDataSet;
        /// <summary>
        /// Row store for the grid. Fill rewrites it on every load.
        /// </summary>
        private System.Data.DataTable terminalsReportDataTable;
        private System.Data.DataColumn dateDataColumn;
        private System.Data.DataColumn terminalIdColumn;
        private System.Data.DataColumn serialNumberDataColumn;
        private NExpander searchExpander;
        private NExpander filterExpander;
        /// <summary>
        /// Starts disabled. Find enables it after a match, and Find Next disables it when the
        /// search runs out.
        /// </summary>
        private NButton findNextButton;
        private NDateTimePicker startFilterDateTimePicker;
        private NDateTimePicker endFilterDateTimePicker;
        private NExpander exportExpander;
        private NButton applyFilterButton;
        private NExplorerBar nExplorerBar1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private NRadioButton excelRadioButton;
        private NRadioButton pdfRadioButton;
        private TextBoxWithPrompt findTextBox;
        private NRadioButton textRadioButton;
        private NRadioButton printerRadioButton;
        private System.Data.DataColumn dataColumn1;
        private System.Data.DataColumn dataColumn2;
        private System.Data.DataColumn dataColumn3;
        private System.Data.DataColumn dataColumn4;
        private System.Data.DataColumn dataColumn5;
        /// <summary>
        /// Hidden unless a /testreport argument is present.
        /// </summary>
        private NButton testZIPButton;
        private System.Data.DataColumn TIDdataColumn;
        private System.Data.DataColumn MIDataColumn;
        private System.Data.DataColumn licensedDataColumn;
        private System.Data.DataColumn softVersionDataColumn;
        /// <summary>
        /// Setting CurrentPage raises OnPageValueChanged, and its filter box raises
        /// OnApplyFilterButtonClicked.
        /// </summary>
        private NodePageNavigator nodePageNavigator;
        private System.Data.DataColumn AcquiringAuthHostPortsDataColumn;
        private System.Data.DataColumn changingDateColumn;
        private System.Data.DataColumn publishingDateColumn;
        private System.Data.DataColumn loadingDateColumn;
        private System.Data.DataColumn installSoftFlagColumn;
        private System.Data.DataColumn installSoftNameColumn;
        private System.Data.DataColumn loadingSoftDateTimeColumn;
        private System.Data.DataColumn terminalProfileDataColumn;
        private System.Data.DataColumn acquiringNameDataColumn;
        private System.Data.DataColumn combineFunctionsDataColumn;
        private System.Data.DataColumn imageGroupDataColumn;
        private System.Data.DataColumn terminalPortDataColumn;
        private System.Data.DataColumn osVersionDataColumn;
        private System.Data.DataColumn ctlsVersionDataColumn;
        private System.Data.DataColumn eosVersionDataColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn dateColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn terminalIdColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn serialNumberColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn addressColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn ownerColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn terminalModelColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn authHostColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn smartSaleColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn tIDColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn mIDColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn licensedColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn softVersionColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn acquiringAuthHostPortsDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn changingDateColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn publishingDateColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn loadingDateColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn loadingSoftDateTimeDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn installSoftFlagColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn installSoftNameColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn terminalProfileColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn acquiringNameColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn combineFunctionsColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn imageGroupColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn terminalPortColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn osVersionColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn ctlsVersionColumnDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn eosVersionColumnDataGridViewTextBoxColumn;
        /// <summary>
        /// Also decides, at load time, whether rows carry their XML.
        /// </summary>
        private NRadioButton xmlRadioButton;
        /// <summary>
        /// Selects the auto report path in ExportHelper and disables the filter panel while
        /// checked.
        /// </summary>
        private NCheckBox parametersAutoReportCheckBox;
        private NRadioButton wordRadioButton;
        private NRadioButton csvRadioButton;
        private NTextBox csvDelimiterTextBox;
        private System.Windows.Forms.Label label3;
        private NNumericUpDown nodePageSizeNumericUpDown;
    }
}
