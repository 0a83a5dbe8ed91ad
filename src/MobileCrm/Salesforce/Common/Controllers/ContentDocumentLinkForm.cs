/*
 * After the base load, fills a missing share type with a default chosen from the linked record's
 * entity type.
 */
using System.Collections.Generic;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	public sealed class ContentDocumentLinkForm : SalesforceEntityForm<ContentDocumentLink>
	{
		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);
			// An existing share type is kept; only a null value is replaced.
			if (Entity.TryGetValue<string>(SalesforceSchema.ContentDocumentLink.Properties.ShareType) == null)
			{
				string linkedEntityType = Entity?.LinkedEntityId?.EntityName;
				Entity.TrySetValue(SalesforceSchema.ContentDocumentLink.Properties.ShareType, SalesforceSchema.ContentDocumentLink.Values.GetDefaultShareType(linkedEntityType));
			}
		}
	}
}
