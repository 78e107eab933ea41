/*
 * Shows a fixed-size summary of a verification run, with the verified and failed terminal counts
 * and buttons for the next step. Each constructor fills the two counts and stores what the Report
 * button needs: a text report in one case, an application plus a per-terminal error map in the
 * other. report_Click picks the details window by whether the text report was given. The
 * Successful and All buttons set DialogResult and close the dialog. Cancel has no handler and
 * closes through the DialogResult set on the button in the designer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanlara.ResourceLibrary;
using Lanlara.Xml.UI;
using Lanlara.Xml;
using static Lanlara.PublishLibrary.NodeVerifier;
using Lanlara.ConfigMaster.Automation;
using Nevron.UI.WinForm.Controls;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.PublishPlugIn
{
    /// <summary>
    /// Summary shown after verification; the caller reads DialogResult: Yes publishes only
    /// terminals without errors, OK publishes all, Cancel aborts.
    /// </summary>
    internal class VerifyResultPublish : LocalizableDialog
    {
        private Label verifyDone;
        private Label totalVerified;
        private Label totalVerifiedNumber;
        private Label foundErrorsNumber;
        private Label foundErrors;
        private NButton report;
        private NButton successful;
        private NButton all;
        private NButton cancel;
        private NDecorator NDecorator1;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Null in the structured form; terminalsErrorInfo and application are null in the text
        /// form.
        /// </summary>
        private readonly string reportText;

        private readonly IWin32Window parent;

        /// <summary>
        /// One entry per verified terminal, so Count is the total shown.
        /// </summary>
        private readonly Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo;
        private readonly Application application;

        /// <summary>
        /// Text-report form: the report is shown through VerifyResultDetails rather than the tree
        /// window.
        /// </summary>
        public VerifyResultPublish(Int32 total, Int32 errors, string report, IWin32Window parent)
        {
            InitializeComponent();
            Localize();

            totalVerifiedNumber.Text = total.ToString();
            foundErrorsNumber.Text = errors.ToString();
            this.reportText = report;
            // Publishing only the sound terminals makes sense only if at least one passed, e.g.
            // total 5 and errors 5 disables it.
            successful.Enabled = (total > errors);
            
            if (Settings.DockableInterface)
            {
                // The report button is hidden in the dockable layout.
                this.report.Visible = false;
            }

            // Keeps an already open text-report window in step with this run.
            if (VerifyResultDetails.Instance != null)
            {
                VerifyResultDetails.Instance.Report = report;
            }

            // Kept so report_Click can give the details window this owner.
            this.parent = parent;
        }

        /// <summary>
        /// Structured form: counts come from the per-terminal map and the report opens the tree
        /// window.
        /// </summary>
        public VerifyResultPublish(Application application, Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo, IWin32Window parent)
        {
            InitializeComponent();
            Localize();
            if (Settings.DockableInterface)
            {
                this.report.Visible = false;
            }
            // The total counts every verified terminal, the second figure only those with errors.
            totalVerifiedNumber.Text = terminalsErrorInfo.Count.ToString();
            // A map of 4 terminals of which 1 has errors shows 4 and 1.
            foundErrorsNumber.Text = PublishLibrary.NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo).ToString();

            this.terminalsErrorInfo = terminalsErrorInfo;
            this.application = application;

            // Refreshes an open details window so it never shows data from a previous run.
            if (VerifyResultDetailsEx.Instance != null)
            {
                VerifyResultDetailsEx.Instance.TerminalsErrorInfo = terminalsErrorInfo;
                VerifyResultDetailsEx.Instance.Application = application;
            }

            this.parent = parent;
        }

        /// <summary>Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing)
        {
            // components is released only on an explicit Dispose, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>Required method for Designer support - do not modify the contents of this method with the code editor.</summary>
        private void InitializeComponent()
        {
            this.verifyDone = new System.Windows.Forms.Label();
            this.totalVerified = new System.Windows.Forms.Label();
            this.totalVerifiedNumber = new System.Windows.Forms.Label();
            this.foundErrorsNumber = new System.Windows.Forms.Label();
            this.foundErrors = new System.Windows.Forms.Label();
            this.report = new Nevron.UI.WinForm.Controls.NButton();
            this.successful = new Nevron.UI.WinForm.Controls.NButton();
            this.all = new Nevron.UI.WinForm.Controls.NButton();
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // verifyDone
            // 
            this.verifyDone.BackColor = System.Drawing.Color.Transparent;
            this.verifyDone.Location = new System.Drawing.Point(3, 7);
            this.verifyDone.Name = "verifyDone";
            this.verifyDone.Size = new System.Drawing.Size(329, 16);
            this.verifyDone.TabIndex = 0;
            this.verifyDone.Text = "%VerifyDone%";
            // 
            // totalVerified
            // 
            this.totalVerified.BackColor = System.Drawing.Color.Transparent;
            this.totalVerified.Location = new System.Drawing.Point(3, 31);
            this.totalVerified.Name = "totalVerified";
            this.totalVerified.Size = new System.Drawing.Size(206, 16);
            this.totalVerified.TabIndex = 1;
            this.totalVerified.Text = "%TotalTerminalsVerified%";
            // 
            // totalVerifiedNumber
            // 
            this.totalVerifiedNumber.BackColor = System.Drawing.Color.Transparent;
            this.totalVerifiedNumber.Location = new System.Drawing.Point(206, 31);
            this.totalVerifiedNumber.Name = "totalVerifiedNumber";
            this.totalVerifiedNumber.Size = new System.Drawing.Size(45, 16);
            this.totalVerifiedNumber.TabIndex = 2;
            this.totalVerifiedNumber.Text = "Label";
            // 
            // foundErrorsNumber
            // 
            this.foundErrorsNumber.BackColor = System.Drawing.Color.Transparent;
            this.foundErrorsNumber.Location = new System.Drawing.Point(206, 47);
            this.foundErrorsNumber.Name = "foundErrorsNumber";
            this.foundErrorsNumber.Size = new System.Drawing.Size(45, 16);
            this.foundErrorsNumber.TabIndex = 4;
            this.foundErrorsNumber.Text = "Label";
            // 
            // foundErrors
            // 
            this.foundErrors.BackColor = System.Drawing.Color.Transparent;
            this.foundErrors.Location = new System.Drawing.Point(3, 47);
            this.foundErrors.Name = "foundErrors";
            this.foundErrors.Size = new System.Drawing.Size(206, 16);
            this.foundErrors.TabIndex = 3;
            this.foundErrors.Text = "%TerminalsWithErrors%";
            // 
            // report
            // 
            this.report.Location = new System.Drawing.Point(257, 31);
            this.report.Name = "report";
            this.report.Size = new System.Drawing.Size(75, 23);
            this.report.TabIndex = 5;
            this.report.Text = "%Report%";
            this.report.UseVisualStyleBackColor = false;
            this.report.Click += new System.EventHandler(this.report_Click);
            // 
            // successful
            // 
            this.successful.Location = new System.Drawing.Point(30, 85);
            this.successful.Name = "successful";
            this.successful.Size = new System.Drawing.Size(75, 23);
            this.successful.TabIndex = 6;
            this.successful.Text = "%DialogSuccessful%";
            this.successful.UseVisualStyleBackColor = false;
            this.successful.Click += new System.EventHandler(this.successful_Click);
            // 
            // all
            // 
            this.all.Location = new System.Drawing.Point(134, 85);
            this.all.Name = "all";
            this.all.Size = new System.Drawing.Size(75, 23);
            this.all.TabIndex = 7;
            this.all.Text = "%DialogAll%";
            this.all.UseVisualStyleBackColor = false;
            this.all.Click += new System.EventHandler(this.all_Click);
            // 
            // cancel
            // 
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(235, 85);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 8;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.verifyDone);
            this.NDecorator1.Controls.Add(this.cancel);
            this.NDecorator1.Controls.Add(this.totalVerified);
            this.NDecorator1.Controls.Add(this.all);
            this.NDecorator1.Controls.Add(this.totalVerifiedNumber);
            this.NDecorator1.Controls.Add(this.successful);
            this.NDecorator1.Controls.Add(this.foundErrors);
            this.NDecorator1.Controls.Add(this.report);
            this.NDecorator1.Controls.Add(this.foundErrorsNumber);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(344, 120);
            this.NDecorator1.TabIndex = 0;
            // 
            // VerifyResultPublish
            // 
            this.AcceptButton = this.successful;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(344, 120);
            this.Controls.Add(this.NDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VerifyResultPublish";
            this.ShowCaptionImage = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%VerifyResultRequest%";
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Both details windows reuse an already open instance, so clicking again refreshes it
        /// rather than opening another.
        /// </summary>
        private void report_Click(object sender, EventArgs e)
        {

            // reportText is set only by the text-report constructor, so it selects which details
            // window to open.
            if (reportText != null)
            {
                VerifyResultDetails.Show(reportText, parent);
            }
            else
            {
                VerifyResultDetailsEx.Show(application, terminalsErrorInfo, parent);
            }
        }

        /// <summary>
        /// The form's AcceptButton is this button, so pressing Enter takes this path.
        /// </summary>
        private void successful_Click(object sender, EventArgs e)
        {
            // Yes means publish only the successful terminals, distinct from OK for all.
            DialogResult = DialogResult.Yes;
            // Close ends the dialog with the result just set, which the caller then reads.
            Close();
        }

        private void all_Click(object sender, EventArgs e)
        {
            // OK means publish every verified terminal, whatever its errors.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
