namespace Lanlara.Xml.UI
{
    #region Usings

    using System.Xml.Schema;

    using Lanlara.Xml;

    #endregion

    /// <summary>
    /// Interface describing a custom editor dialog.
    /// </summary>
    public interface CustomDialog
    {
        #region Public Properties

        /// <summary>
        /// Document
        /// </summary>
        XmlWithSchemaDocument Document
        {
            // Write-only, so the dialog cannot hand back a different document; only Value flows
            // back out.
            set;
        }

        /// <summary>
        /// Sets the params string
        /// </summary>
        string Params
        {
            // Free-form configuration text whose format is defined by each implementation.
            set;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        string Value
        {
            // Read this only after DoModal returns true; a false result means cancelled.
            get;
            set;
        }

        /// <summary>
        /// Sets the node.
        /// </summary>
        XmlNodeCM Node
        {
            // Write-only input giving the node being edited.
            set;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Perform a modal UI.
        /// </summary>
        /// <returns>
        /// True if all OK, false if cancelled...
        /// </returns>
        bool DoModal();

        #endregion
    }
}
