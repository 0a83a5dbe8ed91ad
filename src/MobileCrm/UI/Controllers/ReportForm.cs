/*
 * Runs a record's reports either in a maximized form hosting a ReportController or, when the
 * platform cannot show PDFs, by downloading a PDF to a temporary file and navigating to it. The
 * report form closes with its owner form. The download path fetches the report list with the same
 * configuration parsing as the controller and asks the user to choose when several reports exist.
 * Background work reports back on the UI thread, where the wait indicator is disposed.
 */
namespace MobileCrm.UI.Controllers
{
	using Data;
	using Data.WebService;
	using MobileCrm.UI;
	using Renvaren.UI;
	using Renvaren.UI.MonoDroid;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using Microsoft.Win32;
	using System.IO;

	public class ReportForm: FormController
	{
		private IForm _owner;
		private ReportController _report;
		private DynamicEntity _entity;
		private string _config;

		/// <summary>
		/// Returns this class's own dictionary, which is separate from
		/// ReportController.DefaultReports, the one OnGotReports reads.
		/// </summary>
		public static Dictionary<string, Guid> DefaultReports { get { return _defaultReports; } }

		public ReportForm(DynamicEntity entity, IForm owner, string configuration)
		{
			_entity = entity;
			_owner = owner;
			_config = configuration;
			_report = new ReportController(m_form);
			// OnFormClosed removes this handler again, so a closed report form does not react to
			// its owner.
			_owner.FormClosed += OnOwnerClosed;
			m_form.Caption = Localization.Get("Report");
			m_form.PlacementPolicy = FormPlacementPolicy.Maximized;
		}
		
		public static void RunReport(DynamicEntity entity, IForm owner, string configuration)
		{
			if (!entity.ExistsOnServer())
			{
                owner.SayLocalizedText("ReportEntityNotOnSever");
				return;
			}
            if (!Renvaren.UI.MonoDroid.Platform.HasPdfSupport)
            {
                DownloadReport(entity, owner, configuration, (string url) =>
                    {
                        var parameters = new Dictionary<string, string> { { "Address", url }, { "MimeType", "application/pdf" } };
                        Renvaren.UI.Platform.Instance.Execute(PlatformAction.Navigate, parameters);
                    });
                return;
            }
            var inst = new ReportForm(entity, owner, configuration);
			inst.BringToFront();
		}

		protected override void Initialize()
		{
			base.Initialize();
			_report.CreateView(Form, "Report", _entity.PrimaryName);
			Form.InsertView(-1, _report.View);
			// The controller's view must exist before Initialize, because Initialize subscribes to
			// the view's FilterChanged event.
			_report.Initialize(_config);
		}

		protected override void Load()
		{
			base.Load();
			_report.Entity = _entity;
			// The entity is set before loading so that the report fetch uses this record.
			_report.IsLoaded = true;
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			_owner.FormClosed -= OnOwnerClosed;
			_report.Entity = null;
			_report.IsLoaded = false;
			base.OnFormClosed(sender, e);
		}

		private void OnOwnerClosed(object sender, EventArgs args)
		{
			CloseForm();
		}

		public static void DownloadReport(DynamicEntity entity, IForm owner, string configuration,
			Action<string> completionHandler)
		{
			var pleaseWait = owner.ShowPleaseWait(Localization.Get("Msg.Loading"));
			MetaEntity meta = (entity != null) 
                ? entity.Meta
				: null;
			Guid[] ids;
			int[] langs;
			string defaultReport;
			ReportController.ParseConfig(configuration, out ids, out langs, out defaultReport);
			ReportService.FetchReportList(meta, ids, langs, (reports, exc) =>
			{
				// The wait indicator is dismissed before either branch so that it never outlives
				// the fetch.
				pleaseWait.Dispose();
				if (exc != null)
				{
					owner.SayError(exc);
					return;
				}
				if (reports.Count <= 0)
				{
                    owner.SayLocalizedText("NoReportsForEntity");
				    return;
				}
			    
                if (reports.Count > 1)
                {
                    owner.MessageBox(i =>
                    {
                        // The choice comes back through the message box callback, and the download
                        // is started on the UI thread with the selected report.
                        owner.InvokeOnUIThread(r => DownloadReport(entity, (DynamicEntity)r, owner, completionHandler), reports[i]);
                    }, Localization.Get("Msg.ChooseReport"), false,
                    Localization.Get("Cancel"), reports.Select(r => r.PrimaryName).ToArray());
				}
				else
				    DownloadReport(entity, reports[0], owner, completionHandler);
			});
		}

		private static void DownloadReport(DynamicEntity entity, DynamicEntity report, IForm owner, 
			Action<string> completionHandler)
		{
			var pleaseWait = owner.ShowPleaseWait(Localization.Get("Msg.Loading"));
			var svc = new ReportService();
			var t = new Thread(() =>
				{
					try
					{
                        string name = entity.EntityName;
                        string ext = ".";
                        string fileName;

                        var ran = new Random();
                        int rr = ran.Next(1000);
                        // The name is the entity name, a dot and a zero-padded number from 0 to
                        // 999, for example 7 gives ".007.pdf"; FileMode.Create overwrites an
                        // existing file of that name.
                        fileName = Configuration.GetTempFilePath(name + ext + rr.ToString("D3") + ".pdf");
                        
                        using (var src = svc.DownloadReport(entity, report, "PDF"))
                        using (var dst = System.IO.File.Open(fileName, System.IO.FileMode.Create)) src.CopyTo(dst);
						// Success and failure both return to the UI thread to dismiss the wait
						// indicator, then pass on the temp file path or show the error.
						owner.InvokeOnUIThread(
                            o => {
                                pleaseWait.Dispose();
                                completionHandler((string)o);
                                },
                            fileName);
					}
					catch (Exception exc)
					{
                        owner.InvokeOnUIThread(
                            o => {
                                pleaseWait.Dispose();
                                owner.SayError((Exception)o);
                                },
                            exc);
					}
				}) { IsBackground = true };
			t.Start();
		}

		private static Dictionary<string, Guid> _defaultReports = new Dictionary<string, Guid>();
    }
}
