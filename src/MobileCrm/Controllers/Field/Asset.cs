using System;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Typed wrapper over the "fs_asset" record. The asset's properties are the "renvaren_property"
	/// records whose object is the asset; their values are logged as "renvaren_propertylog".
	/// </summary>
	public class Asset : DynamicEntity
	{
		public Asset() : base("fs_asset")
		{
		}

		/// <summary>
		/// A fetch of the properties belonging to the asset with the given id.
		/// </summary>
		public static Fetch GetAssetPropertiesFetch(Guid id)
		{
			var fetch = new Fetch("renvaren_property");
			fetch.Entity.Filter.Where("renvaren_objectid", id);
			return fetch;
		}
	}
}
