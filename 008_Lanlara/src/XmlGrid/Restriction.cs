using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.XmlGrid
{
	/// <summary>
	/// Specifies the type of the restrictions binded to node
	/// </summary>
    public enum XmlNodeSchemaBindedRestrictionsType : int {
        /// <summary>
        /// Values are distinct bit flags, so several restriction types can be combined in one
        /// value.
        /// </summary>
        NoRestrictions  = 0x0000,
        Occurency       = 0x0001,
        MinMaxLength    = 0x0010,
        MinMaxValue     = 0x0100,
        Enumeration     = 0x1000
    }

    /// <summary>
    /// Occurrence limits use decimal, so a max occurrence larger than the int range can be
    /// represented.
    /// </summary>
    public interface IOccurencyRestriction
    {
        decimal MaxOccur { get; }
        decimal MinOccur { get; }
    }

    public interface IEnumerationRestriction
    { 
        string[] Entities();
        object[] Values();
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
}
