using System;
using MobileCrm.Data.Integration;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
	/// <summary>
	/// The SharePoint folder (sharepointdocumentlocation) of a CRM record; its documents are the renvaren_sharepointdoc
	/// records whose renvaren_relativepath lies below FullUrl (the folder path relative to the site SiteId).
	/// </summary>
	public class DocumentLocation
	{
		public Guid Id { get; private set; }
		public Guid SiteId { get; private set; }
		public string FullUrl { get; private set; }
		public IReference Regarding { get; private set; }

		public int Source
		{
			get { return (int)CloudStorageSource.SharePoint; }
		}

		/// <summary>The LIKE pattern of the document paths in this folder.</summary>
		public string PathFilter
		{
			get { return FullUrl + "/%"; }
		}

		public static string GetSourceName(int source)
		{
			return ((CloudStorageSource)source).ToString();
		}

		/// <summary>The record's first location with a resolved URL, or null.</summary>
		public static DocumentLocation Find(IReference entity)
		{
			using (var r = Database.Instance.ExecuteReader("SELECT sharepointdocumentlocationid, siteid, fullurl FROM sharepointdocumentlocation WHERE regardingobjectid=? AND fullurl IS NOT NULL AND fullurl<>'^' AND siteid IS NOT NULL", entity.Id))
			{
				if (!r.Read())
					return null;
				return new DocumentLocation { Id = r.GetGuid(0), SiteId = r.GetGuid(1), FullUrl = r.GetString(2), Regarding = entity };
			}
		}

		/// <summary>
		/// Creates the record's folder "{name}_{ID}" in its entity's document library location and saves it
		/// (it is uploaded with the next sync).
		/// </summary>
		public static DocumentLocation Create(IReference entity)
		{
			Guid parentId, siteId;
			string parentUrl;
			using (var r = Database.Instance.ExecuteReader("SELECT sharepointdocumentlocationid, siteid, fullurl FROM sharepointdocumentlocation WHERE regardingobjectid IS NULL AND relativeurl=? AND fullurl IS NOT NULL AND fullurl<>'^' AND siteid IS NOT NULL", entity.EntityName))
			{
				if (!r.Read())
					throw new InvalidOperationException("No SharePoint document library location for entity " + entity.EntityName);
				parentId = r.GetGuid(0);
				siteId = r.GetGuid(1);
				parentUrl = r.GetString(2);
			}
			string folder = NormalizeFolderName(entity.PrimaryName) + "_" + entity.Id.ToString("N").ToUpperInvariant();
			var location = new DynamicEntity("sharepointdocumentlocation") { IsNew = true };
			location.Id = Guid.NewGuid();
			location["name"] = folder;
			location["relativeurl"] = folder;
			location["parentsiteorlocation"] = new Reference(parentId, "sharepointdocumentlocation");
			location["regardingobjectid"] = new Reference(entity.Id, entity.EntityName, entity.PrimaryName);
			location.Save();
			string fullUrl = parentUrl + "/" + folder;
			Database.Instance.ExecuteSingleNonQuery("UPDATE sharepointdocumentlocation SET FullUrl=?, SiteId=? WHERE sharepointdocumentlocationid=?", fullUrl, siteId, location.Id);
			return new DocumentLocation { Id = location.Id, SiteId = siteId, FullUrl = fullUrl, Regarding = entity };
		}

		/// <summary>Places the document (renvaren_sharepointdoc) in this folder under its renvaren_filename and saves it.</summary>
		public void AddDocument(DynamicEntity document)
		{
			document["renvaren_regardingid"] = new Reference(Regarding.Id, Regarding.EntityName, Regarding.PrimaryName);
			document["renvaren_siteid"] = SiteId;
			document["renvaren_relativepath"] = FullUrl + "/" + document.TryGetValue<string>("renvaren_filename");
			if (document.Meta["renvaren_source"] != null)
				document["renvaren_source"] = Source;
			document.Save();
		}

		static string NormalizeFolderName(string name)
		{
			return DocumentSync.NormalizeName(name) ?? "";
		}
	}
}
