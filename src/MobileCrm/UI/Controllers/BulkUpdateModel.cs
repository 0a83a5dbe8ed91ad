/*
 * Holds the state of a bulk update of one entity's records. It keeps the form name, cap and label
 * parsed from a '#'-separated config, an Item per target record id, the fields to update and a
 * template record. Each Item's status may only move forward through ItemStatus. The source
 * records, fields and template setters throw when called a second time. Reset clears the fields
 * and returns every item to Registered so the update can be rerun with the same records and
 * template.
 */
using MobileCrm.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvaren.UI;

namespace MobileCrm.UI.Controllers
{
    internal sealed class BulkUpdateModel
    {
        /// <summary>
        /// The numeric order is relied on by Item.Status, which accepts only a greater value, and
        /// by HasWarning's comparison.
        /// </summary>
        public enum ItemStatus
        {
            Registered, // not loaded yet
            LoadFailed,
            Loaded,
            ValidateFailed,
            Validated,
            SaveFailed,
            Saved,
        }

        public sealed class Item
        {
            public Item(Guid id)
            {
                Id = id;
                Reset();
            }

            [JsonProperty]
            public Guid Id { get; }

            [JsonProperty]
            public DynamicEntity Record { get; private set; }

            [JsonProperty]
            public ItemStatus Status
            {
                get { return _status; }
                set
                {
                    // Loaded to Validated is allowed, while Validated to Loaded or Loaded to
                    // Loaded throws. A failed state can still move on, for example LoadFailed to
                    // Loaded.
                    if (Status >= value)
                        throw new InvalidOperationException(
                            string.Format("Invalid status update {0}->{1}.", Status, value));

                    _status = value;
                }
            }

            [JsonProperty]
            public string StatusMessage { get; set; }

            [JsonProperty]
            public bool HasError => Status == ItemStatus.LoadFailed || Status == ItemStatus.ValidateFailed ||
                                    Status == ItemStatus.SaveFailed;

            [JsonProperty]
            public bool HasWarning => !HasError && Status >= ItemStatus.Validated &&
                                      !string.IsNullOrEmpty(StatusMessage);

            public void SetLoaded(DynamicEntity record)
            {
                // Guards against storing a record that belongs to another Item.
                if (record.Id != Id)
                    throw new InvalidOperationException("Attempt to set record with incorrect Id.");

                Record = record;
                Status = ItemStatus.Loaded;
            }

            public void SetSaved(DynamicEntity record)
            {
                if (record.Id != Id)
                    throw new InvalidOperationException("Attempt to set record with incorrect Id.");

                Record = record;
                Status = ItemStatus.Saved;
            }

            public void Reset()
            {
                // Writes the backing field directly, which is the only way back to Registered,
                // because the property setter rejects a lower status.
                _status = ItemStatus.Registered;
                StatusMessage = string.Empty;
                Record = null;
            }

            public override string ToString()
            {
                return string.Format("{0},{1},{2}", Id, Status, StatusMessage);
            }

            ItemStatus _status;
        }

        public static BulkUpdateModel CreateFromCommandParam(string entityName, string config)
        {
            if (string.IsNullOrEmpty(entityName))
                throw new ArgumentNullException(nameof(entityName));

            var entity = Metadata.TryGetEntity(entityName);
            if (entity == null)
                throw new InvalidOperationException(
                    "The entity '" + entityName + "' is not enabled or you don't have permission.");

            if (!entity.CanWrite())
                throw new InvalidOperationException(
                    "You don't have permission to update records for entity '" + entityName + "'.");

            if (string.IsNullOrEmpty(config))
                throw new ArgumentNullException(nameof(config));

            // The format is formName#maxRecords[#label]. "EditForm#50#Update" gives form EditForm,
            // cap 50 and label Update; "EditForm#50" leaves the label empty; "EditForm" throws.
            var split = config.Split('#');
            if (split.Length < 2)
                throw new ArgumentException("Invalid BulkUpdate config: '" + config + "'");

            int maxNumberOfRecords;
            if (!int.TryParse(split[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out maxNumberOfRecords))
                throw new ArgumentException("Invalid BulkUpdate config - max number of records: '" + split[1] + "'");

            return new BulkUpdateModel(entity, split.Length > 2 ? split[2] : "", split[0], maxNumberOfRecords);
        }

        private BulkUpdateModel(MobileCrm.Data.MetaEntity entity, string label, string formName,
            int maxNumberOfRecords)
        {
            Entity = entity;
            Label = label;
            FormName = formName;
            MaxNumberOfRecords = maxNumberOfRecords;
        }

        public MobileCrm.Data.MetaEntity Entity { get; }
        public string Label { get; }
        public string FormName { get; }
        public int MaxNumberOfRecords { get; }
        public Dictionary<Guid, Item> ItemMap { get; private set; }
        public HashSet<string> FieldsToUpdate { get; private set; }
        public DynamicEntity TemplateRecord { get; private set; }

        public void SetSourceRecords(IEnumerable<Guid> recordIds)
        {
            // Only a non-empty map blocks replacement, so a null or empty map may be set again.
            if (ItemMap?.Count > 0)
                throw new InvalidOperationException("Attempt to replace already set source records.");

            // Duplicate ids make ToDictionary throw.
            ItemMap = recordIds.Select(id => new Item(id)).ToDictionary(k => k.Id, v => v);
        }

        public void SetFieldsToUpdate(IEnumerable<string> fieldsToUpdate)
        {
            if (FieldsToUpdate != null)
                throw new InvalidOperationException("Attempt to overwrite already set fields to update.");

            // Duplicate field names collapse into one entry.
            FieldsToUpdate = new HashSet<string>(fieldsToUpdate);
        }

        public void SetTemplateRecord(DynamicEntity templateRecord)
        {
            if (TemplateRecord != null)
                throw new InvalidOperationException("Attempt to overwrite already set Template Record.");

            TemplateRecord = templateRecord;
        }

        public void Reset()
        {
            // Clearing the fields lets SetFieldsToUpdate be called again. TemplateRecord stays set
            // and cannot be replaced.
            FieldsToUpdate = null;

            // Needs SetSourceRecords to have run first, otherwise ItemMap is null and this loop
            // throws.
            foreach (var kvp in ItemMap)
                kvp.Value.Reset();
        }
    }
}
