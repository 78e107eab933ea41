/*
 * Helpers shared by the schema-backed XML document: they resolve Lanlara:AnchorRef references on
 * nodes and schemas, evaluate VisibleIf conditions, search schema trees by name, and read facets,
 * enumeration display names and version requirements. They also create missing intermediate nodes
 * along a path and build backslash paths that can carry "|identity" segments. Static members work
 * only from the XmlSchemaElement objects and their UnhandledAttributes. Instance members named
 * ...Internal route through the document's own helpers (the document and Xml fields, the
 * enumToName cache when useCaching is on), so they can give results that differ from their static
 * counterparts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using CodePlex.XPathParser;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.LogRoute;
using Lanlara.XMl;

namespace Lanlara.Xml
{
	/// <summary>
	/// Документ XML с настройками справочников и схемами данных
	/// </summary>
	public partial class XmlWithSchemaDocument
	{
		/// <summary>
		/// Метод статический, т.к. используется в JavaScript
		/// </summary>
		public static void AddXmlAttributeForImmediateChildren(XmlNodeCM node, string attr, string value)
		{
			// Only direct element children are marked; text, comments and deeper descendants are
			// left as they are. A null node or one without children is ignored.
			if (node != null && node.HasChildNodes)
			{
				foreach (XmlNodeCM childNode in node.ChildNodes)
				{
					if (childNode.NodeType == XmlNodeType.Element)
						AddXmlAttribute(childNode, attr, value);
				}
			}
		}

		/// <summary>
		/// Получение ссылки из указанного узла или его родителей
		/// </summary>
		public static CAnchor GetRecordAnchorRef(XmlNode node, bool noParent = false)
		{
			// адрес ссылки может содержатся в родительском узле
			string attrName = SchemeAttributes.GetShortName("Lanlara:AnchorRef");
			// Walks upward until the document node, so the nearest AnchorRef wins: the node's own
			// attribute first, then its parent's, and so on.
			while (node != null && node.NodeType != XmlNodeType.Document)
			{
				XmlAttribute attrAnchorRef = Util.GetAttributeNode(node, attrName);
				if (attrAnchorRef != null)
					return CAnchor.CreateNew(attrAnchorRef.Value);

				// With noParent the loop stops after the node itself, so an ancestor's reference
				// is never picked up.
				if (noParent)
					break;
				node = node.ParentNode;
			}

			// Reached when no AnchorRef was found before the document node or a null parent, so
			// callers get an empty anchor and never null.
			return CAnchor.Empty();
		}

		/// <summary>
		/// Получение ссылки из указанного узла или его родителей
		/// </summary>
		public static CAnchor GetRecordAnchorRef(XmlNodeCM node, bool noParent = false)
		{
			// адрес ссылки может содержатся в родительском узле
			if (noParent && node != null)
			{
				// Only the node's own reference counts when noParent is set.
				if (node.IsAnchorRef)
					return node.AnchorRef;
				return CAnchor.Empty();
			}

			// A null node, including a null node passed with noParent, skips the loop and yields
			// an empty anchor.
			while (node != null && node.NodeType != XmlNodeType.Document)
			{
				if (node.IsAnchorRef)
					return node.AnchorRef;


				node = node.ParentNode;
			}
			return CAnchor.Empty();
		}

		/// <summary>
		/// Определяет, дает ли возможность величина AnchorRef схемы изменить ссылку на запись
		/// </summary>
		/// <param name="schema">Схема атрибута</param>
		/// <param name="anchorRef">Найденная величина артибута Lanlara:AnchorRef</param>
		/// <returns>0 - возможность отстуствует,
		///          1 - атрибут Lanlara:AnchorRef матрицы,
		///          2 - атрибут Lanlara:AnchorRef обертки;</returns>
		public static int IsChangeableReference(XmlSchemaElement schema, ref string anchorRef)
		{
			// Result codes trace as follows. If Lanlara:LockReference is true, the result is 0
			// even when the schema has its own AnchorRef. An own AnchorRef gives 1. Otherwise a
			// wrapper, meaning a complex type whose sequence holds exactly one element carrying
			// AnchorRef "X", gives 2 with anchorRef = "X".
			int kindChanging = 0;
			// anchorRef is overwritten before the lock check, so a locked schema still reports its
			// AnchorRef value through the ref parameter while returning 0.
			anchorRef = GetSchemaAttribute(schema, "Lanlara:AnchorRef", null);
			var isLocked = GetSchemaAttribute(schema, "Lanlara:LockReference", false);
			if (!isLocked)
			{
				if (anchorRef != null)
				{
					kindChanging = 1;
				}
				else
				{
					// если задействован паттерн Wrapper, то попытка взять атрибут у первого дочернего схемы
					if (schema != null)
					{
						// A sequence with zero or several items is not treated as a wrapper, so
						// anchorRef stays null and the result stays 0.
						var schemaComplex = CheckSchemaComplexType(schema);
						if (schemaComplex != null)
						{
							// The wrapper pattern assumes a sequence particle; any other particle
							// type is not treated as a wrapper.
							var schemaSequence = schemaComplex.Particle as XmlSchemaSequence;
							if (schemaSequence != null && schemaSequence.Items != null && schemaSequence.Items.Count == 1)
							{
								// The wrapper's single child supplies the reference. If it has no
								// AnchorRef, anchorRef remains null and 0 is returned.
								var schemaCol = (XmlSchemaElement)schemaSequence.Items[0];
								anchorRef = GetSchemaAttribute(schemaCol, "Lanlara:AnchorRef", null);
								if (anchorRef != null)
								{
									kindChanging = 2;
								}
							}
						}
					}
				}
			}
			return kindChanging;
		}

		#region VisibleIf

		/// <summary>
		/// An empty condition or a null node counts as visible. Otherwise the condition is first
		/// rewritten by XPathParser with an XPathStringBuilder bound to this node and document, and
		/// the rewritten XPath is then evaluated.
		/// </summary>
		public bool CheckVisibleIf(XmlNodeCM node, string VisibleIf)
		{
			if (string.IsNullOrEmpty(VisibleIf) || node == null)
				return true;

			var p = new XPathParser<string>();
			try
			{
				// Parser failures are logged and rethrown unchanged, so a malformed VisibleIf
				// reaches the caller as an exception.
				VisibleIf = p.Parse(VisibleIf, new XPathStringBuilder(node, this));
			}
			catch (Exception e)
			{
				Log.Write(e);
				throw;
			}

			XPathNavigator navigator;
			// A '#' after the first character splits the rewritten text into a document location
			// and an expression. For example, "other.xml#count(//a)>0" loads other.xml and
			// evaluates count(//a)>0 against it. A '#' at index 0 or no '#' at all means the whole
			// text is evaluated against the node.
			int index = VisibleIf.IndexOf('#');
			string expression;
			bool anotherDocument = (index > 0);
			if (anotherDocument)
			{
				XPathDocument doc;
				// The external document is read into an XPathDocument with DTDs ignored, and it is
				// loaded anew on every evaluation.
				using (var reader = XmlReader.Create(VisibleIf.Substring(0, index), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
					doc = new XPathDocument(reader);
				navigator = doc.CreateNavigator();
				expression = VisibleIf.Substring(index + 1);
			}
			else
			{
				navigator = node.CreateNavigator();
				expression = VisibleIf;
			}

			// Only expressions whose compiled return type is Boolean are accepted; any other type
			// is reported through MessagesGUI.ThrowMessage with the InvalidValueOfVisibleIf key.
			XPathExpression compiled = navigator.Compile(expression);
			if (compiled.ReturnType != XPathResultType.Boolean)
				MessagesGUI.ThrowMessage("InvalidValueOfVisibleIf");

			var res = navigator.Evaluate(compiled);

			return (res != null && (bool)res);
		}

		/// <summary>
		/// VisibleIf here names a user attribute of the column schema rather than holding an
		/// expression. The condition stored in that attribute is evaluated against the row's
		/// immediate child cell named like the column. schema must not be null, because its Name is
		/// read.
		/// </summary>
		public bool CheckColumnVisibleIf(XmlNodeCM node, XmlSchemaElement schema, string VisibleIf)
		{
			if (node == null)
				return true;

			string columnVisibleIf = GetUserAttribute(schema, VisibleIf);
			var columnCell = GetImmediateChildByName(node, schema.Name);

			// A row without that cell counts as visible.
			return columnCell == null || CheckVisibleIf(columnCell, columnVisibleIf);
		}

		/// <summary>
		/// Evaluates without a document or schema root, with enumeration conversion left on, by
		/// passing null, null and false down to the full overload.
		/// </summary>
		public static bool CheckVisibleIf(XmlNodeCM node, XmlSchemaElement nodeSchema, string VisibleIf)
		{
			return CheckVisibleIf(null, null, node, nodeSchema, VisibleIf);
		}

		public static bool CheckVisibleIf(XmlWithSchemaDocument doc, XmlSchemaElement schemaRoot, XmlNodeCM node, XmlSchemaElement nodeSchema, string VisibleIf)
		{
			return CheckVisibleIf(doc, schemaRoot, node, nodeSchema, false, VisibleIf);
		}

		public static bool CheckVisibleIf(XmlWithSchemaDocument doc, XmlSchemaElement schemaRoot, XmlNodeCM node, XmlSchemaElement nodeSchema, bool doNotConvertEnum, string VisibleIf)
		{
			// Unlike the instance version, a missing nodeSchema also makes the condition count as
			// visible. The evaluation steps below match the instance CheckVisibleIf; only the
			// builder receives the schema, document, root and doNotConvertEnum.
			if (string.IsNullOrEmpty(VisibleIf) || node == null || nodeSchema == null)
				return true;

			var p = new XPathParser<string>();
			try
			{
				VisibleIf = p.Parse(VisibleIf, new XPathStringBuilder(node, nodeSchema, doc, schemaRoot, doNotConvertEnum));
			}
			catch (Exception e)
			{
				Log.Write(e);
				throw;
			}

			XPathNavigator navigator;
			int index = VisibleIf.IndexOf('#');
			string expression;
			bool anotherDocument = (index > 0);
			if (anotherDocument)
			{
				XPathDocument doc1;
				using (var reader = XmlReader.Create(VisibleIf.Substring(0, index), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
					doc1 = new XPathDocument(reader);
				navigator = doc1.CreateNavigator();
				expression = VisibleIf.Substring(index + 1);
			}
			else
			{
				navigator = node.CreateNavigator();
				expression = VisibleIf;
			}

			XPathExpression compiled = navigator.Compile(expression);
			if (compiled.ReturnType != XPathResultType.Boolean)
				MessagesGUI.ThrowMessage("InvalidValueOfVisibleIf");

			var res = navigator.Evaluate(compiled);

			return (res != null && (bool)res);
		}

		#endregion

		public static XmlSchemaSimpleType CheckSchemaSimpleType(XmlSchemaElement schemaElement)
		{
			return XmlSchemaElementUtils.CheckSchemaSimpleType(schemaElement);
		}

		public static XmlSchemaComplexType CheckSchemaComplexType(XmlSchemaElement schemaElement)
		{
			return XmlSchemaElementUtils.CheckSchemaComplexType(schemaElement);
		}

		public static bool IsEnum(XmlSchemaElement schemaElement)
		{
			return XmlSchemaElementUtils.IsEnum(schemaElement);
		}

		public bool IsEnumInternal(XmlSchemaElement schemaElement)
		{
			if (schemaElement == null)
				return false;

			// When the Xml helper is set, it decides; otherwise the static schema-only check is
			// used.
			return Xml != null ? Xml.IsEnumInternal(schemaElement) : XmlSchemaElementUtils.IsEnum(schemaElement);
		}
		

		/// <summary>
		/// The display text is the facet's Lanlara:Name attribute, passed through
		/// GetNodeUINameWithReplacedResource. A facet without that attribute shows its raw value.
		/// The attribute is matched by its exact qualified name, prefix included.
		/// </summary>
		public static string GetEnumerationValue(XmlSchemaEnumerationFacet enumerationFacet)
		{
			XmlAttribute enumName = null;
			if (enumerationFacet.UnhandledAttributes != null)
			{
				enumName = Array.Find(enumerationFacet.UnhandledAttributes, attr => attr.Name == "Lanlara:Name");
			}
			return enumName == null ? enumerationFacet.Value : GetNodeUINameWithReplacedResource(enumName.Value);
		}

		public string GetEnumerationValueInternal(XmlSchemaEnumerationFacet enumerationFacet)
		{
			// With caching on, each facet's display text is computed once and kept in enumToName.
			// Later calls return the stored text even if resources change.
			if (useCaching)
			{
				string result;
				if (enumToName.TryGetValue(enumerationFacet, out result))
					return result;
				return enumToName.GetOrAdd(enumerationFacet, a => GetEnumerationValue(enumerationFacet));
			}
			return GetEnumerationValue(enumerationFacet);

		}

		#region GetSchemaChildByName

		/// <summary>
		/// Searches depth-first in schema order and returns the first element with the given name
		/// at any depth. A child is compared by name before its own subtree is searched, so a
		/// shallower match in an earlier branch wins. Returns null when nothing matches.
		/// </summary>
		public static XmlSchemaElement GetSchemaChildByName(XmlSchemaElement schema, string name)
		{
			ICollection particles = GetSchemaChildren(schema);
			if (particles != null)
				foreach (XmlSchemaElement childSchema in particles)
				{
					if (childSchema.Name == name)
						return childSchema;

					// Children for which CheckRecurseElementType is true can still match by name,
					// but their subtrees are not searched.
					if (CheckRecurseElementType(childSchema))
						continue;

					var r = GetSchemaChildByName(childSchema, name);
					if (r != null)
						return r;
				}

			return null;
		}

		/// <summary>
		/// Same search as GetSchemaChildByName, but the descent check goes through the instance
		/// CheckRecurseElementTypeInternal.
		/// </summary>
		public XmlSchemaElement GetSchemaChildByNameInternal(XmlSchemaElement schema, string name)
		{
			ICollection particles = GetSchemaChildren(schema);
			if (particles != null)
				foreach (XmlSchemaElement childSchema in particles)
				{
					if (childSchema.Name == name)
						return childSchema;

					if (CheckRecurseElementTypeInternal(childSchema))
						continue;

					var r = GetSchemaChildByNameInternal(childSchema, name);
					if (r != null)
						return r;
				}

			return null;
		}

		#endregion

		#region GetImmediateSchemaChildByName

		/// <summary>
		/// Only the direct schema children are compared; deeper elements are never returned.
		/// </summary>
		public static XmlSchemaElement GetImmediateSchemaChildByName(XmlSchemaElement schema, string name)
		{
			ICollection particles = GetSchemaChildren(schema);
			if (particles != null)
				foreach (XmlSchemaElement childSchema in particles)
				{
					if (childSchema.Name == name)
						return childSchema;
				}
			return null;
		}

		/// <summary>
		/// Children are checked first, so a child named like the schema itself is returned in
		/// preference to the schema.
		/// </summary>
		public static XmlSchemaElement GetImmediateSchemaChildByName(XmlSchemaElement schema, string name, bool checkSchema)
		{
			ICollection particles = GetSchemaChildren(schema);
			if (particles != null)
				foreach (XmlSchemaElement childSchema in particles)
				{
					if (childSchema.Name == name)
						return childSchema;
				}
			// проверяю схему, т.к. для дерева в грид схема схемы сама должна быть найдена
			if (checkSchema && schema != null && schema.Name == name)
				return schema;
			return null;
		}

		public XmlSchemaElement GetImmediateSchemaChildByNameInternal(XmlSchemaElement schema, string name)
		{
			// The lookup is delegated to the document field's implementation.
			return document.GetImmediateSchemaChildByNameInternal(schema, name);
		}

		#endregion

		/// <summary>
		/// Climbs Parent links from the element and prepends the name of each XmlSchemaElement met;
		/// a referencing element contributes RefName.Name. Sequences, complex types and other
		/// non-element objects add nothing. For example, element B nested in root element A yields
		/// "A\B". Returns null when no element was met.
		/// </summary>
		public static string GetSchemaElementPath(XmlSchemaElement schemaElement)
		{
			XmlSchemaObject obj = schemaElement;
			StringBuilder str = new StringBuilder();

			while (obj != null)
			{
				var se = obj as XmlSchemaElement;
				if (se != null)
				{
					str.Insert(0, '\\');
					str.Insert(0, se.Name ?? se.RefName.Name);
				}
				obj = obj.Parent;
			}

			// Each name is inserted together with a trailing backslash, so the final one is
			// trimmed here.
			if (str.Length > 0)
				return str.ToString().TrimEnd('\\');

			return null;
		}

		/// <summary>
		/// A grid is possible only for a complex type whose sequence has exactly one element, and
		/// that element must allow other than exactly one occurrence. For example,
		/// maxOccurs="unbounded" or "5" qualifies, while the default of 1 does not.
		/// </summary>
		public static bool CanShowAsDataGrid(XmlSchemaElement schemaNode)
		{
			bool result = false;
			XmlSchemaComplexType complexType = CheckSchemaComplexType(schemaNode);
			if (complexType != null && complexType.Particle is XmlSchemaSequence)
			{
				var items = ((XmlSchemaSequence)complexType.Particle).Items;
				if (items.Count == 1)
				{
					var collection = (XmlSchemaElement)items[0];
					if (collection.MaxOccurs != 1)
						result = true;
				}
			}
			return result;
		}

		public static XmlSchemaElement GetSchemaParent(XmlSchemaElement schemaElement)
		{
			return XmlSchemaElementUtils.GetSchemaParent(schemaElement);
		}

		public static XmlSchema GetSchemaRoot(XmlSchemaElement schemaElement)
		{
			return XmlSchemaElementUtils.GetSchemaRoot(schemaElement);
		}

		/// <summary>
		/// Разворачивает самый глубокий узел справочников <paramref name="dictionary"/>,
		/// содержащих записи с одним или более атрибутом "Lanlara:AutoAnchor".
		/// </summary>
		/// <returns>Список разоврнутых самых глубоких узлов справочника</returns>
		public List<XmlNodeCM> GetSubDictionaries(XmlNodeCM dictionary)
		{
			// Collects the nodes whose element children are creatable, auto-anchored records. A
			// dictionary is added at most once, when its first such child is met, and scanning of
			// its remaining children stops there. Results already gathered from earlier siblings'
			// subtrees are kept.
			List<XmlNodeCM> nodes = new List<XmlNodeCM>();
			if (dictionary.HasChildNodes)
			{
				XmlSchemaElement schemaNode;
				foreach (XmlNodeCM node in dictionary.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						schemaNode = GetSchemaElement(node);
						// Both Lanlara:AutoAnchor and Lanlara:Creatable must be true; either one
						// alone does not qualify the parent.
						if (GetSchemaAttributeInternal(schemaNode, "Lanlara:AutoAnchor", false) && GetSchemaAttributeInternal(schemaNode, "Lanlara:Creatable", false))
						{
							nodes.Add(dictionary);
							break;
						}
						
						// Children whose schema carries AnchorRef are not searched further.
						if (!HasSchemaAttributeInternal(schemaNode, "Lanlara:AnchorRef"))
							nodes.AddRange(GetSubDictionaries(node));
					}
				}
			}
			return nodes;
		}

		/// <summary>
		/// Same traversal as GetSubDictionaries, except that a dictionary with no child nodes is
		/// judged by its record schema, so empty dictionaries can also be returned.
		/// </summary>
		public List<XmlNodeCM> GetSubDictionaries2(XmlNodeCM dictionary)
		{
			List<XmlNodeCM> nodes = new List<XmlNodeCM>();

			if (dictionary.HasChildNodes)
			{
				XmlSchemaElement schemaNode;
				foreach (XmlNodeCM node in dictionary.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						schemaNode = GetSchemaElement(node);
						if (GetSchemaAttributeInternal(schemaNode, "Lanlara:AutoAnchor", false) && GetSchemaAttributeInternal(schemaNode, "Lanlara:Creatable", false))
						{
							nodes.Add(dictionary);
							break;
						}

						if (!HasSchemaAttributeInternal(schemaNode, "Lanlara:AnchorRef"))
							nodes.AddRange(GetSubDictionaries2(node));
					}
				}
			}
			else
			{
				// The record schema comes from GetDictionaryRecordSchema, since there is no record
				// node to inspect.
				XmlSchemaElement schemaDictionary = GetSchemaElement(dictionary);
				XmlSchemaElement schemaNode = GetDictionaryRecordSchema(schemaDictionary);
				if (GetSchemaAttributeInternal(schemaNode, "Lanlara:AutoAnchor", false) && GetSchemaAttributeInternal(schemaNode, "Lanlara:Creatable", false))
				{
					nodes.Add(dictionary);
				}
			}
			
			return nodes;
		}

		/// <summary>
		/// Возвращает самые глубокие схемы справочников <paramref name="dictionary"/>,
		/// содержащих записи с одним или более атрибутом "Lanlara:AutoAnchor".
		/// </summary>
		/// <returns>Список самых глубоких схем справочника</returns>
		public List<XmlSchemaElement> GetSubDictionaries(XmlSchemaElement dictionary)
		{
			return XmlSchemaElementUtils.GetSubDictionaries(dictionary);
		}

		// создать под узлы.
		public XmlNodeCM CreateIntermediateNodes(XmlNodeCM dictionaryNode, string path)
		{
			// Both slash kinds separate segments, and empty segments from doubled or trailing
			// slashes are dropped.
			return CreateIntermediateNodes(dictionaryNode, path.Split(new [] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
		}

		public XmlNodeCM CreateIntermediateNodes(XmlNodeCM dictionaryNode, string[] path)
		{
			XmlSchemaElement dictSchema = GetSchemaElement(dictionaryNode);
			List<string> res = new List<string>(path);

			// Trims the path down to the levels between the dictionary and the record. For
			// example, ["P","G","A","B","|7"] loses P and G, then the identity segment "|7", then
			// the record name B, leaving ["A"]. A path of two segments or fewer leaves nothing,
			// and the dictionary node itself is returned.
			for (int i = 0; i < 2 && res.Count > 0; i++)
			{ // удаляем с начала два элемента, они должны быть именем места и группы
				res.RemoveAt(0);
			}
			if (res.Count > 0)
			{
				// A last segment starting with '|' is an identity value, so it is removed together
				// with the record name before it.
				if (res[res.Count - 1].Length > 0 && res[res.Count - 1][0] == '|')
					res.RemoveAt(res.Count - 1);
				if (res.Count > 0)
					res.RemoveAt(res.Count - 1);
			}
			XmlNodeCM cur = dictionaryNode;
			XmlSchemaElement curSch = dictSchema;
			for (int i = 0; i < res.Count; i++)
			{
				// возможно это связанное занесение и path по умолчанию недостаточен
				if (i + 1 < res.Count && res[i + 1].Length > 0 && res[i + 1][0] == '|')
				{
					// A name followed by a "|id" segment first tries to reuse the existing record
					// with that identity; if one is found, both segments are consumed.
					var nodeWithIDENT = GetNodeByPath(cur, new[] { res[i], res[i + 1] });
					if (nodeWithIDENT != null)
					{
						cur = nodeWithIDENT;
						curSch = GetSchemaChildByNameInternal(curSch, res[i]);
						i += 1;
						continue;
					}
				}
				// иначе создаем пустую запись
				XmlSchemaElement nextSchNode = GetSchemaChildByNameInternal(curSch, res[i]);
				// Segments with no matching schema element, including an unmatched "|id" segment,
				// are skipped without changing the current node. The schema lookup searches at any
				// depth below curSch.
				if (nextSchNode != null)
				{
					XmlNodeCM el = document.CreateElement(nextSchNode.Name);
					// An existing direct child of the same name is reused instead of appending a
					// duplicate, so repeated calls do not grow the tree. The freshly created
					// element is then dropped.
					var immediateChild = GetImmediateChildByName(cur, res[i]);
					if (immediateChild == null)
						cur.AppendChild(el);
					else
						el = immediateChild;
					cur = el;
					curSch = nextSchNode;
				}
			}
			return cur;
		}

		/// <summary>
		/// Descends from startingNode along path, creating only the missing levels, and returns the
		/// deepest node reached.
		/// </summary>
		public XmlNodeCM CreateIntermediateNodesEx(XmlNodeCM startingNode, string[] path, bool relativePath = false)
		{
			List<string> res = new List<string>(path);
			List<string> nodePath;

			// With an absolute path, the first two segments and the last one are removed. Levels
			// already covered by the starting node's own path, which also has its first two
			// segments removed, are then skipped. For example, if startingNode sits one level
			// below that prefix, creation starts at res[1].
			if (!relativePath)
			{
				for (int i = 0; i < 2 && res.Count > 0; i++)
					res.RemoveAt(0);

				if (res.Count > 0)
					res.RemoveAt(res.Count - 1);

				// The starting node's full path is split on both slash kinds and only its length
				// is used, not its names.
				nodePath = new List<string>(GetFullNodePath(startingNode).Split(new[] { '\\', '/' }));

				for (int i = 0; i < 2 && nodePath.Count > 0; i++)
					nodePath.RemoveAt(0);
			}
			else
			{
				nodePath = new List<string>();
			}

			XmlNodeCM cur = startingNode;
			XmlSchemaElement curSch = GetSchemaElement(startingNode);

			// With relativePath every segment of path is walked from index 0, untrimmed.
			for (int i = nodePath.Count; i < res.Count; i++)
			{
				XmlSchemaElement nextSchNode = GetSchemaChildByNameInternal(curSch, res[i]);
				if (nextSchNode != null)
				{
					XmlNodeCM el = document.CreateElement(nextSchNode.Name);
					var immediateChild = GetImmediateChildByName(cur, res[i]);
					if (immediateChild == null)
						cur.AppendChild(el);
					else
						el = immediateChild;
					cur = el;
					curSch = nextSchNode;
				}
			}
			return cur;
		}

		#region GetMinMaxLengthValues

		public static void GetMinMaxLengthValues(XmlSchemaElement schemaElement,
			out long minLength, out long maxLength, out long minValue, out long maxValue)
		{
			// Defaults mean "no limit": length 0..int.MaxValue and value 0..long.MaxValue. Each
			// one stays unless a facet overrides it.
			minLength = 0;
			maxLength = int.MaxValue;
			minValue = 0;
			maxValue = long.MaxValue;

			XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(schemaElement);
			if (simpleType != null)
			{
				XmlSchemaSimpleTypeRestriction restroction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
				var typeList = simpleType.Content as XmlSchemaSimpleTypeList;
				// For list types the item type's restriction supplies the facets.
				if (typeList != null)
					restroction = typeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
				if (restroction != null)
				{
					foreach (var item in restroction.Facets)
					{
						var restr = (XmlSchemaFacet)item;
						var maxExclusive = restr as XmlSchemaMaxExclusiveFacet;
						var maxInclusive = restr as XmlSchemaMaxInclusiveFacet;
						var minExclusive = restr as XmlSchemaMinExclusiveFacet;
						var minInclusive = restr as XmlSchemaMinInclusiveFacet;
						var maxLengthF = restr as XmlSchemaMaxLengthFacet;
						var minLengthF = restr as XmlSchemaMinLengthFacet;
						var length = restr as XmlSchemaLengthFacet;
						// Exclusive and inclusive bounds are stored as given, so maxExclusive 10
						// yields maxValue 10. When both appear, the later facet in the list wins.
						// A non-integer facet value such as 1.5 makes Convert.ToInt64 throw a
						// FormatException.
						if (maxExclusive != null) maxValue = Convert.ToInt64(maxExclusive.Value);
						if (maxInclusive != null) maxValue = Convert.ToInt64(maxInclusive.Value);
						if (minExclusive != null) minValue = Convert.ToInt64(minExclusive.Value);
						if (minInclusive != null) minValue = Convert.ToInt64(minInclusive.Value);

						if (maxLengthF != null) maxLength = Convert.ToInt64(maxLengthF.Value);
						if (minLengthF != null) minLength = Convert.ToInt64(minLengthF.Value);
						// A fixed length facet sets only maxLength; minLength keeps its previous
						// value.
						if (length != null) maxLength = Convert.ToInt64(length.Value);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Checks the value against the simple type of the element with its facets (length, range,
		/// pattern, enumeration). Returns true and the reason when the value does not fit.
		/// </summary>
		public static bool IsBadValueOfSimpleType(XmlNodeCM node, XmlSchemaElement schemaElement, string value, ref string reasonMessage)
		{
			XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(schemaElement);
			// A missing simple type or datatype counts as acceptable, so the value is reported as
			// good.
			if (simpleType == null || simpleType.Datatype == null)
				return false;
			try
			{
				// A null value is parsed as an empty string. Only XmlSchemaException,
				// FormatException and OverflowException are turned into a reason message; other
				// exceptions reach the caller.
				simpleType.Datatype.ParseValue(value ?? "", null, null);
				return false;
			}
			catch (Exception ex) when (ex is XmlSchemaException || ex is FormatException || ex is OverflowException)
			{
				reasonMessage = ex.Message;
				return true;
			}
		}

		public bool IsBadValueOfSimpleType(XmlNodeCM node, string value, ref string reasonMessage)
		{
			return IsBadValueOfSimpleType(node, GetSchemaElement(node), value, ref reasonMessage);
		}

		/// <summary>
		/// The pattern facet of the element's simple type as a regular expression for the whole
		/// value, or null when the type has none.
		/// </summary>
		public static string GetMask(Type propertyType, XmlNodeCM node, XmlSchemaElement schemaElement)
		{
			XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(schemaElement);
			XmlSchemaSimpleTypeRestriction restriction = simpleType != null ? simpleType.Content as XmlSchemaSimpleTypeRestriction : null;
			if (restriction != null)
			{
				// Only the first pattern facet is used. It is wrapped in ^( ... )$ so that any
				// alternation inside the pattern must match the whole value; for example, "\d{3}"
				// becomes "^(\d{3})$". List types and types without a restriction yield null.
				foreach (XmlSchemaObject facet in restriction.Facets)
				{
					XmlSchemaPatternFacet pattern = facet as XmlSchemaPatternFacet;
					if (pattern != null)
						return "^(" + pattern.Value + ")$";
				}
			}
			return null;
		}

		public static bool IsCreatableParent(XmlSchemaElement schemaElement)
		{
			// True when at least one direct schema child has Lanlara:Creatable set to true; deeper
			// descendants are not examined.
			bool result = false;
			var particles = GetSchemaChildren(schemaElement);
			if (particles != null)
				foreach (XmlSchemaElement childSchema in particles)
				{
					if (GetSchemaAttribute(childSchema, "Lanlara:Creatable", false))
					{
						result = true;
						break;
					}
				}
			return result;
		}

		public static string CheckRequiredVersion(XmlSchema schema, string appName, Version appVersion)
		{
			if (schema.UnhandledAttributes != null)
			{
				string required = null;
				foreach (XmlAttribute attribute in schema.UnhandledAttributes)
				{
					if (attribute.Name == "Lanlara:VersionRequired")
					{
						required = attribute.Value;
						break;
					}
				}
				if (!string.IsNullOrEmpty(required))
				{
					// The attribute holds name|version pairs. For example, "App|2.1|Tool|1.0" with
					// appName "App" and version 2.0 returns "2.1", while version 2.1 or higher
					// returns null. A trailing unpaired entry is ignored by the loop bound.
					string[] reqElements = required.Split('|');
					for (int i = 0; i < reqElements.Length - 1; i += 2)
					{
						if (reqElements[i] == appName)
						{
							// A malformed version string makes the Version constructor throw, and
							// that exception reaches the caller.
							Version requiredVersion = new Version(reqElements[i + 1]);
							if (requiredVersion > appVersion)
							{
								return requiredVersion.ToString();
							}
						}
					}
				}
			}
			return null;
		}

		// по переданному имени value (Lanlara:Name) возвращает значение нужного XmlSchemaRestriction
		public static string GetEnumerationValue(string value, XmlSchemaElement enumSchema)
		{
			// Reverse of GetEnumerationName: it maps a display name back to the raw enumeration
			// value. The first facet whose display text equals value wins, and null is returned
			// when none matches or the type has no enumeration facets.
			string result = null;
			XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(enumSchema);
			if (simpleType != null)
			{
				XmlSchemaSimpleTypeRestriction restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
				var typeList = simpleType.Content as XmlSchemaSimpleTypeList;
				if (typeList != null)
					restriction = typeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
				if (restriction != null && ContainsEnumFacets(restriction))
				{
					foreach (var item in restriction.Facets)
					{
						var restr = (XmlSchemaFacet)item;
						XmlSchemaEnumerationFacet enumRestr = restr as XmlSchemaEnumerationFacet;
						if (enumRestr != null && GetEnumerationValue(enumRestr) == value)
						{
							result = enumRestr.Value;
							break;
						}
					}
				}
			}
			return result;
		}

		// по переданному значению value возвращает Lanlara:Name нужного XmlSchemaRestriction с данным значением value
		public static string GetEnumerationName(string value, XmlSchemaElement enumSchema)
		{
			// Maps a raw enumeration value to its display text, using the item type for list
			// types. Returns null when no facet has that value.
			string result = null;
			XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(enumSchema);
			if (simpleType != null)
			{
				XmlSchemaSimpleTypeRestriction restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
				var typeList = simpleType.Content as XmlSchemaSimpleTypeList;
				if (typeList != null)
					restriction = typeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
				if (restriction != null && ContainsEnumFacets(restriction))
				{
					foreach (var obj in restriction.Facets)
					{
						var restr = (XmlSchemaFacet) obj;
						XmlSchemaEnumerationFacet enumRestr = restr as XmlSchemaEnumerationFacet;
						if (enumRestr != null && enumRestr.Value == value)
						{
							result = GetEnumerationValue(enumRestr);
							break;
						}
					}
				}
			}
			return result;
		}

		public static bool IsContainOnlyFakeRefCollectionElement(XmlNodeCM node)
		{
			// True when the node's only child is a no-item placeholder node.
			return IsContainOnlyOneChild(node) && IsNoItemNode(node.FirstChild);
		}

		/// <summary>
		/// Builds a backslash path from the node up to, but not including, the document node, while
		/// walking the schema upward in step with the nodes. With addIdentity, each level that has
		/// an identity node is followed by a "|text" segment. For example, record R under
		/// dictionary D with identity text 7 gives "D\R\|7", and without identities it gives "D\R".
		/// </summary>
		public string GetFullNodePath(XmlNodeCM node, XmlSchemaElement schemaNode, bool addIdentity)
		{
			string res = "";
			var identityNode = GetIdentityNode(node, schemaNode);
			if (addIdentity && identityNode != null)
			{
				res = "|" + identityNode.InnerText;
			}
			do
			{
				res = node.Name + '\\' + res;
				node = node.ParentNode;
				schemaNode = GetSchemaParent(schemaNode);
				// A node whose parent chain ends before reaching a document, such as a detached
				// node, yields null here.
				if (node == null)
					return null;
				identityNode = GetIdentityNode(node, schemaNode);
				if (addIdentity && identityNode != null)
				{
					res = '|' + identityNode.InnerText + '\\' + res;
				}
			}
			while (node.NodeType != XmlNodeType.Document);

			// Removes the trailing backslash left when the innermost node added no identity
			// segment.
			if (res.Length > 1 && res[res.Length - 1] == '\\')
			{
				res = res.Remove(res.Length - 1);
			}

			return res;
		}

		/// <summary>
		/// Same path building as GetFullNodePath, but a parent chain that ends before a document
		/// returns the partial path with its trailing backslash still attached.
		/// </summary>
		public static string GetFullNodePathStatic(XmlNodeCM node, XmlSchemaElement schemaNode, bool addIdentity)
		{
			string res = "";
			var identityNode = GetIdentityNodeStatic(node, schemaNode);
			if (addIdentity && identityNode != null)
			{
				res = "|" + identityNode.InnerText;
			}
			do
			{
				res = node.Name + '\\' + res;
				node = node.ParentNode;
				schemaNode = GetSchemaParent(schemaNode);
				if (node == null)
					return res;
				identityNode = GetIdentityNodeStatic(node, schemaNode);
				if (addIdentity && identityNode != null)
				{
					res = '|' + identityNode.InnerText + '\\' + res;
				}
			}
			while (node.NodeType != XmlNodeType.Document);

			if (res.Length > 1 && res[res.Length - 1] == '\\')
			{
				res = res.Remove(res.Length - 1);
			}

			return res;
		}

		public static void AddSchemaAttribute(XmlSchemaElement schemaElement, string attrName, string value)
		{
			// A null value leaves the schema unchanged. Otherwise the UnhandledAttributes array is
			// replaced by a new one, in which an existing attribute of the same name is updated
			// and moved to the end, or a new attribute is added.
			if (value != null)
			{
				var doc = new XmlDocument();
				XmlAttribute newAttr = doc.CreateAttribute(attrName);

				List<XmlAttribute> unhandledAttrs = schemaElement.UnhandledAttributes != null
					? new List<XmlAttribute>(schemaElement.UnhandledAttributes)
					: new List<XmlAttribute>();

				var attr = newAttr;
				foreach (XmlAttribute unhandledAttr in unhandledAttrs)
				{
					if (unhandledAttr.Name == attrName)
					{
						attr = unhandledAttr;
						unhandledAttrs.Remove(unhandledAttr);
						break;
					}
				}
				attr.Value = value;
				unhandledAttrs.Add(attr);

				schemaElement.UnhandledAttributes = unhandledAttrs.ToArray();
			}
		}

		public static void AddSchemaAttribute(XmlSchemaElement schemaElement, string attrName, bool value)
		{
			// The boolean is written in lower case, as "true" or "false".
			AddSchemaAttribute(schemaElement, attrName, value.ToString().ToLower());
		}

		/// <summary>
		/// Resolves the node that identifies a record. The schema's Lanlara:Identity path is read
		/// relative to the node, and reference chains are followed to the record they point to.
		/// Failing that, a schema with AnchorRef uses the referenced record's own Identity path.
		/// Returns null when neither applies or nothing is found.
		/// </summary>
		public XmlNodeCM GetIdentityNode(XmlNodeCM node, XmlSchemaElement nodeSchema, bool noParent = false)
		{
			XmlNodeCM identityNode = null;
			string identityPath = GetSchemaAttributeInternal(nodeSchema, "Lanlara:Identity", null);
			if (!string.IsNullOrEmpty(identityPath))
			{
				identityNode = GetNode(node, identityPath);
				// If the identity cell itself holds a reference, the referenced record's identity
				// is used instead; this repeats recursively along chains of references.
				if (identityNode != null && identityNode.IsAnchorRef)
				{
					var externalNode = GetDictionaryRecord(identityNode.AnchorRef);
					if (externalNode != null)
					{
						identityNode = GetIdentityNode(externalNode, GetSchemaElement(externalNode));
					}
				}
			}
			else if (HasSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef"))
			{
				// getting recordId
				CAnchor recordId = GetRecordAnchorRef(node, noParent);
				// The anchor is taken from the node or, unless noParent is set, from its nearest
				// ancestor that carries one.
				XmlNodeCM record = GetDictionaryRecord(recordId);
				XmlSchemaElement recordSchema = GetSchemaElement(record);
				if (record != null && recordSchema != null)
				{
					string identityNodePath = GetSchemaAttributeInternal(recordSchema, "Lanlara:Identity", null);
					if(!string.IsNullOrEmpty(identityNodePath)) {
						identityNode = GetNode(record, identityNodePath);
					}
				}
			}
			return identityNode;
		}
	}
}
