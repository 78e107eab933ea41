// File SimpleTypePropertyDescriptor.cs
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using System.Windows.Forms.Design;
using Lanlara.Xml.UI;
using Messages=Lanlara.Xml.Messages;

namespace Lanlara.XmlGrid
{
	/// <summary>
	/// Класс - "источник" для помещения в PropertyGrid значения простого типа.
	/// </summary>
	public class SimpleTypePropertyDescriptor: PropertyDescriptor, IPropertyDescriptorCommon
	{
	    private string category;
	    private readonly XmlGridNodeSchemaBinded xmlXsdGridNode;
	    /// <summary>
	    /// The node must be non-null, since its Name is read before the body runs. The descriptor
	    /// starts with no attributes; CommonInitialization reads the custom editor and category
	    /// from the schema.
	    /// </summary>
	    public SimpleTypePropertyDescriptor(XmlGridNodeSchemaBinded node): base(node.Name, null)
		{
            xmlXsdGridNode = node;
            CommonInitialization();
		}
        /// <summary>
        /// The first constructor runs before this one, so CustomDlg and category are already set
        /// here. The attribute array built below replaces whatever the base holds.
        /// </summary>
        public SimpleTypePropertyDescriptor(XmlGridNodeSchemaBinded node, bool isParentIsCategory) : this(node)
        {
            var attributes = new List<Attribute>();
            if (xmlXsdGridNode.isPasswordField)
            {
                attributes.Add(new PasswordPropertyTextAttribute(true));
            }
            //если данное свойство "}реальное значение" для другого свойства
            //находящегося в категории, то нужно изменить категорию так, чтобы она совпала
            if (xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.ParentNode.XmlSchemaElement, "Lanlara:BindAsCategory", false))
            {
                category = ((XmlGridNodeSchemaBinded) xmlXsdGridNode.ParentNode).displayedName ?? XmlGrid.DefaultCategory;
                attributes.Add(new CategoryAttribute(category));
                // Any custom dialog except OpenFileDialog and FolderDialog marks the property
                // EditIndirect.
                if (CustomDlg != null && !string.IsNullOrEmpty(CustomDlg.TypeName) && CustomDlg.TypeName != "OpenFileDialog" && CustomDlg.TypeName != "FolderDialog")
                {
                    attributes.Add(new PropertyViewFormatAttribute(PropertyViewAttributeEnum.PropertyViewAttributes.EditIndirect));
                }
            }
            else
            {
                if (CustomDlg != null && !string.IsNullOrEmpty(CustomDlg.TypeName) && CustomDlg.TypeName != "OpenFileDialog" && CustomDlg.TypeName != "FolderDialog")
                {
                    attributes.Add(new PropertyViewFormatAttribute(PropertyViewAttributeEnum.PropertyViewAttributes.EditIndirect));
                }
            }
            base.AttributeArray = attributes.ToArray();
        }
        
        /// <summary>
        /// Without a schema element nothing is set here, so CustomDlg and category both stay null.
        /// </summary>
        private void CommonInitialization()
        {
            if (xmlXsdGridNode.XmlSchemaElement != null)
            {               	
                // Lanlara:Editor names the custom dialog type; Lanlara:EditorParams is passed
                // through as is and may be null.
                var typeName = xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:Editor",null);              
                if (typeName != null)
                {
                    //собственный редактор
                   var customParams = xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:EditorParams", null);
                   CustomDlg = new CustomDialogFactory(typeName, customParams, xmlXsdGridNode.Document);
           	    }
                category = xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:Category", XmlGrid.DefaultCategory);
                // The category text may name a resource, which is replaced here by its UI name.
                category = Lanlara.Xml.XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(category);
            }         
        }
	        
		/// <summary>
		/// Returns whether resetting an object changes its value.
		/// </summary>
		/// <param name="component">The component to test for reset capability.</param>
		/// <returns>
		/// true if resetting the component changes its value; otherwise, false.
		/// </returns>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		/// <summary>
		/// Gets the type for this component.
		/// </summary>
		public override Type ComponentType
		{
			get
			{
				// No component type is given, and GetValue and SetValue ignore their component
				// argument; all state lives in the bound node.
				return null;
			}
		}
		
		/// <summary>
		/// Gets the name that can be displayed in a window, such as a Properties window.
		/// </summary>
		public override string DisplayName
		{
		    get { return xmlXsdGridNode.displayedName; }
		}

		/// <summary>
		/// override property ccategory
		/// </summary>
		public override string Category
		{
			get
			{
				return category;
			}
		}

		/// <summary>
		/// Извлекает флаг, указывающий, является ли это свойство свойством доступным только для чтения.
		/// </summary>
		/// <return>
		/// Значение true, если свойство доступно только для чтения, в противном случае — значение false.
		/// </return>
		public override bool IsReadOnly
		{
		    get { return xmlXsdGridNode.readOnly; }
		}
				
		/// <summary>
		/// Gets the name of the member.
		/// </summary>
		public override string Name
		{
    		get { return xmlXsdGridNode.Name; }
		}

		/// <summary>
		/// Gets the type of the property.
		/// </summary>
		public override Type PropertyType
		{
		    // Nodes without a mapped system type are edited as strings.
		    get { return xmlXsdGridNode.SystemType ?? typeof (string); }
		}
				
		
		/// <summary>
		/// Gets the description of the member, as specified in the <see cref="T:System.ComponentModel.DescriptionAttribute"/>.
		/// </summary>
		/// <returns>
		/// The description of the member. If there is no <see cref="T:System.ComponentModel.DescriptionAttribute"/>, the property value is set to the default, which is an empty string ("").
		/// </returns>
		public override string Description
		{
			get
			{
                // The two texts are joined by a newline, e.g. "Port" and "1-65535" give
                // "Port\n1-65535". When AdditionalDescription is set, Documentation must be
                // non-null because its Length is read.
                if (string.IsNullOrEmpty(AdditionalDescription))
                {
    				return xmlXsdGridNode.Documentation;
                }
				System.Text.StringBuilder sb = new System.Text.StringBuilder(xmlXsdGridNode.Documentation.Length + 1 + AdditionalDescription.Length + 1);
				sb.Append(xmlXsdGridNode.Documentation);
				sb.Append('\n');
				sb.Append(AdditionalDescription);
				return sb.ToString();
			}
		}

		/// <summary>
		/// override converter
		/// </summary>
		public override TypeConverter Converter
		{
			get
			{
                // Converters are tried in order and the first match wins. Int64 and decimal
                // converters are used only when the type has no enumeration restriction, then a
                // custom ValueViewConverter, date/time, mask, enumeration and string converters,
                // then the base.
                XmlSchemaSimpleType xsdType = xmlXsdGridNode != null && xmlXsdGridNode.XmlSchemaElement != null ? XmlWithSchemaDocument.CheckSchemaSimpleType(xmlXsdGridNode.XmlSchemaElement) : null;
                if (xsdType != null && xmlXsdGridNode != null && xmlXsdGridNode.GetRestriction(XmlNodeSchemaBindedRestrictionsType.Enumeration) == null)
                {
                    if (XmlWithSchemaDocument.IsIntType(xsdType.Datatype.ValueType))
                    {
                        return new IntConverter(xmlXsdGridNode.XmlNode, xmlXsdGridNode.Document);
                    }
                    if (xsdType.Datatype.ValueType == typeof (decimal))
                    {
                        return new XmlDecimalConverter(xmlXsdGridNode.XmlNode, xmlXsdGridNode.Document);
                    }
                }

				if (xmlXsdGridNode != null)
				{
					// пользовательский конвертер
					var converterName = xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:ValueViewConverter", (string)null);
					if (converterName != null)
					{
						var converterParams = xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:ValueViewConverterParams", (string)null);
						// The factory gets no document; a null result falls through to the
						// remaining converters.
						var factory = new ValueViewConverterFactory(converterName, converterParams, null);
						var converter = factory.CreateConverter(xmlXsdGridNode.XmlNode, xmlXsdGridNode.XmlNode.InnerText);
						if (converter != null)
						{
							return converter;
						}
					}					
                    if (xmlXsdGridNode.DateTimeType != XmlGridNodeSchemaBinded.DateTimeTypes.None)
                        return new DateTimeConverter(xmlXsdGridNode.XmlNode, xmlXsdGridNode.Document, xmlXsdGridNode.DateTimeType);

				    string mask = XmlWithSchemaDocument.GetMask(PropertyType, xmlXsdGridNode.XmlNode, xmlXsdGridNode.XmlSchemaElement);
					if (mask != null)
					{
						return new MaskedConverter(mask, xmlXsdGridNode.XmlNode, xmlXsdGridNode.Document);
					}

					IEnumerationRestriction enumRestriction = (IEnumerationRestriction)xmlXsdGridNode.GetRestriction(XmlNodeSchemaBindedRestrictionsType.Enumeration);
					if (enumRestriction != null)
					{
						return new EnumConverter(xmlXsdGridNode.XmlNode, enumRestriction, xmlXsdGridNode.Document);
					}

                    // Only string-valued schema types reach this converter; anything else gets the
                    // base converter.
                    if (xsdType != null && xsdType.Datatype.ValueType == typeof(string))
                        return new NoCRLFStringConverter(xmlXsdGridNode.XmlNode);

				}
				return base.Converter;
			}
		}

	   

		/// <summary>
		/// Resets the value for this property of the component.
		/// </summary>
		/// <param name="component">The component with the property value that is to be reset to the default value.</param>
		public override void ResetValue(object component)
		{
			
		}

		/// <summary>
		/// Determines a value indicating whether the value of this property needs to be persisted.
		/// </summary>
		/// <param name="component">The component with the property to be examined for persistence.</param>
		/// <returns>
		/// true if the property should be persisted; otherwise, false.
		/// </returns>
		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}

		/// <summary>
		/// override value property
		/// </summary>
		/// <param name="component"></param>
		/// <returns></returns>
		public override object GetValue(object component)
		{
			if (xmlXsdGridNode.DateTimeType != XmlGridNodeSchemaBinded.DateTimeTypes.None)
			{
				var text = xmlXsdGridNode.Value as string;
                // Empty stored text shows as a blank cell rather than a parsed date.
                if (string.IsNullOrEmpty(text))
				    return null;

				switch (xmlXsdGridNode.DateTimeType)
				{
					case Lanlara.XmlGrid.XmlGridNodeSchemaBinded.DateTimeTypes.Date:
					case Lanlara.XmlGrid.XmlGridNodeSchemaBinded.DateTimeTypes.Time:
					case Lanlara.XmlGrid.XmlGridNodeSchemaBinded.DateTimeTypes.DateTime:
                        DateTime value;
                        if (Xml.Util.TryParseDateTime(text, out value))
				            return value;
                        break;
				}
			}

			return xmlXsdGridNode.Value;
		}


		/// <summary>
		/// override set value
		/// </summary>
		/// <param name="component"></param>
		/// <param name="value"></param>
		public override void SetValue(object component, object value)
		{
			// Null clears the node to an empty string without a schema check.
			if (value == null)
			{
				xmlXsdGridNode.Value = "";
				return;
			}

			// Converters return InvalidValue instead of throwing; its message is shown and the
			// node is left unchanged.
			var invalidValue = value as InvalidValue;
			if (invalidValue != null)
			{
				MessagesGUI.DisplayError(invalidValue.Message);
				return;
			}

            string err = "";
		    // A value rejected by the schema leaves the node unchanged, and err holds the message
		    // shown. A DateTime comes from the date editor and is stored in the culture's format
		    // below, so only text is checked.
		    if (!(value is DateTime) && XmlWithSchemaDocument.IsBadValueOfSimpleType(xmlXsdGridNode.XmlNode, xmlXsdGridNode.XmlSchemaElement, value.ToString(), ref err))
		    {
                MessagesGUI.DisplayError(err);
		        return;
		    }
            

			// Dates are stored with the current culture's "d", "T" and "g" formats, the same ones
			// DateTimeConverter.ConvertTo uses. Changing one side alone would break the round trip
			// through GetValue.
			if (xmlXsdGridNode.DateTimeType != XmlGridNodeSchemaBinded.DateTimeTypes.None)
			{
				switch (xmlXsdGridNode.DateTimeType)
				{
					case Lanlara.XmlGrid.XmlGridNodeSchemaBinded.DateTimeTypes.Date:
						xmlXsdGridNode.Value = ((DateTime)value).ToString("d");
						break;
					case Lanlara.XmlGrid.XmlGridNodeSchemaBinded.DateTimeTypes.Time:
						xmlXsdGridNode.Value = ((DateTime)value).ToString("T");
						break;
					case Lanlara.XmlGrid.XmlGridNodeSchemaBinded.DateTimeTypes.DateTime:
						xmlXsdGridNode.Value = ((DateTime)value).ToString("g");
						break;
				}
			}
			else
			{
				xmlXsdGridNode.Value = value.ToString();
			}
		}

        /// <summary>
        /// Переопределенный метод для любой настройки свойтсвама. 
        /// Для контекстного редактора, либо для редакторов для любых сложных типов данных (например путь к файлу или папке)
        /// PropertyDescriptorCommon использует CustomDialog для реализации любых кастомных окон редакторов.
        /// </summary>
        /// <param name="editorBaseType"></param>
        /// <returns></returns>
        public override object GetEditor(Type editorBaseType)
		{
            // A custom dialog takes precedence over every other editor.
            if (CustomDlg != null)
            {
                return new SimpleTypeEditor(CustomDlg, xmlXsdGridNode.XmlNode, IsReadOnly);            
            }

		    XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(xmlXsdGridNode.XmlSchemaElement);
            if (simpleType != null)
            {
                XmlSchemaSimpleTypeRestriction restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                XmlSchemaSimpleTypeList list = simpleType.Content as XmlSchemaSimpleTypeList;
                //свойство - список
                if (list != null || (XmlWithSchemaDocument.ContainsEnumFacets(restriction) && xmlXsdGridNode.Document.GetSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:ChoiceDropDown", false)))
                {
                    return new ChoiceDropDownEditor(xmlXsdGridNode.XmlNode, xmlXsdGridNode.XmlSchemaElement);
                }

				// Only Time gets its own editor; Date and DateTime use the base editor.
				if (xmlXsdGridNode.DateTimeType == XmlGridNodeSchemaBinded.DateTimeTypes.Time)
					return new TimeEditor(xmlXsdGridNode.XmlNode);

            }
            else
            {
                //сложное свойство - точка привязки
                if (xmlXsdGridNode.Document.HasSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:AnchorRef")
                    && xmlXsdGridNode.Document.HasSchemaAttributeInternal(xmlXsdGridNode.XmlSchemaElement, "Lanlara:ComboBoxSelection"))
                {
                    return new AnchorReferencesEditor(xmlXsdGridNode);
                }
            }
		    return base.GetEditor(editorBaseType);
		}   
        /// <summary>
        /// Gets the XmlGridNodeSchemaBinded which descriptor is based on.
        /// </summary>
        public XmlGridNodeSchemaBinded XmlGridNodeSchemaBinded
        {
            get { return xmlXsdGridNode; }
        }

        /// <summary>
        /// Gets additional description (usually additional tooltip for field)
        /// </summary>
        public string AdditionalDescription { private get; set; }

        /// <summary>
        /// Gets the custom editor's factory
        /// </summary>
        public CustomDialogFactory CustomDlg { get; private set; }

        /// <summary>
        /// Indicates whether the parameter node is selected. 
        /// </summary>
        public bool Selected
        {
            // Selection and expansion are kept on the node, so they outlive this descriptor.
            get { return xmlXsdGridNode.Selected; } 
            set { xmlXsdGridNode.Selected = value; }
        }

        /// <summary>
        /// Indicates whether the parameter node is expanded. 
        /// </summary>
        public bool Expanded
        {
            get { return xmlXsdGridNode.Expanded; }
            set { xmlXsdGridNode.Expanded = value; }
        }
    
    }
}
