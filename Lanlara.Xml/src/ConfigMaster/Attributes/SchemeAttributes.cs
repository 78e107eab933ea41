using System.Collections.Generic;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.XMl;

namespace Lanlara.ConfigMaster.Attributes
{
	/// <summary>
	/// Names of the Lanlara:* schema attributes and helpers to read them.
	/// </summary>
	public static class SchemeAttributes
	{
		public const string PublishEnumValue = "Lanlara:PublishEnumValue";
		public const string ArraySize = "Lanlara:ArraySize";

		/// <summary>
		/// Values of Lanlara:CleanAfterClone: what a cloned node's value becomes.
		/// </summary>
		public enum CleanAfterCloneOptions
		{
			Default,
			Clear
		}

		/// <summary>
		/// The name without its prefix, under which a schema attribute is kept on data nodes:
		/// "Lanlara:AnchorRef" gives "AnchorRef".
		/// </summary>
		public static string GetShortName(string fullName)
		{
			return fullName.Substring(fullName.IndexOf(':') + 1);
		}

		/// <summary>
		/// The name=value pairs of Lanlara:SetAttributes, separated by '|'. A pair needs a name
		/// before the first '='; the value may hold further '=' characters.
		/// </summary>
		public static Pair<string, string>[] ExtractSetAttributes(XmlSchemaElement schema)
		{
			var pairs = new List<Pair<string, string>>();
			string setAttributes = schema.GetUserAttribute("Lanlara:SetAttributes");
			if (setAttributes != null)
			{
				foreach (string pair in setAttributes.Split('|'))
				{
					int index = pair.IndexOf('=');
					if (index > 0)
						pairs.Add(new Pair<string, string>(pair.Substring(0, index), pair.Substring(index + 1)));
				}
			}
			return pairs.ToArray();
		}
	}

	/// <summary>
	/// Full names of schema attributes.
	/// </summary>
	public static class AttributeNames
	{
		public const string EditorParams = "Lanlara:EditorParams";
		public const string AnchorRef = "Lanlara:AnchorRef";
	}
}
