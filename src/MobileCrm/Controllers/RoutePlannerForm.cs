/*
 * Runs the route planner screen. It builds a form with a map view, a filter list and an embedded
 * web frame, then gives them and a configuration text to a RouteController that does the route
 * work. The form also serves as the controller's settings source: it passes stored locations and
 * route bounds through to AppSettings and supplies fixed appointment defaults. Configuration is
 * read from external UI config files when an external configuration is set; otherwise the route
 * plan uses a built-in text and opening hours get null. Initialize must run before Load, and a hot
 * reload of the route plan config rebuilds the form by repeating that order.
 */
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.RoutePlan;
using MobileCrm.UI.Web;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MobileCrm.Controllers
{
    public class RoutePlannerForm : FormController, RouteController.IRouteSettings
    {
        internal const double RelativeMapWidth = 0.6;

        RouteController _mapController;
        RouteIFrame _myRouteIFrame;
        string _title;
        string _configFile;
        /// <summary>
        /// Used by LoadConfiguration when no external configuration is set or the file cannot be
        /// opened; its entity and status values match the defaults returned in the IRouteSettings
        /// region below (appointment, statuscode, 3, 4).
        /// </summary>
        const string DefaultConfig =
@"V1
appointment;scheduledstart;scheduledend;regardingobjectid
statuscode;3;4
appointment.My Appointments
account.*";

        /// <summary>
        /// Fixed path that does not go through ParseConfigurationName, so the name given to the
        /// constructor does not affect which opening hours file is read.
        /// </summary>
        private static readonly string openingHoursConfigFile = @"Controllers\openinghours";

        public RoutePlannerForm(string title, string configurationFile)
        {
            _title = title;
            // Kept with its "Controllers\" prefix because OnApplicationEvent appends
            // ".generated.bin" to it when matching hot reload events.
            _configFile = ParseConfigurationName(configurationFile);
        }

        /// <summary>
        /// Without an external configuration the built-in text would be used, so availability then
        /// depends only on MapForm.MapEntities having entries; otherwise the named config file must
        /// exist.
        /// </summary>
        public static bool CheckConfiguration(string name)
        {
            Configuration conf = Configuration.Instance;
            if (string.IsNullOrEmpty(conf.ExternalConfiguration))
            {
                return MapForm.MapEntities.Any();
            }

            string configFile = ParseConfigurationName(name);
            return conf.UIConfigExists(null, configFile);
        }

        /// <summary>
        /// Example: null or "" gives "Controllers\RoutePlan", and "Sales" gives
        /// "Controllers\Sales".
        /// </summary>
        private static string ParseConfigurationName(string name)
        {
            if (string.IsNullOrEmpty(name))
                name = "RoutePlan";

            return @"Controllers\" + name;
        }

        /// <summary>
        /// Never returns null. The caller owns the reader and must dispose it, as Initialize does
        /// with a using block.
        /// </summary>
        TextReader LoadConfiguration()
        {
            Configuration conf = Configuration.Instance;
            if (!string.IsNullOrEmpty(conf.ExternalConfiguration))
            {
                var file = conf.OpenUIConfig(typeof(RoutePlannerForm), _configFile, true);
                if (file != null)
                    return file;
            }
            return new StringReader(DefaultConfig);
        }

        /// <summary>
        /// Can return null, so SetupOpeningHours is passed null when there is no external
        /// configuration or no file; a using block over null is allowed and simply skips disposal.
        /// </summary>
        TextReader LoadOpeningHoursConfig()
        {
            Configuration conf = Configuration.Instance;
            if (!string.IsNullOrEmpty(conf.ExternalConfiguration))
            {
                var file = conf.OpenUIConfig(typeof(RoutePlannerForm), openingHoursConfigFile, true);
                if (file != null)
                    return file;
            }
            return null;
        }

        protected override void Initialize()
        {
            m_form.Caption = _title;
            m_form.CanMaximize = true;
            var routePlanView = m_form.AddView<IRoutePlanView>("RoutePlanner", Localization.Get("RoutePlanner.RoutePlanner"));
            IMapView mapView = routePlanView.MapView;

            if (mapView is IHtmlMapView htmlMap)
                HtmlMapController.Create(htmlMap, Platform.MapProvider);

            // Created through CreateView rather than AddView and handed only to the controller's
            // Setup.
            IFilterListView filterListView = (IFilterListView)m_form.CreateView(typeof(IFilterListView), null, null);

            // The frame is pointed at its page before the controller is built, and Init then links
            // the frame back to that controller, so these steps keep this order.
            _myRouteIFrame = new RouteIFrame(routePlanView.IFrameView);
            string url = WebController.MakeLocalOrContentUrl("/RoutePlanner/MyRoute.html");
            _myRouteIFrame.Initialize(url);

            _mapController = new RouteController(_title, _myRouteIFrame, this);
            _myRouteIFrame.Init(_mapController, routePlanView);
            using (var reader = LoadConfiguration())
            {
                // Route configuration is applied before opening hours. ViewingMode is only read
                // after both setups, and in viewing mode no Save primary command is set.
                _mapController.Setup(mapView, filterListView, reader);
            }

            using (var reader = LoadOpeningHoursConfig())
            {
                _mapController.SetupOpeningHours(reader);
            }

            if (!_mapController.ViewingMode)
                m_form.PrimaryCommand = Command.Create<RouteController>(_mapController, "Save", m => m.Save());


            // With enhanced optimization the secondary command becomes an "Action" menu holding
            // NavigateTo and OptimizationSettings; otherwise it is a single NavigateTo command.
            if (_mapController.IsEnhancedOptimization)
            {
                // New commands
                var navigateToCommand = new FormCommand
                {
                    Name = "NavigateTo",
                    Label = Localization.Get("Cmd.NavigateTo"),
                    IsEnabled = true,
                    IsSecondary = true
                };

                var optimizationSettingsCommand = new FormCommand
                {
                    Name = "OptimizationSettings",
                    Label = Localization.Get("RoutePlanner.CmdOptimizationSettings"),
                    IsEnabled = true,
                    IsSecondary = true
                };

                // Dispatches on the command's Name, so the names here must match those set on the
                // FormCommand objects above; other names are ignored.
                m_form.SecondaryCommand = new FormCommandAdapter(m_form, (FormCommand cmd) =>
                {
                    switch (cmd.Name)
                    {
                        case "NavigateTo":
                            _mapController.Navigate();
                            break;
                        case "OptimizationSettings":
                            ShowOptimizationOptions(false);
                            break;
                    }
                }, new[]{ navigateToCommand, optimizationSettingsCommand}, "Action");
            }
            else
            {
                m_form.SecondaryCommand = Command.Create<RouteController>(_mapController, "NavigateTo", m => m.Navigate());
            }
        }

        /// <summary>
        /// Static because the static label arrays below are built with it. Example: 0 gives the
        /// localized "Cmd.None" text, and 5 gives "5 min".
        /// </summary>
        private static string GetMinutesLabel(int minutes) => minutes == 0 ? Localization.Get("Cmd.None") : $"{minutes} min";

        /// <summary>
        /// The positions 0, 1 and 2 of this array are the selection numbers handled by the switch
        /// in ShowOptimizationOptions, so the order must stay in step with it.
        /// </summary>
        private string[] GetOptimizationSettingLabels() => new[] {
            Localization.Get("RoutePlanner.CmdVisitBufferMinutes") + " " + GetMinutesLabel(_mapController.OptimizationSettings.VisitBufferMinutes),
            Localization.Get("RoutePlanner.CmdVisitRoundUpMinutes") + " " + GetMinutesLabel(_mapController.OptimizationSettings.VisitRoundUpMinutes),
            Localization.Get("RoutePlanner.CmdAllowDepartureTimeChange") + " " + GetAllowDepartureTimeChangeLabel()
        };
        private string GetAllowDepartureTimeChangeLabel() => 
                Localization.Get(_mapController.OptimizationSettings.AllowDepartureTimeChange 
                ? "RoutePlanner.CmdAllowDepartureTimeChangeYes" 
                : "RoutePlanner.CmdAllowDepartureTimeChangeNo");

        /// <summary>
        /// Runs a menu loop. The top menu lists the three settings. Choosing one opens a submenu or
        /// flips a flag, then reopens the top menu with saveCurrentOptionsFirst set, so each change
        /// is saved before the menu shows again. Any selection other than 0, 1 or 2 falls through
        /// the switch and ends the loop.
        /// </summary>
        private void ShowOptimizationOptions(bool saveCurrentOptionsFirst)
        {
            // Stops the loop once the form is closed or hidden, since the callbacks can arrive
            // after that.
            if (m_form?.Visible != true)
                return;

            if (saveCurrentOptionsFirst)
                _mapController.SaveOptimizationSettings();

            m_form.MessageBox((int selectedSettings) =>
            {
                switch (selectedSettings)
                {
                    case 0:
                        m_form.MessageBox((int selectedValue) =>
                            {
                                // The label array has one extra "Cmd.Done" entry at index Count (8
                                // here), so choosing it keeps the old value but still returns to
                                // the top menu. Example: index 3 maps to 5 minutes.
                                if (selectedValue < SupportedVisitBufferSizes.Count)
                                {
                                    var newValue = SupportedVisitBufferSizes[selectedValue];
                                    UsageLogger.LogFeature("RoutePlanner.OptimizeRouteOption.VisitBufferMinutes", null, newValue.ToString(CultureInfo.InvariantCulture));
                                    _mapController.OptimizationSettings.VisitBufferMinutes = newValue;
                                }
                                ShowOptimizationOptions(true);
                            },
                            "RoutePlanner.CmdVisitBufferMinutes", null, SupportedVisitBufferSizeLabels);
                        break;
                    case 1:
                        m_form.MessageBox((int selectedValue) =>
                        {
                            if (selectedValue < SupportedVisitRoundUpTimes.Count)
                            {
                                var newValue = SupportedVisitRoundUpTimes[selectedValue];
                                UsageLogger.LogFeature("RoutePlanner.OptimizeRouteOption.VisitRoundUpTime", null, newValue.ToString(CultureInfo.InvariantCulture));
                                _mapController.OptimizationSettings.VisitRoundUpMinutes = newValue;
                            }
                            ShowOptimizationOptions(true);
                        },
                            "RoutePlanner.CmdVisitRoundUpMinutes", "Cmd.Done", SupportedVisitRoundUpTimeLabels);

                        break;
                    case 2:
                        // This setting has no submenu; it toggles at once and logs the new value
                        // as "True" or "False".
                        var newAllowDepartureTimeChange = !_mapController.OptimizationSettings.AllowDepartureTimeChange;
                        UsageLogger.LogFeature("RoutePlanner.OptimizeRouteOption.DepartureTimeChange", null, newAllowDepartureTimeChange.ToString(CultureInfo.InvariantCulture));
                        _mapController.OptimizationSettings.AllowDepartureTimeChange = newAllowDepartureTimeChange;
                        ShowOptimizationOptions(true);
                        break;
                }
            }, "RoutePlanner.TitleOptimizationSettings", "Cmd.Done", GetOptimizationSettingLabels());
        }


        protected override void Load()
        {
            // The frame is marked loaded before Reload runs.
            _myRouteIFrame.IsLoaded = true;
            _mapController.Reload();

            base.Load();
        }

        public override void Show()
        {
            UsageLogger.LogUiNavigation("RoutePlanner");
            base.Show();
        }

        /// <summary>
        /// Dirty state belongs to the controller, so the base form's save prompts follow the
        /// controller's unsaved route changes.
        /// </summary>
        protected override bool IsDirty { get => _mapController.IsDirty; set => _mapController.IsDirty = value; }

        #region RouteController.IRouteSettings

        /// <summary>
        /// Keys are menu positions from 0 to Count-1 and values are minutes; example: position 4
        /// gives 8 minutes.
        /// </summary>
        static readonly Dictionary<int, int> SupportedVisitBufferSizes = new Dictionary<int, int>
        {
                { 0, 0},
                { 1, 1},
                { 2, 3},
                { 3, 5},
                { 4, 8},
                { 5, 10},
                { 6, 15},
                { 7, 30},
        };
        /// <summary>
        /// Gives "None", "1 min", "3 min" and so on up to "30 min", then "Cmd.Done", for 9 entries.
        /// Union drops duplicates, so every label must stay distinct or the positions stop matching
        /// the dictionary keys.
        /// </summary>
        static readonly string[] SupportedVisitBufferSizeLabels = SupportedVisitBufferSizes.Values.Select(GetMinutesLabel).Union(new[] { "Cmd.Done" }).ToArray();

        static readonly Dictionary<int, int> SupportedVisitRoundUpTimes = new Dictionary<int, int>
        {
                { 0, 0},
                { 1, 5},
                { 2, 10},
                { 3, 15},
                { 4, 20},
                { 5, 30},
                { 6, 60},
        };
        static readonly string[] SupportedVisitRoundUpTimeLabels = SupportedVisitRoundUpTimes.Values.Select(GetMinutesLabel).Union(new[] { "Cmd.Done" }).ToArray();

        /// <summary>
        /// These settings are read and written straight through to AppSettings.Instance, with no
        /// copy kept here.
        /// </summary>
        string RouteController.IRouteSettings.HomeLocation { get => AppSettings.Instance.HomeLocation; set => AppSettings.Instance.HomeLocation = value; }
        string RouteController.IRouteSettings.WorkLocation { get => AppSettings.Instance.WorkLocation; set => AppSettings.Instance.WorkLocation = value; }
        string RouteController.IRouteSettings.CustomLocations { get => AppSettings.Instance.CustomLocations; set => AppSettings.Instance.CustomLocations = value; }
        int? RouteController.IRouteSettings.LastRouteStart { get => AppSettings.Instance.LastRouteStart; set => AppSettings.Instance.LastRouteStart = value; }
        int? RouteController.IRouteSettings.LastRouteEnd { get => AppSettings.Instance.LastRouteEnd; set => AppSettings.Instance.LastRouteEnd = value; }
        /// <summary>
        /// Automatic defers to the platform; otherwise only Metric gives true.
        /// </summary>
        bool RouteController.IRouteSettings.UseMetricSystem { get => AppSettings.Instance.DistanceUnits == DistanceUnits.Automatic ? Platform.Instance.UsesMetricSystem : AppSettings.Instance.DistanceUnits == DistanceUnits.Metric; }
        
        string RouteController.IRouteSettings.DefaultEntityName => "appointment";
        string RouteController.IRouteSettings.DefaultStatusField => "statuscode";
        string RouteController.IRouteSettings.DefaultOrganizerField => "organizer";
        int RouteController.IRouteSettings.DefaultCompletedStatus => 3;
        int RouteController.IRouteSettings.DefaultCanceledStatus => 4;
        /// <summary>
        /// Asks the user for a record type, then calls onDone whether or not a record type was set
        /// on the entity.
        /// </summary>
        void RouteController.IRouteSettings.SetSelectedRecordType(DynamicEntity entity, Action onDone) =>
            RecordTypeController.AskForRecordTypeAsync(entity.EntityName, null, Form, false, 
                rtOptions =>
                {
                    TrySetSelectedRecordType(rtOptions, entity);
                    onDone?.Invoke();
                });

        private bool TrySetSelectedRecordType(Dictionary<String, Object> options, DynamicEntity entity)
        {
            const String RecordTypeIdAttr = "recordtypeid";
            return options != null
                && options.TryGetValue("@initialize", out Object om)
                && ((Dictionary<String, Object>)om).TryGetValue(RecordTypeIdAttr, out Object rt)
                && entity.TrySetValue(RecordTypeIdAttr, rt);
        }

        #endregion RouteController.IRouteSettings

        protected override void TrySave(bool willClose, Action continueWith)
        {
            // willClose is not passed on; the controller's Save runs continueWith.
            _mapController.Save(continueWith);
        }

        public override void AskSave(Action continueWith = null)
        {
            // Skips the save prompt while the controller is already saving.
            if (!_mapController.Saving)
                base.AskSave(continueWith);
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            // Clearing both flags makes OnApplicationEvent ignore events after the form closes.
            _mapController.IsLoaded = false;
            _myRouteIFrame.IsLoaded = false;
        }

        public override void OnApplicationEvent(ApplicationEvent e)
        {
            if (_mapController?.IsLoaded == true)
            {
                if (e.Kind == ApplicationEventKind.ConfigurationChanged)
                {
                    if (e.Arguments is HotReloadEventArgs args
                        && args.ConfigType == HotReloadConfigType.RoutePlan
                        && args.AffectsConfig(_configFile + ".generated.bin"))
                    {
                        // Rebuilds the form in the normal creation order: Initialize creates a new
                        // frame and controller, then EndCreate, Load and Show. The return keeps
                        // the event from reaching the base class.
                        m_form.Dispose();
                        m_form = FormFactory.Create();
                        Initialize();
                        m_form.EndCreate();
                        Load();
                        m_form.Show();
                        return;
                    }
                }

                if (e.Kind == ApplicationEventKind.BackgroundSyncCompleted)
                {
                    // A background sync reloads the route only when there are no unsaved edits, so
                    // local changes are not overwritten. Any other kind of event, including a
                    // config change that does not match, goes to the base class.
                    if (!_mapController.IsDirty)
                        _mapController.ReloadRouteAsync();
                }
                else
                {
                    base.OnApplicationEvent(e);
                }
            }
        }
    }
}
