/*
 * Shows a map that combines several entity lists, each drawn with its own pin colour and offered
 * as an option of one multi-select "entity" filter. The list of entities comes from a UI
 * configuration file (a version header, then one entry per line), or else from the built-in
 * candidates that can be shown on a map. Initialize builds the map view, list view and aggregate
 * controller. Load then optionally attaches an audit analyser and reloads. A hot-reload event for
 * the matching configuration rebuilds the entity set in place. The nested controller tags every
 * fetch it prepares with the index of the entity map that produced it, so fetched records can be
 * routed back to that map for location and annotation.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Web;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MobileCrm.Controllers
{
  public class MapForm : FormController
  {
    public bool AuditAnalysisEnabled { get; set; }

    private static readonly string[] ConfiguredMapEntities = { "account", "contact", "lead" };
    /// <summary>
    /// Evaluated lazily on each enumeration: a candidate is kept only if metadata knows it, it is
    /// enabled, it is readable and it has GPS fields.
    /// </summary>
    public static IEnumerable<string> MapEntities
    {
      get
      {
        return ConfiguredMapEntities.Where(entity =>
        {
          MetaEntity me;
          return Metadata.Entities.TryGetValue(entity, out me) && me.IsEnabled && me.CanRead() && DynamicEntity.EntityHasGpsFields(me);
        });
      }
    }

    /// <summary>
    /// Without an external configuration this is true only if at least one candidate entity
    /// qualifies; otherwise it only checks that the configuration file for the parsed name exists.
    /// </summary>
    public static bool CheckConfiguration(string name)
    {
      Configuration conf = Configuration.Instance;

      if (string.IsNullOrEmpty(conf.ExternalConfiguration))
        return MapEntities.Any();

      name = ParseConfigurationName(name);
      return conf.UIConfigExists(null, name);
    }

    private string m_title;
    private string m_configFile;
    private AggregateMapController m_mapController;

    public MapForm(string title, string configurationFile)
    {
      m_title = title;
      m_configFile = ParseConfigurationName(configurationFile);
    }

    /// <summary>
    /// Example: null or "" gives "Controllers\\MapForm", and "Sales" gives
    /// "Controllers\\SalesForm".
    /// </summary>
    private static string ParseConfigurationName(string name)
    {
      if (string.IsNullOrEmpty(name))
        name = "Map";
      return "Controllers\\" + name + "Form";
    }

    /// <summary>
    /// Returns raw entry lines. The first line must be "V1" or "V2" or an exception is thrown. A
    /// missing file, a file with only the header, or no external configuration all fall back to the
    /// qualifying candidate entities.
    /// </summary>
    private List<string> LoadConfiguration()
    {
      List<string> config = new List<string>();

      Configuration conf = Configuration.Instance;
      if (!string.IsNullOrEmpty(conf.ExternalConfiguration))
      {
        using (StreamReader sr = conf.OpenUIConfig(typeof(MapForm), m_configFile, true))
        {
          if (sr != null)
          {
            string line = sr.ReadLine();
            if (line != "V1" && line != "V2")
              throw new InvalidOperationException("Unsupported MapForm version" + line);

            while ((line = sr.ReadLine()) != null)
              config.Add(line);
          }
        }
      }

      if (config.Count == 0)
        config.AddRange(MapEntities);

      return config;
    }

    protected override void Initialize()
    {
      m_form.Caption = m_title;
      m_form.CanMaximize = true;

      // When the map view is HTML-based, a provider-specific HTML map controller is created for
      // it, with visualisations turned on for audit analysis.
      IMapView mapView = m_form.AddView<IMapView>("Map", Localization.Get("Map.Map"));
      var htmlMapView = mapView as IHtmlMapView;
      if (htmlMapView != null)
      {
        IHtmlMapController mapController = HtmlMapController.Create(htmlMapView, Platform.MapProvider);
        if (AuditAnalysisEnabled)
          mapController.EnableVisualizations = true;
      }

      List<string> config = LoadConfiguration();

      m_mapController = new AggregateMapController();

      // The "Config" command exists only with audit analysis on. The analyser is assigned later in
      // Load and may stay null, hence the check; setup finishes by reloading the map.
      m_form.PrimaryCommand = AuditAnalysisEnabled ? Command.Create<MapController>(m_mapController, "Config", c =>
      {
        if (c.AuditAnalyser != null)
          c.AuditAnalyser.ShowSetup(m_form, c.Reload);
      }) : null;

      IFilterListView listView = (IFilterListView)m_form.CreateView(typeof(IFilterListView));
      m_mapController.Setup(mapView, listView, config);
    }

    protected override void Load()
    {
      // The analyser must be set before Reload so that the first load already uses it.
      if (AuditAnalysisEnabled)
      {
        if (AuditAnalyzer.IsEnabled())
        {
          m_mapController.AuditAnalyser = new AuditAnalyzer();
        }
        else
        {
          m_form.SayText("Mobile Auditing is disabled.");
        }
      }
      m_mapController.Reload();

      base.Load();
    }

    public override void OnApplicationEvent(ApplicationEvent e)
    {
      // Events are ignored until the controller has loaded, and again after the form closes,
      // because OnFormClosed clears IsLoaded.
      if (m_mapController?.IsLoaded ?? false)
      {
        if (e.Kind == ApplicationEventKind.ConfigurationChanged)
        {
          HotReloadEventArgs hotReloadArgs = e.Arguments as HotReloadEventArgs;
          // Only a map hot reload whose changed file is this form's configuration name plus
          // ".generated.bin" rebuilds the entities. A fresh list view is created, the map reloads,
          // and the event is not passed on.
          if (hotReloadArgs != null && hotReloadArgs.ConfigType == HotReloadConfigType.Map && hotReloadArgs.AffectsConfig(m_configFile + ".generated.bin"))
          {
            var config = LoadConfiguration();
            var listView = (IFilterListView)m_form.CreateView(typeof(IFilterListView));
            m_mapController.ConfigureEntities(config, listView);
            m_mapController.Reload();
            return;
          }
        }

        m_mapController.OnApplicationEvent(e);
        base.OnApplicationEvent(e);
      }
    }

    public override void Show()
    {
      UsageLogger.LogUiNavigation("Map", null, null);
      base.Show();
    }

    protected override void OnFormClosed(object sender, EventArgs e)
    {
      m_mapController.IsLoaded = false;
    }

    /// <summary>
    /// Presents several per-entity maps as one map controller, choosing which of them take part
    /// through the "entity" filter.
    /// </summary>
    class AggregateMapController : MapController
    {
      /// <summary>
      /// Index order here is the value stored in each fetch's Tag, so it must not change between
      /// preparing queries and reading results.
      /// </summary>
      private List<EntityMap> m_maps;
      FilterGroup m_filterGroup;

      private class EntityMapWithSelectionInfo
      {
        public EntityMapWithSelectionInfo(EntityMap controller, bool isSelected)
        {
          Controller = controller;
          IsSelected = isSelected;
        }

        public EntityMap Controller { get; }
        public bool IsSelected { get; set; }
      }

      public void Setup(IMapView mapView, IFilterListView listView, List<string> config)
      {
        m_filterGroup = new FilterGroup();
        m_maps = new List<EntityMap>();

        ConfigureEntities(config, listView);

        mapView.EmptyFilterText = Localization.Format("FmtSearch", string.Empty);

        mapView.FilterGroup = m_filterGroup;
        mapView.IsFilterVisible = true;
        SetView(mapView);
      }

      /// <summary>
      /// Can be called again on hot reload: the existing filter is emptied and reused rather than
      /// added twice.
      /// </summary>
      internal void ConfigureEntities(List<string> config, IFilterListView listView)
      {
        FilterItem entityFilter;
        if (m_filterGroup.TryGetValue("entity", out entityFilter))
        {
          entityFilter.Values.Clear();
          entityFilter.SelectedItems.Clear();
          m_maps.Clear();
        }
        else
        {
          entityFilter = new FilterItem("entity", Localization.Get("Entity"));
          entityFilter.IsMultiSelect = true;
          m_filterGroup.Filters.Add(entityFilter);
        }

        string[] colors = { "Red", "Green", "Yellow", "Grey", "Blue" };
        var sortedEntitiyPairsList = new SortedList<string, EntityMapWithSelectionInfo>();
        // Entry format is "name" or "name;view". A leading '#' keeps the entity but leaves it
        // unselected, and "##xml;…" passes the rest to SetupAllowedViews. Example:
        // "#contact;Active" gives name "contact", view "Active", unselected.
        foreach (string item in config)
        {
          string view = null;

          string name = item;
          if (string.IsNullOrEmpty(name))
            continue;
          int i = name.IndexOf(';');
          // A semicolon at index 0 or 1 is not treated as a separator, so the whole entry stays
          // the name.
          if (i > 1)
          {
            name = item.Substring(0, i);
            view = item.Substring(i + 1);
          }

          bool isSelected = true;
          if (name[0] == '#')
          {
            if (name == "##xml")
            {
              SetupAllowedViews(view);
              continue;
            }

            name = name.Substring(1);
            isSelected = false;
          }

          // Entries naming a disabled entity, or one for which EntityMap.TryCreate returns null,
          // are skipped without an error.
          if (Metadata.IsEntityEnabled(name))
          {
            string plural = Localization.GetPlural(name);
            BaseEntityList list = ControllerFactory.Instance.GetListController(name);
            if (!string.IsNullOrEmpty(view))
            {
              // Restricts the list to the single configured view; the option label becomes that
              // view's label unless the view is "Default".
              list.AllowedViews = new Dictionary<string, string> { { view, view } };
              if (view != "Default")
                plural = Localization.GetComponentLabel(name, "View", view);
            }
            list.SetView(MobileCrm.UI.ViewMode.Map, listView);

            EntityMap entityMap = EntityMap.TryCreate(list);
            if (entityMap != null)
            {
              // Colours cycle by how many maps were already added. Example: the sixth map has
              // index 5, and 5 % 5 = 0 gives "Controls.pinRed.png".
              entityMap.DefaultPinImage = string.Format("Controls.pin{0}.png", colors[m_maps.Count % colors.Length]);
              m_maps.Add(entityMap);
              // SortedList.Add throws ArgumentException if two entries produce the same label.
              sortedEntitiyPairsList.Add(plural, new EntityMapWithSelectionInfo(entityMap, isSelected && entityFilter.IsMultiSelect));
            }
          }
        }

        // Options are added in label order, so SelectedItems holds positions in this sorted order,
        // not m_maps indices; each option's value is the EntityMap itself.
        for (int i = 0; i < sortedEntitiyPairsList.Count; i++)
        {
          entityFilter.AddOption(sortedEntitiyPairsList.Keys[i], sortedEntitiyPairsList.Values[i].Controller);
          if (sortedEntitiyPairsList.Values[i].IsSelected)
            entityFilter.SelectedItems.Add(i);
        }
      }

      /// <summary>
      /// Does nothing when the map view has no filters, and passes this aggregate as the sender.
      /// </summary>
      private void OpenNewEntityForm(EntityMap entityMap, LongPressEventArgs e, Action<BaseEntityForm> formOpened)
      {
        if (MapView.FilterGroup.Filters.Count > 0)
        {
          entityMap?.OpenNewEntityForm(this, e, formOpened);
        }
      }

      /// <summary>
      /// Uses only the first filter's selected options and keeps those whose list can create
      /// records. With several, the user picks from a message box whose chosen index selects the
      /// matching map; with one it opens directly; with none nothing happens.
      /// </summary>
      public override void OpenNewEntityForm(MapController sender, LongPressEventArgs e, Action<BaseEntityForm> formOpened)
      {
        FilterGroup filterGroup = MapView.FilterGroup;
        if (filterGroup != null && filterGroup.Filters.Count > 0)
        {
          FilterItem filterItem = filterGroup.Filters[0];
          if (filterItem.SelectedItems.Count <= 0)
            return;


          var choices = new List<string>();
          var entitymaps = new List<EntityMap>();
          foreach (int i in filterItem.SelectedItems)
          {
            var pair = filterItem.Values[i];
            if (pair.Value is EntityMap map && map.PairedList.CanCreate(false))
            {
              choices.Add(pair.Key);
              entitymaps.Add(pair.Value as EntityMap);
            }
          }


          if (entitymaps.Count > 1)
          {
            View.Form.MessageBox(
                x => OpenNewEntityForm(entitymaps.ElementAt(x), e, formOpened), Localization.Get("Msg.ChooseEntity"),
                true, Localization.Get("Cmd.Cancel"), choices.ToArray());
          }
          else if (entitymaps.Count == 1)
          {
            OpenNewEntityForm(entitymaps[0], e, formOpened);
          }
        }
      }

      protected override void UpdateCaption()
      {
        MapView.Caption = m_filterGroup["entity"].SelectedText;
      }

      /// <summary>
      /// When SelectedValue is null every map is asked; otherwise only the map equal to it by
      /// reference is asked.
      /// </summary>
      public override bool IsEntityFromList(IReference entity)
      {
        object filter = m_filterGroup["entity"].SelectedValue;

        for (int i = 0; i < m_maps.Count; i++)
        {
          EntityMap map = m_maps[i];
          if (filter == null || filter == map)
          {
            if (map.IsEntityFromList(entity))
              return true;
          }
        }

        return false;
      }

      public override MapController.EntityAnnotation GetEntityAnnotation(DynamicEntity entity)
      {
        return GetChildController(entity).GetEntityAnnotation(entity);
      }

      public override bool GetEntityLocation(DynamicEntity entity, out double lat, out double lon)
      {
        return GetChildController(entity).GetEntityLocation(entity, out lat, out lon);
      }

      /// <summary>
      /// Relies on the Tag written in OnPrepareQueries; a fetch prepared elsewhere without that
      /// integer Tag cannot be routed here.
      /// </summary>
      private EntityMap GetChildController(DynamicEntity entity)
      {
        return m_maps[(int)entity.Repository.Fetch.Tag];
      }

      /// <summary>
      /// Multi-select collects every selected map; otherwise it uses the single selected value. A
      /// null SelectedValue lets all maps prepare queries.
      /// </summary>
      public override void OnPrepareQueries(List<Fetch> requests, string searchText, double[] location, double[] excludedArea)
      {
        List<object> filters = null;
        FilterItem filterItem = m_filterGroup["entity"];
        if (filterItem.IsMultiSelect)
        {
          filters = filterItem.SelectedItems.Select(x => filterItem.Values[x].Value).ToList<object>();
        }
        else
        {
          filters = new List<object> { filterItem.SelectedValue };
        }

        object selectedFilter = filterItem.SelectedValue;

        for (int i = 0; i < m_maps.Count; i++)
        {
          EntityMap map = m_maps[i];
          if (selectedFilter == null || filters.Contains(map))
          {
            // Fetches added by this map are tagged with its index. Example: with 2 requests
            // already queued, map 1 adding 2 more sets requests[2] and requests[3] Tag to 1.
            int count = requests.Count;
            map.OnPrepareQueries(requests, searchText, location, excludedArea);
            for (int n = count; n < requests.Count; n++)
              requests[n].Tag = i;
          }
        }
      }
    }
  }
}
