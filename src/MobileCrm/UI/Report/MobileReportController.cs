/*
 * Drives a form where the user picks a mobile report for an entity, fills in its visible input
 * variables, chooses an output format, runs it on a background thread and views the resulting
 * file, which can then be emailed, saved as an attachment of the source record or sent for
 * e-signature. The report definition is stored XML deserialized into a Report, and SetReportData
 * rebuilds the variable items, the Execute command and the format list from it. A run goes
 * Validate, then SetupReportSource (which writes a source fetch into the report's source
 * variable), then PrepareOutputFile and ExecuteRequest, and OnExecuteReportCompleted loads the
 * file into the document view. RunMobileReportAsync runs the same kind of request from a JSON
 * description without any form. m_request holds the pending load or run so closing the form can
 * dispose it, and m_closeAction defers sending email until the form has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Integration.Universign;
using MobileCrm.Data.Online;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.eSignature;
using Renvaren.Data;
using Renvaren.Report;
using Renvaren.UI;

namespace MobileCrm.UI.Report
{
	using Report = Renvaren.Report.Report;

	class MobileReportController : FormController
	{
		/// <summary>
		/// Work to run once the form has closed; set by the SendTo action, then invoked and cleared
		/// at the end of OnFormClosed.
		/// </summary>
		System.Action m_closeAction;
		#region Setup data

		/// <summary>
		/// Marker id: a reference carrying it means the report is looked up by its PrimaryName
		/// instead of by id; see InitialReportName and LoadReportData.
		/// </summary>
		readonly Guid LoadReportByNameId = new Guid("E3409932-C855-4AE4-B3C3-2D00E88F0C26");

		/// <summary>
		/// Temp file path of the last run; the document view's content is written back to it before
		/// sending or saving.
		/// </summary>
		string m_reportOutputFile;
		string m_entityName;
		/// <summary>
		/// Records the report runs for; their ids form the selected-records filter, and the first
		/// one decides where an attachment is saved.
		/// </summary>
		List<IReference> m_sources;
		/// <summary>
		/// Serialized fetch of the calling list; in export mode it is replaced by the fields chosen
		/// in the select-fields dialog.
		/// </summary>
		string m_sourceFetch;
		protected bool m_singleRecord;
		/// <summary>
		/// Optional factory for the attachment entity; when null the attachment model creates one.
		/// Cleared when the form closes.
		/// </summary>
		Func<DynamicEntity> m_attachmentCreator;
		readonly string m_reportFileName;

		public MobileReportController(string entityName, List<IReference> sources, string fetchXml, bool isSingleRecord, Func<DynamicEntity> attachmentCreator = null, string reportFileName = null)
		{
			m_entityName = entityName;
			m_sources = sources;
			m_sourceFetch = fetchXml;
			m_singleRecord = isSingleRecord;
			m_attachmentCreator = attachmentCreator;
			m_reportFileName = reportFileName;
			// The save target is found first because the attachment model is chosen by its entity
			// type; m_sources must not be null here, since GetSaveToEntityReference reads its
			// Count.
			m_saveToEntity = GetSaveToEntityReference();
			m_attModel = Metadata.Models.GetAttachmentModel(m_saveToEntity?.EntityName);
		}

		public bool IsExportOnly { get; set; }

		public IReference ReportId { get; set; }
		/// <summary>
		/// Setting a name builds a reference with the marker id, so LoadReportData filters on the
		/// primary field; the getter returns the name of whatever ReportId holds.
		/// </summary>
		public String InitialReportName
		{
			get
			{
				return ReportId?.PrimaryName;
			}
			set
			{
				ReportId = (value != null) ? new Reference(LoadReportByNameId, "renvaren_mobilereport", value) : null;
			}
		}

		public bool AutoRun { get; set; }

		/// <summary>
		/// ParamString is comma separated: the first part is a report id Guid that gets the command
		/// label as its name, and an optional second part names an attachment model that replaces
		/// the one picked in the constructor. A first part that is not a Guid makes new Guid throw.
		/// </summary>
		public void SetupFromCommand(FormCommand command)
		{
			if (!string.IsNullOrEmpty(command.ParamString))
			{
				var args = command.ParamString.Split(',');
				if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
					ReportId = new Reference(new Guid(args[0]), "renvaren_mobilereport", command.Label);
				if (args.Length > 1)
					m_attModel = Metadata.Models.GetAttachmentModel(args[1], true);
			}
		}
		#endregion

		#region Initialize & displaying

		protected IDetailView m_detailView;

		/// <summary>
		/// Set by a derived form that builds its own source choice.
		/// </summary>
		protected bool m_bSkipSourceItem;

		/// <summary>
		/// A report was chosen in the Report item; choosing the custom report again reloads it.
		/// </summary>
		protected bool m_reloadReportOnSelectionChanged;

		/// <summary>
		/// Lays out the form: Report chooser at index 0, an optional Source combo, the Format
		/// combo, then report variables appended from m_firstParameterIndex on, plus a hidden
		/// document view inserted at view index 1 for the output.
		/// </summary>
		protected override void Initialize()
		{
			Form.IsWideModal = true;
			Form.Caption = Localization.Get(IsExportOnly ? "Cmd.Export" : "Cmd.RunMobileReport");

			m_detailView = Form.AddDetailView("General", Localization.Get("DetailView.General"));

			var defaultStyle = ControllerFactory.Instance.DefaultDetailItemStyle;

			// add report chooser
			IDetailItemLink reportChooser = m_detailView.CreateItem<IDetailItemLink>();
			reportChooser.Name = "Report";
			reportChooser.Label = Localization.Get("ReportForm.Report");
			reportChooser.IsEnabled = true;
			// The lookup offers only renvaren_mobilereport records, and link clicks are off so the
			// item only selects.
			ItemReferenceLink linkHandler = new ItemReferenceLink(m_detailView, reportChooser, true, new[] { "renvaren_mobilereport" }) { AllowLinkClick = false };
			reportChooser.Handler = linkHandler;
			SetupReportLookup(linkHandler);
			m_detailView.InsertItem(0, reportChooser, defaultStyle);

			// Source is offered only when both a list fetch and selected records exist, letting
			// the user pick between them; otherwise SetupReportSource decides without it.
			if (!m_bSkipSourceItem && !String.IsNullOrEmpty(m_sourceFetch) && m_sources != null && m_sources.Count > 0)
			{
				List<KeyValuePair<string, object>> list = DetailViewBuilder.GetListFromEnum(typeof(ReportDataSource), "ReportDataSource");
				AddComboItem("Source", ReportDataSource.Selected, list);
			}

			List<KeyValuePair<string, object>> formats = GetFormats(0);
			AddComboItem("Format", ReportFormat.Pdf, formats);

			// Every item from this index on is a report variable; UpdateVariableFields removes and
			// Validate checks exactly this range.
			m_firstParameterIndex = m_detailView.Count;
			m_detailView.DataSource = new object();
			// Reacts to the Report chooser and to variable items; Source and Format are only read
			// when the report runs.
			m_detailView.ItemChanged += OnDetailItemChanged;

			m_documentView = (IDocumentView)Form.CreateView(typeof(IDocumentView), "Attachment", Localization.Get("DetailView.Attachment"));
			m_documentView.IsVisible = false;
			Form.InsertView(1, m_documentView);

			// In export mode the chooser becomes a link that opens the field selection dialog, and
			// a report with one source variable is set straight away, so Execute is available
			// without choosing a report and Excel is preselected.
			if (IsExportOnly)
			{ // configure for export
				reportChooser.Label = Localization.Get("SelectFields");
				reportChooser.Handler = new SimpleLinkItemHandler()
				{
					ClickCallback = ShowSelectFieldsDialog
				};
				reportChooser.Value = Localization.Get("Link.ClickToSelect");
				reportChooser.IsEnabled = false;
				Report report = CreateExportDummyReport();
				SetReportData(report);
				m_detailView["Format"].Value = ReportFormat.Excel;
			}

			if (ReportId != null)
				m_detailView["Report"].Value = ReportId;

			base.Initialize();
		}

		/// <summary>
		/// The dialog starts from the list fetch or, without one, from a bare fetch of
		/// m_entityName; only OK serializes the edited fetch back, so cancelling keeps the previous
		/// choice.
		/// </summary>
		void ShowSelectFieldsDialog(object _, bool __)
		{
			Fetch fetch;
			if (!String.IsNullOrEmpty(m_sourceFetch))
				fetch = Fetch.Deserialize(m_sourceFetch);
			else
				fetch = new Fetch(m_entityName);
			var dlg = new SelectFieldsDialog();
			dlg.Fetch = fetch;
			dlg.Closed += (s, e) =>
			{
				bool? x = dlg.DialogResult;
				if (x == true)
					m_sourceFetch = dlg.Fetch.Serialize();

			};
			dlg.ShowModal(Form);
		}

		/// <summary>
		/// The single variable is flagged IsSource, so SetReportSourceFetch has a place for the
		/// fetch and no visible parameter items are created.
		/// </summary>
		private static Report CreateExportDummyReport()
		{
			return new Report { Variables = new List<InputVariable> { new InputVariable { Name = "Source", IsSource = true } } };
		}

		/// <summary>
		/// Limits the report lookup to this entity, to statuscode 1 when that field exists, to one
		/// of two source-type codes (the second picked by m_singleRecord), to language code -1 or
		/// the current LCID, and to the questionnaire template when one applies.
		/// </summary>
		void SetupReportLookup(ItemReferenceLink linkHandler)
		{
			Fetch fetch = new Fetch("renvaren_mobilereport");
			Filter filter = fetch.Entity.Filter;
			filter.Where("renvaren_entityname", m_entityName);
			if (fetch.Entity.Meta["statuscode"] != null)
			{
				filter.Where("statuscode", 1);
			}
			filter.In("renvaren_sourcetype", new object[] { 473220002, m_singleRecord ? 473220000 : 473220001 });
			int langId = Localization.CurrentLCID;
			filter.In("renvaren_languagecode", new object[] { -1, langId });
			SetupQuestionnaireFilter(fetch);

			// The fetch is XML-encoded so it sits as text inside the extra filter element handed
			// to the allowed views.
			string extra = "<extra><filter entity='renvaren_mobilereport'>" + HttpUtility.XmlEncode(fetch.Serialize()) + "</filter></extra>";

			linkHandler.SetupAllowedViews(extra);
		}

		#endregion

		IDocumentView m_documentView;
		Report m_reportData;
		IDisposable m_request;			// non null during running report

		IReference m_saveToEntity;	// a reference to the saveTo Account or Opportunity etc.

		AttachmentModel m_attModel; // a descriptor of regarding object
		protected int m_firstParameterIndex;

		#region Handling

		/// <summary>
		/// A change of the Report item loads the chosen record; items named "Variable.&lt;name&gt;"
		/// copy their value into the matching variable. In export mode the Report item is the
		/// field-selection link, so its changes are ignored here.
		/// </summary>
		protected virtual void OnDetailItemChanged(object sender, DetailViewItemArgs e)
		{
			string name = e.Item.Name;
			if (name == "Report" && !IsExportOnly)
			{
				IReference reportRef = (IReference)e.Item.Value;
				m_reloadReportOnSelectionChanged = reportRef != null;
				LoadReportData(reportRef);
			}
			else if (name.StartsWith("Variable.", StringComparison.Ordinal))
			{
				OnVariableItemChanged(e.Item);
			}
		}

		/// <summary>
		/// Loads the chosen report record and sets it up (and runs it when AutoRun is set).
		/// </summary>
		protected void LoadReportData(IReference reportRef)
		{
				// A null reference (chooser cleared) loads nothing and leaves the current report
				// data as it is.
				if (reportRef != null)
				{
					var repo = DynamicRepository.GetInstance("renvaren_mobilereport");
					MetaEntity meta = repo.MetaEntity;
					var fetch = repo.Fetch.Clone();
					// The marker id means the reference was built from a name, so the lookup
					// matches the primary name field; any other id matches the primary key.
					if (reportRef.Id != LoadReportByNameId)
					{
						fetch.Entity.Filter.Where(meta.PrimaryKeyName, reportRef.Id);
					}
					else
					{
						fetch.Entity.Filter.Where(meta.PrimaryFieldName, reportRef.PrimaryName);
					}
					// m_request keeps the pending load so closing the form can dispose it. Errors
					// are shown, a missing record is ignored, and AutoRun is cleared before
					// running so it fires only once.
					m_request = repo.LoadSingle(Configuration.Instance.IsOnline, fetch, (entity, ex) =>
					{
						if (ex != null)
						{
							Form.SayError(ex);
							return;
						}
						if (entity != null)
						{
							SetReport(entity);
							if (AutoRun)
							{
								AutoRun = false;
								OnExecuteReport();
							}
						}
					}, () => Form.ShowLocalizedWait("Msg.Loading"));
				}
		}

		/// <summary>
		/// The variable name follows the prefix, so item "Variable.From" updates variable "From".
		/// The item's error is recomputed with IsItemEmpty even when no variable matches, and
		/// Validate later reads these errors.
		/// </summary>
		void OnVariableItemChanged(IDetailItem item)
		{
			var varName = item.Name.Substring("Variable.".Length);
			var v = m_reportData.Variables.FirstOrDefault(k => k.Name == varName);
			if (v != null)
			{
				var value = item.Value;
				v.Value = value;
			}

			DetailViewController.UpdateItemError(item, DetailViewController.IsItemEmpty);
		}

		/// <summary>
		/// Sets up a report from its stored text; no text clears it. A text that does not read is
		/// told to the user when showErrors is set.
		/// </summary>
		protected void SetReport(string reportXml, bool showErrors)
		{
			Report reportData = null;
			try
			{
				if (!string.IsNullOrEmpty(reportXml))
					reportData = Deserialize(reportXml);
			}
			catch (Exception ex)
			{
				if (showErrors)
					Form.SayError(ex);
			}
			SetReportData(reportData);
		}

		/// <summary>
		/// Unlike the string overload, errors are always shown; a record whose renvaren_data does
		/// not read, or is null, leaves the form with no report, because null goes on to
		/// SetReportData.
		/// </summary>
		void SetReport(DynamicEntity report)
		{
			Report reportData = null;
			try
			{
				reportData = Deserialize((string)report["renvaren_data"]);
			}
			catch (Exception ex)
			{
				Form.SayError(ex);
			}
			SetReportData(reportData);
		}

		/// <summary>
		/// DTD processing is ignored and no resolver is set, so the stored XML cannot pull in
		/// external entities or documents.
		/// </summary>
		private static Report Deserialize(string reportXml)
		{
			using (var r = new StringReader(reportXml))
			using (var xmlReader = XmlReader.Create(r, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
			{
				var serializer = new XmlSerializer(typeof(Report));
				return (Report)serializer.Deserialize(xmlReader);
			}
		}

		/// <summary>
		/// Variable items come first, then the Execute command, then the format list; all three
		/// follow m_reportData, and null empties them.
		/// </summary>
		protected void SetReportData(Report reportData)
		{
			m_reportData = reportData;

			UpdateVariableFields();
			UpdateCommands();
			UpdateFormats();
		}

		/// <summary>
		/// Builds the fetch for the source variable. Without a list fetch, or with Source set to
		/// Selected, records are limited to the ids in m_sources; export mode keeps the chosen
		/// fields but strips filters and field-less links. Export also caps the row count.
		/// </summary>
		void SetupReportSource()
		{
			if (m_reportData == null || m_reportData.Variables == null)
				return;

			Fetch fetch = null;
			bool applyFetch = false;
			string sourceFetch = m_sourceFetch;
			if (!String.IsNullOrEmpty(sourceFetch))
				fetch = Fetch.Deserialize(sourceFetch);
			IDetailItem sourceChooser = m_detailView["Source"];
			// Example: a list fetch with Source set to something other than Selected outside
			// export mode leaves applyFetch false, so the original fetch string is passed on
			// unchanged.
			if (fetch == null || (sourceChooser != null && ReportDataSource.Selected.Equals(sourceChooser.Value)))
			{   // use only the selected records
				MetaEntity meta = Metadata.Entities[m_entityName];
				if (IsExportOnly && fetch != null)
				{
					ClearFilterAndLinks(fetch.Entity);
				}
				else
				{
					fetch = new Fetch(meta);
				}
				fetch.Entity.Filter.In(meta.PrimaryKeyName, m_sources.Select(z => z.Id), false);
				applyFetch = true;
			}
			int maxCount = Configuration.Instance.Settings.MaxExportCount;
			// A negative MaxExportCount means no cap; zero or more is written as the fetch Count.
			if (IsExportOnly && maxCount >= 0)
			{
				fetch.Count = maxCount.ToString();
				applyFetch = true;
			}
			if (applyFetch)
				sourceFetch = fetch.Serialize();

			SetReportSourceFetch(m_reportData, sourceFetch);
		}

		/// <summary>
		/// Removes every filter recursively; a link survives only when it or a nested link selects
		/// attributes, and survivors become outer joins so rows without related data still appear.
		/// Returns whether this entity or any kept link selects fields. The i-- after RemoveAt
		/// stops the loop from skipping the next link.
		/// </summary>
		private static bool ClearFilterAndLinks(Entity e)
		{
			bool hasFields = e.Attributes != null && e.Attributes.Count > 0;
			e.Filter = null;
			if (e.Links != null)
			{
				for (int i = 0; i < e.Links.Count; i++)
				{
					LinkEntity link = e.Links[i];
					if (ClearFilterAndLinks(link))
					{
						link.LinkType = "outer";
						hasFields = true;
					}
					else
					{
						e.Links.RemoveAt(i);
						i--;
					}
				}
			}
			return hasFields;
		}

		/// <summary>
		/// Only the first IsSource variable gets the fetch; a report with none is left unchanged.
		/// </summary>
		static void SetReportSourceFetch(Report report, string sourceFetch)
		{
			var source = report.Variables.FirstOrDefault(v => v.IsSource);
			if (source != null)
				source.Fetch = sourceFetch;
		}

		/// <summary>
		/// Items are removed backwards from the end down to m_firstParameterIndex so the indexes
		/// stay valid, then one item is added per visible variable.
		/// </summary>
		void UpdateVariableFields()
		{
			for (int i = m_detailView.Count - 1; i >= m_firstParameterIndex; i--)
				m_detailView.RemoveItem(i);
			if (m_reportData == null)
				return;

			var vars = m_reportData.Variables;
			if (vars != null)
			{
				foreach (var v in vars)
				{
					if (v.IsVisible)
					{
						Type t = typeof(string);
						// Unknown or missing data types stay string; Float and Double both map to
						// double.
						switch (v.DataType)
						{
							case "DateTime": t = typeof(DateTime); break;
							case "Integer": t = typeof(int); break;
							case "Decimal": t = typeof(decimal); break;
							case "Float":
							case "Double": t = typeof(double); break;
							case "Boolean": t = typeof(bool); break;
						}

						// The item is created under "ReportForm.<name>", then renamed
						// "Variable.<name>", the prefix OnDetailItemChanged routes to
						// OnVariableItemChanged.
						var item = DetailViewBuilder.CreateDetailItem(m_detailView, "ReportForm." + v.Name, t, null, isNullable: !v.IsRequired, isRequired: v.IsRequired);
						if (item != null)
						{
							item.Label = Localization.GetTextOrDefault("ReportForm." + v.Name, v.Name);
							item.Name = "Variable." + v.Name;
							m_detailView.AddItem(item, ControllerFactory.Instance.DefaultDetailItemStyle);

							// Pushes the item's initial value into the variable and marks an empty
							// required item at once.
							OnVariableItemChanged(item);
						}
					}
				}
			}
		}

		/// <summary>
		/// For a questionnaire source, narrows the lookup to reports tied to the first record's
		/// template: by renvaren_recordid when that field exists, else by the template id appearing
		/// as text inside renvaren_data. Nothing is added when the IsConnectedToSalesforce setting
		/// is on or the record has no template reference.
		/// </summary>
		void SetupQuestionnaireFilter(Fetch fetch)
		{
			if (m_sources != null && m_sources.Count > 0)
			{
				if (m_entityName == "renvaren_questionnaire")
				{
					var q = m_sources[0] as DynamicEntity;
					if (Configuration.Instance.Settings.IsConnectedToSalesforce)
						return;
					if (q != null)
					{
						if (q.TryGetValue("renvaren_templateid", out var templateRef) && templateRef is IReference templateId)
						{
							Guid templateIdValue = templateId.Id;
							Filter fltr = fetch.Entity.Filter;
							if (fetch.Entity.Meta["renvaren_recordid"] != null)
							{
								fltr.Where("renvaren_recordid", templateIdValue);
							}
							else
							{
								fltr.Where("renvaren_data", "like", "%" + templateIdValue.ToString() + "%");
							}
						}
					}
				}
			}
		}
		#endregion

		#region Format

		/// <summary>
		/// A format with enum value v is kept when bit v of mask is set. Mask 0 means default: all
		/// formats in export mode, otherwise -5, which has every bit set except bit 2, so only the
		/// format with value 2 is dropped.
		/// </summary>
		List<KeyValuePair<string, object>> GetFormats(int mask = 0)
		{
			if (mask == 0)
				mask = IsExportOnly ? int.MaxValue : -5;

			var list = DetailViewBuilder.GetListFromEnum(typeof(ReportFormat), "ReportFormat");
			list.RemoveAll(kv => (mask & (1 << (int)kv.Value)) == 0);
			return list;
		}

		void UpdateFormats()
		{
			var combFormat = (IDetailItemComboBox)m_detailView["Format"];

			int mask = m_reportData != null ? m_reportData.OutputFormats : 0;
			var list = GetFormats(mask);
			var sel = combFormat.Value;

			combFormat.ListDataSource = list;

			// When the report limits formats and the current choice is no longer listed, the first
			// listed one is selected; a report whose OutputFormats is 0 keeps the current choice.
			if (mask != 0 && !list.Any(kv => object.Equals(sel, kv.Value)))
			{
				combFormat.Value = list.FirstOrDefault().Value;
			}
		}
		#endregion

		#region Commands
		/// <summary>
		/// Execute exists only while a report is loaded; the document menu is refreshed alongside.
		/// </summary>
		private void UpdateCommands()
		{
			ICommand cmd = null;
			if (m_reportData != null)
			{
				cmd = Command.Create(this, "Execute", f => f.OnExecuteReport());
			}
			Form.PrimaryCommand = cmd;
			UpdateDocumentCommand();
		}

		/// <summary>
		/// The secondary menu appears only when output is shown: the view's own actions plus
		/// SendTo, then Save when CanSaveToNote allows and eSignature when ESignatureController
		/// allows. With no entries there is no secondary command.
		/// </summary>
		void UpdateDocumentCommand()
		{
			ICommand cmd = null;
			if (m_documentView.IsVisible && !m_documentView.IsEmpty)
			{
				var docActions = m_documentView.QueryActions() | DocumentAction.SendTo;
				var commands = new List<FormCommand>();
				DocumentController.UpdateDocumentCommand(commands, docActions, m_documentView.IsEmpty, false);
				if (CanSaveToNote())
				{
					commands.Add(new FormCommand { Name = "Save", Label = Localization.Get("Cmd.Save"), IsEnabled = true });
				}
				if (ESignatureController.CanDoESignature(m_sources, m_documentView, this))
				{
					commands.Add(new FormCommand { Name = "eSignature", Label = Localization.Get("Cmd.eSignature"), IsEnabled = true });
				}
				if (commands.Count > 0)
				{
					cmd = new FormCommandAdapter(Form, OnDocumentCommand, commands.ToArray());
				}
			}
			Form.SecondaryCommand = cmd;
		}

		private void OnDocumentCommand(FormCommand cmd)
		{
			var action = (DocumentAction)cmd.Param;
			// SendTo writes the document to the file, sets the email's regarding record to the
			// save target when there is exactly one source, and defers sending to m_closeAction so
			// the email app opens after the form is gone.
			if (action == DocumentAction.SendTo)
			{
				if (!string.IsNullOrEmpty(m_reportOutputFile))
				{
					RefreshDocumentFile();

					Relationship rel = null;
					if (m_sources != null && m_sources.Count == 1)
					{
						rel = new Relationship(MobileCrm.Data.Integration.EmailModel.Schema.regardingobjectid)
						{
							Target = m_saveToEntity,
						};
					}
					// we want to open email app after reporting window is closed 
					m_closeAction = () =>
					{
						Communication.SendEmailAttachments(new string[] { m_reportOutputFile }, rel);
					};
					IsDirty = false; // avoid SaveAsk alert in Form.Close()
					Form.Close();
				}
			}
			else if (cmd.Name == "eSignature")
			{
				ESignatureController eSignatureController = new ESignatureController(m_documentView, Form, (DynamicEntity)m_sources[0], OnESignatureCompleted);
				eSignatureController.ShowESignatureSignersForm();
			}
			else if (cmd.Name == "Save")
			{
				SaveToNote();
			}
			else
			{
				// Export and Print count as dealing with the result, so closing the form does not
				// ask to save.
				if (action == DocumentAction.Export || action == DocumentAction.Print)
				{
					IsDirty = false;
				}
				m_documentView.ExecuteAction(action);
			}

		}
		#endregion

		#region Save as Note
		private bool CanSaveToNote()
		{
			if (m_sources != null && m_sources.Count == 1)
			{
				var target = m_saveToEntity;
				if (m_attModel != null)
				{
					var entity = m_attModel.Entity;
					if (entity != null && entity.CanCreate())
					{
						if (m_attModel.ParentPropertyName == "@VirtualParentProperty")
						{
							return true;
						}
						MetaProperty parentMeta = entity[m_attModel.ParentPropertyName];
						if (parentMeta != null && parentMeta.Targets != null && parentMeta.Targets.Contains(target.EntityName))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Writes the view's content to m_reportOutputFile unless the file already exists and the
		/// view is unchanged, in which case that file is reused as it is.
		/// </summary>
		void RefreshDocumentFile()
		{
			if (File.Exists(m_reportOutputFile))
			{
				if (m_documentView.IsDirty)
				{   // delete only if data were changed by user
					File.Delete(m_reportOutputFile);
				}
				else
				{   // reuse the existing file
					return;
				}
			}
			using (var fileStream = File.Open(m_reportOutputFile, FileMode.Create))
			{
				m_documentView.Save(fileStream);
			}
			// Cleared so later calls reuse the file just written.
			m_documentView.IsDirty = false;
		}

		/// <summary>
		/// Refreshes the file, creates the attachment from the factory or the model, stores the
		/// body with the parent relationship, names it, and queues the save online or offline. When
		/// the save completes, the form is marked clean and continueWith runs, which lets TrySave
		/// carry on with a close.
		/// </summary>
		void SaveToNote(System.Action continueWith = null)
		{
			RefreshDocumentFile();

			var entity = m_attachmentCreator != null ? m_attachmentCreator() : m_attModel.CreateNew(m_saveToEntity);
			entity.IsOnline = Configuration.Instance.IsOnline;

			Relationship rel = new Relationship(m_attModel.ParentPropertyName)
			{
				Target = m_saveToEntity,
			};

			DocumentController.SaveDocumentBody(entity, m_reportOutputFile, Configuration.Instance.Settings.UseDatabaseBlobStore, rel);
			entity.TrySetValue(m_attModel.DisplayName, GenerateReportName());

			OnlineRepository.AddRequest(new SaveRequest
			{
				WaitWindow = m_form.ShowLocalizedWait("Msg.Saving"),
				Entity = entity,
				Callback = _ =>
				{
					IsDirty = false;
					if (continueWith != null)
						continueWith();
				}
			}, entity.IsOnline);
		}

		/// <summary>
		/// An empty list gives null. A source of type sf_serviceappointment with a parentrecordid
		/// is replaced by that parent, so the attachment goes there; any other first source is used
		/// as is.
		/// </summary>
		IReference GetSaveToEntityReference()
		{
			if (m_sources.Count == 0)
			{
				return null;
			}
			IReference r = m_sources[0];
			if (r is DynamicEntity de && de.EntityName == "sf_serviceappointment")
			{
				IReference wo = de.TryGetValue<IReference>("parentrecordid");
				if (wo != null)
				{
					r = wo;
				}
			}
			return r;
		}

		/// <summary>
		/// The default format puts the report name, a space, then year, month and day as two digits
		/// each, an underscore and the time; without a chosen report the name is "Report".
		/// </summary>
		string GenerateReportName()
		{
			string name = "Report";
			IDetailItem nameItem = m_detailView["Report"];
			if (nameItem != null && nameItem.Value is IReference reportRef)
			{
				name = reportRef.PrimaryName;
			}
			return String.Format(Localization.GetTextOrDefault("FmtReportSubject", "{0} {1:yyMMdd_HHmmss}"), name, DateTime.Now);
		}
		#endregion

		/// <summary>
		/// Stops at the first variable item carrying an error and shows that message; items before
		/// m_firstParameterIndex are not checked.
		/// </summary>
		bool Validate()
		{
			if (m_reportData == null)
			{
				Form.SayText(Localization.Get("Msg.ChooseReport"));
				return false;
			}

			for (int i = m_firstParameterIndex; i < m_detailView.Count; i++)
			{
				string error = m_detailView[i].ErrorMessage;
				if (!string.IsNullOrEmpty(error))
				{
					Form.SayText(error);
					return false;
				}
			}
			return true;
		}

		bool m_saveImmediately;

		/// <summary>
		/// Runs the report; with saveImmediately the result is saved to the record right away.
		/// </summary>
		protected virtual void OnExecuteReport(bool saveImmediately = false)
		{
			// Kept for OnExecuteReportCompleted, which runs later on the main thread.
			m_saveImmediately = saveImmediately;
			if (!Validate())
				return;

			// Output from an earlier run is put through the Edit action and its commands removed
			// before the new run.
			if (!m_documentView.IsEmpty)
			{
				m_documentView.ExecuteAction(DocumentAction.Edit);
				Form.SecondaryCommand = null;
			}

			SetupReportSource();

			var format = (ReportFormat)m_detailView["Format"].Value;
			// "@DisplayName" yields the generated report name as the file base name; any other
			// value, including null, goes straight to PrepareOutputFile.
			m_reportOutputFile = PrepareOutputFile(format, m_reportFileName == "@DisplayName" ? GenerateReportName() : m_reportFileName);

			var request = new MobileReportRequest(m_reportData)
			{
				IsExportOnly = IsExportOnly,
				OutputFile = m_reportOutputFile,
				Format = format,
				Callback = OnExecuteReportCompleted,
				WaitWindow = Form.ShowLocalizedWait("Msg.Loading"),
			};
			m_request = request;
			ExecuteRequest(request, Configuration.Instance.IsOnline);
		}

		/// <summary>
		/// Example: Excel with no name gives "Report.xlsx" in the temp folder. Formats without a
		/// case, Pdf among them, get ".pdf". Any earlier file at that path is deleted so old output
		/// cannot be loaded.
		/// </summary>
		private static string PrepareOutputFile(ReportFormat format, string reportFileName = null)
		{
			if (string.IsNullOrEmpty(reportFileName))
				reportFileName = "Report";
			string fileName;
			switch (format)
			{
				case ReportFormat.Html:
					fileName = reportFileName + ".html";
					break;
				case ReportFormat.Text:
					fileName = reportFileName + ".csv";
					break;
				case ReportFormat.Word:
					fileName = reportFileName + ".docx";
					break;
				case ReportFormat.Excel:
					fileName = reportFileName + ".xlsx";
					break;
				default:
					fileName = reportFileName + ".pdf";
					break;
			}
			string outputFile = Configuration.GetTempFilePath(fileName);
			File.Delete(outputFile);
			return outputFile;
		}

		/// <summary>
		/// Runs on the main thread via Completed. An exception is shown and nothing loads;
		/// otherwise the file is shown read-only in view index 1, where Initialize inserted the
		/// document view.
		/// </summary>
		private void OnExecuteReportCompleted(object r)
		{
			m_request = null;
			MobileReportRequest req = (MobileReportRequest)r;
			if (req.Exception != null)
			{
				Form.SayError(req.Exception, true);
				return;
			}

			string outputFile = req.OutputFile;
			string password = string.Empty;
			using (var fileStream = File.OpenRead(outputFile))
			{
				var fileName = Path.GetFileName(outputFile);
				m_documentView.Load(fileName, password, fileStream);
				m_documentView.IsReadOnly = true;
				m_documentView.IsVisible = true;
				m_documentView.IsDirty = false;
				Form.SelectedViewIndex = 1;

				UpdateDocumentCommand();

				// Marking the form dirty makes closing go through TrySave, so savable output is
				// not lost; with m_saveImmediately it is saved now.
				if (CanSaveToNote())
				{
					IsDirty = true;
					if (m_saveImmediately)
						SaveToNote();
				}
			}
		}

		/// <summary>
		/// Saves only when output exists and can be attached; otherwise it does nothing.
		/// </summary>
		protected override void TrySave(bool willClose, Action continueWith)
		{
			if (!m_documentView.IsEmpty && CanSaveToNote())
			{
				SaveToNote(continueWith);
			}
		}

		/// <summary>
		/// The view leaves read-only output first, a pending request is disposed, the base close
		/// runs, and only then the deferred action such as sending email.
		/// </summary>
		protected override void OnFormClosed(object sender, EventArgs e)
		{
			if (m_documentView != null)
			{
				m_documentView.ExecuteAction(DocumentAction.Edit);
			}
			if (m_request != null)
			{   // abort the request
				m_request.Dispose();
				m_request = null;
			}
			m_attachmentCreator = null;
			base.OnFormClosed(sender, e);
			if (m_closeAction != null)
			{
				m_closeAction();
				m_closeAction = null;
			}
		}
		#region Utils

		IDetailItem AddComboItem(string name, object value, object dataSource)
		{
			var defaultStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
			var label = Localization.Get("ReportForm", name);
			var combo = (IDetailItemComboBox)m_detailView.AddItem(typeof(IDetailItemComboBox), name, label, false, value, defaultStyle, false);
			combo.DisplayMember = "Key";
			combo.ValueMember = "Value";
			combo.ListDataSource = dataSource;
			return combo;
		}

		#endregion

		#region MCAPI

		/// <summary>
		/// Run a mobile report and get results in file.
		/// </summary>
		/// <param name="json">A JSON string specifying what to run:
		/// "SourceFetch" - a fetch expression of records to put to the document
		/// "ReportXml" - the full content of the report. Optional (when exporting).
		/// "ReportFormat" - in which format the report should be generated, one of Html, Text, Pdf, Excel or Word
		/// "IsExportOnly" - if the report should run as export only, i.e. no variables in the report are evaluated, in SourceFetch may be have no filter etc. optional
		/// "IsOnline" - whether the report should run against the online data. optional
		/// "OutputFile" - the path of the output file. optional</param>
		/// <param name="pleaseWait">A function returning an object implementing IDisposable. This object is disposed when the query execution finishes. If null, no wait window is shown.</param>
		/// <param name="success">A function accepting a single string argument - output file path. Called on UI after successful query finish.</param>
		/// <param name="failure">A function accepting a single string argument - an error message. Called on UI if the query fails.</param>
		public static void RunMobileReportAsync(string json, Func<IDisposable> pleaseWait, Action<string> success, Action<string> failure)
		{
			// SourceFetch is read directly; the other keys are optional with defaults Pdf, not
			// export, the current online mode and a temp file from PrepareOutputFile. ReportFormat
			// must be an exact enum name, since Enum.Parse is case-sensitive and throws otherwise.
			var dict = JsonFactory.ParseAsDictionary(json);
			string reportXml = null;
			string sourceFetch = (string)dict["SourceFetch"];
			ReportFormat reportFormat = ReportFormat.Pdf;
			bool isExportOnly = false;
			bool online = Configuration.Instance.IsOnline;
			string outputFile;
			var value = default(object);
			if (dict.TryGetValue("ReportXml", out value))
				reportXml = (string)value;
			if (dict.TryGetValue("ReportFormat", out value))
				reportFormat = (ReportFormat)Enum.Parse(typeof(ReportFormat), (string)value);
			if (dict.TryGetValue("IsExportOnly", out value))
				isExportOnly = MakeJSBool(value);
			if (dict.TryGetValue("IsOnline", out value))
				online = MakeJSBool(value);
			if (dict.TryGetValue("OutputFile", out value))
				outputFile = (string)value;
			else
				outputFile = PrepareOutputFile(reportFormat);
			RunMobileReport(reportXml, reportFormat, outputFile, sourceFetch, isExportOnly, online, pleaseWait, success, failure);
		}

		/// <summary>
		/// True only for bool true, int 1 and the strings "true", "True" and "1"; anything else,
		/// such as "TRUE" or 1.0, is false.
		/// </summary>
		static bool MakeJSBool(object o)
		{
			if (true.Equals(o) || 1.Equals(o) || "true".Equals(o) || "True".Equals(o) || "1".Equals(o))
				return true;
			return false;
		}

		/// <summary>
		/// Without ReportXml only an export can run, using the one-variable export report;
		/// unreadable XML goes to failure with the exception text. The callback passes either the
		/// exception text to failure or the output path to success.
		/// </summary>
		static void RunMobileReport(string reportXml, ReportFormat reportFormat, string outputFile, string sourceFetch, bool isExportOnly, bool online, Func<IDisposable> pleaseWait, Action<string> success, Action<string> failure)
		{
			Report report = null;
			if (String.IsNullOrEmpty(reportXml))
			{
				if (isExportOnly)
				{
					report = CreateExportDummyReport();
				}
				else
				{
					failure("ReportXml parameter must not be empty!");
					return;
				}
			}
			else
			{
				try
				{
					report = Deserialize(reportXml);
				}
				catch (Exception e)
				{
					failure("ReportXml parameter invalid:" + e);
					return;
				};
			}
			SetReportSourceFetch(report, sourceFetch);

			var req = new MobileReportRequest(report);
			req.IsExportOnly = isExportOnly;
			req.OutputFile = outputFile;
			req.Format = reportFormat;
			req.Callback = (object r) =>
			{
				if (req.Exception != null)
				{
					failure(req.Exception.ToString());
				}
				else
				{
					success(outputFile);
				}
			};
			if (pleaseWait != null)
				req.WaitWindow = pleaseWait();
			ExecuteRequest(req, online);
		}

		/// <summary>
		/// Runs the request on a new thread, catches any exception into req.Exception, then calls
		/// Completed on the main thread, so every callback runs there.
		/// </summary>
		private static void ExecuteRequest(MobileReportRequest req, bool online)
		{
			req.IsOnline = online;

			var thread = new System.Threading.Thread(() =>
			{
				try
				{
					req.Execute(null);
				}
				catch (Exception e)
				{
					req.Exception = e;
				}
				OnlineRepository.InvokeOnMainThread(x => ((IOnlineRequest)x).Completed(), req);

			});
			thread.Start();
		}

		#endregion

		#region E-Signature
		/// <summary>
		/// When signing completes, the signed result is saved as an attachment if CanSaveToNote
		/// allows.
		/// </summary>
		public void OnESignatureCompleted(Transaction transaction)
		{
			ESignatureController.OnESignatureCompleted(transaction, m_form, (trans) =>
			{
				if (CanSaveToNote())
				{
					SaveToNote();
				}
			}, m_documentView);
		}
		#endregion
	}
}
