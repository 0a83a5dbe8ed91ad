/*
 * Lets the user resolve a sync conflict between the server copy and the offline copy of one
 * record, then saves the result and rewrites the record's pending change log. Resolve loads the
 * server copy, then the local one, and opens this form modally only when both loads succeed.
 * Initialize reads the merge rules and turns each entity property into a MergePropertyOptions
 * entry. It then fills a detail view with two-entry combo rows grouped by display mode, plus a
 * master row that switches every enabled row at once. Save applies the picks to the local entity
 * and, in one transaction, saves it and updates or deletes its rs_changelog row.
 */
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.Data;
using Renvaren.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MobileCrm.Controllers
{
    public class SyncConflictMergeForm : FormController
    {
        /// <summary>
        /// Built in InitializeStyles from clones of the default item style, so they exist only once
        /// Initialize has run.
        /// </summary>
        internal IDetailViewItemStyle separatorStyle;
        internal IDetailViewItemStyle radioButtonStyle;
        /// <summary>
        /// Editable rows go to the user-selection section, ReadOnly rows to the automatically
        /// resolved one and SystemField rows to the system section. Hidden rows are not shown, and
        /// Save applies their UseServerValue directly.
        /// </summary>
        enum DisplayMode { Editable, ReadOnly, Hidden, SystemField };
        /// <summary>
        /// A struct, so each entry is copied on assignment and when passed to AddTableRow. The list
        /// built by PreparePropertyOptions is the one Save reads.
        /// </summary>
        struct MergePropertyOptions
        {
            public string PropertyName;
            public string DisplayName;
            public bool UseServerValue;
            public DisplayMode DisplayMode;
            public bool ChangedLocally;
            public string LocalValue;
            public string ServerValue;
        }
        /// <summary>
        /// Matched against property names case-sensitively, while SystemFields below is matched
        /// ignoring case.
        /// </summary>
        private static string[] ExcludeFields = new string[] { "createdby", "createdbyid" };        // skip these fields when comparing the records 
        private static string[] SystemFields = new string[]                                                                                         // list of system fields that are shown read-only in merge form
        { "ownerid", "modifiedby", "modifiedon", "lastmodifiedbyid", "ownerid2" };

        /// <summary>
        /// Set when the master row changes. It is cleared on the next change to any other row,
        /// which also blanks the master row.
        /// </summary>
        private bool isMasterSelected = false;
        private const string SelectMasterItemName = "selectMaster";
        private Action m_completed;
        private List<MetaProperty> m_changedProps;
        private DynamicEntity m_srvEntity;
        private DynamicEntity m_localEntity;
        private MetaEntity m_meta;
        private Configuration m_config;
        private IDatabase m_db;

        private IDetailView m_dv;

        /// <summary>
        /// Loads the server copy first (the true flag) and only then the offline copy (false), each
        /// under a loading wait on the parent. An error or a missing record on either side is
        /// reported on the parent, and no form opens. completed is only handed to the form and runs
        /// from Save.
        /// </summary>
        public static void Resolve(Renvaren.Data.IDatabase db, Guid id, string entityName, Renvaren.UI.IForm parent, Action completed)
        {
            DynamicRepository.LoadInstanceById(true, entityName, null, id, (entity, ex) =>
            {
                if (ex != null)
                {
                    parent.SayError(ex);
                }
                else if (entity == null)
                {
                    parent.SayText("Entity Not Found on the Server!");
                }
                else
                {
                    DynamicRepository.LoadInstanceById(false, entityName, null, id, (entityLocal, ex2) =>
                    {
                        if (ex2 != null)
                        {
                            parent.SayError(ex2);
                        }
                        else if (entityLocal == null)
                        {
                            parent.SayText("Entity Not Found in the Offline database!");
                        }
                        else
                        {
                            new SyncConflictMergeForm(entity, entityLocal, db, Configuration.Instance, completed).ShowModal(parent);
                        }
                    }, () => parent.ShowLocalizedWait("Msg.Loading"));
                }
            }, () => parent.ShowLocalizedWait("Msg.Loading"));
        }

        /// <summary>
        /// Reads the offline-changed properties from the database right away. The view itself is
        /// built later, in Initialize.
        /// </summary>
        private SyncConflictMergeForm(DynamicEntity srvEntity, DynamicEntity localEntity, IDatabase db, Configuration config, Action completed)
        {
            this.m_meta = localEntity.Meta;
            this.m_srvEntity = srvEntity;
            this.m_localEntity = localEntity;
            // properties changed offline
            m_changedProps = GetChangedProperties(db, localEntity);
            // load the merge config to change the form appearance
            this.m_config = config;
            this.m_db = db;
            this.m_completed = completed;
            DisposeOnClose = true;
        }

        private void InitializeStyles()
        {
            separatorStyle = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
            separatorStyle.Name = "separatorStyle";
            separatorStyle.LabelPosition = LabelPosition.Top;
            separatorStyle.LabelHorizontalAlignment = ContentAlignment.Start;

            radioButtonStyle = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
            radioButtonStyle.Name = "radioButtonStyle";
            radioButtonStyle.RadioButtonMaxCount = 3;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Styles must exist before CreateTable adds rows with them. MergeConfig comes after
            // base.Initialize because it may show a dialog on this form's Form.
            InitializeStyles();
            // set title 
            this.Form.Caption = m_localEntity.PrimaryName + " (" + m_localEntity.Id.ToString() + ")";
            this.Form.IsWideModal = true;
            var mergeConfig = new MergeConfig(m_meta.Name, this, m_config);
            var propertyOptions = PreparePropertyOptions(mergeConfig);
            CreateTable(propertyOptions);
            // The command captures the same list that CreateTable sorted in place, and Save finds
            // each row by PropertyName, so the order does not matter.
            Form.PrimaryCommand = Command.Create(this, "Save", f => f.Save(propertyOptions));
        }

        /// <summary>
        /// Derives the preselected side and the section for each property. Without a rule, a
        /// property changed offline preselects the local value and an unchanged one the server
        /// value; rule 1 forces server and rule 2 forces device. Later checks override earlier
        /// ones, so Hidden, from the rule or from a missing read right, wins over everything.
        /// </summary>
        private List<MergePropertyOptions> PreparePropertyOptions(MergeConfig mergeConfig)
        {
            var propertiesOptionsList = new List<MergePropertyOptions>();
            foreach (var prop in m_meta.Properties)
            {
                var propConfig = mergeConfig.GetPropertyConfig(prop.Name);
                // prepare property options
                var propOptions = new MergePropertyOptions()
                {
                    PropertyName = prop.Name,
                    DisplayName = Localization.Get(m_meta.Name, prop.Name),
                    ChangedLocally = m_changedProps.Contains(prop),
                    ServerValue = PrepareValue(prop.Name, m_srvEntity),
                    LocalValue = PrepareValue(prop.Name, m_localEntity)
                };
                if (propConfig.Strategy != 0) // not manual
                {
                    // automatic resolve uses the setting from merge config (2 = device wins)
                    propOptions.UseServerValue = !(propConfig.Strategy == 2);
                }
                else
                {
                    // user select server value only if value is not changed locally 
                    propOptions.UseServerValue = !m_changedProps.Contains(prop);
                }
                // Raw values are compared, not display strings. Only differing properties can
                // become Editable, and the primary key or an excluded field stays Hidden even
                // then.
                if (!object.Equals(m_srvEntity.TryGetValue<object>(prop.Name), m_localEntity.TryGetValue<object>(prop.Name)))
                {
                    if (ExcludeFields.Contains(prop.Name) || prop.Name == m_meta.PrimaryKeyName)
                    {
                        propOptions.DisplayMode = DisplayMode.Hidden; // for example not readable createdBy field 
                    }
                    else
                    {
                        propOptions.DisplayMode = DisplayMode.Editable;
                    }
                }
                else
                {
                    // server value is equal to local hide do not bother user with redundant fields
                    propOptions.DisplayMode = DisplayMode.Hidden;
                    // Equal values need no copy, so Save leaves the local value in place.
                    propOptions.UseServerValue = false; 
                }
                // check read only properties
                if (SystemFields.Contains(prop.Name, StringComparer.OrdinalIgnoreCase) || String.Equals(m_meta.ModifiedOnName, prop.Name, StringComparison.OrdinalIgnoreCase) || String.Equals(m_meta.StatusFieldName, prop.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Runs after the equality check, so a system field appears in the system
                    // section even when both copies agree.
                    propOptions.DisplayMode = DisplayMode.SystemField; // for example ownerid modifiedOn or modifiedBy
                }
                // check if property has to be readonly for user or logged user does not have update right to this field
                if (propConfig.IsReadonly || (!prop.CanUpdate() && propOptions.DisplayMode == DisplayMode.Editable))
                {
                    // A missing update right demotes only Editable rows, while a readonly rule
                    // applies to any mode, including SystemField.
                    propOptions.DisplayMode = DisplayMode.ReadOnly;
                }
                // check if property has to be hidden or user does not have permission
                if (propConfig.IsHidden || !prop.CanRead())
                {
                    // Hidden rows end up with no item in the view, so Save uses their
                    // UseServerValue.
                    propOptions.DisplayMode = DisplayMode.Hidden;
                }
                propertiesOptionsList.Add(propOptions);
            }
            return propertiesOptionsList;
        }

        /// <summary>
        /// Hidden rows are never added to the view, and rows within each section appear sorted by
        /// display name, ignoring case.
        /// </summary>
        private void CreateTable(List<MergePropertyOptions> propertiesOptionsList)
        {
            m_dv = Form.AddDetailView("conflictMerge");
            m_dv.DataSource = new object();
            m_dv.ItemChanged += OnItemChanged;
            //sort fileds
            propertiesOptionsList.Sort((a, b) => String.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));

            // Holds the Editable rows, and equalValuesList holds the ReadOnly rows.
            var changedLocallyList = propertiesOptionsList.FindAll(prop => prop.DisplayMode.Equals(DisplayMode.Editable));
            var equalValuesList = propertiesOptionsList.FindAll(prop => prop.DisplayMode.Equals(DisplayMode.ReadOnly));
            var systemFieldsList = propertiesOptionsList.FindAll(prop => prop.DisplayMode.Equals(DisplayMode.SystemField));

            // add master row as first
            if (changedLocallyList.Count > 0)
            {
                // The master row must stay at index 0 with the first separator at index 1, because
                // UpdateValuesFromMaster starts its loop at index 2.
                var masterRow = new MergePropertyOptions() { DisplayName = Localization.Get("Cmd.SelectAll"), PropertyName = SelectMasterItemName };
                AddTableRow(masterRow, true, true);

                // add title label and changed locally list
                AddTableSeparator(Localization.Get("Merge.SelectValues"), "selectValuesLabel");
                foreach (var item in changedLocallyList)
                {
                    AddTableRow(item, true, false);
                }
            }
            else
            {
                AddTableSeparator(Localization.Get("Merge.NoFieldsForUserSelection"), "noFieldsForSelectionSeparator");
            }
            // add list to automatically resolved
            if (equalValuesList.Count > 0)
            {
                AddTableSeparator(Localization.Get("Merge.AutomaticallyResolved"), "autoResolvedLabel");
                foreach (var item in equalValuesList)
                {
                    // ReadOnly and SystemField rows are added disabled, so Save ignores what they
                    // display and uses UseServerValue instead.
                    AddTableRow(item, false, false);
                }
            }
            if (systemFieldsList.Count > 0)
            {
                AddTableSeparator(Localization.Get("Merge.SystemFields"), "systemFieldsLabel");
                foreach (var item in systemFieldsList)
                {
                    AddTableRow(item, false, false);
                }
            }
        }

        private void AddTableSeparator(string label, string name)
        {
            var separatorItem = m_dv.CreateItem<IDetailItemSeparator>();
            separatorItem.Label = label;
            separatorItem.Name = name;
            m_dv.AddItem(separatorItem, separatorStyle);
        }

        /// <summary>
        /// Each entry's display text and value are the same string, so Save can compare the
        /// selected Value directly with ServerValue. A leading "*" marks an enabled row that was
        /// changed offline. System field rows get no preselection, and the master row starts empty
        /// with the localized Server and Local entries.
        /// </summary>
        private void AddTableRow(MergePropertyOptions options, bool isEnabled, bool isSelectMaster)
        {
            var item = m_dv.CreateItem<IDetailItemComboBox>();
            item.DisplayMember = "Key";
            item.ValueMember = "Value";
            item.Label = options.DisplayName;
            item.Name = options.PropertyName;
            if (isSelectMaster is true)
            {
                item.Label = options.DisplayName;
                item.IsEnabled = true;
                string valueServer = Localization.Get("Merge.Server");
                string valueLocal = Localization.Get("Merge.Local");
                var radioList = new List<KeyValuePair<string, object>>();
                radioList.Add(new KeyValuePair<string, object>(valueServer, valueServer));
                radioList.Add(new KeyValuePair<string, object>(valueLocal, valueLocal));
                item.ListDataSource = radioList;
                item.Value = null;
            }
            else
            {
                // add marker 
                item.IsEnabled = isEnabled;
                item.Label = isEnabled && options.ChangedLocally ? "*" + options.DisplayName : options.DisplayName;
                var radioList = new List<KeyValuePair<string, object>>();
                radioList.Add(new KeyValuePair<string, object>(options.ServerValue, options.ServerValue));
                radioList.Add(new KeyValuePair<string, object>(options.LocalValue, options.LocalValue));
                item.ListDataSource = radioList;
                if (options.DisplayMode != DisplayMode.SystemField)
                {
                    item.Value = options.UseServerValue ? options.ServerValue : options.LocalValue;
                }
            }
            m_dv.AddItem(item, radioButtonStyle);
        }

        /// <summary>
        /// Returns the value as text, or "[" plus the localized empty text plus "]" when it is null
        /// or empty. These strings serve both as the list entries and as what Save compares
        /// against.
        /// </summary>
        private string PrepareValue(string propertyName, DynamicEntity entity)
        {
            string value = null;
            entity.TryGetPropertyIndex(propertyName, out var index);
            var propValue = entity.GetPropertyValue(index, true);
            if (propValue != null)
                value = propValue.ToString();
            if (string.IsNullOrEmpty(value))
                value = "[" + Localization.Get("Msg.Empty") + "]";
            return value;
        }

        /// <summary>
        /// For a shown, enabled row, the local entity takes the raw server value only when the
        /// selected text equals ServerValue. If both texts are equal, either pick copies the server
        /// value. Other rows copy the server value when UseServerValue is set.
        /// </summary>
        private void Save(List<MergePropertyOptions> propertiesOptionsList)
        {
            var status = "";
            List<string> updatedProperties = new List<string>();
            try
            {
                foreach (var prop in propertiesOptionsList)
                {
                    var item = m_dv[prop.PropertyName];
                    if (item != null && item.IsEnabled is true)
                    {
                        if ((string)item.Value == prop.ServerValue)
                        {
                            m_localEntity.TrySetValue(prop.PropertyName, m_srvEntity.TryGetValue<object>(prop.PropertyName));
                            updatedProperties.Add(prop.PropertyName);
                        }
                    }
                    else
                    {
                        if (prop.UseServerValue == true)
                        {
                            m_localEntity.TrySetValue(prop.PropertyName, m_srvEntity.TryGetValue<object>(prop.PropertyName));
                            updatedProperties.Add(prop.PropertyName);
                        }
                    }
                }
                //some changed properties are not handeld with merge form -> systemFields CreatedBy etc. They need to be resoveld with changLog
                var changedPropertiesForChangeLog = m_changedProps.Where(prop => updatedProperties.Contains(prop.Name) == false).Select(prop => prop.Name);
                // Offline changes that a server value did not overwrite stay pending, and the
                // deferred query is evaluated only after the loop has filled updatedProperties.
                // The entity save and the change log update are committed together, and an
                // exception in either skips Commit.
                using (var transaction = m_db.BeginTransaction())
                {
                    m_localEntity.Save();
                    if (changedPropertiesForChangeLog.Count() > 0)
                    {
                        UpdateChangeLog(m_db, m_localEntity, changedPropertiesForChangeLog.ToList());
                    }
                    else
                    {
                        // No offline change remains, so the record leaves the change log.
                        m_db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", m_localEntity.Id);
                    }
                    transaction.Commit();
                }
                status = Localization.Get("Merge.StatusOK") + " " + m_localEntity.PrimaryName;
            }
            catch (Exception ex)
            {
                MobileCrm.UI.FormExtensions.Log("Failed merge record. " + ex?.ToString(), true);
                status = Localization.Get("Merge.StatusErr") + " " + m_localEntity.PrimaryName;
                status += "\n" + ex.ExceptionToString();
            }
            // Runs on success and on failure, before the result message. The form closes from the
            // dialog callback on the UI thread.
            m_completed?.Invoke();
            Form.MessageBox((x) =>
            {
                Form.InvokeOnUIThread(_ => CloseForm());
            }, status, true, null, Localization.Get("Cmd.Ok"));
        }

        /// <summary>
        /// Reads the record's rs_changelog bitmap, where bit i marks the i-th entry of
        /// Meta.Properties as changed offline. BitArray takes each byte least-significant bit
        /// first. A missing row yields an empty list.
        /// </summary>
        private static List<MetaProperty> GetChangedProperties(IDatabase db, DynamicEntity entity)
        {
            List<MetaProperty> changedProperties = new List<MetaProperty>();

            var bitmapData = db.ExecuteSingleScalar("SELECT bitmap FROM rs_changelog WHERE id=?", entity.Id) as byte[];
            var bitmap = bitmapData != null ? new BitArray(bitmapData) : null;
            if (bitmap != null)
            {
                var index = -1;
                foreach (var p in entity.Meta.Properties)
                {
                    index++;
                    if (bitmap[index])
                        changedProperties.Add(p);
                }
            }
            return changedProperties;
        }

        /// <summary>
        /// Writes a bitmap in the layout GetChangedProperties reads. For example, 10 properties
        /// give (10+7)/8 = 2 bytes, and index 9 sets bit 9 &amp; 7 = 1 of byte 9 / 8 = 1, which is
        /// 0x02. If the only remaining name is the primary key, the row is deleted; otherwise
        /// exkind and extext are cleared along with the new bitmap.
        /// </summary>
        private static void UpdateChangeLog(IDatabase db, DynamicEntity entity, List<string> properties)
        {
            var props = entity.Meta.Properties;
            var bitmap = new byte[(props.Count + 7) / 8];

            if (properties.Count == 1 && properties.Contains(entity.Meta.PrimaryKeyName))
            {
                db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", entity.Id);
            }
            else
            {
                var index = -1;
                foreach (var p in props)
                {
                    index++;
                    if (properties.Contains(p.Name))
                        bitmap[index / 8] |= (byte)(1 << (index & 7));
                }
                db.ExecuteSingleNonQuery("UPDATE rs_changelog SET exkind=NULL, extext=NULL, bitmap=? WHERE id=?", bitmap, entity.Id);
            }
        }

        /// <summary>
        /// A pick on the master row applies that side to all enabled rows. Any later change to
        /// another row blanks the master by detaching its list, clearing Value and reattaching the
        /// same list.
        /// </summary>
        private void OnItemChanged(object sender, DetailViewItemArgs e)
        {
            if(e.Item.Name == SelectMasterItemName)
            {
                isMasterSelected = true;
                if ((string)e.Item.Value == Localization.Get("Merge.Server"))
                {
                    UpdateValuesFromMaster(true);
                }else if((string)e.Item.Value == Localization.Get("Merge.Local"))
                {
                    UpdateValuesFromMaster(false);
                }
            }else if(isMasterSelected == true)
            {
                // reset selectMaster value for every user change
                if (m_dv[SelectMasterItemName] is IDetailItemComboBox masterItem)
                {
                    // reset selectMaster combo boox list to original state
                    var listDataSource = masterItem.ListDataSource;
                    masterItem.ListDataSource = null;
                    masterItem.Value = null;
                    masterItem.ListDataSource = listDataSource;
                }
                isMasterSelected = false;
            }
        }

        private void UpdateValuesFromMaster(bool selectServerValues)
        {
            // skip first two record selectMaster, and separator
            for (var i = 2; i < m_dv.Count; i++)
            {
                var item = m_dv[i];
                if (item.IsEnabled == true && item is IDetailItemComboBox)
                {
                    // Values are rebuilt with PrepareValue, giving the same strings as the row's
                    // list entries, so Save's ServerValue comparison still matches. Disabled rows
                    // and separators are skipped.
                    item.Value = selectServerValues ? PrepareValue(item.Name, m_srvEntity) : PrepareValue(item.Name, m_localEntity);
                }   
            }
            var masterItem = m_dv[SelectMasterItemName];
            if(null != masterItem)
            {
                // Set after the row loop, so the master shows the chosen side once every row has
                // been updated.
                masterItem.Value = selectServerValues ? Localization.Get("Merge.Server") : Localization.Get("Merge.Local");
            }
        }
    }
}
