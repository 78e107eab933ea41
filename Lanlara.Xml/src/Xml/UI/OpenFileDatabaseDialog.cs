using System;
using System.IO;
using System.Windows.Forms;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// File choice for a database document that keeps its files in the database: the chosen file
    /// is stored in the database files table under its name, and the value is that name. Params
    /// carries the file filter as for the open file dialog.
    /// </summary>
    public class OpenFileDatabaseDialog : CustomDialog
    {
        private readonly IWin32Window owner;
        private XmlWithSchemaDocument document;
        private string filter;
        private string fileName;

        public OpenFileDatabaseDialog(object owner)
        {
            this.owner = owner as IWin32Window;
        }

        #region CustomDialog Members

        XmlWithSchemaDocument CustomDialog.Document
        {
            set { document = value; }
        }

        string CustomDialog.Params
        {
            set
            {
                string group;
                Lanlara.DB.DatabaseUtil.SplitFileName(value, out filter, out group);
            }
        }

        string CustomDialog.Value
        {
            get { return fileName; }
            set { fileName = value; }
        }

        XmlNodeCM CustomDialog.Node
        {
            set { }
        }

        bool CustomDialog.DoModal()
        {
            if (document == null || document.DBConnection == null)
                return false;

            using (OpenFileDialog f = new OpenFileDialog())
            {
                if (!string.IsNullOrEmpty(filter))
                    f.Filter = filter;
                if (!string.IsNullOrEmpty(fileName))
                    f.FileName = Path.GetFileName(fileName);

                string curDir = Directory.GetCurrentDirectory();
                DialogResult result = owner != null ? f.ShowDialog(owner) : f.ShowDialog();
                Directory.SetCurrentDirectory(curDir);
                if (result != DialogResult.OK)
                    return false;

                string nameInDB = Path.GetFileName(f.FileName);
                document.DBConnection.SaveFile(f.FileName, nameInDB, false);
                fileName = nameInDB;
                return true;
            }
        }

        #endregion
    }
}
