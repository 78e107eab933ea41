namespace Lanlara.XMl
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using System.Xml.Schema;
	using Lanlara.Xml;
	
	public static class XmlSchemaElementUtils
	{
		public static XmlSchemaObjectCollection GetSchemaChildren(this XmlSchemaElement element)
		{
			// The children are the items of the type's particle. The cast assumes the particle is
			// a sequence; a choice or all group throws InvalidCastException. The method returns
			// null for a simple type or an empty complex type, never an empty collection.
			XmlSchemaObjectCollection schemaChildren = null;
			XmlSchemaComplexType xscElement = element.CheckSchemaComplexType();
			if (xscElement != null && xscElement.Particle != null)
			{
				schemaChildren = ((XmlSchemaSequence)xscElement.Particle).Items;
			}
			return schemaChildren;
		}
		
		/// <summary>
		/// Проверяем, что элемент с типом результ "NativeType".
		/// </summary>
		/// <param name="schemaElement">Элемент схемы</param>
		/// <returns></returns>
		public static XmlSchemaSimpleType CheckSchemaSimpleType(this XmlSchemaElement schemaElement)
		{
			XmlSchemaSimpleType xssElement = null;
			if (schemaElement != null)
			{
				// An inline type (SchemaType) takes precedence over the compiled
				// ElementSchemaType. In both cases a complex type with simple content is accepted
				// through its base type, so an element with attributes but a text value still
				// counts as simple.
				if (schemaElement.SchemaType == null)
				{
					xssElement = schemaElement.ElementSchemaType as XmlSchemaSimpleType;
					if (xssElement == null && schemaElement.ElementSchemaType != null)
					{
						xssElement = schemaElement.ElementSchemaType.BaseXmlSchemaType as XmlSchemaSimpleType;
					}
				}
				else
				{
					// When SchemaType is set, it is not null, so reading BaseXmlSchemaType is safe
					// here.
					xssElement = schemaElement.SchemaType as XmlSchemaSimpleType
						?? schemaElement.SchemaType.BaseXmlSchemaType as XmlSchemaSimpleType;
				}
			}
			return xssElement;
		}
		
		/// <summary>
		/// Проверяем, что элемент с типом результ "ComplexType".
		/// </summary>
		/// <param name="schemaElement">Элемент схемы</param>
		/// <returns></returns>
		public static XmlSchemaComplexType CheckSchemaComplexType(this XmlSchemaElement schemaElement)
		{
			XmlSchemaComplexType xscElement = null;
			if (schemaElement != null)
			{
				// Mirrors CheckSchemaSimpleType but without the base-type fallback.
				// ElementSchemaType is filled only after schema set compilation, so an uncompiled
				// element with a named type yields null.
				xscElement = schemaElement.SchemaType == null
					? schemaElement.ElementSchemaType as XmlSchemaComplexType
					: schemaElement.SchemaType as XmlSchemaComplexType;
			}
			return xscElement;
		}
		
		/// <summary>
		/// A refs array is a complex element with exactly one child, and that child carries a
		/// non-empty Lanlara:AnchorRef.
		/// </summary>
		public static bool IsRefsArray(this XmlSchemaElement nodeSchema)
		{
			var type = CheckSchemaComplexType(nodeSchema);
			var children = GetSchemaChildren(nodeSchema);
			
			return type != null && children != null && children.Count == 1
				&& !string.IsNullOrEmpty(GetSchemaAttribute((XmlSchemaElement)children[0], "Lanlara:AnchorRef", null));
		}
		
		/// <summary>
		/// The doc overloads throughout this class repeat the plain logic but read attributes
		/// through doc.GetSchemaAttributeInternal. A null doc falls back to the plain overload.
		/// </summary>
		public static bool IsRefsArray(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				var type = CheckSchemaComplexType(nodeSchema);
				var children = GetSchemaChildren(nodeSchema);
				
				return type != null && children != null && children.Count == 1
					&& !string.IsNullOrEmpty(doc.GetSchemaAttributeInternal((XmlSchemaElement)children[0], "Lanlara:AnchorRef", null));
			}
			return IsRefsArray(nodeSchema);
		}
		
		public static string GetSchemaAttribute(this XmlSchemaElement schemaElement, string attrName)
		{
			return GetUserAttribute(schemaElement, attrName);
		}

		/// <summary>
		/// Возвращает значение атрибута 'attrName' в схеме 'schemaElement'.
		/// Если для схемы не задан атрибут, вернется 'defaultValue'.
		/// </summary>
		/// <param name="schemaElement">Схема</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns></returns>
		public static string GetSchemaAttribute(this XmlSchemaElement schemaElement, string attrName, string defaultValue)
		{
			string attrValue = GetUserAttribute(schemaElement, attrName);
			
			return attrValue ?? defaultValue;
		}
		
		/// <summary>
		/// Возвращает значение атрибута 'attrName' типа bool в схеме 'schemaElement'.
		/// Если для схемы не задан атрибут, вернется 'defaultValue'.
		/// </summary>
		/// <param name="schemaElement">Схема</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns></returns>
		public static bool GetSchemaAttribute(this XmlSchemaElement schemaElement, string attrName, bool defaultValue)
		{
			string attrValue = GetUserAttribute(schemaElement, attrName);
			bool ret = defaultValue;
			if (attrValue != null)
			{
				ret = ConvertAttrValueToBool(schemaElement, attrName, attrValue, false);
			}
			
			return ret;
		}
		/// <summary>
		/// Возвращает значение атрибута 'attrName' типа bool в схеме 'schemaElement'.
		/// Если для схемы не задан атрибут, вернется 'defaultValue'.
		/// Если в аттрибуте заданы не те параметры, можно пропустить этот атрибут, и вернуть дефолтное значение
		/// </summary>
		/// <param name="schemaElement">Схема</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <param name="skipWrongValue">Пропустить неверно заданные аттрибуты</param>
		/// <returns></returns>
		public static bool GetSchemaAttribute(this XmlSchemaElement schemaElement, string attrName, bool defaultValue, bool skipWrongValue)
		{
			string attrValue = GetUserAttribute(schemaElement, attrName);
			bool ret = defaultValue;
			if (attrValue != null)
			{
				ret = ConvertAttrValueToBool(schemaElement, attrName, attrValue, skipWrongValue);
			}
			
			return ret;
		}

		/// <summary>
		/// Возвращает значение атрибута 'attrName' типа int в схеме 'schemaElement'.
		/// Если для схемы не задан атрибут, вернется 'defaultValue'.
		/// </summary>
		/// <param name="schemaElement">Схема</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <param name="defaultValue">Значение по умолчанию</param>
		/// <returns></returns>
		public static int GetSchemaAttribute(this XmlSchemaElement schemaElement, string attrName, int defaultValue)
		{
			string attrValue = GetUserAttribute(schemaElement, attrName);
			if (attrValue != null)
			{
				// Convert.ToInt32 throws FormatException or OverflowException for a non-integer or
				// out-of-range value. The default applies only when the attribute is absent.
				return Convert.ToInt32(attrValue);
			}

			return defaultValue;
		}

		private static bool ConvertAttrValueToBool(XmlSchemaElement schemaElement, string attrName, string val, bool skipWrongValue)
		{
			// The comparison ignores case, so "True" and "FALSE" are accepted. Any other text,
			// including "1" or "0", throws with the schema line and position unless skipWrongValue
			// is set; then it yields false, not the caller's default.
			switch (val.ToLower())
			{
			    case "true": return true;
			    case "false": return false;
			    default:
			        if (!skipWrongValue)
			        {
			            throw new Exception(
			                    string.Format(Lanlara.Xml.Messages.Get("ErrorInXmlSchema"),
			                                  string.Format(Lanlara.Xml.Messages.Get("AttrMustBeBool"), attrName),
			                                  schemaElement.LineNumber,
			                                  schemaElement.LinePosition));
			        }
			        return false;
			}
		}
		
		/// <summary>
		/// Возвращает значение атрибута 'attrName' в теге 'schemaElement'.
		/// </summary>
		/// <param name="schemaElement">Схема</param>
		/// <param name="attrName">Имя атрибута</param>
		/// <returns>Значение атрибута 'attrName' в схеме 'schemaElement'</returns>
		public static string GetUserAttribute(this XmlSchemaElement schemaElement, string attrName)
		{
			if (schemaElement != null && schemaElement.UnhandledAttributes != null)
			{
				// attrName must not be null here, or GetHashCode throws. A null schemaElement
				// skips both searches and returns null.
				int hash = attrName.GetHashCode();
				for (int i = 0; i < schemaElement.UnhandledAttributes.Length; i++)
				{
					XmlAttribute attr = schemaElement.UnhandledAttributes[i];
					if (hash == attr.Name.GetHashCode() && attr.Name.Equals(attrName))
					{
						return attr.Value;
					}
				}
			}
			
			// Second pass: attributes declared in the type carry their value as a fixed value.
			// Their prefixed name is rebuilt from the schema's namespace declarations, so
			// "Lanlara:AnchorRef" matches only when the root declares that prefix for the
			// attribute's namespace.
			XmlSchemaComplexType complexType;
			if (schemaElement != null && (complexType = schemaElement.CheckSchemaComplexType()) != null)
			{
				XmlSchema schemaRoot = null;
				XmlQualifiedName[] qualifiedNames = null;
				
				if (complexType.AttributeUses.Count > 0)
				{
					foreach (DictionaryEntry de in complexType.AttributeUses)
					{
						var xsa = de.Value as XmlSchemaAttribute;
						if (xsa != null && !xsa.RefName.IsEmpty)
						{
							// The root and its prefix list are looked up lazily, only once a
							// referencing attribute is found, and then reused for the remaining
							// attribute uses.
							if (schemaRoot == null)
							{
								schemaRoot = schemaElement.GetSchemaRoot();
								// If the element is not attached under an XmlSchema, GetSchemaRoot
								// returns null and this line throws.
								qualifiedNames = schemaRoot.Namespaces.ToArray();
							}
							int hash = xsa.RefName.Namespace.GetHashCode();
							for (int i = 0; i < qualifiedNames.Length; i++)
							{
								if (hash == qualifiedNames[i].Namespace.GetHashCode() && xsa.RefName.Namespace == qualifiedNames[i].Namespace)
								{
									// For example, prefix "Lanlara" and attribute "Creatable"
									// give "Lanlara:Creatable". When one namespace has several
									// prefixes, each is tried in turn.
									string attr = string.Format("{0}:{1}", qualifiedNames[i].Name, xsa.RefName.Name);
									if (attr == attrName)
									{
										return xsa.FixedValue;
									}
								}
							}
						}
					}
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Возвращает полную XML-схему
		/// </summary>
		/// <param name="schemaElement">Элемент схемы</param>
		/// <returns></returns>
		public static XmlSchema GetSchemaRoot(this XmlSchemaElement schemaElement)
		{
			// Walks Parent links upward, starting above the element itself, and returns the first
			// XmlSchema found. It returns null for a detached element; a null argument also ends
			// the loop with null.
			var parent = (XmlSchemaObject)schemaElement;
			while (parent != null)
			{
				parent = parent.Parent;
				if (parent is XmlSchema)
				{
					return parent as XmlSchema;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Возвращает xsd-схему записи посредством ссылки или напрямую
		/// </summary>
		/// <param name="dictionarySchema">Xsd-схема словаря</param>
		/// <returns>Xsd-схема записи</returns>
		public static XmlSchemaElement GetDictionaryRecordSchema(this XmlSchemaElement dictionarySchema)
		{
			// When the first child is creatable or repeats (maxOccurs > 1), it is the record.
			// Otherwise the first creatable child is used, and null is returned if there is none.
			// Every child must be an XmlSchemaElement or the cast throws.
			XmlSchemaElement res = null;
			XmlSchemaObjectCollection xoc = GetSchemaChildren(dictionarySchema);
			
			if (xoc != null)
			{
				if (GetSchemaAttribute((XmlSchemaElement)xoc[0], "Lanlara:Creatable", false) ||
				    ((XmlSchemaElement)xoc[0]).MaxOccurs > 1)
				{
					res = (XmlSchemaElement)xoc[0];
				}
				else
				{
					foreach (XmlSchemaObject o in xoc)
					{
						XmlSchemaElement xse = (XmlSchemaElement)o;
						if (GetSchemaAttribute(xse, "Lanlara:Creatable", false))
						{
							res = xse;
							break;
						}
					}
				}
			}
			
			return res;
		}
		
		/// <summary>
		/// Возвращает xsd-схему записи посредством ссылки или напрямую
		/// </summary>
		/// <param name="dictionarySchema">Xsd-схема словаря</param>
		/// <returns>Xsd-схема записи</returns>
		public static XmlSchemaElement GetDictionaryRecordSchema(this XmlSchemaElement dictionarySchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				XmlSchemaElement res = null;
				XmlSchemaObjectCollection xoc = GetSchemaChildren(dictionarySchema);
				
				if (xoc != null)
				{
					if (doc.GetSchemaAttributeInternal((XmlSchemaElement)xoc[0], "Lanlara:Creatable", false) ||
					    ((XmlSchemaElement)xoc[0]).MaxOccurs > 1)
					{
						res = (XmlSchemaElement)xoc[0];
					}
					else
					{
						foreach (XmlSchemaObject o in xoc)
						{
							XmlSchemaElement xse = (XmlSchemaElement)o;
							if (doc.GetSchemaAttributeInternal(xse, "Lanlara:Creatable", false))
							{
								res = xse;
								break;
							}
						}
					}
				}
				
				return res;
			}
			return GetDictionaryRecordSchema(dictionarySchema);
		}
		
		/// <summary>
		/// Возвращает ссылку, если она существует
		/// </summary>
		/// <param name="nodeSchema">Элемент схемы</param>
		/// <returns>Ссылка</returns>
		public static XmlSchemaElement GetReferencedDictionary(this XmlSchemaElement nodeSchema)
		{
			// The AnchorRef value is a path resolved from the first global element of the schema,
			// and the result is the element that contains the anchor, not the anchor itself. It
			// returns null when the path does not resolve or the schema root is missing.
			string anchorRef = GetSchemaAttribute(nodeSchema, "Lanlara:AnchorRef", null);
			if (!string.IsNullOrEmpty(anchorRef))
			{
				XmlSchema schemaRoot = GetSchemaRoot(nodeSchema);
				XmlSchemaElement root = schemaRoot != null ? schemaRoot.Items.OfType<XmlSchemaElement>().FirstOrDefault() : null;
				XmlSchemaElement xseAnchor = GetSchemaChild(root, anchorRef);
				
				return GetSchemaParent(xseAnchor);
			}
			return null;
		}
		
		public static XmlSchemaElement GetSchemaParent(this XmlSchemaElement schemaElement)
		{
			if (schemaElement != null)
			{
				// Skips non-element ancestors such as sequences and complex types, and returns the
				// nearest enclosing XmlSchemaElement.
				for (XmlSchemaObject parent = schemaElement.Parent; parent != null; parent = parent.Parent)
				{
					XmlSchemaElement elem = parent as XmlSchemaElement;
					if (elem != null)
					{
						return elem;
					}
				}
			}

            return null;
		}
		
		/// <summary>
		/// Является ли Node комплексным типом, который содержит только таблицы
		/// </summary>
		/// <param name="nodeSchema">XSD-схема нода</param>
		/// <returns>True, если это комплексный тип, который содержит таблицу</returns>
		public static bool IsComplexTypeForTable(this XmlSchemaElement nodeSchema)
		{
			// A complex element that is neither a table, nor a refs array, nor creatable is
			// treated as a plain grouping node whose leaf columns belong to the enclosing table.
			bool res = false;
			
			if (CheckSchemaComplexType(nodeSchema) != null)
			{
				res = !IsTable(nodeSchema) &&
					!IsRefsArray(nodeSchema) &&
					!GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", false);
			}
			
			return res;
		}
		
		public static bool IsComplexTypeForTable(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				bool res = false;
				
				if (CheckSchemaComplexType(nodeSchema) != null)
				{
					res = !IsTable(nodeSchema, doc) &&
						!IsRefsArray(nodeSchema, doc) &&
						!doc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:Creatable", false);
				}
				
				return res;
			}
			return IsComplexTypeForTable(nodeSchema);
		}
		
		/// <summary>
		/// Содержит ли узел XSD-схемы ('nodeSchema') только подсловари
		/// </summary>
		/// <param name="nodeSchema">Xsd-схема словаря</param>
		/// <returns>True, если словарь содержит только подсловари</returns>
		private static bool IsContainOnlySubDictionaries(this XmlSchemaElement nodeSchema)
		{
			XmlSchemaObjectCollection children = GetSchemaChildren(nodeSchema);
			
			if (children != null)
			{
				foreach (XmlSchemaObject o in children)
				{
					XmlSchemaElement child = (XmlSchemaElement)o;
					if (!IsSubDictionary(child, false))
					{
						return false;
					}
				}
			}
			return true;
		}
		
		private static bool IsContainOnlySubDictionaries(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				XmlSchemaObjectCollection children = GetSchemaChildren(nodeSchema);
				
				if (children != null)
				{
					foreach (XmlSchemaObject o in children)
					{
						XmlSchemaElement child = (XmlSchemaElement)o;
						if (!IsSubDictionary(child, doc))
						{
							return false;
						}
					}
				}
				return true;
			}
			return IsContainOnlySubDictionaries(nodeSchema);
		}

		/// <summary>
		/// Является ли xsd-схема 'nodeSchema' подсловарём.
		/// Словарь - это подсловарь, если он содержит любого ребёнка, имеющего атрибут 'createable' = 'true' 
		/// или если этот ребёнок имеет maxOccurs > 1.
		/// </summary>
		/// <param name="nodeSchema">XSD-схемы словаря</param>
		/// <param name="isNormalSubdictionary">Если true, то проверяется только единственный ребёнок словаря</param>
		/// <returns>True, если словарь подсловарь, иначе - false</returns>
		public static bool IsSubDictionary(this XmlSchemaElement nodeSchema, bool isNormalSubdictionary = false)
		{
			var children = GetSchemaChildren(nodeSchema);
			// With isNormalSubdictionary the only accepted form is a single child that is
			// creatable or repeating. Otherwise any creatable child also qualifies, but a
			// repeating child among several does not.
			bool isSuballowed = children != null && children.Count == 1 && (GetSchemaAttribute((XmlSchemaElement)children[0], "Lanlara:Creatable", false)
				|| ((XmlSchemaElement)children[0]).MaxOccurs > 1);
			if (isSuballowed)
			{
				return true;
			}
			
			if (!isNormalSubdictionary && children != null)
			{
				foreach (XmlSchemaObject o in children)
				{
					var child = (XmlSchemaElement)o;
					if (GetSchemaAttribute(child, "Lanlara:Creatable", false))
					{
						return true;
					}
				}
			}
			
			return false;
		}
		
		public static bool IsSubDictionary(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				var children = GetSchemaChildren(nodeSchema);
				bool isSuballowed = children != null && children.Count == 1 && (doc.GetSchemaAttributeInternal((XmlSchemaElement)children[0], "Lanlara:Creatable", false)
					|| ((XmlSchemaElement)children[0]).MaxOccurs > 1);
				if (isSuballowed)
				{
					return true;
				}
				
				if (children != null)
				{
					foreach (XmlSchemaObject o in children)
					{
						var child = (XmlSchemaElement)o;
						if (doc.GetSchemaAttributeInternal(child, "Lanlara:Creatable", false))
						{
							return true;
						}
					}
				}
				
				return false;
			}
			return IsSubDictionary(nodeSchema, false);
		}
		/// <summary>
		/// Возвращает списки имён колонок для каждой таблицы словаря.
		/// </summary>
		/// <param name="dictionarySchema">XSD-схемы словаря</param>
		/// <returns>Словарь: XSD-схема таблицы - список имён её колонок</returns>
		public static Dictionary<XmlSchemaElement, List<string>> GetRecordColumns(this XmlSchemaElement dictionarySchema)
		{
			Dictionary<XmlSchemaElement, List<string>> outList = new Dictionary<XmlSchemaElement, List<string>>();
			Dictionary<XmlSchemaElement, List<Pair<XmlSchemaElement, string>>> internalList = new Dictionary<XmlSchemaElement, List<Pair<XmlSchemaElement, string>>>();
			
			// Computed before the branch, but only the table branch uses it. In that branch a null
			// record schema makes the helper call throw.
			XmlSchemaElement childSchema = GetDictionaryRecordSchema(dictionarySchema);
			if (IsTable(dictionarySchema))
			{
				List<Pair<XmlSchemaElement, string>> c = new List<Pair<XmlSchemaElement, string>>(childSchema.GetRecordColumnsHelper(false, null));
				internalList.Add(dictionarySchema, c);
			}
			else
			{
				List<XmlSchemaElement> xseList = GetSubDictionaries(dictionarySchema);
				foreach (var xse in xseList)
				{
					XmlSchemaElement tmpSchema = GetDictionaryRecordSchema(xse);
					var c = new List<Pair<XmlSchemaElement, string>>(tmpSchema.GetRecordColumnsHelper(false, xse));
					internalList.Add(xse, c);
				}
				
				// The dictionary itself is added last as its own table, unless GetSubDictionaries
				// already returned it. That avoids a duplicate-key exception from Dictionary.Add.
				if (!internalList.ContainsKey(dictionarySchema))
				{
					var c = new List<Pair<XmlSchemaElement, string>>(dictionarySchema.GetRecordColumnsHelper(false, null));
					internalList.Add(dictionarySchema, c);
				}
			}
			
			foreach (var elem in internalList)
			{
				var list = new List<string>();
				outList.Add(elem.Key, list);
				foreach (var p in elem.Value)
				{
					list.Add(p.Second);
				}
			}
			return outList;
		}
		
		/// <summary>
		/// Simple-typed or AnchorRef children become columns. Grouping complex children are
		/// flattened recursively with needParent set, so their names are combined by
		/// Util.GetColumnName with this node's name and, when given, the parent's name.
		/// </summary>
		public static List<Pair<XmlSchemaElement, string>> GetRecordColumnsHelper(this XmlSchemaElement nodeSchema, bool needParent, XmlSchemaElement parentSchema)
		{
			var res = new List<Pair<XmlSchemaElement, string>>();
	        
			XmlSchemaObjectCollection children = GetSchemaChildren(nodeSchema);
	        
			if (children != null)
			{
				foreach (XmlSchemaObject child in children)
				{
					XmlSchemaElement elem = (XmlSchemaElement)child;
	                
					if (CheckSchemaSimpleType(elem) != null || GetSchemaAttribute(elem, "Lanlara:AnchorRef", null) != null)
					{
						res.Add(new Pair<XmlSchemaElement, string>(elem, !needParent ? elem.Name : Util.GetColumnName(elem.Name, nodeSchema.Name, parentSchema != null ? parentSchema.Name : null)));
					}
					else if (IsComplexTypeForTable(elem))
					{
						// The grouping node passes itself as parent only when it is not a table or
						// dictionary itself, so table names never become part of column names.
						res.AddRange(GetRecordColumnsHelper(elem, true, IsTableNode(nodeSchema) || nodeSchema.IsTable() || nodeSchema.IsDictionary() ? null : nodeSchema));
					}
				}
			}
	        
			return res;
		}

		/// <summary>
		/// Возвращает список таблиц, которые хранятся в виде подсловарей
		/// </summary>
		/// <param name="dictionary">XSD-схемы словаря, список таблиц из которого необходимо вернуть</param>
		/// <returns>Список таблиц, храняющихся как подсловарь</returns>
		public static List<XmlSchemaElement> GetSubDictionaries(this XmlSchemaElement dictionary)
		{
			var res = new List<XmlSchemaElement>();
			
			XmlSchemaObjectCollection children = GetSchemaChildren(dictionary);
			if (children != null)
			{
				foreach (XmlSchemaObject child in children)
				{
					XmlSchemaElement elem = (XmlSchemaElement)child;
					// The first creatable or repeating child marks this element as one table, and
					// the scan stops. Children before it are still searched for nested tables.
					if (GetSchemaAttribute(elem, "Lanlara:Creatable", false) || elem.MaxOccurs > 1)
					{
						res.Add(dictionary);
						break;
					}
					else
					{
						res.AddRange(GetSubDictionaries(elem));
					}
				}
			}
			
			return res;
		}
		
		public static List<XmlSchemaElement> GetAllSubDictionaries(this XmlSchemaElement dictionary)
		{
			List<XmlSchemaElement> res = new List<XmlSchemaElement>();
			
			XmlSchemaObjectCollection children = GetSchemaChildren(dictionary);
			if (children != null)
			{
				foreach (XmlSchemaObject child in children)
				{
					XmlSchemaElement elem = (XmlSchemaElement)child;
					// Unlike GetSubDictionaries this does not stop. It can add the same element
					// once per qualifying child, and repeating refs-array nodes are not counted.
					if (GetSchemaAttribute(elem, "Lanlara:Creatable", false) || (elem.MaxOccurs > 1 && !elem.IsRefsArrayNode()))
					{
						res.Add(dictionary);
					}
					res.AddRange(GetAllSubDictionaries(elem));
				}
			}
			
			return res;
		}
		
		/// <summary>
		/// Действительно ли является ли XSD-схема 'nodeSchema' таблицей.
		/// Словарь - это таблица, если он:
		/// 1) словарь, нормальный подсловарь, подсловарь
		/// 2) !не свзязный список
		/// </summary>
		/// <param name="nodeSchema">XSD-схемы словаря</param>
		/// <returns>True, если словарь является таблицей, иначе - false</returns>
		public static bool IsTable(this XmlSchemaElement nodeSchema)
		{
			return (nodeSchema.IsNormalDictionary() || nodeSchema.IsSubDictionary())
				&& !nodeSchema.IsRefsArray();
		}
		
		public static bool IsTable(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				return (nodeSchema.IsNormalDictionary(doc) || nodeSchema.IsSubDictionary(doc))
					&& !nodeSchema.IsRefsArray(doc);
			}
			return IsTable(nodeSchema);
		}
		
		public static bool IsTableNode(this XmlSchemaElement nodeSchema)
		{
			return (nodeSchema.IsDictionaryNode() || nodeSchema.IsSubDictionaryNode())
				&& !nodeSchema.IsRefsArrayNode();
		}
		
		public static bool IsTableNode(this XmlSchemaElement nodeSchema, XmlSchemaElement parentSchema)
		{
			return (nodeSchema.IsDictionaryNode() || nodeSchema.IsSubDictionaryNode(parentSchema))
				&& !nodeSchema.IsRefsArrayNode(parentSchema);
		}
		
		public static bool IsTableNode(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				return (nodeSchema.IsDictionaryNode() || nodeSchema.IsSubDictionaryNode(doc))
					&& !nodeSchema.IsRefsArrayNode(doc);
			}
			return IsTableNode(nodeSchema);
		}
		
		/// <summary>
		/// Является ли словарь 'dictionarySchema' нормальным подсловарём.
		/// Нормальный подсловарь - это словарь, содержащий только подсловарь (шаблон).
		/// </summary>
		/// <param name="dictionarySchema">Xsd-схема словаря</param>
		/// <returns>True, если словарь является нормальным подсловарём, иначе - false</returns>
		public static bool IsNormalDictionary(this XmlSchemaElement dictionarySchema)
		{
			XmlSchemaObjectCollection children = GetSchemaChildren(dictionarySchema);
			
			if (children != null && children.Count == 1 && dictionarySchema.IsDictionary()
			    && IsSubDictionaryNode((XmlSchemaElement)children[0]))
			{
				return true;
			}
			return false;
		}
		
		public static bool IsNormalDictionary(this XmlSchemaElement dictionarySchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				XmlSchemaObjectCollection children = GetSchemaChildren(dictionarySchema);
				
				if (children != null && children.Count == 1 && dictionarySchema.IsDictionary()
				    && IsSubDictionaryNode((XmlSchemaElement)children[0], doc))
				{
					return true;
				}
				return false;
			}
			return IsNormalDictionary(dictionarySchema);
		}
		
		/// <summary>
		/// Проверяет, является ли словарём узел
		/// </summary>
		/// <param name="nodeSchema">XSD-схема узла</param>
		/// <returns></returns>
		public static bool IsDictionary(this XmlSchemaElement nodeSchema)
		{
			// A dictionary is an element whose nearest element ancestor is a global element
			// directly under the schema.
			var parent = GetSchemaParent(nodeSchema);
			var parentParent = GetSchemaParent(parent);
			var ancestor = parent != null ? parent.Parent : null;
			if (parent != null && parentParent == null && ancestor is XmlSchema)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Является ли 'nodeSchema' xsd-схемой словаря (не подсловаря).
		/// </summary>
		/// <param name="nodeSchema">XSD-схема словаря</param>
		/// <returns>True, если 'nodeSchema' - словарь</returns>
		public static bool IsDictionaryNode(this XmlSchemaElement nodeSchema)
		{
			// A dictionary node is one element level deeper: its grandparent element is global and
			// has no element above it.
			if (nodeSchema != null)
			{
				var parent = GetSchemaParent(nodeSchema);
				var parentParent = GetSchemaParent(parent);
				var parentParentParent = GetSchemaParent(parentParent);
				var ancestor = parentParent != null ? parentParent.Parent : null;
				
				if (parent != null && parentParent != null && ancestor is XmlSchema && parentParentParent == null)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Является ли 'nodeSchema' xsd-схемой подсловаря (не словаря).
		/// </summary>
		/// <param name="nodeSchema">XSD-схема подсловаря</param>
		/// <returns>True, если 'nodeSchema' - подсловарь</returns>
		public static bool IsSubDictionaryNode(this XmlSchemaElement nodeSchema)
		{
			var parent = GetSchemaParent(nodeSchema);
			
			// Requires a non-null parent element; a top-level node makes parent null and
			// IsSubDictionary throws NullReferenceException inside CheckSchemaComplexType.
			return nodeSchema != null && parent.IsSubDictionary()
				&& GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", false);
		}
		
		public static bool IsSubDictionaryNode(this XmlSchemaElement nodeSchema, XmlSchemaElement parentSchema)
		{
			return nodeSchema != null && parentSchema.IsSubDictionary()
				&& GetSchemaAttribute(nodeSchema, "Lanlara:Creatable", false);
		}
		
		public static bool IsSubDictionaryNode(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				var parent = GetSchemaParent(nodeSchema);
				return nodeSchema != null && parent.IsSubDictionary(doc)
					&& doc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:Creatable", false);
			}
			return IsSubDictionaryNode(nodeSchema);
		}
		
		/// <summary>
		/// Является ли 'nodeSchema' xsd-схемой узла 'RefsArray', т.е. массивом таблиц.
		/// </summary>
		/// <param name="nodeSchema">XSD-узла</param>
		/// <returns>True, если 'nodeSchema' - RefsArray</returns>
		public static bool IsRefsArrayNode(this XmlSchemaElement nodeSchema)
		{
			var parent = GetSchemaParent(nodeSchema);
			return IsRefsArray(parent);
		}
		
		public static bool IsRefsArrayNode(this XmlSchemaElement nodeSchema, XmlSchemaElement nodeSchemaParent)
		{
			return IsRefsArray(nodeSchemaParent);
		}
		
		public static bool IsRefsArrayNode(this XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			if (doc != null)
			{
				var parent = GetSchemaParent(nodeSchema);
				return IsRefsArray(parent, doc);
			}
			return IsRefsArrayNode(nodeSchema);
		}
		
		/// <summary>
		/// Возвращает дочерний узел XSD-схемы по его полному пути
		/// </summary>
		/// <param name="parent">Родительский узел XSD-схемы</param>
		/// <param name="childPath">Полный название дочернего узла</param>
		/// <returns>Дочерний узел XSD-схемы</returns>
		public static XmlSchemaElement GetSchemaChild(this XmlSchemaElement parent, string childPath)
		{
			int i = 0;
			XmlSchemaElement child = null;
			
			if (parent != null && childPath != null)
			{
				var children = GetSchemaChildren(parent);
				// Both '\\' and '/' separate path parts, and ".." moves up one element. An
				// unmatched part leaves the last match in place and keeps the current children, so
				// a partial path can return an ancestor instead of null.
				string[] columns = childPath.Split(new[] { '\\', '/' });
				for (; i < columns.Length; i++)
				{
					if (columns[i] == "..")
					{
						parent = GetSchemaParent(child ?? parent);
						child = parent;
						children = GetSchemaChildren(parent);
						continue;
					}
					
					if (children != null && children.Count > 0)
					{
						foreach (XmlSchemaElement node in children)
						{
							if (node.Name.Equals(columns[i]))
							{
								children = GetSchemaChildren(node);
								child = node;
								break;
							}
						}
					}
				}
			}
			
			return child;
		}
		
		public static Dictionary<string, XmlSchemaElement> GetSchemaChildrenDictionary(this XmlSchemaElement element)
		{
			XmlSchemaObjectCollection children = null;
			XmlSchemaComplexType xscElement = element.CheckSchemaComplexType();
			if (xscElement != null && xscElement.Particle != null)
			{
				children = ((XmlSchemaSequence)xscElement.Particle).Items;
			}
			Dictionary<string, XmlSchemaElement> collection;
			if (children != null)
			{
				collection = new Dictionary<string, XmlSchemaElement>(children.Count);
				foreach (var obj in children)
				{
					XmlSchemaElement ele = (XmlSchemaElement)obj;
					// Referenced elements have no Name, so the RefName local name is used. Two
					// children with the same name make Add throw ArgumentException.
					collection.Add(ele.Name ?? ele.RefName.Name, ele);
				}
			}
			else
			{
				collection = new Dictionary<string, XmlSchemaElement>();
			}
			
			return collection;
		}
		
		/// <summary>
		/// Рекурсивно ли содержит словарь таблицу, которая идентична одному из предков этого словаря
		/// </summary>
		/// <param name="element">Схема элемента</param>
		/// <returns></returns>
		public static bool CheckRecurseElementType(this XmlSchemaElement element)
		{
			XmlSchemaComplexType xscElement = element.CheckSchemaComplexType();
			if (xscElement != null && xscElement.Particle != null)
			{
				XmlSchemaObjectCollection objCollection = ((XmlSchemaSequence)xscElement.Particle).Items;
				return CheckRecurseElementType(element, objCollection);
			}
			return false;
		}

		public static bool CheckRecurseElementType(this XmlSchemaElement parent, XmlSchemaObjectCollection objCollection)
		{
			foreach (XmlSchemaObject obj in objCollection)
			{
				XmlSchemaElement child = (XmlSchemaElement)obj;
				if (CheckRecurseElementTypeHelper(parent, child))
				{
					return true;
				}
			}
			return false;
		}
		
		private static bool CheckRecurseElementTypeHelper(XmlSchemaElement parent, XmlSchemaElement child)
		{
			// True when the child is the same object as some element ancestor of the parent. Only
			// reference identity counts, not an equal type.
			for (XmlSchemaElement schemaParent = GetSchemaParent(parent); schemaParent != null; schemaParent = GetSchemaParent(schemaParent))
			{
				if (object.ReferenceEquals(schemaParent, child))
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Возвращает все оставшиеся таблицы в виде подсловаря
		/// </summary>
		/// <param name="nodeSchema">XSD-схема редительского узла</param>
		/// <param name="prevDictSchema">Предыдущая таблица</param>
		/// <returns>Список оставшихся таблиц в виде подсловаря</returns>
		public static UniqueList<Pair<XmlSchemaElement, XmlSchemaElement>> GetSubTablesInDictionary(this XmlSchemaElement nodeSchema, XmlSchemaElement prevDictSchema)
		{
			var outList = new UniqueList<Pair<XmlSchemaElement, XmlSchemaElement>>();
			XmlSchemaObjectCollection children;
			
			// Both branches read the children; only a non-simple node can itself be reported as a
			// table or a refs-array link.
			if (CheckSchemaSimpleType(nodeSchema) != null)
			{
				children = GetSchemaChildren(nodeSchema);
			}
			else
			{
				children = GetSchemaChildren(nodeSchema);
				if (children != null)
				{
					if (IsTable(nodeSchema))
					{
						if (prevDictSchema != null)
						{
							// Each pair links the enclosing node to the table found in it. A table
							// reached without a previous node is not reported.
							outList.Add(new Pair<XmlSchemaElement, XmlSchemaElement>(prevDictSchema, nodeSchema));
						}
					}
					else if (IsRefsArray(nodeSchema))
					{
						XmlSchemaElement referencedDictionary = GetReferencedDictionary((XmlSchemaElement)children[0]);
						outList.Add(new Pair<XmlSchemaElement, XmlSchemaElement>(nodeSchema, referencedDictionary));
					}
				}
			}
			
			if (children != null)
			{
				foreach (XmlSchemaObject node in children)
				{
					XmlSchemaElement child = (XmlSchemaElement)node;
					if (GetSchemaAttribute(child, "Lanlara:AnchorRef", null) == null)
					{
						// From here on, this node becomes the previous node for every child it
						// recurses into.
						prevDictSchema = nodeSchema;
						// A child that repeats an ancestor is classified but not descended into,
						// which keeps recursive schemas from looping forever.
						if (!CheckRecurseElementType(child))
						{
							outList.AddRange(GetSubTablesInDictionary(child, prevDictSchema));
						}
						else
						{
							if (CheckSchemaSimpleType(child) == null)
							{
								children = GetSchemaChildren(child);
								if (children != null)
								{
									if (IsTable(child))
									{
										if (prevDictSchema != null)
										{
											outList.Add(new Pair<XmlSchemaElement, XmlSchemaElement>(prevDictSchema, child));
										}
									}
									else if (IsRefsArray(child))
									{
										XmlSchemaElement referencedDictionary = GetReferencedDictionary((XmlSchemaElement)children[0]);
										outList.Add(new Pair<XmlSchemaElement, XmlSchemaElement>(child, referencedDictionary));
									}
								}
							}
						}
					}
				}
			}
			return outList;
		}
		
		/// <summary>
		/// Является ли Node перечислением
		/// </summary>
		/// <param name="schemaElement">XSD-схема родительского узла</param>
		/// <returns>True, если Node является перечислением, иначе - false</returns>
		public static bool IsEnum(this XmlSchemaElement schemaElement)
		{
			bool bRes = false;
			XmlSchemaSimpleType schemaElementType = schemaElement.CheckSchemaSimpleType();
			if (schemaElementType != null)
			{
				// Only a restriction with at least one enumeration facet counts. Unions, lists,
				// and restrictions without enumerations return false.
				XmlSchemaSimpleTypeRestriction res = schemaElementType.Content as XmlSchemaSimpleTypeRestriction;
				if (res != null && res.Facets.Count > 0)
				{
					foreach (XmlSchemaObject o in res.Facets)
					{
						XmlSchemaFacet facet = (XmlSchemaFacet)o;
						XmlSchemaEnumerationFacet ef = facet as XmlSchemaEnumerationFacet;
						if (ef != null)
						{
							bRes = true;
							break;
						}
					}
				}
			}
			return bRes;
		}
	}
}
