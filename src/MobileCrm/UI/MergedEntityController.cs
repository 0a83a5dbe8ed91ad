/*
 * Presents a lookup over one or several entity types in one list view. With one entity, and
 * neither an e-mail lookup nor a forced merge, Reload hands the view to that entity's cached list
 * controller. Otherwise LoadData asks each enabled entity's controller for a data source and
 * rewrites every fetch so it carries its MergedView in Fetch.Tag, adds that entity's row templates
 * and sorts on one string field plus the primary key. The sorted sequences are merged by
 * UnionEnumerable and paged in by a LookupListSource. E-mail lookups add address-book and
 * external-contact sources and split rows into one per address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.Hub;
using Renvaren.UI;
using Renvaren.Data;
using MobileCrm.UI.AddressBook;

namespace MobileCrm.UI
{
    public abstract class MergedEntityController
    {
        protected bool m_isEmailLookup;
        protected bool m_forceMerged;
        /// <summary>
        /// Tracks whether RegisterEvents has subscribed, so repeated calls with the same flag do
        /// nothing.
        /// </summary>
        bool m_eventsRegistered;

        /// <summary>
        /// Entity names allowed by AllowedViews, computed once by Entities and reused afterwards.
        /// </summary>
        protected IList<string> m_lookupEntities;

        /// <summary>
        /// Binding list shown in merged mode; replaced by each LoadData and unregistered by
        /// ClearData.
        /// </summary>
        LookupListSource m_dataSource;
        /// <summary>
        /// Controller for the single-entity path; kept across reloads until ClearCachedController.
        /// </summary>
        BaseEntityList m_listController;

        protected abstract IList<string> Targets { get; }

        protected abstract string AllowedViews { get; }

        protected virtual Relationship LookupSource { get; set; }

        protected virtual ViewMode ViewMode { get { return ViewMode.Lookup; } }

        /// <summary>
        /// Parsed by LoadExternalContactTemplate; its one row serves every external contact,
        /// whatever its source.
        /// </summary>
        const string ExternalContactTemplates =
@"T;;240;40
S;NameLabel;0;primary;8;2;202;24;13
S;ExternalIcon;0;r_primary;202;2;30;24;9
S;EmailLabel;0;gray;8;26;232;11;5
";
        protected void Reload(IListView listView, bool load, string filterText = null)
        {
            IList<string> entities = Entities;
            // Only this case uses the entity's own controller and view; every other case goes
            // through the merged path below.
            if (entities.Count == 1 && !m_isEmailLookup && !m_forceMerged)
            {
                if (load)
                {
                    // Created once, and AllowedViews is applied only at creation, so later changes
                    // need ClearCachedController.
                    if (m_listController == null)
                    {
                        m_listController = ControllerFactory.Instance.GetListController(entities[0]);
                        m_listController.SetupAllowedViews(AllowedViews);
                    }
                    m_listController.LookupSource = LookupSource;
                    m_listController.HasSearchButtons = false;
                    m_listController.AllowSearch = false;
                    m_listController.SetView(ViewMode, (IFilterListView)listView);
                    m_listController.Reload();
                    listView.RowClick += OnRowClick;
                }
                else if (m_listController != null)
                {
                    // Unloading detaches the controller from the view and marks it unloaded.
                    m_listController.LookupSource = null;
                    m_listController.IsLoaded = false;
                    m_listController.SetView(ViewMode, null);
                    listView.RowClick -= OnRowClick;
                }
            }
            else
            {
                // On load the selector and handlers are attached before data is assigned; on
                // unload they are detached before the data is cleared.
                RegisterEvents(listView, load);
                if (load)
                    LoadData(listView, filterText);
                else
                    ClearData(listView);
            }
        }

        protected virtual void OnRowClick(object sender, EventArgs e)
        {
        }

        private int TemplateSelector(object sender, object obj, bool isSelected, IList<ListViewCell> cellStyles)
        {
            var entity = obj as DynamicEntity;
            if (entity != null)
            {
                // Every fetch built by LoadData or InitExternalContacts is tagged with its
                // MergedView, so the record finds its template offset here.
                var mergedView = (MergedView) entity.Repository.Fetch.Tag;
                int i = mergedView.TemplateIndex;
                // A view's own controller adds its workflow offset; external contacts have no
                // controller, so selected rows use the next index, e.g. 4 becomes 5.
                if (mergedView.Controller != null)
                    i += mergedView.Controller.SelectTemplateWorkflow(sender, entity, isSelected, cellStyles);
                else if (isSelected)
                    i++;
                return i;
            }
            // Rows that are not entities are expected to supply their own normal and selected
            // template indexes.
            var item = (IItemWithTemplate)obj;
            return isSelected ? item.SelectedTemplateIndex : item.TemplateIndex;
        }

        private void RegisterEvents(IListView listView, bool register)
        {
            if (m_eventsRegistered != register)
            {
                m_eventsRegistered = register;
                if (register)
                {
                    listView.TemplateSelector = TemplateSelector;
                    listView.MoreDataNeeded += listView_MoreDataNeeded;
                    listView.RowClick += OnRowClick;
                }
                else
                {
                    listView.TemplateSelector = null;
                    listView.MoreDataNeeded -= listView_MoreDataNeeded;
                    listView.RowClick -= OnRowClick;
                }
            }
        }

        void listView_MoreDataNeeded(object sender, EventArgs e)
        {
            // Each request reads the next chunk of up to 20 records into the current source.
            if (m_dataSource != null)
                m_dataSource.LoadMore();
        }

        protected IList<string> Entities
        {
            get
            {
                IList<string> names = Targets;
                // Only a target list with more than one entry is narrowed; null, empty or single
                // lists come back unchanged.
                if (names != null && names.Count > 1)
                {
                    if (m_lookupEntities != null)
                        names = m_lookupEntities;
                    else if (!string.IsNullOrEmpty(AllowedViews))
                    {
                        Dictionary<string, string> allowed;
                        BaseEntityList.SetupAllowedEntities(AllowedViews, out allowed);
                        // When SetupAllowedEntities gives no map, the full target list is cached
                        // instead.
                        m_lookupEntities = allowed != null ? allowed.Keys.ToList() : names;
                        names = m_lookupEntities;
                    }
                }
                return names;
            }
        }

        protected void OnFilterChanged(IListView listView, string filterText)
        {
            // The single-entity controller filters itself; the merged path rebuilds every source
            // with the new text.
            if (m_listController != null)
            {
                ((IFilterListView)listView).SetFilterText(filterText, false);
                m_listController.OnFilterChanged(listView, new FilterChangedEventArgs(FilterChangeKind.TextChanged));
            }
            else
                LoadData(listView, filterText);
        }

        private void LoadData(IListView listView, string filterText)
        {
            // ClearData also drops the address-book list, so each load queries the device contacts
            // again.
            ClearData(listView);
            listView.ClearTemplates();
            InitializeTemplates(listView);

            if (LookupSource != null)
            {
                var meta = LookupSource.Target;
            }

            List<IEnumerable<DynamicEntity>> list = new List<IEnumerable<DynamicEntity>>();
            var sortProps = new Dictionary<string, string>();
            bool? desc = null;

            // Entities that are disabled in metadata get no view and are left out of the merge.
            foreach (var entityName in Entities)
            {
                var view = GetEntityView(entityName);
                if (view != null)
                {
                    var eView = (BaseEntityList) view.Controller;
                    // The callback adjusts the fetch that the controller builds for this entity.
                    eView.CustomizeFetch = (l, f) =>
                        {
                            f.ApplySearchText(filterText);
                            // The tag is how TemplateSelector and LookupListSource find this
                            // entity's MergedView from each record.
                            f.Tag = view;
                            AddTemplate(listView, view, f);

                            var orders = f.Entity.Orders;
                            var meta = f.Entity.Meta;
                            // The sort key is the first order attribute only when it is a string
                            // field, otherwise the primary field; e.g. an order on a date falls
                            // back to the primary field and its direction is ignored.
                            var sortProp = meta.PrimaryField;
                            bool reverse = false;
                            if (orders != null && orders.Count > 0)
                            {
                                var prop = meta[orders[0].Attribute];
                                if (prop != null && prop.NativeType == typeof(string))
                                {
                                    sortProp = meta[orders[0].Attribute];
                                    reverse = orders[0].IsDescending;
                                }
                            }
                            // Existing orders are cleared so only the merge keys below decide the
                            // order.
                            f.Entity.Orders = null;
                            if (sortProp != null)
                            {
                                sortProps[entityName] = sortProp.Name;
                                // The first entity to reach this point fixes the direction for all
                                // of them; e.g. if it sorts descending on a string field, every
                                // later entity sorts descending too.
                                if (desc == null)
                                    desc = reverse;
                                f.Entity.OrderBy(sortProp.Name, desc.Value);
                            }
                            // Ascending primary key breaks ties between records with equal sort
                            // values.
                            f.Entity.OrderBy(meta.PrimaryKeyName, false);
                        };
                    var source = (IEnumerable<DynamicEntity>)eView.LoadDataSource();
                    list.Add(source);
                }
            }
              
            // External sources and their sort keys join the list before the merge is built.
            if (m_isEmailLookup)
                InitExternalContacts(listView, list, sortProps, filterText);

            // HubComparer gets each entity's sort property; a direction never set counts as
            // ascending.
            var src = new UnionEnumerable<DynamicEntity>(list, new HubComparer<DynamicEntity>(sortProps, desc == true), null);
            if (m_dataSource != null)
                m_dataSource.Unregister();

            m_dataSource = CreateLookupListSource(src);
            m_dataSource.LoadingIndicator = listView.LoadingIndicator;
            // The first chunk is read before the list view is given the source.
            m_dataSource.LoadMore();
            listView.DataSource = m_dataSource;
        }

        /// <summary>
        /// Adds templates that come before the entities' own (none here).
        /// </summary>
        protected virtual void InitializeTemplates(IListView listView)
        {
        }

        protected virtual LookupListSource CreateLookupListSource(IEnumerable source)
        {
            return new LookupListSource(source, m_isEmailLookup);
        }

        private void AddTemplate(IListView listView, MergedView view, Fetch fetch)
        {
            var styles = ControllerFactory.Instance.ListStyles;
            var templates = view.Controller.RowTemplates;
            var attributes = fetch.Entity.Attributes;
            var meta = fetch.Entity.Meta;
            // Reset so the first template added below becomes the view's base index.
            view.TemplateIndex = -1;
            foreach (var info in templates)
            {
                // In e-mail lookups, the first cell bound by attribute index to an e-mail field is
                // rebound to "Email". This also marks the view as one whose records split into
                // per-address rows.
                if (m_isEmailLookup && attributes != null)
                {
                    foreach (var cell in info.CellTemplates)
                    {
                        int attributeIndex;
                        if (cell.Kind == ListCellKind.Property && !cell.Constant && int.TryParse(cell.DataMember, out attributeIndex))
                        {
                            // Indexes above 1000 are reduced by 1000 before the range check; an
                            // index still out of range leaves the cell unchanged.
                            if (attributeIndex > 1000)
                                attributeIndex -= 1000;
                            if (attributeIndex >= 0 && attributeIndex < attributes.Count)
                            {
                                var prop = meta[attributes[attributeIndex].Name];
                                if (prop != null && prop.Format == CrmDisplayFormat.EmailAddress)
                                {
                                    cell.DataMember = "Email";
                                    view.HasContactInfo = true;
                                    // Only the current template's cell loop stops here; later
                                    // templates are still checked.
                                    break;
                                }
                            }
                        }
                    }
                }

                int idx = ListTemplateManager.AddTemplate(listView, styles, info);
                // The selected variant is added against the same base index.
                ListTemplateManager.AddSelectedTemplate(listView, styles, info, idx);
                if (view.TemplateIndex < 0)
                    view.TemplateIndex = idx;
            }
        }

        private void ClearData(IListView listView)
        {
            listView.DataSource = null;
            // The address-book list is rebuilt on the next e-mail load.
            m_addressBookSource = null;
            if (m_dataSource != null)
            {
                m_dataSource.Unregister();
                m_dataSource = null;
            }
        }

        #region External contacts
        public class LookupListSource : DelayLoadedBindingList
        {
            bool m_isEmailLookup;

            public LookupListSource(IEnumerable source, bool isEmailLookup = false)
                : base(source)
            {
                m_isEmailLookup = isEmailLookup;
            }

            /// <summary>
            /// When the view has contact info, each non-empty e-mail property of the record becomes
            /// its own row and the entity itself is not added; a record with no address adds
            /// nothing.
            /// </summary>
            protected override void AddItem(object item)
            {
                var entity = (DynamicEntity)item;
                var view = (MergedView) entity.Repository.Fetch.Tag;
                if (m_isEmailLookup && view.HasContactInfo)
                {
                    var props = entity.Repository.Properties;
                    for (int i = 0; i < props.Count; i++)
                    {
                        if (props[i].MetaProperty.Format == CrmDisplayFormat.EmailAddress)
                        {
                            string val = entity.GetPropertyValue(i) as string;
                            if (!string.IsNullOrEmpty(val))
                                Add(new PartyLookupListItem(entity, val));
                        }
                    }
                }
                else
                    base.AddItem(entity);
            }
        }

        /// <summary>
        /// Per-entity state shared through Fetch.Tag: the list controller (null for external
        /// contacts), the base template index, and whether rows split by e-mail.
        /// </summary>
        private class MergedView
        {
            public IDynamicEntityList Controller;
            public int TemplateIndex;
            public bool HasContactInfo;
        }

        private void InitExternalContacts(IListView listView, List<IEnumerable<DynamicEntity>> list, Dictionary<string, string> sortProps, string filterText)
        {
            MetaEntity extContactMeta = Metadata.TryGetEntity("renvaren_contact");
            var addressBookService = ContactHelper.GetService();
            // Runs when either the address book or the external-contact entity is available; both
            // sources then share one template, one repository and one MergedView.
            if (addressBookService != null || extContactMeta != null)
            {
                var rowInfo = LoadExternalContactTemplate();

                var styles = ControllerFactory.Instance.ListStyles;
                int idx = ListTemplateManager.AddTemplate(listView, styles, rowInfo);
                ListTemplateManager.AddSelectedTemplate(listView, styles, rowInfo, idx);

                var view = new MergedView();
                view.TemplateIndex = idx;

                var repo = ExternalContact.CreateRepository();
                // Both external sources are merged by the repository's primary field.
                sortProps[repo.EntityName] = repo.MetaEntity.PrimaryFieldName;
                // Contacts are created with this repository, so the tag lets TemplateSelector find
                // the shared view.
                repo.Fetch.Tag = view;

                if (addressBookService != null)
                    list.Add(GetAddressBookSource(addressBookService, repo, filterText));

                if (extContactMeta != null)
                    list.Add(GetExternalContacts(extContactMeta, repo, filterText));
            }
        }

        public static ListTemplateManager.RowInfo LoadExternalContactTemplate()
        {
            ControllerFactory.Instance.AddDefaultListStyle("r_primary", unchecked((int)0xff000000), 0, 12, ContentAlignment.MiddleLeft, ContentAlignment.TopLeft);

            var tmps = new List<ListTemplateManager.RowInfo>();
            using (var sr = new StringReader(ExternalContactTemplates))
                ListTemplateManager.Deserialize(tmps, sr, false);
            return tmps[0];
        }

        List<DynamicEntity> m_addressBookSource;

        IEnumerable<DynamicEntity> GetAddressBookSource(IAddressBookService service, DynamicRepository repo, string filterText)
        {
            if (m_addressBookSource == null)
            {
                m_addressBookSource = new List<DynamicEntity>(200);
                var contacts = service.QueryContacts(AddressBookRecordPropertyType.EmailType);
                foreach (var record in contacts)
                {
                    // A contact with no name takes its first non-empty address as the name, which
                    // then also labels its later addresses.
                    string name = Metadata.MakeFullName(record.LastName, record.FirstName, record.MiddleName);
                    foreach (var kvp in record.PropertyList)
                    {
                        var type = kvp.Key;
                        if ((type & AddressBookRecordPropertyType.TypeMask) == AddressBookRecordPropertyType.EmailType)
                        {
                            var value = kvp.Value;
                            if (!string.IsNullOrEmpty(value))
                            {
                                if (string.IsNullOrEmpty(name))
                                    name = value;
                                string typeName = type.ToString().Substring(5);
                                // Each non-empty e-mail value becomes its own ExternalContact,
                                // with an id of "ABS:" followed by the record id.
                                var contact = new ExternalContact(repo, name, value, typeName, "ABS:" + record.RecordId);
                                m_addressBookSource.Add(contact);
                            }
                        }
                    }
                }
                // Sorted by name, case-insensitively in the current culture, before being
                // returned.
                m_addressBookSource.Sort((a, b) => string.Compare(a.PrimaryName, b.PrimaryName, StringComparison.CurrentCultureIgnoreCase));
            }
            // Without filter text the whole sorted list is returned; otherwise it is filtered
            // lazily as it is enumerated.
            return string.IsNullOrEmpty(filterText) ? m_addressBookSource : GetFilteredAddressBookSource(filterText);
        }

        IEnumerable<DynamicEntity> GetFilteredAddressBookSource(string filterText)
        {
            foreach (ExternalContact item in m_addressBookSource)
            {
                // A contact matches when its name contains the text anywhere, or its e-mail has
                // the text at the start or just after an @ or a dot.
                if (item.PrimaryName.IndexOf(filterText, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    var separators = new[] { '@', '.' };
                    if (!IsMatch(item.Email, filterText, separators))
                        continue;
                }
                yield return item;
            }
        }

        private IEnumerable<DynamicEntity> GetExternalContacts(MetaEntity meta, DynamicRepository externalRepo, string filterText)
        {
            var fetch = new Fetch(meta);
            fetch.Entity.AddAttributes();
            var filter = fetch.Entity.Filter;
            // Conditions are or-ed: a record matches if either name starts with the text or any
            // e-mail-like field contains it; with no text, no condition is added.
            filter.Operator = "or";
            if (!string.IsNullOrEmpty(filterText))
            {
              filter.StartsWith("firstname", filterText);
              filter.StartsWith("lastname", filterText);
              foreach (var prop in meta.Properties)
              {
                if (prop.Format == CrmDisplayFormat.EmailAddress || prop.Name.IndexOf("email") >= 0)
                  filter.Contains(prop.Name, filterText);
              }
            }

            var repo = new DynamicRepository(fetch);
            // The loaded sequence is wrapped so each record yields one contact per matching
            // address.
            var src = repo.LoadSequence<DynamicEntity>(false);

            return new ExternalContactEnumerable(src, externalRepo, filterText);
        }

        private class ExternalContactEnumerable : AsyncWrappedEnumerable<DynamicEntity>
        {
            private DynamicRepository _repo;
            private string _filterText;

            public ExternalContactEnumerable(IEnumerable<DynamicEntity> src, DynamicRepository externalRepo, string filterText) : base(src)
            {
                _repo = externalRepo;
                _filterText = filterText;
            }

            /// <summary>
            /// A null from the source means no record is ready yet. It is passed through so
            /// DelayLoadedBindingList shows its loading row. Unless the first or last name starts
            /// with the filter, each e-mail field is checked against the filter again, so only
            /// addresses containing the text are produced.
            /// </summary>
            public override IEnumerator<DynamicEntity> GetEnumerator()
            {
                string[] nameArr = { "fullname", "lastname", "firstname", "companyname" };
                foreach (var src in m_internal)
                {
                    if (src == null)
                    {
                        yield return null;
                        continue;
                    }

                    string name = null;
                    // The display name is the first non-empty of full name, last name, first name
                    // and company name; failing all of these, the e-mail itself is used.
                    foreach (var field in nameArr)
                    {
                        name = src.TryGetValue<string>(field);
                        if (!string.IsNullOrEmpty(name))
                            break;
                    }

                    bool nameMatch = !string.IsNullOrEmpty(_filterText) && new[] { "firstname", "lastname" }.Any(f => (src.TryGetValue<string>(f) ?? "").StartsWith(_filterText, StringComparison.CurrentCultureIgnoreCase));

                    foreach (var prop in src.Meta.Properties)
                    {
                        if (prop.Format == CrmDisplayFormat.EmailAddress || prop.Name.IndexOf("email") >= 0)
                        {
                            var email = src.TryGetValue<string>(prop.Name);
                            if (string.IsNullOrEmpty(email))
                                continue;

                            if (!nameMatch && !string.IsNullOrEmpty(_filterText) && email.IndexOf(_filterText, StringComparison.CurrentCultureIgnoreCase) < 0)
                                continue;

                            string n2;
                            if (string.IsNullOrEmpty(name))
                                n2 = email;
                            else
                                n2 = name;
                            // The address label is the localized caption of the field, looked up
                            // first for the external-contact entity and then for contact.
                            string t2 = Localization.GetTextOrDefault("renvaren_contact." + prop.Name, null);
                            if (string.IsNullOrEmpty(t2))
                                t2 = Localization.GetTextOrDefault("contact." + prop.Name, null);

                            var contact = new ExternalContact(_repo, n2, email, t2, "EXT:" + src.Id);
                            contact.SourceType = src.TryGetValue<int?>("renvaren_source");
                            yield return contact;
                        }
                    }
                    name = null;
                }

                // Signals the wrapper once the source is exhausted, after the last contact has
                // been yielded.
                OnQueryCompleted();
            }
        }

        /// <summary>
        /// Compares the pattern at position 0 and right after each separator, case-insensitively;
        /// e.g. for "ab.cd@ef", "cd" and "ef" match but "bc" does not.
        /// </summary>
        private static bool IsMatch(string text, string pattern, char[] separators)
        {
            int ind = 0;
            for (;;)
            {
                if (string.Compare(text, ind, pattern, 0, pattern.Length, StringComparison.CurrentCultureIgnoreCase) == 0)
                    return true;
                if ((ind = text.IndexOfAny(separators, ind)) < 0)
                    return false;
                // Stepping past the separator starts the next comparison and moves the search on,
                // so the loop reaches an end.
                ind++;
            }
        }
        #endregion External contacts

        public void ClearCachedController()
        {
            // The next single-entity Reload creates a new controller and applies AllowedViews
            // again.
            m_listController = null;
        }

        MergedView GetEntityView(string entityName)
        {
            // Returns null for disabled entities, which LoadData skips.
            if (!Metadata.IsEntityEnabled(entityName))
                return null;
            var view = (IDynamicEntityList)ControllerFactory.Instance.GetListController(entityName);
            BaseEntityList baseView = (BaseEntityList)view;
            baseView.LookupSource = LookupSource;
            baseView.SetupAllowedViews(AllowedViews);

            // Each controller gets the lookup source and allowed views before its configuration is
            // loaded for ViewMode.
            view.LoadConfiguration(ViewMode);
            return new MergedView { Controller = view };
        }
    }
}
