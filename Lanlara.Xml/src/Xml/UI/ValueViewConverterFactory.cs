using System;
using System.ComponentModel;
using System.Reflection;
using Lanlara.LogRoute;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Creates the type converter that shows a node's value in the UI, named by the schema
    /// attribute Lanlara:ValueViewConverter: either a built-in converter name or
    /// "AssemblyName.dll#Namespace.ClassName" of a TypeConverter, the same way as
    /// CustomValueConverterFactory.
    /// </summary>
    public class ValueViewConverterFactory
    {
        private readonly string editorAssembly;
        public string TypeName { get; private set; }
        public string Params { get; private set; }
        public XmlWithSchemaDocument xmlDocument { get; private set; }

        public ValueViewConverterFactory(string classRef, string param, XmlWithSchemaDocument doc)
        {
            string[] split = classRef.Split('#');
            if (split.Length == 1)
            {
                TypeName = classRef;
            }
            else
            {
                if (split.Length != 2)
                {
                    MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
                }
                editorAssembly = split[0];
                if (!System.IO.Path.IsPathRooted(editorAssembly))
                {
                    editorAssembly = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + '\\' + editorAssembly;
                }
                TypeName = split[1];
            }
            Params = param;
            xmlDocument = doc;
        }

        /// <summary>
        /// Returns null when the converter cannot be created; the error is logged.
        /// </summary>
        public TypeConverter CreateConverter(XmlNodeCM node, string value)
        {
            TypeConverter converter = null;
            try
            {
                if (editorAssembly == null)
                {
                    switch (TypeName)
                    {
                        case "DSNSettingViewConverter":
                            converter = new DSNSettingViewConverter();
                            break;
                        case "FileNameOnlyViewConverter":
                            converter = new FileNameOnlyViewConverter();
                            break;
                        default:
                            MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
                            break;
                    }
                }
                else
                {
                    converter = (TypeConverter)Activator.CreateInstanceFrom(editorAssembly, TypeName).Unwrap();
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            return converter;
        }
    }
}
