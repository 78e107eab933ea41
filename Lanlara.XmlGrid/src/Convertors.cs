/*
 * Provides property-grid support for an XML editing grid: converters that shape how values appear
 * in grid rows, a drop-down editor for anchor references, a site that serves a property-value UI
 * service, and a converter for expandable grid nodes. A grid that asks XmlSite for
 * IPropertyValueUIService gets a fresh PropertyValueUIService with marginPropertyValueUIHandler
 * registered. Through it, each property is checked for unfilled required data and flagged with a
 * marker icon and tooltip. AnchorReferencesEditor shows AnchorReferencesControl in the editor
 * service's drop-down and takes the control's Text as the new value.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel.Design;
using System.CodeDom;
using System.Resources;
using System.Xml;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using System.Xml.Schema;
using System.IO;


namespace Lanlara.XmlGrid
{
/// <summary>
/// Renders a string on one line and caps its length, so multi-line text fits a single grid cell.
/// </summary>
class NoCRLFStringConverter : StringConverter
{
    /// <summary>
    /// Example: a 100-character value becomes its first 64 characters plus "...", 67 in all.
    /// </summary>
    private const int maxDisplayedChars = 64;
	public NoCRLFStringConverter()
	{
	}
    public NoCRLFStringConverter(XmlNodeCM xmlnode)
    {
    }
        public override object ConvertTo( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType) 
        {
            if (destinationType == null) 
            {
                throw new ArgumentNullException("destinationType");
            }
            if (destinationType == typeof(string)) 
            {
                // A null value stays null and is returned as is; a non-string value makes this
                // cast throw.
                string strValue = (string)value;
                if(!string.IsNullOrEmpty(strValue))
                {
                    // Each break character becomes its own space, so "\r\n" turns into two spaces
                    // and the length is unchanged.
                    strValue = strValue.Replace('\n',' ');
                    strValue = strValue.Replace('\r',' ');
                }
                if (strValue != null)
                {
                    // Truncation runs after the replacement, so the limit counts the substituted
                    // spaces.
                    if (strValue.Length > maxDisplayedChars)
                    {
                        strValue = strValue.Substring(0, maxDisplayedChars) + "...";
                    }

                }
                return strValue;
            }
            // Destinations other than string fall through to StringConverter.
            return base.ConvertTo(context, culture, value,destinationType);
        }
}
/// <summary>
/// Displays only the file name of a stored path. Its CustomValueConverter members keep no state and
/// pass values through unchanged.
/// </summary>
internal class FullPathConverter : StringConverter, CustomValueConverter
{
    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType == null)
        {
            throw new ArgumentNullException("destinationType");
        }
        if (destinationType == typeof(string))
        {
            string fullpath = (string)value;
            if (!string.IsNullOrEmpty(fullpath))
            {
                // Example: "dir/sub/report.xml" displays as "report.xml"; null or empty values are
                // returned untouched.
                fullpath = Path.GetFileName(fullpath);
            }
            return fullpath;
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }

    #region CustomValueConverter Members

    /// <summary>
    /// The setters discard what they receive, so the context set on this converter has no effect on
    /// its output.
    /// </summary>
    public string Params
    {
        set { }
    }

    public XmlWithSchemaDocument Document
    {
        set { }
    }

    public XmlNodeCM Node
    {
        set { }
    }

    public System.Xml.Schema.XmlSchemaElement NodeSchema
    {
        set { }
    }

    /// <summary>
    /// Value, representation and published form are all identical for this converter.
    /// </summary>
    public string ConvertValueToRepresentation(string value)
    {
        return value;
    }

    public string ConvertRepresentationToValue(string representation)
    {
        return representation;
    }

    public string ConvertValueToPublishing(string value)
    {
        return value;
    }

    #endregion
}

/// <summary>
/// Drop-down editor that lets the user pick an anchor reference for the node given to its
/// constructor.
/// </summary>
public class AnchorReferencesEditor : UITypeEditor
{

    private XmlNodeSchemaBinded xmlXsdGridNode;

    public AnchorReferencesEditor(XmlNodeSchemaBinded xmlXsdGridNode)
        : base()
    {
        this.xmlXsdGridNode = xmlXsdGridNode;
    }

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) 
    {
        if (context != null && provider != null) 
        {
            IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (edSvc != null) 
            {
                try 
                {
                    AnchorReferencesControl anchorcontrol = new AnchorReferencesControl(xmlXsdGridNode);
                    anchorcontrol.Tag = edSvc;
                    // DropDownControl returns when the drop-down closes, so the control's Text is
                    // read only after the user is done.
                    edSvc.DropDownControl(anchorcontrol);
                    value = anchorcontrol.Text;
                }
                catch (Exception  ) 
                {
                    // Ignore error, default to stock editor
                }
            }
        }
        // UITypeEditor's base EditValue returns the value it is given. The result is therefore the
        // control's Text, or the original value when there is no context, provider or service, or
        // when an exception occurred.
        return base.EditValue(context,provider,value);
    }

    /// <summary>
    /// A drop-down arrow is offered only when a context exists; otherwise the base style applies.
    /// </summary>
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) 
    {
        if (context != null) 
        {
            return UITypeEditorEditStyle.DropDown;
        }
        return base.GetEditStyle(context);
    }
}
/// <summary>
/// Minimal site with no component or container that reports non-design mode; its only service is
/// IPropertyValueUIService.
/// </summary>
public class XmlSite : ISite, IServiceProvider
{
	private string name = string.Empty;
	
	public XmlSite()
	{
	}
	public IComponent Component
	{
            get { return null;}
	}

	public IContainer Container
	{
            get { return null;}
	}

	public bool DesignMode
	{
            get{return false;}
	}

	public string Name
	{
            get {return name;}
            set {name = value;}
	}
		
	public object GetService(Type serviceType)
	{
		// A new service is built on each request, so handlers never pile up across requests.
		if ( serviceType == typeof( IPropertyValueUIService ) )
		{
			PropertyValueUIService svc = new PropertyValueUIService();
			svc.AddPropertyValueUIHandler( new PropertyValueUIHandler( marginPropertyValueUIHandler ) );
			return svc;
		}
		return null;
	}
    /// <summary>
    /// Adds a marker item for a property when required data behind it is unfilled. Simple-type
    /// properties and node properties are checked differently; any other descriptor gets no marker.
    /// </summary>
    private void marginPropertyValueUIHandler(ITypeDescriptorContext context, PropertyDescriptor propDesc, ArrayList itemList)
    {
        SimpleTypePropertyDescriptor simpleTypePropertyDescriptor = propDesc as SimpleTypePropertyDescriptor;
        XmlGridNodePropertyDescriptor xmlgridNodePropertyDescriptor = propDesc as XmlGridNodePropertyDescriptor;
        XmlNodeCM xmlnode;
        bool valueisempty = false;
        string tooltiptext = null;
        if (simpleTypePropertyDescriptor != null)
        {
            xmlnode = simpleTypePropertyDescriptor.XmlGridNodeSchemaBinded.XmlNode;
            var doc = simpleTypePropertyDescriptor.XmlGridNodeSchemaBinded.Document;
            // When the node refers to a dictionary record through an anchor, the record's required
            // nodes are checked instead of the node itself. In that case tooltiptext stays null,
            // so the marker has no tooltip text.
            var anchor = XmlWithSchemaDocument.GetRecordAnchorRef(xmlnode, true);
            if (!anchor.IsEmpty())
            {
                var dictrecord = doc.GetDictionaryRecord(anchor);
                if (dictrecord != null)
                {
                    var checkedNode = doc.CheckRequiredNodesFilled(dictrecord);
                    valueisempty = (checkedNode != null);
                }
            }
            else
            {
                System.Xml.Schema.XmlSchemaElement schemaElement = simpleTypePropertyDescriptor.XmlGridNodeSchemaBinded.XmlSchemaElement;
                // Read once here because the condition below tests it twice.
                string PropLanlaraVisibleIf = XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:VisibleIf", null);
                // Because && binds tighter than ||, this flags a required element whose text is
                // empty, or one carrying Lanlara:AnchorRef even when filled, provided it has no
                // Lanlara:VisibleIf or the VisibleIf check passes.
                if(
                    XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:Required", false) &&
                    (
                        string.IsNullOrEmpty(xmlnode.InnerText) ||
                        !string.IsNullOrEmpty(XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:AnchorRef", null)) 
                        &&
                        ( 
                            string.IsNullOrEmpty(PropLanlaraVisibleIf) || 
                            !string.IsNullOrEmpty(PropLanlaraVisibleIf) && // Догалание: надо проверять видимость признака, даже если в данный момент в позиции не выбрали анкер
                            XmlWithSchemaDocument.CheckVisibleIf(xmlnode,schemaElement,PropLanlaraVisibleIf) 
                        )
                    )
                )
                {
                    valueisempty = true;
                    // The tooltip names the property by its grid display name.
                    tooltiptext = string.Format(Lanlara.Xml.Messages.Get("RequiredParamNotFilled"), simpleTypePropertyDescriptor.DisplayName);
                }
            }
        } 
        else if(xmlgridNodePropertyDescriptor != null)
        {
            xmlnode = xmlgridNodePropertyDescriptor.XmlGridNodeSchemaBinded.XmlNode;
            var doc = xmlgridNodePropertyDescriptor.XmlGridNodeSchemaBinded.Document;
            // Checks the node's whole subtree; a non-null result is the first required node found
            // unfilled.
            XmlNodeCM unfilledNode = doc.CheckRequiredNodesFilled(xmlnode);
            valueisempty = (unfilledNode != null);
            // The path of the unfilled node is compacted to at most 128 characters for the
            // tooltip. When nothing is unfilled, the empty path is formatted but never shown,
            // because no item is added.
            string path = unfilledNode != null ? doc.GetNodePath(unfilledNode, 2) : "";
            tooltiptext = string.Format(Lanlara.Xml.Messages.Get("RequiredParamNotFilled"), Lanlara.Xml.Util.GetCompactFileName(path, 128));
        }
        if(valueisempty)
        {
            itemList.Add( new PropertyValueUIItem(XmlGrid.xmlattribute, marginInvoke, tooltiptext) );
        }	
    }
    private void marginInvoke( ITypeDescriptorContext context, PropertyDescriptor propDesc, PropertyValueUIItem item )
    {

    }

    /// <summary>
    /// Holds handlers in registration order; each query asks all of them for the property passed
    /// in.
    /// </summary>
    private class PropertyValueUIService : IPropertyValueUIService
    {
        private readonly List<PropertyValueUIHandler> handlers = new List<PropertyValueUIHandler>();

        public PropertyValueUIService()
        {
        }

        public event EventHandler PropertyUIValueItemsChanged;

        public void AddPropertyValueUIHandler(PropertyValueUIHandler newHandler)
        {
            handlers.Add(newHandler);
        }

        /// <summary>
        /// Every handler appends to one shared list; entries that are not PropertyValueUIItem are
        /// dropped from the result.
        /// </summary>
        public PropertyValueUIItem[] GetPropertyUIValueItems(ITypeDescriptorContext context, PropertyDescriptor propDesc)
        {
            ArrayList items = new ArrayList();
            foreach (PropertyValueUIHandler handler in handlers)
            {
                handler(context, propDesc, items);
            }
            List<PropertyValueUIItem> result = new List<PropertyValueUIItem>();
            foreach (object item in items)
            {
                PropertyValueUIItem uiItem = item as PropertyValueUIItem;
                if (uiItem != null)
                {
                    result.Add(uiItem);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Raises PropertyUIValueItemsChanged if anyone subscribed. The handler is copied to a
        /// local first, so an unsubscribe in between cannot null it.
        /// </summary>
        public void NotifyPropertyValueUIItemsChanged()
        {
            EventHandler handler = PropertyUIValueItemsChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        public void RemovePropertyValueUIHandler(PropertyValueUIHandler newHandler)
        {
            handlers.Remove(newHandler);
        }
    }
}
/// <summary>
/// Lets grid nodes expand into child properties while controlling the summary text shown on their
/// own row.
/// </summary>
public class XmlGridNodeConverter : ExpandableObjectConverter 
{
        public XmlGridNodeConverter() 
        {
        }

        /// <summary>
        ///     This code performs the actual conversion from an XmlGridNode to a string.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object Value, Type destType) 
        {
            // Collections and collection editor entries show an empty row text, so only their
            // expanded children carry content.
            if (destType == typeof(string) && Value is XmlGridNodesCollection) return "";
            if (destType == typeof(string) && Value is CollectionEditorEntry) return "";

            // An XmlGridNode yields its bound PropertyString whatever destType is; anything else
            // goes to ExpandableObjectConverter.
            XmlGridNode xmlGridNode = Value as XmlGridNode;

            if (xmlGridNode != null)
            {
                return xmlGridNode.xmlGridNodeSchemaBinded.PropertyString;
            }

            return base.ConvertTo(context, culture, Value, destType);
        }

}
}
