using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;

// ReSharper disable once CheckNamespace
namespace MobileCrm.Salesforce.Common.Model
{
    /// <summary>
    /// Base class for synced records: property access falls back to a per-instance dictionary for
    /// names the metadata has no column for.
    /// </summary>
    public class SalesforceEntity : DynamicEntity
    {
        /// <summary>
        /// Parameterless form passes an empty entity name; subclasses name their entity through the
        /// protected constructor.
        /// </summary>
        public SalesforceEntity() : base(string.Empty)
        {
        }

        protected SalesforceEntity(string entityName) : base(entityName)
        {
        }

        #region IReference map properties

        /// <summary>
        /// Gets or sets the Id used by Salesforce.
        /// </summary>
        public string SalesforceId
        {
            get { return TryGetValue<string>("id2"); }
            set { TrySetValue("id2", value); }
        }

        #endregion

        #region Common properties
        
        /// <summary>
        /// True once a server Id has been stored; a record made on the device and not yet synced
        /// has none.
        /// </summary>
        public bool IsCreatedOnServer { get { return !string.IsNullOrEmpty(SalesforceId); } }
        
        public IReference CreatedById
        {
            get { return TryGetValue<IReference>("createdbyid"); }
            set { TrySetValue("createdbyid", value); }
        }

        /// <summary>
        /// Gets or sets the ownerId.
        /// </summary>
        public IReference OwnerId
        {
            // Owner is kept in "ownerid2", not "ownerid"; InitializeNewEntity copies "ownerid"
            // into it, or the current user when that is empty.
            get { return TryGetValue<IReference>("ownerid2"); }
            set { TrySetValue("ownerid2", value); }
        }

        #endregion

        #region Property value caching

        /// <summary>
        /// Because the Framework's TrySetValue doesn't allow to store values to non-existent properties, we need to keep the store the value in our dictionary.
        /// This is handy mainly for SQL queries - for example when calling Report.ApplySourceData or when including Metadata. In that case, the query column name is
        /// ignored and SQLite falls back to numbered parameters, so the entity doesn't write to columns by name. This is an alternative solution to declaring a new
        /// property for each column (also a little hacky).
        /// </summary>
        private Dictionary<string, object> _localPropertyCache = new Dictionary<string, object>();

        /// <summary>
        /// A wrapper method for the base framework's <see cref="TryGetValue{TValue}"/> that also tries to retrieve stored, but unsupported properties from a local dictionary.
        /// </summary>
        /// <typeparam name="TValue">The type of property to get.</typeparam>
        /// <param name="propertyName">The name of property to get.</param>
        /// <returns>The property value or default TValue if none is found.</returns> 
        public new TValue TryGetValue<TValue>(string propertyName)
        {
            // A value the base type holds wins over the dictionary, so a cached entry is only read
            // while the base returns null.
            TValue value = base.TryGetValue<TValue>(propertyName);
            // For non-nullable value types the base default is never null, so this returns it and
            // the dictionary is never consulted.
            if (value != null)
                return value;

            object cachedValue;
            // The cast throws InvalidCastException if the cached object is of another type than
            // TValue.
            return _localPropertyCache.TryGetValue(propertyName, out cachedValue) ? (TValue) cachedValue : default(TValue);
        }

        /// <summary>
        /// A wrapper method for the base framework's <see cref="DynamicEntity.TrySetValue"/> that also stores the value in a local dictionary for later retrieval.
        /// </summary>
        /// <param name="propertyName">The name of property to set.</param>
        /// <param name="value">The value of the property to set.</param>
        public new void TrySetValue(string propertyName, object value)
        {
            // The dictionary is written only when the base refuses the name, so a name has its
            // value in the base or in the dictionary, not both.
            if (!base.TrySetValue(propertyName, value))
            {
                _localPropertyCache[propertyName] = value;
            }
        }

        /// <summary>
        /// Sets a reference and, if asked, also raises a change notice when the new value is
        /// another reference type pointing at the same record.
        /// </summary>
        public void TrySetReferenceValue(string propertyName, IReference value, bool raiseChangedEventOnTypeChangeForSameId = false)
        {
            var oldValue = TryGetValue<IReference>(propertyName);
            TrySetValue(propertyName, value);

            // Only this case needs the explicit event: same Id under a new type, with both the old
            // and the new value present.
            if (raiseChangedEventOnTypeChangeForSameId && oldValue != null && value != null && oldValue.GetType() != value.GetType() && Reference.Compare(oldValue, value))
                RaiseDynamicPropertyChanged(propertyName);
        }

        #endregion

        #region Editable state helpers

        public override bool IsEditable
        {
            // A non-null override wins outright; otherwise both the base rule and the state rule
            // must allow editing.
            get { return IsEditableOverride ?? (base.IsEditable && IsEditableByState); }
        }

        /// <summary>
        /// Gets or sets the IsEditable override decision.  If null, the IsEditableByState result will be used.
        /// This should no longer be used; simply override IsEditableByState to extend or restrict its default behavior.
        /// </summary>
        public bool? IsEditableOverride { get; set; }

        /// <summary>
        /// Gets the calculation specifying if the current entity is editable by its state.
        /// Override this property to extend or restrict its default behavior.
        /// </summary>
        public virtual bool IsEditableByState
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Data validation

        /// <summary>
        /// The base check adds no errors; subclasses add theirs and must pass on earlier results,
        /// and null yields the shared empty array.
        /// </summary>
        public virtual ICollection<EntityValidationResult> Validate(ICollection<EntityValidationResult> previousResults = null)
        {
            return previousResults ?? EmptyValidationResult;
        }

        /// <summary>
        /// Shared zero-length array, so a record without errors allocates nothing.
        /// </summary>
        protected static readonly EntityValidationResult[] EmptyValidationResult = new EntityValidationResult[0];

        public struct EntityValidationResult
        {
            /// <summary>
            /// Throws on a null or empty message; the message is stored already localized.
            /// </summary>
            public EntityValidationResult(string message, string relatedPropertyName = null)
                : this()
            {
                if (string.IsNullOrEmpty(message))
                    throw new ArgumentException("The validation message cannot be null or empty.");

                Message = Localization.Get(message);
                RelatedPropertyName = relatedPropertyName;
            }
            public string Message { get; private set; }
            public string RelatedPropertyName { get; private set; }
            public bool IsRelatedToProperty { get { return !string.IsNullOrEmpty(RelatedPropertyName); } }
            /// <summary>
            /// With no property name this yields just the message; an empty name still adds ": " in
            /// front.
            /// </summary>
            public override string ToString() { return RelatedPropertyName + (RelatedPropertyName != null ? ": " : null) + Message; }
        }

        /// <summary>
        /// Shows all errors, one per line, and returns false; returns true when there are none.
        /// </summary>
        public static bool ValidateAndShowError(IForm form, SalesforceEntity entity)
        {
            var errors = entity.Validate();
            if (errors.Count > 0)
            {
                // Joining the structs uses ToString, so each line reads "property: message".
                form.SayText(string.Join(Environment.NewLine, errors));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if specified fields exist in metadata for passed entity name.
        /// </summary>
        protected static bool AreEntityFieldsEnabled(string entityName, params string[] fieldNames)
        {
            // Null or empty entity name or field list gives false, as does an entity missing from
            // metadata.
            if (!string.IsNullOrEmpty(entityName) && fieldNames != null && fieldNames.Any())
            {
                MetaEntity metaEntity = Metadata.TryGetEntity(entityName);
                // Every listed field must exist, matched by exact ordinal name.
                return metaEntity != null && fieldNames.All(fn => metaEntity.Properties.Any(x => string.CompareOrdinal(x.Name, fn) == 0));
            }
            return false;
        }

        protected static bool IsEntityFieldEnabled(string entityName, string fieldName)
        {
            if (!string.IsNullOrEmpty(entityName) && !string.IsNullOrEmpty(fieldName))
            {
                var metaEntity = Metadata.TryGetEntity(entityName);
                return metaEntity != null && metaEntity.Properties.Any(x => string.CompareOrdinal(x.Name, fieldName) == 0);
            }
            return false;
        }

        protected bool IsFieldEnabled(string fieldName)
        {
            // A null name counts as not enabled; Meta must be set or this throws.
            return fieldName != null && (Meta.Properties.Any(x => string.CompareOrdinal(x.Name, fieldName) == 0));
        }

        protected bool AreFieldsEnabled(params string[] fieldNames)
        {
            // A null array throws here, unlike the static form; an empty array gives true.
            return fieldNames.All(IsFieldEnabled);
        }

        #endregion

        #region Entity copying 

        public override void Copy(DynamicEntity source)
        {
            base.Copy(source);
            var sourceEntity = source as SalesforceEntity;
            if (sourceEntity != null)
            {
                // The cache is copied, not shared, so later writes to one record do not show on
                // the other.
                _localPropertyCache = new Dictionary<string, object>(sourceEntity._localPropertyCache);
            }
        }

        /// <summary>
        /// Copies all address fields from <param name="source"/> to this entity.
        /// Names of target fields can be changed to something else with the address field prefix parameter.
        /// </summary>
        /// <param name="sourcePrefix">Source properties prefix, i.e. "Billing" and fields actual names will be "BillingStreet", "BillingCity", etc.</param>
        /// <param name="sourceEntity">Source entity.</param>
        /// <param name="targetEntity">Target entity.</param>
        /// <param name="targetPrefix">Target address fields prefix.</param>
        /// <param name="overwriteExisting">Specifies if all address fields are to be overwritten.
        /// If set to false, address is only copied when all already existing fields in target entity address are empty.</param>
        public static void CopyAddress(string sourcePrefix, SalesforceEntity sourceEntity, SalesforceEntity targetEntity, string targetPrefix = null, bool overwriteExisting = true)
        {
            // With overwriteExisting false the copy is all or nothing: a target with any non-empty
            // address field is left as is.
            if (sourceEntity == null)
                throw new ArgumentNullException("sourceEntity");

            if (targetEntity == null)
                throw new ArgumentNullException("targetEntity");

            // A null target prefix means the same prefix on both sides, e.g. "Billing" to
            // "Billing".
            if(targetPrefix == null)
                targetPrefix = sourcePrefix;

            if (!overwriteExisting && !IsAddressEmpty(targetEntity, targetPrefix))
                return;

            foreach (string addressItemName in MobileCrm.Data.WebService.Salesforce.SalesforceSchema.AddressFieldSuffixes)
            {
                object value;
                string targetName = targetPrefix + addressItemName;

                /* Use sourceEntity.TryGetValue() instead of this[string] because we want to make sure the property exists. */
                string sourceName = sourcePrefix + addressItemName;
                // A source field that is missing leaves the value null, and that null is written
                // to the target.
                sourceEntity.TryGetValue(sourceName, out value);

                /* Assign value to target entity. Use targetEntity.TrySetValue() instead of this[string] because we want to make sure the property exists. */
                targetEntity.TrySetValue(targetName, value);
            }
        }

        /// <summary>
        /// Checks if the part of IReference entity defining its address is empty.
        /// </summary>
        /// <param name="targetEntity">Entity where we will be removing the address.</param>
        /// <param name="prefix">Address propertyname (i.e. "Billing" or "Shipping")</param>
        public static bool IsAddressEmpty(SalesforceEntity targetEntity, string prefix)
        {
            // True when every address field with this prefix is null or has empty text, missing
            // fields included.
            return MobileCrm.Data.WebService.Salesforce.SalesforceSchema.AddressFieldSuffixes
                .Select(af => prefix + af) // add address prefix (Billing/Shipping)
                .All(addrItemName =>
                            {
                                object valueObj;
                                targetEntity.TryGetValue(addrItemName, out valueObj);
                                return valueObj == null || string.IsNullOrEmpty(valueObj.ToString());
                             });
        }
        #endregion

        #region Implementation of Renvaren.Map interfaces

        /// <summary>
        /// Gets meta names of standard address fields. Used by <see cref="GetAddressForOsm"/>, <see cref="UpdateAddressFields"/>, <see cref="FindAddressProperty"/> 
        /// to retrieve or store address fields for the map.
        /// </summary>
        protected override string[] GetAddressFields()
        {
            // Callers below read this array by position, so its order must not change.
            return MobileCrm.Data.WebService.Salesforce.SalesforceSchema.AddressFieldSuffixes;
        }

        /// <summary>
        /// Updates Address fields according to the selected address on the map.
        /// </summary>
        public override void UpdateAddressFields(string[] fields)
        {
            // Positions used: 9 street, 1 city, 6 postal code, 7 state, 2 country, 3 country code;
            // all must exist or this throws.
            string[] addressFields = GetAddressFields(); // current fields supported by entity

            // Map lines 0 and 1 merge into one street value; line 1 is added on a new line only
            // when non-empty.
            string streetName = addressFields[9] != null ? FindAddressProperty(addressFields[9]) : null;
            if (streetName != null)
                TrySetValue(streetName, fields[0] + (!string.IsNullOrEmpty(fields[1]) ? Environment.NewLine + fields[1] : null));

            string cityName = addressFields[1] != null ? FindAddressProperty(addressFields[1]) : null;
            if (cityName != null)
                TrySetValue(cityName, fields[2]);

            string zipName = addressFields[6] != null ? FindAddressProperty(addressFields[6]) : null;
            if (zipName != null)
                TrySetValue(zipName, fields[3]);

            string stateName = addressFields[7] != null ? FindAddressProperty(addressFields[7]) : null;
            if (stateName != null)
                TrySetValue(stateName, fields[4]);

            string countryName = addressFields[2] != null ? FindAddressProperty(addressFields[2]) : null;
            if (countryName != null)
                TrySetValue(countryName, fields[5]);

            string countryCodeName = addressFields[3] != null ? FindAddressProperty(addressFields[3]) : null;
            // Map item 6 is skipped; the country code comes from item 7, so fields must hold at
            // least 8 items.
            if (countryCodeName != null)
                TrySetValue(countryCodeName, fields[7]);
        }

        /// <summary>
        /// Returns the property name itself if metadata has it, else the first property ending with
        /// it or with it plus "__c".
        /// </summary>
        protected override string FindAddressProperty(string addressField)
        {
            if (string.IsNullOrEmpty(addressField))
                return null;

            if(Meta[addressField] != null) // try if our old approach of fields names as direct pointers to Address fields works and return it if so
                return addressField;
        
            // neeed to find by matching name
            var addrProp = Meta.Properties.FirstOrDefault(prop => prop.Name.EndsWith(addressField, StringComparison.Ordinal) || prop.Name.EndsWith(addressField + "__c"));

            return addrProp == null ? null : addrProp.Name;
        }

        /// <summary>
        /// Returns an address for map using <see cref="GetAddressFields"/>.
        /// </summary>
        public override MobileCrm.Data.WebService.OsmAddress GetAddressForOsm()
        {
            // Set by GetAddressPropertyValue when a field yields a value, so an all-empty address
            // gives null.
            bool hasAddressField = false;

            string[] addrFields = GetAddressFields();

            var addr = new MobileCrm.Data.WebService.OsmAddress {
                    Street = GetAddressPropertyValue(addrFields[9], ref hasAddressField), // street
                    StreetNumber = null,
                    City = GetAddressPropertyValue(addrFields[1], ref hasAddressField), // city
                    Zip = GetAddressPropertyValue(addrFields[6], ref hasAddressField), // postal code
                    StateOrProvice = GetAddressPropertyValue(addrFields[7], ref hasAddressField), // state
                    Country = GetAddressPropertyValue(addrFields[2], ref hasAddressField), // country
                    CountryCode = GetAddressPropertyValue(addrFields[3], ref hasAddressField) // country code
                };

            return hasAddressField ? addr : null; // only show address if at least one property has a value
        }

        string GetAddressPropertyValue(string addressField, ref bool hasValue)
        {
            var name = addressField == null ? null : FindAddressProperty(addressField);
            var value = name == null ? null : TryGetValue<string>(name);
            if (!string.IsNullOrEmpty(value))
                hasValue = true;
            return value;
        }

        public override void InitializeNewEntity(Guid? id = null)
        {
            base.InitializeNewEntity(id);

            // Leaves existing records untouched; defaults apply only to new records that have
            // metadata.
            if (!IsNew || Meta == null) // not IsNew or Meta is null -> return
                return;

            // A primary field that can be read but not set on create gets a placeholder like
            // "*Task " and the current time, so it is never empty.
            if (Meta.PrimaryField != null && Meta.PrimaryField.CanRead() && !Meta.PrimaryField.CanCreate())
            {
                // add a generic name for activities that have a prefilled name to avoid validation issues:
                TrySetValue(Meta.PrimaryFieldName, "*" + Localization.Get(Meta.Name) + " " + DateTime.Now);
            }

            // Copies creator into "createdbyid" and owner into "ownerid2", falling back to the
            // current user when the source is empty.
            SyncLookupProperties("createdby", "createdbyid", MobileCrm.Data.WebService.Salesforce.SalesforceMetadata.CurrentUserId);
            SyncLookupProperties("ownerid", "ownerid2", MobileCrm.Data.WebService.Salesforce.SalesforceMetadata.CurrentUserId);
        }

        private void SyncLookupProperties(string sourcePropertyName, string targetPropertyName, IReference defaultSourceValue = null)
        {
            var oldTargetValue = TryGetValue<IReference>(targetPropertyName);
            var sourceValue = TryGetValue<IReference>(sourcePropertyName) ?? defaultSourceValue;
            // Writes only on a difference, which spares a change event when the value is already
            // right.
            if (!Reference.Compare(sourceValue, oldTargetValue))
            {
                TrySetValue(targetPropertyName, sourceValue);
            }
        }
        #endregion

        /// <summary>
        /// Copies properties from <paramref name="sourceEntity"/> to <paramref name="targetEntity"/> using the pairs from the specified <paramref name="sourceTargetPropertyPairs"/> list.
        /// The pair collection must start with the source property, followed by the target property, e.g. copyProperties(source, target, true, "Email", "EMail", "FirstName", "FirstName", "LastName", "LastName");
        /// </summary>
        /// <param name="sourceEntity">The source entity of the conversion.</param>
        /// <param name="targetEntity">The target enity of the conversion.</param>
        /// <param name="merge">If true, sets the source value to the target property only if the latter is null/empty.</param>
        /// <param name="sourceTargetPropertyPairs">A collection of pairs representing the source and target properties for conversion.</param>
        public static void CopyProperties(SalesforceEntity sourceEntity, SalesforceEntity targetEntity, bool merge, params string[] sourceTargetPropertyPairs)
        {
            // An odd count throws before anything is copied; a null array throws
            // NullReferenceException.
            if(sourceTargetPropertyPairs.Length % 2 != 0)
                throw new ArgumentException("The sourceTargetPropertyPairs must be an even number.");

            for(int i = 0; i < sourceTargetPropertyPairs.Length; i += 2)
            {
                string source = sourceTargetPropertyPairs[i];
                string target = sourceTargetPropertyPairs[i + 1];

                object sourceValue;
                sourceEntity.TryGetValue(source, out sourceValue);

                if (merge)
                {
                    object targetValue;
                    targetEntity.TryGetValue(target, out targetValue);
                    // In merge mode any non-null target that is not an empty string counts as
                    // filled and is kept, even a non-string value.
                    if(targetValue != null && !string.Empty.Equals(targetValue))
                        continue;
                }
                // Uses the indexer, not TrySetValue, so a target name the entity lacks is not
                // routed to the local cache.
                targetEntity[target] = sourceValue;
            }
        }
    }
}
