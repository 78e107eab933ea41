/*
 * Supplies a property-grid drop-down of enumeration entries for one XML node, filtered by
 * per-entry visibility conditions. GetStandardValues reads the entity names and a parallel array
 * of conditions from the restriction on every call. It keeps entry i when condition i is null or
 * when the document's CheckVisibleIf accepts it for the bound node. The list is exclusive, so
 * users can only pick listed entries.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Lanlara.Xml;

namespace Lanlara.XmlGrid
{
    public class EnumConverter : TypeConverter
    {
        string[] enumEntities;
        string[] visibleIfs;
        private readonly XmlNodeCM xmlNode;
        private readonly XmlWithSchemaDocument document;
        private readonly IEnumerationRestriction enumerationRestriction;

        public EnumConverter(XmlNodeCM node, IEnumerationRestriction enumerationRestriction, XmlWithSchemaDocument document)
            : base()
        {
            this.enumerationRestriction = enumerationRestriction;
            this.document = document;
            xmlNode = node;
        }

        public override bool
            GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // True restricts the editor to the listed entries, so no free text can be typed.
            return true;
        }

        public override bool
            GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection
            GetStandardValues(ITypeDescriptorContext context)
        {
            // Re-read on each call, so the list follows the node's current state rather than a
            // snapshot.
            enumEntities = enumerationRestriction.Entities();
            // The as cast yields null when Values() is not a string array; the else branch then
            // shows every entity unfiltered.
            visibleIfs = enumerationRestriction.Values() as string[];
            var result = new List<string>();

            if (visibleIfs != null)
                for (int i = 0; i < visibleIfs.Length; i++)
                {
                    // Conditions and entities are parallel arrays, so entity i is shown only if
                    // condition i passes or is null.
                    if (visibleIfs[i] != null)
                    {
                        if (document.CheckVisibleIf(xmlNode, visibleIfs[i]))
                        {
                            result.Add(enumEntities[i]);
                        }
                    }
                    else
                    {
                        result.Add(enumEntities[i]);
                    }
                }
            else
            {
                result.AddRange(enumEntities);
            }

            return new StandardValuesCollection(result.ToArray());
        }

    }
}
