using System;
using MobileCrm.UI;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Controller for entity list of entity renvaren_propertylog
	/// </summary>
	public class PropertyLogList : DynamicEntityList
	{
		Guid? m_assetId;

		/// <summary>
		/// Shows only the logs of the given asset's properties and reloads the list.
		/// </summary>
		public void UpdatePropertyFilter(Guid assetId)
		{
			m_assetId = assetId;
			if (IsLoaded)
				Reload();
		}

		protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
			base.CustomizeQuery(filterText, fetch);
			if (m_assetId.HasValue)
				fetch.Entity.Filter.Where("renvaren_objectid", m_assetId.Value);
		}
	}
}
