#define LOG_DETAILS
#define TRACE_UPLOAD
#if DEBUG
#define _REPORT_UPLOADER_DETAILS_
#endif
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.Remoting.Messaging;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;

using Renvaren.Common;
using Renvaren.Data;
using System.Reflection.Emit;

using MobileCrm.Data;
using MobileCrm.Data.Offline;
using MobileCrm.Data.WebService;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		private partial class UploadRequest
		{

			private ExecuteStepResult InternalExecuteStep(object result)
			{
				string entityName = Meta.Name;
				Guid id = RecordId;
				RenvarenSoapException soapError = result as RenvarenSoapException;
				if (soapError == null)
				{
					Exception fatal = result as Exception;
					if (fatal != null)
					{
						SetFatalException(fatal);
						return ExecuteStepResult.FatalException;
					}
				}

				if (m_ignoreNextError)
					soapError = null;
				m_ignoreNextError = false;

				if (m_state == 0)
				{
					if (Operation == ExceptionKind.Delete)
					{
						object deleteRequest = Service.BuildDeleteRequest(entityName, id);
						SetExtendedStatusInfo(deleteRequest, StatusExtra);
						ScheduleRequest(this, deleteRequest);
						m_state = 9;
						return ExecuteStepResult.InProgress;
					}
					if (SendSpecialEntity())
					{
						m_state = 1;
						return ExecuteStepResult.OK;
					}
					if (SendEntity(false))
					{
						m_state = 2;
						return ExecuteStepResult.InProgress;
					}
					m_state = 4;
				}

				if (m_state == 9)
				{
					if (soapError != null && this.Anchor.PassIndex == 0 && soapError.Contains("object you tried to delete is associated with another object and cannot be deleted"))
					{
						NeedSecondPass = true;
						Engine.LogDetails("Delete " + LongName + " failed because object is associated with another object; will retry in Pass2\n");
						soapError = null;
					}
					m_state = 1;
				}

				if (m_state == 2)
				{
					m_state = 3;
					if (soapError != null && Operation == ExceptionKind.Create && soapError.Contains("cannot be updated because it is read-only"))
					{
						m_state = 1;
						Engine.LogDetails(LongName + " is readonly; giving up extra update trials.");
					}
					else if (soapError != null && m_isSalesforceEntity && !CheckExceptionTree(soapError, exc => IsNonBlockingSalesforceError(exc, Entity)))
					{
						m_state = 1;
						Engine.LogDetails(LongName + " failed on Salesforce error; giving up extra trials.");
					}
					else if (soapError != null)
					{
						_firstSendException = soapError;
						if (m_isSalesforceEntity && CheckExceptionTree(soapError, IsMissingSalesforceIdError))
						{
							SwapUploadOperation();
							m_state = 3;
						}
						else if (m_isSalesforceEntity && CheckExceptionTree(soapError, IsSalesforceCreateDuplicateError))
						{
							if (!ProcessSalesforceDuplicateError(soapError))
							{
								m_state = 1;
							}
							else if (Meta.CanWrite())
							{
								SwapUploadOperation();
								if (SendEntity(false))
								{
									Engine.Log(LongName + " Create failed because record exists (same renvaren_origin_guid) on the server. Trying Update.\n");
									return ExecuteStepResult.InProgress;
								}
							}
							else
							{
								Engine.Log(LongName + " Create failed because record exists (same renvaren_origin_guid) on the server. Skipping Update due to missing permission.\n");
								m_state = 1;
								soapError = null;
							}
						}
						else if (m_isSalesforceEntity && CheckExceptionTree(soapError, exc => IsSalesforceContentDocumentLinkDuplicateError(exc, Entity)))
						{
							Engine.Log(string.Format("{0} {1} - Skipping upload because server reports that the link already exists: '{2}'\n", LongName, Operation, soapError.Message));
							m_state = 1;
							soapError = null;
						}
						else
						{
							SwapUploadOperation();
							if (SendEntity(false))
								return ExecuteStepResult.InProgress;
						}
					}
				}

				if (m_state == 8)
				{
					m_state = 3;
					NeedSecondPass = true;
					if (soapError != null)
					{
						SwapUploadOperation();
						Engine.Log("\n" + Operation.ToString() + " NoLookups for: " + LongName + "\n");
						if (SendEntity(true))
							return ExecuteStepResult.InProgress;
					}
				}

				if (m_state == 3)
				{
					if (soapError == null)
					{
						if (Metadata.EntityHasBinaryContent(Meta))
							Engine.AttachmentSent(entityName, id);
						m_state = 4;
						if (NeedSecondPass || (!this.Anchor.AllowStatusChange && (Status.HasValue || Owner != null)))
							RecordServerModifiedDate();
					}
					else
					{
						SwapUploadOperation();
						if (this.Anchor.PassIndex == 0 && !NeedSecondPass)
						{
							_secondSendException = soapError;
							bool lookupsRemoved = false;
							if (entityName != "annotation" && entityName != "sf_attachment" && entityName != "sf_contentdocumentlink")
							{
								foreach (MetaProperty property in Meta.Properties)
								{
									if (property.Required != CrmLevel.SystemRequired && (property.IsReference || property.Type == CrmType.PartyList))
									{
										if (Entity.Remove(property.Name))
											lookupsRemoved = true;
									}
								}
							}
							if (lookupsRemoved)
							{
								Engine.Log(Operation.ToString() + " NoLookups for: " + LongName + "\n");
								if (SendEntity(true))
								{
									m_state = 8;
									return ExecuteStepResult.InProgress;
								}
							}
						}
						if (this.Anchor.PassIndex == 0 && m_isSalesforceEntity && CheckExceptionTree(soapError, IsMissingSalesforceIdError))
						{
							NeedSecondPass = true;
							soapError = null;
							m_state = 1;
						}
						else
						{
							RenvarenSoapException sendException = CheckSendException();
							if (sendException != null)
								soapError = sendException;
							NeedSecondPass = false;
							m_state = 1;
						}
					}
				}

				if (m_state >= 4)
					ClearEntity();

				if (m_state == 4)
				{
					m_state = 1;
					if (!NeedSecondPass)
					{
						if (this.Anchor.AllowStatusChange)
						{
							m_state = 7;
							if (Status.HasValue)
							{
								m_state = 5;
								Operation = ExceptionKind.Status;
								KeyValuePair<int, string> stateInfo = Metadata.GetStateInfo(entityName, Status.Value);
								StateValue = stateInfo.Key;
								int stateCode = StateValue;
								StateName = stateInfo.Value;
								if (entityName == "quote" && stateCode > 1)
								{
									string quoteFetch = "<fetch mapping='logical'><entity name='quote'><attribute name='statecode'/><attribute name='opportunityid'/><filter><condition attribute='quoteid' operator='eq' value='{0}'/></filter></entity></fetch>";
									MetaEntity quoteMeta = Meta;
									if (quoteMeta["opportunityid"] == null)
									{
										MetaEntity extendedMeta = new MetaEntity(quoteMeta.Name, quoteMeta.PrimaryKeyName, quoteMeta.PrimaryFieldName, quoteMeta.ObjectTypeCode, (int)quoteMeta.Attributes, 0);
										foreach (MetaProperty property in quoteMeta.Properties)
											extendedMeta.Add(property.Clone(null));
										extendedMeta.Add(new MetaProperty("opportunityid", CrmType.Lookup, new string[] { "opportunity" }));
										quoteMeta = extendedMeta;
									}

									ServerEntity quote = ICrmServiceHelper.ExecuteFetch(Service, string.Format(quoteFetch, id), false, 500, 1, 0, quoteMeta.FindProperty, false).FirstOrDefault();
									m_nWebCalls++;
									Engine.LogDetails("FetchQuote " + LongName);
									if (quote != null)
									{
										if (StatusExtra != null)
										{
											object opportunityId;
											if (quote.TryGetValue("opportunityid", out opportunityId))
												StatusExtra["opportunityid"] = opportunityId;
										}
										object quoteState;
										if (quote.TryGetValue("statecode", out quoteState) && 0.Equals(quoteState))
										{
											object activateRequest = Service.BuildChangeStatusRequest(entityName, id, 2, 1, "Active", null);
											ScheduleRequest(this, activateRequest);
											Engine.LogDetails("Quote must be activated");
											return ExecuteStepResult.InProgress;
										}
									}
								}
							}
						}
						else if (Status.HasValue || Owner != null)
						{
							NeedSecondPass = true;
						}
					}
				}

				if (m_state == 5)
				{
					if (soapError == null)
					{
						m_state = 6;
						Operation = ExceptionKind.Status;
						object statusRequest = Service.BuildChangeStatusRequest(entityName, id, Status.Value, StateValue, StateName, StatusExtra);
						ScheduleRequest(this, statusRequest);
						return ExecuteStepResult.InProgress;
					}
					m_state = 1;
				}

				if (m_state == 6)
				{
					if (soapError == null)
					{
						m_state = 7;
						Dictionary<string, object> statusExtra = StatusExtra;
						int stateValue = StateValue;
						if (entityName == "quote" && stateValue >= 2 && statusExtra != null)
						{
							string targetEntity = null;
							try
							{
								object reviseQuote;
								if (stateValue == 2)
									targetEntity = "salesorder";
								else if (stateValue == 3 && statusExtra.TryGetValue("ReviseQuote", out reviseQuote) && true.Equals(reviseQuote))
									targetEntity = "quote";

								if (targetEntity != null)
								{
									Guid convertedId = Service.ConvertQuote(id, targetEntity);
									if (convertedId != Guid.Empty)
									{
										m_nWebCalls++;
										Engine.LogDetails("ConvertQuote " + LongName + " -> " + targetEntity);
										statusExtra[targetEntity + "id"] = convertedId;
									}
								}
							}
							catch (RenvarenSoapException ex)
							{
								Engine.LogException("ConvertQuote " + LongName + " -> " + targetEntity, ex);
							}
							object closeRequest = ICrmServiceHelper.BuildCloseOpportunityFromQuoteRequest(Service, stateValue, statusExtra);
							if (closeRequest != null)
							{
								ScheduleRequest(this, closeRequest);
								m_ignoreNextError = true;
								return ExecuteStepResult.InProgress;
							}
						}
					}
					else
					{
						m_state = 1;
					}
				}

				if (m_state == 7)
				{
					m_state = 1;
					if (soapError == null && Owner != null)
					{
						Operation = ExceptionKind.Assign;
						object ownerRequest = Service.BuildChangeOwnerRequest(entityName, id, Owner.Id, Owner.EntityName);
						ScheduleRequest(this, ownerRequest);
						return ExecuteStepResult.InProgress;
					}
				}

				if (m_state == 1)
				{
					if (soapError != null)
						HandleSoapException(soapError, true);
					Interlocked.Increment(ref Engine.m_nSent);
				}
				return ExecuteStepResult.OK;
			}

			private static bool CheckExceptionTree(Exception rex, Func<Exception, bool> matchPredicates)
			{
				for (Exception current = rex; current != null; current = current.InnerException)
				{
					if (matchPredicates(current))
						return true;
				}
				return false;
			}

			private bool IsMissingSalesforceIdError(Exception rex)
			{
				return rex != null && rex.Source == "missingLookup";
			}

			private bool IsNonBlockingSalesforceError(Exception rex, ICrmWritableEntity entity)
			{
				return rex == null || IsMissingSalesforceIdError(rex) || IsSalesforceCreateDuplicateError(rex) || IsSalesforceContentDocumentLinkDuplicateError(rex, entity);
			}

			private bool IsSalesforceCreateDuplicateError(Exception rex)
			{
				return rex != null && rex.Message.Contains("DUPLICATE_VALUE") && rex.Message.IndexOf("renvaren_origin_guid__c", StringComparison.CurrentCultureIgnoreCase) >= 0;
			}

			private bool ProcessSalesforceDuplicateError(Exception rex)
			{
				int colonIndex = rex.Message.LastIndexOf(':');
				int dotIndex = colonIndex == -1 ? -1 : rex.Message.IndexOf('.', colonIndex);
				string salesforceId = dotIndex != -1 ? rex.Message.Substring(colonIndex + 1, dotIndex - colonIndex - 1).Trim() : null;
				if (!string.IsNullOrEmpty(salesforceId) && SalesforcePropertyMetadata.IsValueSalesforceId(salesforceId))
				{
					StringBuilder log = new StringBuilder("Create " + LongName + " - detected existing duplicate using renvaren_origin_guid__c. Parsed SF ID: " + salesforceId + ".");
					try
					{
						string normalizedId = SalesforcePropertyMetadata.NormalizeSalesforceId(salesforceId);
						IdMapper mapper = ((SalesforceService)Service).IdMapper;
						mapper.CreateMapPair(RecordId, normalizedId, Meta.Name, true);
						mapper.Commit();
						log.Append(string.Format(" IdMapper updated: {0} <-> {1}.", RecordId, normalizedId));
					}
					finally
					{
						Engine.LogDetails(log.ToString());
					}
					return true;
				}
				Engine.Log(LongName + " Failed to compensate create duplicate problem. (Can't parse SalesforceId from response:'" + rex.Message + "'). Duplicated offline records possible. Full sync recommended.\n");
				return false;
			}

			private bool IsSalesforceContentDocumentLinkDuplicateError(Exception rex, ICrmWritableEntity entity)
			{
				MobileCrm.Data.WebService.Xrm.XrmEntity xrmEntity = entity as MobileCrm.Data.WebService.Xrm.XrmEntity;
				if (xrmEntity != null && xrmEntity.Action != "Delete")
				{
					if (rex.Message.Contains("FIELD_INTEGRITY_EXCEPTION") || rex.Message.Contains("DUPLICATE_VALUE"))
					{
						IReference document = xrmEntity.TryGetValue<IReference>(SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId);
						IReference linkedEntity = xrmEntity.TryGetValue<IReference>("linkedentityid");
						if (document != null && linkedEntity != null)
						{
							IdMapper mapper = null;
							try
							{
								IdMapper.GetInstance(ref mapper);
								string documentExternalId = mapper.FindExternalId(document.Id);
								string linkedExternalId = mapper.FindExternalId(linkedEntity.Id);
								if (!string.IsNullOrEmpty(documentExternalId) && !string.IsNullOrEmpty(linkedExternalId))
									return rex.Message.Contains(documentExternalId.Substring(0, 15)) && rex.Message.Contains(linkedExternalId.Substring(0, 15));
							}
							finally
							{
								if (mapper != null)
									mapper.ReleaseInstance();
							}
						}
					}
				}
				return false;
			}

			private bool IsDoesNotExistException(RenvarenSoapException rex)
			{
				if (m_isSalesforceEntity)
					return rex.Message.Contains("{NOT_FOUND}");

				int serverVersion = (int)Engine.m_service.ServerVersion;
				if (serverVersion == 4 || serverVersion == 5)
					return rex.ExtendedMessage.Contains("-2147220969") || rex.ExtendedMessage.Contains("0x80040217");
				if (serverVersion == SharedBatchSize)
					return rex.Message.Contains("does not exist");
				return false;
			}

			private void HandleSoapException(RenvarenSoapException rex, bool writeLog = true)
			{
				if (Operation != ExceptionKind.Delete || !IsDoesNotExistException(rex))
				{
					if (writeLog)
						Engine.LogException(Operation.ToString() + " error: " + LongName, rex);
					Exception = rex;
				}
			}

			[Conditional("_REPORT_UPLOADER_DETAILS_")]
			private void DebugWrite(string fmt, params object[] args)
			{
			}

			private RenvarenSoapException CheckSendException()
			{
				if (_firstSendException != null)
				{
					if (_secondSendException != null)
					{
						bool? exists = null;
						if (Operation == ExceptionKind.Create)
						{
							if (IsDoesNotExistException(_secondSendException))
								exists = false;
						}
						else if (IsDoesNotExistException(_firstSendException))
						{
							exists = false;
						}
						if (!exists.HasValue)
							exists = CheckEntityExists();

						if (exists.HasValue && (Operation == ExceptionKind.Update) != exists.Value)
						{
							SwapUploadOperation();
							RenvarenSoapException swap = _firstSendException;
							_firstSendException = _secondSendException;
							_secondSendException = swap;
						}

						bool tooManyErrors = SyncEngine.EntityUploader.cntLoggedErrors++ >= 20;
						StringBuilder log = new StringBuilder();
						log.AppendLine().Append("<RetryError>").Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(": ")
							.AppendLine((Operation == ExceptionKind.Create ? "Create " : "Update ") + LongName)
							.AppendLine(ExceptionExt.GetExtendedMessage(_secondSendException, !tooManyErrors))
							.AppendLine("</RetryError>");
						Engine.Log(log.ToString());
					}
					return _firstSendException;
				}
				return _secondSendException;
			}

			private bool? CheckEntityExists()
			{
				try
				{
					string fetch = string.Format("<fetch><entity name='{0}'><attribute name='{1}'/><filter><condition attribute='{1}' operator='eq' value='{2}'/></filter></entity></fetch>", Meta.Name, Meta.PrimaryKeyName, RecordId);
					bool exists = ICrmServiceHelper.ExecuteFetch(Service, fetch, false, 1, 1, 0, Meta.FindProperty, false).Any();
					m_nWebCalls++;
					Engine.LogDetails("CheckEntityExists " + LongName + " -> " + exists.ToString());
					return exists;
				}
				catch
				{
					return null;
				}
			}

			private bool SendSpecialEntity()
			{
				if (Meta.Name == BookingTimestampEntityName || (Meta.Name == BookingEntityName && Operation == ExceptionKind.Create))
				{
					if (this.Anchor.PassIndex == 0)
					{
						NeedSecondPass = true;
						return true;
					}
				}
				else if (Meta.Name == "businessprocessflowinstance")
				{
					CrmService2011 crmService = Service as CrmService2011;
					if (crmService != null)
					{
						if (this.Anchor.PassIndex == 0)
						{
							NeedSecondPass = true;
						}
						else
						{
							crmService.UpdateBusinessProcessFlowInstace(Entity, StatusExtra, Operation == ExceptionKind.Create);
							Engine.LogDetails("Send> NavigateToNextEntity " + LongName);
							m_nWebCalls++;
							Interlocked.Increment(ref Engine.m_nSent);
						}
						return true;
					}
				}
				return false;
			}

			public bool Execute()
			{
				object soapRequest = null;
				ScheduleRequest = (request, o) => soapRequest = o;
				object stepResult = null;
				string logPrefix = null;
				try
				{
					while (true)
					{
						switch (ExecuteStep(stepResult))
						{
							case ExecuteStepResult.OK:
								return true;
							case ExecuteStepResult.FatalException:
								return false;
						}

						logPrefix = "Send> " + Operation.ToString() + " " + LongName + " => ";
						try
						{
							Service.ExecuteRequest(soapRequest);
							stepResult = null;
							Engine.LogDetails(logPrefix + "OK");
							m_nWebCalls++;
						}
						catch (RenvarenSoapException ex)
						{
							stepResult = ex;
							Engine.LogDetails(logPrefix + ExceptionExt.GetExtendedMessage(ex, true));
						}
					}
				}
				catch (Exception ex)
				{
					if (logPrefix != null)
						Engine.LogDetails(logPrefix + ExceptionExt.GetExtendedMessage(ex, true));
					SetFatalException(ex);
					return false;
				}
				finally
				{
					ClearEntity();
				}
			}

			public void Finish(SyncEngine.SyncUploader syncUploader, IDatabase db)
			{
				Engine.m_nUploaderWebCalls += m_nWebCalls;
				if (FatalException != null)
					throw new Exception("Upload Error", FatalException);

				if (Exception != null || ChildError != null)
				{
					string errorText = Exception != null ? ExceptionExt.GetExtendedMessage(Exception, false) : ChildError;
					db.ExecuteNonQuery("UPDATE rs_changelog SET exkind=?, extext=? WHERE id=?", new object[] { (int)Operation, errorText, RecordId });
					Engine.m_nUploadErrors++;
					Engine.LogDetails("UpdateLog " + LongName + ": Set error \"" + errorText + "\"");
					return;
				}

				if (NeedSecondPass)
				{
					this.Anchor.NeedsSecondPass = true;
					if (ServerModifiedOn.HasValue)
					{
						if (DataChangesSent)
						{
							byte[] bitmap = (byte[])db.ExecuteSingleScalar("SELECT bitmap FROM rs_changelog WHERE id=?", new object[] { RecordId });
							int index = -1;
							foreach (MetaProperty property in Meta.Properties)
							{
								index++;
								CrmType type = property.Type;
								if (type != CrmType.PrimaryKey && type != CrmType.Status && type != CrmType.Owner)
									bitmap[index / 8] &= (byte)~(1 << (index & 7));
							}
							db.ExecuteSingleNonQuery("UPDATE rs_changelog SET OrigModified=?, bitmap=?, exkind=?, type='0' WHERE id=?", new object[] { ServerModifiedOn.Value, bitmap, 6, RecordId });
							Engine.LogDetails("UpdateLog " + LongName + ": ChangeType=Update, data changes cleared");
							return;
						}
						db.ExecuteSingleNonQuery("UPDATE rs_changelog SET OrigModified=?, type='0', exkind=? WHERE id=?", new object[] { ServerModifiedOn.Value, 6, RecordId });
						Engine.LogDetails("UpdateLog " + LongName + ": ChangeType=Update");
						return;
					}
				}
				else
				{
					string entityName = Meta.Name;
					if (!InSecondPass && Operation == ExceptionKind.Create)
					{
						if (entityName == "opportunity" || entityName == "quote" || entityName == "salesorder" || entityName == "invoice")
						{
							string detailEntity = null;
							switch (entityName)
							{
								case "opportunity":
									detailEntity = "opportunityproduct";
									break;
								case "quote":
									detailEntity = "quotedetail";
									break;
								case "salesorder":
									detailEntity = "salesorderdetail";
									break;
								case "invoice":
									detailEntity = "invoicedetail";
									break;
							}
							if (!string.IsNullOrEmpty(detailEntity) && Metadata.TryGetEntity(detailEntity) != null)
							{
								byte[] parentId = RecordId.ToByteArray();
								if (db.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE type='2' AND entityname=? AND bitmap=?", new object[] { detailEntity, parentId }) != null)
								{
									NeedSecondPass = true;
									this.Anchor.NeedsSecondPass = true;
									Engine.LogDetails("UpdateLog " + LongName + ": ChangeType=Update, salesdetails deleted");
									return;
								}
							}
						}
					}

					bool clearSyncMark = true;
					if (StatusExtra != null)
					{
						if (StatusInfo.IsLocalRecord(StatusExtra))
							clearSyncMark = false;
						if (Configuration.Instance.Settings.OfflineDocumentSigning && StatusExtra.ContainsKey("DocuSignPendingEnvelope"))
						{
							clearSyncMark = false;
							Engine.LogDetails("Document " + LongName + ": Signing failed");
							db.ExecuteNonQuery("UPDATE rs_changelog SET exkind=?, extext=? WHERE id=?", new object[] { 0, "Unsigned document uploaded. Next sync will reattempt signing.", RecordId });
							Engine.m_nUploadErrors++;
						}
					}
					if (clearSyncMark)
					{
						SyncEngine.ClearSyncMark(db, RecordId);
						Engine.LogDetails("ClearLog " + RecordId.ToString());
					}
					syncUploader.RecordUploaded(db, RecordId);
					Engine.IncrementUploadCounters(1, 0);
				}
			}

			private void RecordServerModifiedDate()
			{
				try
				{
					MetaEntity meta = Meta;
					if (meta["modifiedon"] != null)
					{
						string fetch = string.Format("<fetch><entity name='{0}'><attribute name='modifiedon'/><filter><condition attribute='{1}' operator='eq' value='{2}'/></filter></entity></fetch>", meta.Name, meta.PrimaryKeyName, RecordId);
						ServerEntity serverEntity = ICrmServiceHelper.ExecuteFetch(Service, meta, fetch).FirstOrDefault();
						m_nWebCalls++;
						if (serverEntity != null)
						{
							ServerModifiedOn = (DateTime)serverEntity["modifiedon"];
							if (!NeedSecondPass)
								DataChangesSent = true;
							Engine.LogDetails("RecordServerModifiedDate " + LongName);
						}
					}
				}
				catch (Exception ex)
				{
					Engine.LogDetails("RecordServerModifiedDate " + LongName + " failed: " + ExceptionExt.GetExtendedMessage(ex, true));
				}
			}

			internal class PropertyUpdateFilter
			{
				private byte[] m_bitmap;
				private List<string> m_ignored;
				private bool m_forceFullUpload;
				private MetaEntity m_meta;

				public void Setup(ICrmService service, MetaEntity meta, byte[] bitmap, IDataRecord local, bool forceFullUpload)
				{
					m_bitmap = bitmap;
					m_meta = meta;
					m_forceFullUpload = forceFullUpload;
					string entityName = meta.Name;
					if (service.ServerVersion != SharedBatchSize)
					{
						if (entityName == "quotedetail" || entityName == "salesorderdetail" || entityName == "invoicedetail" || entityName == "opportunityproduct")
						{
							int ordinal = local.GetOrdinal("ispriceoverridden");
							if (ordinal >= 0)
							{
								object priceOverridden = local.GetValue(ordinal);
								if (!object.Equals(true, priceOverridden))
									m_ignored = new List<string> { "priceperunit" };
							}
						}
					}
				}

				public bool Execute(MetaProperty property, int index)
				{
					CrmType type = property.Type;
					if (type == CrmType.PrimaryKey)
						return true;

					bool changed = m_bitmap == null || (m_bitmap[index / 8] & (1 << (index & 7))) != 0;
					if (!changed && m_forceFullUpload && type != CrmType.State && type != CrmType.Status && type != CrmType.Owner && DatabaseService.IsTrackedField(m_meta.Name, property.Name) && !property.IgnoreForConflictDeviceWinsFullUpload)
						changed = true;

					if (changed)
					{
						if (type == CrmType.Status)
							UpdateStatus = property.Name;
						else if (type == CrmType.Owner)
							UpdateOwner = property.Name;

						if (m_ignored != null && m_ignored.Contains(property.Name))
							changed = false;
					}
					return changed;
				}

				public string UpdateStatus { get; private set; }

				public string UpdateOwner { get; private set; }
			}

			public enum ExecuteStepResult
			{
				FatalException = -1,
				InProgress = 0,
				OK = 1,
				MoreWork = InProgress,
			}
		}

		static partial class SyncLogExtractor
		{
			public static string GetWholeLog(Configuration config)
			{
				try
				{
					string fileName = "syncLog.txt";
					if (!config.FileExists(fileName))
						return null;
					using (System.IO.StreamReader reader = config.OpenStorageReader(fileName))
						return reader.ReadToEnd();
				}
				catch
				{
					return null;
				}
			}
		}
	}
}
