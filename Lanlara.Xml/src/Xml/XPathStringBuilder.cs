/*
 * Turns the callbacks of an XPath parser back into expression text, one subexpression string per
 * callback. Beside the text it keeps three maps keyed by that text: what each single step was,
 * which schema element a path leads to, and what raw value each quoted literal holds. Axis and
 * JoinStep fill the step and schema maps as a path is built. Operator then reads the schema and
 * literal maps to rewrite enumeration literals on either side of = or !=. StartBuild empties all
 * three maps, so an instance can be reused for another expression.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.XPath;
using CodePlex.XPathParser;

namespace Lanlara.Xml
{
    /// <summary>
    /// Writes a parsed XPath expression back as text. Where a path that leads to an enumeration
    /// element is compared with a string literal, the literal is taken as the stored enumeration
    /// value and replaced by the name the document shows for it, unless doNotConvertEnum is set.
    /// Relative paths are resolved against the schema of the node the expression belongs to,
    /// absolute ones against the schema root.
    /// </summary>
    public class XPathStringBuilder : IXPathBuilder<string>
    {
        /// <summary>
        /// Context that every single step from Axis is resolved against, so relative paths start at
        /// the expression's own node.
        /// </summary>
        private readonly XmlSchemaElement nodeSchema;
        private readonly XmlWithSchemaDocument document;
        /// <summary>
        /// Both shorter constructors leave this null, so with them an absolute path such as /root/a
        /// never gets a schema and its literals are kept as written.
        /// </summary>
        private readonly XmlSchemaElement schemaRoot;
        private readonly bool doNotConvertEnum;

        /// <summary>
        /// Text of a single step mapped to its axis and name, so JoinStep can resolve the same step
        /// again against the schema of the path on its left.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<XPathAxis, string>> steps = new Dictionary<string, KeyValuePair<XPathAxis, string>>();
        /// <summary>
        /// Text of a path mapped to the schema element it leads to; text with no resolved schema
        /// has no entry here.
        /// </summary>
        private readonly Dictionary<string, XmlSchemaElement> pathSchemas = new Dictionary<string, XmlSchemaElement>();
        /// <summary>
        /// Quoted literal text mapped to the raw value it was quoted from.
        /// </summary>
        private readonly Dictionary<string, string> literals = new Dictionary<string, string>();

        public XPathStringBuilder(XmlNodeCM node, XmlWithSchemaDocument doc)
            : this(node, doc != null ? doc.GetSchemaElement(node) : null, doc, null, false)
        {
        }

        public XPathStringBuilder(XmlNodeCM node, XmlSchemaElement nodeSchema)
            : this(node, nodeSchema, null, null, false)
        {
        }

        public XPathStringBuilder(XmlNodeCM node, XmlSchemaElement nodeSchema, XmlWithSchemaDocument doc, XmlSchemaElement schemaRoot, bool doNotConvertEnum)
        {
            this.nodeSchema = nodeSchema;
            this.document = doc;
            this.schemaRoot = schemaRoot;
            this.doNotConvertEnum = doNotConvertEnum;
        }

        /// <summary>
        /// Quotes a text as an XPath string literal: 'a', "a'b", or concat() when it holds both quotes.
        /// </summary>
        public static string QuoteXPathAttributeString(string value)
        {
            // A null value is written as the empty literal ''.
            if (value == null)
                value = string.Empty;
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // Each single quote closes the current literal, inserts "'" and opens a new one, so
            // a'b"c becomes concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        public void StartBuild()
        {
            // All maps are keyed by text, so entries from an earlier expression would otherwise
            // apply to equal text in the next one.
            steps.Clear();
            pathSchemas.Clear();
            literals.Clear();
        }

        public string EndBuild(string result)
        {
            return result;
        }

        public string String(string value)
        {
            string result = QuoteXPathAttributeString(value);
            // Keyed by the quoted form, the text the parser passes back to later callbacks; equal
            // literals share one entry.
            literals[result] = value;
            return result;
        }

        public string Number(string value)
        {
            return value;
        }

        public string Operator(XPathOperator op, string left, string right)
        {
            // A unary minus has only one operand, which arrives in left; right is not used.
            if (op == XPathOperator.UnaryMinus)
                return "-" + left;

            if ((op == XPathOperator.Eq || op == XPathOperator.Ne) && !doNotConvertEnum)
            {
                // Each side is tried as a literal against the other side as a path; a side that is
                // not a recorded literal, or whose partner has no enumeration schema, comes back
                // unchanged.
                left = ConvertEnumLiteral(left, right);
                // Runs after left may have been rewritten; a rewritten left is a literal, not a
                // path with a schema, so right is then left as is.
                right = ConvertEnumLiteral(right, left);
            }

            string sign;
            switch (op)
            {
                case XPathOperator.Or: sign = " or "; break;
                case XPathOperator.And: sign = " and "; break;
                case XPathOperator.Eq: sign = "="; break;
                case XPathOperator.Ne: sign = "!="; break;
                case XPathOperator.Lt: sign = "<"; break;
                case XPathOperator.Le: sign = "<="; break;
                case XPathOperator.Gt: sign = ">"; break;
                case XPathOperator.Ge: sign = ">="; break;
                case XPathOperator.Plus: sign = " + "; break;
                case XPathOperator.Minus: sign = " - "; break;
                case XPathOperator.Multiply: sign = " * "; break;
                case XPathOperator.Divide: sign = " div "; break;
                case XPathOperator.Modulo: sign = " mod "; break;
                case XPathOperator.Union: sign = " | "; break;
                default: throw new XPathException("Unknown operator " + op);
            }
            // Every binary result is wrapped in parentheses, so the grouping the parser found
            // survives without precedence rules, e.g. a='x' and b gives ((a='x') and b).
            return "(" + left + sign + right + ")";
        }

        public string Axis(XPathAxis xpathAxis, XPathNodeType nodeType, string prefix, string name)
        {
            string test;
            // A step without a name, other than an element or attribute test, is written as a
            // node-kind test.
            if (name == null && nodeType != XPathNodeType.Element && nodeType != XPathNodeType.Attribute)
            {
                switch (nodeType)
                {
                    case XPathNodeType.Text: test = "text()"; break;
                    case XPathNodeType.Comment: test = "comment()"; break;
                    case XPathNodeType.ProcessingInstruction: test = "processing-instruction()"; break;
                    default: test = "node()"; break;
                }
            }
            else
            {
                // A missing name is written as the wildcard *, optionally prefixed.
                test = (string.IsNullOrEmpty(prefix) ? "" : prefix + ":") + (name ?? "*");
            }

            string result;
            switch (xpathAxis)
            {
                case XPathAxis.Root: result = "/"; break;
                case XPathAxis.Child: result = test; break;
                case XPathAxis.Attribute: result = "@" + test; break;
                // Only the parent::node() and self::node() forms are shortened, to .. and .; named
                // tests keep the full axis.
                case XPathAxis.Parent: result = test == "node()" ? ".." : "parent::" + test; break;
                case XPathAxis.Self: result = test == "node()" ? "." : "self::" + test; break;
                case XPathAxis.Ancestor: result = "ancestor::" + test; break;
                case XPathAxis.AncestorOrSelf: result = "ancestor-or-self::" + test; break;
                case XPathAxis.Descendant: result = "descendant::" + test; break;
                case XPathAxis.DescendantOrSelf: result = "descendant-or-self::" + test; break;
                case XPathAxis.Following: result = "following::" + test; break;
                case XPathAxis.FollowingSibling: result = "following-sibling::" + test; break;
                case XPathAxis.Namespace: result = "namespace::" + test; break;
                case XPathAxis.Preceding: result = "preceding::" + test; break;
                case XPathAxis.PrecedingSibling: result = "preceding-sibling::" + test; break;
                default: throw new XPathException("Unknown axis " + xpathAxis);
            }

            // Recorded even for axes Step cannot resolve, so JoinStep can still look the step up.
            steps[result] = new KeyValuePair<XPathAxis, string>(xpathAxis, name);
            // For example child::a gives the text a, mapped to the child a of nodeSchema; when no
            // child a exists, any earlier entry for a is removed.
            RememberSchema(result, Step(xpathAxis, name, nodeSchema));
            return result;
        }

        public string JoinStep(string left, string right)
        {
            // The root step is written as /, so joining it must not add a second slash: / and a
            // give /a, while a and b give a/b.
            string result = left == "/" ? "/" + right : left + "/" + right;

            XmlSchemaElement leftSchema;
            KeyValuePair<XPathAxis, string> step;
            if (left == "/")
            {
                // Beneath the root only a child step whose name equals schemaRoot's name resolves,
                // and it resolves to schemaRoot itself.
                if (schemaRoot != null && steps.TryGetValue(right, out step) && step.Key == XPathAxis.Child && step.Value == schemaRoot.Name)
                    RememberSchema(result, schemaRoot);
            }
            else if (pathSchemas.TryGetValue(left, out leftSchema) && steps.TryGetValue(right, out step))
                RememberSchema(result, Step(step.Key, step.Value, leftSchema));
            return result;
        }

        public string Predicate(string node, string condition, bool reverseStep)
        {
            // reverseStep does not change the text; the result is not in the schema map, so a path
            // continued from a[1] gets no schema.
            return node + "[" + condition + "]";
        }

        public string Variable(string prefix, string name)
        {
            return "$" + (string.IsNullOrEmpty(prefix) ? "" : prefix + ":") + name;
        }

        public string Function(string prefix, string name, IList<string> args)
        {
            return (string.IsNullOrEmpty(prefix) ? "" : prefix + ":") + name + "(" + string.Join(", ", args) + ")";
        }

        private void RememberSchema(string path, XmlSchemaElement schema)
        {
            // Removing on null keeps the map matching the latest resolution of that text, so a
            // stale schema cannot be used for an enumeration check.
            if (schema != null)
                pathSchemas[path] = schema;
            else
                pathSchemas.Remove(path);
        }

        private XmlSchemaElement Step(XPathAxis axis, string name, XmlSchemaElement context)
        {
            if (context == null)
                return null;
            // Only child, parent and self steps are resolved; every other axis, and a child
            // wildcard, leads to no schema.
            switch (axis)
            {
                case XPathAxis.Child:
                    return name == null ? null : XmlWithSchemaDocument.GetSchemaChildByName(context, name);
                case XPathAxis.Parent:
                    return XmlWithSchemaDocument.GetSchemaParent(context);
                case XPathAxis.Self:
                    return context;
                default:
                    return null;
            }
        }

        /// <summary>
        /// When literal is a string compared with a path to an enumeration, returns the literal of
        /// the name shown for the enumeration value it names.
        /// </summary>
        private string ConvertEnumLiteral(string literal, string path)
        {
            string value;
            XmlSchemaElement pathSchema;
            // A literal is rewritten only when it is a recorded string literal and the other side
            // is a path whose schema is an enumeration.
            if (!literals.TryGetValue(literal, out value) || !pathSchemas.TryGetValue(path, out pathSchema)
                || !XmlWithSchemaDocument.IsEnum(pathSchema))
                return literal;

            XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(pathSchema);
            XmlSchemaSimpleTypeRestriction restriction = simpleType != null ? simpleType.Content as XmlSchemaSimpleTypeRestriction : null;
            if (restriction == null)
                return literal;

            foreach (XmlSchemaObject facet in restriction.Facets)
            {
                XmlSchemaEnumerationFacet enumFacet = facet as XmlSchemaEnumerationFacet;
                if (enumFacet != null && enumFacet.Value == value)
                {
                    // If the facet whose value is '1' shows as 'Open', the literal '1' becomes
                    // 'Open'; with no document the static lookup is used instead.
                    string shown = document != null ? document.GetEnumerationValueInternal(enumFacet) : XmlWithSchemaDocument.GetEnumerationValue(enumFacet);
                    // Going through String records the new literal in the literal map, like any
                    // other literal.
                    return String(shown);
                }
            }
            // No facet holds this value, so the literal keeps its written form.
            return literal;
        }
    }
}
