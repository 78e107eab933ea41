#region Usings

using System.Xml.Schema;

using Lanlara.Xml;

#endregion

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Interface for converting the value of nodes from their internal representation
    /// to the representation used in the XmlTreeGridView.
    /// </summary>
    public interface CustomValueConverter
    {
        #region Public Properties

        /// <summary>
        /// Params
        /// </summary>
        string Params
        {
            // Free-form configuration text, set before any conversion call; its format belongs to
            // the implementation.
            set;
        }

        /// <summary>
        /// Document
        /// </summary>
        XmlWithSchemaDocument Document
        {
            // Write-only context; the converter receives it but never hands it back.
            set;
        }

        /// <summary>
        /// Node
        /// </summary>
        XmlNodeCM Node
        {
            // The node whose value is converted; set it before calling the conversion methods.
            set;
        }

        /// <summary>
        /// NodeSchema
        /// </summary>
        XmlSchemaElement NodeSchema
        {
            // Schema element that defines the node, so one converter can serve several element
            // types.
            set;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Converts the value of a node from the internal representation to the representation
        /// that should display into the XmlTreeGridView.
        /// </summary>
        /// <param name="value">Internal representation of the value of the node.</param>
        /// <returns>Representation of the value for displaying into the XmlTreeGridView.</returns>
        string ConvertValueToRepresentation(string value);

        /// <summary>
        /// Converts the representation of a node's value shown in the XmlTreeGridView
        /// back to the internal representation.
        /// </summary>
        /// <param name="representation">Representation of the value of the node in the XmlTreeGridView.</param>
        /// <returns>Internal representation of the value.</returns>
        string ConvertRepresentationToValue(string representation);

        /// <summary>
        /// Converts the value of a node from the internal representation to the representation
        /// used for publishing.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Publishing value.</returns>
        string ConvertValueToPublishing(string value);

        #endregion
    }
}
