/*
 * Loads per-driver database script elements from an embedded XML resource and finds them by the
 * odbcDriver attribute. The constructor parses the resource once and keeps the root's child
 * elements. If parsing fails, the error is only logged and the list stays null. The property and
 * both lookups then log and throw ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.DB
{
	public class DbScriptContainer
	{
		#region Fields

		private readonly List<XElement> scriptList;

		#endregion

		#region Properties

		/// <summary>
		/// Returns the container's own list, so changes made by callers are seen by later lookups.
		/// </summary>
		public List<XElement> ScriptList
		{
			get
			{
				if (scriptList == null)
				{
					Log.Write(string.Format(Messages.Get("ErrorNoAnyDBProviderFound")));
					throw new ArgumentNullException("scriptList", Messages.Get("ErrorNoAnyDBProviderFound"));
				}
				return scriptList;
			}
		}

		#endregion

		#region Constuctor

		public DbScriptContainer()
		{
			try
			{
				scriptList = XElement.Parse(Lanlara.DB.Properties.Resources.DBScripts).Elements().ToList();
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns the first element whose odbcDriver matches provider, ignoring case, or null when
		/// none matches.
		/// </summary>
		public XElement GetScriptByProviderName(string provider)
		{
		
			if (scriptList == null)
			{
				Log.Write(string.Format(Messages.Get("ErrorNoAnyDBProviderFound")));
				throw new ArgumentNullException("provider", Messages.Get("ErrorNoAnyDBProviderFound"));
			}
			foreach (XElement script in scriptList)
			{
				if (script.Attribute("odbcDriver") != null && script.Attribute("odbcDriver").Value.Equals(provider, StringComparison.OrdinalIgnoreCase))
				{
					return script;
				}
			}
			return null;
          
		}

		/// <summary>
		/// Removes only the first matching element; Except compares XElements by reference. With no
		/// match, the container's own list is returned rather than a copy.
		/// </summary>
		public List<XElement> GetScriptsExceptProviderName(string provider)
		{
		

			if (scriptList == null)
			{
				Log.Write(string.Format(Messages.Get("ErrorNoAnyDBProviderFound")));
				throw new ArgumentNullException("provider", Messages.Get("ErrorNoAnyDBProviderFound"));
			}
			foreach (XElement script in scriptList)
			{
				if (script.Attribute("odbcDriver") != null && script.Attribute("odbcDriver").Value.Equals(provider, StringComparison.OrdinalIgnoreCase))
				{
					return scriptList.Except(new List<XElement> { script }).ToList();
				}
			}
			return scriptList;
		}

		#endregion
	}
}
