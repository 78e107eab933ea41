using System;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Util;

namespace Lanlara.XmlGrid
{
    /// <summary>
	/// Specifies the type of the XML node being binded
	/// </summary>
    public enum XmlNodeSchemaBindedType {
        /// <summary>
        /// Type is undefined
        /// </summary>
        Undefined  = 0,
        /// <summary>
        /// Simple type
        /// </summary>
        SimpleType = 1,
        /// <summary>
        /// Complex type
        /// </summary>
        ComplexType= 2
    }
}
