/*
 * Reloads one dictionary record from the database, or the whole dictionary when the anchor is
 * empty, and replaces the old content in place. The new content is normalized and references into
 * and out of it are re-linked. It works only when the document is backed by a database; otherwise
 * it returns null. It saves the Modified and DoLockRecords properties, the enableEvents field and
 * the changed and removed anchor collections, turns off locking and events, and restores all of
 * them in finally, so the reload does not leave behind changes that look like edits. When the
 * document is in partial mode and the old record is a partial node, only the identity text is
 * refreshed.
 */
#region Imports
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Xml.XPath;
using Lanlara;
using Lanlara.LogRoute;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.ResourceLibrary;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.BZip2;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Data.Odbc;
using System.Security.Cryptography.X509Certificates;
#endregion

namespace Lanlara.Xml
{
	using Lanlara.DB;
	using System.IO.Compression;

	partial class XmlWithSchemaDocument
	{
		/// <summary>
		/// Перегружает запись словаря с указанным якорем.
		/// </summary>
		public XmlNodeCM ReloadNode(XmlNodeCM dictionary, CAnchor anc)
		{
			// Stays null when there is no database, when no row is found for the anchor, when the
			// row cannot be parsed, and in the partial-mode branch.
			XmlNodeCM newNode = null;

			if (isDataBase)
			{
				// The anchor collections are copied here because re-linking below adds and removes
				// anchors. The finally block puts these copies back.
				bool oldModified = this.Modified;
				bool oldDoLockRecords = this.DoLockRecords;
                //в процессе обработки генерируется много событий, связанных с удалением или изменением якорей, 
                //иногда это все легально, иногда нет.

                var currentChangedAnchors = new UniqueList<CAnchor>(this.changedAnchors);
                var currentRemovedAnchors = new UniqueList<CAnchor>(this.removedAnchors);
                var currentRemovedAnchorsDictionaries = new Dictionary<CAnchor, string>(this.removedAnchorsDictionaries);

                var enableEvents = this.enableEvents;
				this.DoLockRecords = false;
                this.enableEvents = false;
				try
				{
					XmlNodeCM oldNode = null;
					if (!anc.IsEmpty())
					{
						oldNode = GetDictionaryRecord(anc);
					}
					// A full reload runs unless partial mode is on and the old record is itself a
					// partial node.
					if (!IsPartialMode || !IsPartialNode(oldNode))
					{
						XmlSchemaElement dictionarySchema = GetSchemaElement(dictionary);
						XmlSchemaElement recordSchema = GetSchemaChildren(dictionarySchema)[0] as XmlSchemaElement;
						var recordColumns = GetRecordColumns(dictionarySchema);
						// The record is read with the column list of the dictionary element
						// itself.
						var record = database.LoadNode(dictionary.Name, anc, recordColumns[dictionarySchema]);
						if (record != null)
						{
							XmlNodeCM child = LoadXml(record, recordSchema, database);
							if (child != null)
							{
								newNode = child;

								CleanNodeInternal(newNode, recordSchema);
								// Records who refers to each anchor inside the old record before
								// it is replaced. The sets are copied because refsToAnchor changes
								// while the new content is processed.
								var allChangedAnchors = new Dictionary<CAnchor, HashSet<XmlNodeCM>>();
								UniqueList<CAnchor> listAnchors = GetAllAnchors(oldNode);
								foreach (CAnchor anchor in listAnchors)
								{
									HashSet<XmlNodeCM> refsToAnchorList;

									if (this.refsToAnchor.TryGetValue(anchor, out refsToAnchorList))
									{
										allChangedAnchors.Add(anchor, new HashSet<XmlNodeCM>(refsToAnchorList));
									}
								}

								if (!anc.IsEmpty())
								{
									// For each subdictionary of the old record that has its own
									// table, each anchored sub record in the newly loaded record
									// is read from that table and filled in.
									var subDictionariesWithTables = GetSubDictionariesWithDatabaseTables(oldNode);
									foreach (var subDictionary in subDictionariesWithTables)
									{
										var currentDict = GetNode(newNode, subDictionary.Name);
										foreach (XmlNodeCM subRecordNode in currentDict.ChildNodes)
										{
											CAnchor currentId = GetRecordAnchor(subRecordNode, true);
											if (!currentId.IsEmpty())
											{
												var subDictionarySchema = GetSchemaElement(subDictionary);
												var subRecordSchema = GetSchemaChildren(subDictionarySchema)[0] as XmlSchemaElement;
												var subRecordColumns = GetRecordColumns(subDictionarySchema);
												var subRecord = database.LoadNode(subDictionary.Name, currentId, subRecordColumns[subDictionarySchema]);
												if (subRecord != null)
												{
													XmlNodeCM childNode = LoadXml(subRecord, subRecordSchema, database);
													if (childNode != null)
													{
														XmlNodeCM newChildNode = childNode;

														// The loaded node is moved to this document before
														// its content is copied into the sub record node in
														// the new record.
														newChildNode.ChangeOwner(this.Xml);
														CopyContent(subRecordNode, newChildNode);
													}
												}
											}
										}
									}
								}
								else
								{
									//создав копию (с текущими связями)								
									var docClone = new XmlWithSchemaDocument(this.Schema, false, false, this.configManagerSecurityInstance, this.database)
									{
										ExpandAnchorRefs = false //чтобы не создавать огромное число якорей при экспандинге ссылок
									};

									//достаем словарь из копии
									var dictClone = GetDictionary(docClone.Xml, dictionary.Name);
									// With an empty anchor, the whole dictionary is loaded into a
									// separate document with the same schema, security settings
									// and database. Anchor-ref expansion is turned off there.
									docClone.LoadDictionaryFromDB(dictClone, null, null, null, 0, 0, true, true, docClone.DictionarySort, false);
									//и переносим в текущий документ								
									newNode = document.ImportNode(dictClone, true);
									oldNode = dictionary;
								}

								//затем нормализуем его
								{
									var schItemWithFlag = GetSchemaElement(oldNode);
									var storeFilesFlag = CheckSchemaFlagsAttribute(this.Schema, StoreFilesOnDiskFlag);
									var doNotCheckFilesInDatabaseFlag = CheckSchemaFlagsAttribute(this.Schema, DoNotCheckFilesInDatabase);

									// The file check is skipped (null) when the schema sets the
									// flag for storing files on disk or the flag for not checking
									// files in the database.
									var updNodesFilesInDatabase = (storeFilesFlag || doNotCheckFilesInDatabaseFlag) ? null : new Dictionary<string, Pair<bool?, List<XmlNodeCM>>>();
									var schemaChildrenDictionary = GetSchemaChildrenDictionaryInternal(schItemWithFlag);
									// Normalization and the file check run only when the schema
									// element has child definitions.
									if (schemaChildrenDictionary.Count > 0)
									{
										NormalizeNodeHelper(newNode, schemaChildrenDictionary, updNodesFilesInDatabase);
										CheckNodesWithFilesInDatabase(updNodesFilesInDatabase, database);
									}
								}

								AssignTempAnchors(newNode);
								//добавим новый документ на место старого
								if (oldNode != null && oldNode.ParentNode != null)
								{//удаляем старые детей							
									// The old node stays in its place in the tree; only its
									// children are replaced with the new content.
									RemoveAllChildrenRecursively(oldNode);
									CopyContent(oldNode, newNode);

									//вытащим ссылочные элементы текущего нода целиком,
									//т.к. ссылка теоретически может быть переопределена в новом
									Dictionary<XmlNodeCM, UniqueList<CAnchor>> refNodesAnchors = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
									// Collects every anchor that nodes in the refreshed content
									// refer to. Targets missing from the document are loaded with
									// only what is required. Targets present only as partial nodes
									// are loaded in full with their references.
									GetAnchorsReferencedFrom(oldNode, refNodesAnchors);
									foreach (XmlNodeCM elementNode in refNodesAnchors.Keys)
									{
										foreach (CAnchor anchor in refNodesAnchors[elementNode])
										{
											if (!this.document.anchorsToNodes.ContainsKey(anchor))
												LoadRequiredOnlyReferencedNodes(elementNode, new List<CAnchor>() { anchor }, new Dictionary<XmlNodeCM, UniqueList<CAnchor>>());
											else
												if (IsPartialNode(this.document.anchorsToNodes[anchor]))
												{
													var linkedNode = document.anchorsToNodes[anchor];
													LoadNodeAndReferenced(elementNode, ref linkedNode);
												}
										}
									}


									// Numbering, external editing values, anchor processing, child
									// ordering and enumerations, anchor references, linked nodes
									// and identity linking are then applied to the refreshed node,
									// in this order.
									NumberNodes(oldNode);
									this.ProcessExternalEditingValues(oldNode, true);
									ProcessAnchors(oldNode, new List<XmlNodeCM>(), false);
									this.ReorderChildNodesAndProcessEnumerations(oldNode, GetSchemaChildren(GetSchemaElement(oldNode)));
									ProcessAnchorReferencesInXmlImpl(oldNode, true);
									ChangeLinkedNodes(oldNode);
									LinkNodesWithAnchorIdentity(oldNode, true);
								}

								HashSet<XmlNodeCM> previousRefsToOldAnchor;

								// Each node that referred to the reloaded anchor has its old
								// reference cleared. The same-named immediate child of its parent
								// is then pointed at the refreshed node.
								if (this.refsToAnchor.TryGetValue(anc, out previousRefsToOldAnchor))
								{ //ссылки на дерево нового документа будут из дерева старого документа, исправим их
									var prevRefsList = new List<XmlNodeCM>(previousRefsToOldAnchor);
									foreach (XmlNodeCM oldLink in prevRefsList)
									{
										var parentOfOldLink = oldLink.ParentNode;
										if (parentOfOldLink != null)
										{
											ChangeReference(oldLink, null); //удалим старую ссылку
											var immediateChild = GetImmediateChildByName(parentOfOldLink, oldLink.Name);
											ChangeReference(immediateChild, oldNode);
										}
									}
								}

								// Anchors are collected again from the refreshed content. Every
								// earlier referrer that is still in the tree loses its temporary
								// AnchorRef attribute and is pointed at the node now holding that
								// anchor.
								listAnchors = GetAllAnchors(oldNode);

								foreach (CAnchor anchor in listAnchors)
								{
									if (allChangedAnchors.ContainsKey(anchor))
									{
										foreach (var referringNode in allChangedAnchors[anchor])
										{
											var parentNode = referringNode.ParentNode;

											if (parentNode != null)
											{
												XmlNodeCM linkedNode = FindAnchor(oldNode, anchor);

												//убираем временный якорь
												RemoveXmlAttribute(referringNode, SchemeAttributes.GetShortName("Lanlara:AnchorRef"));

												ChangeReference(referringNode, linkedNode);
											}
										}
									}
								}
							}
						}
					}
					else
					{
                        //Update the identity node as it may be different
                        var identity = database.GetRecordIdentity(dictionary.Name, anc, out var creationDate, out var recordVersion);

                        // Only the identity text is refreshed here, and only when the database
                        // returns an identity and the old node has an identity node.
                        if(identity != null)
                        { 
						    var identityNode = GetIdentityNode(oldNode, GetSchemaElement(oldNode), false);

                            if (identityNode != null)
                            {
                                this.SetInnerText(identityNode, identity, true, true);
                            }    
                        }
					}
				}
				finally
				{
                    // Whatever was added to the anchor collections during the reload is discarded
                    // in favor of the saved copies.
                    changedAnchors.Clear();
                    this.removedAnchors.Clear();
                    changedAnchors.AddRange(currentChangedAnchors);
                    this.removedAnchors.AddRange(currentRemovedAnchors);
                    this.removedAnchorsDictionaries = new Dictionary<CAnchor, string>(currentRemovedAnchorsDictionaries);

                    // These flags are restored even when an exception escapes; it then propagates
                    // to the caller, because this method does not catch it.
                    this.Modified = oldModified;
					this.DoLockRecords = oldDoLockRecords;
                    this.enableEvents = enableEvents;
                }
			}

			return newNode;
		}
	}
}
