/*
 * Wraps one log record held in an XML node. The constructor reads the DateTime, Login, LogText and
 * Action child elements into fields, and each setter updates its field and writes the new text
 * back into the same child through the document. Dates use the MM.dd.yyyy HH:mm:ss pattern in both
 * directions.
 */
using System;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster
{
    public class ConfigManagerUserLog
    {
        public const string ROOT_NODE = "ConfigManagerUserLog";
        private const string DATE_TIME_NODE = "DateTime";
        public const string LOGIN_NODE = "Login";
        private const string LOG_TEXT_NODE = "LogText";
        public const string ACTION_NODE = "Action";

        private readonly XmlWithSchemaDocument doc;
        private DateTime dateTime;
        private string login;
        private string logText;
        /// <summary>
        /// Starts as an empty string and stays non-null, because the setter maps null to "".
        /// </summary>
        private string action = "";

        public ConfigManagerUserLog(XmlNodeCM xml, XmlWithSchemaDocument doc)
        {
            Node = xml;
            this.doc = doc;
            ParseXml(xml);
        }

        private void ParseXml(XmlNodeCM xml)
        {
            if (xml.HasChildNodes)
            {
                XmlNodeCM childNode;
                foreach (XmlNodeCM item in xml.ChildNodes)
                {
                    childNode = item;
                    // Unknown elements are ignored. Apart from DateTime, empty text is taken as
                    // is, so Login and LogText may become empty strings, while an empty DateTime
                    // leaves DateTime.MinValue.
                    switch (childNode.Name)
                    {
                        case DATE_TIME_NODE:
                            if (string.IsNullOrEmpty(childNode.InnerText))
                                break;
                            // A null provider means the current culture, and text in any other
                            // layout throws FormatException.
                            dateTime = DateTime.ParseExact(childNode.InnerText, "MM.dd.yyyy HH:mm:ss", null);
                            break;
                        case LOGIN_NODE:
                            login = childNode.InnerText;
                            break;
                        case LOG_TEXT_NODE:
                            logText = childNode.InnerText;
                            break;
                        case ACTION_NODE:
                            action = childNode.InnerText;
                            break;
                    }
                }
            }
        }

        public DateTime Datetime
        {
            get { return dateTime; }
            set
            {
                dateTime = value;
                // Sub-second precision is lost in the text, so a value read back may differ from
                // the one that was set.
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, DATE_TIME_NODE),
                                 dateTime.ToString("MM.dd.yyyy HH:mm:ss"), true, true);
            }
        }

        public string Login
        {
            get { return login; }
            set
            {
                login = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, LOGIN_NODE), value, true, true);
            }
        }

        public string LogText
        {
            get { return logText; }
            set
            {
                logText = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, LOG_TEXT_NODE), value, true, true);
            }
        }

        public string Action
        {
            get { return action; }
            set
            {
                action = value ?? "";
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, ACTION_NODE), action, true, true);
            }
        }

        public XmlNodeCM Node { get; private set; }
    }
}
