/*
 * Holds helper types of XmlWithSchemaDocument: methods that raise its events, a debug statistics
 * dump, a loader that turns database records into nodes, search and sort helpers, and the enums
 * and small result classes used by the rest of the class. Each Fire method calls its handler
 * inside a try block and logs any exception, so a failing subscriber does not reach the caller.
 * The node events are also gated by enableEvents, while the saving, saved and modified events are
 * not. The loader parses records either in parallel or in sequence, but it returns nodes in record
 * order by keying each result on its source index.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections;
using Lanlara.DB;
using Lanlara.LogRoute;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml.Schema;
using Lanlara.Xml.UI;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        #region EventObjects
        /// <summary>
        /// Fire OnNodeFreePartialLoaded event
        /// </summary>
        /// <param name="node">Partial-Full loaded node.</param>
        protected void FireNodeFreePartialLoaded(XmlNodeCM node)
        {
            try
            {
                // Node events are suppressed while enableEvents is false as well as when nothing
                // is subscribed.
                if (this.enableEvents && (nodeFreePartialLoaded != null))
                {
                    nodeFreePartialLoaded(node);
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
        }
        /// <summary>
        /// Firing NodeUndoing event
        /// </summary>
        /// <param name="node">Node being undone.</param>
        /// <param name="undoInfo">Undo information.</param>
        /// <returns>If event was cancelled
        /// then <c>false</c> is returned, otherwise <c>true</c>.</returns>
        protected bool FireNodeUndoing(XmlNodeCM node, UndoInformation undoInfo)
        {
            try
            {
                if (this.enableEvents && (nodeUndoing != null))
                {
                    NodeUndoingHandlerArgs args = new NodeUndoingHandlerArgs();
                    args.Info = undoInfo;
                    args.Node = node;
                    // A handler sets Cancel to veto the undo; if a handler throws, the exception
                    // is logged and the method still returns true, so the undo goes ahead.
                    nodeUndoing(args);
                    if (args.Cancel)
                        return false;
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
            return true;
        }
        /// <summary>
        /// Firing NodeUndo event
        /// </summary>
        /// <param name="node">Node being undone.</param>
        protected void FireNodeUndo(XmlNodeCM node)
        {
            try
            {
                if (this.enableEvents && (nodeUndo != null))
                {
                    nodeUndo(node);
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
        }
        /// <summary>
        /// Firing NodeLocked event
        /// </summary>
        /// <param name="node">Locked node.</param>
        protected void FireNodeLocked(XmlNodeCM node)
        {
            try
            {
                if (this.enableEvents && (nodeLocked != null))
                {
                    nodeLocked(node);
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
        }
        /// <summary>
        /// Firing NodeUnlocked event
        /// </summary>
        /// <param name="node">Unlocked node.</param>
        /// <param name="unlockAll">Reference counter is zeroed</param>
        protected void FireNodeUnlocked(XmlNodeCM node, bool unlockAll)
        {
            try
            {
                if (this.enableEvents && (nodeUnlocked != null))
                {
                    // UnlockAll tells subscribers whether the lock reference counter was zeroed
                    // instead of being decreased.
                    NodeUnlockedHandlerArgs args = new NodeUnlockedHandlerArgs { Node = node, UnlockAll = unlockAll };
                    nodeUnlocked(args);
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
        }
        // <summary>
        // Fire DocumentSaving event
        // </summary>
        // <returns>If event was cancelled then <c>false</c> is returned, otherwise <c>true</c>.</returns>
        protected bool FireDocumentSaving(string fileName, out string newFileName)
        {
            // Assigned before the try, so callers get the original name when there is no handler,
            // when a handler throws, or when the save is cancelled.
            newFileName = fileName;
            try
            {
                // Unlike the node events, saving and saved are raised whatever the value of
                // enableEvents.
                if (this.saving != null)
                {
                    DocumentSavingHandlerArgs args = new DocumentSavingHandlerArgs { FileName = fileName };
                    saving(args);
                    if (args.Cancel)
                        return false;
                    // A handler may redirect the save by changing FileName; the new name is taken
                    // only when the save was not cancelled.
                    newFileName = args.FileName;
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
            return true;
        }
        // <summary>
        // Fire DocumentSaved event
        // </summary>
        protected void FireDocumentSaved(string fileName, List<CAnchor> savedRecords)
        {
            try
            {
                if (this.saved != null)
                {
                    DocumentSavedHandlerArgs args = new DocumentSavedHandlerArgs { FileName = fileName, records = savedRecords };
                    saved(args);
                }

            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
        }
        // <summary>
        // Fire ModifiedChanged event
        // </summary>
        // <param name="oldValue">Previous <see cref="Modified"/> property value.</param>
        // <param name="newValue">Current <see cref="Modified"/> property value.</param>
        protected void FireModifiedChanged(bool oldValue, bool newValue)
        {
            try
            {
                if (this.modifiedChanged != null)
                {
                    // Handlers receive both the previous and the current Modified value.
                    modifiedChanged(oldValue, newValue);
                }
            }
            catch (Exception exc)
            {
                LogRoute.Log.Write(exc);
            }
        }
        #endregion
        #region Statistic

		/// <summary>
		/// Gathers counts of nodes, attributes and the document's bookkeeping collections and
		/// writes them to the log at debug level; the counters are recomputed on each print.
		/// </summary>
		private class XmlWithSchemaDocumentStatistic
		{
			private readonly XmlWithSchemaDocument document;
			private int refsToAnchorCount;
			private int linksToNodeCount;
			private int createdByAnchorIdentityCount;
			private int elementNodesCount;
			private int notElementNodesCount;
			private int attributesCount;
			private int schemaToAttributesTotal;
			private int schemaToChildrenTotal;
			public XmlWithSchemaDocumentStatistic(XmlWithSchemaDocument doc)
			{
				this.document = doc;
			}
			public void PrintDocumentStatistic()
			{
				this.FillStatistic();
				// The format has 21 slots. Slots 3, 17 and 18 get a literal 0, slot 15 takes the
				// First part of the schema-to-attributes count, and slot 16 takes the Second part
				// collected by FillStatistic.
				string data = string.Format("info:\n total element nodes:\t\t\t\t{0}\n total non element nodes:\t\t\t{1}\n total attributes:\t\t\t\t\t{2}\n nodesToSchema:\t\t\t\t\t{3}\n document.anchorsToNodes:\t\t\t{4}\n refsToAnchor:\t\t\t\t\t\t{5}\n linksToNode:\t\t\t\t\t\t{6}\n createdByAnchorIdentity:\t\t\t{7}\n changedAnchors:\t\t\t\t\t{8}\n fixChangedAnchors:\t\t\t\t{9}\n removedAnchors:\t\t\t\t\t{10}\n removedAnchorsDictionaries:\t\t{11}\n undoValues:\t\t\t\t\t\t{12}\n partialFullLoadedNodes:\t\t\t{13}\n allPartialFullLoadedNodes:\t\t{14}\n schemaToAttributes:\t\t\t\t{15}\n schemaToAttributes (total):\t\t{16}\n tempAnchorsToNodes:\t\t\t\t{17}\n stopProcessAnchorReferencesNodes:\t{18}\n schemaToChildren (total):\t\t\t{19}\n lockedNodes:\t\t\t\t\t\t{20}", new object[]{
																																																																			   this.elementNodesCount, 
																																																																			   this.notElementNodesCount, 
																																																																			   this.attributesCount, 
																																																																			   0, 
																																																																			   this.document.document.anchorsToNodes.Count, 
																																																																			   this.refsToAnchorCount, 
																																																																			   this.linksToNodeCount, 
																																																																			   this.createdByAnchorIdentityCount, 
																																																																			   this.document.changedAnchors.Count, 
																																																																			   this.document.fixChangedAnchors.Count, 
																																																																			   this.document.removedAnchors.Count, 
																																																																			   this.document.removedAnchorsDictionaries.Count, 
																																																																			   this.document.undoValues.Count, 
																																																																			   this.document.partialFullLoadedNodes.Count, 
																																																																			   this.document.allPartialFullLoadedNodes.Count, 
																																																																			   this.document.document.GetSchemaToAttributesCount().First, 
																																																																			   this.schemaToAttributesTotal, 
																																																																			   0, 
																																																																			   0, 
																																																																			   this.schemaToChildrenTotal, 
																																																																			   this.document.lockedNodes.Count
																																																																		});
				// Logged under the runtime type name of the owning document.
				LogRoute.Log.Write(this.document.GetType().Name, data, LogRoute.Log.LogLevel.Debug);
			}
			private void FillStatistic()
			{
				// Each counter is reset before summing, so repeated prints do not accumulate. The
				// sums count set members, not keys: two anchors referenced by 3 and 1 nodes give
				// 4.
				this.refsToAnchorCount = 0;
				foreach (KeyValuePair<CAnchor, HashSet<XmlNodeCM>> anchorRefs in this.document.refsToAnchor)
				{
					this.refsToAnchorCount += anchorRefs.Value.Count;
				}
				this.linksToNodeCount = 0;
				foreach (KeyValuePair<XmlSchemaElement, HashSet<XmlNodeCM>> schemaLinks in this.document.linksToNode)
				{
					this.linksToNodeCount += schemaLinks.Value.Count;
				}
				this.createdByAnchorIdentityCount = 0;
				foreach (KeyValuePair<CAnchor, UniqueList<CAnchor>> createdAnchors in this.document.createdByAnchorIdentityAnchor)
				{
					this.createdByAnchorIdentityCount += createdAnchors.Value.Count;
				}
				this.schemaToAttributesTotal = this.document.document.GetSchemaToAttributesCount().Second;
				this.schemaToChildrenTotal = this.document.document.GetSchemaToChildrenCount().Second;
				this.elementNodesCount = 0;
				this.notElementNodesCount = 0;
				this.attributesCount = 0;
				// Counting starts at the root element, so document-level nodes outside it are not
				// counted.
				this.CalculateNodesCount(this.document.Xml.DocumentElement);
			}
			private void CalculateNodesCount(XmlNodeCM node)
			{
				// Counts this node and its attributes, then walks its children through sibling
				// links.
				if (node.NodeType == XmlNodeType.Element)
				{
					this.elementNodesCount++;
				}
				else
				{
					this.notElementNodesCount++;
				}
				this.attributesCount += (node.HasAttributes ? node.Attributes.Count : 0);
				for (XmlNodeCM firstChild = node.FirstChild; firstChild != null; firstChild = firstChild.NextSibling)
				{
					// Children that have their own children are counted by the recursive call, and
					// leaf children are counted here. Attributes are not part of the child chain,
					// so both paths add them through Attributes.Count.
					if (firstChild.HasChildNodes)
					{
						this.CalculateNodesCount(firstChild);
					}
					else
					{
						if (firstChild.NodeType == XmlNodeType.Element)
						{
							this.elementNodesCount++;
						}
						else
						{
							this.notElementNodesCount++;
						}
						this.attributesCount += (firstChild.HasAttributes ? firstChild.Attributes.Count : 0);
					}
				}
			}
		}
        #endregion

		/// <summary>
		/// Parses database records into document nodes, cleans each one against a schema element
		/// and marks favourites, either on several threads or on one.
		/// </summary>
		private class LoadXmlInternalWrapper
		{
			private readonly XmlDocumentCM document;
			private readonly List<ConfigDBRecord> records;
			private readonly XmlSchemaElement newNodeSchema;
			/// <summary>
			/// Results are keyed by each record's position in the list; the dictionary is
			/// concurrent because parallel iterations write to it at the same time.
			/// </summary>
			private readonly ConcurrentDictionary<long, XmlNodeCM> parallelLoadXml = new ConcurrentDictionary<long, XmlNodeCM>();
			public LoadXmlInternalWrapper(XmlDocumentCM document, List<ConfigDBRecord> records, XmlSchemaElement newNodeSchema)
			{
				this.document = document;
				this.records = records;
				this.newNodeSchema = newNodeSchema;
			}
			public List<XmlNodeCM> Load(bool isParallel = true)
			{
				List<XmlNodeCM> list = new List<XmlNodeCM>();
				this.parallelLoadXml.Clear();
				if (isParallel)
				{
					// This Parallel.ForEach overload passes each record's source index, and
					// LoadXmlInternal uses that index as the result key.
					Parallel.ForEach<ConfigDBRecord>(this.records, new Action<ConfigDBRecord, ParallelLoopState, long>(this.LoadXmlInternal));
				}
				else
				{
					int index = 0;
					foreach (ConfigDBRecord current in this.records)
					{
						// The sequential path passes no loop state and a running index, which
						// gives the same keys as the parallel path.
						this.LoadXmlInternal(current, null, index++);
					}
				}
				// Reading keys 0 to Count-1 restores record order, whatever order the threads
				// finished in. Every record writes one entry, null ones included, so the keys have
				// no gaps. Example: three records give keys 0, 1 and 2 and a three-node list.
				for (int i = 0; i < this.parallelLoadXml.Count; i++)
				{
					XmlNodeCM item = this.parallelLoadXml[i];
					list.Add(item);
				}
				return list;
			}
			private void LoadXmlInternal(ConfigDBRecord rec, ParallelLoopState state, long index)
			{
				// A null record, or a null result from ReadNodeFromXml, leaves a null entry at its
				// index so that later positions stay aligned.
				XmlNodeCM record = (rec != null) ? CreateXmlNodeCMWrapper.ReadNodeFromXml(this.document, rec.xml, CAnchor.Empty()) : null;
				if (record != null)
				{
					XmlWithSchemaDocument.CleanNode(record, this.newNodeSchema);
					if (rec.favorite)
					{
						// Favourite records are flagged on the node itself with
						// FavoriteNode="true".
						XmlWithSchemaDocument.AddXmlAttribute(record, "FavoriteNode", "true");
					}
				}
				this.parallelLoadXml[index] = record;
			}
		}
        #region DocumentSortOptions

		/// <summary>
		/// Keeps the state of a find operation between calls: where it started, where it is now,
		/// the text sought with its FindMode flags, and the page and dictionary being searched.
		/// </summary>
		public class SearchContext
		{
			public XmlNodeCM startFindNode;
			public XmlNodeCM currentNode;
			public string findingText;
			public XmlWithSchemaDocument.FindMode findMode;
			public bool wasQuestionAboutNextPage;
			public string startDictionary;
			public int startingPage;
			public string currentDictionary;
			public void Clear()
			{
				// Only the current position is reset; the start node, text, mode and page settings
				// are kept for the next search.
				this.currentNode = null;
			}
			/// <summary>
			/// Returns the next node in document order that lies outside node: its next sibling, or
			/// else the next sibling of the nearest ancestor that has one, or null at the end of
			/// the tree. Example: for C, the last child of B, where B is followed by D, the result
			/// is D.
			/// </summary>
			public XmlNodeCM GetNextSiblingOrParent(XmlNodeCM node)
			{
				if (node == null)
				{
					return null;
				}
				XmlNodeCM xmlNodeCM = node.NextSibling;
				while (xmlNodeCM == null)
				{
					node = node.ParentNode;
					if (node == null)
					{
						break;
					}
					xmlNodeCM = node.NextSibling;
				}
				return xmlNodeCM;
			}
		}
		/// <summary>
		/// Orders record nodes by their record anchors for the ascending and descending sort types;
		/// any other sort type treats all nodes as equal.
		/// </summary>
		private class DictionarySorter : IComparer<XmlNodeCM>
		{
			private readonly DictionarySortType sortType;
			public DictionarySorter(DictionarySortType sortType)
			{
				this.sortType = sortType;
			}
			public int Compare(XmlNodeCM x, XmlNodeCM y)
			{
				switch (this.sortType)
				{
				case DictionarySortType.SortByIdAsc:
					// Ascending puts null nodes first, and two nulls compare equal.
					if (x == null && y == null)
					{
						return 0;
					}
					if (x == null)
					{
						return -1;
					}
					if (y == null)
					{
						return 1;
					}
					return CAnchor.Compare(x.GetRecordAnchor(), y.GetRecordAnchor());
				case DictionarySortType.SortByIdDesc:
					if (x == null && y == null)
					{
						return 0;
					}
					// Descending puts nulls last and negates the anchor comparison, which reverses
					// the ascending order.
					if (x == null)
					{
						return 1;
					}
					if (y == null)
					{
						return -1;
					}
					return -CAnchor.Compare(x.GetRecordAnchor(), y.GetRecordAnchor());
				default:
					return 0;
				}
			}
		}
        #endregion

		#region enums
		/// <summary>
		/// Bit values combine with |, e.g. FindInNodes | FindNoCase = 9, and a test with &amp;
		/// picks out each part; FindNone means that no flag is set.
		/// </summary>
		[Flags]
		public enum FindMode
		{
			FindNone = 0,
			FindInNodes = 1,
			FindInAnnotations = 2,
			FindPart = 4,
			FindNoCase = 8,
			FindInOtherPages = 32,
			FindInNames = 64,
			FindInOtherDictionaries = 128,
			FindSilent = 256
		}
		/// <summary>
		/// Implicit values: Overwrite 0, LeaveExists 1, Cancel 2.
		/// </summary>
		protected enum ImportCollisionResolve : int
		{
			Overwrite,
			LeaveExists,
			Cancel
		}
		/// <summary>
		/// Pairs a SaveErrorEnum code with a message text.
		/// </summary>
		public class SaveErrorType
		{
			public XmlWithSchemaDocument.SaveErrorEnum Error;
			public string Message;
		}
		public enum ImportExportResult : int
		{
			OK,
			Error,
			CancelledByUser
		}
		public enum SaveErrorEnum : int
		{
			/// <summary>
			/// Values after the explicit -1 count up from it: Error 0, OK 1, DontSave 2,
			/// NothingToSave 3, PartialSaved 4, ValidationError 5.
			/// </summary>
			ErrorDuplicateRecord = -1,
			Error,
			OK,
			DontSave,
			NothingToSave,
			PartialSaved,
			ValidationError
		}
		/// <summary>
		/// Holds one parameter's name with its old and new value; the fields are readonly and set
		/// only by the constructor.
		/// </summary>
		public class DifferenceParameterInfo
		{
			public readonly string Name;
			public readonly string OldValue;
			public readonly string NewValue;
			public DifferenceParameterInfo(string name, string oldValue, string newValue)
			{
				this.Name = name;
				this.OldValue = oldValue;
				this.NewValue = newValue;
			}
		}
		#endregion
		private delegate void PropagateRecordModificationDelegate(XmlNodeCM node);

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, such as Arabic-Indic digits, not only
        /// '0' to '9'.
        /// </summary>
        private static bool isDigit(char c)
        {
            return char.IsDigit(c);
        }
    }
}
