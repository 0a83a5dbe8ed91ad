/*
 * Drives a dynamic entity list. It reads list views from a text configuration and builds row
 * templates, including generated column headers and wider alternative rows. It builds each query
 * from the view's serialized fetch plus the search buttons, relationship, lookup and sync filters,
 * and feeds rows from the repository or from a script in an embedded web frame. A selector
 * workflow picks a template for each row. Template indexes are doubled because every row template
 * is registered as a normal and a selected pair, and multi-select copies are added after them. The
 * usual call order is SetView, LoadConfiguration and ParseViews; then Reload runs
 * LoadTemplateAndQuery, LoadListHeader, UpdateListFooter, the base reload and LoadDataSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Workflow;

using Renvaren.UI;
using Renvaren.Data;

namespace MobileCrm.UI
{
  /// <summary>
  /// Dynamic subform for child entities in detail form.
  /// </summary>
  public class DynamicEntityList<TDynamicEntity> : EntityList<TDynamicEntity>, IDynamicEntityList
    where TDynamicEntity : DynamicEntity
  {
    /// <summary>
    /// Row data for the generated column header. LoadView creates it only when an automatic header
    /// applies, otherwise it stays null, and LoadListHeader binds it to the view.
    /// </summary>
    private HeaderContext m_listHeader;

    /// <summary>
    /// Reads the settings lines of one view in blocks from newest to oldest format. Each version
    /// test falls through to the older blocks, so a version 9 view reads six rule lines, then four
    /// version 8 lines, three version 7 lines, two version 6 lines, one version 5 line and one
    /// version 4 line, and then the fetch line and the row templates. The reader must already sit
    /// just after the view header, as LoadView(string, bool) leaves it.
    /// </summary>
    protected virtual void LoadView(TextReader reader, int kind, int version, string viewName)
    {
      // Every per-view setting is reset first, so a view saved in an older format does not inherit
      // rules, selectors or columns from the view loaded before it.
      m_listHeader = null;
      m_templateSelector = null;
      m_onSaveRule = null;
      m_onChangeRule = null;
      m_onButtonRule = null;
      m_onCellClickRule = null;
      m_selectorVars = null;
      m_multiSelectCommands = null;
      this.CalendarFields = null;
      m_iframeConfig = null;
      m_maxColumns = 0;

      // The allowed-field lists of the search buttons are per view too, so they are cleared before
      // the version 6 block may set them again.
      foreach (BaseListSearchButton sb in m_searchButtons)
        sb.AllowedFields = null;

      // rewrite default configuration
      AutoListHeader autoHeader = Configuration.Instance.Settings.AutoListHeader;
      int autoWideListWidth = Configuration.Instance.Settings.AutoWideListWidth;
      // Version 9 adds three rule lines (change, button, cell click). An empty line leaves that
      // rule null, and a null rule turns the matching hook off, as in OnButtonClick.
      if (version >= 9)
      {
        string value = reader.ReadLine();
        if (!string.IsNullOrEmpty(value))
          m_onChangeRule = value;
        value = reader.ReadLine();
        if (!string.IsNullOrEmpty(value))
          m_onButtonRule = value;
        value = reader.ReadLine();
        if (!string.IsNullOrEmpty(value))
          m_onCellClickRule = value;
        // These three lines are read and discarded so the reader stays lined up with the version 8
        // block that follows.
        reader.ReadLine();
        reader.ReadLine();
        reader.ReadLine();
      }
      if (version >= 8)
      {
        // Only the text after the first '|' becomes the iframe configuration, and a line without
        // '|' is taken whole; for example "a|b|c" gives "b|c".
        string list = reader.ReadLine();
        int pos = list.IndexOf('|');
        m_iframeConfig = pos >= 0 ? list.Substring(pos + 1) : list;
        // PrepareListView raises this value to at least 1, so zero or a failed parse means a
        // single column.
        NumberParser.IntTryParse(reader.ReadLine(), out m_maxColumns);
        // The stored header mode is one-based: "1" maps to the first AutoListHeader value (0), "2"
        // to the second. An empty line keeps the global default.
        string autoHeaderStr = reader.ReadLine();
        if (!string.IsNullOrEmpty(autoHeaderStr))
          autoHeader = (AutoListHeader)(int.Parse(autoHeaderStr) - 1);
        string onSave = reader.ReadLine();
        if (!string.IsNullOrEmpty(onSave))
          m_onSaveRule = onSave;
      }
      if (version >= 7)
      {
        // The raw multi-select command text is kept and parsed later by ParseMultiSelectCommands
        // each time multi-select starts.
        m_multiSelectCommands = reader.ReadLine();
        string calendarFields = reader.ReadLine();
        if (!string.IsNullOrEmpty(calendarFields))
          this.CalendarFields = calendarFields.Split(';');
        // The third version 7 line reuses the variable and, when present, overrides the global
        // width that triggers the extra single-line templates below.
        calendarFields = reader.ReadLine();
        if (!string.IsNullOrEmpty(calendarFields))
          autoWideListWidth = int.Parse(calendarFields);
      }
      if (version >= 6)
      {
        // The first line goes to index 1 (SortButton) and the second to index 0 (FilterButton),
        // matching the order in the m_searchButtons initializer.
        m_searchButtons[1].AllowedFields = reader.ReadLine();
        m_searchButtons[0].AllowedFields = reader.ReadLine();
      }
      if (version >= 5)
      {
        string selector = reader.ReadLine();
        if (!string.IsNullOrEmpty(selector))
          m_templateSelector = selector;
      }
      if (version >= 4)
      {
        LoadViewButtons(reader.ReadLine());
      }

      // Serialized fetch of the view. Every query is deserialized again from this string, so
      // per-query changes never build up in it.
      m_repositoryConfig = reader.ReadLine();
      // Formatted values are forced only for views older than version 3; the flag is passed to
      // every DynamicRepository that LoadRepository creates.
      m_forceFormattedValues = version < 3;

      // PrepareQuery applies the sync filter only when this view flag is set and the list is
      // online.
      m_applySyncFilter = (kind & (int)ViewOptions.UseSyncFilter) != 0;
      this.RowTemplates = new List<ListTemplateManager.RowInfo>();
      ListTemplateManager.Deserialize(this.RowTemplates, reader, false);
      var rowTemplates = this.RowTemplates;
      // Each template that has no alternative yet (Next <= 0) and is narrower than the width gets
      // a single-line copy appended, and its Next points to that copy. The bound i is taken before
      // the loop, so appended copies are not visited. Example: 3 templates, width 480, template 1
      // is 240 wide: template 1 gets Next = 3 and the copy is added at index 3.
      if (autoWideListWidth > 0)
      {
        for (int i = rowTemplates.Count, index = 0; index < i; index++)
        {
          ListTemplateManager.RowInfo row = rowTemplates[index];
          if (row.Next <= 0 && row.Width < autoWideListWidth)
          {
            row.Next = rowTemplates.Count;
            rowTemplates.Add(ListTemplateManager.ConvertToSingleLine(row, autoWideListWidth));
          }
        }
      }

      // With Never no header is made; Always always makes one; any other mode makes one only when
      // template 0 has a width alternative (Next > 0).
      if (autoHeader != AutoListHeader.Never && rowTemplates.Count > 0)
      {
        if (autoHeader == AutoListHeader.Always || rowTemplates[0].Next > 0)
        {
          // The header must exist before GenerateListHeader runs, because that method adds its
          // labels to m_listHeader. TemplateIndex is the doubled index the next appended row will
          // take: with 4 templates the header row goes to index 4, view template 8.
          m_listHeader = new HeaderContext();
          m_listHeader.TemplateIndex = rowTemplates.Count * 2;
          ListTemplateManager.RowInfo headerSource;
          // Wide mode adds an empty header row named Header with no cells; the other modes clone
          // template 0 into a labelled header row.
          if (autoHeader == AutoListHeader.Wide)
          {
            headerSource = new ListTemplateManager.RowInfo()
            {
              Width = 10, Height = 0,
              CellTemplates = new ListTemplateManager.CellInfo[0],
              Name = "Header"
            };
            rowTemplates.Add(headerSource);
          }
          else
            headerSource = GenerateListHeader(rowTemplates, 0);
          // Follows the Next chain of the source templates and makes a header for each
          // alternative, linking header rows the same way. FindTemplateForWidth can then pick a
          // header that matches the current view width, as it does for data rows.
          for (int sourceIndex = 0; rowTemplates[sourceIndex].Next > 0;)
          {
            headerSource.Next = rowTemplates.Count;
            sourceIndex = rowTemplates[sourceIndex].Next;
            headerSource = GenerateListHeader(rowTemplates, sourceIndex);
          }
        }
      }
      ApplyMergedFilter();
    }

    /// <summary>
    /// Clones one row template into a header row. Each data cell is turned into a label cell whose
    /// data member is the index of its label in m_listHeader. The row is appended to the list and
    /// returned so the caller can link its Next.
    /// </summary>
    private ListTemplateManager.RowInfo GenerateListHeader(IList<ListTemplateManager.RowInfo> list, int sourceIndex)
    {
      // The fetch and a repository are built here only to resolve cell property indexes into
      // metadata and labels; no data is loaded.
      Fetch fetch = Fetch.Deserialize(m_repositoryConfig);
      DynamicRepository rep = new DynamicRepository(fetch, null, false);
      var row = list[sourceIndex].Clone();
      row.Background = (int)Platform.Instance.AppStyle.ListHeaderBackground;
      row.Next = 0;
      row.Name = "Header";
      row.Buttons = null;
      DynamicEntity custom = null;
      int customIndex = 0;
      const string FmtCustomUnnamed = "Custom{0}";
      foreach (var cell in row.CellTemplates)
      {
        string name = cell.DataMember;
        string attName = string.Empty;
        int attIndex;
        // Only non-constant cells with a numeric data member refer to a repository property; other
        // cells keep their data member text as the label.
        if (!cell.Constant && !string.IsNullOrEmpty(cell.DataMember) && int.TryParse(cell.DataMember, out attIndex))
        {
          // Property indexes of 1000 and above stand for the same property with 1000 added, so
          // "1003" and "3" both mean property 3.
          if (attIndex >= 1000)
            attIndex -= 1000;
          var att = rep.Properties.ElementAtOrDefault(attIndex);
          if (att != null)
          {
            var mp = att.MetaProperty;
            attName = att.FullName;
            name = Localization.Get(mp.Entity.Name, mp.Name);
            string aggName = null, aggPrefix = attName;
            // When the full attribute name parses into a prefix and a link alias, the label of the
            // linked entity is added in parentheses, giving a label such as "Name(Parent)".
            if (Order.ParseAttribute(ref aggPrefix, ref aggName))
            {
              string linkLabel = fetch.Entity.BuildLinkAttributeLabel(aggName);
              if (linkLabel != null)
                name += "(" + linkLabel + ")";
            }
          }
          else
          {
            // An index past the repository's properties is a custom property created by the
            // selector workflow. It gets a numbered default label, Custom0, Custom1 and so on.
            name = string.Format(FmtCustomUnnamed, customIndex++);
            try
            {
              // The selector workflow runs at most once per header row, on one new blank entity,
              // and only when the view has a selector; later cells reuse that entity.
              if (custom == null && m_templateSelector != null)
              {
                custom = rep.CreateNewInstance();
                var xs = m_templateSelector;
                var vars = (Dictionary<string, IVariable>)null;
                SelectTemplateWorkflow(ref xs, ref vars, custom);
              }
              if (custom != null) // conditional template might set custom property
                name = custom.GetPropertyName(attIndex); // custom may return generated name
            }
            catch { } // custom property creation might throw
            // The label text is also used as the localization key, and it stays as is when no
            // translation exists.
            name = Localization.GetTextOrDefault(name, name);
          }
        }
        // Header cells use a derived style named after the cell style plus "Header". It is
        // registered once in the shared style table, with the header foreground color, and later
        // rows reuse it.
        var style = cell.Style + "Header";
        var styles = ControllerFactory.Instance.ListStyles;
        if (!styles.ContainsKey(style))
        {
          var cellStyle = styles[cell.Style].Clone();
          cellStyle.Name = style;
          cellStyle.ForeColor = (int)Platform.Instance.AppStyle.ListHeaderForeground;
          cellStyle.BackColor = 0x00ffffff; // COLOR_TRANSPARENT
          styles[style] = cellStyle;
        }
        cell.Style = style;
        cell.Kind = ListCellKind.HeaderLabel;
        cell.Constant = false;
        // AddCell returns the existing index when the same attribute was already added, so
        // repeated columns share one label and one sort indicator.
        cell.DataMember = m_listHeader.AddCell(name, attName).ToString();
      }
      list.Add(row);
      return row;
    }

    /// <summary>
    /// Passes the header to the view, or clears it. Lookup lists never show a header, and -1 tells
    /// the view there is no header template.
    /// </summary>
    private void LoadListHeader()
    {
      IFilterListView view = this.ListView;
      if (view != null)
      {
        var h = ListMode == ViewMode.Lookup ? null : m_listHeader;
        view.HeaderData = h;
        view.HeaderTemplateIndex = h != null ? h.TemplateIndex : -1;
      }
    }

    /// <summary>
    /// Takes the first sort order found anywhere in the fetch and marks its column. PrepareQuery
    /// calls this after the search buttons changed the fetch, so the arrow follows the SortButton's
    /// current order.
    /// </summary>
    protected void UpdateListHeaderSortIndicator(Fetch fetch)
    {
      if (m_listHeader != null)
      {
        var sorting = new List<Order>();
        if (fetch.Entity.FindOrderRecursive(sorting, null, null))
        {
          m_listHeader.SetSortColumn(sorting[0].Attribute, !sorting[0].IsDescending);
        }
      }
    }

    /// <summary>
    /// Footer row data. BeginMultiSelect creates it for vertical views only, and ClearListView
    /// drops it when the view changes.
    /// </summary>
    private FooterContext m_listFooter;

    private const int CountColumnAggregate = 5; // the last item in FetchAggregateMethods
    /// <summary>
    /// The order is fixed: the footer picker shows these entries by position, and index 4 or more
    /// means a count (see numericOnly below).
    /// </summary>
    private static readonly string[] FetchAggregateMethods = new string[] { "sum", "avg", "min", "max", "count", "countcolumn" };

    /// <summary>
    /// Row -1 is the generated header and row -2 the footer. A header click sorts by that column. A
    /// footer click selects rows, recalculates, or picks an aggregate, depending on the cell.
    /// </summary>
    public override void OnHeaderClick(object sender, EditingStartEventArgs e)
    {
      if (e.Row == -1 && m_listHeader != null)
      {
        int? column = e.Binding as int?;
        if (!column.HasValue)
          return; // user clicked the mode button
        // e.Binding is the cell's label index, which also indexes Names, the list of attribute
        // names.
        var name = m_listHeader.Names[column.Value];
        var sameCol = m_listHeader.SortColumn == name;

        // A click on the sorted column flips its direction; any other column starts ascending.
        // Example: sorted ascending on a column, a second click gives IsDescending true; a click
        // on another column gives IsDescending false.
        var oldDir = sameCol ? m_listHeader.SortDirection : false;
        var clickDir = !oldDir;
        // Cells built from custom properties have an empty attribute name, so clicks on them do
        // nothing.
        if (!string.IsNullOrEmpty(name))
        {
          var newOrder = new Order { Attribute = name, IsDescending = !clickDir }; // default
          string aggPrefix = name;
          string aggName = null;
          // For an attribute reached through a link alias, the order's ParentEntity is set to the
          // linked entity, so the order and its default direction use that entity's metadata.
          if (Order.ParseAttribute(ref aggPrefix, ref aggName))
          {
            var f = Fetch.Deserialize(m_repositoryConfig);
            var rep = new DynamicRepository(f, null, false);
            var link = f.Entity.FindLinkByAliasRecursive(aggName);
            if (link != null)
              newOrder.ParentEntity = link.Name;
          }
          // Only a newly chosen column lets SelectSortDirection pick a direction from metadata; a
          // repeated click keeps the flipped direction.
          if (!sameCol)
          {
            var meta = Metadata.FindEntity(newOrder.ParentEntity ?? this.EntityName, false);
            if (meta != null)
              SortButton.SelectSortDirection(meta, aggPrefix, newOrder);
          }
          // The order is handed to the SortButton, and Reload builds the query again through
          // PrepareQuery, which also redraws the arrow.
          var sb = m_searchButtons.OfType<SortButton>().First();
          sb.OrderBy = newOrder;
          Reload();
        }
      }
      else if (e.Row == -2 && m_listFooter != null)
      {
        // Footer cell 0 (the count label) asks whether to select all or none; the answer runs as a
        // SelectAll or SelectNone command.
        if (e.Cell == 0)
        {
          this.ListView.Form.MessageBox(x => RunCommand(x == 0 ? "SelectAll" : "SelectNone", 0), "Cmd.Select", "Cmd.Cancel", new[] { "Cmd.SelectAll", "Cmd.SelectNone" });
        }
        else if (e.Cell == 2 && m_listFooter.AggIcon == "Cmd.Sync")
        {
          RecalculateFooter();
        }
        else
        {
          MetaEntity meta = Metadata.FindEntity(this.CurrentEntityName, true);
          string title = Localization.Get("Msg.CalculateAggregate");
          // The labels come from the chart format texts with the "({0})" placeholder removed. When
          // a previous setup exists, a Recalculate entry is added at index 6
          // (FetchAggregateMethods.Length), which the callback checks first.
          var funs = FetchAggregateMethods.Select(s => Localization.Get("FmtChart." + s).Replace("({0})", "")).ToList();
          if (m_listFooter.AggregateSetup != null)
            funs.Add(Localization.Get("Cmd.Recalculate"));
          this.ListView.Form.MessageBox(fun =>
          {
            if (fun == FetchAggregateMethods.Length)
            {
              RecalculateFooter();
              return;
            }
            bool numericOnly = fun < 4; // all except count methods
            // Offers non-virtual attributes and leaves out the listed lookup-like types. For sum,
            // avg, min and max only money, decimal, float and integer attributes are offered; the
            // two count methods accept any remaining type.
            var attrs = SortButton.GetAttributeList(meta, null, p => !p.IsVirtual &&
              (p.Type != CrmType.EntityName && (int)p.Type != 0x80000 && p.Type != CrmType.Customer) && // only 1:N
              (!numericOnly || p.Type == CrmType.Money || p.Type == CrmType.Decimal || p.Type == CrmType.Float || p.Type == CrmType.Integer)
            );
            // The second box shows only the labels. The chosen index z is mapped back through
            // attrs to the attribute key.
            var keys = attrs.Select(kv => kv.Value).ToArray();
            this.ListView.Form.MessageBox(z =>
            {
              var attr = meta[attrs[z].Key];
              UpdateFooter(attr.Name, fun);
            }, title, false, Localization.Get("Cmd.Cancel"), keys);
          }, title, false, Localization.Get("Cmd.Cancel"), funs.ToArray());
        }
      }
    }

    /// <summary>
    /// Runs only while the footer is bound to the view. Reset bumps the footer Id, so pending
    /// results are dropped, and sets Total to -1, so UpdateFooter queries the counts again.
    /// </summary>
    private void UpdateListFooter()
    {
      if (m_listFooter != null && this.ListView != null && this.ListView.FooterData != null)
      {
        m_listFooter.Reset();
        UpdateFooter();
      }
    }

    /// <summary>
    /// Repeats the last aggregate, using the [field name, method index] pair that
    /// CalculateFooterAggregates stored in AggregateSetup.
    /// </summary>
    private void RecalculateFooter()
    {
      UpdateFooter((string)m_listFooter.AggregateSetup[0], (int)m_listFooter.AggregateSetup[1]);
    }

    /// <summary>
    /// With no field name, only counts are refreshed; with a field name, the chosen aggregate is
    /// calculated too. In multi-select mode the selected count always comes from the view's
    /// IsSelected flags.
    /// </summary>
    private void UpdateFooter(string fieldName = null, int agg = 0)
    {
      if (m_listFooter != null)
      {
        List<DynamicEntity> selection = null;
        if (this.IsMultiSelect)
        {
          selection = GetMultiSelection();
          m_listFooter.Selected = selection.Count;
        }

        // Total is -1 after a Reset. It is only recalculated then or when an aggregate was asked
        // for, so plain row clicks change the selected count without a new query.
        if (m_listFooter.Total == -1 || fieldName != null)
        {
          var lst = this.ListView.DataSource as DelayLoadedBindingList;
          // When the list is fully loaded and no aggregate is needed, the count of loaded rows is
          // the total and no query runs.
          if (lst != null && !lst.CanLoadMore && fieldName == null)
          {
            m_listFooter.Total = lst.Count;
          }
          else
          {
            // Pending queries are disposed first. With a selection, one query over the whole view
            // sets Total and Aggregate, and a second one limited to the selection sets
            // SelectedAggregate. Example: 3 rows selected and a sum requested gives two queries.
            ClearFooterRequest();
            if (selection != null && selection.Count > 0)
            {
              CalculateFooterAggregates(fieldName, agg, null);
            }
            CalculateFooterAggregates(fieldName, agg, selection);
          }
        }

        // The sync icon appears when only counts were refreshed while a selected aggregate is
        // shown, because that value may no longer match the selection. Clicking footer cell 2 then
        // recalculates it.
        bool canReload = fieldName == null && !string.IsNullOrEmpty(m_listFooter.SelectedAggregate);
        m_listFooter.AggIcon = canReload ? "Cmd.Sync" : "Now.RowOpen.png";
        RaiseFooterChanged();
      }
    }

    /// <summary>
    /// Clones the current list query and turns it into an aggregate query: the attributes and sort
    /// orders are removed, a distinct count of primary keys is added as "cnt", and the chosen
    /// aggregate is added as "agg". The answer comes back through the LoadSingle callback.
    /// </summary>
    private void CalculateFooterAggregates(string fieldName, int agg, List<DynamicEntity> multiSelection)
    {
      // Reset increments Id, so the callback below ignores answers that belong to an earlier view
      // or selection.
      int workIndex = m_listFooter.Id; // remember
      // Any negative Total makes UpdateLabel show "..." until the answer arrives.
      m_listFooter.Total = -2; // calculating total
      Fetch fetch = LoadRepository(this.ListView).Fetch.Clone();
      fetch.IsAggregate = true;
      fetch.Entity.ClearAttributesRecursive();
      fetch.Entity.SetOrderRecursive(null);
      var att = fetch.Entity.AddAttribute(fetch.Entity.Meta.PrimaryKeyName);
      att.Aggregate = "countcolumn";
      att.Distinct = true;
      att.Alias = "cnt";
      string aggLabel = null;
      if (fieldName != null)
      { // aggregation
        // Stored so that Recalculate and the sync icon can repeat this exact aggregate later.
        m_listFooter.AggregateSetup = new object[] { fieldName, agg };
        att = fetch.Entity.AddAttribute(fieldName);
        att.Aggregate = FetchAggregateMethods[agg];
        att.Alias = "agg";
        // Only countcolumn (index 5) counts distinct values; the other methods use all rows.
        att.Distinct = agg == CountColumnAggregate;
        aggLabel = Localization.FormatParameters("FmtChart." + att.Aggregate, this.CurrentEntityName + "." + fieldName);
      }
      bool hasSelection = multiSelection != null && multiSelection.Count > 0;
      if (hasSelection)
      {
        // The view's own filter is kept as a nested filter next to an In condition on the primary
        // keys of the selected rows.
        var filter = new Filter();
        if (fetch.Entity.Filter != null)
          filter.Filters = new List<Filter>() { fetch.Entity.Filter };

        var key = fetch.Entity.Meta.PrimaryKeyName;
        filter.In(key, multiSelection.Select(e => (object)e.Id));
        fetch.Entity.Filter = filter;
      }
      var rep = new DynamicRepository(fetch, null, false);
      var request = rep.LoadSingle(this.IsOnline, fetch, (entity, error) =>
      {
        if (entity != null && m_listFooter != null && m_listFooter.Id == workIndex)
        { // request is not obsolete
          // Only the query without a selection sets Total, so the selection query cannot overwrite
          // the overall count.
          if (!hasSelection)
            m_listFooter.Total = Convert.ToInt32(entity.TryGetValue<object>("cnt"));
          int aggIndex;
          if (entity.TryGetPropertyIndex("agg", out aggIndex))
          {
            m_listFooter.AggregateLabel = aggLabel;
            string value = null;
            object aggregateValue = entity.GetPropertyValue(aggIndex, false);
            MetaProperty mp = entity.Repository.Properties[aggIndex].MetaProperty;
            if (mp != null)
            {
              // Money uses the server currency format. Decimal and float use the property's
              // precision, and integer uses zero digits. Example: precision 2 builds the format
              // "{0:0.00}", so 1234.5 shows as "1234.50" in the current culture. A null result
              // counts as 0.
              if (mp.Type == CrmType.Money)
              {
                value = CurrencyManager.Format(CurrencyManager.Instance.ServerCurrency, mp, aggregateValue ?? 0);
              }
              else
              {
                int precision = -1;
                if (mp.Type == CrmType.Decimal || mp.Type == CrmType.Float)
                  precision = mp.Precision;
                else if (mp.Type == CrmType.Integer)
                  precision = 0;
                if (precision >= 0)
                  value = string.Format("{0:0." + new string('0', precision) + "}", aggregateValue ?? 0);
              }
            }
            // Other types, or a missing property, fall back to plain text; a null value gives an
            // empty string.
            if (value == null)
              value = aggregateValue + "";
            if (hasSelection)
              m_listFooter.SelectedAggregate = value;
            else
              m_listFooter.Aggregate = value;
          }
          RaiseFooterChanged();
        }
        if (error != null)
        {
          FormExtensions.Log(error, false);
        }
      });
      // Every request is kept so ClearFooterRequest can dispose the ones still pending when the
      // view, selection or query changes.
      if (m_aggRequest == null)
        m_aggRequest = new List<IDisposable>();
      m_aggRequest.Add(request);
    }

    /// <summary>
    /// Rebuilds the footer texts and assigns the context to the view again so the view shows the
    /// new values.
    /// </summary>
    private void RaiseFooterChanged()
    {
      m_listFooter.UpdateLabel();
      this.ListView.FooterData = m_listFooter;
    }

    private List<IDisposable> m_aggRequest;

    /// <summary>
    /// Disposes every pending aggregate request and drops the list; the next
    /// CalculateFooterAggregates starts a new one.
    /// </summary>
    private void ClearFooterRequest()
    {
      if (m_aggRequest != null)
      {
        foreach (var r in m_aggRequest)
          r.Dispose();
        m_aggRequest = null;
      }
    }

    /// <summary>
    /// The header row data. The list itself holds the display labels that header cells bind to by
    /// index, and Names holds the matching attribute names at the same positions. "Item[]" change
    /// events make the view redraw after sort arrows change.
    /// </summary>
    private class HeaderContext : List<string>, INotifyPropertyChanged
    {
      public HeaderContext()
      {
        this.Names = new List<string>();
      }
      public int AddCell(string label, string name)
      {
        // An empty attribute name (a custom cell) always adds a new label.
        if (!string.IsNullOrEmpty(name))
        { // to prevent multiple headers - workflow creates dynamic label for every cell
          int pos = this.Names.IndexOf(name);
          if (pos >= 0)
            return pos;
        }
        base.Add(label);
        this.Names.Add(name);
        return this.Names.Count - 1;
      }
      public List<string> Names { get; private set; }
      public int TemplateIndex { get; set; }
      public string SortColumn { get; private set; }
      public bool SortDirection { get; private set; }

      /// <summary>
      /// Removes the arrow from the old sort column, then adds one to the new column: ascending
      /// gives dir -1 (up triangle) and descending gives 1 (down triangle). One change event
      /// follows.
      /// </summary>
      public void SetSortColumn(string sortColumn, bool ascending)
      {
        if (!string.IsNullOrEmpty(this.SortColumn))
          UpdateSortIndicator(this.SortColumn, 0);
        this.SortColumn = sortColumn;
        this.SortDirection = ascending;
        if (!string.IsNullOrEmpty(this.SortColumn))
          UpdateSortIndicator(this.SortColumn, ascending ? -1 : 1);
        OnPropertyChanged();
      }

      /// <summary>
      /// Any arrow already in front of the label is removed before a new one is added, so repeated
      /// calls never stack arrows; dir 0 only removes it. Example: an up-arrow label with dir 1
      /// becomes the down-arrow label. Columns not in Names are left alone.
      /// </summary>
      private void UpdateSortIndicator(string sortColumn, int dir)
      {
        const char Ascending = (char)0x25B2; // 'BLACK UP-POINTING TRIANGLE'
        const char Descending = (char)0x25BC; // 'BLACK DOWN-POINTING TRIANGLE'
        int index = this.Names.IndexOf(sortColumn);
        if (index >= 0)
        {
          string label = this[index];
          if (!string.IsNullOrEmpty(label))
          {
            char ch = label[0];
            if (ch == Ascending || ch == Descending)
              label = label.Substring(1);
          }
          if (dir < 0)
            label = Ascending.ToString() + label;
          else if (dir > 0)
            label = Descending.ToString() + label;
          this[index] = label;
        }
      }

      public event PropertyChangedEventHandler PropertyChanged;

      public void OnPropertyChanged()
      {
        var h = PropertyChanged;
        if (h != null)
          h(this, new PropertyChangedEventArgs("Item[]"));
      }
    }

    /// <summary>
    /// Row data for the multi-select footer, bound by property name. Total is -1 when unknown and
    /// -2 while calculating, and Selected is -1 before the first count. AggregateSetup holds [field
    /// name, method index], and Id changes on each Reset.
    /// </summary>
    private class FooterContext : INotifyPropertyChanged
    {
      public int Id;
      public string Label { get; set; }
      public string AggregateBinding { get; set; }
      public int TemplateIndex { get; set; }
      public int Total { get; set; }
      public int Selected { get; set; }
      public string Aggregate { get; set; }
      public string SelectedAggregate { get; set; }
      public string AggregateLabel { get; set; }
      public object[] AggregateSetup { get; set; }
      public string AggIcon { get; set; }

      /// <summary>
      /// Builds the count and aggregate texts. Example: Total 1200 with 3 selected gives "Items: 3
      /// / 1,200" in an English culture; with none selected it gives "Items: 1,200". A negative
      /// Total shows "...".
      /// </summary>
      public void UpdateLabel()
      {
        object total = "...";
        if (this.Total >= 0)
          total = this.Total;
        string format = Selected > 0 ? "{1}: {2} / {0:N0}" : "{1}: {0:N0}";
        this.Label = string.Format(format, total, Localization.Get("Msg.Items"), this.Selected);

        // Until an aggregate is chosen, the second cell shows a prompt. Once AggregateLabel is set
        // it shows "label: selected value / total value", and either value is left out while it is
        // empty.
        string agg = Localization.FormatParameters("FmtChart.sum", "Link.ClickToSelect");
        if (!string.IsNullOrEmpty(AggregateLabel))
        {
          agg = AggregateLabel + ": ";
          if (!string.IsNullOrEmpty(SelectedAggregate))
            agg += SelectedAggregate + " / ";
          if (!string.IsNullOrEmpty(Aggregate))
            agg += Aggregate;
        }
        this.AggregateBinding = agg;
        OnPropertyChanged();
      }

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Only these three property names are announced; the view reads the other properties when it
      /// is given the context again.
      /// </summary>
      public void OnPropertyChanged()
      {
        var h = PropertyChanged;
        if (h != null)
        {
          h(this, new PropertyChangedEventArgs("Label"));
          h(this, new PropertyChangedEventArgs("AggregateBinding"));
          h(this, new PropertyChangedEventArgs("AggIcon"));
        }
      }

      /// <summary>
      /// Incrementing Id makes answers to earlier aggregate queries stale. Totals and aggregate
      /// values are cleared so a new view or selection never shows old numbers.
      /// </summary>
      public void Reset()
      {
        ++Id;
        Total = -1;
        Selected = -1;
        AggregateBinding = Aggregate = AggregateLabel = SelectedAggregate = null;
        AggregateSetup = null;
      }
    }

    /// <summary>
    /// In multi-select mode the footer counts are refreshed after the base handling, so they match
    /// the selection that results from the click.
    /// </summary>
    protected override void OnRowClick(object sender, EventArgs args)
    {
      base.OnRowClick(sender, args);
      if (this.IsMultiSelect)
        UpdateFooter();
    }

    /// <summary>
    /// Serialized fetch of the current view. LoadView, LoadConfigurationV1, ApplyMergedFilter and
    /// the advanced-find dialog replace it.
    /// </summary>
    protected string m_repositoryConfig;
    protected bool m_forceFormattedValues, m_applySyncFilter;
    private FilterGroup m_filterGroup;
    private int m_maxColumns;
    protected object m_templateSelector;
    /// <summary>
    /// Workflow variables built on the first selector run and reused for every later row; LoadView
    /// clears them with the selector.
    /// </summary>
    private Dictionary<string, IVariable> m_selectorVars;
    protected string m_multiSelectCommands;
    /// <summary>
    /// Row template that BeginMultiSelect reads; its first cell is the selection image added to
    /// each multi-select copy.
    /// </summary>
    private const string MultiSelectTemplate = "T;;320;48;320;48\r\nI;SelectedImage;0;ImageCellStyle;0;0;32;48;5\r\n";

    /// <summary>
    /// Merges the MergedFilter fetch into the view's fetch and stores the result. LoadView calls it
    /// once per loaded view, right after the fetch line was read.
    /// </summary>
    protected void ApplyMergedFilter()
    {
      if (!string.IsNullOrEmpty(this.MergedFilter))
      {
        var ownFetch = Fetch.Deserialize(m_repositoryConfig);
        var merged = Fetch.Deserialize(this.MergedFilter);
        ownFetch.MergeFilter(merged);
        m_repositoryConfig = ownFetch.Serialize();
      }
    }

    /// <summary>
    /// "none" removes all list buttons; an empty or missing line keeps the current buttons; any
    /// other text is a semicolon list.
    /// </summary>
    private void LoadViewButtons(string buttons)
    {
      if (!string.IsNullOrEmpty(buttons))
      {
        if (buttons == "none")
          this.ListButtons = null;
        else
          this.ListButtons = buttons.Split(';');
      }
    }

    /// <summary>
    /// Opens the configuration.
    /// </summary>
    /// <returns>Text reader.</returns>
    public TextReader OpenConfiguration()
    {
      // Sources are tried in order: with the resource-fallback option, a customization directory
      // and no ConfigPath, the type's configuration without a path; then the configuration at
      // ConfigPath; then a generated fallback view.
      var conf = Configuration.Instance;
      TextReader reader = null;
      if (UseResourceFallbackConfiguration && !string.IsNullOrEmpty(conf.CustomizationDirectory) && string.IsNullOrEmpty(this.ConfigPath))
        reader = conf.OpenUIConfig(this.GetType(), null, true, null);
      if (reader == null)
        reader = conf.OpenUIConfig(this.GetType(), this.ConfigPath, true);
      if (reader == null)
        reader = OpenFallbackConfiguration();
      return reader;
    }

    private const string FmtFallbackConfiguration = "V2\r\n@@FallbackView\r\n1\r\n{0}\r\nT;;240;40\r\nS;1000;0;primary;8;2;227;24;13\r\n";

    /// <summary>
    /// Builds a minimal view for the entity: its primary name attribute, if any, sorted by that
    /// attribute, plus the primary key. The serialized fetch is put into the fallback template with
    /// invariant formatting.
    /// </summary>
    protected virtual TextReader OpenFallbackConfiguration()
    {
      var meta = Metadata.Entities[this.EntityName];
      Fetch fetch = new Fetch(meta.Name);
      var nameAtt = meta.PrimaryFieldName;
      if (!string.IsNullOrEmpty(nameAtt))
      {
        fetch.Entity.AddAttribute(nameAtt);
        fetch.Entity.OrderBy(nameAtt);
      }
      fetch.Entity.AddAttribute(meta.PrimaryKeyName);
      return new StringReader(string.Format(CultureInfo.InvariantCulture, FmtFallbackConfiguration, fetch.Serialize()));
    }

    /// <summary>
    /// Marks the Advanced Find entry in the views list. The value is typed as object, so == on it
    /// compares references and matches only this one instance.
    /// </summary>
    public static object AdvancedFindPlaceHolder = "AdvancedFindPlaceHolder";

    private static string FallbackView = "@@FallbackView";
    public const string SearchFilterPlaceholder = "@@filter@@";
    private const string SearchViewName = "SearchView";

    /// <summary>
    /// Reads the shared views into views and returns false for a "V1" file, so the caller falls
    /// back to LoadConfigurationV1. Each view starts with a version line, a name line and a kind
    /// line; lines between view headers are skipped. Shared views are sorted by label, then private
    /// views, the Advanced Find entry and a fallback view may be added.
    /// </summary>
    public bool ParseViews(List<KeyValuePair<string, object>> views, ViewMode listMode, out object initialView)
    {
      using (TextReader reader = OpenConfiguration())
      {
        // default views are containing @@Default@@
        // private views are @@Name@@
        // dashboards are !@@Name@@
        string firstLine = reader.ReadLine();
        initialView = null;
        // Any other first line makes the method throw below.
        if (ViewParser.TryParseVersion(firstLine) >= 2)
        {
          var specialViews = LoadSpecialViewsOnly(this.EntityName, listMode);
          // Shift binds before |, so the filter is the bit for the list mode plus bit 0; for a
          // mode with value 2 this is 4 | 1 = 5, and a view is taken if its kind shares a bit with
          // it.
          int filter = 1 << (int)listMode | 1; // default
          bool allowAllViews = this.AllowedViews == null || this.AllowedViews.Count == 0 || this.AllowedViews.ContainsKey("*");
          while (firstLine != null)
          {
            if (ViewParser.TryParseVersion(firstLine) >= 2)
            {
              string viewName = reader.ReadLine();
              int kind = int.Parse(reader.ReadLine(), NumberFormatInfo.InvariantInfo);
              if ((kind & filter) != 0)
              {
                // skip views only avaliable in online/offline
                if ((kind & ((int)ViewOptions.OnlineOnly | (int)ViewOptions.OfflineOnly)) != 0 && Configuration.Instance.IsOnline != ((kind & (int)ViewOptions.OnlineOnly) != 0))
                {
                  firstLine = reader.ReadLine();
                  continue;
                }

                // Hidden views are listed only when AllowedViews names them. Shared views are
                // listed when all views are allowed: AllowedViews missing, empty, or containing
                // "*".
                bool isPrivate = (kind & (int)ViewOptions.IsHidden) != 0;
                if ((allowAllViews && !isPrivate) || (this.AllowedViews != null && this.AllowedViews.ContainsKey(viewName)))
                {
                  // A special mode such as map or calendar lists only views that carry its flag.
                  // The kind flags of every accepted view are still added to Options.
                  if (specialViews == 0 || (kind & (int)specialViews) != 0)
                  {
                    AddViewToList(views, this.EntityName, viewName);
                  }
                  this.Options |= (ViewOptions)kind;
                }
              }
            }
            firstLine = reader.ReadLine();
          }
          // The initial view is the first one in file order, taken before the list is sorted by
          // label.
          if (views.Count > 0)
            initialView = views[0].Value;
          views.Sort((a, b) => { return string.Compare(a.Key, b.Key); });
          // Everything before this index is a shared view; LoadTemplateAndQuery and
          // ShowAdvancedFindDialog treat a selection at or after it as private.
          m_firstPrivateView = views.Count;
          if (listMode == ViewMode.Normal || (listMode == ViewMode.Dashboard && !allowAllViews))
          {
            ReloadPrivateViews(views, false, listMode == ViewMode.Dashboard);
          }
          if (listMode == ViewMode.Normal && this.AllowAdvancedFind)
          {
            views.Add(new KeyValuePair<string, object>(Localization.Get("View.AdvancedFind"), AdvancedFindPlaceHolder));
          }
          if (specialViews == 0)
          {
            // When no view qualified, or a non-dashboard list has only private views, the
            // generated fallback view is put first.
            if (views.Count == 0 || (m_firstPrivateView == 0 && listMode != ViewMode.Dashboard))
            {
              AddViewToList(views, this.EntityName, FallbackView, 0);
            }
          }
          // A configured InitialView wins when it is among the listed view names; otherwise the
          // earlier pick stays, or the first entry when none was set.
          if (!string.IsNullOrEmpty(this.InitialView))
          {
            string initial = views.Select(kv => (string)kv.Value).FirstOrDefault(v => v == this.InitialView);
            if (initial != null)
            {
              initialView = initial;
              return true;
            }
          }
          if (initialView == null && views.Count > 0)
            initialView = views[0].Value;
          return true;
        }
        if (firstLine == "V1")
        { // fallback configuration
          return false;
        }
        throw new InvalidOperationException("Invalid list templates file format '" + firstLine + "'");
      }
    }

    /// <summary>
    /// Map mode on an entity without GPS fields returns HasGPS, and calendar mode with bit 0 of the
    /// entity's attribute flags clear returns HasDate; ParseViews then lists only views with that
    /// flag. None means no limit.
    /// </summary>
    private static ViewOptions LoadSpecialViewsOnly(string entityName, ViewMode listMode)
    {
      if (listMode == ViewMode.Map || listMode == ViewMode.Calendar)
      {
        var e = Metadata.TryGetEntity(entityName);
        if (e != null)
        {
          if (listMode == ViewMode.Map)
          {
            if (!DynamicEntity.EntityHasGpsFields(e))
              return ViewOptions.HasGPS;
          }
          else if (((int)e.Attributes & 1) == 0)
          {
            return ViewOptions.HasDate;
          }
        }
      }
      return ViewOptions.None;
    }

    /// <summary>
    /// The label is localized from the view name, and the fallback view uses the default view's
    /// label. The value is the raw view name, later passed to LoadView. An index of -1 appends.
    /// </summary>
    private static void AddViewToList(List<KeyValuePair<string, object>> views, string entityName, string viewName, int index = -1)
    {
      string prefix = viewName;
      if (viewName == FallbackView)
        prefix = DefaultViewName;
      if (index < 0)
        index = views.Count;
      views.Insert(index, new KeyValuePair<string, object>(Localization.GetComponentLabel(entityName, "View", prefix), viewName));
    }

    /// <summary>
    /// A "V1" file is loaded at once by LoadConfigurationV1. Otherwise a non-normal list with fewer
    /// than two views loads its only view directly and gets no filter group. In all other cases a
    /// "View" filter is built, and LoadTemplateAndQuery loads the selected view later.
    /// </summary>
    public void LoadConfiguration(ViewMode mode)
    {
      this.ListMode = mode;
      var views = new List<KeyValuePair<string, object>>();
      object initialView;
      if (!ParseViews(views, this.ListMode, out initialView))
      {
        using (TextReader reader = OpenConfiguration())
        {
          // The version line and the line after it are skipped; the third line holds the column
          // paths.
          reader.ReadLine();
          reader.ReadLine();
          LoadConfigurationV1(this.EntityName, reader);
        }
      }
      else
      {
        // A position at or after m_firstPrivateView means the view comes from the private view
        // file.
        var viewIndex = views.IndexOf(kv => kv.Value == initialView);

        if (views.Count < 2 && this.ListMode != ViewMode.Normal)
        {
          this.InitialView = (string)initialView;
          LoadView((string)initialView, viewIndex >= m_firstPrivateView);
          // dashboards are single views
          var dashboard = this.ListView;
          if (this.ListMode == ViewMode.Dashboard)
            dashboard.Caption = Localization.GetComponentLabel(this.EntityName, "View", (string)initialView);
        }
        else
        {
          m_filterGroup = new FilterGroup();
          m_filterGroup.Filters.Add(new FilterItem("View", Localization.Get("Filter.View")) { Values = views, SelectedIndex = viewIndex });
        }
      }
    }

    /// <summary>
    /// Builds a fetch from the old format's semicolon column list. The first two entries are
    /// skipped and names are lowercased; a leading '@' is dropped. The list is sorted by the
    /// primary name and formatted values are forced.
    /// </summary>
    private void LoadConfigurationV1(string entityName, TextReader reader)
    {
      Fetch conf = new Fetch(entityName);
      foreach (string path in reader.ReadLine().ToLowerInvariant().Split(';').Skip(2))
      {
        string attName = path;
        if (attName.StartsWith("@"))
          attName = attName.Substring(1);
        var e = conf.Entity;
        var a = attName;
        int link = attName.IndexOf('.');
        if (link > 0)
        {
          var nodes = attName.Split('.');
          // Dotted paths alternate lookup attribute and target entity, and each pair adds an outer
          // link. Example: "parentcustomerid.account.name" links account on its primary key to
          // parentcustomerid and adds "name" on that link.
          for (int end = nodes.Length - 1, i = 0; i < end; i += 2)
          {
            var linkEntity = Metadata.Entities[nodes[i + 1]];
            var primary = linkEntity.PrimaryKeyName;
            var foreign = nodes[i];
            e = e.AddLink(linkEntity.Name, primary, foreign, "outer");
          }
          a = nodes.Last();
        }
        e.AddAttribute(a);
      }
      MetaEntity meta = Metadata.Entities[this.EntityName];
      if (!string.IsNullOrEmpty(meta.PrimaryFieldName))
        conf.Entity.OrderBy(meta.PrimaryFieldName);
      m_repositoryConfig = conf.Serialize();
      m_forceFormattedValues = true;
      this.RowTemplates = new List<ListTemplateManager.RowInfo>();
      ListTemplateManager.Deserialize(this.RowTemplates, reader, false);
    }

    /// <summary>
    /// Lets ViewParser read the configuration. In normal mode, when that reports false, the private
    /// view file is read too if it exists.
    /// </summary>
    public bool ParseViews<T>(T context, ParseViewHandler<T> consumer)
    {
      bool result;
      using (TextReader reader = OpenConfiguration())
      {
        result = ViewParser.ParseViews<T>(reader, context, consumer);
      }
      if (!result && this.ListMode == ViewMode.Normal)
      {
        // system entities do not have shared views -> private view might not exist either
        var viewName = ViewParser.MakePrivateViewName(EntityName);
        Configuration conf = Configuration.Instance;
        if (conf.FileExists(viewName))
        {
          using (StreamReader reader = conf.OpenStorageReader(viewName))
          {
            result = ViewParser.ParseViews<T>(reader, context, consumer);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Scans view headers in the matching source until one has this name and a kind that fits the
    /// list mode. The reader, now just after that header, goes to LoadView(reader, ...). When
    /// nothing matches, the previous view's settings stay.
    /// </summary>
    private void LoadView(string viewName, bool isPrivate)
    {
      using (TextReader reader = OpenConfiguration(viewName, isPrivate))
      {
        int filter = 1 << (int)this.ListMode | 1;
        string name;
        int version, kind;
        while ((name = ViewParser.ReadView(reader, out kind, out version)) != null)
        {
          if ((kind & filter) != 0 && name == viewName)
          {
            this.LoadView(reader, kind, version, viewName);
            break;
          }
        }
      }
    }

    /// <summary>
    /// The fallback name gets the generated configuration and private views get the private view
    /// file; everything else reads the normal configuration.
    /// </summary>
    private TextReader OpenConfiguration(string viewName, bool isPrivate)
    {
      if (viewName == DynamicEntityList<TDynamicEntity>.FallbackView)
      {
        return OpenFallbackConfiguration();
      }
      if (isPrivate)
      {
        var viewPath = ViewParser.MakePrivateViewName(this.EntityName);
        return Configuration.Instance.OpenStorageReader(viewPath);
      }
      return OpenConfiguration();
    }

    private int m_firstPrivateView;

    /// <summary>
    /// Replaces the private part of the views list from m_firstPrivateView on, keeping a trailing
    /// Advanced Find entry. Example: [A, B, P1, Advanced Find] with m_firstPrivateView 2 removes
    /// only P1 and inserts the new private views at index 2.
    /// </summary>
    private void ReloadPrivateViews(List<KeyValuePair<string, object>> views, bool loadSearchResults, bool allowedViewOnly = false)
    {
      int lastPrivate = views.Count - m_firstPrivateView;
      if (views.Count > 0)
      {
        // remove advanced find item
        if (views[views.Count - 1].Value == AdvancedFindPlaceHolder)
          --lastPrivate;
      }
      views.RemoveRange(m_firstPrivateView, lastPrivate);
      var privateViews = ViewParser.LoadPrivateViews(this.EntityName, this.ListMode);
      if (privateViews != null)
      {
        int insert = m_firstPrivateView;
        foreach (var pv in privateViews)
        {
          string name = pv;
          // The saved search results view is listed only when asked for, under a localized label.
          if (pv == "@@SearchResults")
          {
            if (!loadSearchResults)
              continue;
            name = Localization.Get("View.SearchResults");
          }
          // With allowedViewOnly, only private views named in AllowedViews are listed.
          if (!allowedViewOnly || (this.AllowedViews != null && this.AllowedViews.ContainsKey(pv)))
            views.Insert(insert++, new KeyValuePair<string, object>(name, pv));
        }
      }
    }

    /// <summary>
    /// Returns the first definition found for the view, or null when the source has none.
    /// </summary>
    protected ViewDefinition LoadViewDefinition(string viewName, bool isPrivate)
    {
      using (TextReader reader = OpenConfiguration(viewName, isPrivate))
      {
        List<ViewDefinition> def = new List<ViewDefinition>();
        ViewParser.LoadViewDefinition(reader, this.EntityName, this.ListMode, viewName, def);
        return def.FirstOrDefault();
      }
    }

    /// <summary>
    /// Detaches the pull-to-refresh, search button and multi-select handlers from the old view
    /// before the view is replaced, so the old view stops calling back. Then it loads the
    /// configuration, attaches the filter group if the view has none, restores the saved filter and
    /// attaches pull-to-refresh again.
    /// </summary>
    public override void SetView(ViewMode mode, IFilterListView listView)
    {
      RegisterPullRefresh(false);
      if (this.ListView != null)
      {
        this.ListView.TemplateSelector = null;
        var buttons = this.ListView as IListSearchButtons;
        if (buttons != null)
        {
          buttons.SearchButtonClick -= OnListSearchButtonClick;
          buttons.SearchButtons = null;
        }
        var iFilterListView = this.ListView;
        if (iFilterListView != null)
        {
          iFilterListView.MultiSelectChanged -= multiSelectView_MultiSelectChanged;
        }
      }
      // List events are registered only outside lookup mode and when RegisterListEvents allows it.
      this.SetListView(mode != ViewMode.Lookup && this.RegisterListEvents, listView);
      if (listView != null)
      {
        listView.IsFilterVisible = AllowSearch;
        this.HasMoreButton = HasModeButtons(mode) && ControllerFactory.Instance.HasDetail(EntityName);
        // Clearing CurrentView makes the next LoadTemplateAndQuery load the selected view.
        this.CurrentView = null;
        LoadConfiguration(mode);
        if (listView.FilterGroup == null && m_filterGroup != null)
        {
          listView.FilterGroup = m_filterGroup;
        }
        LoadSaveFilter(false);
        RegisterPullRefresh(true);
      }
    }

    protected void RegisterPullRefresh(bool register)
    {
      var pullToRefresh = this.ListView as IPullToRefresh;
      if (pullToRefresh != null)
      {
        if (register)
          pullToRefresh.PulledToRefresh += OnPulledToRefresh;
        else
          pullToRefresh.PulledToRefresh -= OnPulledToRefresh;
      }
    }

    /// <summary>
    /// Enabling sets an empty caption and disabling sets null; the animation flag is passed
    /// through.
    /// </summary>
    protected void UpdatePullToRefresh(bool enable, bool animate)
    {
      var pullToRefresh = this.ListView as IPullToRefresh;
      if (pullToRefresh != null)
      {
        pullToRefresh.RefreshCaption = enable ? string.Empty : null;
        pullToRefresh.IsRefreshAnimating = animate;
      }
    }

    protected virtual void OnPulledToRefresh(object sender, EventArgs e)
    {
      Reload();
    }

    /// <summary>
    /// With a button rule, the rule runs first and receives the normal handling as a callback;
    /// without one the button is handled at once.
    /// </summary>
    protected override void OnButtonClick(IListView view, string buttonName, TDynamicEntity entity, int row)
    {
      if (m_onButtonRule != null)
      {
        var clickHandler = new System.Action(() => HandleButtonClick(view, buttonName, entity, row));
        RunCellClickRule(entity, clickHandler, buttonName, m_onButtonRule);
        return;
      }

      HandleButtonClick(view, buttonName, entity, row);
    }

    /// <summary>
    /// Tries, in order: the active web frame, phone/email/SMS, More, Create., Open., ChangeStatus.,
    /// Menu; and finally a named command.
    /// </summary>
    private void HandleButtonClick(IListView view, string buttonName, TDynamicEntity entity, int row)
    {
      var frame = this.ActiveIFrame;
      if (frame != null)
      {
        var name = buttonName;
        // For frame commands a name such as "custom_x.y" is cut at the first dot, giving
        // "custom_x".
        if (name.StartsWith("custom_", StringComparison.OrdinalIgnoreCase))
        {
          int coronaIndex = name.IndexOf('.');
          if (coronaIndex > 0)
            name = name.Substring(0, coronaIndex);
        }
        if (frame.ExecuteListCommand(name, new List<DynamicEntity>() { entity }, null, null))
          return;
      }


      if (Communicate(buttonName, entity))
        return;
      if (buttonName == "More")
      {
        ShowEntityDialog(entity, null);
      }
      else if (buttonName.StartsWith("Create.", StringComparison.OrdinalIgnoreCase))
      {
        // "Create.<entity>" opens a new form for that entity; a third token builds a Relationship
        // whose Target is the clicked row.
        var tokens = buttonName.Split('.');
        if (tokens.Length > 1)
        {
          Relationship conf = null;
          string target = tokens[1];
          if (tokens.Length > 2)
          {
            conf = new Relationship(tokens[2])
            {
              Target = entity
            };
          }
          CreateNewEntity(target, conf, null);
        }
      }
      else if (buttonName.StartsWith("Open.", StringComparison.OrdinalIgnoreCase))
      {
        // "Open.<x>.<attribute>" reads the lookup in the third token from the row and opens it
        // only if its entity has a detail form.
        var tokens = buttonName.Split('.');
        if (tokens.Length > 2)
        {
          var lookup = entity.TryGetValue<IReference>(tokens[2]);
          if (lookup != null && ControllerFactory.Instance.HasDetail(lookup.EntityName))
            ShowEntityDialog(lookup, null);
        }
      }
      else if (buttonName.StartsWith("ChangeStatus.", StringComparison.OrdinalIgnoreCase))
      {
        // "ChangeStatus.2" runs ChangeStatus with status 2 on this row.
        var status = int.Parse(buttonName.Split('.')[1]);
        TryExecuteCommand(entity, "ChangeStatus", status);
      }
      else if (buttonName.StartsWith("Menu;", StringComparison.OrdinalIgnoreCase))
      {
        // After "Menu;" come name;label pairs. Example: "Menu;Call;Phone;Email;Mail" shows Phone
        // and Mail; choice z runs buttons[z * 2] through OnButtonClick, so any button rule also
        // applies.
        var buttons = buttonName.Substring(5).Split(';');
        var folded = buttons.Where((z, i) => (i & 1) == 1).ToArray();
        this.ListView.Form.MessageBox(z => OnButtonClick(view, buttons[z * 2], entity, row), Localization.Get("Cmd.Action"), false, Localization.Get("Cmd.Cancel"), folded);
      }
      else
      {
        TryExecuteCommand(entity, buttonName, null);
      }
    }

    /// <summary>
    /// Splits "Name.Label.Param" into a command. It runs on the single row only if
    /// CanExecuteCommand allows it for the row's entity.
    /// </summary>
    private void TryExecuteCommand(DynamicEntity entity, string buttonName, object parameter)
    {
      FormCommand command = new FormCommand()
      {
        Name = buttonName,
        Label = buttonName,
      };
      if (buttonName.IndexOf('.') > 0)
      {
        var tokens = buttonName.Split('.');
        command.Name = tokens[0];
        command.Label = tokens[1];
        if (tokens.Length > 2)
          command.ParamString = tokens[2];
      }

      if (CanExecuteCommand(entity.Meta, command.Name))
      {
        var items = new List<DynamicEntity>() { entity };
        ExecuteMultiSelectCommand(items, command, parameter);
      }
    }

    /// <summary>
    /// Handles Call, Email and SMS: it collects every non-empty value of the row's properties with
    /// the matching display format. One value runs the action at once, several give a choice, and
    /// none does nothing. It returns true for these names and false for any other.
    /// </summary>
    protected bool Communicate(string buttonName, DynamicEntity entity)
    {
      CrmDisplayFormat format;
      PlatformAction action;
      switch (buttonName)
      {
        case "Call":
          format = CrmDisplayFormat.Phone;
          action = PlatformAction.Call;
          break;
        case "Email":
          format = CrmDisplayFormat.Email;
          action = PlatformAction.Email;
          break;
        case "SMS":
          format = CrmDisplayFormat.Phone;
          action = PlatformAction.SMS;
          break;
        default:
          return false;
      }
      var numbers = new List<string>();
      foreach (var a in entity.Repository.Properties)
        if (a.MetaProperty.Format == format)
        {
          string number = entity.TryGetValue<string>(a.FullName);
          if (!string.IsNullOrEmpty(number))
            numbers.Add(number);
        }
      var form = this.ListView.Form;
      if (numbers.Count == 1)
        CommunicationExecute(entity, action, numbers[0]);
      else if (numbers.Count > 1)
      {
        form.MessageBox(x => CommunicationExecute(entity, action, numbers[x]), Localization.Get("Buttons", action.ToString()), false, Localization.Get("Cmd.Cancel"), numbers.ToArray());
      }
      return true;
    }

    /// <summary>
    /// Order matters: the view may change in LoadTemplateAndQuery before the header and footer are
    /// rebuilt and the data loads. Any failure is shown on the form instead of being thrown.
    /// </summary>
    public override void Reload()
    {
      try
      {
        bool isOnline = IsOnline;
        UpdatePullToRefresh(isOnline, false);
        LoadTemplateAndQuery();
        LoadListHeader();
        UpdateListFooter();
        base.Reload();
      }
      catch (Exception e)
      {
        this.ListView.Form.SayError(e, true);
      }
    }

    /// <summary>
    /// Reads the current view's configuration again (after it changed on disk) and reloads.
    /// </summary>
    protected virtual void HotReloadViewConfiguration()
    {
      // Clearing CurrentView forces LoadTemplateAndQuery to read the view configuration again,
      // even though the selection is unchanged.
      CurrentView = null;
      Reload();
    }

    /// <summary>
    /// Works out which view should be active and loads it only when it differs from CurrentView.
    /// Typed search text moves to the search view if the list has one, and choosing Advanced Find
    /// opens the filter editor on the current view.
    /// </summary>
    protected override void LoadTemplateAndQuery()
    {
      var fi = ViewFilter;
      string unsavedSearch = null;
      var currentView = DefaultViewName;
      if (fi != null)
        currentView = (string)fi.SelectedValue;

      if (currentView != SearchViewName && CurrentView != SearchViewName)
      {
        IFilterListView view = this.ListView;
        if (fi != null && view != null)
        {
          string text = view.FilterText;
          // The lightning text marks an active chart filter (see LoadRepository) and is not a
          // search text, so it does not switch views.
          if (!string.IsNullOrEmpty(text) && text != "⚡")
          {
            var oldFi = fi.Values;
            if (oldFi.Any(kv => SearchViewName.Equals(kv.Value)))
            {
              unsavedSearch = text;
              fi.SelectedValue = SearchViewName;
              currentView = (string)fi.SelectedValue;
            }
          }
        }
      }

      // The view selection goes back to the current view before the dialog opens, so Advanced Find
      // never stays selected.
      if (currentView == AdvancedFindPlaceHolder)
      {
        fi.SelectedValue = currentView = CurrentView;
        ShowAdvancedFindDialog(fi, currentView);
      }

      // The comparison is by reference. A null CurrentView, set by ClearListView or
      // HotReloadViewConfiguration, always triggers a full reload.
      if (!object.ReferenceEquals(CurrentView, currentView))
      {
        var listView = this.ListView;
        if (fi != null)
        {
          if (listView != null)
          {
            ClearListView(listView);
            // ClearListView emptied the filter text, so a search text that moved to the search
            // view is put back without a new search.
            if (!string.IsNullOrEmpty(unsavedSearch))
              listView.SetFilterText(unsavedSearch, false);
          }
          LoadView(currentView, fi.SelectedIndex >= m_firstPrivateView);
        }
        // Edited rows of the old view must not be merged into the new view's data by
        // LoadDataSource.
        m_editableEntities = null;
        CurrentView = currentView;
        if (listView != null)
          PrepareListView(listView, fi);
      }
    }

    /// <summary>
    /// Resets everything tied to the view's templates: filter text, data, templates, multi-select
    /// state and index, footer and pending aggregate queries. The templates are registered again by
    /// PrepareListView.
    /// </summary>
    protected void ClearListView(IFilterListView view)
    {
      view.SetFilterText(string.Empty, false);
      this.ClearDataView(true); // do not update - prepare listview will recalculate source
      view.ClearTemplates();
      CurrentView = null;
      EndMultiSelect(false);
      m_multiSelectIndex = -1;
      m_listFooter = null;
      ClearFooterRequest();
    }

    /// <summary>
    /// Opens the filter editor on the current view's fetch. When the filter button has a value, the
    /// user is first asked whether to include it: answer 0 (Yes) calls back with 1 and merges that
    /// filter, and answer 1 (No) calls back with 2 and leaves the fetch unchanged.
    /// </summary>
    private void ShowAdvancedFindDialog(FilterItem viewFilter, string currentView, int includeCustomFilters = 0)
    {
      var repositoryConfig = m_repositoryConfig;
      if (m_searchButtons[0].HasValue)
      {
        if (includeCustomFilters == 0)
        {
          this.ListView.Form.MessageBox(f => ShowAdvancedFindDialog(viewFilter, currentView, f + 1), "Alert.IncludeFilters", "Cmd.Cancel", "Cmd.Yes", "Cmd.No");
          return;
        }
        else if (includeCustomFilters == 1)
        {
          var cf = Fetch.Deserialize(repositoryConfig);
          m_searchButtons[0].CustomizeFetch(cf);
          repositoryConfig = cf.Serialize();
        }
      }
      bool showUserView = viewFilter.SelectedIndex >= m_firstPrivateView;
      var def = LoadViewDefinition(currentView, showUserView);
      // The saved search results view opens as new even though it is private, so saving it creates
      // a separate view.
      showUserView = showUserView && currentView != "@@SearchResults";
      var oldName = showUserView ? def.Name : null;
      var entityName = this.EntityName;
      var filter = new MobileCrm.UI.FilterEditor.EditViewForm() // create callback
      {
        ShowDetails = true, // show columns
        IsNew = !showUserView,
        Meta = Metadata.Entities[entityName],
        View = new FilterEditor.EntityViewDefinition()
        {
          IsEnabled = true, Name = showUserView ? def.Name : Localization.Get("View.NewView"), SerializedFilter = repositoryConfig
        },
        SaveCallback = (_dlg, save) =>
        {
          m_repositoryConfig = _dlg.View.SerializedFilter;
          var name = _dlg.View.Name;
          // Loading without saving overwrites the single saved search results view; a new view is
          // saved with no old name; an edit replaces the view under its old name.
          if (!save)
          { // load
            name = oldName = "@@SearchResults";
          }
          else if (_dlg.IsNew)
          {
            oldName = null;
          }
          def.Fetch = m_repositoryConfig;
          def.Name = name;
          ViewParser.SaveViewDefinition(entityName, def, oldName);
          // The search results entry is listed only after a load, not after a save.
          ReloadPrivateViews(viewFilter.Values, !save, false);
          viewFilter.SelectedValue = def.Name;
          UpdateViewLabel(this.ListView, viewFilter);
          Reload();
        },
      };
      filter.Show();
    }

    /// <summary>
    /// Leaving the data also leaves multi-select, hides and resets the footer, and stops pending
    /// aggregate queries.
    /// </summary>
    public override void Clear()
    {
      base.Clear();
      if (this.IsMultiSelect)
      {
        this.IsMultiSelect = false;
        if (this.ListView != null)
        {
          this.ListView.FooterData = null;
        }
        if (m_listFooter != null)
        {
          m_listFooter.Reset();
        }
      }
      ClearFooterRequest();
    }

    /// <summary>
    /// Sets up a view that was just cleared: caption, column count, per-row template selector and
    /// templates, the visible search buttons, multi-select and the web frame.
    /// </summary>
    protected void PrepareListView(IFilterListView view, FilterItem viewFilter)
    {
      UpdateViewLabel(view, viewFilter);
      view.MaxColumns = Math.Max(1, m_maxColumns);
      view.TemplateSelector = this.SelectTemplateWorkflow;
      SetupTemplates(view);
      if (this.HasSearchButtons)
      {
        IListSearchButtons buttons = view;
        if (buttons != null)
        {
          // The handler is removed before it is added again, so a view prepared twice does not get
          // two handlers.
          buttons.SearchButtonClick -= OnListSearchButtonClick;
          ((ScanButton)m_searchButtons[2]).Setup(m_repositoryConfig);
          var active = new List<IListSearchButton>();
          foreach (var b in m_searchButtons)
          { // register buttons that uses search
            b.Reset();
            if (b.IsVisible)
              active.Add((IListSearchButton)b);
          }
          buttons.SearchButtons = active;
          buttons.SearchButtonClick += OnListSearchButtonClick;
        }
      }
      SetupMultiSelect();
      InitListIFrame();
    }

    /// <summary>
    /// Shows the selected view's name when there are at least two views and the second is not
    /// Advanced Find. Dashboard and relationship lists keep their caption, and a single real view
    /// shows its name. Example: [Active, Advanced Find] in a normal list gives an empty caption.
    /// </summary>
    private void UpdateViewLabel(IFilterListView view, FilterItem viewFilter)
    {
      if (viewFilter == null)
      {
        view.Caption = string.Empty;
      }
      else
      {
        var caption = string.Empty;
        if (viewFilter != null && viewFilter.Values.Count > 1 &&
          viewFilter.Values[1].Value != AdvancedFindPlaceHolder)
        {
          caption = viewFilter.SelectedText;
        }
        else if (ListMode == ViewMode.Dashboard || ListMode == ViewMode.Relationship)
        {
          caption = view.Caption;
        }
        else if (viewFilter != null && viewFilter.Values.Count == 1)
        {
          if (viewFilter.Values[0].Value != AdvancedFindPlaceHolder)
            caption = viewFilter.SelectedText;
        }
        view.Caption = caption;
      }
    }

    FilterItem ViewFilter
    {
      // Null when LoadConfiguration loaded a single view directly without a filter group.
      get { return m_filterGroup != null ? m_filterGroup["View"] : null; }
    }

    /// <summary>
    /// The positions are fixed and used by index elsewhere: 0 is the filter button, 1 the sort
    /// button and 2 the scan button.
    /// </summary>
    protected List<BaseListSearchButton> m_searchButtons = new List<BaseListSearchButton>() { new FilterButton(), new SortButton(), new ScanButton() };

    private void OnListSearchButtonClick(object sender, SearchButtonClickEventArgs e)
    {
      ((BaseListSearchButton)e.Button).OnClick(this);
    }

    /// <summary>
    /// The current view must be loaded first so the search buttons and m_repositoryConfig belong to
    /// it.
    /// </summary>
    public Fetch LoadDataQuery(string filterText)
    {
      LoadTemplateAndQuery(); // required for filters
      return PrepareQuery(filterText);
    }

    /// <summary>
    /// Builds the query in a fixed order: the view fetch, then the filter, sort and scan buttons,
    /// the header arrow, the CustomizeFetch handlers, the search text and relationship conditions,
    /// and finally the sync filter when the view asks for it and the list is online.
    /// </summary>
    private Fetch PrepareQuery(string filterText)
    {
      var fetch = Fetch.Deserialize(m_repositoryConfig);
      foreach (var button in m_searchButtons)
        button.CustomizeFetch(fetch);
      UpdateListHeaderSortIndicator(fetch);
      var handler = this.CustomizeFetch;
      if (handler != null)
        handler(this, fetch);
      CustomizeQuery(filterText, fetch);
      if (this.IsOnline && m_applySyncFilter)
        ApplySyncFilter(fetch);
      return fetch;
    }

    /// <summary>
    /// Prepares the data view query.
    /// </summary>
    /// <param name="view">List view instance.</param>
    /// <returns>Repository for the list query.</returns>
    public DynamicRepository LoadRepository(IFilterListView view)
    {
      string filterText = view != null ? view.FilterText : null;
      // While the chart filter is active the filter text is the lightning marker, so it is not
      // searched for; any other text clears the chart filter.
      if (filterText == "⚡")
        filterText = null;
      else
        this.ChartFilter = null;
      var fetch = PrepareQuery(filterText);
      if (!string.IsNullOrEmpty(ChartFilter))
      {
        var chart = Fetch.Deserialize(ChartFilter);
        fetch.MergeFilter(chart);
      }
      return new DynamicRepository(fetch, typeof(TDynamicEntity), m_forceFormattedValues);
    }

    /// <summary>
    /// Saves the filter state first. A web frame that supplies list data gets a script-backed
    /// source; otherwise rows come from the repository, with locally edited rows laid over them.
    /// </summary>
    protected override object LoadDataSource(IFilterListView view)
    {
      LoadSaveFilter(true);
      var rep = LoadRepository(view);
      var frame = this.ActiveIFrame;
      if (frame != null && frame.ProvidesListDataSource)
        return new JSBridgeDataSource(frame, rep);
      var sequence = rep.LoadSequence<TDynamicEntity>(this.IsOnline);
      if (m_editableEntities != null && m_editableEntities.Count > 0)
        sequence = new MyEnumerable(sequence, m_editableEntities);
      return sequence;
    }

    /// <summary>
    /// Saves or restores the filter group in a file named after UniqueName, or the entity name,
    /// plus "FilterConfig.txt", for example "accountFilterConfig.txt". Advanced Find and the search
    /// view are never saved, and a restored selection of either is replaced by the previous
    /// selection.
    /// </summary>
    public void LoadSaveFilter(bool save)
    {
      if (this.RememberFilter && m_filterGroup != null)
      {
        string fileName = this.UniqueName;
        if (string.IsNullOrEmpty(fileName))
          fileName = this.EntityName;
        fileName += "FilterConfig.txt";
        FilterItem viewFilter = m_filterGroup["View"];
        if (save)
        {
          if (!IsIgnoredView(viewFilter))
            BaseEntityList.SaveFilter(fileName, m_filterGroup);
        }
        else
        {
          int selectedIndex = viewFilter.SelectedIndex;
          BaseEntityList.LoadFilter(fileName, m_filterGroup);
          if (IsIgnoredView(viewFilter))
            viewFilter.SelectedIndex = selectedIndex;
        }
      }
    }

    /// <summary>
    /// The placeholder is compared by reference and the search view by string value.
    /// </summary>
    private static bool IsIgnoredView(FilterItem viewFilter)
    {
      object value = viewFilter.SelectedValue;
      return value == AdvancedFindPlaceHolder || SearchViewName.Equals(value);
    }

    /// <summary>
    /// Adds the search text and the context conditions. A relationship adds its macros, a link
    /// through the intersect entity when there is one, and a condition on the source property equal
    /// to the target's id. A lookup source may add a fixed "attribute:value" condition. Macros then
    /// come from the lookup's custom macro, the lookup target, or the relationship target.
    /// </summary>
    protected virtual void CustomizeQuery(string filterText, Fetch fetch)
    {
      fetch.ApplySearchText(filterText);
      if (this.Relationship != null && this.Relationship.Target != null)
      {
        fetch.Entity.ApplyMacros(this.Relationship.Target as DynamicEntity);
        Entity filterEntity = fetch.Entity;
        if (!string.IsNullOrEmpty(this.Relationship.IntersectEntity))
        {
          string primaryKey = fetch.Entity.Meta.PrimaryKeyName;
          // For a many-to-many relationship the condition below is placed on the inner-joined
          // intersect link instead of on the listed entity.
          filterEntity = filterEntity.AddLink(this.Relationship.IntersectEntity, this.Relationship.IntersectProperty, primaryKey, "inner");
        }
        // A source property of "@virtual" adds no condition; only the macros filter the list.
        if (this.Relationship.SourceProperty != "@virtual")
          filterEntity.Filter.Where(this.Relationship.SourceProperty, this.Relationship.Target.Id);
      }
      if (this.LookupSource != null && this.LookupSource.Target != null && this.LookupSource.SourceProperty.Contains(":"))
      {
        string[] tokens = this.LookupSource.SourceProperty.Split(':');
        // "statuscode:1" adds the condition statuscode = "1"; only the first two parts of the
        // split are used.
        fetch.Entity.Filter.Where(tokens[0], tokens[1]);
      }
      DynamicEntity macroSource = null;
      if (this.LookupSource != null)
      {
        if (this.LookupSource.CustomMacro != null)
          fetch.Entity.ApplyMacros(this.LookupSource.CustomMacro);
        else
          macroSource = this.LookupSource.Target as DynamicEntity;
      }
      else if (this.Relationship != null)
      {
        macroSource = this.Relationship.Target as DynamicEntity;
      }
      if (macroSource != null)
        fetch.Entity.ApplyMacros(macroSource);
    }

    /// <summary>
    /// Merges the entity's sync filter only when it has conditions or links.
    /// </summary>
    public static void ApplySyncFilter(Fetch fetch)
    {
      Fetch syncFilter = new SyncFilter(Configuration.Instance).GetFilter(fetch.Entity.Name);
      if (!syncFilter.Entity.Filter.IsEmpty || syncFilter.Entity.Links != null)
        fetch.MergeFilter(syncFilter);
    }

    #region IAsyncEnumerable<DynamicEntity> Members

    /// <summary>
    /// Lays edited rows over a loaded sequence. New edited rows come first, then each source row
    /// that equals an edited row is replaced by the edited instance. Events and Exception are
    /// passed on to the source when it is asynchronous; otherwise they are empty.
    /// </summary>
    private class MyEnumerable : IAsyncEnumerable<TDynamicEntity>
    {
      private IEnumerable<TDynamicEntity> m_sequence;
      private List<TDynamicEntity> m_replace;
      private IAsyncEnumerable<TDynamicEntity> m_inner;

      public MyEnumerable(IEnumerable<TDynamicEntity> source, List<TDynamicEntity> replace)
      {
        m_sequence = source;
        m_replace = replace;
        m_inner = source as IAsyncEnumerable<TDynamicEntity>;
      }

      public event EventHandler MoveNextCompleted
      {
        add { if (m_inner != null) m_inner.MoveNextCompleted += value; }
        remove { if (m_inner != null) m_inner.MoveNextCompleted -= value; }
      }

      public event EventHandler QueryCompleted
      {
        add { if (m_inner != null) m_inner.QueryCompleted += value; }
        remove { if (m_inner != null) m_inner.QueryCompleted -= value; }
      }

      public Exception Exception { get { return m_inner == null ? null : m_inner.Exception; } }

      public IEnumerator<TDynamicEntity> GetEnumerator()
      {
        foreach (var rn in m_replace)
        {
          if (rn.IsNew)
            yield return rn;
        }
        foreach (var ln in m_sequence)
        {
          if (ln != null)
          {
            // Matching uses the list's equality test, so an edited copy can replace a row object
            // that was loaded again.
            int replace = m_replace.IndexOf(ln);
            if (replace >= 0)
            {
              yield return m_replace[replace];
              continue;
            }
          }
          yield return ln;
        }
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    /// <summary>
    /// Pulls list rows from a script in the web frame, one page at a time. Each page arrives
    /// through a bridge callback registered under an id built from this instance's hash code. The
    /// enumerator yields null placeholders while it waits, so the list knows more is coming. An
    /// empty page, or any error, ends the list.
    /// </summary>
    private class JSBridgeDataSource : IAsyncEnumerable<TDynamicEntity>
    {
      private WebController _iFrame;
      private IJavascriptBridge _bridge;
      private DynamicRepository _repository;
      private string _chunkReadyCmdId;
      private int _chunkSize;
      private List<TDynamicEntity> _chunk;
      private bool _completed;

      public JSBridgeDataSource(WebController iFrame, DynamicRepository repository)
      {
        _repository = repository;
        _iFrame = iFrame;
        _bridge = iFrame.View.CreateJavascriptBridge();
        _chunkReadyCmdId = string.Format("ListChunkReady-{0}", GetHashCode());
        _bridge.RegisterCallback(_chunkReadyCmdId, OnNextChunkReady);
      }

      public Exception Exception { get; private set; }

      public event EventHandler MoveNextCompleted;

      private void OnMoveNextCompleted()
      {
        var h = MoveNextCompleted;
        if (h != null)
          h(this, EventArgs.Empty);
      }

      public event EventHandler QueryCompleted;

      private void OnQueryCompleted()
      {
        // Registering null under the id removes the callback once the query is over.
        _bridge.RegisterCallback(_chunkReadyCmdId, null);
        var h = QueryCompleted;
        if (h != null)
          h(this, EventArgs.Empty);
      }

      /// <summary>
      /// Errors mark the source complete and raise MoveNextCompleted only once; a later error just
      /// replaces Exception.
      /// </summary>
      private void OnException(Exception exc)
      {
        Exception = exc;
        if (!_completed)
        {
          _completed = true;
          OnMoveNextCompleted();
        }
      }

      /// <summary>
      /// Starts loading once the document is ready. The path is: init script, OnDataSourceReady
      /// (page size, 50 by default), LoadNext(1), then OnNextChunkReady. After a page has been
      /// yielded the next one is requested, until an empty page arrives.
      /// </summary>
      public IEnumerator<TDynamicEntity> GetEnumerator()
      {
        if (!_bridge.IsDocumentLoaded)
          _bridge.DocumentLoaded += _bridge_DocumentLoaded;
        else
          InitiateLoad();
        int page = 1;
        while (!_completed)
        {
          // empty items tell the list to wait for the next chunk
          while (_chunk == null && !_completed)
            yield return default(TDynamicEntity);
          if (_completed)
            break;
          foreach (var entity in _chunk)
            yield return entity;
          _chunk = null;
          if (_completed)
            break;
          LoadNext(++page);
          // A placeholder after each request makes the consumer wait for the next page instead of
          // seeing an end.
          yield return default(TDynamicEntity);
        }
        OnQueryCompleted();
        _bridge.DocumentLoaded -= _bridge_DocumentLoaded;
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      private void _bridge_DocumentLoaded(object sender, DocumentLoadedEventArgs e)
      {
        _bridge.DocumentLoaded -= _bridge_DocumentLoaded;
        InitiateLoad();
      }

      private void InitiateLoad()
      {
        try
        {
          // The callback id and the fetch as JSON are passed to the script; its reply goes to
          // OnDataSourceReady.
          string script = string.Format("MobileCRM.UI.EntityList._initDataSource('{0}',{1})", _chunkReadyCmdId, FetchJsonSerializer.ToJson(_repository.Fetch));
          _bridge.InvokeScript(script, OnDataSourceReady);
        }
        catch (Exception ex)
        {
          OnException(ex);
        }
      }

      private void OnDataSourceReady(object obj)
      {
        try
        {
          if (obj != null)
          {
            var result = JsonFactory.ParseAsDictionary(obj.ToString());
            _chunkSize = JsonFactory.GetPropertyValue<int>(result, "chunkSize");
            // A missing, zero or negative page size from the script falls back to 50 rows.
            if (_chunkSize <= 0)
              _chunkSize = 50;
          }
          else
          {
            _chunkSize = 50;
          }
          LoadNext(1);
        }
        catch (Exception ex)
        {
          OnException(ex);
        }
      }

      private void LoadNext(int page)
      {
        try
        {
          string script = string.Format("MobileCRM.UI.EntityList._loadNextChunk({0},{1},'{2}')", page, _chunkSize, _chunkReadyCmdId);
          _bridge.InvokeScript(script, OnLoadNextInvoked);
        }
        catch (Exception ex)
        {
          OnException(ex);
        }
      }

      /// <summary>
      /// The script must answer "OK". Any other text, or an empty answer, which becomes "JSBridge
      /// error", ends the list with that message.
      /// </summary>
      private void OnLoadNextInvoked(object result)
      {
        string text = result as string;
        if (string.IsNullOrEmpty(text))
          text = "JSBridge error";
        if (text != "OK")
          OnException(new Exception(text));
      }

      private void OnNextChunkReady(string data, Action<string> successCallback, Action<string> failureCallback)
      {
        try
        {
          // Rows are built against the list's repository. An empty page ends the list, and the
          // success callback tells the script that the page was taken.
          _chunk = DynamicEntityJsonSerializer.DeserializeFromJSONArray<TDynamicEntity>(_repository, data);
          if (_chunk.Count == 0)
            _completed = true;
          OnMoveNextCompleted();
          successCallback("null");
        }
        catch (Exception ex)
        {
          OnException(ex);
        }
      }
    }
    #endregion

    #region IWorkflowEntityList Members

    [JsonProperty]
    protected String CurrentView { get; set; }

    public override FilterGroup FilterGroup { get { return m_filterGroup; } }

    /// <summary>
    /// Selects the workflow for list row.
    /// </summary>
    /// <param name="templateSelector">Encoded workflow or GenericInternal.</param>
    /// <param name="rowData">DynamicEntity as row data.</param>
    /// <returns>Template offset.</returns>
    public static int SelectTemplateWorkflow(ref object templateSelector, ref Dictionary<string, IVariable> selectorVars, object rowData)
    {
      // Runs the selector workflow for one row and returns the row's doubled template index; with
      // no selector, or a failed run, it returns 0. The variables are built on the first run and
      // reused for every later row: entity, row dirty flag, shared entity and TemplateIndex are
      // reset each time. Example: a workflow that sets TemplateIndex to 1 gives 2.
      int template = 0;
      if (templateSelector != null)
      {
        var entity = (DynamicEntity)rowData;
        SimpleVariable templateVariable;
        if (selectorVars == null)
        {
          var myEntity = new EntityVariable(entity);
          templateVariable = new SimpleVariable("TemplateIndex", 0);
          var myConf = new ConfigurationVariable(Configuration.Instance.Settings);
          var myRow = new ListRowVariable();
          selectorVars = new Dictionary<string, IVariable>()
          {
            { "Entity", myEntity },
            { "TemplateIndex", templateVariable },
            { "Configuration", myConf },
            { "Row", myRow }
          };
          selectorVars["Shared"] = new TemplateSelectorSharedVariable(entity);
        }
        else
        {
          ((EntityVariable)selectorVars["Entity"]).Entity = entity;
          ((ListRowVariable)selectorVars["Row"]).IsDirty = false;
          ((TemplateSelectorSharedVariable)selectorVars["Shared"]).Entity = entity;
          templateVariable = (SimpleVariable)selectorVars["TemplateIndex"];
          templateVariable.Value = 0;
        }
        // The selector is passed by reference, so Setup can replace the stored selector object for
        // later rows.
        var engine = Engine.Setup(ref templateSelector, entity.EntityName, selectorVars, null, (obj, done) => { });
        if (engine != null)
        {
          var result = engine.Execute();
          if (result == true)
          {
            if (engine.TempVariable.Count > 0)
            {
              // Temporary variables made by the workflow become custom properties of the row, so
              // cells and the header can show them.
              foreach (var a in engine.TempVariable.Values)
              {
                var v = a as TemporaryVariable;
                if (v != null)
                  entity.AddCustomProperty(v.Name, v.Value, v.Type);
              }
            }
            template = (int)templateVariable.Value;
          }
        }
      }
      // The odd index after each even one is that template's selected variant.
      template *= 2;  // skip custom templates for row editor
      return template;
    }

    /// <summary>
    /// Only for vertical views with a known width: follows the Next chain while the alternative is
    /// no wider than the view. Example: template 0 is 240 wide with Next 3, and template 3 is 480
    /// wide; a view 600 wide gives 6, a view 400 wide stays at 0.
    /// </summary>
    private static int FindTemplateForWidth(object sender, IList<ListTemplateManager.RowInfo> templates, int result)
    {
      var view = sender as IListView;
      if (view != null && view.IsVertical)
      {
        int width = view.LogicalWidth;
        if (width > 0)
        {
          for (;;)
          {
            var alt = templates[result / 2].Next;
            if (alt == 0 || templates[alt].Width > width)
              break;
            result = alt * 2; // first is normal, than selected
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Handles workflow-selector (runs a specific workflow for provided entity).
    /// </summary>
    /// <param name="sender">List view.</param>
    /// <param name="rowData">Entity.</param>
    /// <param name="selected">Current state of row.</param>
    /// <returns>Template to use.</returns>
    public virtual int SelectTemplateWorkflow(object sender, object rowData, bool selected, IList<ListViewCell> cellStyles)
    {
      // Chooses the view template for any row: header and footer rows use their own templates, and
      // data rows go through the selector workflow. Then come the width alternative, per-cell
      // style overrides, the multi-select copy and the selected variant.
      int template;
      var header = rowData as HeaderContext;
      var footer = rowData as FooterContext;
      if (header != null)
      {
        template = header.TemplateIndex;
      }
      else if (footer != null)
      {
        return footer.TemplateIndex;
      }
      else
      {
        template = SelectTemplateWorkflow(ref m_templateSelector, ref m_selectorVars, rowData);
      }
      template = FindTemplateForWidth(sender, this.RowTemplates, template);
      // Multi-select copies apply only to data rows, only once they exist (index above 0), and not
      // in map views. The row's selected state then comes from the entity's IsSelected flag, not
      // from the view.
      bool isMultiSelect = header == null && this.IsMultiSelect && m_multiSelectIndex > 0 && !(sender is IMapView);
      if (isMultiSelect)
      {
        selected = ((DynamicEntity)rowData).IsSelected;
      }
      // When a workflow marked the row dirty, one style entry per template cell is added in cell
      // order: a style where the row defines one for the cell's name, and null where it does not.
      if (header == null && cellStyles != null && m_selectorVars != null)
      { // resolve styles
        var r = ((ListRowVariable)m_selectorVars["Row"]);
        if (r.IsDirty) // any workflow changed the row
        {
          var styles = ControllerFactory.Instance.ListStyles;
          var entity = (DynamicEntity)rowData;
          foreach (var ct in this.RowTemplates[template / 2].CellTemplates)
          {
            ListViewCell st = null;
            var varName = ct.Name;
            // Cell names are worked out once from the property index (the 1000 offset removed) and
            // stored back in the template.
            if (string.IsNullOrEmpty(varName))
            {
              int attIndex;
              if (!ct.Constant && !string.IsNullOrEmpty(ct.DataMember) && int.TryParse(ct.DataMember, out attIndex))
              {
                if (attIndex >= 1000)
                  attIndex -= 1000;
                varName = entity.GetPropertyName(attIndex);
                varName = ListRowVariable.MakeWoodfordName(varName, entity);
              }
              ct.Name = varName;
            }
            if (!string.IsNullOrEmpty(varName) && r.CellStyle.TryGetValue(varName, out var cellStyle))
            {
              // Cells with a Grid style use the Grid version of the new style when one is
              // registered.
              if (ct.Style.EndsWith("Grid", StringComparison.OrdinalIgnoreCase) && styles.ContainsKey(cellStyle + "Grid"))
                cellStyle += "Grid";
              st = new ListViewCell()
              {
                Style = ListTemplateManager.CellInfo.GetStyle(cellStyle, styles, selected)
              };
            }
            cellStyles.Add(st);
          }
        }
      }
      // m_multiSelectIndex is the view index of the first multi-select copy; the doubled row index
      // is added to it to reach the copy of the same template.
      if (isMultiSelect)
        template += m_multiSelectIndex;
      if (selected)
        ++template;
      return template;
    }

    #endregion IWorkflowEntityList Members

    #region Multiselect

    /// <summary>
    /// -1 until BeginMultiSelect registers copies of the current templates; ClearListView sets it
    /// back because the view's templates are cleared.
    /// </summary>
    private int m_multiSelectIndex = -1;

    /// <summary>
    /// Multi-select can only be toggled in normal and relationship lists that allow it. The handler
    /// is removed before it may be added, so repeated calls leave one handler.
    /// </summary>
    private void SetupMultiSelect()
    {
          IFilterListView view = this.ListView;
      if (view != null)
      {
        view.MultiSelectChanged -= multiSelectView_MultiSelectChanged;
        if (this.AllowMultiSelect)
        {
          if (this.ListMode == ViewMode.Normal || this.ListMode == ViewMode.Relationship)
        {
              view.MultiSelectChanged += multiSelectView_MultiSelectChanged;
          }
        }
      }
    }

    /// <summary>
    /// Enters multi-select. The first time for the current templates, each row template is copied
    /// with a selection cell in front and registered as a normal and a selected template. Vertical
    /// views also get a footer, which is set up and counted.
    /// </summary>
    private void BeginMultiSelect()
    {
      this.IsMultiSelect = true;
      this.ListView.SelectedIndex = -1;
      if (m_multiSelectIndex < 0)
      {
        IFilterListView view = this.ListView;
        var viewStyles = ControllerFactory.Instance.ListStyles;
        var templates = new List<ListTemplateManager.RowInfo>();
        using (var reader = new StringReader(MultiSelectTemplate))
          ListTemplateManager.Deserialize(templates, reader, false);
        var itemTp = templates[0].CellTemplates[0];
        // Cells that start left of this width are moved right by the difference and narrowed by
        // the same amount, never below zero. Example: width 40 and a cell at x 10, 100 wide, give
        // x 40 and width 70.
        int moveLeft = itemTp.Bounds[2]; // as much as item button uses
        // setup work item for each row template
        foreach (ListTemplateManager.RowInfo template in this.RowTemplates)
        {
          var wiTp = template.Clone();
          // move content right
          foreach (var ct in wiTp.CellTemplates)
          {
            var b = ct.Bounds;
            if (b[0] < moveLeft)
            { // touches, move to right
              int dx = moveLeft - b[0];
              b[0] += dx;
              b[2] = Math.Max(0, b[2] - dx);
            }
          }
          // insert multiselect item
          ListTemplateManager.CellInfo itemCt = itemTp.Clone();
          // The selection cell is never taller than the row it is added to.
          if (itemCt.Bounds[3] > wiTp.Height)
            itemCt.Bounds[3] = wiTp.Height;
          wiTp.CellTemplates.Add(itemCt);

          // normal
          int normalIndex = ListTemplateManager.AddTemplate(view, viewStyles, wiTp, null);
          // selected
          ListTemplateManager.AddSelectedTemplate(view, viewStyles, wiTp, normalIndex, null);
          // Only the first copy's index is kept; the per-row offset in SelectTemplateWorkflow
          // reaches the others.
          if (m_multiSelectIndex < 0)
            m_multiSelectIndex = normalIndex;
        }
      }
      if (this.ListView.IsVertical)
      {
        if (m_listFooter == null)
        {
          m_listFooter = new FooterContext();
          const string FooterTemplate = "T;;320;46;320;48\r\nSL;Label;0;footer_style_0;12;2;96;42;5\r\nSL;AggregateBinding;0;footer_style_1;108;2;176;42;13\r\nIL;AggIcon;0;ImageCellStyle;280;2;40;42;9";

          var templateList = new List<ListTemplateManager.RowInfo>();
          // Two footer styles are registered once in the shared style table: style 0 aligned left,
          // style 1 aligned right, both in the tab colors.
          for (int i = 0; i < 2; i++)
          {
            var styles = ControllerFactory.Instance.ListStyles;
            string styleName = "footer_style_" + i;
            if (!styles.ContainsKey(styleName))
            {
              var style = new ListCellStyle();
              style.ForeColor = (int)Platform.Instance.AppStyle.TabForeground;
              style.FontSize = ControllerFactory.CalculatePlatformFontSize(8f);
              style.Name = styleName;
              style.VerticalAlignment = ContentAlignment.Center;
              style.HorizontalAlignment = i == 0 ? ContentAlignment.Near : ContentAlignment.Far;
              styles.Add(style.Name, style);
            }
          }
          using (var reader = new StringReader(FooterTemplate))
            ListTemplateManager.Deserialize(templateList, reader, false);
          templateList[0].Background = (int)Platform.Instance.AppStyle.TabBackground;
          m_listFooter.TemplateIndex = ListTemplateManager.AddTemplate(this.ListView, ControllerFactory.Instance.ListStyles, templateList[0], null);
        }
        // A new multi-select session always starts from fresh counts.
        m_listFooter.Reset();
        UpdateFooter();
        this.ListView.FooterTemplateIndex = m_listFooter.TemplateIndex;
        this.ListView.FooterData = m_listFooter;
      }
      RefreshMultiSelectView(true);
    }

    /// <summary>
    /// ClearListView passes false because the view is being emptied; only with true are the rows'
    /// selection flags cleared and the templates redrawn.
    /// </summary>
    protected void EndMultiSelect(bool updateView = true)
    {
      if (IsMultiSelect)
      {
        this.IsMultiSelect = false;
        RefreshMultiSelectView(updateView);
        this.ListView.FooterData = null;
        if (updateView)
        {
          var selected = GetMultiSelection();
          foreach (var i in selected)
            i.IsSelected = false;
        }
      }
    }

    /// <summary>
    /// In multi-select mode the valid configured commands become the main command and Done becomes
    /// the second. Without valid commands, Done is the main command and an empty command takes the
    /// second slot. Outside multi-select the normal commands return.
    /// </summary>
    private void RefreshMultiSelectView(bool updateView)
    {
      this.Command = null;
      if (this.IsMultiSelect)
      {
        List<FormCommand> commands = new List<FormCommand>();
        ParseMultiSelectCommands(commands);
        ICommand done = MobileCrm.UI.Command.Create<DynamicEntityList<TDynamicEntity>>(this, "Done", c => EndMultiSelect(true));
        if (commands.Count > 0)
        {
          this.Command = new FormCommandAdapter(this.ListView.Form, OnExecuteCommand, commands.ToArray());
          this.SecondaryCommand = done;
        }
        else
        {
          this.Command = done;
          this.SecondaryCommand = CommandFactory.Create<DynamicEntityList<TDynamicEntity>>(this, "", "", c => { });
        }
      }
      else
      {
        this.SecondaryCommand = null;
        SetupCommand();
      }
      OnCommandChanged();
      var view = this.ListView;
      if (view != null && updateView)
{
        view.UpdateAllTemplates();
      }
    }

    /// <summary>
    /// Parses the configured commands for the current entity, then removes those not allowed,
    /// walking backward so RemoveAt does not skip entries.
    /// </summary>
    private void ParseMultiSelectCommands(List<FormCommand> commands)
    {
      MetaEntity myMeta = Metadata.TryGetEntity(this.CurrentEntityName);
      if (myMeta == null)
        return;
      FormCommand.Parse(commands, myMeta.Name, m_multiSelectCommands);
      // validate
      for (int i = commands.Count - 1; i >= 0; --i)
      {
        var name = commands[i].Name;
        if (!CanExecuteCommand(myMeta, name))
          commands.RemoveAt(i);
      }
    }

    /// <summary>
    /// Permission check per command. Assign needs write access to ownerid and an enabled user or
    /// team entity. Names not listed here are allowed only when the active web frame handles them.
    /// </summary>
    protected virtual bool CanExecuteCommand(MetaEntity meta, string cmdName)
    {
      bool result = false;
      switch (cmdName)
      {
        case "Assign":
          result = CanUpdateProperty(meta, "ownerid") && (Metadata.IsEntityEnabled("systemuser") || Metadata.IsEntityEnabled("team"));
          break;
        case "AssignToMe":
          result = CanUpdateProperty(meta, "ownerid");
          break;
        case "ChangeStatus":
          result = CanUpdateProperty(meta, meta.StatusFieldName);
          break;
        case "Delete":
          result = meta.CanDelete();
          break;
        case "EmailLink":
        case "Favorite":
        case "Export":
        case "Import":
          result = true;
          break;
        case "RunMobileReport":
          result = Metadata.IsEntityEnabled("renvaren_mobilereport");
          break;
        case "Merge":
          result = meta.CanWrite();
          break;
        case "MarketingList":
          result = Metadata.IsEntityEnabled("list") && ControllerFactory.Instance.HasEditor("list");
          break;
        default:
          result = this.ActiveIFrame != null && this.ActiveIFrame.HandlesListCommand(cmdName);
          break;
      }
      return result;
    }

    /// <summary>
    /// True only for an existing property with create or update permission; an empty name, such as
    /// a missing status field, gives false.
    /// </summary>
    private static bool CanUpdateProperty(MetaEntity meta, string propertyName)
    {
      if (string.IsNullOrEmpty(propertyName))
        return false;
      MetaProperty mp = meta[propertyName];
      return mp != null && (mp.Permission & (PropertyPermission.Create | PropertyPermission.Update)) != 0;
    }

    protected override void CreateNewEntity(string entityName, Relationship relationship, Dictionary<string, object> options)
    {
      // Inline creation is used only when it is allowed and the caller gave no options.
      if (this.AllowInlineCreate && options == null)
      {
        InlineCreateEntity(relationship);
        return;
      }
      base.CreateNewEntity(entityName, relationship, options);
    }

    /// <summary>
    /// Adds a new row at the top of a delay-loaded list and starts editing its primary name field.
    /// If the top row is already new, nothing happens, so at most one unsaved inline row exists.
    /// </summary>
    private void InlineCreateEntity(Relationship relationship)
    {
      DelayLoadedBindingList data = this.ListView.DataSource as DelayLoadedBindingList;
      if (data != null)
      {
        DynamicEntity first = data.FirstOrDefault() as DynamicEntity;
        if (first != null && first.IsNew)
          return; // ignore
        DynamicEntity newEntity = LoadRepository(this.ListView).CreateNewInstance();
        newEntity.IsOnline = IsOnline;
        if (relationship != null && relationship.Target != null)
          newEntity.TrySetValue(relationship.SourceProperty, relationship.Target);
        data.Insert(0, newEntity);
        this.ListView.SelectedIndex = 0;
        OnListEntityModified((TDynamicEntity)newEntity);
        MetaEntity meta = newEntity.Meta;
        if (!string.IsNullOrEmpty(meta.PrimaryFieldName))
          StartListEditByName(0, meta.PrimaryFieldName, (int)ListCellKind.Editable);
      }
    }

    /// <summary>
    /// Runs a named command as if picked from the command list, for example SelectAll from the
    /// footer prompt.
    /// </summary>
    protected void RunCommand(string name, int param)
    {
      OnExecuteCommand(new FormCommand() { Name = name, Param = param });
    }

    /// <summary>
    /// Outside multi-select the command acts on the selected row through button handling. In
    /// multi-select it needs at least one selected row, except for the commands listed, which work
    /// without a selection.
    /// </summary>
    private void OnExecuteCommand(FormCommand command)
    {
      var name = command.Name;
      if (!this.IsMultiSelect)
      {
        IFilterListView view = this.ListView;
        int index = view.SelectedIndex;
        if (index >= 0)
          OnButtonClick(view, name, this.Selected, index);
      }
      else
      {
        var selected = GetMultiSelection();
        if (selected.Count > 0 || name == "RunMobileReport" || name == "Export" || name == "Import" || name == "MarketingList"
          || name == "SelectAll")
          ExecuteMultiSelectCommand(selected, command, command.Param);
      }
    }

    /// <summary>
    /// Runs a command on several rows. The web frame gets the first try. Commands that need input
    /// ask for it and call this method again. Delete, ChangeStatus, Assign and AssignToMe are saved
    /// in one batch at the end.
    /// </summary>
    protected virtual void ExecuteMultiSelectCommand(List<DynamicEntity> items, FormCommand command, object parameter)
    {
      string cmdName = command.Name;
      var frame = this.ActiveIFrame;
      if (frame != null && frame.ExecuteListCommand(cmdName, items, parameter, null))
        return;
      else if ((parameter == null || 0.Equals(parameter)) && cmdName == "Delete")
      {
        // The confirmation calls back with the command name as the parameter. It is neither null
        // nor 0, so the second call skips this branch and deletes.
        this.ListView.Form.MessageBox(_ => ExecuteMultiSelectCommand(items, command, cmdName), "Cmd.Delete", "Cmd.Cancel", "Cmd.Delete");
        return;
      }
      else if (cmdName == "Assign" && (parameter == null || 0.Equals(parameter)))
      {
        // Without an owner a user or team is picked first, and the method runs again with the
        // chosen owner.
        LookupForm.SelectEntityDialog(null, null, ownerId => ExecuteMultiSelectCommand(items, command, ownerId), null, false, "systemuser", "team");
        return;
      }
      else if (cmdName == "AssignToMe")
      {
        // AssignToMe becomes Assign to the current user and goes on to the batch save below.
        cmdName = "Assign";
        parameter = Metadata.SystemUserId;
      }
      else if (cmdName == "EmailLink")
      {
        Communication.SendEmailLink(items);
        return;
      }
      else if (cmdName == "Favorite")
      {
        foreach (var entity in items)
          Communication.AddToFavorites(entity, _ => { }, null);
        return;
      }
      else if (cmdName == "RunMobileReport" || cmdName == "Export")
      {
        if (ActiveIFrame != null && ActiveIFrame.ProvidesListDataSource && items.Count == 0)
        {
          SayText(false, "Please select records.");
          return;
        }
        bool isExport = cmdName == "Export";
        var references = items.Select(z => (IReference)z).ToList();
        var fetch = LoadDataQuery(ListView.FilterText);
        // A report gets the view's filter without its columns; an export keeps the columns. The
        // last flag is true only when exactly one record is passed.
        if (!isExport)
          fetch.Entity.Attributes.Clear();
        var controller = new MobileCrm.UI.Report.MobileReportController(this.CurrentEntityName, references, fetch.Serialize(), references.Count == 1);
        controller.SetupFromCommand(command);
        controller.IsExportOnly = isExport;
        controller.ShowModal(null);
        return;
      }
      else if (cmdName == "Import")
      {
        var list = this.ListView;
        var fullMeta = Metadata.Entities[this.CurrentEntityName];
        MobileCrm.UI.Report.ImportController.ShowImportFileDialog(list.Form, fullMeta);
        EndMultiSelect();
        return;
      }
      else if (cmdName == "Merge")
      {
        if (items.Count >= 2)
        {
          MobileCrm.UI.Duplicate.MergeForm.ShowDialog(IsOnline, this.ListView.Form, items);
          EndMultiSelect();
        }
        else
        {
          SayText(true, "Alert.Merge2Entities");
        }
        return;
      }
      else if (cmdName == "SelectAll")
      {
        System.Action f = null;
        int j = 0;
        // Selects every row that is already loaded, continuing from j. While more rows can be
        // loaded, the action is scheduled to run again, so later pages are selected too; the
        // footer is updated after each pass.
        f = () =>
        {
          var lst = this.ListView.DataSource as DelayLoadedBindingList;
          if (lst != null)
          {
            for (DynamicEntity e; (e = lst.TryLoadElement(j) as DynamicEntity) != null; ++j)
              e.IsSelected = true;
            if (lst.CanLoadMore)
              lst.InvokeWhenReady(f);
            UpdateFooter();
          }
        };
        f();
        return;
      }
      else if (cmdName == "SelectNone")
      {
        var view = this.ListView;
        // Walks the view's rows until GetItemValue returns null and clears each selection flag.
        for (int j = 0;;)
        {
          var e = view.GetItemValue(j++) as DynamicEntity;
          if (e == null)
            break;
          e.IsSelected = false;
        }
        UpdateFooter();
        return;
      }
      else if (cmdName == "MarketingList")
      {
        this.ListView.Form.MessageBox(boxResult =>
          {
            var queryEntityName = CurrentEntityName;
            int queryEntityType;
            // Account, contact and lead use fixed type codes; any other entity uses its metadata
            // type code.
            switch (queryEntityName)
            {
              case "account": queryEntityType = 1; break;
              case "contact": queryEntityType = 2; break;
              case "lead": queryEntityType = 4; break;
              default: queryEntityType = Metadata.Entities[queryEntityName].ObjectTypeCode; break;
            }
            Dictionary<string, object> options =
              new Dictionary<string, object>()
            {
              {"otc", queryEntityType},
              {"target", queryEntityName},
              {"sources", items.Select(z => (IReference)z).ToList()},
              {"sourceFetch", LoadDataQuery(this.ListView.FilterText).Serialize()}
            };
            // Button 0 creates a new list from the chosen rows. The other button picks an existing
            // list created from the same entity type and opens it with the same options.
            if (boxResult == 0)
            {
              FormManager.Instance.ShowNewDialog("list", null, options, this.ListView.Form);
            }
            else
            {
              const string FmtListQuery = "<fetch><entity name='list'><filter><condition attribute='createdfromcode' operator='eq' value='{0}'/></filter></entity></fetch>";
              // The list query is XML-encoded before string.Format runs; the {0} placeholder
              // survives the encoding and then receives the type code.
              string queryAppendFmt = "<extra><filter entity='list'>" + Renvaren.Data.HttpUtility.XmlEncode(FmtListQuery) + "</filter></extra>";
              string queryAppend = string.Format(queryAppendFmt, queryEntityType);
              LookupForm.SelectEntityDialog(null, null, marketngList => FormManager.Instance.ShowEditDialog(marketngList, null, options, this.ListView.Form), queryAppend, false, new string[] { "list" });
            }
          }, Localization.Get("list"), false, Localization.Get("Cmd.Cancel"), "Create New", "Update Existing");
        return;
      }


      SaveMultipleRequest multiple = new SaveMultipleRequest();
      multiple.Entities = new List<DynamicEntity>();
      multiple.Callback = (obj) => { SayError(((SaveMultipleRequest)obj).Exception); };

      foreach (var entity in items)
      {
        // Permission is checked again with each row's own entity, and rows that fail are skipped.
        if (!CanExecuteCommand(entity.Meta, cmdName))
          continue;
        if (cmdName == "Delete")
        {
          var edit = FormManager.Instance.FindEditDialog(entity);
          if (edit != null && edit.Form != null)
          {
            // One open form with unsaved changes stops the whole command before anything is sent,
            // including deletions already collected.
            if (!edit.CanClose())
            {
              SayText(true, "Alert.PleaseSaveData");
              return;
            }
            edit.Form.Close();
          }
          // Unsaved new rows are only removed from the list; saved rows are queued for deletion.
          if (entity.IsNew)
          {
            var list = this.ListView.DataSource as DelayLoadedBindingList;
            if (list != null)
            {
              list.Remove(entity);
            }
          }
          else
          {
            if (multiple.DeletedEntities == null) multiple.DeletedEntities = new List<DynamicEntity>();
            multiple.DeletedEntities.Add(entity);
          }
        }
        else
        {
          string columnName = null;
          switch (cmdName)
          {
            case "ChangeStatus":
              columnName = entity.Meta.StatusFieldName;
              break;
            case "Assign":
              columnName = "ownerid";
              break;
          }
          // Only rows that accept the new status or owner value join the batch.
          if (entity.TrySetValue(columnName, parameter))
            multiple.Entities.Add(entity);
        }
      }
      // One batch request carries every change; it is sent online or offline according to the
      // configuration, and multi-select ends.
      OnlineRepository.AddRequest(multiple, Configuration.Instance.IsOnline);
      EndMultiSelect();
    }

    /// <summary>
    /// Walks the view's rows by index until GetItemValue returns null and collects the entities
    /// whose IsSelected flag is set; items that are not entities are skipped.
    /// </summary>
    private List<DynamicEntity> GetMultiSelection()
    {
      List<DynamicEntity> selected = new List<DynamicEntity>();
      IFilterListView view = this.ListView;
      for (int i = 0; ; ++i)
      {
        var item = view.GetItemValue(i);
        if (item == null)
          break;
        DynamicEntity entity = item as DynamicEntity;
        if (entity != null)
        {
          if (entity.IsSelected)
            selected.Add(entity);
        }
      }
      return selected;
    }

    /// <summary>
    /// Toggles multi-select; each time it is turned on, the feature use is logged.
    /// </summary>
    private void multiSelectView_MultiSelectChanged(object sender, EventArgs e)
    {
      if (this.IsMultiSelect)
        EndMultiSelect(true);
      else
      {
        UsageLogger.LogFeature("Multiselect", EntityName, null);
        BeginMultiSelect();
      }
    }

    #endregion

    #region Aggregate

    /// <summary>
    /// Lists (attribute name, label) pairs for the view's main attributes, leaving out virtual
    /// attributes and the lookup-like types. Attributes of linked entities are added by
    /// CreateAliases.
    /// </summary>
    private List<KeyValuePair<string, string>> GetFieldsForFilterSort(MetaEntity meta)
    {
      var entries = new List<KeyValuePair<string, string>>();
      var aliases = new HashSet<string>();
      if (!string.IsNullOrWhiteSpace(m_repositoryConfig))
      {
        var fetch = Fetch.Deserialize(m_repositoryConfig);
        if (fetch != null)
        {
          foreach (var att in fetch.Entity.Attributes.Where(att => meta[att.Name].IsVirtual == false &&
            meta[att.Name].Type != CrmType.EntityName &&
            (int)meta[att.Name].Type != 0x80000 &&// filestream? strange datatype
            meta[att.Name].Type != CrmType.Customer))
          {
            entries.Add(new KeyValuePair<string, string>(att.Name, Localization.Get(fetch.Entity.Name + "." + att.Name)));
          }
          if (fetch.Entity.Links != null && fetch.Entity.Links.Any())
          {
            CreateAliases(fetch.Entity, aliases, entries);
          }
        }
      }
      return entries;
    }

    /// <summary>
    /// Walks the link tree depth first and gives each link an alias not used before. A blank alias
    /// is filled in with the generated name. Each link attribute is listed under the key
    /// "entity.attribute.alias" with the label "Entity : Attribute". Example: two links without
    /// aliases get CL0 and CL1.
    /// </summary>
    public static void CreateAliases(Entity entity, HashSet<string> aliases, List<KeyValuePair<string, string>> myAttrs)
    {
      if (entity.Links == null)
        return;
      foreach (var child in entity.Links)
      {
        var myAlias = child.Alias;
        // count renames of the same target name
        int count = aliases.Count;
        while (string.IsNullOrEmpty(myAlias) || !aliases.Add(myAlias))
          myAlias = "CL" + (count++);
        if (string.IsNullOrWhiteSpace(child.Alias)) // empty alias only
          child.Alias = myAlias;
        if (myAttrs != null && child.Attributes != null)
        {
          foreach (var att in child.Attributes)
          {
            myAttrs.Add(new KeyValuePair<string, string>(child.Name + "." + att.Name + "." + (child.Alias ?? myAlias), Localization.Get(child.Name) + " : " + Localization.Get(child.Name + "." + att.Name)));
          }
        }
        if (child.Links != null || child.Attributes != null)
          DynamicEntityList<TDynamicEntity>.CreateAliases(child, aliases, myAttrs);
      }
    }

    #endregion
  }
}
