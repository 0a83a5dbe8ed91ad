using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Limits which files the synchronization downloads: FilesFilter for documents, AttachmentsFilter for
	/// attachment records by entity. Read from "BlobStoreFilter.xml" of the customization directory.
	/// </summary>
	[Serializable, XmlRoot("BlobStoreFilter")]
	public class BlobStoreFilter
	{
		public const string FileName = "BlobStoreFilter.xml";

		public BlobStoreFilter()
		{
			FilesFilter = new BlobStoreFilesFilter();
			AttachmentsFilter = new AttachmentFilters();
		}

		public BlobStoreFilesFilter FilesFilter { get; set; }

		public AttachmentFilters AttachmentsFilter { get; set; }

		/// <summary>
		/// The filters of attachment entities.
		/// </summary>
		public class AttachmentFilters
		{
			[XmlElement("EntityFilter")]
			public List<EntityAttachmentsFilter> Entities { get; set; } = new List<EntityAttachmentsFilter>();

			/// <summary>
			/// A file of an entity (attached to parentEntityName) passes the entity's filter; entities without a filter pass.
			/// </summary>
			public bool Matches(string entityName, long fileSize, string fileName, string parentEntityName)
			{
				foreach (var filter in Entities)
				{
					if (filter.EntityName == entityName && (string.IsNullOrEmpty(filter.AttachedTo) || filter.AttachedTo == parentEntityName))
						return filter.Matches(fileSize, fileName ?? string.Empty);
				}
				return true;
			}
		}

		/// <summary>
		/// The filter of the current customization, or null when it has none (or it cannot be read; logged).
		/// </summary>
		public static BlobStoreFilter Load(Action<string, string> log)
		{
			var dir = Configuration.Instance.CustomizationDirectory;
			var path = dir == null ? null : Path.Combine(dir, FileName);
			if (path == null || !File.Exists(path))
				return null;
			try
			{
				using (var stream = File.OpenRead(path))
					return (BlobStoreFilter)new XmlSerializer(typeof(BlobStoreFilter)).Deserialize(stream);
			}
			catch (Exception ex)
			{
				log("BlobStoreFilter: {0}\n", ex.Message);
				return null;
			}
		}
	}
}
