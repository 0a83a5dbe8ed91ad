using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// List of Salesforce records.
	/// </summary>
	public class SalesforceEntityList<TEntity> : DynamicEntityList<TEntity> where TEntity : SalesforceEntity
	{
		/// <summary>
		/// Options of a combo property of record; by default the property's own metadata options.
		/// </summary>
		protected virtual void CreatePropertyComboItemsAsync(MetaProperty propMeta, TEntity record, Action<List<KeyValuePair<string, object>>> continueWith)
		{
			continueWith(DetailViewBuilder.CreatePropertyComboItems(propMeta, false));
		}
	}
}
