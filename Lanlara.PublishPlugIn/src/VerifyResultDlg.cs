/*
 * Shows a summary of a verify or publish run: how many terminals were processed, how many are
 * without errors, with errors and with warnings, all counted from one dictionary of per-anchor
 * error info. The constructor fills the labels through NodeVerifier counters and hands the same
 * dictionary and application to the shared VerifyResultDetailsEx instance if one exists. On load,
 * that details window is hidden unless the dockable interface is on. Report opens the details view
 * and closes this dialog with OK. The isVerifyWindow flag picks verify or publish captions and is
 * passed on to the details view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.PublishLibrary;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.PublishPlugIn {
    internal class VerifyResultDlg : LocalizableDialog {
        private NRichTextLabel verifyDone;
        private Label totalVerified;
        private NRichTextLabel totalVerifiedNumber;
        private NRichTextLabel foundErrorsNumber;
        private Label foundErrors;
        private NButton report;
        private NDecorator NDecorator1;
        private NRichTextLabel foundWarningsNumber;
        private Label foundWarnings;
        private NRichTextLabel noErrorsNumber;
        private Label noErrorsLabel;
        private NRichTextLabel label1;
        private NButton ok;
        private readonly IWin32Window parent;
        /// <summary>
        /// Kept only for report_Click, which passes it to VerifyResultDetailsEx.Show.
        /// </summary>
        private readonly Dictionary<CAnchor, NodeVerifier.VerifyTerminalErrorInfo> terminalsErrorInfo;
        private readonly Application application;
        private readonly Boolean isVerifyWindow;   

        public VerifyResultDlg(Application application,
                               Dictionary<CAnchor, NodeVerifier.VerifyTerminalErrorInfo> terminalsErrorInfo,
                               IWin32Window parent, Boolean isVerifyWindow = true) {
            InitializeComponent();
            Localize();
            Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", new Size(16, 16));
            this.isVerifyWindow = isVerifyWindow;
            // Set after Localize so the mode-specific caption replaces the designer's key text.
            Text = isVerifyWindow ? Messages.Get("VerifyResultRequest_PlugIn") : Messages.Get("PublishResultRequest_PlugIn");

            verifyDone.Text = isVerifyWindow ? Messages.Get("VerifyDone_PlugIn") : Messages.Get("PublishDone_PlugIn");

            // In dockable mode the Report button is hidden, and VerifyResultDlg_Load leaves the
            // details window visible.
            if (Settings.DockableInterface) {
                report.Visible = false;
            }

            Int32 verifiedTerminalsWithFoundErrorsCount = NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo);

            totalVerifiedNumber.Text = String.Format("<b>{0}</b>", terminalsErrorInfo.Count);
            // Total minus terminals with errors, e.g. 10 entries with 3 erroneous shows 7.
            // Warnings come from a separate call and do not enter this subtraction.
            noErrorsNumber.Text = String.Format("<font color='green'><b>{0}</b></font>", terminalsErrorInfo.Count - verifiedTerminalsWithFoundErrorsCount);
            foundErrorsNumber.Text = String.Format("<font color='red'><b>{0}</b></font>", verifiedTerminalsWithFoundErrorsCount);
            foundWarningsNumber.Text = String.Format("<font color='orange'><b>{0}</b></font>", NodeVerifier.GetVerifiedTerminalsWithWarningsCount(terminalsErrorInfo));

            this.terminalsErrorInfo = terminalsErrorInfo;
            this.application = application;

            // Instance is null when no details window exists. An existing one receives this run's
            // data.
            if (VerifyResultDetailsEx.Instance != null) {
                VerifyResultDetailsEx.Instance.TerminalsErrorInfo = terminalsErrorInfo;
                VerifyResultDetailsEx.Instance.Application = application;
            }

            this.parent = parent;
        }

        private void InitializeComponent() {
            this.verifyDone = new NRichTextLabel();
            this.totalVerified = new Label();
            this.totalVerifiedNumber = new NRichTextLabel();
            this.foundErrorsNumber = new NRichTextLabel();
            this.foundErrors = new Label();
            this.report = new NButton();
            this.ok = new NButton();
            this.NDecorator1 = new NDecorator();
            this.label1 = new NRichTextLabel();
            this.noErrorsNumber = new NRichTextLabel();
            this.noErrorsLabel = new Label();
            this.foundWarningsNumber = new NRichTextLabel();
            this.foundWarnings = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.verifyDone)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.totalVerifiedNumber)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.foundErrorsNumber)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.label1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.noErrorsNumber)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.foundWarningsNumber)).BeginInit();
            this.SuspendLayout();
            // 
            // verifyDone
            // 
            this.verifyDone.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.verifyDone.BackColor = Color.Transparent;
            this.verifyDone.FillInfo.Color = Color.Transparent;
            this.verifyDone.FillInfo.Draw = false;
            this.verifyDone.FillInfo.FillStyle = FillStyle.Gradient;
            this.verifyDone.Item.ItemStyle = ItemStyle.TextOnly;
            this.verifyDone.Location = new Point(3, 18);
            this.verifyDone.Name = "verifyDone";
            this.verifyDone.ShadowInfo.Color = Color.Transparent;
            this.verifyDone.ShadowInfo.Draw = false;
            this.verifyDone.Size = new Size(299, 21);
            this.verifyDone.StrokeInfo.Draw = false;
            this.verifyDone.TabIndex = 0;
            this.verifyDone.Text = "%VerifyDone_PlugIn%";
            // 
            // totalVerified
            // 
            this.totalVerified.BackColor = Color.Transparent;
            this.totalVerified.Location = new Point(4, 42);
            this.totalVerified.Name = "totalVerified";
            this.totalVerified.Size = new Size(176, 16);
            this.totalVerified.TabIndex = 1;
            this.totalVerified.Text = "%TotalTerminalsProcessed_PlugIn%";
            // 
            // totalVerifiedNumber
            // 
            this.totalVerifiedNumber.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.totalVerifiedNumber.BackColor = Color.Transparent;
            this.totalVerifiedNumber.FillInfo.Draw = false;
            this.totalVerifiedNumber.Location = new Point(187, 42);
            this.totalVerifiedNumber.Name = "totalVerifiedNumber";
            this.totalVerifiedNumber.ShadowInfo.Draw = false;
            this.totalVerifiedNumber.Size = new Size(38, 16);
            this.totalVerifiedNumber.StrokeInfo.Draw = false;
            this.totalVerifiedNumber.TabIndex = 2;
            this.totalVerifiedNumber.Text = "Label";
            // 
            // foundErrorsNumber
            // 
            this.foundErrorsNumber.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.foundErrorsNumber.BackColor = Color.Transparent;
            this.foundErrorsNumber.FillInfo.Draw = false;
            this.foundErrorsNumber.Location = new Point(188, 103);
            this.foundErrorsNumber.Name = "foundErrorsNumber";
            this.foundErrorsNumber.ShadowInfo.Draw = false;
            this.foundErrorsNumber.Size = new Size(38, 16);
            this.foundErrorsNumber.StrokeInfo.Draw = false;
            this.foundErrorsNumber.TabIndex = 4;
            this.foundErrorsNumber.Text = "Label";
            // 
            // foundErrors
            // 
            this.foundErrors.BackColor = Color.Transparent;
            this.foundErrors.Location = new Point(4, 103);
            this.foundErrors.Name = "foundErrors";
            this.foundErrors.Size = new Size(176, 16);
            this.foundErrors.TabIndex = 3;
            this.foundErrors.Text = "%TerminalsWithErrors_PlugIn%";
            // 
            // report
            // 
            this.report.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.report.Location = new Point(227, 42);
            this.report.Name = "report";
            this.report.Size = new Size(75, 23);
            this.report.TabIndex = 5;
            this.report.Text = "%Report_PlugIn%";
            this.report.UseVisualStyleBackColor = false;
            this.report.Click += new EventHandler(this.report_Click);
            // 
            // ok
            // 
            this.ok.Anchor = AnchorStyles.Bottom;
            this.ok.DialogResult = DialogResult.OK;
            this.ok.Location = new Point(122, 144);
            this.ok.Name = "ok";
            this.ok.Size = new Size(75, 23);
            this.ok.TabIndex = 6;
            this.ok.Text = "%DialogOk%";
            this.ok.UseVisualStyleBackColor = false;
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.label1);
            this.NDecorator1.Controls.Add(this.noErrorsNumber);
            this.NDecorator1.Controls.Add(this.noErrorsLabel);
            this.NDecorator1.Controls.Add(this.foundWarningsNumber);
            this.NDecorator1.Controls.Add(this.foundWarnings);
            this.NDecorator1.Controls.Add(this.verifyDone);
            this.NDecorator1.Controls.Add(this.ok);
            this.NDecorator1.Controls.Add(this.totalVerified);
            this.NDecorator1.Controls.Add(this.report);
            this.NDecorator1.Controls.Add(this.totalVerifiedNumber);
            this.NDecorator1.Controls.Add(this.foundErrorsNumber);
            this.NDecorator1.Controls.Add(this.foundErrors);
            this.NDecorator1.Dock = DockStyle.Fill;
            this.NDecorator1.Location = new Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new Size(314, 179);
            this.NDecorator1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.label1.BackColor = Color.Transparent;
            this.label1.FillInfo.Color = Color.Transparent;
            this.label1.FillInfo.Draw = false;
            this.label1.Location = new Point(4, 71);
            this.label1.Name = "label1";
            this.label1.ShadowInfo.Draw = false;
            this.label1.Size = new Size(136, 16);
            this.label1.StrokeInfo.Draw = false;
            this.label1.TabIndex = 11;
            this.label1.Text = "%FromWhich_PubPlugin%";
            // 
            // noErrorsNumber
            // 
            this.noErrorsNumber.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.noErrorsNumber.BackColor = Color.Transparent;
            this.noErrorsNumber.FillInfo.Draw = false;
            this.noErrorsNumber.Location = new Point(188, 87);
            this.noErrorsNumber.Name = "noErrorsNumber";
            this.noErrorsNumber.ShadowInfo.Draw = false;
            this.noErrorsNumber.Size = new Size(38, 16);
            this.noErrorsNumber.StrokeInfo.Draw = false;
            this.noErrorsNumber.TabIndex = 10;
            this.noErrorsNumber.Text = "Label";
            // 
            // noErrorsLabel
            // 
            this.noErrorsLabel.BackColor = Color.Transparent;
            this.noErrorsLabel.Location = new Point(4, 87);
            this.noErrorsLabel.Name = "noErrorsLabel";
            this.noErrorsLabel.Size = new Size(176, 16);
            this.noErrorsLabel.TabIndex = 9;
            this.noErrorsLabel.Text = "%TerminalsWithoutErrors_PlugIn%";
            // 
            // foundWarningsNumber
            // 
            this.foundWarningsNumber.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.foundWarningsNumber.BackColor = Color.Transparent;
            this.foundWarningsNumber.FillInfo.Draw = false;
            this.foundWarningsNumber.Location = new Point(188, 119);
            this.foundWarningsNumber.Name = "foundWarningsNumber";
            this.foundWarningsNumber.ShadowInfo.Draw = false;
            this.foundWarningsNumber.Size = new Size(38, 16);
            this.foundWarningsNumber.StrokeInfo.Draw = false;
            this.foundWarningsNumber.TabIndex = 8;
            this.foundWarningsNumber.Text = "Label";
            // 
            // foundWarnings
            // 
            this.foundWarnings.BackColor = Color.Transparent;
            this.foundWarnings.Location = new Point(4, 119);
            this.foundWarnings.Name = "foundWarnings";
            this.foundWarnings.Size = new Size(176, 16);
            this.foundWarnings.TabIndex = 7;
            this.foundWarnings.Text = "%TerminalsWithWarnings_PlugIn%";
            // 
            // VerifyResultDlg
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(314, 179);
            this.Controls.Add(this.NDecorator1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VerifyResultDlg";
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "%VerifyResultRequest_PlugIn%";
            this.Load += new EventHandler(this.VerifyResultDlg_Load);
            this.HelpRequested += new HelpEventHandler(this.VerifyResultRequest_HelpRequested);
            ((System.ComponentModel.ISupportInitialize)(this.verifyDone)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.totalVerifiedNumber)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.foundErrorsNumber)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.label1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.noErrorsNumber)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.foundWarningsNumber)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shows the details view before closing, so the dialog ends with OK whether the user
        /// presses OK or Report.
        /// </summary>
        private void report_Click(object sender, EventArgs e) {
            VerifyResultDetailsEx.Show(application, terminalsErrorInfo, parent, isVerifyWindow);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void VerifyResultRequest_HelpRequested(Object sender, HelpEventArgs hlpevent) {
            // Opens context help topic "102" for this dialog.
            ConfigMaster.ContextHelp.Show(this, "102");
        }

        private void VerifyResultDlg_Load(Object sender, EventArgs e) {
            // Hides an existing details window while the summary is open, except in dockable mode.
            if (VerifyResultDetailsEx.Instance != null && !Settings.DockableInterface) {
                VerifyResultDetailsEx.Instance.Hide();
            }
        }
    }
}
