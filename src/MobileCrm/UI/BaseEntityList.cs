/*
 * Runs an entity list screen. It creates the controller for an entity and reads the list's
 * configuration string: views, charts, map, actions, filter and calendar. It decides which create
 * or add command to offer, and loads rows into the list view through a DelayLoadedBindingList.
 * Setup runs CreateInstance, then Initialize (caption, permissions, editor), then
 * SetupAllowedViews and SetupActions; setting IsLoaded to true then builds the command. Entity
 * changes arrive through OnApplicationEvent and either remove a row or start a Refresh, which
 * loads a new source in the background and swaps it in while keeping scroll position and
 * selection. The m_refresh field holds the one pending refresh, and every refresh step checks it
 * so that a replaced refresh stops itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.Controllers;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Linq;
using MobileCrm.UI.Logging.Usage;

namespace MobileCrm.UI
{
    /// <summary>
    /// Base class for entity list controllers.
    /// </summary>
    public abstract class BaseEntityList : ListController, IEntityController
    {
        /// <summary>
        /// The filters (such as the view selector) the list shows; the map view shares them.
        /// </summary>
        public virtual FilterGroup FilterGroup { get { return null; } }

        /// <summary>
        /// Whether a new record can be opened in an editor form; set once by the protected
        /// Initialize overload and read by CanCreate.
        /// </summary>
        private bool m_hasEditor;
        /// <summary>
        /// Bit set of EntityPermission values, one bit per enum value (bit 1 &lt;&lt; value),
        /// filled only by AddPermission.
        /// </summary>
        private int m_entityPermission;

        public const string DefaultViewName = "Default";

        /// <summary>
        /// Makes OnFilterChanged log the search feature at most once for each list instance.
        /// </summary>
        private bool _isSearchFeatureLogged = false;

        /// <summary>
        /// Id of the last record created from this list; Refresh compares a changed entity against
        /// it so the new record gets selected and scrolled into view.
        /// </summary>
        protected Guid m_lastCreatedEntityId;

        /// <summary>
        /// Builds the given list type through its parameterless constructor, or a DynamicEntityList
        /// when no type is given. ConfigPath is assigned before Initialize so that initialization
        /// can already use the definition file.
        /// </summary>
        public static BaseEntityList CreateInstance(string entityName, Type entityListType, string definitionFile)
        {
            BaseEntityList list;
            if (entityListType != null)
                list = (BaseEntityList)Activator.CreateInstance(entityListType);
            else
                list = new DynamicEntityList();
            list.ConfigPath = definitionFile;
            list.Initialize(entityName);
            return list;
        }

        // protected members that can be accessed by derived classes
        protected bool IsOnline { get { return Configuration.Instance.IsOnline; } }

        /// <summary>
        /// Read from the settings once, when the instance is created; later changes to the setting
        /// do not reach an existing list.
        /// </summary>
        public bool HasSearchButtons = Configuration.Instance.Settings.EnableListSearchButtons;

        public bool RegisterListEvents = true;

        /// <summary>
        /// Defaults that SetupActions may later override: create and search allowed,
        /// AllowedDocActions 2, no multi-select, and advanced find and parent tracking taken from
        /// the current login settings.
        /// </summary>
        public BaseEntityList()
        {
            AllowCreateNew = true;
            AllowSearch = true;

            LoginInfo li = Configuration.Instance.Settings;
            AllowAdvancedFind = li.EnableAdvancedFind;
            TrackParentEditable = li.TrackListParentEditable;

            AllowedDocActions = 2;
            AllowMultiSelect = false;
        }

        /// <summary>
        /// The list is shown only for a parent that exists and is already saved; a null or new
        /// parent hides it, whatever canEdit says.
        /// </summary>
        public virtual void OnEntityStateChanged(DynamicEntity entity, bool canEdit)
        {
            IsVisible = entity != null && !entity.IsNew;
        }

        /// <summary>
        /// Turns the entity's metadata into permissions. If the entity cannot be created, false is
        /// passed on, which both blocks the Create permission and marks the list as having no
        /// editor. Otherwise null is passed, so the editor check is left to the controller factory
        /// and Create is granted. Append is granted only when the entity is writable.
        /// </summary>
        public virtual void Initialize(string entityName)
        {
            MetaEntity metaEntity = Metadata.Entities[entityName];
            bool? hasCreateCommand = null;
            if (!metaEntity.CanCreate())
                hasCreateCommand = false;
            if (metaEntity.CanWrite())
                AddPermission(EntityPermission.Append);
            Initialize(entityName, entityName, hasCreateCommand);
        }

        protected void Initialize(string internalName, string entityName)
        {
            Initialize(internalName, entityName, null);
        }

        /// <summary>
        /// Sets the names and the plural caption. createNewEntityCmd has three states: null asks
        /// ControllerFactory whether an editor exists and grants Create; true forces an editor and
        /// grants Create; false records no editor and grants nothing.
        /// </summary>
        protected void Initialize(string internalName, string entityName, bool? createNewEntityCmd)
        {
            InternalName = internalName;
            EntityName = entityName;
            Caption = Localization.GetPlural(internalName);
            m_hasEditor = createNewEntityCmd ?? ControllerFactory.Instance.HasEditor(entityName);
            if (createNewEntityCmd != false)
                AddPermission(EntityPermission.Create);
        }

        /// <summary>
        /// Both routes require the Create permission. A full editor needs AllowCreateNew and an
        /// editor; inline creation counts only when the caller passes allowInline and the list
        /// allows inline creation.
        /// </summary>
        public bool CanCreate(bool allowInline = false)
        {
            if (HasPermission(EntityPermission.Create))
            {
                if (AllowCreateNew && m_hasEditor)
                    return true;
                if (allowInline && AllowInlineCreate)
                    return true;
            }
            return false;
        }

        public bool HasPermission(EntityPermission perm)
        {
            // Tests the bit at the enum's value; for example, a permission whose value is 2 is
            // held in bit 4 of m_entityPermission.
            return (m_entityPermission & (1 << (int)perm)) != 0;
        }
        /// <summary>
        /// Only adds bits; no path in this class removes a permission once it is granted.
        /// </summary>
        protected void AddPermission(EntityPermission perm)
        {
            m_entityPermission |= 1 << (int)perm;
        }

        public virtual Type EntityType { get { return typeof(DynamicEntity); } }
        [JsonProperty]
        public string EntityName { get; protected set; }
        public virtual string CurrentEntityName { get { return EntityName; } }
        [JsonProperty]
        public string InternalName { get; private set; }

        [JsonProperty]
        public virtual bool IsDirty { get; set; }

        [JsonProperty]
        public Dictionary<string, string> AllowedViews { get; set; }

        [JsonProperty]
        public Dictionary<string, string> CalendarSetup { get; set; }

        [JsonProperty]
        public string UniqueName { get; set; }

        private static readonly char[] SplitCharSemi = { ';' };

        public virtual void SetupAllowedViews(string configuration)
        {
            string defEntity = EntityName;
            // Only a string whose first character is '<' is read as XML; anything else goes
            // straight to the view parsing below.
            if (!string.IsNullOrEmpty(configuration) && configuration[0] == '<')
            {
                using (StringReader reader = new StringReader(configuration))
                {
                    // Cleared first, so XML without a "views" element leaves AllowedViews and
                    // InitialView untouched.
                    configuration = null;
                    XmlReader xml = XmlReader.Create(reader, new XmlReaderSettings()
                    {
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                        IgnoreWhitespace = true
                    });
                    // Throws when the root element is not "extra".
                    xml.ReadStartElement("extra");
                    // The loop advances only because every branch consumes its element, either by
                    // reading its content or by skipping it; a branch that did neither would loop
                    // forever.
                    while (xml.NodeType == XmlNodeType.Element)
                    {
                        string node = xml.LocalName;
                        if (node == "views")
                        {
                            configuration = xml.ReadElementContentAsString();
                        }
                        else if (node == "charts")
                        {
                            AllowedCharts = xml.ReadElementContentAsString();
                        }
                        else if (node == "map")
                        {
                            // The whole map element, tags included, is kept as XML, unlike charts,
                            // for which only the text is kept.
                            AllowedMaps = xml.ReadOuterXml();
                        }
                        else if (node == "actions")
                        {
                            string actionSetup = xml.ReadElementContentAsString();
                            SetupActions(actionSetup);
                        }
                        else if (node == "filter")
                        {
                            // A filter is taken only when its entity attribute equals this list's
                            // entity; filters meant for other entities are skipped.
                            if (xml.GetAttribute("entity") == defEntity)
                            {
                                MergedFilter = xml.ReadElementContentAsString();
                            }
                            else
                            {
                                xml.Skip();
                            }
                        }
                        else if (node == "calendar")
                        {
                            // Each child of "calendar" is stored by its element name, so a
                            // repeated child name keeps the last value. The dictionary is created
                            // only when at least one child exists.
                            xml.ReadStartElement("calendar");
                            while (xml.NodeType == XmlNodeType.Element)
                            {
                                node = xml.LocalName;
                                if (CalendarSetup == null)
                                    CalendarSetup = new Dictionary<string, string>();
                                CalendarSetup[node] = xml.ReadElementContentAsString();
                            }
                            xml.ReadEndElement();
                        }
                        else
                        {
                            xml.Skip();
                        }
                    }
                }
            }

            // The default entity returned for a "@@entity:" prefix is not used here; only the rest
            // of the string moves on to ParseViews.
            if (!string.IsNullOrEmpty(configuration))
                SplitMultiEntityViewConfig(ref configuration);

            if (!string.IsNullOrEmpty(configuration))
            {
                string initialView;
                AllowedViews = ParseViews(configuration, defEntity, out initialView);
                InitialView = initialView;
            }
        }

        /// <summary>
        /// The views of entityName in a view list, keyed by view name; initialView gets the view
        /// marked with '@'.
        /// </summary>
        public static Dictionary<string, string> ParseViews(string configuration, string entityName, out string initialView)
        {
            // The text is read as pairs of entity and view, split at both ':' and '.'. For
            // example, "account:All.account:@Mine" gives the parts account, All, account, @Mine,
            // which yield the views All and Mine with Mine as the initial view. An odd trailing
            // part is ignored.
            initialView = null;
            var entAllowedViews = new Dictionary<string, string>();
            string[] parts = configuration.Split(new[] { ':', '.' });
            for (int i = 0; i < parts.Length - 1; i += 2)
            {
                string entName = parts[i];
                // A leading '@' on the entity part is dropped and does not mark anything here;
                // only '@' on the view part sets the initial view.
                if (entName[0] == '@')
                    entName = entName.Substring(1);
                string viewName = parts[i + 1];
                // Entity names are compared without regard to case; pairs with an empty view name
                // are ignored, and a repeated view name is stored only once.
                if (String.Compare(entName, entityName, StringComparison.OrdinalIgnoreCase) == 0 && !string.IsNullOrEmpty(viewName))
                {
                    if (viewName[0] == '@')
                    {
                        viewName = viewName.Substring(1);
                        initialView = viewName;
                    }
                    entAllowedViews[viewName] = null; // name won't be used, we'll use names stored in settings
                } 
            }
            return entAllowedViews;
        }

        /// <summary>
        /// With a "&lt;lookup" document, the "extra" child's XML becomes the inline views and, if
        /// none are set yet, also the dialog views, and a "dialog" child with text "1" sets
        /// dialogOnly. Any other input, null included, serves both dialog and inline unchanged with
        /// dialogOnly false.
        /// </summary>
        public static void ParseLookupAllowedViews(string configuration, out string dialogViews, out string inlineViews, out bool dialogOnly)
        {
            dialogViews = null;
            inlineViews = null;
            dialogOnly = false;

            if (!string.IsNullOrEmpty(configuration) && configuration.StartsWith("<lookup", StringComparison.OrdinalIgnoreCase)) // config determines the allowed views for lookup dialog and inline menu
            {
                using (StringReader reader = new StringReader(configuration))
                {
                    // Cleared here, so a lookup document without an "extra" child leaves both view
                    // outputs null.
                    configuration = null;

                    XmlReader xml = XmlReader.Create(reader, new XmlReaderSettings()
                    {
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                        IgnoreWhitespace = true
                    });
                    xml.ReadStartElement("lookup");
                    while (xml.NodeType == XmlNodeType.Element)
                    {
                        string node = xml.LocalName;
                        if (node == "extra")
                        {
                            inlineViews = xml.ReadOuterXml();
                            if (dialogViews == null)
                                dialogViews = inlineViews;
                        }
                        else if (node == "dialog")
                        {
                            dialogOnly = xml.ReadElementContentAsString() == "1";
                        }
                        else
                        {
                            xml.Skip();
                        }
                    }
                }
            }    
            else
            {
                dialogViews = inlineViews = configuration;
            }
        }

        /// <summary>
        /// Reads "mode;docActions;flags" separated by ';'. For example, "1;3;33" gives flip mode 1,
        /// AllowedDocActions 3, and flags 33 = 1 + 32, which allows create-new and row buttons,
        /// leaves search on (bit 4 clear) and turns flexi search and inline create off. Missing
        /// parts leave the related settings as they were.
        /// </summary>
        public void SetupActions(string actionSetup)
        {
            if (!string.IsNullOrEmpty(actionSetup))
            {
                int initialMode = 0;
                string[] parts = actionSetup.Split(SplitCharSemi);
                NumberParser.IntTryParse(parts[0], out initialMode);
                if (parts.Length > 1)
                {
                    int allowedDocs;
                    if (NumberParser.IntTryParse(parts[1], out allowedDocs))
                    {
                        this.AllowedDocActions = allowedDocs;
                    }
                    if (parts.Length > 2)
                    {
                        int actionList;
                        if (NumberParser.IntTryParse(parts[2], out actionList))
                        {
                            // When flags are present, bits 1, 4, 8 and 16 always overwrite their
                            // settings. Bits 32 and 128 only turn their setting on or off and
                            // never reset it.
                            AllowCreateNew = (actionList & 1) != 0;
                            // This bit is inverted: a set bit 4 turns search off.
                            AllowSearch = (actionList & 4) == 0;
                            AllowFlexiSearch = (actionList & 8) != 0;
                            AllowInlineCreate = (actionList & 16) != 0;
                            if ((actionList & 32) != 0)
                                AllowRowButtons = true;
                            if ((actionList & 128) != 0)
                                this.TrackParentEditable = false;
                        }
                    }
                }
                // The first part is applied even when no other part is given.
                FlipMode = (FlipViewMode)initialMode;
            }
        }

        /// <summary>
        /// Narrows the entity filter to the entities named in the views string and selects the
        /// default entity. The filter values are left as they are when the string names no
        /// entities, and the selection is left as it is when no default entity is found.
        /// </summary>
        public static void SetupAllowedEntities(string allowedViews, FilterItem entityFilter)
        {
            Dictionary<string, string> entities;
            string defEntity = SetupAllowedEntities(allowedViews, out entities);
            if (entities != null)
                entityFilter.Values.RemoveAll(kv => !entities.ContainsKey((string)kv.Value));
            if (!string.IsNullOrEmpty(defEntity))
                entityFilter.SelectedValue = defEntity;
        }
        public static string SetupAllowedEntities(string allowedViews, out Dictionary<string, string> entities)
        {
            string defEntity;

            // In the XML form only a "views" element that is the first child of "extra" is used;
            // otherwise no views are read.
            if (!string.IsNullOrEmpty(allowedViews) && allowedViews[0] == '<')
            {
                using (StringReader reader = new StringReader(allowedViews))
                {
                    allowedViews = null;
                    XmlReader xml = XmlReader.Create(reader, new XmlReaderSettings()
                    {
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                        IgnoreWhitespace = true
                    });
                    xml.ReadStartElement("extra");
                    if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "views")
                    {
                        allowedViews = xml.ReadElementContentAsString();
                    }
                }
            }

            defEntity = SplitMultiEntityViewConfig(ref allowedViews);

            entities = null;
            if (!string.IsNullOrEmpty(allowedViews))
            {
                entities = new Dictionary<string, string>();
                string[] parts = allowedViews.Split(new[] { ':', '.' });
                // Entity names are the parts at even positions; view names at odd positions are
                // not needed here.
                for (int i = 0; i < parts.Length; i += 2)
                {
                    string entName = parts[i];
                    bool initialView = false;
                    if (entName[0] == '@')
                    {
                        entName = entName.Substring(1);
                        initialView = true;
                    }
                    entities[entName] = null; 
                    if (initialView)
                        defEntity = entName;
                }
            }

            return defEntity;
        }
        static string SplitMultiEntityViewConfig(ref string allowedViews)
        {
            string defEntity = null;
            if (!string.IsNullOrEmpty(allowedViews) && allowedViews.StartsWith("@@", StringComparison.OrdinalIgnoreCase))
            {
                int p = allowedViews.IndexOf(":");
                if (p > 0)
                {
                    defEntity = allowedViews.Substring(2, p - 2);
                    allowedViews = allowedViews.Substring(p + 1);
                }
                else
                {
                    defEntity = allowedViews.Substring(2);
                    allowedViews = null;
                }
            }

            return defEntity;
        }

        [JsonProperty]
        public string InitialView { get; set; }

        public string AllowedCharts { get; set; }

        public string AllowedMaps { get; set; }

        [JsonProperty]
        public FlipViewMode FlipMode { get; set; }

        [JsonProperty]
        public bool HasMapViews { get { return (Options & ViewOptions.HasGPS) != 0; } }

        [JsonProperty]
        public ViewOptions Options { get; protected set; }

        public string[] CalendarFields { get; set; }

        [JsonProperty]
        public bool HasCalendarViews { get { return (Options & ViewOptions.HasDate) != 0; } }

        [JsonProperty]
        protected ViewMode ListMode { get; set; }

        public bool? AllowRowButtons { get; set; }

        /// <summary>
        /// Picks the empty-list message. Any filter text means no match; without filter text, a
        /// list bound to a parent record says nothing is related, and any other list says there are
        /// no items.
        /// </summary>
        protected sealed override string GetEmptyListText(object sender)
        {
            var l = (IFilterListView)sender;
            string key = "ListMsg.NoMatch";
            if (string.IsNullOrEmpty(l.FilterText))
            {
                if (Relationship != null && Relationship.Target != null)
                {
                    key = "ListMsg.NoRelated";
                }
                else
                {
                    key = "ListMsg.NoItems";
                }
            }
            return Localization.Get(key);
        }

        /// <summary>
        /// An explicit AllowRowButtons setting wins; without one, row buttons are shown in normal,
        /// relationship and calendar modes and hidden in every other mode.
        /// </summary>
        protected bool HasModeButtons(ViewMode mode)
        {
            bool def = mode == ViewMode.Normal || mode == ViewMode.Relationship || mode == ViewMode.Calendar;
            return AllowRowButtons ?? def;
        }
        protected override IList<string> GetRowButtons(ListTemplateManager.RowInfo row)
        {
            if (HasModeButtons(ListMode))
                return base.GetRowButtons(row);
            else
                return null;
        }

        /// <summary>
        /// Subclasses override this method to provide row button handling.
        /// </summary>
        /// <param name="view">Renvaren.UI.ListView instance.</param>
        /// <param name="buttonName">Clicked button name.</param>
        /// <param name="entity">Entity representing the list item that was clicked.</param>
        /// <param name="row">List row where a button was clicked.</param>
        public virtual void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row) { }

        /// <summary>
        /// Subclasses override this method to provide header button handling.
        /// </summary>
        /// <param name="sender">Renvaren.UI.ListView instance.</param>
        /// <param name="e">Editing event arguments.</param>
        public virtual void OnHeaderClick(object sender, EditingStartEventArgs e) { }

        /// <summary>
        /// Called before Save, validates all list changes.
        /// </summary>
        public virtual string ValidateAsync(DynamicEntity entity, Action<string> validationError)
        {
            return "OK";
        }

        /// <summary>
        /// Saves all list edits.
        /// </summary>
        public virtual void Save()
        {
        }

        /// <summary>
        /// Validates all list edits and then saves all.
        /// </summary>
        public virtual void ValidateAndSave(Action continueWith)
        {
        }

        public virtual IEnumerable<DynamicEntity> GetEditedEntities()
        {
            return null;
        }

        /// <summary>
        /// Opens the inline editor for a cell as if the request came from JavaScript. Without a
        /// binding, the row's template is chosen by SelectTemplateWorkflow, whose result is halved
        /// to index RowTemplates, and the cell's DataMember is used when it is a number and not a
        /// constant. The request is ignored when the list is not loaded or the row holds no entity.
        /// </summary>
        public void StartListEdit(int rowIndex, int cellIndex, int action = 20480, int? binding = null) // EditingAction
        {
            var listView = ListView;
            if (listView != null && IsLoaded)
            {
                var entity = listView.GetItemValue(rowIndex) as DynamicEntity;
                if (entity != null)
                {
                    if (binding == null)
                    {
                        int row = ((IDynamicEntityList)this).SelectTemplateWorkflow(listView, entity, false, null) / 2;
                        var cell = RowTemplates[row].CellTemplates[cellIndex];
                        string db = cell.DataMember;
                        int i;
                        if (!cell.Constant && db != null && int.TryParse(db, out i))
                            binding = i;
                    }
                    // The action value is passed through as a ListCellKind unchanged;
                    // FromJavascript is always set for edits started here.
                    var eventArgs = new EditingStartEventArgs
                    {
                        Row = rowIndex,
                        Cell = cellIndex,
                        Action = (ListCellKind)action,
                        Binding = binding,
                        FromJavascript = true
                    };
                    this.OnListEditingStart(listView, eventArgs);
                }
            }
        }
        /// <summary>
        /// Finds the first template cell bound to the property, either by its property index or by
        /// that index plus 1000, and starts editing there with that index as the binding. When the
        /// property or a matching cell is missing, nothing happens.
        /// </summary>
        public void StartListEditByName(int rowIndex, string propertyName, int action = 20480)
        {
            var listView = ListView;
            if (listView != null && IsLoaded)
            {
                int pind;
                var entity = listView.GetItemValue(rowIndex) as DynamicEntity;
                if (entity != null && entity.TryGetPropertyIndex(propertyName, out pind))
                {
                    int row = ((IDynamicEntityList)this).SelectTemplateWorkflow(listView, entity, false, null) / 2;
                    int tpind = pind + 1000;
                    int cellIndex = 0;
                    var cells = RowTemplates[row].CellTemplates;
                    foreach (var cell in cells)
                    {
                        string db = cell.DataMember;
                        int i;
                        if (!cell.Constant && db != null && int.TryParse(db, out i))
                        {
                            if (i == pind)
                                break;
                            if (i == tpind)
                                break;
                        }
                        cellIndex++;
                    }
                    // When the loop ends without a match, cellIndex equals the cell count, and no
                    // edit is started.
                    if (cellIndex < cells.Count)
                        this.StartListEdit(rowIndex, cellIndex, action, pind);
                }
            }
        }

        static string[] LookupButtons = new[] { "Select" };
        /// <summary>
        /// Rows without an entity are ignored. Each click is logged as a usage command named
        /// "ListButton." plus the button name before the virtual handler runs.
        /// </summary>
        protected sealed override void OnButtonClick(object sender, ListButtonEventArgs args)
        {
            var entity = ListView.GetItemValue(args.Row) as DynamicEntity;
            if (entity != null)
            {
                UsageLogger.LogUiCommand("ListButton." + args.Name, UsageLoggerHelper.GetSourceName(this), entity.EntityName, null);
                OnButtonClick(ListView, args.Name, entity, args.Row);
            }
        }

        /// <summary>
        /// Lookup and dashboard views are set up with false, and every other mode with true.
        /// </summary>
        public virtual void SetView(ViewMode mode, IFilterListView listView)
        {
            SetupView(mode != ViewMode.Lookup && mode != ViewMode.Dashboard, listView);
        }

        /// <summary>
        /// Setting true rebuilds the command each time, because the parent record, permissions or
        /// web content may have changed since the last load.
        /// </summary>
        [JsonProperty]
        public sealed override bool IsLoaded { get { return base.IsLoaded; } set { base.IsLoaded = value; if (value) SetupCommand(); } }

        /// <summary>
        /// Picks the list command in order of priority: a primary command from the loaded web
        /// content, then a "Manage" command for many-to-many lists that allow creation, then no
        /// command for a parent that cannot be edited, and last a create-new command when creation
        /// or adding existing records is possible. When none applies, Command keeps whatever value
        /// it had.
        /// </summary>
        protected virtual void SetupCommand()
        {
            var webView = ActiveIFrame;
            if (webView != null && webView.PrimaryCommand != null)
            {
                // use content provider command
                Command = webView.PrimaryCommand;
                return;
            }

            // Checked before the parent's edit state, so many-to-many lists keep their Manage
            // command even under a read-only parent.
            if (AllowCreateNew && Relationship != null && !string.IsNullOrEmpty(Relationship.IntersectEntity))
            {
                Command = UI.Command.Create(this, "Manage", (BaseEntityList f) => f.OnCommand());
                return;
            }

            if (!CheckParentIsEditable())
            {
                Command = null;
                return;
            }

            if (CanCreate(true) || (Relationship != null && AllowAddExisting && HasPermission(EntityPermission.Append)))
            {
                Command = UI.Command.CreateNewAction(this, InternalName, (BaseEntityList f) => f.OnCommand());
            }
        }

        /// <summary>
        /// Blocks commands only when tracking is on and the relationship target is a DynamicEntity
        /// that is not editable; in every other case it returns true.
        /// </summary>
        protected bool CheckParentIsEditable()
        {
            if (TrackParentEditable && Relationship != null)
            {
                var parent = Relationship.Target as DynamicEntity;
                if (parent != null)
                {
                    return parent.IsEditable;
                }
            }
            return true;
        }

        public event EventHandler CommandChanged;
        protected void OnCommandChanged()
        {
            var eh = CommandChanged;
            if (eh != null)
                eh(this, EventArgs.Empty);
        }

        /// <summary>
        /// Command is cleared first because SetupCommand may leave it untouched; without this, an
        /// old command could survive a change that should remove it. Listeners are told afterwards
        /// in every case.
        /// </summary>
        public void RefreshCommand()
        {
            Command = null;
            SetupCommand();
            OnCommandChanged();
        }

        /// <summary>
        /// Only filter changes made by the user count as a search. The log line records whether
        /// incremental search is on, and the base handler runs for every change.
        /// </summary>
        public override void OnFilterChanged(object sender, FilterChangedEventArgs args) 
        {
            if (args != null && args.Kind == FilterChangeKind.UserModified && !this._isSearchFeatureLogged)
            {
                UsageLogger.LogFeature("EntityList.Search", this.EntityName, Configuration.Instance.Settings.UseIncrementalSearch ? "Incremental" : "Normal");

                _isSearchFeatureLogged = true;
            }
            base.OnFilterChanged(sender, args); 
        }

        public const string ChartFilterIndicator = "⚡";

        protected WebController IFrame { get; set; }
        /// <summary>
        /// A web controller counts as active only while loaded, so SetupCommand ignores content
        /// that is not shown.
        /// </summary>
        protected WebController ActiveIFrame { get { return IFrame != null && IFrame.IsLoaded ? IFrame : null; } }

        /// <summary>
        /// The URI given to the list's web content; LoadIFrame loads the content only while this is
        /// not empty.
        /// </summary>
        protected string m_iframeConfig;

        /// <summary>
        /// An existing web controller is marked unloaded and started again. A new hidden one is
        /// created only when a URI is set and the list view has a form to host it. "about:blank" is
        /// used when an existing controller has no URI.
        /// </summary>
        protected void InitListIFrame()
        {
            string uri = m_iframeConfig;
            var webView = IFrame;
            if (webView != null)
            {
                webView.IsLoaded = false;
            }
            else
            {
                if (string.IsNullOrEmpty(uri))
                    return;  // no initial html

                if (ListView == null)
                    return;
                var webTarget = ListView.Form;
                if (webTarget == null)
                    return;

                IFrame = webView = new WebController();
                webView.CreateHiddenWebView(webTarget);
                webView.AssociateEntityList(this);
            }
            if (string.IsNullOrEmpty(uri))
                uri = "about:blank";
            if (webView != null)
                webView.Initialize(uri);
        }

        /// <summary>
        /// Content is loaded only when load is requested and a URI is configured; otherwise it is
        /// unloaded.
        /// </summary>
        void LoadIFrame(bool load)
        {
            if (IFrame != null)
                IFrame.IsLoaded = load && !string.IsNullOrEmpty(m_iframeConfig);
        }

        /// <summary>
        /// State of one background refresh: a snapshot of the old rows (their ids up to the visible
        /// position, the pixel offset, the selection and the multi-selected ids), the new source
        /// being filled, and the progress made while matching the new rows against the snapshot.
        /// </summary>
        class RefreshInfo
        {
            public IReference Selected;
            public bool SelectedIsVisible;
            public int TopPixels;
            /// <summary>
            /// Environment.TickCount deadline; once it has passed, InternalRefresh stops waiting
            /// for rows and applies what it has.
            /// </summary>
            public int EndTime;
            /// <summary>
            /// Index of the next row of the new source to examine; a value above zero means
            /// matching has already started.
            /// </summary>
            public int From;
            /// <summary>
            /// Row count the new source must reach before it is swapped in; it stays zero or below
            /// until an anchor row is found.
            /// </summary>
            public int ScrollBottom;

            public BaseEntityList Controller;
            public DelayLoadedBindingList Source;

            /// <summary>
            /// Index in the new source of the anchor row, the row to which the scroll position is
            /// restored.
            /// </summary>
            public int BestNewIndex;
            public List<Guid> Items = new List<Guid>();
            public HashSet<Guid> MultiSelected = new HashSet<Guid>();
            /// <summary>
            /// Index in the snapshot of the latest matched row; -1 until a match is found.
            /// </summary>
            public int BestIndex = -1;

            public Timer FinalTimer;

            public int SelectedNewIndex = -1;
            /// <summary>
            /// Selected index when the snapshot was taken; it is used to notice that the user
            /// picked another row during the refresh, and as a fallback selection.
            /// </summary>
            public int OrginalSelectedIndex;
        }
        RefreshInfo m_refresh;

        /// <summary>
        /// Repeated calls are merged: while the pending refresh has not started matching (From is
        /// 0), the call only extends its deadline and may update the row to select. Otherwise the
        /// old refresh is stopped and a new source is loaded. The old rows are first snapshotted so
        /// that scroll position and selection survive. Without a DelayLoadedBindingList the list is
        /// simply reloaded or its source replaced.
        /// </summary>
        public void Refresh(IReference changedEntity = null)
        {
            // Milliseconds before the timer forces the refresh to finish with whatever rows have
            // loaded.
            const int FinalLoadTimer = 5000;
            var info = m_refresh;
            bool initNewRefresh = false;
            // Cleared during setup; it is set again below, so InternalRefresh only continues a
            // refresh that is still the current one.
            m_refresh = null;
            if (info == null || info.From > 0)
            {// NEW REFRESH NEEDED
                StopRefresh(info);
                var old = ListView.DataSource as DelayLoadedBindingList;
                var listView = ListView;

                // Without a view or a delay-loaded source there is nothing to keep, so a full
                // Reload is done instead.
                if (listView == null || old == null)
                {
                    Reload();
                    return;
                }
                var loaded = LoadDataView();
                var dataSource = loaded as DelayLoadedBindingList;
                // A source that is already a list needs no background matching and is shown
                // directly.
                if (dataSource == null)
                {
                    ListView.DataSource = loaded;
                    return;
                }
                info = new RefreshInfo()
                {
                    Controller = this,
                    Source = dataSource,
                    Selected = Selected,
                    OrginalSelectedIndex = listView.SelectedIndex
                };
                initNewRefresh = true;
                // store all loaded information
                {
                    // Ids are recorded from the top through the first row whose reported height
                    // exceeds the scroll offset, and TopPixels holds the scroll offset minus that
                    // row's offset, so that the view can later be placed at the same pixel
                    // position.
                    int scrollPosition = listView.ScrollOffset;
                    for (int i = 0; i < old.Count; i++)
                    {
                        int offset = 0, height = 0;
                        // Stops at the first row that has no position in the view.
                        if (!listView.GetItemOffset(i, out offset, out height))
                            break;
                        var entity = old[i] as DynamicEntity;
                        if (entity != null)
                            info.Items.Add(entity.Id);
                        if (height > scrollPosition)
                        {
                            info.TopPixels = scrollPosition - offset;
                            break;
                        }
                    }
                    // Selected ids are kept in a set; InternalRefresh marks matching new rows
                    // selected again and removes them from the set.
                    if (IsMultiSelect)
                    {
                        foreach (var obj in old)
                        {
                            var entity = obj as DynamicEntity;
                            if (entity != null)
                            {
                                if (entity.IsSelected)
                                    info.MultiSelected.Add(entity.Id);
                            }
                        }
                    }
                }
            }

            // Each call, including a merged one, moves the deadline five seconds ahead.
            info.EndTime = Environment.TickCount + FinalLoadTimer;
            if (changedEntity != null)
            {
                // After a create, or for a change to the selected record, that record is selected
                // in the new rows and scrolled into view.
                if (m_lastCreatedEntityId == changedEntity.Id || changedEntity.Equals(Selected)) 
                {    // refresh after create, select the created
                    info.Selected = changedEntity;
                    info.SelectedIsVisible = true;
                }
            }

            m_refresh = info;
            // The timer fires once; a later call restarts its countdown instead of creating a
            // second timer.
            if (info.FinalTimer == null)
                info.FinalTimer = new Timer(RefreshFinalCall, info, FinalLoadTimer, Timeout.Infinite);
            else
                info.FinalTimer.Change(FinalLoadTimer, Timeout.Infinite);
            // Only a new refresh starts matching here; a merged call leaves the running steps to
            // continue.
            if (initNewRefresh)
                InternalRefresh(info);
        }
        /// <summary>
        /// Timer callback on a pool thread; it moves the final step to the UI thread, where the
        /// passed deadline makes InternalRefresh apply the rows that have loaded so far.
        /// </summary>
        static void RefreshFinalCall(object state)
        {
            var info = (RefreshInfo)state;
            if (info.Controller != null)
            {
                info.Controller.ListView.Form.InvokeOnUIThread(new Action<object>((x) => InternalRefresh((RefreshInfo)x)), state, 0);
            }
        }
        /// <summary>
        /// Detaches a refresh from its controller, when it is still the current one, unregisters
        /// its source and disposes its timer. The fields are nulled so that later callbacks see a
        /// finished refresh.
        /// </summary>
        static void StopRefresh(RefreshInfo info)
        {
            if (info != null)
            {
                var controller = info.Controller;
                if (controller != null && controller.m_refresh == info)
                    controller.m_refresh = null;
                if (info.Source != null)
                    info.Source.Unregister();
                if (info.FinalTimer != null)
                    info.FinalTimer.Dispose();

                info.Controller = null;
                info.Source = null;
                info.FinalTimer = null;
            }
        }

        /// <summary>
        /// Walks the new source from info.From. While time remains and no anchor is set, each row
        /// is matched against the snapshot to find where the old view's rows now sit. For example,
        /// with a snapshot of A, B and C, where B appears at index 5 and C at 7, BestIndex becomes
        /// 2, BestNewIndex 7 and ScrollBottom 37. The swap then happens once 37 rows have loaded,
        /// or when the deadline passes.
        /// </summary>
        static void InternalRefresh(RefreshInfo info)
        {
            // A refresh that was replaced, stopped or outlived its controller's loaded state
            // cleans up and exits.
            if (info.Controller == null || info.Source == null || !info.Controller.IsLoaded || info != info.Controller.m_refresh)
            {
                StopRefresh(info);
                return;
            }

            info.Source.LoadMore();

            while (true)
            {
                // True while the deadline has not passed; once false, the steps below swap in the
                // rows at once.
                bool withTimeout = Environment.TickCount <= info.EndTime;
                object item = info.Source.TryLoadElement(info.From);
                // A missing row or the loading indicator means the data is not in yet. Only async
                // sources (online or async offline) can deliver it later. For those, the step
                // re-enters through InvokeWhenReady instead of blocking the UI thread; otherwise
                // the rows are final.
                if ((item == null || item == info.Source.LoadingIndicator) && withTimeout)
                {
                    if (Configuration.AsyncOffline || info.Controller.IsOnline)
                    {
                        if (info.Source.CanLoadMore)
                        {
                            info.Source.InvokeWhenReady(() => InternalRefresh(info));
                            return;
                        }
                    }
                    // For a source that cannot deliver more rows, a missing row is treated as the
                    // end of the data and the refresh finishes now.
                    withTimeout = false;
                }

                // proces item
                var entity = item as DynamicEntity;
                // Restores multi-selection from the snapshot; ids still left in the set delay the
                // swap until the deadline.
                if (entity != null && info.MultiSelected.Contains(entity.Id))
                {
                    info.MultiSelected.Remove(entity.Id);
                    entity.IsSelected = true;
                }

                // Records the first position of the record to select; later matches do not move
                // it.
                if (info.SelectedNewIndex < 0 && item != null && (item.Equals(info.Selected)))
                    info.SelectedNewIndex = info.From;

                if (withTimeout && info.ScrollBottom <= 0)
                {
                    // get the last entity whose index was found up to now
                    if (entity != null)
                    {
                        // Takes the snapshot row that appears latest in the new source, so the
                        // anchor follows the rows that were visible.
                        int newIndex = info.Items.IndexOf(entity.Id);
                        if (newIndex >= 0 && info.BestIndex < newIndex)
                        {
                            info.BestIndex = newIndex;
                            info.BestNewIndex = info.From;
                            // When the last snapshot row is found, the wait ends 30 rows past it,
                            // so the view has rows below the restored position.
                            if (newIndex == info.Items.Count - 1)
                            {
                                const int ExtraSafetyItems = 30;  // add more after parent
                                info.ScrollBottom = info.BestNewIndex + ExtraSafetyItems;
                            }
                        }
                        // If no snapshot row has set the anchor and the selected record must be
                        // shown, the view is anchored on the first row reached once that record is
                        // found, with no pixel offset.
                        if (info.ScrollBottom <= 0 && info.SelectedIsVisible && info.SelectedNewIndex >= 0)
                        {
                            info.SelectedIsVisible = false;
                            info.BestNewIndex = info.From;
                            info.TopPixels = 0;

                            const int ExtraSafetyItems = 30;
                            info.ScrollBottom = info.BestNewIndex + ExtraSafetyItems;
                        }
                    }
                }
                else
                {
                    // The swap needs either a passed deadline or enough rows; with time left it
                    // also needs the selection found (or not needed to be shown) and every
                    // multi-selected id restored.
                    if (!withTimeout || info.Source.Count >= info.ScrollBottom)
                    {
                        if(!withTimeout || (info.SelectedNewIndex >= 0 || !info.SelectedIsVisible) && info.MultiSelected.Count <= 0)
                        {
                            var listView = info.Controller.ListView;
                            int curIndex = listView.SelectedIndex;
                            // A selection the user made during the refresh replaces the saved one,
                            // so that it is kept after the swap.
                            if (info.OrginalSelectedIndex != curIndex && curIndex >= 0)
                            {
                                var ent = listView.GetItemValue(curIndex) as DynamicEntity;
                                if (ent != null && !System.Object.Equals(info.Selected, ent))
                                {
                                    // user is interacting with view, copy to new
                                    info.SelectedNewIndex = -1;
                                    info.Selected = ent;
                                }
                            }

                            // Swapping the source re-binds the view to the new rows; the selection
                            // and the scroll position are set afterwards because they refer to the
                            // new rows.
                            listView.DataSource = info.Source;
                            if(info.SelectedNewIndex < 0 && info.Selected != null)
                                info.SelectedNewIndex = info.Source.IndexOf(info.Selected);

                            // select item
                            if (info.SelectedNewIndex >= 0)
                            {
                                listView.SetSelectedIndex(info.SelectedNewIndex, false);
                            }
                            else if (info.Selected != null)
                            {
                                // Falls back to the old selected index when the record is no
                                // longer found; if that index now equals the row count, the last
                                // row is used instead.
                                int index = info.OrginalSelectedIndex;
                                if (index == info.Source.Count)
                                    index--;   // last element may be deleted/moved to outside
                                if(index >= 0 && index < info.Source.Count)
                                    listView.SetSelectedIndex(index, false);
                            }

                            int newOffset = 0;
                            int newHeight = 0;
                            if (listView.GetItemOffset(info.BestNewIndex, out newOffset, out newHeight))
                            {
                                int lastOffset = 0, lastHeight = 0;
                                listView.GetItemOffset(info.Source.Count - 1, out lastOffset, out lastHeight);

                                // With an anchor that ended the wait, the old pixel offset within
                                // the row is added; a row matched only by deadline uses the row's
                                // reported height as the offset.
                                if (info.ScrollBottom > 0)
                                    newOffset += info.TopPixels;
                                else if (info.BestIndex >= 0)
                                    newOffset = newHeight; // item found - scroll to it

                                // When the selected record must be shown, the offset is raised so
                                // that the selected row's reported height minus one page is the
                                // lowest position used.
                                if (info.SelectedIsVisible && info.SelectedNewIndex >= 0 &&
                                    listView.GetItemOffset(info.SelectedNewIndex, out lastOffset, out lastHeight) &&
                                    newOffset < lastHeight - listView.ScrollPage)
                                    newOffset = lastHeight - listView.ScrollPage;

                                listView.ScrollOffset = newOffset;
                            }

                            // Source is cleared before StopRefresh because it is now the view's
                            // data source and must not be unregistered.
                            info.Source = null;
                            StopRefresh(info);
                            return;
                        }
                    }
                }
                // Only rows that did not finish the refresh advance From; a merged Refresh sees
                // From above zero and starts a new refresh.
                info.From++;
            }
        }

        // event handlers
        protected virtual bool IsEntityFromList(IReference entity)
        {
            // A record belongs to the list when its entity name matches exactly; subclasses can
            // widen this.
            return entity.EntityName == EntityName;
        }

        /// <summary>
        /// A deleted record of this list is removed in place and any other change is refreshed;
        /// when the source is not delay-loaded the list is reloaded. Removing the link record of
        /// this list's many-to-many relationship also reloads, because the related rows change.
        /// </summary>
        protected virtual void OnEntityModified(object sender, EntityModifiedEventArgs args)
        {
            IReference changed = args.Entity;
            if (changed != null && IsEntityFromList(changed))
            {
                var source = ListView.DataSource as DelayLoadedBindingList;
                if(source != null)
                {
                    if (args.Operation == EntityOperation.Deleted)
                        RemoveRecordFromView(source, changed);
                    else
                        Refresh(changed);
                }
                else
                    Reload ();
            }
            if (args.Operation == EntityOperation.Disassociate && Relationship != null && Relationship.IntersectEntity == args.EntityName)
            {
                Reload();
            }
        }

        /// <summary>
        /// Keeps the selection on the same position after the removal. For example, with 3 rows and
        /// row 2 removed, the count becomes 2 and row 1 is selected; with no row left, nothing is
        /// selected.
        /// </summary>
        private void RemoveRecordFromView(DelayLoadedBindingList dataView, IReference entity)
        {
            int selectedIndex = dataView.IndexOf(entity);
            dataView.Remove(entity);

            if (selectedIndex >= dataView.Count)
                selectedIndex--;
            if(selectedIndex >= 0 && this.ListView != null)
                this.ListView.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// The old source is unregistered but stays displayed until the new one is assigned. The
        /// handler is removed before it is added so that repeated reloads never subscribe it twice.
        /// </summary>
        public override void Reload()
        {
            ClearDataView(clearDataSource: false);
            LoadIFrame(true);

            var lv = ListView;
            lv.MoreDataNeeded -= ListView_MoreDataNeeded;
            lv.MoreDataNeeded += ListView_MoreDataNeeded;
            lv.DataSource = LoadDataView();
        }

        /// <summary>
        /// Unloads the web content, stops any pending refresh and leaves the view with no data
        /// source.
        /// </summary>
        public override void Clear()
        {
            LoadIFrame(false);
            ClearDataView();
        }

        /// <summary>
        /// A list source is shown as it is. Any other source is wrapped in a DelayLoadedBindingList
        /// that shows the view's loading indicator and starts loading at once. Errors from an async
        /// query are reported only while the list is loaded and still has a form to show them on.
        /// </summary>
        object LoadDataView()
        {
            object src = LoadDataSource(ListView);
            var list = src as IList;
            if (list != null)
                return list;
            var async = src as IAsyncEnumerable;
            if (async != null)
                async.QueryCompleted += (r, _) =>
                {
                    var isync = (IAsyncEnumerable)r;
                    var ex = isync.Exception;
                    if (ex != null && IsLoaded && ListView != null && ListView.Form != null)
                        SayError(ex);
                };
            var loadingView = new DelayLoadedBindingList((IEnumerable)src) { LoadingIndicator = ListView.LoadingIndicator };
            loadingView.LoadMore();

            return loadingView;
        }

        /// <summary>
        /// Stops the pending refresh and the loading of the current source. Passing false keeps the
        /// current rows visible, which Reload relies on until its new source is ready.
        /// </summary>
        protected void ClearDataView(bool clearDataSource = true)
        {
            StopRefresh(m_refresh);

            var lv = ListView;
            lv.MoreDataNeeded -= ListView_MoreDataNeeded;
            var loadingView = lv.DataSource as DelayLoadedBindingList;
            if (loadingView != null)
                loadingView.Unregister();
            if (clearDataSource)
                lv.DataSource = null;
        }

        /// <summary>
        /// Raised by the view when it needs more rows; only a delay-loaded source can supply them.
        /// </summary>
        void ListView_MoreDataNeeded(object sender, EventArgs e)
        {
            var loadingView = ListView.DataSource as DelayLoadedBindingList;
            if (loadingView != null)
                loadingView.LoadMore();
        }

        /// <summary>
        /// The entity at the view's selected index, or null when nothing is selected or the row
        /// holds no entity.
        /// </summary>
        [JsonProperty("selectedEntity")]
        protected DynamicEntity Selected
        {
            get
            {
                int index = ListView.SelectedIndex;
                return (index >= 0) ? ListView.GetItemValue(index) as DynamicEntity : null;
            }
        }

        [JsonProperty]
        public Relationship Relationship { get; set; }
        [JsonProperty]
        public Relationship LookupSource { get; set; }

        [JsonProperty]
        public bool AllowAddExisting { get; set; }
        [JsonProperty]
        public bool AllowCreateNew { get; set; }
        [JsonProperty]
        public bool AllowInlineCreate { get; set; }
        [JsonProperty]
        public bool AllowSearch { get; set; }
        [JsonProperty]
        public bool AllowFlexiSearch { get; set; }
        [JsonProperty]
        public bool AllowAdvancedFind { get; set; }

        [JsonProperty]
        public int AllowedDocActions { get; set; }

        public bool AllowMultiSelect { get; set; }

        public string LookupViewsConfiguration { get; set; }
        /// <summary>
        /// Set from a "filter" element of the list configuration whose entity attribute matches
        /// this list.
        /// </summary>
        public string MergedFilter { get; set; }

        [JsonProperty]
        public bool IsMultiSelect { get; protected set; }
        /// <summary>
        /// When true and the list has a relationship, a parent that cannot be edited removes the
        /// list command.
        /// </summary>
        public bool TrackParentEditable { get; set; }
        public string ChartFilter { get; set; }

        public Action<object, Fetch> CustomizeFetch { get; set; }

        /// <summary>
        /// For a many-to-many relationship: opens the manage dialog when creation is allowed, or
        /// else opens the editor when adding existing is allowed and an editor exists. For a
        /// one-to-many relationship that allows adding existing records: goes straight to the
        /// add-existing dialog when creation is not possible, or else asks with a message box. Any
        /// other list opens the editor.
        /// </summary>
        protected override void OnCommand()
        {
            if (Relationship != null && Relationship.Target != null && Relationship.IntersectEntity != null) // special case for many-to-many relationship
            {
                if (AllowCreateNew)
                {
                    var dialog = new ManageManyToManyForm(this);
                    List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(Localization.Get(EntityName), EntityName)
                    };

                    dialog.ShowModal(null, values, Relationship, LookupViewsConfiguration);

                    return;
                }
                else if (AllowAddExisting && ControllerFactory.Instance.HasEditor(EntityName))
                {
                    CreateNewEntity(EntityName);
                    return;
                }
            }
            else if (AllowAddExisting && HasPermission(EntityPermission.Append) && Relationship != null && Relationship.Target != null)
            {
                // With no way to create a record, the choice dialog would offer only one option,
                // so the lookup is shown at once.
                if (!CanCreate(true))
                {
                    AddNewOrExistingEntity(1); // directly show dialog
                    return;
                }
                string caption = Localization.Get(EntityName);
                string cancel = Localization.Get("Cmd", "Cancel");
                string createNew = Command.Label;
                string addExisting = Localization.Format("Cmd.FmtAddExisting", caption);
                // The answer goes to AddNewOrExistingEntity, which treats 0 as create and 1 as add
                // existing and ignores any other value.
                ListView.Form.MessageBox(AddNewOrExistingEntity, caption, false, cancel, createNew, addExisting);
            }
            else
            {
                CreateNewEntity(EntityName);
            }
        }
        protected void CreateNewEntity(string entityName)
        {
            if (Relationship != null)
            {
                if (Relationship.SourceProperty == "@virtual")
                {
                    switch (entityName)
                    {
                        case "purchaseorderdetail":
                            Relationship.SourceProperty = "servicecallid";
                            break;
                        case "changeorder":
                            Relationship.SourceProperty = "jobid";
                            break;
                    }
                }
            }

            CreateNewEntity(entityName, Relationship, null);
        }

        /// <summary>
        /// Records the id of the new form's entity, so that the Refresh after it is saved selects
        /// that record.
        /// </summary>
        protected virtual void CreateNewEntity(string entityName, Relationship relationship, Dictionary<string, object> options)
        {
            var frm = FormManager.Instance.ShowNewDialog(entityName, relationship, options, ListView.Form);
            if (frm != null && frm.EntityInstance != null)
                m_lastCreatedEntityId = frm.EntityInstance.Id;
        }

        /// <summary>
        /// Links a chosen record to the relationship's target. Online or async-offline modes queue
        /// a request with a wait window; plain offline mode runs it at once on the local database
        /// and shows any error.
        /// </summary>
        protected void AddExistingEntity(IReference entity)
        {
            if (entity.Id == Relationship.Target.Id)
                return; // cannot set relationship to self(will only create loop on server)

            if (Configuration.AsyncOffline || IsOnline)
            {
                var request = new SetRelationshipRequest
                {
                    Entity = entity,
                    Relationship = Relationship,
                };
                if(this.ListView != null)
                    request.WaitWindow = this.ListView.Form.ShowLocalizedWait("Msg.Adding");
                OnlineRepository.AddRequest(request, this.IsOnline);
            }
            else
            {
                try
                {
                    using (var service = new MobileCrm.Data.Offline.DatabaseService()) new SetRelationshipRequest { Entity = entity, Relationship = Relationship }.Execute(service);
                }
                catch (Exception ex)
                {
                    ListView.Form.SayError(ex);
                }
            }
        }

        /// <summary>
        /// 0 creates a new record, 1 opens the add-existing lookup, and other values do nothing.
        /// </summary>
        private void AddNewOrExistingEntity(int action)
        {
            if (action == 0)
                CreateNewEntity(EntityName);
            else if (action == 1)
                ShowAddExistingEntityDialog();
        }

        /// <summary>
        /// The lookup is restricted to this list's entity and uses the list's lookup view
        /// configuration.
        /// </summary>
        protected virtual void ShowAddExistingEntityDialog()
        {
            LookupForm.SelectEntityDialog(Relationship, null, AddExistingEntity, LookupViewsConfiguration, false, new string[] { EntityName });
        }

        public bool RememberFilter { get; set; }

        /// <summary>
        /// Reads a file written by SaveFilter: a "V1" header, then "name=value" lines. Files with
        /// another header are ignored entirely. Unknown filter names and lines without '=' are
        /// skipped. A filter with a Serialize callback reads its own value; any other filter takes
        /// an integer index, applied only when it is below the value count.
        /// </summary>
        protected static void LoadFilter(string fileName, FilterGroup filterGroup)
        {
            if (Configuration.Instance.FileExists(fileName))
            {
                using (var sr = Configuration.Instance.OpenStorageReader(fileName))
                {
                    string line = sr.ReadLine();
                    if (line != "V1")
                        return;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string name;
                        // Split at the first '=', so a value may itself contain '='.
                        var p = line.IndexOf('=');
                        if (p >= 0)
                        {
                            name = line.Substring(0, p);
                            string value = line.Substring(p + 1);
                            var filter = filterGroup.Filters.FirstOrDefault((f) => f.Name == name);
                            if(filter != null)
                            {
                                if (filter.Serialize != null)
                                    filter.Serialize(filter, value);
                                else
                                {
                                    // Parsed with the invariant culture so the format matches the
                                    // number written by SaveFilter.
                                    int index = int.Parse(value, NumberFormatInfo.InvariantInfo);
                                    if (index < filter.Values.Count)
                                        filter.SelectedIndex = index;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Events are ignored while the list is not loaded. A finished background sync refreshes
        /// the rows, and entity changes take the same path as OnEntityModified.
        /// </summary>
        public virtual void OnApplicationEvent(ApplicationEvent e)
        {
            if (!IsLoaded)
                return;

            if (e.Kind == ApplicationEventKind.BackgroundSyncCompleted)
                Refresh();
            else if (e.Kind == ApplicationEventKind.EntityModified)
                OnEntityModified(this, (EntityModifiedEventArgs)e.Arguments);
        }

        /// <summary>
        /// Overwrites the file with "V1" and one "name=value" line per filter, for example
        /// "view=2". The value comes from the filter's Serialize callback when it has one, and is
        /// otherwise the selected index.
        /// </summary>
        protected static void SaveFilter(string fileName, IEnumerable<FilterItem> filters)
        {
            using (var sw = Configuration.Instance.OpenStorageWriter(fileName, append: false))
            {
                sw.WriteLine("V1");
                foreach (var filter in filters)
                {
                    sw.Write(filter.Name);
                    sw.Write('=');
                    if (filter.Serialize != null)
                        sw.WriteLine(filter.Serialize(filter, null));
                    else
                        sw.WriteLine(filter.SelectedIndex);
                }
            }
        }
        protected static void SaveFilter(string fileName, FilterGroup filterGroup)
        {
            SaveFilter(fileName, filterGroup.Filters);
        }

        /// <summary>
        /// Hook for subclasses to prepare row templates and the query; the base class does nothing.
        /// </summary>
        protected virtual void LoadTemplateAndQuery() { }

        /// <summary>
        /// Path of one view's file in the hot reload cache: the entity's folder, then the view name.
        /// </summary>
        protected static string MakeHotReloadConfigPath(string entityName, string viewName)
        {
            // For example, entity "account" and view "Mine" give "account\Mine.txt", always with a
            // backslash separator.
            return entityName + "\\" + viewName + ".txt";
        }
        /// <summary>
        /// Prepares templates and the query before loading, so the source can be read without a
        /// list view attached.
        /// </summary>
        public object LoadDataSource()
        {
            LoadTemplateAndQuery();
            return LoadDataSource(null);
        }

        /// <summary>
        /// Loads a view's rows for a dashboard as plain text, without a visible list. Each row
        /// holds the record id, then the primary cell, then the other cells. A chart controller
        /// takes over instead when the view's flip mode selects the chart and a chart controller
        /// exists.
        /// </summary>
        public static void LoadDataOnly(IForm form, string entityName, string viewName, Action<List<List<string>>> completed, Action<List<SeriesDataPoint>> chartCompleted)
        {
            var controller = ControllerFactory.Instance.GetListController(entityName);
            if(!string.IsNullOrEmpty(viewName))
            {
                string qname = entityName + ".";
                // Plain view names are qualified with the entity, so "Mine" becomes
                // "account.Mine", which ParseViews then reads as entity and view; XML and names
                // that are already qualified are kept as they are.
                if (viewName[0] != '<' && !viewName.StartsWith(qname, StringComparison.OrdinalIgnoreCase))
                    viewName = qname + viewName;

                controller.SetupAllowedViews(viewName);
            }
            var listView = (IFilterListView)form.CreateView(typeof(IFilterListView), null);
            controller.SetView(ViewMode.Dashboard, listView);

            // FlipMode is masked with InitialCalendar and the result compared with InitialChart to
            // decide whether to use the chart.
            if ((controller.FlipMode & FlipViewMode.InitialCalendar) == FlipViewMode.InitialChart)
            {
                var chartController = ControllerFactory.Instance.TryCreateChartController(controller);
                if (chartController != null)
                {
                    controller.LoadTemplateAndQuery();

                    chartController.LoadDataOnly(form, chartCompleted);
                    return;
                }
            }

            var dataSource = controller.LoadDataSource() as IEnumerable;
            var asyncSource = dataSource as IAsyncEnumerable;
            // Rows are read only after the first asynchronous MoveNext completes; the handler
            // removes itself so that it runs once.
            if (asyncSource != null)
            {
                var enumerator = dataSource.GetEnumerator();
                EventHandler handler = null;
                handler = (s, e) =>
                { // completed
                    asyncSource.MoveNextCompleted -= handler;
                    var data = new List<List<string>>();
                    while (enumerator.MoveNext())
                    {
                        var entity = enumerator.Current as DynamicEntity;
                        if (entity == null)
                            break;
                        // The first template is used unless the view has a template selector,
                        // whose result is halved to index RowTemplates, as in StartListEdit.
                        var rowInfo = controller.RowTemplates[0];
                        if (listView.TemplateSelector != null)
                        {
                            int index = listView.TemplateSelector(null, entity, false, null);
                            rowInfo = controller.RowTemplates[index / 2];
                        }

                        var tmpList = new List<string>();
                        foreach (var cell in rowInfo.CellTemplates)
                        { // select from all
                            // Cells whose kind has any bit set outside the 0xF000 mask are left
                            // out of the text row.
                            if (((int)cell.Kind & ~0xF000) != 0)
                                continue;
                            object cellValue = null;
                            // A constant cell contributes its DataMember text; a numeric
                            // DataMember reads the entity's value at that index; any other name is
                            // read as a .NET property of the entity, and an unknown name gives an
                            // empty value.
                            if (cell.Constant)
                                cellValue = cell.DataMember;
                            else
                            {
                                int index;
                                if (int.TryParse(cell.DataMember, out index))
                                    cellValue = entity[index];
                                else
                                {
                                    PropertyInfo prop = entity.GetType().GetProperty(cell.DataMember);
                                    if (prop != null)
                                        cellValue = prop.GetValue(entity);
                                }
                            }

                            string cellText = cellValue + "" ?? "";
                            // Cells with the Primary style are moved to the front of the row.
                            if (cell.Style == "Primary" || cell.Style == "primary")
                                tmpList.Insert(0, cellText);
                            else
                                tmpList.Add(cellText);
                        }

                        // A template with no usable cells still yields the record's primary name,
                        // so every row has at least one text column after the id.
                        if (tmpList.Count == 0)
                            tmpList.Add(entity.PrimaryName);

                        tmpList.Insert(0, entity.Id.ToString());

                        data.Add(tmpList);
                    }

                    var disposable = enumerator as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();

                    // The temporary controller is unloaded and detached from the view before the
                    // caller receives the rows.
                    controller.IsLoaded = false;
                    controller.SetView(ViewMode.Dashboard, null);
                    completed(data);
                };
                asyncSource.MoveNextCompleted += handler;
                enumerator.MoveNext();
            }
        }

        /// <summary>
        /// Tries for at most one second to find the record among the rows and select it.
        /// </summary>
        public void SelectEntity(IReference select)
        {
            int end = Environment.TickCount + 1000;    // max second
            InternalSelectEntity(select, 0, end);
        }
        void InternalSelectEntity(IReference select, int from, int end)
        {
            if (!IsLoaded)
                return;

            from = 0;

            // Rows are read in order until the record is found, a row is missing, or the deadline
            // passes.
            while (true)
            {
                var item = ListView.GetItemValue(from);
                if (item == null)
                {   // value may not be loaded, try again
                    // A missing row in offline, non-async mode means the end of the list;
                    // otherwise the search is resumed from the UI thread queue while time remains.
                    if ((!Configuration.AsyncOffline && !IsOnline) || Environment.TickCount > end)
                        break;
                    else
                    {
                        ListView.Form.InvokeOnUIThread(_ => InternalSelectEntity(select, from, end));
                        return;
                    }
                }

                var entity = item as DynamicEntity;
                // Entities are matched by Id only; the entity name is not compared.
                if (entity != null && entity.Id == select.Id)
                {
                    ListView.SelectedIndex = from;
                    return;
                }
                if (Environment.TickCount > end)
                    break;  // time out
                from++;
            }
        }
    }
}
