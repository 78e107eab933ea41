/*
 * Provides a DataView over an XmlDataTable that maps rows back to their XML nodes: it finds a
 * node's position in the view and reselects a grid's rows from a list of nodes. Adding and
 * deleting rows through the view is turned off.
 */
using System.Data;
using System.Windows.Forms;
using System.ComponentModel;

using Lanlara.Xml;
using System.Xml.Schema;
using System.Collections.Generic;

namespace Lanlara.XmlDataGrid {
    /// <summary>
    /// Summary description for XmlDataView.
    /// </summary>
    public class XmlDataView: DataView {
        private XmlNodeCM data;
        private XmlWithSchemaDocument document;

        #region - Construction

        public XmlDataView() {
            AllowDelete=false;
            AllowNew=false;
        }

        /// <summary>
        /// Sets the view's Table, so row lookups work only after this call; Data stays null until
        /// then.
        /// </summary>
        public virtual void Initialize(XmlNodeCM root, XmlWithSchemaDocument doc, XmlDataTable table) {
            data=root;
            document=doc;
            this.Table=table;
        }

        #endregion

        /// <summary>
        /// Linear scan in view order; returns -1 when no row holds the node.
        /// </summary>
        public int GetRowIndexInView(XmlNodeCM node)
        {
            for (int i = 0; i < Count; i++)
            {
                XmlDataRow nodeRow = this[i].Row as XmlDataRow;
                if (nodeRow != null && nodeRow.XML == node)
                {
                    return i;
                }
            }
            return -1;
        }

        public void SelectRowsByNodes(List<XmlNodeCM> nodes, XmlDataGrid grid)
        {
            // Each node may map to only one view position, since Dictionary.Add throws on a
            // repeated key. Null nodes and nodes not in the view are skipped.
            Dictionary<XmlNodeCM, int> viewNodes = new Dictionary<XmlNodeCM, int>();

            for (int i = 0; i < Count; i++)
            {
                XmlDataRow row = this[i].Row as XmlDataRow;
                if (row != null && row.XML != null)
                {
                    viewNodes.Add(row.XML, i);
                }
            }
            foreach (XmlNodeCM node in nodes)
            {
                if (node != null && viewNodes.ContainsKey(node))
                {
                    grid.Select(viewNodes[node]);
                }
            }

        }

        #region Properties
        /// <summary>
        /// Root node passed to Initialize; hidden from designer property grids.
        /// </summary>
        [Browsable(false)]
        public XmlNodeCM Data {
            get {return data;}
        }
        #endregion
    }
}
