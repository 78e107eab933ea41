/*
 * Builds XML nodes for a list of database records from a schema element, reusing stored or cached
 * XML where present and otherwise assembling each node from the record's column values and linked
 * records. Each public entry point sets four mode flags and then runs LoadInternal per record, in
 * parallel or in order. When batch loaders are supplied, LoadInternal2 first gathers every
 * linked-record lookup for all records by schema level and fetches them in grouped calls, so the
 * per-record pass reads from the prefilled result dictionaries instead. Nested sub-dictionaries
 * are handled by new wrapper instances that share the document, cache, loaders and those results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Threading.Tasks;

using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.XMl;

namespace Lanlara.Xml
{
	/// <summary>
	/// Converts records into XmlNodeCM nodes, fills the record cache, or fills each record's
	/// linkedRecords, depending on which public method is called.
	/// </summary>
	public class CreateXmlNodeCMWrapper
	{
		/// <summary>
		/// Loaders that fetch linked data for one parent anchor at a time; CreateNodeFromColumns
		/// calls these once per record when no prefetched results exist.
		/// </summary>
		public delegate List<CAnchor> LoadNodesAnchorsLinkedByHandler(string dictionary1, CAnchor anchor1, string dictionary2);
		public delegate List<ConfigDBRecordBase> LoadNodesLinkedByHandler(string dictionary1, CAnchor anchor1, string dictionary2, List<string> columns2);

		/// <summary>
		/// Batch loaders that take many parent anchors and return results keyed by parent anchor;
		/// CreateNodeFromColumnsHelper2 calls these once per schema group.
		/// </summary>
		public delegate Dictionary<CAnchor, List<CAnchor>> LoadNodesAnchorsLinkedBy2Handler(string dictionary1, List<CAnchor> anchors1, string dictionary2);
		public delegate Dictionary<CAnchor, List<ConfigDBRecordBase>> LoadNodesLinkedBy2Handler(string dictionary1, List<CAnchor> anchors1, string dictionary2, List<string> columns2);

		private readonly XmlDocumentCM document;
		private readonly List<ConfigDBRecordBase> records;
		private readonly XmlSchemaElement newNodeSchema;
		/// <summary>
		/// Only one pair of loaders is set by each public constructor; the internal constructor may
		/// receive both pairs.
		/// </summary>
		private readonly LoadNodesAnchorsLinkedByHandler LoadNodesAnchorsLinkedBy;
		private readonly LoadNodesLinkedByHandler LoadNodesLinkedBy;
		private readonly LoadNodesAnchorsLinkedBy2Handler LoadNodesAnchorsLinkedBy2;
		private readonly LoadNodesLinkedBy2Handler LoadNodesLinkedBy2;
		private readonly RecordsCacheEx cache;
		/// <summary>
		/// Passed with every cache Get and Add, so cached entries are separated by this hash as
		/// well as by table, id and version.
		/// </summary>
		private readonly int connectionStringHash;

		/// <summary>
		/// Mode flags written by LoadNodes, LoadXml and FillLinkedRecords before any worker starts
		/// and read by every LoadInternal call; all parallel workers see the same values, so they
		/// must not change during a run.
		/// </summary>
		private bool needReturnNodes;
		private bool needFillLinkedRecords;
		private bool needCreateNodes;
		private bool needFillXml;

		/// <summary>
		/// Prefetched linked anchors keyed by parent record anchor, then by the outer schema
		/// element, then by the inner schema element, which matches the key order
		/// CreateNodeFromColumns reads back.
		/// </summary>
		private Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>> resultLoadNodesAnchorsLinkedBy;
		/// <summary>
		/// Prefetched linked records, keyed in the same three levels as the anchor results above.
		/// </summary>
		private Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>>> resultLoadNodesLinkedBy;

		/// <summary>
		/// Holds each record's node under its position in records, so LoadNodes can return nodes in
		/// input order even when they are built in parallel.
		/// </summary>
		private readonly ConcurrentDictionary<long, XmlNodeCM> parallelLoadXml = new ConcurrentDictionary<long, XmlNodeCM>();

		/// <summary>
		/// Per-instance memo of the schema classification checks, so a schema element is classified
		/// once even though every record walks the same schema.
		/// </summary>
		private readonly ConcurrentDictionary<XmlSchemaElement, bool> schemaToIsSubDictionary = new ConcurrentDictionary<XmlSchemaElement, bool>();
		private readonly ConcurrentDictionary<XmlSchemaElement, bool> schemaToIsRefsArray = new ConcurrentDictionary<XmlSchemaElement, bool>();
		private readonly ConcurrentDictionary<XmlSchemaElement, bool> schemaToIsSubDictionaryNode = new ConcurrentDictionary<XmlSchemaElement, bool>();
		private readonly ConcurrentDictionary<XmlSchemaElement, bool> schemaToIsComplexTypeForTable = new ConcurrentDictionary<XmlSchemaElement, bool>();

		/// <summary>
		/// With single-anchor loaders, the result dictionaries stay null and linked data is fetched
		/// per record during the walk.
		/// </summary>
		public CreateXmlNodeCMWrapper(XmlDocumentCM document, List<ConfigDBRecordBase> records, XmlSchemaElement newNodeSchema, 
				RecordsCacheEx cache, int connectionStringHash, LoadNodesAnchorsLinkedByHandler LoadNodesAnchorsLinkedBy, LoadNodesLinkedByHandler LoadNodesLinkedBy)
		{
			this.document = document;
			this.records = records;
			this.newNodeSchema = newNodeSchema;
			this.LoadNodesAnchorsLinkedBy = LoadNodesAnchorsLinkedBy;
			this.LoadNodesLinkedBy = LoadNodesLinkedBy;
			this.cache = cache;
			this.connectionStringHash = connectionStringHash;
		}

		/// <summary>
		/// With batch loaders, LoadNodes and LoadXml prefetch all linked data through LoadInternal2
		/// before building nodes.
		/// </summary>
		public CreateXmlNodeCMWrapper(XmlDocumentCM document, List<ConfigDBRecordBase> records, XmlSchemaElement newNodeSchema,
				RecordsCacheEx cache, int connectionStringHash, LoadNodesAnchorsLinkedBy2Handler LoadNodesAnchorsLinkedBy2, LoadNodesLinkedBy2Handler LoadNodesLinkedBy2)
		{
			this.document = document;
			this.records = records;
			this.newNodeSchema = newNodeSchema;
			this.LoadNodesAnchorsLinkedBy2 = LoadNodesAnchorsLinkedBy2;
			this.LoadNodesLinkedBy2 = LoadNodesLinkedBy2;
			this.cache = cache;
			this.connectionStringHash = connectionStringHash;
		}

		/// <summary>
		/// Used for nested sub-dictionary wrappers; the outer level of each result dictionary is
		/// copied into a new Dictionary, while the inner dictionaries are shared with the caller.
		/// </summary>
		internal CreateXmlNodeCMWrapper(XmlDocumentCM document, List<ConfigDBRecordBase> records, XmlSchemaElement newNodeSchema,
			RecordsCacheEx cache, int connectionStringHash, LoadNodesAnchorsLinkedByHandler LoadNodesAnchorsLinkedBy, LoadNodesLinkedByHandler LoadNodesLinkedBy,
				LoadNodesAnchorsLinkedBy2Handler LoadNodesAnchorsLinkedBy2, LoadNodesLinkedBy2Handler LoadNodesLinkedBy2,
				Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>> resultLoadNodesAnchorsLinkedBy,
				Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>>> resultLoadNodesLinkedBy)
		{
			this.document = document;
			this.records = records;
			this.newNodeSchema = newNodeSchema;
			this.LoadNodesAnchorsLinkedBy = LoadNodesAnchorsLinkedBy;
			this.LoadNodesLinkedBy = LoadNodesLinkedBy;
			this.LoadNodesAnchorsLinkedBy2 = LoadNodesAnchorsLinkedBy2;
			this.LoadNodesLinkedBy2 = LoadNodesLinkedBy2;
			this.cache = cache;
			this.connectionStringHash = connectionStringHash;
			this.resultLoadNodesLinkedBy = resultLoadNodesLinkedBy != null ? new Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>>>(resultLoadNodesLinkedBy) : null;
			this.resultLoadNodesAnchorsLinkedBy = resultLoadNodesAnchorsLinkedBy != null ? new Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>>(resultLoadNodesAnchorsLinkedBy) : null;
		}

		/// <summary>
		/// Returns one entry per input record in the same order; a record with no columns and no
		/// XML, or one that threw while being built, yields a null entry.
		/// </summary>
		public List<XmlNodeCM> LoadNodes(bool isParallel = true)
		{
			List<XmlNodeCM> nodes = new List<XmlNodeCM>();
			// Clearing lets the same instance be loaded more than once without stale nodes from an
			// earlier run.
			parallelLoadXml.Clear();
			needReturnNodes = true;
			needFillLinkedRecords = false;
			needCreateNodes = true;
			needFillXml = true;
			// Prefetching runs only when both batch loaders are present; nested wrappers pass null
			// for them and so never prefetch again.
			if (LoadNodesLinkedBy2 != null && LoadNodesAnchorsLinkedBy2 != null)
			{
				resultLoadNodesLinkedBy = new Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>>>();
				resultLoadNodesAnchorsLinkedBy = new Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>>();
				LoadInternal2(records);
			}
			// This Parallel.ForEach overload passes each item's position as a long index, which
			// LoadInternal uses as the key into parallelLoadXml.
			if (isParallel)
				Parallel.ForEach(records, LoadInternal);
			else
			{
				int index = 0;
				foreach (ConfigDBRecordBase rec in records)
					LoadInternal(rec, null, index++);
			}
			{
				// Every LoadInternal call in this mode stores an entry under its index, so the
				// keys run from 0 to Count-1; for three records the loop reads keys 0, 1 and 2 and
				// returns them in record order.
				int nodesCount = parallelLoadXml.Count;
				for (int i = 0; i < nodesCount; i++)
				{
					var node = parallelLoadXml[i];
					nodes.Add(node);
				}
			}
			return nodes;
		}

		/// <summary>
		/// Same steps as LoadNodes, but nodes are not collected; results are kept only in each
		/// record's xml field and in the cache.
		/// </summary>
		public void LoadXml(bool isParallel = true)
		{
			needReturnNodes = false;
			needFillLinkedRecords = false;
			needCreateNodes = true;
			needFillXml = true;
			if (LoadNodesLinkedBy2 != null && LoadNodesAnchorsLinkedBy2 != null)
			{
				resultLoadNodesLinkedBy = new Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>>>();
				resultLoadNodesAnchorsLinkedBy = new Dictionary<CAnchor, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>>();
				LoadInternal2(records);
			}
			if (isParallel)
				Parallel.ForEach(records, LoadInternal);
			else
			{
				int index = 0;
				foreach (ConfigDBRecordBase rec in records)
					LoadInternal(rec, null, index++);
			}
		}

		/// <summary>
		/// Fills rec.linkedRecords for each record without building any output nodes; this runs
		/// sequentially unless isParallel is passed.
		/// </summary>
		public void FillLinkedRecords(bool isParallel = false)
		{
			needReturnNodes = false;
			needFillLinkedRecords = true;
			needCreateNodes = false;
			needFillXml = false;
			if (isParallel)
				Parallel.ForEach(records, LoadInternal);
			else
			{
				int index = 0;
				foreach (ConfigDBRecordBase rec in records)
					LoadInternal(rec, null, index++);
			}
		}

		/// <summary>
		/// Processes one record: first tries existing or cached XML, and otherwise builds the node
		/// from columns, then cleans it, marks favorites, stores XML and updates the cache as the
		/// mode flags require.
		/// </summary>
		private void LoadInternal(ConfigDBRecordBase rec, ParallelLoopState state, long index)
		{
			XmlNodeCM node = null;
			var dictionaryName = DatabaseUtil.GetTableName(rec.dictionary);
			// A cache hit requires a matching version, so a record whose version has changed falls
			// through to its own xml or columns.
			RecordsCache.CachedRecordInfo cachedRecordInfo = cache != null ? cache.Get(dictionaryName, rec.Id, rec.version, connectionStringHash) : null;
			if (needFillXml)
			{
				// Cached XML replaces whatever rec.xml held, so later steps and the caller both
				// see the cached text.
				if (cachedRecordInfo != null && cachedRecordInfo.xmlData != null)
					rec.xml = cachedRecordInfo.xmlData;
				if (rec.xml != null)
				{
					if (needReturnNodes)
					{
						node = CreateNodeFromXml(rec.Id, rec.xml, rec.favorite);
						parallelLoadXml[index] = node;
					}
					if (cache != null)
					{
						// When the node was parsed, the XML it produces is cached instead of the
						// raw input text; an empty string is stored as null.
						var xml = needReturnNodes && node != null ? node.GetOuterXml(true).ToString() : rec.xml;
						cache.Add(dictionaryName, rec.Id, rec.identity, !string.IsNullOrEmpty(xml) ? xml : null,
							rec.favorite, rec.version, rec.columns, rec.linkedRecords, rec.creationDate, connectionStringHash);
					}
					// The return skips the column-based build entirely for records that already
					// have XML.
					return;
				}
			}
			// In FillLinkedRecords mode, records whose linked records are already filled are left
			// untouched.
			if (needFillLinkedRecords && rec.linkedRecords != null)
				return;

			try
			{
				// Without columns no node is built, so node stays null and LoadNodes records a
				// null entry for this index.
				if (rec.columns != null && rec.columns.Count > 0)
				{
					// Reference elements have no Name of their own, so the name of the element
					// they refer to is used instead.
					node = new XmlNodeCM((newNodeSchema.Name ?? newNodeSchema.RefName.Name), document) { Anchor = rec.Id };
					// The empty dictionary is created before the walk because
					// CreateNodeFromColumns adds entries to it with Add.
					if (needFillLinkedRecords && rec.linkedRecords == null)
						rec.linkedRecords = new Dictionary<string, List<ConfigDBRecordBase>>();
					CreateNodeFromColumns(node, newNodeSchema, rec, null, false);
				}
				if (node != null)
				{
					XmlNodeCMUtils.CleanNode(node, newNodeSchema, document);
					if (rec.favorite)
					{
						var attr = node.OwnerDocument.CreateAttribute("FavoriteNode");
						attr.Value = "true";
						node.AppendAttribute(attr);
					}
					if (needFillXml)
					{
						rec.xml = node.GetOuterXml(true).ToString();
					}
					if (cache != null)
					{
						// In FillLinkedRecords mode no XML is cached; the cache entry still
						// receives the columns and the newly filled linked records.
						var xml = needCreateNodes ? node.GetOuterXml(true).ToString() : null;
						cache.Add(dictionaryName, rec.Id, rec.identity, !string.IsNullOrEmpty(xml) ? xml : null,
							rec.favorite, rec.version, rec.columns, rec.linkedRecords, rec.creationDate, connectionStringHash);
					}
				}
				if (needReturnNodes)
				{
					parallelLoadXml[index] = node;
				}
			}
			catch (Exception ex)
			{
				// The exception is logged and the null entry keeps this index present, so the loop
				// in LoadNodes still finds every key.
				Log.Write(ex);
				if (needReturnNodes)
					parallelLoadXml[index] = null;
			}
		}

		/// <summary>
		/// Collects linked-data lookups for all records that still need to be built and runs them
		/// through the batch loaders in grouped calls.
		/// </summary>
		private void LoadInternal2(List<ConfigDBRecordBase> recs)
		{
			// The copy keeps positions aligned with recs, and a record that needs no lookup is
			// replaced by null instead of being removed.
			List<ConfigDBRecordBase> records = new List<ConfigDBRecordBase>(recs.Count);
			int validRecCount = recs.Count;
			for (int i = 0; i < recs.Count; i++)
			{
				ConfigDBRecordBase rec = recs[i];
				records.Add(rec);
				var dictionaryName = DatabaseUtil.GetTableName(rec.dictionary);
				RecordsCache.CachedRecordInfo cachedRecordInfo = cache != null ? cache.Get(dictionaryName, rec.Id, rec.version, connectionStringHash) : null;
				if (needFillXml)
				{
					// Records with their own XML, with cached XML, or with an empty id are dropped
					// from the prefetch, because LoadInternal will not walk their columns.
					if (rec.xml != null || (cachedRecordInfo != null && cachedRecordInfo.xmlData != null) || rec.Id.IsEmpty())
					{
						records[i] = null;
						validRecCount--;
					}
				}
				// This applies only when needFillLinkedRecords is set; LoadNodes and LoadXml clear
				// it before calling here.
				if (needFillLinkedRecords && rec.linkedRecords != null)
				{
					records[i] = null;
					validRecCount--;
				}
			}

			// For five records of which two already have XML, validRecCount is 3 and the batch
			// runs; if all five have XML it falls to 0 and no loader is called.
			if (recs.Count > 0 && validRecCount > 0)
			{
				// Only recs[0] is consulted: the loop walks up from newNodeSchema to the first
				// ancestor whose Name matches its dictionary, and dictRec becomes null if none
				// matches.
				XmlSchemaElement dictRec = newNodeSchema;
				while (dictRec != null)
				{
					if (dictRec.Name == recs[0].dictionary)
						break;
					dictRec = dictRec.GetSchemaParent();
				}
				CreateNodeFromColumnsEx(records, newNodeSchema, dictRec);
			}
		}

		/// <summary>
		/// Parses stored XML into a node, then cleans it against newNodeSchema and adds the
		/// FavoriteNode attribute just as the column path does.
		/// </summary>
		private XmlNodeCM CreateNodeFromXml(CAnchor id, string xml, bool isFavorite)
		{
			XmlNodeCM resNode = ReadNodeFromXml(document, xml, id);
			if (resNode != null)
			{
				XmlNodeCMUtils.CleanNode(resNode, newNodeSchema, document);
				if (isFavorite)
				{
					var attr = resNode.OwnerDocument.CreateAttribute("FavoriteNode");
					attr.Value = "true";
					resNode.AppendAttribute(attr);
				}
			}
			return resNode;
		}

		/// <summary>
		/// Parses stored XML with up to three attempts: as it is, with invalid characters removed,
		/// and wrapped in a temporary root. It returns null when all of them fail.
		/// </summary>
		public static XmlNodeCM ReadNodeFromXml(XmlDocumentCM document, string xml, CAnchor id)
		{
			XmlNodeCM resNode = null;
			try
			{
				using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
				{
					reader.WhitespaceHandling = WhitespaceHandling.Significant;
					// With no resolver, references to external resources in the text are not
					// fetched while reading.
					reader.XmlResolver = null;
					resNode = document.ReadNode(reader);
				}
			}
			catch (XmlException ex)
			{
				Log.Write(ex);
				// Only the first 100 characters of the XML are logged; for example, a
				// 250-character string logs characters 0 to 99.
				Log.Write(string.Format(Messages.Get("CreateNodeError"), !id.IsEmpty() ? id.ToString() : "",
								xml.Substring(0, xml.Length < 100 ? xml.Length : 100)), Log.LogLevel.Warn);
                try
				{
					string newXml = RemoveInvalidXmlChars(xml);
					// If stripping changed nothing, the original XmlException is rethrown so that
					// the handler below tries the wrapped form.
					if (newXml != xml)
					{
						xml = newXml;
						using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
						{
							reader.WhitespaceHandling = WhitespaceHandling.Significant;
							reader.XmlResolver = null;
							resNode = document.ReadNode(reader);
                        }
					}
					else
						throw;
				}
				catch
				{
					//фрагмент XML без корня.
					try
					{
						// The text is wrapped in a temporary root so that content with several
						// top-level elements can be read, and only the first child is kept; for
						// "<a/><b/>" the result is <a/>. The text used here is the stripped text
						// when stripping had changed it.
						using (XmlTextReader reader = new XmlTextReader(new StringReader(string.Format("<tempNodeForWrap>{0}</tempNodeForWrap>", xml))))
						{
							reader.WhitespaceHandling = WhitespaceHandling.Significant;
							reader.XmlResolver = null;
							resNode = document.ReadNode(reader);
							resNode = resNode != null ? resNode.FirstChild : null;
						}
					}
					catch (Exception ex2)
					{
						Log.Write(ex2);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions other than XmlException from the first read are logged and no retry
				// is made, so null is returned.
				Log.Write(ex);
			}
			return resNode;
		}

		/// <summary>
		/// XmlConvert.IsXmlChar checks one UTF-16 char at a time and rejects surrogate code units,
		/// so characters made of surrogate pairs are removed along with invalid ones.
		/// </summary>
		public static string RemoveInvalidXmlChars(string text)
		{
			var validXmlChars = text.Where(XmlConvert.IsXmlChar).ToArray();
			return new string(validXmlChars);
		}

		/// <summary>
		/// Walks the schema children of nodeSchema and sorts each into one of five kinds, checked
		/// in order: simple value or anchor reference, refs array, sub-dictionary, sub-dictionary
		/// node, or nested complex type. Each kind appends the matching child nodes, collects
		/// linked records, or both, depending on the mode flags.
		/// </summary>
		private void CreateNodeFromColumns(XmlNodeCM node, XmlSchemaElement nodeSchema, ConfigDBRecordBase rec, XmlSchemaElement nodeParentSchema, bool needParent)
		{
			XmlSchemaObjectCollection nodeSchemaChildrens = nodeSchema.GetSchemaChildren();

			XmlDocumentCM docSchema = document.Schema != null ? document : null;
			foreach (XmlSchemaObject schemaObj in nodeSchemaChildrens)
			{
				XmlSchemaElement nodeSubSchema = (XmlSchemaElement)schemaObj;
				// Inside a nested complex type, the column name is made from the child, this
				// element and, if given, its parent through Util.GetColumnName; at the top level
				// it is just the child's name.
				var strName = needParent ? Util.GetColumnName(nodeSubSchema.Name, nodeSchema.Name, nodeParentSchema != null ? nodeParentSchema.Name : null) : nodeSubSchema.Name;
				XmlSchemaSimpleType schSimpleType = nodeSubSchema.CheckSchemaSimpleType();
				var anch = docSchema != null ? docSchema.GetSchemaAttributeInternal(nodeSubSchema, "Lanlara:AnchorRef") : XmlSchemaElementUtils.GetSchemaAttribute(nodeSubSchema, "Lanlara:AnchorRef");
				// Simple-typed children and anchor-reference children both take their value from a
				// single column.
				if (schSimpleType != null || !string.IsNullOrEmpty(anch))
				{
					if (needCreateNodes)
					{
						XmlNodeCM subNode = null;
						string strVal;
						// A missing column produces no child element at all; a present column
						// whose value is null gets the schema default when it is simple-typed.
						if (rec.columns.TryGetValue(strName, out strVal))
						{
							subNode = new XmlNodeCM((nodeSubSchema.Name ?? nodeSubSchema.RefName.Name), document) { Value = schSimpleType != null ? strVal ?? nodeSubSchema.DefaultValue : null };
							// For an anchor-reference child the node value stays null and the
							// column text becomes AnchorRef; an empty string leaves the child with
							// neither a value nor a reference.
							if (schSimpleType == null && !string.IsNullOrEmpty(strVal))
							{
								subNode.AnchorRef = CAnchor.CreateNew(strVal);
								subNode.IsAnchorRef = true;
							}
						}
						if (subNode != null)
							node.AppendChild(subNode);
					}
					continue;
				}

				// A refs array is rendered as a wrapper element with one referencing child per
				// linked anchor.
				if (IsRefsArray(nodeSubSchema, docSchema))
				{
					var ancNode = node.GetRecordAnchor();
					XmlSchemaElement refDictSubSchema = nodeSubSchema.GetDictionaryRecordSchema(docSchema);
					if (refDictSubSchema != null)
					{
						List<CAnchor> anchs = null;
						// Existing linked records are used unless this run is filling them;
						// otherwise the prefetched anchors are used, or the per-record loader when
						// there are none.
						if (!needFillLinkedRecords && rec.linkedRecords != null)
						{
							List<ConfigDBRecordBase> recs;
							if (rec.linkedRecords.TryGetValue(strName, out recs))
							{
								anchs = new List<CAnchor>(recs.Count);
								foreach (ConfigDBRecordBase r in recs)
									anchs.Add(r.Id);
							}
						}
						else
						{
							var parentDictSchema = refDictSubSchema.GetReferencedDictionary();
							if (resultLoadNodesAnchorsLinkedBy != null)
							{
								Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>> dict;
								if (resultLoadNodesAnchorsLinkedBy.TryGetValue(ancNode, out dict))
								{
									Dictionary<XmlSchemaElement, List<CAnchor>> dict2;
									if (dict.TryGetValue(nodeSubSchema, out dict2))
										dict2.TryGetValue(parentDictSchema, out anchs);
								}
							}
							else if (LoadNodesAnchorsLinkedBy != null)
							{
								// The per-record loader is called only when no prefetched results
								// exist, as with the single-anchor constructor.
								anchs = LoadNodesAnchorsLinkedBy(nodeSubSchema.Name, ancNode, parentDictSchema.Name);
							}
						}
						if (anchs != null && anchs.Count > 0)
						{
							if (needCreateNodes)
							{
								var sub = new XmlNodeCM((nodeSubSchema.Name ?? nodeSubSchema.RefName.Name), document);
								node.AppendChild(sub);
								foreach (CAnchor anc in anchs)
								{
									// Each reference gets its own new anchor, with AnchorRef
									// pointing to the linked record.
									var subSubNode = new XmlNodeCM((refDictSubSchema.Name ?? refDictSubSchema.RefName.Name), document) { Anchor = CAnchor.CreateNew(), AnchorRef = anc, IsAnchorRef = true };
									sub.AppendChild(subSubNode);
								}
							}
							else 
							if (needFillLinkedRecords)
							{
								var recs = new List<ConfigDBRecordBase>(anchs.Count);
								// Add requires that strName is not yet a key in rec.linkedRecords;
								// the placeholder records carry only their Id.
								rec.linkedRecords.Add(strName, recs);
								foreach (CAnchor anc in anchs)
								{
									var r = new ConfigDBRecordBase() { Id = anc };
									recs.Add(r);
								}
							}
						}
					}
					continue;
				}

				// Sub-dictionary records are built by a nested wrapper and placed under a
				// container element named after the sub-schema.
				if (IsSubdictionary(nodeSubSchema, docSchema))
				{
					var ancNode = node.GetRecordAnchor();
					XmlSchemaElement refDictSubSchema = nodeSubSchema.GetDictionaryRecordSchema(docSchema);
					List<ConfigDBRecordBase> dbRecs = null;
					if (!needFillLinkedRecords && rec.linkedRecords != null)
						rec.linkedRecords.TryGetValue(strName, out dbRecs);
					else if (resultLoadNodesLinkedBy != null)
					{
						Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>> dict;
						if (resultLoadNodesLinkedBy.TryGetValue(ancNode, out dict))
						{
							Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>> dict2;
							// The lookup key order matches how CreateNodeFromColumnsExHelper
							// groups sub-dictionaries: parent anchor, then nodeSchema, then
							// nodeSubSchema.
							if (dict.TryGetValue(nodeSchema, out dict2))
							{
								dict2.TryGetValue(nodeSubSchema, out dbRecs);
							}
						}
					}
					else if (LoadNodesLinkedBy != null)
					{
						var cols = nodeSubSchema.GetRecordColumns();
						// The column list for the loader comes from the sub-schema's own entry in
						// GetRecordColumns.
						dbRecs = LoadNodesLinkedBy(nodeSchema.Name, ancNode, nodeSubSchema.Name, cols[nodeSubSchema]);
					}
					if (dbRecs != null && dbRecs.Count > 0)
					{
						if (needFillLinkedRecords)
							rec.linkedRecords.Add(strName, dbRecs);
						if (refDictSubSchema != null)
						{
							// The nested wrapper shares the document, cache, per-record loaders
							// and prefetched results, and passes null batch loaders so that it
							// does not prefetch again.
							var conv = new CreateXmlNodeCMWrapper(document, dbRecs, refDictSubSchema, cache, connectionStringHash, LoadNodesAnchorsLinkedBy, LoadNodesLinkedBy, null, null, resultLoadNodesAnchorsLinkedBy, resultLoadNodesLinkedBy);
							if (needCreateNodes)
							{
								// The nested LoadNodes runs in parallel by default, even when the
								// outer call was sequential.
								List<XmlNodeCM> subnodes = conv.LoadNodes();
								XmlNodeCM sub = new XmlNodeCM((nodeSubSchema.Name ?? nodeSubSchema.RefName.Name), document);
								node.AppendChild(sub);
								foreach (XmlNodeCM subSubNode in subnodes)
									sub.AppendChild(subSubNode);
							}
							else
							if (needFillLinkedRecords)
							{
								conv.FillLinkedRecords();
							}
						}
					}
					continue;
				}

				// For a sub-dictionary node the lookup is keyed one level higher, under
				// nodeSchema's parent and nodeSchema, and the loaded nodes are appended straight
				// to this node without a container element.
				if (IsSubDictionaryNode(nodeSubSchema, docSchema))
				{
					var ancNode = node.GetRecordAnchor();
					List<ConfigDBRecordBase> dbRecs = null;
					if (!needFillLinkedRecords && rec.linkedRecords != null)
						rec.linkedRecords.TryGetValue(strName, out dbRecs);
					else if (resultLoadNodesLinkedBy != null)
					{
						Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>> dict;
						if (resultLoadNodesLinkedBy.TryGetValue(ancNode, out dict))
						{
							Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>> dict2;
							if (dict.TryGetValue(nodeSchema.GetSchemaParent(), out dict2))
							{
								dict2.TryGetValue(nodeSchema, out dbRecs);
							}
						}
					}
					else if (LoadNodesLinkedBy != null)
					{
						var cols = nodeSubSchema.GetRecordColumns();
						dbRecs = LoadNodesLinkedBy(nodeSchema.GetSchemaParent().Name, ancNode, nodeSchema.Name, cols[nodeSubSchema]);
					}
					if (dbRecs != null && dbRecs.Count > 0)
					{
						if (needFillLinkedRecords)
							rec.linkedRecords.Add(strName, dbRecs);
						{
							// Here the nested wrapper builds its records against nodeSubSchema
							// itself rather than a referenced dictionary schema.
							var conv = new CreateXmlNodeCMWrapper(document, dbRecs, nodeSubSchema, cache, connectionStringHash, LoadNodesAnchorsLinkedBy, LoadNodesLinkedBy, null, null, resultLoadNodesAnchorsLinkedBy, resultLoadNodesLinkedBy);
							if (needCreateNodes)
							{
								List<XmlNodeCM> subnodes = conv.LoadNodes();
								foreach (XmlNodeCM subSubNode in subnodes)
									node.AppendChild(subSubNode);
							}
							else
							if (needFillLinkedRecords)
							{
								conv.FillLinkedRecords();
							}
						}
					}
					continue;
				}

				// A nested complex type is walked recursively with needParent set, so its columns
				// are found under composed names.
				if (IsComplexTypeForTable(nodeSubSchema, docSchema))
				{
					XmlSchemaObjectCollection nodeSubSchemaChildrens = nodeSubSchema.GetSchemaChildren();
					if (nodeSubSchemaChildrens != null)
					{
						XmlNodeCM subNode = new XmlNodeCM((nodeSubSchema.Name ?? nodeSubSchema.RefName.Name), document);
						// Without node creation, the sub-node is built but not attached, so the
						// recursion only collects linked records.
						if (needCreateNodes)
							node.AppendChild(subNode);
						// The parent schema is passed only when nodeSchema is not itself a table
						// node, table or dictionary; otherwise null is passed.
						CreateNodeFromColumns(subNode, nodeSubSchema, rec,
							(nodeSchema.IsTableNode(docSchema) || nodeSchema.IsTable(docSchema) || nodeSchema.IsDictionary()) ? null : nodeSchema, true);
					}
				}
			}
		}

		/// <summary>
		/// Groups the sub-tables of the dictionary, collects the linked-data requests of every
		/// non-null record, and hands both to CreateNodeFromColumnsHelper2 for the batch calls.
		/// </summary>
		private void CreateNodeFromColumnsEx(List<ConfigDBRecordBase> recs, XmlSchemaElement dictRec, XmlSchemaElement dict)
		{
			var subTables = XmlSchemaElementUtils.GetSubTablesInDictionary(dictRec, dict);
			var tableToSubDicts = new Dictionary<XmlSchemaElement, List<XmlSchemaElement>>();
			foreach (var subTable in subTables)
			{
				// Each pair from GetSubTablesInDictionary adds its Second element to the list kept
				// for its First element.
				if (!tableToSubDicts.ContainsKey(subTable.First))
					tableToSubDicts.Add(subTable.First, new List<XmlSchemaElement>());
				tableToSubDicts[subTable.First].Add(subTable.Second);
			}

			{
				// Keyed by the outer schema, then the inner schema; each value pairs the parent
				// anchors with the column list, which is null for refs arrays.
				var listForLoad = new Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>>();
				foreach (var rec in recs)
				{
					if (rec != null)
						CreateNodeFromColumnsExHelper(rec.Id, dictRec, listForLoad);
				}
				CreateNodeFromColumnsHelper2(listForLoad, tableToSubDicts);
			}
		}

		/// <summary>
		/// Follows the same classification as CreateNodeFromColumns, but only records parentAnc
		/// under the key where that walk will later look it up.
		/// </summary>
		private void CreateNodeFromColumnsExHelper(CAnchor parentAnc, XmlSchemaElement nodeSchema, Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>> listForLoad)
		{
			XmlDocumentCM docSchema = document.Schema != null ? document : null;

			var nodeSchemaChildrens = nodeSchema.GetSchemaChildren();
			if (nodeSchemaChildrens != null)
			{
				foreach (XmlSchemaObject schemaObj in nodeSchemaChildrens)
				{
					XmlSchemaElement nodeSubSchema = (XmlSchemaElement)schemaObj;
					XmlSchemaSimpleType schSimpleType = nodeSubSchema.CheckSchemaSimpleType();
					var anch = docSchema != null ? docSchema.GetSchemaAttributeInternal(nodeSubSchema, "Lanlara:AnchorRef") : XmlSchemaElementUtils.GetSchemaAttribute(nodeSubSchema, "Lanlara:AnchorRef");
					if (schSimpleType == null && string.IsNullOrEmpty(anch))
					{
						if (IsRefsArray(nodeSubSchema, docSchema))
						{
							XmlSchemaElement refDictSubSchema = nodeSubSchema.GetDictionaryRecordSchema(docSchema);
							if (refDictSubSchema != null)
							{
								var parentDictSubSchema = refDictSubSchema.GetReferencedDictionary();
								if (!listForLoad.ContainsKey(nodeSubSchema))
									listForLoad.Add(nodeSubSchema, new Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>());
								if (!listForLoad[nodeSubSchema].ContainsKey(parentDictSubSchema))
									listForLoad[nodeSubSchema].Add(parentDictSubSchema, new Pair<List<CAnchor>, List<string>>(new List<CAnchor>(), null));
								// Three records that each have the same refs array add three
								// anchors to one list, so the batch loader is called once rather
								// than three times.
								listForLoad[nodeSubSchema][parentDictSubSchema].First.Add(parentAnc);
							}
						}
						else
						if (IsSubdictionary(nodeSubSchema, docSchema))
						{
							if (!listForLoad.ContainsKey(nodeSchema))
								listForLoad.Add(nodeSchema, new Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>());
							if (!listForLoad[nodeSchema].ContainsKey(nodeSubSchema))
							{
								var cols = nodeSubSchema.GetRecordColumns();
								// The column list is stored only when the group is first created,
								// since every record in the group uses the same sub-schema.
								listForLoad[nodeSchema].Add(nodeSubSchema, new Pair<List<CAnchor>, List<string>>(new List<CAnchor>(), cols[nodeSubSchema]));
							}
							listForLoad[nodeSchema][nodeSubSchema].First.Add(parentAnc);
						}
						else
						if (IsSubDictionaryNode(nodeSubSchema, docSchema))
						{
							var nodeSubSchemaParent = nodeSchema.GetSchemaParent();
							if (!listForLoad.ContainsKey(nodeSubSchemaParent))
								listForLoad.Add(nodeSubSchemaParent, new Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>());
							if (!listForLoad[nodeSubSchemaParent].ContainsKey(nodeSchema))
							{
								var cols = nodeSubSchema.GetRecordColumns();
								listForLoad[nodeSubSchemaParent].Add(nodeSchema, new Pair<List<CAnchor>, List<string>>(new List<CAnchor>(), cols[nodeSubSchema]));
							}
							listForLoad[nodeSubSchemaParent][nodeSchema].First.Add(parentAnc);
						}
						else
						if (IsComplexTypeForTable(nodeSubSchema, docSchema))
						{
							XmlSchemaObjectCollection nodeSubSchemaChildrens = nodeSubSchema.GetSchemaChildren();
							if (nodeSubSchemaChildrens != null)
							{
								// Nested complex types are walked with the same parent anchor, so
								// their lookups count toward the owning record.
								CreateNodeFromColumnsExHelper(parentAnc, nodeSubSchema, listForLoad);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Issues one batch call per schema group, using the anchor loader when the column list is
		/// null and the record loader otherwise, and merges the results into the prefetch
		/// dictionaries under each returned parent anchor. Loaded records whose dictionary has its
		/// own sub-tables then have their lookups collected for the next level.
		/// </summary>
		private void CreateNodeFromColumnsHelper2(
			Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>> listForLoad,
			Dictionary<XmlSchemaElement, List<XmlSchemaElement>> subDicts)
		{
			XmlDocumentCM docSchema = document.Schema != null ? document : null;

			var listForLoadStep2 = new Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, Pair<List<CAnchor>, List<string>>>>();
			foreach (var l in listForLoad)
			{
				foreach (var l2 in l.Value)
				{
					if (l2.Value.Second == null)
					{
						// The batch loaders are called without a null check; this path is reached
						// only from LoadInternal2, which its callers run only when both are set.
						var r = LoadNodesAnchorsLinkedBy2(l.Key.Name, l2.Value.First, l2.Key.Name);
						foreach (var r2 in r)
						{
							if (!resultLoadNodesAnchorsLinkedBy.ContainsKey(r2.Key))
								resultLoadNodesAnchorsLinkedBy.Add(r2.Key, new Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<CAnchor>>>());
							if (!resultLoadNodesAnchorsLinkedBy[r2.Key].ContainsKey(l.Key))
								resultLoadNodesAnchorsLinkedBy[r2.Key].Add(l.Key, new Dictionary<XmlSchemaElement, List<CAnchor>>());
							if (!resultLoadNodesAnchorsLinkedBy[r2.Key][l.Key].ContainsKey(l2.Key))
								resultLoadNodesAnchorsLinkedBy[r2.Key][l.Key].Add(l2.Key, new List<CAnchor>());
							// AddRange appends rather than replaces, so a parent anchor returned
							// by more than one call keeps the anchors from each.
							resultLoadNodesAnchorsLinkedBy[r2.Key][l.Key][l2.Key].AddRange(r2.Value);
						}
					}
					else
					{
						var r = LoadNodesLinkedBy2(l.Key.Name, l2.Value.First, l2.Key.Name, l2.Value.Second);
						foreach (var r2 in r)
						{
							if (!resultLoadNodesLinkedBy.ContainsKey(r2.Key))
								resultLoadNodesLinkedBy.Add(r2.Key, new Dictionary<XmlSchemaElement, Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>>());
							if (!resultLoadNodesLinkedBy[r2.Key].ContainsKey(l.Key))
								resultLoadNodesLinkedBy[r2.Key].Add(l.Key, new Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>());
							if (!resultLoadNodesLinkedBy[r2.Key][l.Key].ContainsKey(l2.Key))
								resultLoadNodesLinkedBy[r2.Key][l.Key].Add(l2.Key, new List<ConfigDBRecordBase>());
							resultLoadNodesLinkedBy[r2.Key][l.Key][l2.Key].AddRange(r2.Value);
						}
						foreach (var r2 in r)
						{
							foreach (var dbRec in r2.Value)
							{
								// The child schema element is found by the loaded record's
								// dictionary name and resolved to its dictionary record schema
								// before checking for sub-tables.
								var subDictSchemaRec = l.Key.GetSchemaChild(dbRec.dictionary);
								var subDictSchema = subDictSchemaRec.GetDictionaryRecordSchema(docSchema);
								if (subDicts.ContainsKey(subDictSchema))
									CreateNodeFromColumnsExHelper(dbRec.Id, subDictSchema, listForLoadStep2);
							}
						}
					}
				}
			}

			// The recursion ends at the first level where no loaded record has further sub-tables.
			if (listForLoadStep2.Count > 0)
				CreateNodeFromColumnsHelper2(listForLoadStep2, subDicts);
		}

		/// <summary>
		/// TryGetValue answers repeat calls cheaply; under parallel use GetOrAdd may run the check
		/// more than once for one key, but only one result is stored. The doc of the first call
		/// decides the stored value for each element.
		/// </summary>
		private bool IsSubdictionary(XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			bool res;
			if (schemaToIsSubDictionary.TryGetValue(nodeSchema, out res))
				return res;

			return schemaToIsSubDictionary.GetOrAdd(nodeSchema, e => XmlSchemaElementUtils.IsSubDictionary(nodeSchema, doc));
		}

		/// <summary>
		/// Memoized in the same way as IsSubdictionary, with its own dictionary.
		/// </summary>
		private bool IsRefsArray(XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			bool res;
			if (schemaToIsRefsArray.TryGetValue(nodeSchema, out res))
				return res;

			return schemaToIsRefsArray.GetOrAdd(nodeSchema, e => XmlSchemaElementUtils.IsRefsArray(nodeSchema, doc));
		}

		/// <summary>
		/// Memoized in the same way as IsSubdictionary, with its own dictionary.
		/// </summary>
		private bool IsSubDictionaryNode(XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			bool res;
			if (schemaToIsSubDictionaryNode.TryGetValue(nodeSchema, out res))
				return res;

			return schemaToIsSubDictionaryNode.GetOrAdd(nodeSchema, e => XmlSchemaElementUtils.IsSubDictionaryNode(nodeSchema, doc));
		}

		/// <summary>
		/// Memoized in the same way as IsSubdictionary, with its own dictionary.
		/// </summary>
		private bool IsComplexTypeForTable(XmlSchemaElement nodeSchema, XmlDocumentCM doc)
		{
			bool res;
			if (schemaToIsComplexTypeForTable.TryGetValue(nodeSchema, out res))
				return res;

			return schemaToIsComplexTypeForTable.GetOrAdd(nodeSchema, e => XmlSchemaElementUtils.IsComplexTypeForTable(nodeSchema, doc));
		}
	}
}
