/*
 * Edits a many-to-many relation from a list. Adding first queries whether the record is already
 * linked to the relationship target and links it only when the query returns nothing. The Delete
 * row button unlinks the record. Both paths go through ManyToManyReference.UpdateRecord, with a
 * wait indicator shown and errors passed to SayError.
 */
using System.Collections.Generic;

using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI
{
	public class ManageManyToManyEntityList:DynamicEntityList
	{
		protected override IList<string> GetRowButtons(ListTemplateManager.RowInfo row)
		{
			return ListController.DeleteButton;
		}

		public void TryAdd(IReference entity)
		{
			var meta = entity.Meta;
			var primaryKey = meta.PrimaryKeyName;

			var fetch = new Fetch(meta);
			fetch.Entity.AddAttribute(primaryKey, true);
			fetch.Entity.Filter.Where(primaryKey, entity.Id);

			Entity sourceEntity = fetch.Entity;
			// With an intersect entity, the query inner-joins it on the record's primary key, so
			// the filter below applies to the link rows.
			if (!string.IsNullOrEmpty(Relationship.IntersectEntity)) {
				sourceEntity = sourceEntity.AddLink(Relationship.IntersectEntity, Relationship.IntersectProperty, 
					primaryKey, "inner");
			}
			// The "@virtual" source property skips the target filter.
			if (Relationship.SourceProperty != "@virtual") {
				sourceEntity.Filter.Where(Relationship.SourceProperty, Relationship.Target.Id);
			}
			var repo = new DynamicRepository(fetch, null, false);
			repo.LoadSingle(IsOnline, (z, ex) => {
				if (ex != null) {
					SayError(ex);
				} else if (z == null) {
					ManageManyToMany(true, entity);
				}
			}, () => ListView.Form.ShowLocalizedWait("Msg.Adding"));
		}

		protected override void OnButtonClick(IListView view,string buttonName, DynamicEntity entity, int row)
		{
			if (buttonName == "Delete")
				ManageManyToMany(false, entity);
		}

		private void ManageManyToMany(bool addOrRemove, IReference entity)
		{
			var rel = Relationship;
			ManyToManyReference.UpdateRecord(IsOnline, rel.IntersectEntity, rel.IntersectProperty, rel.Target, entity, addOrRemove,
				SayError, ShowPleaseWait);
		}

		private System.IDisposable ShowPleaseWait()
		{
			return ListView.Form.ShowLocalizedWait("Cmd.Saving");
		}
	}
}
