/*
 * Stores a generated report file in a file-type link field on the target record's open edit form.
 * Each of the three operations finds that field's handler by searching the form's detail view
 * controller for a link item named `_saveToFieldName`. Saving reads the whole file into memory and
 * passes its name and bytes to the handler. Showing the report clicks that same handler. Save and
 * show errors are reported through SayError instead of being thrown.
 */
using System;
using System.Linq;
using System.IO;
using MobileCrm.UI.Controllers;
using MobileCrm.Data;

namespace MobileCrm.UI.Report
{
	internal sealed class FileTypeReportSaver : ReportSaver
	{
		#region Private Fields
		
		private readonly string _saveToFieldName;
		
		#endregion
		#region Public Constructors

		/// <summary>
		/// `saveToFieldName` is checked for null here, and the base constructor checks the other
		/// three arguments.
		/// </summary>
		public FileTypeReportSaver(IReference saveToEntity, string saveToFieldName, Func<string, IDisposable> showLocalizedWait, Action<Exception> sayError) : base(saveToEntity, showLocalizedWait, sayError) 
			=> _saveToFieldName = saveToFieldName ?? throw new ArgumentNullException(nameof(saveToFieldName));

		#endregion
		#region Public Methods

		/// <summary>
		/// Returns false if the target is not a DynamicEntity, if the form or field cannot be found
		/// (the lookup then returns null), or if the handler refuses to modify the content.
		/// </summary>
		public override bool CanSaveReport()
			=> (SaveToEntity as DynamicEntity) is DynamicEntity saveToFormEntity
				&& GetFileTypeLinkItemHandler(failIfNotFound: false) is FileTypeLinkItemHandler handler
				&& handler.CanModifyFileContent(saveToFormEntity);

		public override void SaveReportAsync(string reportFilePathName, Action<SuccessfulSaveResult> continueWith)
		{
			try
			{
				FileTypeLinkItemHandler handler = GetFileTypeLinkItemHandler();

				// Saving the report as an attachment, so the behavior of target type 'file' needs to be mimicked here.
				using (FileStream fileStream = File.Open(reportFilePathName, FileMode.Open))
				{
					using MemoryStream contentStream = new MemoryStream();
					// The file is buffered so `ToArray` can give the handler the complete content
					// as one byte array.
					fileStream.CopyTo(contentStream);

					// For example, "C:\r\Visit.pdf" gives fileName "Visit.pdf" and
					// reportDisplayName "Visit".
					string fileName = Path.GetFileName(reportFilePathName);
					string reportDisplayName = Path.GetFileNameWithoutExtension(fileName);
					byte[] content = contentStream.ToArray();
					// continueWith runs only when SetNewValue returns true, and the handler itself
					// is passed on as the report handle.
					if (handler.SetNewValue(fileName, content))
						continueWith(new SuccessfulSaveResult(reportDisplayName, handler));
				}
			}
			catch (Exception ex)
			{
				SayError(ex);
			}
		}
	
		private FileTypeLinkItemHandler GetFileTypeLinkItemHandler(bool failIfNotFound = true)
		{
			try
			{
				// Throws if the target's edit dialog is not open. A dialog without a
				// DetailViewController gives null, so the `??` below throws as well.
				var saveToDetailController = (FormManager.Instance.FindEditDialog(SaveToEntity) ?? throw new InvalidOperationException("Cannot save report to field because its form cannot be found."))
					.Controllers.OfType<DetailViewController>().FirstOrDefault();
				return saveToDetailController
						?.DetailViews.DetailItems.OfType<Renvaren.UI.IDetailItemLink>()
							.Where(i => i.Name == _saveToFieldName)
							.Select(i => i.Handler)
							.OfType<FileTypeLinkItemHandler>()
							.FirstOrDefault()
								?? throw new InvalidOperationException($"Cannot save report to field {_saveToFieldName} because it is missing on its parent form.");
			}
			catch (InvalidOperationException) when (!failIfNotFound)
			{
				// Only the two "not found" InvalidOperationExceptions become null. Other exception
				// types still propagate.
				return null;
			}
		}
		
		public override void ShowGeneratedReport(SuccessfulSaveResult saveResult)
		{
			try
			{
				// The handler is found again from the form, so a form closed since saving ends in
				// SayError.
				GetFileTypeLinkItemHandler(failIfNotFound: true).OnClick(null, false);
			}
			catch (Exception ex)
			{
				SayError(ex);
			}
		}

		#endregion
	}
}
