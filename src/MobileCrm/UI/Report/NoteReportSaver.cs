/*
 * Stores a generated report as an attachment entity related to the target record. A single
 * attachment entity is created lazily and reused by later saves, unless the model says saving it
 * would need a new version, which is refused. A save writes the file body into the entity and then
 * queues a SaveRequest. The request's callback links the entity to the target and, when allowed,
 * to the target's regarding record, and only after that calls continueWith. ShowGeneratedReport
 * opens the detail form of the entity carried in the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Questionnaire;

namespace MobileCrm.UI.Report
{
	internal sealed class NoteReportSaver : ReportSaver
	{
		#region Private Fields
		
		/// <summary>
		/// Cached by PrepareNoteEntity so that repeated saves on this instance reuse one record.
		/// </summary>
		private DynamicEntity _noteEntity;
		private readonly AttachmentModel _attModel;
		/// <summary>
		/// Optional factory. When it is null, `_attModel.CreateNew(SaveToEntity)` builds the
		/// entity.
		/// </summary>
		private readonly Func<DynamicEntity> _attachmentCreator;

		#endregion
		#region Public Methods

		public NoteReportSaver(IReference saveToEntity, Func<string, IDisposable> showLocalizedWait, Action<Exception> sayError, AttachmentModel attModel, Func<DynamicEntity> attachmentCreator = null) : base(saveToEntity, showLocalizedWait, sayError)
		{
			_attModel = attModel;
			_attachmentCreator = attachmentCreator;
		}

		/// <summary>
		/// Returns false when no attachment model was supplied.
		/// </summary>
		public override bool CanSaveReport() => _attModel?.CanBeAttachedTo(SaveToEntity.EntityName) ?? false;

		public override void SaveReportAsync(string reportFilePathName, Action<SuccessfulSaveResult> continueWith)
		{
			try
			{
				string reportDisplayName = Path.GetFileNameWithoutExtension(reportFilePathName);
				DynamicEntity entity = PrepareNoteEntity(reportDisplayName);
				// The body is stored before the save request is queued, with a relationship from
				// the model's parent property to SaveToEntity.
				SaveReportBody(entity, reportFilePathName);

				// The second argument is the entity's IsOnline flag, which was copied from
				// Configuration when the entity was created.
				OnlineRepository.AddRequest(
					new SaveRequest()
					{
						WaitWindow = ShowLocalizedWait("Msg.Saving"),
						Entity = entity,
						Callback = x =>
						{
							SaveRequest req = (SaveRequest) x;
							if (req.Exception != null)
								SayError(req.Exception);
							else
							{
								// The result name is read from the entity's file-name property,
								// not from reportDisplayName.
								string reportFileName = entity.TryGetValue<string>(_attModel.FileNamePropertyName);
								var relatedEntities = new List<IReference>() { SaveToEntity };
								IReference savedEntityRegarding = Questionnaire.Questionnaire.GetRegardingId(SaveToEntity as DynamicEntity);
								// The regarding record is added only when the model allows
								// attaching to its entity type.
								if (_attModel.CanBeAttachedTo(savedEntityRegarding?.EntityName))
									relatedEntities.Add(savedEntityRegarding);
								// continueWith runs only after the relationship update completes.
								// Errors go to SayError.
								_attModel.UpdateRelationshipsAfterSaveAsync(new List<DynamicEntity>() { entity }, relatedEntities,
									() => continueWith?.Invoke(new SuccessfulSaveResult(reportFileName, entity)),
									SayError, ShowLocalizedWait ); 
							}
						}
					},
					entity.IsOnline
				);
			}
			catch (Exception ex)
			{
				SayError(ex);
			}
		}

		public override void ShowGeneratedReport(SuccessfulSaveResult saveResult)
		{
			// ReportHandle must be the DynamicEntity passed by SaveReportAsync. Any other handle
			// throws InvalidCastException.
			DynamicEntity noteEntity = (DynamicEntity)saveResult.ReportHandle;
			FormManager.Instance.ShowDetailDialog(new Reference(noteEntity.Id, noteEntity.EntityName, noteEntity.PrimaryName));
		}

		#endregion
		#region Private Methods

		private void SaveReportBody(DynamicEntity noteEntity, string reportFilePathName)
		{
			var regardingRel = new Relationship(_attModel.ParentPropertyName) { Target = SaveToEntity };
			DocumentController.SaveDocumentBody(noteEntity, reportFilePathName, Configuration.Instance.Settings.UseDatabaseBlobStore, regardingRel);
		}
		
		public DynamicEntity PrepareNoteEntity(string reportDisplayName)
		{
			if (_noteEntity is null)
			{
				_noteEntity = _attachmentCreator != null ? _attachmentCreator() : _attModel.CreateNew(SaveToEntity);
				_noteEntity.IsOnline = Configuration.Instance.IsOnline;
				_noteEntity.TrySetValue(_attModel.DisplayName, reportDisplayName);
			}
			else if (_attModel.IsNewVersionNeededForSave(_noteEntity))
				throw new NotSupportedException($"It is not supported to update already synced report for the storage entity {_noteEntity.EntityName}. You need to close the report and generate it again.");
			return _noteEntity;
		}

		#endregion
	}
}
