using System.Collections.Generic;
using MobileCrm.Salesforce.Common.Model;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Form of a Salesforce activity (task, event, service appointment): the record its "what"
	/// field points to is loaded after the form loads and after the field changes, and handed to
	/// OnWhatIdLoaded.
	/// </summary>
	public class SalesforceActivityForm<TEntity> : SalesforceEntityForm<TEntity> where TEntity : SalesforceActivityEntity
	{
		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);
			LoadWhatId();
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			base.OnDetailViewItemChanged(item);
			if (item.Name == Entity.WhatIdFieldName)
				LoadWhatId();
		}

		void LoadWhatId()
		{
			if (Entity.WhatId == null)
				OnWhatIdLoaded(null);
			else
				TryLoadReferencePropertyAsync<SalesforceEntity>(Entity.WhatIdFieldName, Entity, null, OnWhatIdLoaded);
		}

		/// <summary>
		/// The record the activity relates to ("what"), or null when there is none.
		/// </summary>
		protected virtual void OnWhatIdLoaded(SalesforceEntity value)
		{
		}
	}
}
