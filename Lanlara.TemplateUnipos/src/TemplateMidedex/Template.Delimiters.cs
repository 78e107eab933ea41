/*
 * Adapts the designer dialogs for a delimiter list. DelimitersCollectionEditor lets the base class
 * build its collection form. On Load it finds the built-in labels and buttons by runtime type name
 * and by their caption in any supported language, then replaces that caption with the message for
 * the current language. DelimiterTypeConverter shows a list of characters as one string and splits
 * edited text back into one character per element.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace Lanlara.TemplateMidedex
{
    /// <summary>
    /// 
    /// Class <b>DelimitersCollectionEditor</b>
    /// <para>Collection editor for delimiters property</para>    
    /// <para>
    /// Looking for controls and change texts on them from default to localized
    /// </para>
    /// </summary>
    class DelimitersCollectionEditor : System.ComponentModel.Design.CollectionEditor
    {
        public DelimitersCollectionEditor(Type t)
            : base(t)
        {
        }

        /// <summary>
        /// Set when the form's list box and property grid are found during Load. Their event
        /// handlers reapply the localized properties label.
        /// </summary>
        private ListBox listBox; 
        private PropertyGrid propertyGrid;

        protected override CollectionForm CreateCollectionForm()
        {
            CollectionForm collform = base.CreateCollectionForm();
            // Everything in this handler runs when the form loads, not here.
            collform.Load += new EventHandler(delegate(object sender, EventArgs e)
            {
                collform.HelpButton = false;
                collform.Text = Lanlara.Xml.Messages.Get("DelimitersTemplatePlugin");
                // Starts as a detached Label so the selection handlers below always have a target,
                // even when no properties label is matched.
                Label propertiesLabel = new Label();
                var addTemplateMidedex = new System.Collections.Generic.List<string>();
                var propertiesTemplateMidedex = new System.Collections.Generic.List<string>();
                var removeTemplateMidedex = new System.Collections.Generic.List<string>(); 
                var membersTemplateMidedex = new System.Collections.Generic.List<string>();
                // Collects each message in every language, so a caption is recognised whatever
                // language it currently shows. Only recognised captions are replaced.
                foreach (string lang in Lanlara.Xml.Messages.Languages)
                {
                    addTemplateMidedex.Add(Lanlara.Xml.Messages.Get2("AddTemplateMidedex", lang));
                    removeTemplateMidedex.Add(Lanlara.Xml.Messages.Get2("RemoveTemplateMidedex", lang));
                    membersTemplateMidedex.Add(Lanlara.Xml.Messages.Get2("MembersTemplateMidedex", lang));
                    propertiesTemplateMidedex.Add(Lanlara.Xml.Messages.Get2("PropertiesTemplateMidedex", lang));
                }

                // Only two levels are walked: the form's direct children and their children. The
                // children of a TableLayoutPanel at the second level are also checked.
                foreach (Control formControl in collform.Controls)
                {
                    foreach (Control control in formControl.Controls)
                    {
                        // Types are compared by their full type name as a string. For nested
                        // designer types that name uses '+', as in CollectionEditor+SplitButton.
                        if (control.GetType().ToString() == "System.Windows.Forms.Label" && membersTemplateMidedex.Contains(control.Text))
                        {
                            control.Text = Lanlara.Xml.Messages.Get("MembersTemplateMidedex");
                        }
                        if (control.GetType().ToString() == "System.Windows.Forms.Label")
                        {
                            // Matched by Contains rather than equality, so a label whose text only
                            // includes the properties caption is still found. The first match ends
                            // the search.
                            foreach (string propertyMidedex in propertiesTemplateMidedex)
                            {
                                if (control.Text.Contains(propertyMidedex))
                                {
                                    propertiesLabel = (Label)control;
                                    propertiesLabel.Text = Lanlara.Xml.Messages.Get("PropertiesTemplateMidedex");
                                    break;
                                }
                            }
                        }
                        // The Add and Remove buttons sit one level deeper, inside this panel.
                        if (control.GetType().ToString() == "System.Windows.Forms.TableLayoutPanel")
                        {
                            foreach (Control panelControl in control.Controls)
                            {
                                if (panelControl.GetType().ToString() == "System.ComponentModel.Design.CollectionEditor+SplitButton" && addTemplateMidedex.Contains(panelControl.Text))
                                {
                                    Control addButton = panelControl;
                                    addButton.Text = Lanlara.Xml.Messages.Get("AddTemplateMidedex");
                                }
                                if (panelControl.GetType().ToString() == "System.Windows.Forms.Button" && removeTemplateMidedex.Contains(panelControl.Text))
                                {
                                    Control removeButton = panelControl;
                                    removeButton.Text = Lanlara.Xml.Messages.Get("RemoveTemplateMidedex");
                                }
                            }                            
                        }
                        if (control.GetType().ToString() == "System.ComponentModel.Design.CollectionEditor+FilterListBox")
                        {
                            listBox = (ListBox)control;
                            // Each list selection change resets the properties label to the
                            // localized text, overwriting whatever text it held.
                            listBox.SelectedIndexChanged += delegate(object sender1, EventArgs e1)
                            {
                                propertiesLabel.Text = Lanlara.Xml.Messages.Get("PropertiesTemplateMidedex");
                            };
                        }
                        if (control.GetType().ToString() == "System.Windows.Forms.Design.VsPropertyGrid")
                        {
                            propertyGrid = (PropertyGrid)control;
                            // The same reset happens when the selected grid item changes.
                            propertyGrid.SelectedGridItemChanged += delegate(object sender1,
                                SelectedGridItemChangedEventArgs e1)
                            {
                                propertiesLabel.Text = Lanlara.Xml.Messages.Get("PropertiesTemplateMidedex");
                            };
                            // Shows the description pane under the grid.
                            propertyGrid.HelpVisible = true;
                        
                        }
                    }
                }
                      
                ((Button)collform.AcceptButton).Text = Lanlara.Xml.Messages.Get("DialogOk");
                ((Button)collform.CancelButton).Text = Lanlara.Xml.Messages.Get("DialogCancel");
            });
 
 
            // The returned form is not yet localized; that happens on its Load event.
            return collform;
        }
    }

    /// <summary>
    /// 
    /// Class <b>DelimiterTypeConverter</b>
    /// <para>TypeConverter for changing representation of delimiters</para>
    /// </summary>
    class DelimiterTypeConverter : System.ComponentModel.StringConverter
    {
        /// <summary>
        /// Only strings convert, in either direction; other types are refused.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
        {
            return srcType == typeof(string);
        }

        /// <summary>
        /// Each character becomes one position in the string, so [',', ';'] gives ",;". A value
        /// that is not a List&lt;char&gt; gives an empty string.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            string ret = "";
            System.Collections.Generic.List<char> l = value as System.Collections.Generic.List<char>;
            if (l != null)
            {
                for (int i = 0; i < l.Count; i++)
                {
                    ret += String.Format("{0}", l[i]);
                }
            }
            return ret;
        }

        /// <summary>
        /// This reverses ConvertTo: ",;" gives [',', ';']. A non-string or empty value gives an
        /// empty list, never null.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            System.Collections.Generic.List<char> ret = new System.Collections.Generic.List<char>();

            string str = value as string;
            if (str != null)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    ret.Add(str[i]);
                }
            }

            return ret;
        }
    }

}
