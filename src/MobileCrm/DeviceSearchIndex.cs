/*
 * Publishes CRM records that have contact details to two places on the device: a contact cache
 * file written through ContactCacheManager, and the device search index behind
 * IDeviceSearchService. Both are built from the searchable-entity definitions in IndexDefinition.
 * Each definition's fetch is run, and each resulting entity is converted into a cache contact or a
 * DeviceSearchItem. Full rebuilds run on new threads. Single-record create, update and delete
 * events are handled by CheckAndUpdateContacts and CheckAndUpdate. Both outputs identify a record
 * as "entityName;id".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Media;
using Android.Provider;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Sync;
using Renvaren.UI;
using Renvaren.UI.MonoDroid;
using ContactsContract = Android.Provider.ContactsContract;

namespace MobileCrm
{
	public class DeviceSearchIndex
	{
		/// <summary>
		/// Rebuilds the contact cache on a new thread. The style is written first and the existing
		/// contacts are cleared before all searchable entities are appended, and Save is called
		/// once at the end. The caller does not wait for this to finish.
		/// </summary>
		public static void ExportContacts()
		{                        
			new Thread(delegate() {                
                ExportStyleForContacts();
				List<IndexDefinition> searchableItems = IndexDefinition.LoadSearchableItems(null, true);
                ContactCacheManager cacheWriter = new ContactCacheManager();
                cacheWriter.CleanContacts();

                foreach (IndexDefinition indexDefinition in searchableItems)
                {

                    Fetch q;
                    q = IndexDefinition.MakeEntityFetch(indexDefinition.FetchQuery, indexDefinition.EntityName);
                    var resultSet = DynamicRepository.ExecuteFetch(q, false);
                    foreach (var dynamicEntity in resultSet)
                    {
                        AppendItemFromDynamicEntity(dynamicEntity, indexDefinition, cacheWriter);
                    }
                }
                cacheWriter.Save();

			}).Start();
		}

	    /// <summary>
	    /// Deletes the contact cache and style files from the personal folder, but only when the
	    /// contacts file exists.
	    /// </summary>
	    public static void DisableCallDetection()
	    {
	        string pathToMyDocs = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string pathToJsonContactCache = Path.Combine(pathToMyDocs, ContactCacheManager.CONTACTS_FILENAME);
            string pathToContactsStyle = Path.Combine(pathToMyDocs, ContactCacheManager.STYLE_FILENAME);

            if (!File.Exists(pathToJsonContactCache))
                return;
            File.Delete(pathToJsonContactCache);
            File.Delete(pathToContactsStyle);
	    }

        private static void ExportStyleForContacts()
        {
            var style = Platform.Instance.AppStyle;
            CallScreenData screenData = new CallScreenData();
            screenData.Background = (int)style.FormBackground;
            screenData.Foreground = (int)style.TitleBackground;
            screenData.BorderColor = (int)style.ListSeparator;
            ContactCacheManager.UpdateStyle(screenData);
        }

        /// <summary>
        /// If the configured description field is empty, the first email-formatted value is used
        /// instead. Entities without any telephone-formatted value are skipped, because the cache
        /// is only used for matching phone numbers.
        /// </summary>
        private static void AppendItemFromDynamicEntity(DynamicEntity de, IndexDefinition indexDefinition, ContactCacheManager writer)
        {
            string description = GetPropertyValue(de, indexDefinition.DescriptionField);
            if (string.IsNullOrWhiteSpace(description))
            {
                var emails = GetPropertiesValuesWithFormat(de, CrmDisplayFormat.Email);
                if (emails.Count > 0)
                    description = emails[0];
            }

            var phoneNumbers = GetPropertiesValuesWithFormat(de, CrmDisplayFormat.TelephoneNo);
            if (phoneNumbers.Count == 0)
                return;
            writer.AppendContact(de.PrimaryName, description, string.Empty, phoneNumbers.ToArray(), de.EntityName + ";" + de.Id);
        }

        /// <summary>
        /// Does nothing when call detection is off or the entity is not searchable. A creation
        /// appends only the new record to the cache. An update or deletion rebuilds the whole cache
        /// through ExportContacts.
        /// </summary>
        public static void CheckAndUpdateContacts(EntityModifiedEventArgs e)
        {
            if (!AppSettings.Instance.IsCallDetectionEnabled) return;

        	List<IndexDefinition> searchableItems = IndexDefinition.LoadSearchableItems(e.EntityName, true);
            if (searchableItems.Count == 0)
                return;

            switch (e.Operation)
            {
                case EntityOperation.Created:
                    var cacheWriter = new ContactCacheManager();
                    MetaEntity metaEntity = Metadata.TryGetEntity(e.EntityName);
                    // Fetches only the changed record by its primary key, reusing the attribute
                    // setup from MakeEntityFetch.
                    string fetchXml = "<fetch><entity name='" + e.EntityName + "'><filter>" + "<condition attribute='" + metaEntity.PrimaryKeyName + "' operator='eq' value='" + e.Entity.Id.ToString() + "'/>" + "</filter></entity></fetch>";
                    Fetch q;
                    q = IndexDefinition.MakeEntityFetch(fetchXml, e.EntityName);
                    var resultSet = DynamicRepository.ExecuteFetch(q, false);
                    foreach (var dynamicEntity in resultSet)
                    {
                        // With an entity-name filter, LoadSearchableItems returns at most one
                        // definition, so index 0 is the one for this entity.
                        AppendItemFromDynamicEntity(dynamicEntity, searchableItems[0], cacheWriter);
                    }
                    cacheWriter.Save();
                    break;

                case EntityOperation.Updated:
                case EntityOperation.Deleted:
                    ExportContacts ();
                    break;

                default:
                    break;
            }
        }


		/// <summary>
		/// Clears the device index and starts an asynchronous rebuild. Returns false, without
		/// changing anything, when the platform has no device search service.
		/// </summary>
		public static bool Reset()
		{
			var deviceIndex = Platform.GetService<IDeviceSearchService>();
			if (deviceIndex != null) {
				deviceIndex.RemoveAll ();
				Process (deviceIndex);
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Created and updated records are added again, as one single-item Add per fetched entity.
		/// Deleted records are removed using the same "entityName;id" identifier that
		/// CreateItemFromDynamicEntity assigns.
		/// </summary>
		public static void CheckAndUpdate(EntityModifiedEventArgs e)
		{
			var deviceIndex = Platform.GetService<IDeviceSearchService>();
			if (deviceIndex != null)
			{
				List<IndexDefinition> searchableItems = IndexDefinition.LoadSearchableItems(e.EntityName, AppSettings.Instance.EnableDeviceSearch);
				if (searchableItems.Count == 0)
					return;
				switch (e.Operation)
				{
				case EntityOperation.Created:
				case EntityOperation.Updated:
					MetaEntity metaEntity = Metadata.TryGetEntity(e.EntityName);
					string fetchXml = "<fetch><entity name='" + e.EntityName + "'><filter>" + "<condition attribute='" + metaEntity.PrimaryKeyName + "' operator='eq' value='" + e.Entity.Id.ToString() + "'/>" + "</filter></entity></fetch>";
					Console.WriteLine ("fetch: " + fetchXml);
					Fetch q;
					q = IndexDefinition.MakeEntityFetch(fetchXml, e.EntityName);
					var resultSet = DynamicRepository.ExecuteFetch(q, false);
					foreach (var dynamicEntity in resultSet)
					{
						DeviceSearchItem deviceItem = CreateItemFromDynamicEntity(dynamicEntity, searchableItems[0]);
						deviceIndex.Add (new DeviceSearchItem[] { deviceItem });                
					}
					
					break;
				case EntityOperation.Deleted:
					string indexItem = e.EntityName + ";" + e.Entity.Id.ToString();
					Remove (deviceIndex, new string[] { indexItem });
					break;

				default:
					break;
				}
			}
		}


		/// <summary>
		/// Collects items from every searchable definition and sends them to the service in a
		/// single Add call when done.
		/// </summary>
		private static void Process(IDeviceSearchService service)
		{			
			new Thread(delegate() {
				List<IndexDefinition> searchableItems = IndexDefinition.LoadSearchableItems(null, AppSettings.Instance.EnableDeviceSearch);
				List<DeviceSearchItem> listOfDeviceSearchObjects = new List<DeviceSearchItem>();
				
				foreach (IndexDefinition indexDefinition in searchableItems)
				{
				    Fetch q;
				    q = IndexDefinition.MakeEntityFetch(indexDefinition.FetchQuery, indexDefinition.EntityName);
                    var resultSet = DynamicRepository.ExecuteFetch(q, false);
					foreach (var dynamicEntity in resultSet)
					{
						DeviceSearchItem deviceItem = CreateItemFromDynamicEntity(dynamicEntity, indexDefinition);
						listOfDeviceSearchObjects.Add(deviceItem);
					}
				}
				
				service.Add(listOfDeviceSearchObjects.ToArray());                
			}).Start();
		}

		/// <summary>
		/// Returns an empty string, never null, when the property name is empty or the entity has
		/// no string value for it.
		/// </summary>
		private static string GetPropertyValue(DynamicEntity de, String propertyName)
		{
			string propertyValue = string.Empty;
			if (!string.IsNullOrEmpty(propertyName))
			{
				var value = de.TryGetValue<string>(propertyName);
				if (value != null) propertyValue = value;
			}
			return propertyValue;
		}

		/// <summary>
		/// Repository properties and the entity's values share the same indexes, so de[i] is the
		/// value of property i. Non-string or null values are skipped.
		/// </summary>
		private static List<string> GetPropertiesValuesWithFormat(DynamicEntity de, CrmDisplayFormat format)
		{
			List<string> propertyValues = new List<string>();
			for (int i = 0; i < de.Repository.Properties.Count; i++)
			{
				var property = de.Repository.Properties[i];
				if (property.MetaProperty.Format == format)
				{
					var value = de[i] as string;
					if (value != null)
						propertyValues.Add(value);
				}
			}
			return propertyValues;
		}
				
		/// <summary>
		/// SupportsPhoneCall is set only when at least one telephone-formatted value exists.
		/// Keywords repeat the title and description.
		/// </summary>
		private static DeviceSearchItem CreateItemFromDynamicEntity(DynamicEntity de, IndexDefinition indexDefinition)
		{
			DeviceSearchItem sentItem = new DeviceSearchItem();

			string description = GetPropertyValue(de, indexDefinition.DescriptionField);

			var emails = GetPropertiesValuesWithFormat(de, CrmDisplayFormat.Email);
			if (emails.Count > 0) sentItem.EmailAddresses = emails.ToArray();
			
			var phoneNumbers = GetPropertiesValuesWithFormat(de, CrmDisplayFormat.TelephoneNo);
			if (phoneNumbers.Count > 0)
			{
				sentItem.SupportsPhoneCall = true;
				sentItem.PhoneNumbers = phoneNumbers.ToArray();
			}

			sentItem.ItemIdentifier = de.EntityName + ";" + de.Id;
			sentItem.Title = de.PrimaryName;
			sentItem.Description = description;
			sentItem.Keywords = new string[] { de.PrimaryName, description };

			return sentItem;
		}

		/// <summary>
		/// A null or empty id list removes every item from the index instead of removing nothing.
		/// </summary>
		public static void Remove(IDeviceSearchService service, string[] ids)
		{
            if (ids != null && ids.Length > 0)
                service.Remove(ids);
            else service.RemoveAll();
		}
	}
}
