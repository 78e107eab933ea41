/*
 * Declares the shared contracts of the grid. They cover a callback raised before a node's context
 * menu opens, the ways a collection can be edited, and read-only views of schema facets: length
 * bounds, value range, enumeration and occurrence limits. Two enums classify how a node binds to
 * its schema.
 */
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml;
using System.Xml.XPath;
using Lanlara.Xml;

namespace Lanlara.XmlGrid
{
    public delegate void OnContextMenuOpeningHandler(Xml.XmlNodeCM node,
        XmlSchemaElement nodeSchema, System.Windows.Forms.ContextMenuStrip menu);

    public enum EditCollectionModes
    {
        CollectionEditor,
        ContextMenu,
        BothEditors,
        NoneEditor,
        Grid
    }

    public interface IMinMaxLengthRestriction
    {
        int MaxLength { get; }
        int MinLength { get; }
    }

    public interface IMinMaxValueRestriction
    {
        int MinValue { get; }
        int MaxValue { get; }
    }

    public interface IEnumerationRestriction
    {
        string[] Entities();
        /// <summary>
        /// Read by EnumConverter as a string array of visibility conditions matched index by index
        /// with Entities().
        /// </summary>
        object[] Values();
    }

    public interface IOccurencyRestriction
    {
        decimal MaxOccur { get; }
        decimal MinOccur { get; }
    }

    #region Internal helpers
    public enum XmlNodeSchemaBindedType
    {
        Undefined = 0,
        SimpleType = 1,
        ComplexType = 2        
    }

    /// <summary>
    /// Values are distinct single bits (1, 16, 256, 4096), so several restriction kinds can be
    /// combined in one value.
    /// </summary>
    public enum XmlNodeSchemaBindedRestrictionsType
    {
        NoRestrictions = 0,
        Occurency = 1,
        MinMaxLength = 16,
        MinMaxValue = 256,
        /// <summary>
        /// Equals 4096.
        /// </summary>
        Enumeration = (1 << 12),
    }

    internal interface IPropertyDescriptorCommon
    {
        XmlGridNodeSchemaBinded XmlGridNodeSchemaBinded { get; }
    }

    #endregion
}
