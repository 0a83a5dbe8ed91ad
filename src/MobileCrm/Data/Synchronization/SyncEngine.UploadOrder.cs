using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Provides client side synchronization of data between Mobile Business and the WebService of Microsoft CRM.
	/// </summary>
	public partial class SyncEngine
	{
		private partial class SyncUploader
		{
			#region Determining order of entities for upload

			/// <summary>
			/// Orders entity types for upload so that the targets of references between changed
			/// records are uploaded before the records that point at them.
			/// </summary>
			private class EntityUploadOrderAlgorithm
			{
				/// <summary>
				/// Get List of RefEntity, that are candidates to upload.
				/// RefEntity is Dictionary of ReferenceName vs. ReferenceValues, extended with EntityMetadata
				/// </summary>
				/// <param name="db"></param>
				private static List<RefEntity> GetRefChanges(IDatabase db)
				{
					List<RefEntity> entities = new List<RefEntity>();
					// Type 2 rows are inserts and every other type is handled as an update; bitmap
					// holds either a parent id for inserts or a per-property change mask for
					// updates.
					using (var cursor = db.ExecuteReader("SELECT id, entityname, type, bitmap FROM rs_changelog"))
					{
						while (cursor.Read())
						{
							var type = cursor.GetInt32(2);

							var id = cursor.GetGuid(0);
							var entityName = cursor.GetString(1);
							
							// Excluded entity names are dropped here and again in Execute, so they
							// never enter the upload order.
							if (ExcludedEntityNames.Contains(entityName)) continue;
							
							var bitmap = cursor.IsDBNull(3) ? null : (byte[])cursor.GetValue(3);

							// get list of fields and referenced entities
							RefEntity refEntity = null;
							var meta = Metadata.Entities[entityName];

							if (type == 2) // Insert
							{
								// use only parent entity
								refEntity = new RefEntity(meta, id);
								if (bitmap != null) // N:1
								{
									// correction for N:M - entityname is combination of referenced entities
									string parentEntityName = Metadata.GetEntityParent(entityName, false);
									if (parentEntityName != null)
									{
										// For an insert the bitmap is read as the 16 bytes of the
										// parent record id, not as a change mask.
										var parentId = new Guid(bitmap); // calculate value from bitmap
										var parentLookupName = Metadata.GetEntityParentLookupName(entityName, parentEntityName);
										refEntity[parentLookupName] = new Reference(parentId, parentEntityName);
									}
								}
							}
							else // Update
							{
								// Both are loaded lazily, at most once per changelog row, and only
								// when a reference or party list property needs them.
								List<MobileCrm.Data.ActivityParty> parties = null;
								IDataReader localRecord = null;

								try
								{
									int parPropIndex = -1;
									var parentEntityName = Metadata.GetEntityParent(meta.Name, false);
									if (parentEntityName != null)
									{
										var parentLookupName = Metadata.GetEntityParentLookupName(meta.Name, parentEntityName);
										parPropIndex = meta.IndexOf(parentLookupName);
									}

									var propIndex = -1;
									foreach (var prop in meta.Properties)
									{
										propIndex++;
										if (prop.IsLocalOnly) continue;
										// Bit propIndex%8 of byte propIndex/8 marks a changed
										// property; property 10 is bit 2 of byte 1. The parent
										// lookup is always taken, and a null bitmap takes every
										// property.
										if (propIndex == parPropIndex || bitmap == null || (bitmap[propIndex / 8] & (1 << (propIndex % 8))) != 0)
										{
											object value = null;

											if (prop.IsReference)
											{
												if (localRecord == null)
												{
													localRecord = db.ExecuteReader("SELECT * FROM [" + entityName + "] WHERE [" + meta.PrimaryKeyName + "]=?", id);
													localRecord.Read();
												}

												var refid = localRecord.GetValue(localRecord.GetOrdinal(prop.Name));
												if (refid != DBNull.Value)
												{
													var logicalNameIndex = localRecord.GetOrdinal(Reference.GetLogicalNameColumn(prop.Name));
													var logicalName = localRecord.GetValue(logicalNameIndex) as string;
													// A reference without a logical name is dropped,
													// because the target entity type cannot be known.
													if (!String.IsNullOrEmpty(logicalName))
														value = new Reference((Guid)refid, logicalName);
												}
											}
											else if (prop.Type == CrmType.PartyList)
											{
												if (parties == null)
													parties = ActivityParty.Load(db, id, true);
												var partyList = new ActivityPartyList(parties, prop);
												if (partyList.Count > 0)
													value = partyList;
											}

											if (value != null)
											{
												// The RefEntity is only created once some reference
												// value is found, so updates that change no
												// references add nothing.
												if (refEntity == null) refEntity = new RefEntity(meta, id);
												// use property name as unique ID
												refEntity[prop.Name] = value; //fill dictionary
											}
										}
									}
								}
								finally
								{
									if (localRecord != null) localRecord.Dispose();
								}
							}
							if (refEntity != null)
								entities.Add(refEntity);
						}
					}
					return entities;
				}

				/// <summary>
				/// Determine correct order of entities for upload
				/// </summary>
				public static List<MetaEntity> Execute(IDatabase db, SESetup.UploadOrderSetup customOrder)
				{
					var t = Environment.TickCount;

					var entities = GetRefChanges(db);
					// The reference graph gives the order of referenced types; types that are
					// changed but take part in no relation are appended after it.
					var uploadOrder = Execute(GetRefRelations(entities));

					foreach (var entity in entities)
					{
						var meta = entity.Meta;
						if (!uploadOrder.Contains(meta) && !ExcludedEntityNames.Contains(meta.Name))
							uploadOrder.Add(meta);
					}

					int cntNotReferenced = 0;
					using (var cursor = db.ExecuteReader("SELECT DISTINCT entityname FROM rs_changelog"))
					{
						while (cursor.Read())
						{
							string entityName = cursor.GetString(0);
							MetaEntity meta = Metadata.Entities[entityName];
							if (!uploadOrder.Contains(meta) && !ExcludedEntityNames.Contains(entityName))
							{ //if not already in referncing order add as last
								// Types that appear only in the changelog are put at the front,
								// ahead of the ordered types.
								uploadOrder.Insert(0, meta);
								cntNotReferenced++;
							}
						}
					}
					// These two types are pushed to the end before any custom order is applied,
					// which may still move them.
					SESetup.UploadOrderSetup.MoveToTheEnd(uploadOrder, "businessprocessflowinstance");
					SESetup.UploadOrderSetup.MoveToTheEnd(uploadOrder, "renvaren_mobileaudit");

					if (customOrder != null)
						customOrder.Sort(uploadOrder);
					return uploadOrder;
				}

				private class RefRelation
				{
					public string waiter;
					public string target;
					public bool isRequired;
					public int cardinality;
				}

				private class RefEntity : Dictionary<string, object>
				{
					public RefEntity(MetaEntity meta, Guid id)
					{
						this.Meta = meta;
						Id = id;
					}

					public MetaEntity Meta { get; private set; }

					public Guid Id { get; private set; }

					public string EntityName { get { return Meta.Name; } }
				}

				/// <summary>
				/// Determine correct order of entities for upload
				/// </summary>
				private static List<MetaEntity> Execute(List<RefRelation> relations)
				{
					List<MetaEntity> entities = new List<MetaEntity>();
					List<string> circularDeps = new List<string>();
					//detect/remove circular references
					while (relations.Count > 0)
					{
						int startCount = relations.Count;

						HashSet<string> waiters = new HashSet<string>();
						HashSet<string> targets = new HashSet<string>();

						bool orderUpdated;
						//repete while any relation is defined
						do
						{
							waiters.Clear();
							targets.Clear();
							foreach (RefRelation rel in relations)
							{
								waiters.Add(rel.waiter);
								targets.Add(rel.target);
							}

							//add any relation with no required waiters as last
							orderUpdated = false;
							foreach (string target in targets)
							{
								//relation is leaf
								if (!waiters.Contains(target))
								{
									orderUpdated = true;
									// Removing every relation that points at a leaf can turn other
									// targets into leaves in the next pass.
									relations.RemoveAll(r => r.target == target);
									entities.Add(Metadata.Entities[target]);
								}
							}
							//repeat until order can be updated
						} while (orderUpdated && relations.Count > 0);

						if (relations.Count == 0)
							break;

						//detect circular references
						waiters.ExceptWith(targets);
						if (waiters.Count > 0)
						{
							relations.RemoveAll(r => waiters.Contains(r.waiter));
						}
						//there is no cycle produce any circular-waiters as last entities. Since these waits are requirements it might fail on other entities
						circularDeps.AddRange(waiters);
						// If no relation was removed in this round, the rest forms a cycle, so the
						// loop stops here instead of spinning.
						if (relations.Count == startCount)
							break;
					}

					// if there are some relations left, there is a cycle in relations
					// go through required relations and append to uploadOrder - prefer less referenced entities
					if (relations.Count > 0)
					{
						Dictionary<string, int> numReferences = new Dictionary<string, int>();

						// order entities according to number of references
						foreach (RefRelation rel in relations)
						{
							string target = rel.target;
							// Required relations weigh three times their count: 2 required
							// references give 6, and 2 optional ones give 2. Heavier targets are
							// uploaded first.
							int cnt = rel.isRequired ? 3 * rel.cardinality : rel.cardinality;
							// count required relations 3x
							if (numReferences.ContainsKey(target))
								numReferences[target] += cnt;
							else
								numReferences[target] = cnt;
						}
						foreach (var target in numReferences.OrderBy(key => -key.Value)) // foreach target add to uploadOrder
							entities.Add(Metadata.Entities[target.Key]);
					}

					//cricular entities as last, to prevent waiting						
					for (int i = circularDeps.Count - 1; i >= 0; i--)
					{
						entities.Add(Metadata.Entities[circularDeps[i]]);
					}

					return entities;
				}
				/// <summary>
				/// Create list of dependencies between entities only for changed entity ids
				/// </summary>
				private static List<RefRelation> GetRefRelations(List<RefEntity> entities)
				{
					HashSet<Guid> changedIds = new HashSet<Guid>();
					foreach (RefEntity entity in entities)
						changedIds.Add(entity.Id);

					var relations = new List<RefRelation>();
					foreach (RefEntity entity in entities)
					{
						var refEntity = entity;
						foreach (KeyValuePair<string, object> prop in refEntity)
						{
							var propValue = prop.Value;
							var propName = prop.Key;
							var prMeta = refEntity.Meta[propName];
							var required = prMeta.Required == CrmLevel.ApplicationRequired ||
								prMeta.Required == CrmLevel.SystemRequired;

							if (propValue is IReference)
								ProcessReference(refEntity, (IReference)propValue, required, changedIds, relations);
							else if (propValue is IList<IReference>)
								foreach (IReference refer in (IList<IReference>)propValue)
									ProcessReference(refEntity, refer, required, changedIds, relations);
						}
					}
					return relations;
				}

				private static void ProcessReference(RefEntity entity, IReference reference, bool required, HashSet<Guid> changedIds, List<RefRelation> relations)
				{
					// Self-references are ignored, because they create no ordering between types.
					if (entity.EntityName == reference.EntityName)
						return;
					if (!changedIds.Contains(reference.Id))
						return; //target entity is not chanegd and will be not uploaded

					// One relation is kept per waiter, target and required flag; repeated
					// references only raise its cardinality.
					var rel = relations.Find(
							r => r.isRequired == required && r.waiter == entity.EntityName && r.target == reference.EntityName);

					if (rel == null)
					{
						//target entity was deleted and not exist in metadata any more - just forget it.
						if (Metadata.TryGetEntity(reference.EntityName) == null)
							return;

						//this must be created
						rel = new RefRelation { waiter = entity.EntityName, target = reference.EntityName, isRequired = required, cardinality = 0 };
						relations.Add(rel);
					}
					++rel.cardinality;
				}
			}

			#endregion
		}
	}
}
