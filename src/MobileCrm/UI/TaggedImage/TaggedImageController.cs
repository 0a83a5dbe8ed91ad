/*
 * Drives a web page that shows an image attached to the current record, with pins on it that each
 * point to a record, and keeps the pin positions in link records of a configured tag entity. The
 * page first asks for its settings through getConfig. It then calls reload, which loads the
 * attachment, the link records and the records to pin, and returns them as a JavaScript object
 * literal; later pushes go through load() on the bridge. Pin moves and placements collect in
 * m_dirtyTags, and Save writes the image first and then the link records in one batch before
 * calling the base save. Record events reload the image or the pins, and m_isLoading holds back
 * intermediate view pushes and position edits while a reload runs.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Online;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MobileCrm.UI.TaggedImage
{
    /// <summary>
    /// Holds the view, command and data state for the tagged image of the single BaseEntityForm
    /// passed to the constructor.
    /// </summary>
    public class TaggedImageController : WebController
    {
        /// <summary>
        /// Command names, also used as localization keys under "Cmd" for the captions of the lock
        /// and unlock commands.
        /// </summary>
        private static string CmdLockTags = "LockTags";
        private static string CmdUnlockTags = "UnlockTags";

        public TaggedImageController(BaseEntityForm form)
        {
            m_form = form;
            // Each command calls back into this controller; UpdateCommands decides which one is
            // the primary command.
            m_cmdLockTags = CommandFactory.Create(this, CmdLockTags, Localization.Get("Cmd", CmdLockTags), (ctrl) => ctrl.LockTags());
            m_cmdUnlockTags = CommandFactory.Create(this, CmdUnlockTags, Localization.Get("Cmd", CmdUnlockTags), (ctrl) => ctrl.UnlockTags());

            // Defaults used until getConfig reads imageName and imageEntity; the attachment is
            // looked up by this display name under this entity.
            m_imageName = "taggedimage";
            m_imageEntityName = "annotation";
            m_allowedEntities = new List<TaggedImageAllowedEntity>();

            m_loadedTags = new List<DynamicEntity>();
            m_loadedEntities = new List<DynamicEntity>();
            m_dirtyTags = new List<TagConfig>();
            m_newTagPositions = new Dictionary<Guid, Position>();

            // Pins start locked, so the user has to run the unlock command before ReadOnly turns
            // false.
            m_isReadOnly = true;

            m_viewConfig = null;
            CanEdit = true;
        }

        /// <summary>
        /// Pending tag positions count as unsaved changes even when the base form state is clean.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                return base.IsDirty || m_dirtyTags.Count > 0;
            }

            [JSBridgeInvoke(true)]
            set
            {
                base.IsDirty = value;
                // Clearing the flag also drops the pending tag positions, so a later Save does not
                // write them.
                if (!value)
                {
                    m_dirtyTags.Clear();
                }
            }
        }

        /// <summary>
        /// Stores the JSON configuration for getConfig. When the controller is paired with a list,
        /// it reuses that list's filter group instead of building one in SetupFilter.
        /// </summary>
        public override void Initialize(string configuration)
        {
            m_configuration = configuration;

            if (PairedList != null)
            {
                IFilterView filterView = this.View as IFilterView;
                if (filterView != null)
                {
                    m_filterGroup = PairedList.FilterGroup;
                    filterView.FilterGroup = m_filterGroup;
                    filterView.FilterChanged += ViewFilterChanged;
                    this.SetCaptionFromFilter();
                }
            }

            // The base class loads the page from this URL, and the page then calls the JavaScript
            // callbacks below.
            string contentUrl = MakeLocalOrContentUrl("/TaggedImage/index.html");
            base.Initialize(contentUrl);
        }

        /// <summary>
        /// Builds the entity filter for AllEntities mode: one option per allowed view of every
        /// enabled allowed entity, each backed by its own list controller. LoadTags later queries
        /// the selected options.
        /// </summary>
        private void SetupFilter()
        {
            // A form-entity image pins only the form's own record, so no filter is built.
            if (this.m_contentMode == TagImageContentMode.FormEntity)
            {
                return;
            }

            m_filterGroup = new FilterGroup();

            FilterItem entityFilter = new FilterItem("entity", Localization.Get("Entity"), new List<KeyValuePair<string, object>>());
            entityFilter.IsMultiSelect = true;
            m_filterGroup.Filters.Add(entityFilter);
            IFilterListView filterListView = null;

            foreach (var allowedEntity in m_allowedEntities)
            {
                if (Metadata.IsEntityEnabled(allowedEntity.Name))
                {
                    string viewsString;
                    Dictionary<string, string> parsedViews = BaseEntityList.ParseViews(allowedEntity.AllowedViews, allowedEntity.Name, out viewsString);
                    foreach (string viewName in parsedViews.Keys)
                    {
                        // Each view gets a fresh list controller limited to that one view. For
                        // example, an allowed entity with views Default and Active yields two
                        // options, and both are selected.
                        BaseEntityList listController = ControllerFactory.Instance.GetListController(allowedEntity.Name);
                        if (listController == null)
                        {
                            continue;
                        }

                        listController.AllowedViews = new Dictionary<string, string>();
                        listController.AllowedViews.Add(viewName, viewName);

                        string label;
                        // The Default view is labelled with the entity's plural name; any other
                        // view uses its localized view label.
                        if (viewName != "Default")
                        {
                            label = Localization.GetComponentLabel(allowedEntity.Name, "View", viewName);
                        }
                        else
                        {
                            label = Localization.GetPlural(allowedEntity.Name);
                        }

                        // All list controllers share one filter list view, created lazily from the
                        // form for the first option.
                        if (filterListView == null)
                        {
                            filterListView = (IFilterListView)this.m_form.Form.CreateView(typeof(IFilterListView), null, null);
                        }

                        listController.SetView(ViewMode.Default, filterListView);
                        entityFilter.AddOption(label, listController);
                        // Selects the option just added, so every option starts selected and all
                        // of them load on the first reload.
                        entityFilter.SelectedItems.Add(entityFilter.Values.Count - 1);
                    }
                }
            }

            // Attaches the new group to the view and listens for changes, as Initialize does for a
            // paired list.
            IFilterView filterView = this.View as IFilterView;
            if (filterView != null)
            {
                filterView.FilterGroup = m_filterGroup;
                filterView.FilterChanged += ViewFilterChanged;
                this.SetCaptionFromFilter();
            }
        }

        /// <summary>
        /// Shows the first filter's selected text as the caption, or an empty caption when there is
        /// no filter. The cast assumes the view implements IFilterView.
        /// </summary>
        private void SetCaptionFromFilter()
        {
            IFilterView filterView = (IFilterView)this.View;
            FilterGroup group = filterView.FilterGroup;
            if (group != null && group.Filters != null && group.Filters.Count > 0)
            {
                filterView.Caption = group.Filters[0].SelectedText;
            }
            else
            {
                filterView.Caption = string.Empty;
            }
        }

        /// <summary>
        /// Writes the image and the pending pin positions. The image goes first through
        /// UpdateImageEntity; only its continuation sends the link records as one
        /// SaveMultipleRequest, and the base save runs after that succeeds.
        /// </summary>
        override public void Save()
        {
            List<DynamicEntity> entitiesToSave = new List<DynamicEntity>();

            if (m_attModel != null)
            {
                // With no stored attachment yet, a new one is created for the record so the link
                // records below have a target. If that fails, the save stops before anything is
                // written.
                if (m_imageEntity == null)
                {
                    m_imageEntity = m_attModel.CreateNew(Entity, null);
                    if (m_imageEntity == null)
                    {
                        m_form.Form.SayText("Unable to save tagged object.");
                        return;
                    }
                    // Gives the attachment the configured display name so LoadImage finds it again
                    // by that name.
                    m_imageEntity.TrySetValue(m_attModel.DisplayName, m_imageName);
                }
            }

            DynamicRepository tagRepository = DynamicRepository.GetInstance(m_tagEntityConfig.Name);
            foreach (TagConfig config in m_dirtyTags)
            {
                // A pending tag with a loaded link record updates that record, which is queued
                // only if setting the values actually changed it.
                DynamicEntity tagEntity = config.TagEntity;
                if (tagEntity != null)
                {
                    // A null Position writes nulls into both coordinate fields.
                    tagEntity.TrySetValue(m_tagEntityConfig.XField, config.Position?.X);
                    tagEntity.TrySetValue(m_tagEntityConfig.YField, config.Position?.Y);
                    tagEntity.TrySetValue(m_tagEntityConfig.TargetIDField, m_imageEntity);
                    if (tagEntity.IsDirty)
                    {
                        entitiesToSave.Add(tagEntity);
                    }
                }
                else
                {
                    // Otherwise a new link record is created that points at the pinned record;
                    // without a tag repository the entry is skipped.
                    DynamicEntity entity = tagRepository?.CreateNewInstance();
                    if (entity is null)
                    {
                        continue;
                    }
                    entity.TrySetValue(m_tagEntityConfig.ObjectIDField, config.Reference);
                    entity.TrySetValue(m_tagEntityConfig.TargetIDField, m_imageEntity);
                    entity.TrySetValue(m_tagEntityConfig.XField, config.Position?.X);
                    entity.TrySetValue(m_tagEntityConfig.YField, config.Position?.Y);
                    entitiesToSave.Add(entity);
                }
            }

            UpdateImageEntity(m_imageEntityName, () =>
            {
                // With no link records to write, the base save runs straight away.
                if (entitiesToSave.Count > 0)
                {
                    OnlineRepository.AddRequest(new SaveMultipleRequest
                    {
                        Entities = entitiesToSave,
                        Callback = (x) =>
                        {
                            SaveMultipleRequest saveMultipleRequest = (SaveMultipleRequest)x;
                            // When the batch fails, the error is logged and shown and the base
                            // save is skipped; m_dirtyTags is left as it is.
                            if (saveMultipleRequest.Exception != null)
                            {
                                Logger.LogException(saveMultipleRequest.Exception);
                                m_form.Form.SayError(saveMultipleRequest.Exception);
                                return;
                            }
                            base.Save();
                        },
                        WaitWindow = m_form.Form.ShowLocalizedWait("Msg.Saving")
                    }, Configuration.Instance.IsOnline);
                }
                else
                {
                    base.Save();
                }
            });
        }

        /// <summary>
        /// Finds the loaded link record whose object-id field matches the given reference by
        /// tagRef.Equals, or null when the record has no stored pin.
        /// </summary>
        private DynamicEntity GetIntersectTag(IReference tagRef)
        {
            return m_loadedTags.FirstOrDefault(tag =>
            {
                return tag.TryGetValue(m_tagEntityConfig.ObjectIDField, out var value) && tagRef.Equals(value);
            });
        }

        /// <summary>
        /// Remembers the loaded record; CreateFetch and PlaceNewTag use it as the target of the
        /// configured relation field.
        /// </summary>
        protected override void Load(DynamicEntity entity)
        {
            UsageLogger.LogFeature("TaggedImage", null, null);
            base.Load(entity);
            m_sourceEntity = entity;
        }

        /// <summary>
        /// Loads the image, the pins, or both with m_isLoading set, so LoadTagList, UpdateReadOnly,
        /// TagPositionChanged and CacheTagPosition hold back until all data is in. Errors are
        /// logged and shown, not rethrown.
        /// </summary>
        private async Task ReloadData(bool bLoadImage, bool bLoadTags, bool bReloadView)
        {
            try
            {
                m_isLoading = true;
                if (bLoadImage)
                {
                    await LoadImage();
                }
                if (bLoadTags)
                {
                    await LoadTags();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                if (m_form.Form != null)
                {
                    m_form.Form.SayError(ex);
                }
            }
            finally
            {
                m_isLoading = false;
                // Commands and the view are refreshed only when a record is loaded. bReloadView is
                // false when the caller returns the data to the page itself.
                if (Entity != null)
                {
                    UpdateCommands();
                    if (bReloadView)
                    {
                        ReloadView(bLoadImage, bLoadTags);
                    }
                }
            }
        }

        /// <summary>
        /// Turns one pinned record into a JavaScript object literal, with a pending position taking
        /// precedence over the stored one. A pending position of 0.25 and 0.5 on a contact gives
        /// {x: 0.25, y: 0.5, reference: {id: "…", name: "…", target: "contact"}, templateId:
        /// "contact"}; with no position, the x and y parts are left out.
        /// </summary>
        private string SerializeTagEntity(DynamicEntity entity)
        {
            // The template id is the entity name, matching PlaceNewTag, which reads template ids
            // back as entity names.
            string templateId = entity.EntityName;

            string name = entity.PrimaryName;
            // Falls back to the primary field's value when PrimaryName is empty.
            if (string.IsNullOrEmpty(entity.PrimaryName))
            {
                if (entity.Meta != null)
                {
                    name = entity.TryGetValue<string>(entity.Meta.PrimaryFieldName);
                }
            }

            StringBuilder builder = new StringBuilder("{");

            DynamicEntity tag = GetIntersectTag(entity);
            Position pos = null;
            TagConfig dirtyTag = m_dirtyTags.FirstOrDefault(config => config.Reference.Id.Equals(entity.Id));
            if (dirtyTag != null)
            {
                pos = dirtyTag.Position;
            }
            else
            {
                if (tag != null)
                {
                    // A stored position is used only when both coordinates are decimals; a missing
                    // or non-decimal value leaves the pin without coordinates.
                    if (tag.TryGetValue(m_tagEntityConfig.XField, out object xValue) && xValue is decimal x)
                    {
                        if (tag.TryGetValue(m_tagEntityConfig.YField, out object yValue) && yValue is decimal y)
                        {
                            pos = new Position { X = x, Y = y };
                        }
                    }
                }
            }
            if (pos != null)
            {
                // Invariant culture prints one half as 0.5 in every culture, so the page always
                // receives a dot as the decimal separator.
                builder.AppendFormat(CultureInfo.InvariantCulture, "x: {0}, y: {1}, ", pos.X, pos.Y);
            }
            builder.AppendFormat("reference: {{id: \"{0}\", name: \"{1}\", target: \"{2}\"}}, templateId: \"{3}\"}}", entity.Id, EscapeJsString(name), EscapeJsString(entity.EntityName), EscapeJsString(templateId));

            return builder.ToString();
        }

        private static string EscapeJsString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    sb.Append("\\\\");
                }
                else if (c == '"')
                {
                    sb.Append("\\\"");
                }
                else if (c < 0x20 || c == '\'' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pushes the current data to the page by calling its load function; nothing happens before
        /// the bridge exists.
        /// </summary>
        private void ReloadView(bool bReloadImage, bool bReloadTags)
        {
            string serializedJson = SerializeViewData(bReloadImage, bReloadTags);
            if (_bridge != null)
            {
                _bridge.InvokeScript(string.Format("load({0})", serializedJson));
            }
        }

        /// <summary>
        /// Builds the object literal passed to load() or returned by reload. For example, with no
        /// image and no pinned records, both parts together give {image: "clear",tags: []}.
        /// </summary>
        private string SerializeViewData(bool bSerializeImage, bool bSerializeTags)
        {
            StringBuilder entityBuilder = new StringBuilder("{");

            if (bSerializeImage)
            {
                string imageStr = m_imageB64;
                if (string.IsNullOrEmpty(imageStr))
                {
                    // A missing image is sent as the marker "clear" instead of an empty string.
                    imageStr = "clear";
                }
                entityBuilder.AppendFormat("image: \"{0}\",", imageStr);
            }

            if (bSerializeTags)
            {
                entityBuilder.Append("tags: [");
                if (m_loadedEntities != null)
                {
                    entityBuilder.Append(string.Join(",", m_loadedEntities.Select(entity => SerializeTagEntity(entity))));
                }
                entityBuilder.Append("]");
            }

            entityBuilder.Append("}");

            return entityBuilder.ToString();
        }

        /// <summary>
        /// Finds the attachment stored under the image relationship with the configured display
        /// name and keeps its content as base64.
        /// </summary>
        private async Task LoadImage()
        {
            m_imageB64 = null;

            // The attachment model is looked up once and kept; Save and UpdateImageEntity use the
            // one set here.
            if (m_attModel == null)
            {
                m_attModel = Metadata.Models.GetAttachmentModel(m_imageEntityName);
            }

            if (m_attModel != null)
            {
                IReference imageRelationship = GetImageRelationship();
                // Without a parent record there is nowhere to store the image, so the pins are
                // locked and loading stops.
                if (imageRelationship == null)
                {
                    ReadOnly = true;
                    return;
                }

                // Only the primary key and the binary content are fetched.
                Fetch fetch = new Fetch(m_attModel.EntityName);
                fetch.Entity.AddAttribute(m_attModel.Entity.PrimaryKeyName, false);
                fetch.Entity.AddAttribute(m_attModel.BinaryContentPropertyName, false);

                fetch.Entity.Filter.Where(m_attModel.DisplayName, m_imageName);
                fetch.Entity.Filter.Where(m_attModel.ParentPropertyName, imageRelationship.Id);

                DynamicEntity imageEntity = await new DynamicRepository(fetch).LoadSingleAsync(Configuration.Instance.IsOnline, null,
                    () => m_form.Form.ShowLocalizedWait("Msg.Loading"));

                m_imageEntity = imageEntity; // this might be null if no image was found for this entity
                m_imageB64 = BlobStore.GetBase64Image(m_imageEntity);
                // Both copies match after a load, so UpdateImageEntity sees no image change until
                // OnDocumentReady sets a new one.
                m_originalImageB64 = m_imageB64;
            }
        }

        /// <summary>
        /// Builds the query for one filter option: the list's own query, widened for allowed
        /// entities to records related to the source record or already pinned. For example, with
        /// RelationField parentcustomerid, AllowAddUnrelated set and one pin on contact G, the list
        /// filter is combined with (parentcustomerid equals the source id or id in [G]).
        /// </summary>
        private Fetch CreateFetch(IDynamicEntityList list, string filterText = null)
        {
            Fetch result = null;

            IFilterListView listView = list.ListView;
            // The only caller passes no text, so any search text in the list view is cleared
            // before the query is taken.
            if (filterText != listView.FilterText)
            {
                listView.SetFilterText(filterText, false);
            }
            result = list.LoadDataQuery(filterText);

            TaggedImageAllowedEntity allowedEntity = m_allowedEntities.FirstOrDefault(allowedEntity =>
            {
                return allowedEntity.Name == result.Entity.Name;
            });

            // Entities that are not in the allowed list keep the list's query unchanged.
            if (allowedEntity == null)
            {
                return result;
            }

            Filter relatedFilter = new Filter();
            // The related conditions are alternatives: a record qualifies either through the
            // relation field or by already being pinned.
            relatedFilter.Operator = "or";
            if (m_sourceEntity != null && !string.IsNullOrEmpty(allowedEntity.RelationField))
            {
                relatedFilter.Where(allowedEntity.RelationField, m_sourceEntity.Id);
            }

            if (allowedEntity.AllowAddUnrelated)
            {
                // Ids come from both stored link records and pending ones, so a pin that is placed
                // but not yet saved stays in the list.
                List<Guid> guidList = new List<Guid>();
                if (m_loadedTags != null)
                {
                    foreach (DynamicEntity tag in m_loadedTags)
                    {
                        IReference objectIDRef = tag.TryGetValue<IReference>(m_tagEntityConfig.ObjectIDField);
                        if (objectIDRef != null && objectIDRef.EntityName.Equals(allowedEntity.Name))
                        {
                            guidList.Add(objectIDRef.Id);
                        }
                    }
                }
                IEnumerable<Guid> dirtyTagGUIDs = m_dirtyTags.Where(tag => tag.Reference.EntityName == result.Entity.Name).Select(tag => tag.Reference.Id);
                guidList.AddRange(dirtyTagGUIDs);
                // The In condition is added only when there is at least one id.
                if (guidList.Count > 0)
                {
                    relatedFilter.In("id", guidList);
                }
            }

            // if filters are added from first operator, has to wrap it in another filter group
            if (relatedFilter.Conditions != null && relatedFilter.Conditions.Count > 0)
            {
                // The list's original filter and the related filter become the two child filters
                // of a new top-level filter.
                var entityFilter = result.Entity.Filter;
                result.Entity.Filter = new Filter();
                result.Entity.Filter.Filters = new List<Filter> { entityFilter, relatedFilter };
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the pin list. It first pushes an empty tag list to the page and loads the link
        /// records for the current attachment. It then loads the records to pin from the paired
        /// list, from every selected filter option, or from the form's record alone.
        /// </summary>
        private async Task LoadTags()
        {
            m_loadedEntities.Clear();
            m_loadedTags.Clear();

            ReloadView(false, true);
            if (m_imageEntity != null)
            {
                // With no attachment there are no link records, so m_loadedTags stays empty.
                m_loadedTags = await LoadTagEntities();
            }

            if (Entity == null)
            {
                return;
            }

            if (PairedList != null)
            {
                Fetch fetch = PairedList.LoadDataQuery(string.Empty);
                await LoadTagList(fetch);
            }
            // load all entities from filter
            else if (m_contentMode == TagImageContentMode.AllEntities)
            {
                // Each selected option holds the IDynamicEntityList set up in SetupFilter, and its
                // query, widened by CreateFetch, adds its records.
                FilterItem rootItem = m_filterGroup.Filters[0];
                List<int> selectedItems = rootItem.SelectedItems;
                foreach (var item in selectedItems)
                {
                    var fetch = (rootItem.Values[item].Value as IDynamicEntityList);
                    if (fetch != null)
                    {
                        Fetch f = CreateFetch(fetch);
                        if (f != null)
                        {
                            await LoadTagList(f);
                        }
                    }
                }
            }
            else // load just form entity
            {
                if (Entity != null)
                {
                    m_loadedEntities.Add(Entity);
                    // Outside ReloadData the view is pushed right away; inside it, ReloadData
                    // pushes once at the end.
                    if (!m_isLoading) ReloadView(false, true);
                }
            }
        }

        /// <summary>
        /// Loads the records of one query and appends those not already in m_loadedEntities,
        /// compared with Equals.
        /// </summary>
        private async Task LoadTagList(Fetch fetch)
        {
            DynamicRepository repository = new DynamicRepository(fetch);
            List<DynamicEntity> newEntityList = await repository.LoadListAsync(Configuration.Instance.IsOnline,
                fetch, () => m_form.Form.ShowLocalizedWait("Msg.Loading"));

            foreach (var newEntity in newEntityList)
            {
                // there may be multiple new entity lists with overlaping entities
                if (!m_loadedEntities.Any(loadedEntity => loadedEntity.Equals(newEntity)))
                {
                    m_loadedEntities.Add(newEntity);
                }
            }
            if (!m_isLoading) ReloadView(false, true);
        }

        /// <summary>
        /// Fetches every attribute of the link records whose target field holds the current
        /// attachment's id; LoadTags calls this only when m_imageEntity is set.
        /// </summary>
        private async Task<List<DynamicEntity>> LoadTagEntities()
        {
            Fetch tagFetch = new Fetch(m_tagEntityConfig.Name);
            tagFetch.Entity.AddAttributes();
            tagFetch.Entity.Filter.Where(m_tagEntityConfig.TargetIDField, m_imageEntity.Id);

            DynamicRepository tagRepository = new DynamicRepository(tagFetch);
            return await tagRepository.LoadListAsync(Configuration.Instance.IsOnline, tagFetch,
                () => m_form.Form.ShowLocalizedWait("Msg.Loading"));
        }

        /// <summary>
        /// Answers the page's getConfig request with the view settings. The first successful call
        /// reads the configuration, fills m_allowedEntities, sets up the filter and caches the
        /// settings in m_viewConfig. Later calls reuse the cache and only add the current readOnly
        /// value.
        /// </summary>
        [JavascriptCallback("getConfig")]
        internal void GetConfig(string a, Action<string> success, Action<string> failure)
        {
            if (m_configuration.TryParseAsDictionary(out IDictionary<string, object> config))
            {
                if (string.IsNullOrEmpty(m_viewConfig))
                {
                    // AllEntities is the mode when contentMode is absent or empty.
                    m_contentMode = TagImageContentMode.AllEntities;

                    int pinMode = 0;
                    string formPinBgcolor = "#000088";
                    string formPinColor = "#FFFFFF";

                    if (config.TryGetValue("imageName", out var imageName) && imageName is string imgName)
                    {
                        m_imageName = imgName;
                    }
                    if (config.TryGetValue("imageEntity", out var imageEntity) && imageEntity is string imgEntity)
                    {
                        m_imageEntityName = imgEntity;
                    }
                    if (config.TryGetValue("imageRelatedTo", out var imageRelation) && imageRelation is string imgRelation)
                    {
                        m_imageRelationField = imgRelation;
                    }
                    if (config.TryGetValue("contentMode", out var contentMode) && contentMode is string contentModeStr && !string.IsNullOrEmpty(contentModeStr))
                    {
                        // contentMode and pinMode must be numeric strings; otherwise int.Parse
                        // throws FormatException out of this callback.
                        m_contentMode = (TagImageContentMode)int.Parse(contentModeStr);
                    }
                    if (config.TryGetValue("pinMode", out var tagMode) && tagMode is string tagModeStr)
                    {
                        pinMode = int.Parse(tagModeStr);
                    }
                    // The tag entity settings supply the link entity name and its object-id,
                    // target-id, x and y fields used throughout the controller.
                    if (config.TryGetValue("tagEntity", out var entity) && entity is IDictionary<string, object> entityConfig)
                    {
                        m_tagEntityConfig = new TagEntityConfig(entityConfig);
                    }

                    // The pin colors apply only to the single template built for FormEntity mode.
                    if (config.TryGetValue("formPinBgcolor", out var bgcolor) && bgcolor is string bgcolorStr)
                    {
                        formPinBgcolor = bgcolorStr;
                    }
                    if (config.TryGetValue("formPinColor", out var color) && color is string colorStr)
                    {
                        formPinColor = colorStr;
                    }

                    if (m_contentMode == TagImageContentMode.AllEntities)
                    {
                        if (config.TryGetValue("allowedEntities", out var allowedEntities))
                        {
                            if (allowedEntities is Array array)
                            {
                                foreach (var item in array)
                                {
                                    if (item is IDictionary<string, object> dict)
                                    {
                                        m_allowedEntities.Add(new TaggedImageAllowedEntity(dict));
                                    }
                                }
                            }
                        }
                    }
                    else if (m_contentMode == TagImageContentMode.FormEntity)
                    {
                        // FormEntity mode gets one template for the form's own entity, which
                        // allows no create, no delete and no unrelated additions.
                        TaggedImageAllowedEntity allowedEntity = new TaggedImageAllowedEntity(null);
                        allowedEntity.Name = m_form.EntityName;
                        allowedEntity.Color = formPinColor;
                        allowedEntity.BackgroundColor = formPinBgcolor;
                        allowedEntity.Label = Localization.GetTextOrDefault(allowedEntity.Name, allowedEntity.Name);
                        allowedEntity.CanCreate = false;
                        allowedEntity.CanDelete = false;
                        allowedEntity.AllowAddUnrelated = false;
                        m_allowedEntities.Add(allowedEntity);
                    }

                    // A paired list already supplied its filter group in Initialize.
                    if (m_filterGroup == null && PairedList == null)
                    {
                        SetupFilter();
                    }

                    var templates = string.Join(",", m_allowedEntities.Select(allowedEntity => allowedEntity.CreateTemplateJson()));

                    TaggedImageAllowedActions actions = TaggedImageAllowedActions.None;

                    // Only AllEntities mode enables all pin actions on the page; FormEntity mode
                    // gets none.
                    if (m_contentMode == TagImageContentMode.AllEntities)
                        actions = TaggedImageAllowedActions.All;

                    // The cached text has no closing brace; it is completed below with readOnly,
                    // which can change between calls.
                    m_viewConfig = $"{{allowedActions: {(int)actions}, pinMode: {pinMode}, tagTemplates: [{templates}]";
                }

                string readOnly = ReadOnly ? "true" : "false";
                // For example, a locked view yields {allowedActions: N, pinMode: 0, tagTemplates:
                // [...], readOnly: true}.
                string json = $"{m_viewConfig}, readOnly: {readOnly}}}";

                success.Invoke(json);
            }
            else
            {
                // A configuration that does not parse as a dictionary fails the request.
                failure.Invoke("Incorrect config.");
            }
        }

        /// <summary>
        /// Answers the page's reload request by loading the image and pins without a bridge push
        /// and returning the serialized data through success. ReloadData handles its own load
        /// errors, so this catch only sees failures in serializing or in the callback.
        /// </summary>
        [JavascriptCallback("reload")]
        internal async void LoadTaggedImage(string a, Action<string> success, Action<string> failure)
        {
            try
            {
                await ReloadData(true, true, false);

                string serializedJson = SerializeViewData(true, true);
                success.Invoke(serializedJson);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                m_form.Form.SayError(e);
                failure.Invoke(e.Message);
            }
        }

        [JavascriptCallback("tagPositionChanged")]
        internal void TagPositionChanged(string strTagInfo, Action<string> success, Action<string> failure)
        {
            // Ignores moves that arrive while a reload is running or that lack a GUID id and a
            // target name.
            if (!m_isLoading && JsonFactory.TryParseAsDictionary(strTagInfo, out var tagInfo) && tagInfo.TryGetValue("id", out var idValue)
                && idValue is string id && Guid.TryParse(id, out var tagId) && tagInfo.TryGetValue("target", out var targetValue) && targetValue is string target)
            {
                // Pending entries are keyed by the pinned record's id, so repeated moves of one
                // pin update a single entry; after two drags, only the last position remains.
                TagConfig existingConfig = m_dirtyTags.FirstOrDefault(tag => tag.Reference.Id.Equals(tagId));
                if (existingConfig == null)
                {
                    Reference reference = new Reference(tagId, target, null);
                    DynamicEntity intersectTag = GetIntersectTag(reference);
                    existingConfig = new TagConfig(reference, intersectTag);
                    m_dirtyTags.Add(existingConfig);
                }

                // Coordinates arrive as strings and are parsed with the invariant culture,
                // matching how SerializeTagEntity writes them. If either one is missing or
                // unparsable, the position becomes null and Save then writes nulls into both
                // stored coordinates.
                if (tagInfo.TryGetValue("x", out var valueX) && valueX is string xString && decimal.TryParse(xString, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) &&
                    tagInfo.TryGetValue("y", out var valueY) && valueY is string yString && decimal.TryParse(yString, NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
                {
                    existingConfig.Position = new Position { X = x, Y = y };
                }
                else
                {
                    existingConfig.Position = null;
                }
            }
        }

        [JavascriptCallback("showDetails")]
        internal void ShowTagDetails(string strTagInfo, Action<string> success, Action<string> failure)
        {
            // Opens the pinned record's edit form, owned by this form, when its entity has an
            // editor; nothing is sent back to the page.
            if (JsonFactory.TryParseAsDictionary(strTagInfo, out var tagInfo) && tagInfo.TryGetValue("id", out var idValue) &&
                idValue is string id && Guid.TryParse(id, out var tagId) && tagInfo.TryGetValue("target", out var targetValue) &&
                targetValue is string target && tagInfo.TryGetValue("name", out var nameValue) && nameValue is string name)
            {
                Reference reference = new Reference(new Guid(id), target, name);
                if (ControllerFactory.Instance.HasEditor(reference.EntityName))
                {
                    FormManager.Instance.ShowEditDialog(reference, null, null, owner: m_form.Form);
                }
            }
        }


        [JavascriptCallback("removeTag")]
        internal async void TagRemoved(string strTagInfo, Action<string> success, Action<string> failure)
        {
            // Asks for confirmation and then deletes the record of entity target with the given
            // id, using the entity's primary key name from metadata. The page gets "true" only
            // after a successful delete; a cancel, an unknown entity or a delete error gives
            // "false".
            if (JsonFactory.TryParseAsDictionary(strTagInfo, out var tagInfo) && tagInfo.TryGetValue("id", out var idValue) &&
                idValue is string id && Guid.TryParse(id, out var tagId) && tagInfo.TryGetValue("target", out var targetValue) && targetValue is string target)
            {
                MetaEntity meta = Metadata.FindEntity(target);
                if (meta != null)
                {
                    int result = await m_form.Form.MessageBoxAsync(Localization.GetTextOrDefault("Alert.AskDeleteTag", "Do you want to delete the tag?"),
                    false, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Delete"));

                    // A positive result is taken as confirmation.
                    if (result > 0)
                    {
                        // A record holding only the primary key, marked as not new, is what gets
                        // passed to the delete.
                        DynamicEntity entity = new DynamicEntity(target) { IsOnline = Configuration.Instance.IsOnline,  IsNew = false };
                        entity.TrySetValue(meta.PrimaryKeyName, new Guid(id));
                        DynamicRepository.DeleteInstance(entity, (ex) =>
                        {
                            if (ex != null)
                            {
                                Logger.LogException(ex);
                                m_form.Form.SayError(ex);
                                success.Invoke("false");
                            }
                            else
                            {
                                success.Invoke("true");
                            }
                        }, () => m_form.Form.ShowLocalizedWait("Msg.Loading"));
                    }
                    else
                    {
                        success.Invoke("false");
                    }
                }
                else
                {
                    success.Invoke("false");
                }
            }
        }

        [JavascriptCallback("placeNewTag")]
        internal void PlaceNewTag(string strTagInfo, Action<string> success, Action<string> failure)
        {
            // Handles a pin dropped from a template, taking the template id as the entity name.
            // When operation is missing or "create", a new record opens in a new-record dialog;
            // otherwise a lookup picks an existing record.
            if (JsonFactory.TryParseAsDictionary(strTagInfo, out var tagInfo) && tagInfo.TryGetValue("template", out var templateValue)
                && templateValue is IDictionary<string, object> template && template.TryGetValue("id", out var templateIdValue) && templateIdValue is string templateId)
            {
                string entityName = templateId;

                bool isCreate = !tagInfo.TryGetValue("operation", out var operationValue) || operationValue.Equals("create");
                Position position = null;
                // Here the coordinates are parsed with the current culture.
                if (tagInfo.TryGetValue("x", out var xValue) && xValue is string xString && decimal.TryParse(xString, out var x) &&
                    tagInfo.TryGetValue("y", out var yValue) && yValue is string yString && decimal.TryParse(yString, out var y))
                {
                    position = new Position { X = x, Y = y };
                }

                if (isCreate)
                {
                    if (ControllerFactory.Instance.HasEditor(entityName))
                    {
                        DynamicEntity newEntity = DynamicRepository.GetInstance(entityName, typeof(DynamicEntity)).CreateNewInstance();
                        newEntity.IsOnline = Configuration.Instance.IsOnline;

                        Relationship rel = null;
                        TaggedImageAllowedEntity allowedEntity = m_allowedEntities.FirstOrDefault(allowedEntity => allowedEntity.Name.Equals(entityName));
                        // The new record is linked to the source record through the allowed
                        // entity's relation field, so it matches the relation filter in
                        // CreateFetch.
                        if (allowedEntity != null && !string.IsNullOrEmpty(allowedEntity.RelationField))
                        {
                            rel = new Relationship(allowedEntity.RelationField);
                            rel.Target = m_sourceEntity;
                            newEntity.TrySetValue(allowedEntity.RelationField, rel.Target);
                        }
                        // The position waits here until OnApplicationEvent sees the Created event
                        // for this id.
                        m_newTagPositions.Add(newEntity.Id, position);
                        Dictionary<string, object> args = new Dictionary<string, object>();
                        args.Add("ForceCloseAfterSave", true);
                        FormManager.Instance.ShowNewDialogAsync(entityName, this.m_form.Form, rel, args, null, newEntity, null);
                    }
                }
                else
                {
                    LookupForm.SelectEntityDialog(null, async (selectedRef) =>
                    {
                        // After a pick, the position is queued and the pins reload so the chosen
                        // record appears.
                        CacheTagPosition(position, selectedRef.Id, entityName);
                        await LoadTags();
                    }, false, entityName);
                }
            }

            // The page always receives "false" here; the pin appears later through the reload
            // paths above.
            success.Invoke("false");
        }

        /// <summary>
        /// Adds or updates the pending entry for a record id with the given position, linking the
        /// loaded link record when one exists. Calls made while a reload runs are ignored.
        /// </summary>
        private void CacheTagPosition(Position position, Guid id, string target)
        {
            if (!m_isLoading)
            {
                TagConfig existingConfig = m_dirtyTags.FirstOrDefault(dt => dt.Reference.Id.Equals(id));
                if (existingConfig == null)
                {
                    Reference reference = new Reference(id, target, null);
                    DynamicEntity intersectTag = GetIntersectTag(reference);
                    m_dirtyTags.Add(new TagConfig(reference, intersectTag) { Position = position });
                }
                else
                {
                    existingConfig.Position = position;
                }
            }
        }

        [JavascriptCallback("changeImage")]
        internal void OnChangeImage(string strJson, Action<string> success, Action<string> failure)
        {
            // Action "1" captures a photo; any other action string selects an existing one.
            if (!string.IsNullOrEmpty(strJson) && JsonFactory.TryParseAsDictionary(strJson, out var pictureInfo) && pictureInfo.TryGetValue("action", out var actionValue)
                && actionValue is string action)
            {
                ChangeImage(action.Equals("1") ? DocumentAction.CapturePhoto : DocumentAction.SelectPhoto);
            }
        }

        /// <summary>
        /// Shows one primary command: none when editing is off or the image has no parent, Lock
        /// while unlocked, and Unlock while locked.
        /// </summary>
        private void UpdateCommands()
        {
            if (!CanEdit || GetImageRelationship() == null)
            {
                PrimaryCommand = null;
            }
            else if (!ReadOnly)
            {
                PrimaryCommand = m_cmdLockTags;
            }
            else
            {
                PrimaryCommand = m_cmdUnlockTags;
            }
            OnCommandChanged();
        }

        private void UnlockTags()
        {
            ReadOnly = false;
        }

        private void LockTags()
        {
            ReadOnly = true;
        }

        /// <summary>
        /// The document service is fetched and wired once and then reused, so OnDocumentReady is
        /// subscribed a single time. Without the service, the action is ignored.
        /// </summary>
        private void ChangeImage(DocumentAction action)
        {
            if (m_docService == null)
            {
                m_docService = Platform.GetService<IDocumentService>();
                if (m_docService != null)
                {
                    m_docService.AllowMultipleFiles = false;
                    m_docService.Form = m_form.Form;

                    m_docService.DocumentReady += OnDocumentReady;
                }
            }

            if (m_docService != null)
            {
                m_docService.ExecuteAction(action);
            }
        }

        /// <summary>
        /// Reads the chosen file into memory as base64 and marks the controller dirty. The new
        /// image shows at once but is stored only by Save, which sees that it differs from
        /// m_originalImageB64.
        /// </summary>
        private void OnDocumentReady(object sender, DocumentReadyEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.FilePath))
            {
                using (Stream fileStream = Configuration.Instance.OpenFile(e.FilePath, FileMode.Open))
                {
                    var bitmap = new byte[fileStream.Length];
                    fileStream.Read(bitmap, 0, bitmap.Length);

                    m_imageB64 = Convert.ToBase64String(bitmap);

                    IsDirty = true;
                    ReloadView(true, false);
                    UpdateCommands();
                }
            }
        }

        /// <summary>
        /// The image hangs off the form's record unless imageRelatedTo names a field the record
        /// holds. In that case the field's value is used, and a value that is not a reference gives
        /// null, which LoadImage and UpdateCommands treat as having no parent.
        /// </summary>
        private IReference GetImageRelationship()
        {
            IReference imageRelationship = Entity;
            if (!string.IsNullOrEmpty(m_imageRelationField) && Entity != null && Entity.TryGetValue(m_imageRelationField, out var value))
            {
                imageRelationship = value as IReference;
            }
            return imageRelationship;
        }

        /// <summary>
        /// Saves the attachment only when the image differs from the last loaded or saved one, then
        /// runs continueWith; an unchanged image goes straight to continueWith.
        /// </summary>
        private void UpdateImageEntity(string path, Action continueWith)
        {
            if (m_originalImageB64 != m_imageB64)
            {
                Relationship rel = new Relationship(m_attModel.ParentPropertyName);
                IReference imageRelationship = GetImageRelationship();
                if (imageRelationship != null)
                {
                    rel.Target = imageRelationship;
                }
                // An empty image writes no new content, but the attachment record is still saved.
                if (!string.IsNullOrEmpty(m_imageB64))
                {
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(m_imageB64)))
                    {
                        DocumentController.SaveDocumentBody(m_imageEntity, ms, m_imageName, false, rel);
                    }
                }
                DynamicRepository.SaveInstance(m_imageEntity, (ex) =>
                {
                    if (ex != null)
                    {
                        m_form.Form.SayError(ex);
                        return;
                    }
                    // The baseline is updated and the continuation runs only after the image was
                    // saved, so a failed image save stays pending for the next save.
                    m_originalImageB64 = m_imageB64;
                    continueWith?.Invoke();
                }, () => m_form.Form.ShowLocalizedWait("Msg.Loading"));
            }
            else
            {
                continueWith?.Invoke();
            }
        }

        /// <summary>
        /// Decides whether a changed record can affect the pins. Link records always do; in
        /// FormEntity mode only the form's record does; otherwise, records of an entity whose
        /// option is selected in the entity filter do.
        /// </summary>
        private bool IsEntityFromList(IReference entity)
        {
            if (entity != null)
            {
                if (entity.EntityName == m_tagEntityConfig.Name)
                {
                    return true;
                }

                if (this.m_contentMode == TagImageContentMode.FormEntity)
                {
                    return entity.Equals(this.Entity);
                }
                else if (m_filterGroup != null)
                {
                    m_filterGroup.TryGetValue("entity", out var filterItem);
                    if (filterItem != null)
                    {
                        return filterItem.SelectedItems.Select(x => filterItem.Values[x].Value).Any(selected =>
                        {
                            return selected is IDynamicEntityList fetch && entity.EntityName == fetch.EntityName;
                        });
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reacts to record changes while the page is up. A created record with a waiting position
        /// becomes a pending pin, a change to the current attachment reloads the image, and a
        /// change to a pinned kind of record reloads the pins.
        /// </summary>
        public async override void OnApplicationEvent(ApplicationEvent e)
        {
            base.OnApplicationEvent(e);

            if (e.Kind == ApplicationEventKind.EntityModified && _bridge != null)
            {
                var args = (EntityModifiedEventArgs)e.Arguments;

                // The waiting position moves to m_dirtyTags and is removed here, so a later event
                // for the same id adds nothing.
                if (args.Operation == EntityOperation.Created && m_newTagPositions.TryGetValue(args.Entity.Id, out var position))
                {
                    this.CacheTagPosition(position, args.Entity.Id, args.Entity.EntityName);
                    m_newTagPositions.Remove(args.Entity.Id);
                }

                if (args.EntityName == m_imageEntityName)
                {
                    if (m_imageEntity != null && m_imageEntity.Equals(args.Entity))
                    {
                        await ReloadData(true, false, true);
                    }
                }
                else if (IsEntityFromList(args.Entity))
                {
                    await ReloadData(false, true, true);
                }
            }
        }

        /// <summary>
        /// Runs outside ReloadData, so LoadTagList pushes each loaded list to the page as it
        /// arrives.
        /// </summary>
        private async void ViewFilterChanged(object sender, FilterChangedEventArgs e)
        {
            SetCaptionFromFilter();
            await this.LoadTags();
        }

        /// <summary>
        /// The effective lock state is locked when the user locked the pins or when the form does
        /// not allow editing.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return m_isReadOnly || !CanEdit;
            }
            set
            {
                // Only a change of the user lock updates the page and the command; changing
                // CanEdit alone does not pass through here.
                if (m_isReadOnly != value)
                {
                    m_isReadOnly = value;
                    this.UpdateReadOnly();
                    this.UpdateCommands();
                }
            }
        }

        /// <summary>
        /// Tells the page the current lock state. It is skipped while loading, since getConfig
        /// hands the page its readOnly value.
        /// </summary>
        private void UpdateReadOnly()
        {
            if (_bridge != null && !m_isLoading)
            {
                _bridge.InvokeScript("setReadOnly(" + (ReadOnly ? "true" : "false") + ")");
            }
        }

        public override bool IsVisible
        {
            get { return View.IsVisible; }
            set { View.IsVisible = value; }
        }

        public override void OnEntityStateChanged(bool canEdit)
        {
            // The view is hidden when there is no record or the record is still new.
            IsVisible = Entity != null && !Entity.IsNew;
            CanEdit = canEdit;
            UpdateReadOnly();
        }

        /// <summary>
        /// Returns default(T) when the key is missing or its value is not a T, for example 0 for
        /// int.
        /// </summary>
        public static T GetDictValue<T>(string key, IDictionary<string, object> options)
        {
            if (options.TryGetValue(key, out var text) && text is T value)
            {
                return value;
            }
            return default(T);
        }

        /// <summary>
        /// Accepts a real bool or the exact text "true"; "True", "1" or a missing key all give
        /// false.
        /// </summary>
        public static bool GetDictBool(string key, IDictionary<string, object> options)
        {
            if (options.TryGetValue(key, out var item))
            {
                if (item is bool boolean)
                {
                    return boolean;
                }
                else if (item is string text)
                {
                    return text == "true";
                }

            }
            return false;
        }

        /// <summary>
        /// Set by OnEntityStateChanged from the form's edit state, and read by ReadOnly and
        /// UpdateCommands.
        /// </summary>
        public bool CanEdit { get; set; }

        /// <summary>
        /// Positions of pins placed for records still being created, keyed by the new record's id.
        /// </summary>
        private Dictionary<Guid, Position> m_newTagPositions;
        private bool m_isReadOnly;

        /// <summary>
        /// When set, the pinned records come from this list's query and filter group instead of the
        /// configured allowed entities.
        /// </summary>
        public DynamicEntityList PairedList;

        private DynamicEntity m_sourceEntity;

        /// <summary>
        /// The current image as base64, compared with the loaded or last saved copy in
        /// m_originalImageB64 to detect a change.
        /// </summary>
        private string m_imageB64;
        private string m_originalImageB64;
        /// <summary>
        /// The stored attachment record, null until one is found by LoadImage or created by Save.
        /// </summary>
        private DynamicEntity m_imageEntity;

        /// <summary>
        /// Records shown as pins, with no two equal by Equals.
        /// </summary>
        private List<DynamicEntity> m_loadedEntities;
        /// <summary>
        /// Link records of the tag entity that tie pinned records to the current attachment.
        /// </summary>
        private List<DynamicEntity> m_loadedTags;
        private bool m_isLoading;
        /// <summary>
        /// Pending positions by pinned record id, written by Save and cleared when IsDirty is set
        /// to false.
        /// </summary>
        private List<TagConfig> m_dirtyTags;

        private TagImageContentMode m_contentMode;
        /// <summary>
        /// Cached settings built by the first successful getConfig call, without the closing brace.
        /// </summary>
        private string m_viewConfig;
        private string m_configuration;

        private string m_imageName;
        private string m_imageEntityName;
        private string m_imageRelationField;
        private List<TaggedImageAllowedEntity> m_allowedEntities;
        private TagEntityConfig m_tagEntityConfig;

        private AttachmentModel m_attModel;
        private BaseEntityForm m_form;

        FilterGroup m_filterGroup;
        IDocumentService m_docService;

        private ICommand m_cmdLockTags;
        private ICommand m_cmdUnlockTags;
    }
}
