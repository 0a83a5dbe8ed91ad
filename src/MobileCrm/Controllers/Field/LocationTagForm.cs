using MobileCrm.Data;
using MobileCrm.UI;
using System;
using System.Collections.Generic;
using Renvaren.Data;
using MobileCrm.Data.Online;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Form for a location tag, linked to the functional location it was opened from.
	/// </summary>
	public class LocationTagForm : DynamicEntityForm<DynamicEntity>
	{
		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);
			// Only a new tag opened from a renvaren_functionallocation relationship gets the parent
			// reference; other origins are left unset.
			if (this.EntityInstance.IsNew && this.Relationship != null && this.Relationship.Target.EntityName.Equals("renvaren_functionallocation"))
			{
				this.EntityInstance.TrySetValue(this.Relationship.SourceProperty, this.Relationship.Target);
			}
		}

	}
}
