/*
 * Hosts a scrolling panel of MultiNodeParameterControl editors stacked top to bottom, one per node
 * and schema pair, and gathers their edits. Each editor's ValueChanged feeds control_ValueChanged,
 * which stores the latest value in NodesAndValues when a node is given and otherwise in
 * NodeSchemasAndValues. The owner reads those maps after editing. ValidateNode runs every child's
 * validation, and Clear removes the editors and empties both maps.
 */
using System;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

namespace Lanlara.Xml.UI
{
    public class MultiNodesParametersSetControl : UserControl, IMultiNodeValidation
    {
        private System.ComponentModel.IContainer components;
        private Nevron.UI.WinForm.Controls.NUIPanel nuiPanel;

        public MultiNodesParametersSetControl()
        {
            InitializeComponent();

            // Both maps are created here and afterwards only cleared, so references the owner
            // holds stay current.
            NodesAndValues = new Dictionary<XmlNodeCM, Pair<XmlSchemaElement, String>>();
            NodeSchemasAndValues = new Dictionary<XmlSchemaElement, string>();
        }
        #region IMultiNodeValidation members

        public bool ValidateNode()
        {
            bool result = true;
            try
            {
                // Each panel child is cast to IMultiNodeValidation, and the loop continues past a
                // failure so every child runs its own check. An exception, including a failed
                // cast, is logged and ends the loop with the result gathered so far.
                foreach (IMultiNodeValidation control in nuiPanel.Controls)
                    if (!control.ValidateNode())
                        result = false;
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Top offset of the first editor; each later editor sits 7 pixels below the previous one's
        /// bottom.
        /// </summary>
        const int startPositionButtonOffset = 3;

        public void Add(XmlWithSchemaDocument document, XmlSchemaElement nodeSchema, XmlNodeCM node, bool checkVisibleIf = true)
        {
            // Drawing and layout stay suspended while the editor is built and added, and the
            // finally block resumes them even if Create throws.
            ControlHelper.SuspendDrawing(nuiPanel);
            nuiPanel.SuspendLayout();

            try
            {
                MultiNodeParameterControl groupControl = new MultiNodeParameterControl();
                Control lastControl = nuiPanel.Controls.Count > 0 ?
                    nuiPanel.Controls[nuiPanel.Controls.Count - 1] : null;

                // Example: if the last editor spans y 3 to 43, the new one is placed at y 50. Its
                // width is the panel width less 25.
                groupControl.Location = new Point(5, lastControl != null ?
                    lastControl.Bottom + 7 : startPositionButtonOffset);
                groupControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                groupControl.Width = nuiPanel.Width - 25;
                groupControl.Tag = null;
                groupControl.ValueChanged += new MultiNodeParameterControl.ValueChangedHandler(control_ValueChanged);

                // Create runs before the editor joins the panel, with ValueChanged already wired
                // so its edits reach the maps.
                groupControl.Create(document, node, nodeSchema, true, checkVisibleIf);

                nuiPanel.Controls.Add(groupControl);
            }
            finally
            {
                nuiPanel.ResumeLayout();
                ControlHelper.ResumeDrawing(nuiPanel);
            }
        }

        /// <summary>
        /// Batch form of Add. Layout is suspended once for the whole list, and each editor is
        /// placed below the one added just before it.
        /// </summary>
        public void Add(XmlWithSchemaDocument document, List<Pair<XmlNodeCM, XmlSchemaElement>> nodesAndSchemas, bool checkVisibleIf = true)
        {
            ControlHelper.SuspendDrawing(nuiPanel);
            nuiPanel.SuspendLayout();

            try
            {
                foreach (Pair<XmlNodeCM, XmlSchemaElement> nodeAndSchema in nodesAndSchemas)
                {
                    MultiNodeParameterControl groupControl = new MultiNodeParameterControl();
                    Control lastControl = nuiPanel.Controls.Count > 0 ?
                        nuiPanel.Controls[nuiPanel.Controls.Count - 1] : null;

                    groupControl.Location = new Point(5, lastControl != null ?
                        lastControl.Bottom + 7 : startPositionButtonOffset);
                    groupControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    groupControl.Width = nuiPanel.Width - 25;
                    groupControl.Tag = null;
                    groupControl.ValueChanged += new MultiNodeParameterControl.ValueChangedHandler(control_ValueChanged);

                    groupControl.Create(document, nodeAndSchema.First, nodeAndSchema.Second, true, checkVisibleIf);

                    nuiPanel.Controls.Add(groupControl);
                }
            }
            finally
            {
                nuiPanel.ResumeLayout();
                ControlHelper.ResumeDrawing(nuiPanel);
            }
        }   

        /// <summary>
        /// Empties both maps together with the editors, so values from a previous set do not carry
        /// into the next.
        /// </summary>
        public void Clear()
        {
            ControlHelper.SuspendDrawing(nuiPanel);
            nuiPanel.SuspendLayout();
            nuiPanel.Controls.Clear();
            NodeSchemasAndValues.Clear();
            NodesAndValues.Clear();
            nuiPanel.ResumeLayout();
            ControlHelper.ResumeDrawing(nuiPanel);
        }

        void control_ValueChanged(object sender, XmlNodeCM node, XmlSchemaElement nodeSchema,
            String newValue)
        {
            // A later change overwrites an earlier one for the same key. A node, when present,
            // takes precedence over its schema, and an event with neither is ignored.
            if (node != null)
                this.NodesAndValues[node] = new Pair<XmlSchemaElement, string>(nodeSchema, newValue);
            else if (nodeSchema != null)
                NodeSchemasAndValues[nodeSchema] = newValue;
        }

        #region public properties

        public Dictionary<XmlNodeCM, Pair<XmlSchemaElement, String>> NodesAndValues { get; private set; }
        public Dictionary<XmlSchemaElement, string> NodeSchemasAndValues { get; private set; }
       
        #endregion        

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.nuiPanel = new Nevron.UI.WinForm.Controls.NUIPanel();
            this.SuspendLayout();
            // 
            // nuiPanel
            // 
            this.nuiPanel.AutoScroll = true;
            this.nuiPanel.Dock = DockStyle.Fill;
            this.nuiPanel.Location = new Point(0, 0);
            this.nuiPanel.Name = "nuiPanel";
            this.nuiPanel.Size = new Size(290, 216);
            this.nuiPanel.TabIndex = 2;
            // 
            // MultiNodesParametersSetControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.nuiPanel);
            this.Name = "MultiNodesParametersSetControl";
            this.Size = new Size(290, 216);
            this.ResumeLayout(false);
        }
    }
}
