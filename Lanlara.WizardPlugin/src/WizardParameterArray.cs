using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.WizardPlugin
{
    /// <summary>
    /// Editor of a wizard parameter whose entries the user creates (child nodes, or references to
    /// records): the array editor of the multiple edit, working on the open document.
    /// </summary>
    public class WizardParameterArray : MultiNodeParameterArrayControl
    {
        /// <param name="additionalParameter">The parameter's additionalParameter from the wizard file;
        /// the array editor takes nothing from it.</param>
        public WizardParameterArray(Application appl, XmlNodeCM parameterNode, XmlSchemaElement parameterSchema, string additionalParameter)
            : base(appl.Document, parameterNode, parameterSchema)
        {
        }
    }
}
