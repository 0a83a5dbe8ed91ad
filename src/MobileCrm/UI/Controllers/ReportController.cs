/*
 * Lists the reports available for a saved record, lets the user choose one when there are several,
 * downloads the choice as a PDF on a background thread and shows it in a document view.
 * Configuration can restrict report ids and languages and name a default report. Status and error
 * messages are rendered as a small HTML page in the same view. A host calls CreateView, Initialize
 * with the configuration, then sets Entity and IsLoaded, as RunReport does. Each download thread
 * updates the view only while it is still the latest one started.
 */
namespace MobileCrm.UI.Controllers
{
    using Data;
    using Data.WebService;
    using MobileCrm.UI;
    using Renvaren.UI;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Microsoft.Win32;
    using Data.Online;
    using System.IO;
    using System.Text;
    using System.Net;

    public class ReportController: ViewController<IDocumentView>, IFilterView
    {
		public ReportController(IForm form)
        {
			_form = form;
        }

        /// <summary>
        /// Entity name to report id; OnGotReports reads it to preselect a report when several are
        /// offered.
        /// </summary>
        public static Dictionary<string, Guid> DefaultReports { get; } = new Dictionary<string, Guid>();

        /// <summary>
        /// Shows the record's reports in a new maximized form with a document view. Reports are
        /// produced on the server, so unsaved records are rejected.
        /// </summary>
        public static void RunReport(DynamicEntity entity, IForm owner)
        {
            if (!entity.ExistsOnServer())
            {
                owner.SayLocalizedText("ReportEntityNotOnSever");
                return;
            }
            var reportForm = new FormController();
            var report = new ReportController(reportForm.Form);
            reportForm.Form.Caption = Localization.Get("Report");
            reportForm.Form.PlacementPolicy = FormPlacementPolicy.Maximized;
            report.CreateView(reportForm.Form, "Report", entity.PrimaryName);
            reportForm.Form.InsertView(-1, report.View);
            report.Initialize(null);
            report.Entity = entity;
            report.IsLoaded = true;
            reportForm.Show();
        }

        /// <summary>
        /// Reads a JSON object whose keys are allowedReportIds (Guid strings), allowedLanguages
        /// (integer strings) and defaultReport. Missing or empty arrays leave the output null,
        /// meaning no restriction. A non-string item makes the cast throw, and a malformed value
        /// makes the Guid constructor or int.Parse throw FormatException.
        /// </summary>
        internal static void ParseConfig(string config, out Guid[] allowedReportIds, out int[] allowedLanguages, out string defaultReport)
	    {
		    allowedReportIds = null;
		    allowedLanguages = null;
		    defaultReport = null;
		    if (!string.IsNullOrEmpty(config))
		    {
			    var jsonConfig = JsonFactory.ParseAsDictionary(config);
			    object o;
			    if (jsonConfig.TryGetValue("allowedReportIds", out o))
			    {
				    var ids = o as IList<object>;
				    if (ids != null && ids.Count > 0)
					    allowedReportIds = ids.Select(o2 => new Guid((string)o2)).ToArray();
			    }
			    if (jsonConfig.TryGetValue("allowedLanguages", out o))
			    {
				    var langs = o as IList<object>;
				    if (langs != null && langs.Count > 0)
					    allowedLanguages = langs.Select(o2 => int.Parse((string)o2)).ToArray();
			    }
			    if (jsonConfig.TryGetValue("defaultReport", out o))
			    {
				    defaultReport = o as string;
			    }
		    }
		    // Only when the configuration gives no language list does the user-language setting
		    // apply, restricting to -1 and the current LCID.
		    if (allowedLanguages == null && Configuration.Instance.Settings.UserLangReportsOnly)
			    allowedLanguages = new int[] { -1, Localization.CurrentLCID };
	    }

        public override void Initialize(string configuration)
        {
            base.Initialize(configuration);
	        string defaultReport;
            ParseConfig(configuration, out _allowedReportIds, out _allowedLanguages, out defaultReport);
        	_defaultReport = defaultReport;
            View.FilterChanged += View_FilterChanged;
        }

        protected override void Load(DynamicEntity entity)
        {
            base.Load(entity);
            if (entity == null)
            {
                // With no record there is nothing to list, so the view's loading state is stopped.
                View.ExecuteAction(DocumentAction.StopLoading);
                return;
            }
			ShowContent(Localization.Get("Msg.LoadingReportsList"));
			// The request is kept so that Clear can dispose it if it is still running.
			_reportFetchReq = ReportService.FetchReportList(entity.Meta, _allowedReportIds, _allowedLanguages, OnGotReports);
        }

        protected override void Clear()
        {
            if (_reportFetchReq != null)
            {
                // A running fetch is disposed; its callback is no longer needed for a cleared
                // controller.
                if (_reportFetchReq.InProgress)
                    _reportFetchReq.Dispose();
                _reportFetchReq = null;
            }
            if (_downloadThread != null)
            {
                // Dropping the reference makes the running download thread see it is no longer
                // current, so its result or error is discarded.
                _downloadThread = null;
            }

            base.Clear();

        }

        private void OnGotReports(List<DynamicEntity> reports, Exception exc)
        {
            _reportFetchReq = null;
            int selIdx;

			// Both a failed fetch and an empty list end here; the exception text is HTML-encoded
			// because ShowContent inserts content as markup.
			if (exc != null || reports.Count <= 0)
			{
				string msg = Localization.Get("Alert.NoReportsForEntity");
				if(exc != null)
					msg += "<br/>Error:&nbsp;" + System.Net.WebUtility.HtmlEncode(exc.Message);
				ShowContent(msg);
				return;
			}
			    
            selIdx = 0; // load first by default
			// A single report loads directly; a chooser filter is built only for two or more.
			if (reports.Count > 1) // setup report filter list
            {
                var f = new FilterGroup();
                var o = new FilterItem("report", "Msg.ChooseReport");
                foreach (var r in reports)
                    o.AddOption(r.PrimaryName, r);
                f.Filters.Add(o);
                // test if remembered as default
                Guid defaultReportId;
                if (DefaultReports.TryGetValue(Entity.EntityName, out defaultReportId))
                {
                    // A remembered report that is no longer in the list falls back to the first
                    // one.
                    selIdx = reports.IndexOf(e => e.Id.Equals(defaultReportId));
                    if (selIdx >= 0)
                        o.SelectedIndex = selIdx;
                    else
                        selIdx = 0;
                }
                // test if configured as default
				var defReportName = string.IsNullOrEmpty(_defaultReport) ? Entity.TryGetValue<string>("DefaultReport") : _defaultReport;
                if (!string.IsNullOrEmpty(defReportName))
                {
                    var tmpIdx = reports.IndexOf(e => string.Compare(e.PrimaryName, defReportName, StringComparison.OrdinalIgnoreCase) == 0);
                    if (tmpIdx >= 0)
                        selIdx = tmpIdx;
                }
                FilterGroup = f;
                
            }
            LoadReport(reports[selIdx]);
        }

		private void ShowContent(string content)
		{
			// The content is inserted into the page unencoded, so callers pass ready-made HTML;
			// the 48% spacer places the text about halfway down.
			using (var inp = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(string.Format(
                "<html><head><meta http-equiv='X-UA-Compatible' content='IE=edge' /><meta name='viewport' content='initial-scale=1, user-scalable=no'/></head><body>" +
                    "<div style='height:48%'></div>" +
                    "<div style=\"text-align:center; font-family: 'Segoe UI', Frutiger, 'Frutiger Linotype', 'Dejavu Sans', 'Helvetica Neue', Arial, sans-serif; font-size: 1.1em;\">{0}</div></body></html>", content))))
				View.Load("nodata.html", "text/html", inp);
		}

        private void LoadReport(DynamicEntity selReport)
        {
			Caption = selReport.PrimaryName; 
			ShowContent(Localization.Get("Msg.Loading"));


            var svc = new ReportService();
			Thread t = null;
			// The thread compares _downloadThread with itself before touching the UI, so a later
			// LoadReport or Clear makes earlier downloads discard their results.
			t = new Thread(() =>
				{
					try
					{
						var content = svc.DownloadReport(Entity, selReport, "PDF");
						if (_downloadThread == t)
						{
                            _form.InvokeOnUIThread(o =>
                            {
                                var contextName = Entity == null ? string.Empty: Entity.EntityName;
                                // The file name uses the localized pattern or the default shown
                                // here: entity name plus a timestamp of two-digit year to seconds.
                                string fileName = string.Format(Localization.GetTextOrDefault("FmtCrmReportFile", "{0}_report_{1:yyMMdd_HHmmss}.pdf"), contextName, DateTime.Now);
                                View.Load(fileName, "application/pdf", (Stream) o);
                               
                                // The Action command is created once and reused for later reports.
                                if (PrimaryCommand == null)
								{
                                    PrimaryCommand = CommandFactory.Create<ReportController>(this, "Action", c => c.ShowCommandsPopup());
								}
								_form.PrimaryCommand = PrimaryCommand;
							}, content);
						}
					}
					catch (Exception exc)
					{
						if (_downloadThread == t)
						{
							// A 400 response gets the explanatory message from TryParseException;
							// any other failure shows its encoded message.
							var message = TryParseException(exc as HttpException) ?? System.Net.WebUtility.HtmlEncode(exc.Message);
                            _form.InvokeOnUIThread(
                                o => ShowContent((string) o), message);
						}
					}
					finally
					{
                        svc.Dispose();
						if (_downloadThread == t)
							_downloadThread = null;
					}
				}) { IsBackground = true };
			t.Start();
			_downloadThread = t;
        }

		/// <summary>
		/// Builds left-aligned HTML only for a 400 response with a body, and returns null otherwise
		/// so the caller falls back to the exception message. A body containing the invalid_grant
		/// error gets a permission message; any JSON error_description is appended encoded, with
		/// CRLF turned into line breaks. Body parse failures are ignored, keeping the generic text.
		/// </summary>
		private string TryParseException(HttpException httpExc)
		{
			if (httpExc != null && httpExc.StatusCode == 400)
			{
				var err = httpExc.ResponseText;
				if (!string.IsNullOrEmpty(err))
				{
                    string msg = "<div style='text-align: left;'>";
                    if (err.Contains("\"error\":\"invalid_grant\""))
                        msg += "<p>Application is not granted to download reports.<br/>Please contact your administrator.</p>";
                    else
						msg += "<p>Unexpected error occured while downloading report.<br/>Please contact your administrator.</p>";
					// append details
					try
					{
						var exc = JsonFactory.ParseAsDictionary(err);
						if (exc.ContainsKey("error_description"))
						{
							var desc = exc["error_description"] as string;
							if (!string.IsNullOrEmpty(desc))
								msg += "<br/><b>Details:</b><br/>" + System.Net.WebUtility.HtmlEncode(desc).Replace("\r\n","<br/>");
						}
					}
					catch {}

					msg += "</div>";
					return msg;
				}
			}
			return null;
        }

        private void ShowCommandsPopup()
        {
            var details = View.QueryActions();
            var commands = new DocumentAction[] { DocumentAction.Print, DocumentAction.Email, DocumentAction.FirstPage, DocumentAction.NextPage, DocumentAction.PrevPage }
                .Where(a => (details & a) == a).ToArray();
            _form.MessageBox(cmd => View.ExecuteAction(commands[cmd]), _form.Caption, false,
                Localization.Get("Cmd.Cancel"), commands.Select(a => Localization.Get("Cmd." + a)).ToArray());
        }

        #region IFilterView

		public string Caption
		{
			get { return View.Caption; }
			set { View.Caption = value; }
		}

        public FilterGroup FilterGroup
        {
            get { return View.FilterGroup; }
            set { View.FilterGroup = value; }
        }

        public event EventHandler<FilterChangedEventArgs> FilterChanged;
        private void View_FilterChanged(object sender, FilterChangedEventArgs e)
        {
            if (FilterChanged != null)
                FilterChanged(this, e);
            // The Action command is withdrawn until the newly chosen report has downloaded.
            _form.PrimaryCommand = null;
            // The first filter is the report chooser built in OnGotReports; its selected value is
            // the report record.
            LoadReport((DynamicEntity)FilterGroup.Filters[0].SelectedValue);
        }
        public void RaiseFilterChanged(FilterChangeKind changeKind)
        {
            View.RaiseFilterChanged(changeKind);
        }
        string IFilterView.EmptyFilterText { get; set; }

        bool IFilterView.IsFilterVisible { get; set; }

        /// <summary>
        /// Text filtering is not supported: the text is always empty and SetFilterText does
        /// nothing.
        /// </summary>
        string IFilterView.FilterText { get { return string.Empty; } }

        void IFilterView.SetFilterText(string text, bool raiseChangeEvent) {}

        #endregion

        private MobileCrm.Data.Online.IOnlineRequest _reportFetchReq;
        private Thread _downloadThread;
		private Guid[] _allowedReportIds;
		private int[] _allowedLanguages;
		private string _defaultReport;
        private IForm _form;
    }
}
