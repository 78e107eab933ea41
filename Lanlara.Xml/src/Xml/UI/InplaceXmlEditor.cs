#region Usings

using Lanlara.Xml;

#endregion

namespace Lanlara.Xml.UI
{
  /// <summary>
  /// Interface for inplace editors in XmlTreeGridView
  /// </summary>
  public interface InplaceXmlEditor
  {
    #region Public Properties

    /// <summary>
    /// Gets or sets the UserName.
    /// </summary>
    /// <value>
    /// The UserName.
    /// </value>
    string UserName { get; set; }

    /// <summary>
    /// Gets or sets the UserLevel.
    /// </summary>
    /// <value>
    /// The UserLevel.
    /// </value>
    int UserLevel { get; set; }

    /// <summary>
    /// Gets a value indicating whether [allow cut copy].
    /// </summary>
    /// <value>
    /// <c>true</c> if [allow cut copy]; otherwise, <c>false</c>.
    /// </value>
    bool AllowCutCopy { get; }

    #endregion

    #region Public Methods and Operators

    /// <summary>
    /// Fills the editor with the content of a node.
    /// </summary>
    /// <param name="document">
    /// The document that contains the editor.
    /// </param>
    /// <param name="node">
    /// Node whose value is to be edited.
    /// </param>
    /// <param name="schemaNode">
    /// Schema node which defines the item in a DropDownBox.
    /// </param>
    /// <returns>
    /// True if sucessful, false if an error happend.
    /// </returns>
    bool FillIn(XmlWithSchemaDocument document, XmlNodeCM node, System.Xml.Schema.XmlSchemaElement schemaNode);

    /// <summary>
    /// Closes the editor.
    /// </summary>
    void Close();

    /// <summary>
    /// Refreshes the editor if its value should be updated.
    /// </summary>
    void RefreshIfNeeded();

    /// <summary>
    /// Copies the text.
    /// </summary>
    void CopyText();

    /// <summary>
    /// Cuts the text.
    /// </summary>
    void CutText();

    /// <summary>
    /// Pastes the text.
    /// </summary>
    void PasteText();

    /// <summary>
    /// Save unsaved changes in grid and overall data.
    /// </summary>
    void SaveAllChanges();

    #endregion
  }
}
