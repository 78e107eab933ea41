/*
 * Declares bit flags that describe how a grid property is shown or edited; members combine with
 * OR.
 */
using System; 
 
namespace Lanlara.XmlGrid 
{ 
    public class PropertyViewAttributeEnum
    {
        [Flags]
        public enum PropertyViewAttributes
        {
            PasswordField       = 1 << 0,
            FormattedField      = 1 << 1,
            EditIndirect        = 1 << 2
        }
    }
}
