/*
 * Report form for one or more questionnaires that adds a report-kind and a language drop-down
 * above the base report parameters. Initialize inserts both drop-downs. Load then loads the base
 * UI, fetches a shared mobile report named "AutomaticReport" and fills the drop-downs in the load
 * callback. Choosing a kind supplies either the first questionnaire's automatic report or the
 * shared generic report, or leaves a custom report to the base. The chosen language is applied to
 * all questionnaires only when the report is executed.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MobileCrm.Data.Logging.Usage;
using Renvaren.UI;

namespace MobileCrm.UI.Questionnaire
{
    class QuestionnaireReportController : MobileCrm.UI.Report.MobileReportController
    {
        List<Questionnaire> m_questionnaires;
        string m_autoReportData;
        string m_genericReportData;
        string m_language;

        /// <summary>
        /// Stays false until Initialize finishes, so changes of other items raised while the form
        /// is built are not passed to the base.
        /// </summary>
        bool m_initialized;

        readonly string m_languageDropDownId = "Language";
        readonly string m_reportKindDropDown = "ReportKind";

        /// <summary>
        /// The base is told whether exactly one questionnaire was given, and receives the same list
        /// as references.
        /// </summary>
        public QuestionnaireReportController(List<Questionnaire> questionnaires, string sourceFetch = null, string reportFileName = null)
            : base("renvaren_questionnaire", new List<IReference>(questionnaires), sourceFetch, questionnaires.Count == 1, null, reportFileName)
        {
            m_questionnaires = questionnaires;
        }

        protected override void Load()
        {
            // Need to load report UI
            base.Load();

            // and stored shared report
            m_autoReportData = m_questionnaires[0].AutoReport;
            // The automatic report text comes from the first questionnaire only, even when several
            // are given; the shared generic report is looked up by primary name.
            var rep = DynamicRepository.GetInstance("renvaren_mobilereport", null, false);
            var meta = rep.MetaEntity;
            var fetch = rep.Fetch.Clone();
            fetch.Entity.Filter.Where(meta.PrimaryFieldName, "AutomaticReport");

            // The drop-downs are filled whether or not the load failed, so after an error Custom
            // stays available; the last argument shows a wait message meanwhile.
            rep.LoadSingle(Configuration.Instance.IsOnline, fetch, (generic, error) =>
            {
                if (error != null)
                {
                    Form.SayError(error);
                }
                else if (generic != null)
                {
                    m_genericReportData = (string)generic["renvaren_data"];
                }
                InitReportKindDropDown();
                InitLanguageDropDown();
            },
            () => Form.ShowLocalizedWait("Msg.Loading"));
        }

        private void InitReportKindDropDown()
        {
            var repKind = new List<KeyValuePair<string, object>>();
            // Options are listed as Automatic, Generic, Custom; each of the first two appears only
            // when its data exists, while Custom is always present.
            if (m_autoReportData != null)
                repKind.Add(new KeyValuePair<string, object>("Automatic", ReportSelectionKind.Automatic));
            if (m_genericReportData != null)
                repKind.Add(new KeyValuePair<string, object>("Generic (Legacy)", ReportSelectionKind.Generic));
            repKind.Add(new KeyValuePair<string, object>("Custom", ReportSelectionKind.Custom));

            var ddl = m_detailView[m_reportKindDropDown] as IDetailItemComboBox;
            // With a real choice, the separate Report picker is hidden until Custom is chosen.
            // With Custom alone, the kind drop-down is hidden and set to Custom.
            if (repKind.Count > 1)
            {
                ddl.ListDataSource = repKind;
                var report = m_detailView["Report"];
                report.Label = string.Empty;
                report.IsVisible = false;

                // For named reports select Custom report kind, so the fetchxml based report is loaded after "Run" is executed
                ddl.Value = string.IsNullOrEmpty(InitialReportName) ? repKind[0].Value : ReportSelectionKind.Custom;
            }
            else
            {
                ddl.IsVisible = false;
                ddl.Value = repKind[0].Value;
            }
        }

        private void InitLanguageDropDown()
        {
            // Languages come from the first questionnaire; new CultureInfo throws for a name that
            // is not a known culture.
            string[] locIds = m_questionnaires[0].AvailableLocalizations;
            List<KeyValuePair<string, object>> langIds = new List<KeyValuePair<string, object>>();
            foreach (string lid in locIds)
            {
                string lDisp = (new CultureInfo(lid)).NativeName;
                langIds.Add(new KeyValuePair<string, object>(lDisp, lid));
            }

            // With no localizations the drop-down stays hidden and m_language stays null, so
            // execution leaves every LanguageID as it was.
            if (langIds.Count > 0)
            {
                var ddl = m_detailView[m_languageDropDownId] as IDetailItemComboBox;
                ddl.ListDataSource = langIds;
                ddl.Value = m_questionnaires[0].LanguageID;
                ddl.IsVisible = true;
            }
        }

        protected override void Initialize()
        {
            m_bSkipSourceItem = true;
            base.Initialize();

            var kind = m_detailView.CreateItem<IDetailItemComboBox>();
            kind.Name = m_reportKindDropDown;
            kind.Label = Localization.Get("ReportForm.Report");
            kind.DisplayMember = "Key";
            kind.ValueMember = "Value";
            kind.IsEnabled = true;
            // Kind is inserted at position 0 and language at 1, ahead of the base items.
            m_detailView.InsertItem(0, kind, ControllerFactory.Instance.DefaultDetailItemStyle);

            var lang = m_detailView.CreateItem<IDetailItemComboBox>();
            lang.Name = m_languageDropDownId;
            lang.Label = Localization.Get("ReportForm.Language");
            lang.DisplayMember = "Key";
            lang.ValueMember = "Value";
            lang.IsEnabled = true;
            lang.IsVisible = false;
            m_detailView.InsertItem(1, lang, ControllerFactory.Instance.DefaultDetailItemStyle);

            // Moves the first parameter index past the two inserted items.
            m_firstParameterIndex += 2;
            m_initialized = true;
        }

        protected override void OnDetailItemChanged(object sender, DetailViewItemArgs e)
        {
            var itemName = e.Item.Name;

            if (itemName == m_reportKindDropDown)
            {
                // Clears earlier report data before the new kind supplies its own.
                SetReportData(null);
                var reportItem = m_detailView["Report"];
                var kind = (ReportSelectionKind)e.Item.Value;
                if (kind == ReportSelectionKind.Automatic || kind == ReportSelectionKind.Generic)
                {
                    SetReport(kind == ReportSelectionKind.Automatic ? m_autoReportData : m_genericReportData, !m_singleRecord);
                    // AutoRun is consumed once, so only the first Automatic or Generic selection
                    // runs the report by itself.
                    if (AutoRun)
                    {
                        AutoRun = false;
                        OnExecuteReport(false);
                    }
                }
                else if (m_reloadReportOnSelectionChanged)
                {
                    // Custom reloads the selected report only when the base requests a reload on
                    // selection change.
                    LoadReportData((IReference)reportItem.Value);
                }
                reportItem.IsVisible = kind == ReportSelectionKind.Custom;
            }
            else if (itemName == m_languageDropDownId)
            {
                // Kept until execution; the questionnaires' LanguageID is not changed here.
                m_language = (string)e.Item.Value;
            }
            else if (m_initialized)
                base.OnDetailItemChanged(sender, e);
        }

        protected override void OnExecuteReport(bool saveImmediately = false)
        {
            // The kind is logged only when the drop-down holds a ReportSelectionKind value.
            var reportKind = m_detailView[m_reportKindDropDown]?.Value as ReportSelectionKind?;
            if (reportKind.HasValue)
                UsageLogger.LogFeature("Questionnaire.RunMobileReport", "renvaren_questionnaire", reportKind.ToString());
            // The chosen language is the one the questionnaires' localized texts are taken in.
            if (m_language != null)
                m_questionnaires.ForEach(q => q.LanguageID = m_language);
            base.OnExecuteReport(saveImmediately);
        }
    }
}
