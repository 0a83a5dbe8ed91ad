/*
 * Shows a customer read-only and disposes it on close. Before the base load it reloads the
 * customer by id and points the annotation list's relationship at that customer through the
 * objectid property; with no annotation list this step is skipped.
 */
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using System.Collections.Generic;
using System.Linq;


namespace MobileCrm.Controllers.DalveRo
{
    public class CustomerForm : DynamicEntityForm<customer>
    {
		protected override bool CanEdit()
		{
            base.DisposeOnClose = true;
			return false;
		}
		protected override void Load(Dictionary<string, object> options)
		{
			customer _customer = DynamicEntity.LoadByPK<customer>("customer", base.Entity.id);
			BaseEntityList baseEntityList = this.AssociatedViews.FirstOrDefault((BaseEntityList av) => av.EntityName == "annotation");
			if (baseEntityList != null)
			{
				baseEntityList.Relationship.SourceProperty = "objectid";
				baseEntityList.Relationship.Target = _customer;
			}
			base.Load(options);
		}
    }
}
