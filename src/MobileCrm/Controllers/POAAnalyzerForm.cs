/*
 * Runs POAAnalyzer.Execute on a background thread and lists each progress line it reports, then
 * shows either the final report or the error text. The Start command launches DoReport, which
 * clears the log and swaps the primary command to Abort. The worker hands Log to the analyzer. Log
 * posts each line to the UI thread, where the row is appended and the list rebound. When the run
 * ends, Start and the caption are restored. Closing the form sets a flag that stops further
 * logging and requests an abort.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
	public class POAAnalyzerForm : UI.FormController
	{
		/// <summary>
		/// Replaced rather than cleared by ClearLog. It is only modified on the UI thread.
		/// </summary>
		List<LogLine> m_data = new List<LogLine>();

		private IFilterListView m_list;
		private ICommand m_cmd;
		private ICommand m_cmdAbort;
		/// <summary>
		/// Set on close so Log stops queueing UI updates once the form is gone.
		/// </summary>
		private bool m_formClosed;

		const string m_defaultCaption = "POA Analyzer";

		/// <summary>
		/// Each template holds a Text cell and a Result cell. SelTemplate picks index 1 for rows
		/// whose result is "!!" and index 0 for all others.
		/// </summary>
		const string TemplateConfig = @"V1
T;;240;20
S;Text;0;black;2;2;218;16;13
S;Result;0;r_gray;220;2;35;16;9
T;;240;20
S;Text;0;primary;2;2;218;16;13
S;Result;0;primary;220;2;35;16;9
";
		protected override void Initialize()
		{
			m_cmd = UI.Command.Create(this, "Start", x => x.DoReport());
			m_cmdAbort = UI.Command.Create(this, "Abort", x => POAAnalyzer.Abort());

			m_form.Caption = m_defaultCaption;
			m_form.PrimaryCommand = m_cmd;
			m_form.SecondaryCommand = UI.Command.Create(this, "Help", f => Platform.Execute(PlatformAction.ANDROID_SHELL, "https://docs.example/wiki/POA_analyzer"));
			m_form.FormClosing += (s, e) => { if (m_form.PrimaryCommand == null) e.Cancel = true; };

			InitializeList();
			ClearLog();
			m_list.RowClick += OnRowClick;

			base.Initialize();
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			m_formClosed = true;
			// The flag is set first so that Log calls arriving during the abort are dropped.
			POAAnalyzer.Abort();
			base.OnFormClosed(sender, e);
		}

		private void OnRowClick(object sender, EventArgs e)
		{
			var item = ((LogLine)m_list.GetItemValue(m_list.SelectedIndex));
			// Clicking a row shows its full text in a message. Rows with empty text are ignored.
			if (item != null && item.Text != "")
			{
				UI.FormExtensions.SayText(m_form, item.Text);
			}
		}

		void InitializeList()
		{
			m_list = m_form.AddFilterListView(null);
			m_list.IsFilterVisible = false;

			m_list.TemplateSelector = SelTemplate;

			var listconfig = new List<UI.ListTemplateManager.RowInfo>();
			using (var sr = new System.IO.StringReader(TemplateConfig))
				UI.ListTemplateManager.Deserialize(listconfig, sr, false);
			UI.ListTemplateManager.SetTemplate(m_list, UI.ControllerFactory.Instance.ListStyles, listconfig[0]);
		}

		int SelTemplate(object sender, object row, bool bSelected, System.Collections.Generic.IList<ListViewCell> cellStyles)
		{
			var logLine = row as LogLine;
			// For example, a result of "!!" picks template 1. Any other result, or a row that is
			// not a LogLine, picks 0.
			if(logLine != null && logLine.Result == "!!")
			{
				return 1;
			}
			return 0;
		}

		void ClearLog()
		{
			m_data = new List<LogLine>();
			Reload();
		}

		void Reload()
		{
			// The source is nulled before the same list is reassigned so the view rebinds and
			// shows the new rows. Selection moves to the last row, which is -1 when the list is
			// empty.
			m_list.DataSource = null;
			m_list.DataSource = m_data;
			m_list.SelectedIndex = m_data.Count - 1;
		}

		void Log(string text, string result)
		{
			if (!m_formClosed)
			{
				var line = new LogLine { Text = text, Result = result };
				// The new line is passed as the state argument and added inside the callback, so
				// m_data is only touched on the UI thread.
				m_form.InvokeOnUIThread(x =>
				{
					m_data.Add((LogLine)x);
					Reload();
				}, line);
			}
		}

		void DoReport()
		{
			ClearLog();
			m_form.Caption = "Generating report...";
			// Switching to Abort lets the user stop the run. The completion callback restores
			// Start.
			m_form.PrimaryCommand = m_cmdAbort;

			var th = new System.Threading.Thread(() =>
			   {
				   string err = null;
				   string report = null;
				   try
				   {
					   report = POAAnalyzer.Execute(Log);
				   }
				   catch (Exception e)
				   {
					   err = Data.ExceptionExt.ExceptionToString(e);
				   }

				   m_form.InvokeOnUIThread(_ =>
				   {
					   // An error takes priority over a report. When both are null, nothing is
					   // shown.
					   if (m_form != null)
					   {
						   m_form.PrimaryCommand = m_cmd;
						   m_form.Caption = m_defaultCaption;

						   if (err != null)
						   {
							   UI.FormExtensions.SayText(m_form, err);
						   }
						   else if (report != null)
						   {
							   TextWindow.ShowText(m_form, report);
						   }
					   }
				   }, null);
			   });
			th.Start();
		}

		internal class LogLine
		{
			public string Text { get; set; }
			public string Result { get; set; }
		}
	}
}
