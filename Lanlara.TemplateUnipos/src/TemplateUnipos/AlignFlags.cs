/*
 * Lists the alignment choices None, r, l and m with the values 0 to 3, each tagged with a
 * localized description key.
 */
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Drawing.Drawing2D;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;
using Lanlara.Xml;
using Lanlara.ConfigMaster;

namespace Lanlara.TemplateUnipos
{
    public enum AlignFlags {
    	[DescriptionAttributeLocalized("NoneTemplateUnipos")]None = 0,
    	[DescriptionAttributeLocalized("RightTemplateUnipos")]r = 1,
    	[DescriptionAttributeLocalized("LeftTemplateUnipos")]l = 2,
    	[DescriptionAttributeLocalized("CenterTemplateUnipos")]m = 3
    }
}
