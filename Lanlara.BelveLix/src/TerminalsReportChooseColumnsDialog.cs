/*
 * Shows a checklist of terminal report columns and keeps the user's choice in the
 * TerminalReportColumns setting. The constructor builds the list from the default columns and the
 * columns found in two schema element lists, ticks the saved ones, and fills the checklist
 * control. Pressing OK writes the control's text back to the setting, and SelectedColumns parses
 * that same text. Resizing the form re-fits the checklist height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// Column picker for the terminal report. The checklist is built in the constructor and read
    /// back through SelectedColumns.
    /// </summary>
    public class TerminalsReportChooseColumnsDialog : LocalizableDialog
    {
        public TerminalsReportChooseColumnsDialog(UniqueList<XmlSchemaElement> reportNodeSchemas, UniqueList<XmlSchemaElement> customSchemaReportElements)
        {
            InitializeComponent();
            Localize();
            
            var defaultColumns = TerminalsReport.GetColumns();
            var addedColumns = TerminalsReport.GetAddedColumns(reportNodeSchemas);
            Util.AddRange(addedColumns, TerminalsReport.GetAddedColumns(customSchemaReportElements));
            // selectedColumns runs parallel to columns: the n-th flag belongs to the n-th name, so
            // every loop must add to both lists together.
            var selectedColumns = new List<bool>();
            // Default columns come first, then the columns from both schema lists. A column is
            // ticked when its name appears in the saved TerminalReportColumns setting.
            foreach (var name in defaultColumns.Keys)
            {
                columns.Add(name);
                selectedColumns.Add(BelveLixPluginSettings.TerminalReportColumns.Contains(name));
            }
            foreach (var name in addedColumns.Keys)
            {
                columns.Add(name);
                selectedColumns.Add(BelveLixPluginSettings.TerminalReportColumns.Contains(name));
            }
            columnsChoice.Fill(columns, selectedColumns);
        }

        /// <summary>
        /// Filled only in the constructor and handed to the checklist together with the flags.
        /// </summary>
        readonly UniqueList<string> columns = new UniqueList<string>();

        private void okButton_Click(object sender, EventArgs e)
        {
            // The setting is written only on OK; Cancel leaves the saved columns as they were.
            BelveLixPluginSettings.TerminalReportColumns = columnsChoice.Text;
        }
        
        /// <summary>
        /// Reads the control's current text, not the saved setting, so after Cancel it still
        /// returns whatever the user ticked.
        /// </summary>
        public List<string> SelectedColumns
        {
            get
            {
                // The control's text is a ';'-separated list and empty entries are dropped, so
                // "A;;B;" gives ["A", "B"].
                return new List<string>(columnsChoice.Text.Split(new []
                {
                    ';'
                }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Keeps the checklist's height fitted to the form when the user resizes it.
        /// </summary>
        private void TerminalsReportChooseColumnsDialog_SizeChanged(object sender, EventArgs e)
        {
            columnsChoice.AdjustHeight();
        }

        private System.ComponentModel.IContainer components;
        private NDecorator nDecorator1;
        private NButton cancelButton;
        private NButton okButton;
        private ChoiceDropDownControl columnsChoice;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls that the constructor then fills. OK and Cancel close the dialog
        /// through their DialogResult values, and only OK also runs okButton_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.nDecorator1 = new NDecorator();
            this.columnsChoice = new ChoiceDropDownControl();
            this.cancelButton = new NButton();
            this.okButton = new NButton();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.columnsChoice);
            this.nDecorator1.Controls.Add(this.cancelButton);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Dock = DockStyle.Fill;
            this.nDecorator1.Location = new Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new Size(284, 612);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // columnsChoice
            // 
            this.columnsChoice.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.columnsChoice.BackColor = Color.White;
            this.columnsChoice.Font = new Font("Tahoma", 8.830189F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.columnsChoice.Location = new Point(12, 5);
            this.columnsChoice.Margin = new Padding(3, 4, 3, 4);
            this.columnsChoice.Name = "columnsChoice";
            this.columnsChoice.ShowOKButton = false;
            this.columnsChoice.Size = new Size(260, 565);
            this.columnsChoice.TabIndex = 0;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(197, 577);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(116, 577);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // TerminalsReportChooseColumnsDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 612);
            this.Controls.Add(this.nDecorator1);
            this.Name = "TerminalsReportChooseColumnsDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "%TerminalsReportChooseColumnsDialogCaption%";
            this.SizeChanged += new EventHandler(this.TerminalsReportChooseColumnsDialog_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
