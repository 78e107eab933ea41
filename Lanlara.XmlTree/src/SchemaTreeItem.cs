/*
 * Builds a Windows Forms tree node for a SchemaType, and through Fill recursively creates nodes
 * for its children, so constructing the item for a root builds the whole visible subtree at once.
 * Each child receives the same display flags and the NodeCreating callback, and that callback can
 * veto a node after it has been built. The node text comes either from schema or resource strings,
 * or from the tag name with a trailing asterisk for modified types. An event subscription keeps
 * the asterisk in step with the type's modified flag. The icon index marks the kind of type and,
 * when requested, whether all its resource strings are present.
 */
using System;
using System.Windows.Forms;
using Lanlara.Xml;
using System.ComponentModel;

namespace Lanlara.XmlTree
{
    public class SchemaTreeItem : TreeNode
    {
        /// <summary>
        /// Offset added to both icon indexes for items whose resource strings are incomplete, so
        /// icons 0 to 2 become 3 to 5.
        /// </summary>
        public const int FirstNonLocalizedImageIndex = 3;
        public SchemaType       Type             { get; set; }
        public bool             ShowCaption      { get; set; }
                
        /// <summary>
        /// Invoked for each child before it is added; setting Cancel in the event arguments drops
        /// that child.
        /// </summary>
        private event XSDSchemaTree.TreeNodeCreatingHandler        NodeCreating;

        /// <summary>
        /// The tag name, unless ShowCaption is set; then a non-empty Name is preferred over a
        /// non-empty Caption. For example, an empty Name and the Caption 'Size' show 'Size'.
        /// </summary>
        private string           Display        
        { 
            get
            {
                string display = Type.TagName;
                if (ShowCaption)
                {
                    if (!String.IsNullOrEmpty(Type.Name))
                    {
                        display = Type.Name;
                    }
                    else if (!String.IsNullOrEmpty(Type.Caption))
                    {
                        display = Type.Caption;
                    }
                }
                return display;            
            }
        }

        /// <summary>
        /// Only stores the callback; Type stays null, so Display, Fill and the icon methods can't
        /// be used until Type is set.
        /// </summary>
        public SchemaTreeItem(XSDSchemaTree.TreeNodeCreatingHandler nodeCreatingEvent)
        {
            NodeCreating = nodeCreatingEvent;
        }

        public SchemaTreeItem(SchemaType type, bool showCaption, 
                              bool getFromResources, bool getFromSchema,
                              bool showSimpleTypes, bool showNonLocalizedIcons, bool showOmit, bool showEnumMembers,
                              XSDSchemaTree.TreeNodeCreatingHandler nodeCreating)
        {
            Type = type;
            ShowCaption = showCaption;
            NodeCreating = nodeCreating;
            // Fill runs before the icon is chosen, and each child it builds is a complete item
            // with its own icon and subscription.
            Fill(getFromResources, getFromSchema, showSimpleTypes, showNonLocalizedIcons, showOmit, showEnumMembers);
            // When icons for missing localization are turned on, the resources are checked;
            // otherwise every item gets the localized icon.
            if (showNonLocalizedIcons)
            {
                CheckForLocalizedTreeItem();
            }
            else
            {
                SetImage(true);
            }
            type.ModifiedStatusChanged += new ModifiedStatusChangedHandler(type_ModifiedStatusChanged);
        }

        public void Fill(bool getFromResources, bool getFromSchema, bool showSimpleTypes, bool showNonLocalizedIcons, bool showOmit, bool showEnumMembers)
        {
            string localizedText;
            // In caption mode the schema text is applied first and resource text then overrides
            // it; the caption resource is applied after the name resource, so it wins when both
            // exist. When neither source flag is set, the text is left as it was.
            if (ShowCaption)
            {
                if (getFromSchema)
                {
                    Text = Type.Caption ?? Type.Name;
                }
                if (getFromResources)
                {
                    if (Type.Name != null)
                    {
                        // A resource lookup counts as found only when the result is neither empty
                        // nor equal to its own key; for the LocalizationName 'X' the key is
                        // 'XName'.
                        localizedText = Lanlara.Xml.Messages.Get(Type.LocalizationName + "Name");
                        if (!string.IsNullOrEmpty(localizedText) && localizedText != (Type.LocalizationName + "Name") && !String.IsNullOrEmpty(localizedText))
                            Text = localizedText;
                    }
                    if (Type.Caption != null)
                    {
                        localizedText = Lanlara.Xml.Messages.Get(Type.LocalizationName + "Caption");
                        if (!string.IsNullOrEmpty(localizedText) && localizedText != (Type.LocalizationName + "Caption"))
                            Text = localizedText;
                    }
                }
            }
            else
            {
                // Outside caption mode the text is Display, with ' *' appended when the type is
                // modified, e.g. 'item *'.
                Text = Display + (Type.Modified ? " *" : "");
            }

            // Children
            if (Type is ComplexType)
            {
                foreach (SchemaType t in ((ComplexType)Type).Children)
                {
                    // && binds tighter than ||, so complex children are always considered and
                    // simple children only when showSimpleTypes is set; children of any other kind
                    // are skipped.
                    if (t is SimpleType && showSimpleTypes == true || t is ComplexType)
                    {
                        // Lanlara:Omit
                        if (!XmlWithSchemaDocument.GetSchemaAttribute(t.SchemaElement, "Lanlara:Omit", false) || showOmit)
                        {
                            // Children whose schema sets Lanlara:Omit to true are skipped unless
                            // showOmit is set. The child item and its whole subtree are built
                            // before NodeCreating is asked, so the callback receives a fully built
                            // item.
                            SchemaTreeItem node = new SchemaTreeItem(t, ShowCaption,
                                                                     getFromResources, getFromSchema,
                                                                     showSimpleTypes, showNonLocalizedIcons, showOmit, showEnumMembers, NodeCreating);
                            if (NodeCreating != null)
                            {
                                CancelEventArgs eventarg = new CancelEventArgs(false);
                                NodeCreating(node, eventarg);
                                if (!eventarg.Cancel)
                                {
                                    Nodes.Add(node);
                                }
                            }
                            else
                            {
                                Nodes.Add(node);
                            }
                        }
                    }
                }
            }
            else if (Type is SimpleType)
            {
                // Enum members appear under a simple type only when both showSimpleTypes and
                // showEnumMembers are set; an enum with no members adds nothing.
                if (showSimpleTypes)
                {
                    SimpleType SType = Type as SimpleType;
                    if (SType.EnumChildren.Count > 0)
                    {
                        if (showEnumMembers)
                        {
                            foreach (EnumType t in SType.EnumChildren)
                            {
                                // Lanlara:Omit
                                if (!(XmlWithSchemaDocument.GetSchemaAttribute(t.SchemaElement, "Lanlara:Omit", false)) || showOmit)
                                {
                                    // Enum items are created with both the simple-type flag and
                                    // the enum flag forced to true, whatever was passed in.
                                    SchemaTreeItem node = new SchemaTreeItem(t, ShowCaption,
                                                                             getFromResources, getFromSchema,
                                                                             true, showNonLocalizedIcons, showOmit, true, NodeCreating);
                                    if (NodeCreating != null)
                                    {
                                        CancelEventArgs eventarg = new CancelEventArgs(false);
                                        NodeCreating(node, eventarg);
                                        if (!eventarg.Cancel)
                                        {
                                            Nodes.Add(node);
                                        }
                                    }
                                    else
                                    {
                                        Nodes.Add(node);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public void UpdateText()
        {
            // Rebuilds the text the way non-caption mode does, replacing any resource or schema
            // caption text that Fill set.
            Text = Display + (Type.Modified ? " *" : "");
        }

        /// <summary>
        /// Adds or removes the asterisk by looking only at the last character. 'node' becomes 'node
        /// *' when the type is modified, and 'node *' becomes 'node' when the flag is cleared. A
        /// text already in the wanted state, or an empty text, is left alone. The new text is
        /// rebuilt from Display, so caption text from resources is replaced.
        /// </summary>
        void type_ModifiedStatusChanged(bool modified)
        {
            string curText = Text;
            if (modified)
            {
                if (curText.Length > 0 && curText[curText.Length - 1] != '*')
                {
                    Text = Display + " *";
                }
            }
            else
            {
                if (curText.Length > 0 && curText[curText.Length - 1] == '*')
                {
                    Text = Display;
                }
            }
        }

        /// <summary>
        /// Set image to treeitem
        /// </summary>
        /// <param name="haveLocalization">
        /// true  - item have localization,
        /// false - item don't have localization.
        /// </param>
        private void SetImage(bool haveLocalization)
        {
            // Complex types get 1 without an AnchorRef and 2 with one, while simple and enum types
            // get 0. Missing localization shifts both indexes by FirstNonLocalizedImageIndex, so a
            // complex type with an AnchorRef and missing strings ends on 5. Types of any other
            // kind keep their current indexes, which are only shifted.
            if (Type is ComplexType)
            {
                SelectedImageIndex = ImageIndex = string.IsNullOrEmpty(((ComplexType)Type).AnchorRef) ? 1 : 2;
            }
            else if (Type is SimpleType)
            {
                SelectedImageIndex = ImageIndex = 0;
            }
            else if (Type is EnumType)
            {
                SelectedImageIndex = ImageIndex = 0;
            }
            if (haveLocalization == false)
            {
                SelectedImageIndex += SchemaTreeItem.FirstNonLocalizedImageIndex;
                ImageIndex += SchemaTreeItem.FirstNonLocalizedImageIndex;
            }
        }

        /// <summary>
        /// Check type for existing of localization
        /// </summary>
        public void CheckForLocalizedTreeItem()
        {
            // Each property that is set must have a resource entry named LocalizationName plus a
            // suffix, found when it is non-empty and not equal to its key. One missing entry marks
            // the item unlocalized, and properties that are null are not checked. Default uses the
            // suffix DefaultValue. For example, a type with Name and Caption set but only the
            // Caption resource present gets the unlocalized icon.
            bool haveLocalization = true;
            SchemaType t = this.Type;
            string localizationString;
            string localizationValue;
            if (t.Caption != null)
            {
                localizationString = t.LocalizationName + "Caption";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.Name != null)
            {
                localizationString = t.LocalizationName + "Name";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.Documentation != null)
            {
                localizationString = t.LocalizationName + "Documentation";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.Category != null)
            {
                localizationString = t.LocalizationName + "Category";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.EditorParams != null)
            {
                localizationString = t.LocalizationName + "EditorParams";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.ColorInTree != null)
            {
                localizationString = t.LocalizationName + "ColorInTree";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.ColorInDataGrid != null)
            {
                localizationString = t.LocalizationName + "ColorInDataGrid";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.Default != null)
            {
                localizationString = t.LocalizationName + "DefaultValue";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            if (t.IdentityPrompt != null)
            {
                localizationString = t.LocalizationName + "IdentityPrompt";
                localizationValue = Lanlara.Xml.Messages.Get(localizationString);
                haveLocalization &= ((localizationValue != "") && (localizationString != localizationValue));
            }
            SetImage(haveLocalization);
        }       
    }
}
