using System.Windows.Forms;

namespace Lanlara.BelveLix
{
    partial class ArrayEditDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonOk = new Nevron.UI.WinForm.Controls.NButton();
            this.buttonCancel = new Nevron.UI.WinForm.Controls.NButton();
            this.buttonAdd = new Nevron.UI.WinForm.Controls.NButton();
            this.buttonDelete = new Nevron.UI.WinForm.Controls.NButton();
            this.listViewElements = new Nevron.UI.WinForm.Controls.NListView();
            this.CBShowPsw = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.buttonEdit = new Nevron.UI.WinForm.Controls.NButton();
            this.labelMaxElemSize = new System.Windows.Forms.Label();
            this.labelMaxArraySize = new System.Windows.Forms.Label();
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();

            this.buttonOk.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(425, 324);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(88, 23);
            this.buttonOk.TabIndex = 0;
            this.buttonOk.Text = "%DialogOk%";
            this.buttonOk.UseVisualStyleBackColor = false;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(425, 353);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(88, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "%DialogCancel%";
            this.buttonCancel.UseVisualStyleBackColor = false;
            // 
            // buttonAdd
            // 
            this.buttonAdd.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.buttonAdd.Location = new System.Drawing.Point(425, 15);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size(88, 23);
            this.buttonAdd.TabIndex = 2;
            this.buttonAdd.Text = "%ArrayEditAdd%";
            this.buttonAdd.UseVisualStyleBackColor = false;
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonDelete
            // 
            this.buttonDelete.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.buttonDelete.Enabled = false;
            this.buttonDelete.Location = new System.Drawing.Point(425, 44);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(88, 23);
            this.buttonDelete.TabIndex = 4;
            this.buttonDelete.Text = "%ArrayEditDelete%";
            this.buttonDelete.UseVisualStyleBackColor = false;
            this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
            // 
            // listViewElements
            // 
            this.listViewElements.AlternateRowColorBackColor = System.Drawing.Color.Empty;
            this.listViewElements.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.listViewElements.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.listViewElements.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.listViewElements.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.listViewElements.FullRowSelect = true;
            this.listViewElements.GridLines = true;
            this.listViewElements.LabelEdit = true;
            this.listViewElements.Location = new System.Drawing.Point(4, 15);
            this.listViewElements.MultiSelect = false;
            this.listViewElements.Name = "listViewElements";
            this.listViewElements.OwnerDraw = true;
            this.listViewElements.Size = new System.Drawing.Size(415, 322);
            this.listViewElements.TabIndex = 5;
            this.listViewElements.UseCompatibleStateImageBehavior = false;
            this.listViewElements.View = System.Windows.Forms.View.List;
            this.listViewElements.DrawItem += new DrawListViewItemEventHandler(this.listViewElements_DrawItem);
            this.listViewElements.AfterLabelEdit += new LabelEditEventHandler(this.listViewElements_AfterLabelEdit);
            this.listViewElements.ItemSelectionChanged += new ListViewItemSelectionChangedEventHandler(this.listViewElements_ItemSelectionChanged);
            // 
            // CBShowPsw
            // 
            this.CBShowPsw.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.CBShowPsw.AutoSize = true;
            this.CBShowPsw.ButtonProperties.BorderOffset = 2;
            this.CBShowPsw.Location = new System.Drawing.Point(425, 102);
            this.CBShowPsw.Name = "CBShowPsw";
            this.CBShowPsw.Size = new System.Drawing.Size(89, 17);
            this.CBShowPsw.TabIndex = 6;
            this.CBShowPsw.Text = "%ShowPsw%";
            this.CBShowPsw.UseVisualStyleBackColor = true;
            this.CBShowPsw.CheckStateChanged += new System.EventHandler(this.CBShowPsw_CheckStateChanged);
            // 
            // buttonEdit
            // 
            this.buttonEdit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.buttonEdit.Location = new System.Drawing.Point(425, 73);
            this.buttonEdit.Name = "buttonEdit";
            this.buttonEdit.Size = new System.Drawing.Size(88, 23);
            this.buttonEdit.TabIndex = 7;
            this.buttonEdit.Text = "%ArrayEditEdit%";
            this.buttonEdit.UseVisualStyleBackColor = false;
            this.buttonEdit.Click += new System.EventHandler(this.buttonEdit_Click);
            // 
            // labelMaxElemSize
            // 
            this.labelMaxElemSize.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.labelMaxElemSize.Location = new System.Drawing.Point(5, 366);
            this.labelMaxElemSize.Name = "labelMaxElemSize";
            this.labelMaxElemSize.Size = new System.Drawing.Size(414, 13);
            this.labelMaxElemSize.TabIndex = 8;
            this.labelMaxElemSize.Text = "%ArrayEditMaxElemSize%";
            // 
            // labelMaxArraySize
            // 
            this.labelMaxArraySize.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.labelMaxArraySize.Location = new System.Drawing.Point(4, 344);
            this.labelMaxArraySize.Name = "labelMaxArraySize";
            this.labelMaxArraySize.Size = new System.Drawing.Size(415, 13);
            this.labelMaxArraySize.TabIndex = 9;
            this.labelMaxArraySize.Text = "%ArrayEditMaxArraySize%";
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.listViewElements);
            this.nDecorator1.Controls.Add(this.labelMaxArraySize);
            this.nDecorator1.Controls.Add(this.buttonOk);
            this.nDecorator1.Controls.Add(this.labelMaxElemSize);
            this.nDecorator1.Controls.Add(this.buttonCancel);
            this.nDecorator1.Controls.Add(this.buttonEdit);
            this.nDecorator1.Controls.Add(this.buttonAdd);
            this.nDecorator1.Controls.Add(this.CBShowPsw);
            this.nDecorator1.Controls.Add(this.buttonDelete);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(525, 388);
            this.nDecorator1.TabIndex = 10;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // ArrayEditDialog
            //

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(525, 388);
            this.Controls.Add(this.nDecorator1);
            this.Name = "ArrayEditDialog";
            this.ShowCaptionImage = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%ArrayEditCaption%";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.nDecorator1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private Nevron.UI.WinForm.Controls.NButton buttonOk;
        private Nevron.UI.WinForm.Controls.NButton buttonCancel;
        private Nevron.UI.WinForm.Controls.NButton buttonAdd;
        private Nevron.UI.WinForm.Controls.NButton buttonDelete;
        private Nevron.UI.WinForm.Controls.NListView listViewElements;
        private Nevron.UI.WinForm.Controls.NCheckBox CBShowPsw;
        private Nevron.UI.WinForm.Controls.NButton buttonEdit;
        private System.Windows.Forms.Label labelMaxElemSize;
        private System.Windows.Forms.Label labelMaxArraySize;
        private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
    }
}
