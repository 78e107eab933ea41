/*
 * Holds an ordered list of parameter objects for one document. Convert builds each entry's action
 * and runs it on that document in list order, logging any entry that throws and moving on to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConverterLibrary
{
    public class ConvertParametersBase
    {
        protected XmlWithSchemaDocument document;


        /// <summary>
        /// Filled by callers through ConvertActions. Each Convert call builds fresh actions from
        /// the current contents.
        /// </summary>
        protected List<IConvertParameters> convertFuncs = new List<IConvertParameters>();

        public ConvertParametersBase(XmlWithSchemaDocument doc)
        {
            document = doc;
        }

        public virtual void Convert()
        {
            foreach (IConvertParameters t in convertFuncs)
            {
                try
                {
                    // The boolean result of DoConvert is discarded, so a failed entry still lets
                    // later entries run.
                    t.GetAction().DoConvert(document);
                }
                catch (Exception ex)
                {
                    LogRoute.Log.Write(ex);
                }
            }
        }

        public List<IConvertParameters> ConvertActions
        {
            get { return convertFuncs; }
        }
    }
}
