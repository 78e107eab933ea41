/*
 * A single top-most window lists verification or publish results per terminal as a tree: one root
 * per terminal, with its warnings and errors beneath and an icon that shows the worst outcome. The
 * static Show either creates the window or reuses the live one held in a static field. Reusing it
 * assigns new data, and the TerminalsErrorInfo setter then rebuilds the tree. The static field is
 * cleared when the form closes or is disposed, so the next Show builds a fresh window.
 * Double-clicking a warning or error entry selects its stored XML node in the application's
 * window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;
using Lanlara.ConfigMaster.Automation;
using static Lanlara.PublishLibrary.NodeVerifier;
using Lanlara.PublishLibrary;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.PublishPlugIn
{
    public class VerifyResultDetailsEx : LocalizableDialog
    {
        private System.ComponentModel.IContainer components = null;
        private NTreeViewWithoutBug errorsTreeView;
        private NDecorator NDecorator1;
        /// <summary>
        /// The one open window shared by every caller of Show; null while none exists.
        /// </summary>
        private static VerifyResultDetailsEx instance;

        private readonly NodeNamesResolver nodeNamesResolver;
        /// <summary>
        /// Each value supplies one root's text and children; the keys are only used to walk the
        /// map.
        /// </summary>
        private Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Clearing the shared reference here as well as in FormClosed keeps Show from reusing
            // a disposed window.
            instance = null;
            base.Dispose(disposing);
        }

        internal static VerifyResultDetailsEx Instance
        {
            get
            {
                return instance;
            }
        }

        private void InitializeComponent()
        {
            this.errorsTreeView = new Lanlara.Xml.UI.NTreeViewWithoutBug();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // errorsTreeView
            // 
            this.errorsTreeView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.errorsTreeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.errorsTreeView.LineColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.errorsTreeView.Location = new System.Drawing.Point(4, 4);
            this.errorsTreeView.Name = "errorsTreeView";
            this.errorsTreeView.Size = new System.Drawing.Size(484, 365);
            this.errorsTreeView.TabIndex = 0;
            this.errorsTreeView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.errorsTreeView_NodeMouseDoubleClick);
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.errorsTreeView);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(492, 373);
            this.NDecorator1.TabIndex = 1;
            this.NDecorator1.Text = "%VerifyResultDetails_PlugIn%";
            // 
            // VerifyResultDetailsEx
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 373);
            this.Controls.Add(this.NDecorator1);
            this.Name = "VerifyResultDetailsEx";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "%VerifyResultDetails_PlugIn%";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.VerifyResultDetailsEx_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public VerifyResultDetailsEx(Application application, Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo)
        {
            InitializeComponent();
            Localize();
            Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", new System.Drawing.Size(16, 16));
            // The resolver must exist before TerminalsErrorInfo is assigned, because that setter
            // calls FillTree, which uses it; the tree view likewise must already be built by
            // InitializeComponent.
            nodeNamesResolver = new NodeNamesResolver(new DocumentProxy(application.Document));
            TerminalsErrorInfo = terminalsErrorInfo;
            Application = application;

            // The order of the three Add calls fixes the indices FillTree uses: 0 for the alarm
            // image (errors), 1 for the plus image (no issues), 2 for the alert image (warnings).
            errorsTreeView.ImageList = new ImageList { TransparentColor = System.Drawing.Color.FromArgb(204, 204, 204) };
            errorsTreeView.ImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_32x32.alarm_p5.bmp"));
            errorsTreeView.ImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_32x32.+_p5.bmp"));
            errorsTreeView.ImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_32x32.alert_p5.bmp"));

            // In dockable mode the decorator returned by GetControl is hosted elsewhere, so the
            // form drops its border.
            if (Settings.DockableInterface)
            {
                FormBorderStyle = FormBorderStyle.None;
            }
        }

        public static void Show(Application application, Dictionary<CAnchor, VerifyTerminalErrorInfo> terminalsErrorInfo, IWin32Window parent, bool isVerifyWindow = true)
        {
            // The reused window keeps the resolver built from the first application's document,
            // since nodeNamesResolver is created only in the constructor.
            if (instance != null)
            {
                instance.TerminalsErrorInfo = terminalsErrorInfo;
                instance.Application = application;
                instance.Focus();

                // A minimized window is restored, and a hidden one is shown again; otherwise only
                // focus changes.
                if (instance.WindowState == FormWindowState.Minimized)
                {
                    instance.Visible = true;
                    instance.WindowState = FormWindowState.Normal;
                }
                else if (!instance.Visible)
                {
                    instance.Visible = true;
                }
            }
            else
            {
                instance = new VerifyResultDetailsEx(application, terminalsErrorInfo);
                instance.Show(parent);
            }

            // The title is set after both paths, so it replaces the localized default set in
            // InitializeComponent.
            instance.Text = isVerifyWindow ? Messages.Get("VerifyResultDetails_PlugIn") : Messages.Get("PublishResultDetails_PlugIn");
        }

        public Application Application { get; set; }

        public Dictionary<CAnchor, VerifyTerminalErrorInfo> TerminalsErrorInfo
        {
            get
            {
                return terminalsErrorInfo;
            }

            set
            {
                // Every assignment rebuilds the tree; assigning null just leaves it empty.
                terminalsErrorInfo = value;
                FillTree();
            }
        }

        public void Clear()
        {
            errorsTreeView.Nodes.Clear();
        }

        private void FillTree()
        {
            Clear();

            if (terminalsErrorInfo != null)
            {
                foreach (CAnchor keyAnchor in terminalsErrorInfo.Keys)
                {
                    VerifyTerminalErrorInfo terminalErrorInfo = terminalsErrorInfo[keyAnchor];
                    // The format receives the terminal ID, then the error count, then the warning
                    // count.
                    string des = string.Format(Messages.Get("TerminalParamsNotOk"),
                                                                nodeNamesResolver.GetTerminalID(terminalErrorInfo.terminalNode, true),
                                                                terminalErrorInfo.errors.Count,
                                                                terminalErrorInfo.warnings.Count);
                    TreeNode root = new TreeNode(des);

                    if (terminalErrorInfo.warnings.Count > 0)
                    {
                        root.ImageIndex = 2;
                        root.SelectedImageIndex = 2;

                        foreach (VerifyNodeErrorInfo warning in terminalErrorInfo.warnings)
                        {
                            TreeNode warningNode = new TreeNode(warning.report)
                            {
                                Tag = warning.node,
                                ImageIndex = 2,
                                SelectedImageIndex = 2
                            };
                            root.Nodes.Add(warningNode);
                        }
                    }

                    // Errors are handled after warnings so their icon wins: with 2 warnings and 1
                    // error the root shows index 0, and its children list both warnings before the
                    // error.
                    if (terminalErrorInfo.errors.Count > 0)
                    {
                        root.ImageIndex = 0;
                        root.SelectedImageIndex = 0;
                        foreach (VerifyNodeErrorInfo error in terminalErrorInfo.errors)
                        {
                            TreeNode errorNode = new TreeNode(error.report)
                            {
                                Tag = error.node,
                                ImageIndex = 0,
                                SelectedImageIndex = 0
                            };
                            root.Nodes.Add(errorNode);
                        }
                    }

                    // Index 1 is used only when a terminal has neither errors nor warnings.
                    if (terminalErrorInfo.errors.Count == 0 && terminalErrorInfo.warnings.Count == 0)
                    {
                        root.ImageIndex = 1;
                        root.SelectedImageIndex = 1;
                    }

                    errorsTreeView.Nodes.Add(root);
                }
            }
        }

        public System.Windows.Forms.Control GetControl()
        {
            if (Settings.DockableInterface)
            {
                // The tag carries the same localization key as the window title for the host that
                // docks the decorator.
                NDecorator1.Tag = "%VerifyResultDetails_PlugIn%";
                return NDecorator1;
            }
            return this;
        }

        private void VerifyResultDetailsEx_FormClosed(object sender, FormClosedEventArgs e)
        {
            instance = null;
        }

        private void errorsTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Root nodes have no Tag, so the cast yields null and double-clicking a root selects
            // nothing.
            XmlNodeCM xmlNode = (XmlNodeCM)e.Node.Tag;

            if (xmlNode != null)
            {
                Application.Window.SelectNode(xmlNode);
            }
        }
    }
}
