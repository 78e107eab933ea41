/*
 * Holds the plug-in's static settings and its named groups of conditions. Load reads Template,
 * LastEditMode and UsedFontString from the plug-in settings node. It then reads the groups from
 * TemplateUnipos.xml, in a file or the database, and makes the first group current by pointing
 * Condition.AllConditions at that group's list. Save writes the settings node, stores
 * AllConditions back under the current group, and writes all groups. The group methods switch
 * AllConditions between the lists kept in groupConditions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Lanlara.Xml;

namespace Lanlara.TemplateUnipos
{
	static class TemplatePluginSettings
	{
		#region Fields
		private const string ELEMENT_PARAMETERS = "Parameters";
		public const string TEMPLATE_NODE = "Template";
		private const string CONDITIONS_NODE = "Conditions";
		private const string paramFileName = "TemplateUnipos.xml";
		private const string LAST_EDIT_MODE = "LastEditMode";
		private const string GROUP_NAME = "Name";
		private const string USED_FONT_STRING = "UsedFontString";
		/// <summary>
		/// Maps each group name to its conditions; whichever key the dictionary enumerates first
		/// becomes current in Load and in RemoveConditionsGroup.
		/// </summary>
		private static readonly Dictionary<string, List<Condition>> groupConditions = new Dictionary<string, List<Condition>>();
		#endregion Fields
		
		#region Constructors 
		/// <summary>
		/// The node paths have private setters, so only these defaults ever set them; LastEditMode
		/// defaults to 1.
		/// </summary>
		static TemplatePluginSettings()
		{
			TemplateNode = TEMPLATE_NODE;
			TerminalIDNodePath = @"PossessorLinks\PossessorLink\TerminalProfileLinks\TerminalProfileLink\RegisteredTerminals\RegisteredTerminal\VirtualPOSID";
			MerchantAddressNodePath = @"Address";
			MerchantNameNodePath = @"PossessorLinks\PossessorLink\PossessorRef\Name";
			CardTypeNodePath = @"PossessorLinks\PossessorLink\TerminalProfileLinks\TerminalProfileLink\RegisteredTerminals\RegisteredTerminal\AcquiringRef\PaymentSystemLinks\PaymentSystemLink\PaymentSystemRef\Name";
			CurrencyNameNodePath = @"PossessorLinks\PossessorLink\PossessorRef\CurrencyRefs\Currency\AlphabeticCode";
			LastEditMode = 1;
			TerminalPresetNodePath = @"TerminalPreset";
			UsedFontString = "";
		}
		#endregion Constructors 
		
		#region Methods
		/// <summary>
		/// Загрузка значений параметров
		/// </summary>
		/// <param name="path">Путь к файлу параметров</param>
		public static void Load(string path, Lanlara.DB.DatabaseWrapper database)
		{
			// A null path is recorded as an empty string.
			LoadedPath = path ?? "";
			LoadedDatabase = database;
			ConfigMaster.Automation.Settings.PlugInSetting Settings = ConfigMaster.Automation.Settings.GetPlugInSettings(Assembly.GetExecutingAssembly().GetName().Name);
			if (Settings != null)
			{
				XmlNode moduleNode = Settings.Node;
				if (moduleNode != null)
				{
					// Only children named Parameters are read; if there are several, later values
					// overwrite earlier ones.
					foreach(XmlNode parameters in moduleNode.ChildNodes)
					{
						switch (parameters.Name) {
							case ELEMENT_PARAMETERS:
								LoadParameters(parameters);
								break;
						}
					}
				}
			}
			// Conditions and the current group are cleared before loading, so with no groups stored
			// the list stays empty and CurrentConditionsGroup stays null.
			Condition.AllConditions.Clear();
			CurrentConditionsGroup = null;
			LoadConditionsFromAnotherDocument(path, database);
			if (groupConditions.Keys.Count > 0)
			{
				foreach(string group in groupConditions.Keys){
					Condition.AllConditions = groupConditions[group];
					CurrentConditionsGroup = group;
					break;
				}
			}
		}

		/// <summary>
		/// Загрузка параметров
		/// </summary>
		/// <param name="rootParameters">Нода параметров</param>
		private static void LoadParameters(XmlNode rootParameters)
		{
			if ((rootParameters != null) && (rootParameters.HasChildNodes))
			{
				foreach(XmlNode parametr in rootParameters.ChildNodes)
				{
					switch (parametr.Name) {
						case TEMPLATE_NODE:
							TemplateNode = parametr.InnerText;
							break;
						case LAST_EDIT_MODE:
							// Non-numeric text makes Convert.ToInt32 throw, ending Load before the
							// conditions are read.
							LastEditMode = Convert.ToInt32(parametr.InnerText);
							break;
						case USED_FONT_STRING:
							UsedFontString = parametr.InnerText;
							break;
					}
				}
			}
		}
		
		/// <summary>
		/// Сохранение значений параметров
		/// </summary>
		/// <param name="path">Путь к файлу параметров</param>
		public static void Save(string path, Lanlara.DB.DatabaseWrapper database)
		{
			// Builds a fresh node holding exactly the three parameters under Parameters and hands
			// it to SetPlugInSettings.
			ConfigMaster.Automation.Settings.PlugInSetting Settings = new ConfigMaster.Automation.Settings.PlugInSetting(Assembly.GetExecutingAssembly().GetName().Name);
			XmlDocument doc = new XmlDocument();
			Settings.Node = doc.CreateElement(Assembly.GetExecutingAssembly().GetName().Name);
			Settings.Node.AppendChild(doc.CreateElement(ELEMENT_PARAMETERS));
			XmlNode sn = doc.CreateElement(TEMPLATE_NODE);
			sn.InnerText = TemplatePluginSettings.TemplateNode;
			Settings.Node.FirstChild.AppendChild(sn);
			sn = doc.CreateElement(LAST_EDIT_MODE);
			sn.InnerText = TemplatePluginSettings.LastEditMode.ToString();
			Settings.Node.FirstChild.AppendChild(sn);
			sn = doc.CreateElement(USED_FONT_STRING);
			sn.InnerText = TemplatePluginSettings.UsedFontString;
			Settings.Node.FirstChild.AppendChild(sn);
			ConfigMaster.Automation.Settings.SetPlugInSettings(Settings);
			// Stored back in case AllConditions now refers to a different list than the one kept
			// for the group.
			if (CurrentConditionsGroup != null)
			{
				groupConditions[CurrentConditionsGroup] = Condition.AllConditions;
			}
			SaveConditionsToAnotherDocument(path, database);
		}
		
		/// <summary>
		/// Writes ID|Value| for each condition, ending with a separator; for example, 11/a and 25/b
		/// give "11|a|25|b|", and an empty list gives "".
		/// </summary>
		private static string SaveConditions(List<Condition> conditions)
		{
			string result = "";
			foreach(Condition cond in conditions)
			{
				result = result + cond.ID + '|' + cond.Value + '|';
			}
			return result;
		}
		
		/// <summary>
		/// Reads ID and value pairs. For "11|a|25|b|" the split gives 5 items, so p takes 0 and 2,
		/// and p = 4 stops the loop because 4 &lt; 4 is false. An empty string yields no
		/// conditions, and an odd trailing field is dropped.
		/// </summary>
		private static List<Condition> LoadConditions(string str)
		{
			List<Condition> result = new List<Condition>();
			string[] array = str.Split('|');
			for (int p = 0; p < array.Length-1; p+=2)
			{
				result.Add(new Condition(array[p], array[p+1]));
			}
			return result;
		}
		
		private static void LoadConditionsFromAnotherDocument(string path, Lanlara.DB.DatabaseWrapper database)
		{	
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			// As in Save, the database is used only when storage is the database and the database
			// is open; otherwise the file is read.
			if ((ConfigMaster.Automation.Settings.Storage != ConfigMaster.Automation.Settings.StorageType.Database) || (database == null || !database.IsOpened))
			{
				// The file name is appended directly, so the path must already end with a
				// separator to point inside a folder.
				path = (path ?? "") + paramFileName;
				if (File.Exists(path))
				{
					doc.Load(path);
				} 
			}
			else if (database != null && database.IsOpened)
			{
				// A null result means nothing is stored, which leaves the document empty.
				byte[] file = database.LoadFile(paramFileName);
				if (file != null)
				{
					MemoryStream stream = new MemoryStream(file);					
					doc.Load(stream);
				}
			}
			
			// Cleared even when nothing was loaded, so a missing file leaves no groups. A missing
			// Name attribute gives the key "", and two groups with the same name make Add throw.
			TemplatePluginSettings.groupConditions.Clear();
			if (doc.DocumentElement != null)
			{
				for (XmlNode prcard = doc.DocumentElement.FirstChild; prcard!=null; prcard = prcard.NextSibling)
				{
					TemplatePluginSettings.groupConditions.Add(XmlWithSchemaDocument.GetXmlAttribute(prcard, GROUP_NAME, ""), LoadConditions(prcard.InnerText));
				}
			}
		}
		
		private static void SaveConditionsToAnotherDocument(string path, Lanlara.DB.DatabaseWrapper database)
		{
			XmlDocument doc = new XmlDocument();
			// The root element and each group element are both named Conditions.
			doc.AppendChild(doc.CreateElement(CONDITIONS_NODE));
			foreach(string group in groupConditions.Keys)
	    	{
				XmlNode conds = doc.CreateElement(CONDITIONS_NODE);
				XmlWithSchemaDocument.AddXmlAttribute(conds, GROUP_NAME, group);
				conds.InnerText = SaveConditions(groupConditions[group]);
				if (doc.DocumentElement != null)
				{
					doc.DocumentElement.AppendChild(conds);
				}
			}
			if (ConfigMaster.Automation.Settings.Storage == ConfigMaster.Automation.Settings.StorageType.Database && database != null && database.IsOpened)
			{
				if (doc.DocumentElement != null)
				{
					// The length given is only the initial capacity; the builder grows as the XML
					// is written.
					StringBuilder sb = new StringBuilder(doc.DocumentElement.InnerText.Length);
					using (StringWriter sw = new StringWriter(sb))
					{
						XmlTextWriter xsw = new XmlTextWriter(sw);
						xsw.Formatting = Formatting.Indented;
						xsw.Indentation = 1;
						xsw.IndentChar = '\t';
						doc.WriteTo(xsw);
					}
					// The indented XML is stored in the database as UTF-8 bytes under the same
					// file name used when loading.
					database.SaveFile(paramFileName, Encoding.UTF8.GetBytes(sb.ToString()), true);
				}
			}
			else
			{
				path = (path ?? "") + paramFileName;
				// File.Delete does nothing when the file is absent; the file is then rewritten in
				// full as indented UTF-8.
				File.Delete(path);
				using (TextWriter tw = new StreamWriter(path, false, System.Text.Encoding.UTF8))
				{	
					XmlTextWriter xsw = new XmlTextWriter(tw);
					xsw.Formatting = Formatting.Indented;
					xsw.Indentation = 1;
					xsw.IndentChar = '\t';
					doc.WriteTo(xsw);
				}
			}
		}
		
		/// <summary>
		/// An unknown name returns false and changes nothing. Otherwise the current list is first
		/// stored under the current name, so edits are kept when switching back.
		/// </summary>
		public static bool ChangeConditionsGroup(string name)
		{
			bool result = false;
			if (groupConditions.ContainsKey(name))
			{
				groupConditions[CurrentConditionsGroup] = Condition.AllConditions;
				Condition.AllConditions = groupConditions[name];
				CurrentConditionsGroup = name;
				result = true;
			}
			return result;
		}
		
		public static string[] GetConditionsGroups()
		{
			// Returns a copy of the names, so changing the array does not affect the groups.
			string[] result = new string[groupConditions.Keys.Count];
			groupConditions.Keys.CopyTo(result, 0);
			return result;
		}
		
		public static bool AddConditionGroup(string name)
		{
			bool result = false;
			if (!groupConditions.ContainsKey(name))
			{
				List<Condition> newconds = new List<Condition>();
				// A new group starts as a copy of the current group's conditions; the first group
				// starts with the conditions the editor fills from a terminal, and becomes current.
				if (CurrentConditionsGroup == null)
				{
					newconds.AddRange(Array.ConvertAll(new string[] { "11", "25", "24", "29", "13", "10", "23" }, id => new Condition(id)));
					Condition.AllConditions = newconds;
					CurrentConditionsGroup = name;
				}
				else
				{
					// Each condition is rebuilt from its ID and value, so the new group shares no
					// list or Condition objects with the current one; the new group does not
					// become current.
					foreach(Condition cond in groupConditions[CurrentConditionsGroup])
					{
						newconds.Add(new Condition(cond.ID, cond.Value));
					}
				}
				groupConditions.Add(name, newconds);
				result = true;
			}
			return result;
		}
		
		public static bool RemoveConditionsGroup(string name)
		{
			bool result = false;
			// The last remaining group cannot be removed, so once any group exists there is always
			// a current one; removing the current group switches to the first one enumerated.
			if (groupConditions.ContainsKey(name) && groupConditions.Keys.Count > 1)
			{
				groupConditions.Remove(name);
				if (CurrentConditionsGroup == name)
				{
					foreach(string group in groupConditions.Keys){
						Condition.AllConditions = groupConditions[group];
						CurrentConditionsGroup = group;
						break;
					}
				}
				result = true;
			}
			return result;
		}
		#endregion Methods
		
		#region Parameters
		public static string TemplateNode { get; set; }
		public static string TerminalIDNodePath { get; private set; }
		public static string MerchantAddressNodePath { get; private set; }
		public static string MerchantNameNodePath { get; private set; }
		public static string CardTypeNodePath { get; private set; }
		public static string CurrencyNameNodePath { get; private set; }
		public static int LastEditMode {get; set; }
		public static string CurrentConditionsGroup { get; private set; }
		public static string TerminalPresetNodePath { get; private set; }
		public static string UsedFontString {get; set; }
		/// <summary>
		/// Where Load read the settings from; null until Load has run.
		/// </summary>
		public static string LoadedPath { get; private set; }
		public static Lanlara.DB.DatabaseWrapper LoadedDatabase { get; private set; }
		#endregion Parameters
	}
}
