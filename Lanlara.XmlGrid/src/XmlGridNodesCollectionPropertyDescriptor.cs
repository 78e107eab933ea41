/*
 * Shows a group of schema-bound grid nodes as one read-only collection property in a property
 * grid. Each constructor turns the nodes into property descriptors with
 * XmlGridNode.GetPropertyDescriptor. It wraps them in the XmlGridNodesCollection that GetValue
 * returns and builds a CollectionEditor. The first node is the template for Name, DisplayName and
 * Description. GetEditor offers the editor only when the owning grid's EditCollectionMode allows
 * grid editing. PropertyViewFormatAttribute is a category attribute carrying view flags, whose
 * category text is its Name.
 */
using System;
using System.ComponentModel.Design;
using System.ComponentModel;
using Lanlara.Xml;

using System.Collections.Generic;

namespace Lanlara.XmlGrid
{
 public class XmlGridNodesCollectionPropertyDescriptor : PropertyDescriptor
 {
  private CollectionEditor collectionEditor;
  private XmlGridNodesCollection xmlGridNodesCollection;
  private XmlGridNodesCollection xmlGridNodesUnViewCollection; //Нераскрытые содержаться в неё 
  private XmlGridNodeSchemaBinded templateNode;

  /// <summary>
  /// All nodes are shown. The template is taken from index 0, so an empty array fails there.
  /// </summary>
  public XmlGridNodesCollectionPropertyDescriptor(XmlGridNodeSchemaBinded[] XmlGridNodesSchemaBinded)
  : base("Collection", null)
  {
   PropertyDescriptorCollection PropCol = new PropertyDescriptorCollection(null);
   foreach (XmlGridNodeSchemaBinded gridNodeSchBind in XmlGridNodesSchemaBinded)
   {
    PropCol.Add(XmlGridNode.GetPropertyDescriptor(gridNodeSchBind));
   }


   xmlGridNodesCollection = new XmlGridNodesCollection(PropCol); 
   collectionEditor = new CollectionEditor(PropCol);

   templateNode = XmlGridNodesSchemaBinded[0];
   

  }

  public XmlGridNodesCollectionPropertyDescriptor(List<XmlGridNodeSchemaBinded> XmlGridNodesSchemaBinded, bool IsParentIsCategory)
   : base("Collection", null)
  {
   PropertyDescriptorCollection PropCol = new PropertyDescriptorCollection(null); //отображаемые в гриде ноды
   PropertyDescriptorCollection HiddenPropCol = new PropertyDescriptorCollection(null); //Скрытые для вида. Для передачи в таблицу, для просмотра его свойств

   foreach (XmlGridNodeSchemaBinded gridNodeSchBind in XmlGridNodesSchemaBinded)
   {
       // Nodes marked ExternCreate go to the hidden set, and all others go to the visible set
       // shown in the grid.
       if (gridNodeSchBind.ExternCreate)
           HiddenPropCol.Add(XmlGridNode.GetPropertyDescriptor(gridNodeSchBind));
       else
        PropCol.Add(XmlGridNode.GetPropertyDescriptor(gridNodeSchBind));    
   }


   xmlGridNodesCollection = new XmlGridNodesCollection(PropCol); 
   if (HiddenPropCol.Count > 0)
   {
       // Kept separately from the visible collection that GetValue returns.
       xmlGridNodesUnViewCollection = new XmlGridNodesCollection(HiddenPropCol);
       // When hidden nodes exist, the editor lists them read-only and takes the schema binding of
       // the first visible node, or of the first hidden node when none is visible.
       collectionEditor = new CollectionEditor(HiddenPropCol, ((IPropertyDescriptorCommon)(PropCol.Count > 0 ? PropCol[0] : HiddenPropCol[0])).XmlGridNodeSchemaBinded); 
       collectionEditor.IsReadOnly = true;
       
   }
   else
   {      
       // With no hidden nodes, the editor works on the visible descriptors, as in the array
       // constructor.
       collectionEditor = new CollectionEditor(PropCol);     
   }

   templateNode = XmlGridNodesSchemaBinded[0];
   if (IsParentIsCategory)
   {
       // Groups the property under a category named after the parent's displayed name; ParentNode
       // must be an XmlGridNodeSchemaBinded for this cast.
       AttributeArray = new Attribute[] { new CategoryAttribute(((XmlGridNodeSchemaBinded)XmlGridNodesSchemaBinded[0].ParentNode).displayedName) };  
   }
  }

  public override void ResetValue(object component)
  {
   
  }

  public override bool CanResetValue(object component)
  {
   return true;
  }

  public override Type ComponentType
  {
   get { return null; }
  }

  public override string DisplayName
  {
   get 
   {
       // A schema-supplied arrayCaption wins. Otherwise the caption is the template's displayed
       // name followed by the localized "GridCollection" text in square brackets.
       if (templateNode.arrayCaption == null)
        return templateNode.displayedName + " [" + Lanlara.Xml.Messages.Get("GridCollection") + "]";
       else 
        return templateNode.arrayCaption;
   }
  }

  public override string Description
  {
      get { return string.Format(Lanlara.Xml.Messages.Get("CollectionOf"), templateNode.displayedName); }
  }

  /// <summary>
  /// The row is not edited as text in the grid; SetValue still replaces the held collection when
  /// called.
  /// </summary>
  public override bool IsReadOnly
  {
   get { return true; }
  }

  public override TypeConverter Converter
  {
   get
   {
    return XmlGridNode.Converter;
   }
  }

  public override string Name
  {
      get { return templateNode.Name; }
  }

  public override Type PropertyType
  {
   // The runtime type of the collection currently held, which can change after SetValue.
   get { return xmlGridNodesCollection.GetType(); }
  }

  public override bool ShouldSerializeValue(object component)
  {
   return false;
  }

  public override object GetValue(object component)
  {
   // The component is ignored, so every component gets the same collection instance.
   return xmlGridNodesCollection;
  }

  public override void SetValue(object component, object Value)
  {
   xmlGridNodesCollection = (XmlGridNodesCollection)Value;
  }


  /// <summary>
  /// Returns null for any other mode, so the grid shows no collection editor for this row.
  /// </summary>
  public override object GetEditor(Type editorBaseType)
  {
      if (templateNode.xmlGridDocumentSchemaBinded._xmlGrid.EditCollectionMode == EditCollectionModes.BothEditors || templateNode.xmlGridDocumentSchemaBinded._xmlGrid.EditCollectionMode == EditCollectionModes.Grid)
          return collectionEditor;
      return null;
  }
 }


    /// <summary>
    /// Property-only category attribute that also carries PropertyViewAttributes flags.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class PropertyViewFormatAttribute : CategoryAttribute
    {
        private string m_Name;

        private PropertyViewAttributeEnum.PropertyViewAttributes m_AtributeFlags;

        public string Name
        {
            get { return m_Name; }
        }
        public PropertyViewAttributeEnum.PropertyViewAttributes AttributeFlags
        {
            get { return m_AtributeFlags; }
        }

        public PropertyViewFormatAttribute(PropertyViewAttributeEnum.PropertyViewAttributes flags)
        {
            m_AtributeFlags = flags;
        }

        public PropertyViewFormatAttribute(PropertyViewAttributeEnum.PropertyViewAttributes flags, string name)
        {
            m_AtributeFlags = flags;
            m_Name = name;
        }

        protected override string GetLocalizedString(string value)
        {
            // The category text is always Name, whatever value is passed in; it is null when the
            // flags-only constructor was used.
            return m_Name;
        }
    }

}
