/*
 * Base for savers that put a generated report file onto a target record. Callers check
 * CanSaveReport, call SaveReportAsync, and pass the result it delivers to ShowGeneratedReport.
 */
using System;

namespace MobileCrm.UI.Report
{
	internal abstract class ReportSaver
	{
		public struct SuccessfulSaveResult
		{
			public string ReportFileName { get; }

			/// <summary>
			/// The handle's type depends on the saver: the file-type saver passes its field
			/// handler, and the note saver passes the attachment entity.
			/// </summary>
			public object ReportHandle { get; }
	
			public SuccessfulSaveResult(string reportFileName, object reportHandle)
			{
				ReportFileName = reportFileName;
				ReportHandle = reportHandle;
			}
		}
	
		#region Protected Fields
	
		protected readonly MobileCrm.Data.IReference SaveToEntity;
		protected readonly Func<string, IDisposable> ShowLocalizedWait;
		protected readonly Action<Exception> SayError;

		#endregion
		#region Public Abstract Methods

		public abstract bool CanSaveReport();
		public abstract void SaveReportAsync(string reportFilePathName, Action<SuccessfulSaveResult> continueWith);
		public abstract void ShowGeneratedReport(SuccessfulSaveResult saveResult);

		#endregion

		/// <summary>
		/// All three arguments are required. Subclasses rely on SaveToEntity, ShowLocalizedWait and
		/// SayError being non-null.
		/// </summary>
		protected ReportSaver(MobileCrm.Data.IReference saveToEntity, Func<string, IDisposable> showLocalizedWait, Action<Exception> sayError) 
		{
			SaveToEntity = saveToEntity ?? throw new ArgumentNullException(nameof(saveToEntity));
			ShowLocalizedWait = showLocalizedWait ?? throw new ArgumentNullException(nameof(showLocalizedWait));
			SayError = sayError ?? throw new ArgumentNullException(nameof(sayError));
		}
	}
}
