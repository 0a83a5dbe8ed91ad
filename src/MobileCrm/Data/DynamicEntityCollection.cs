using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MobileCrm.Data
{
	/// <summary>
	/// Child records of an entity; records removed from the list are kept in Deleted until the parent is saved.
	/// </summary>
	public class DynamicEntityCollection : BindingList<DynamicEntity>
	{
		public string EntityName { get; set; }

		/// <summary>
		/// Removed records that exist in the database; null when none.
		/// </summary>
		public List<DynamicEntity> Deleted { get; set; }

		public bool IsDirty { get; set; }

		/// <summary>
		/// Creates the new records of CreateNew; by default the repository's new instance of EntityName.
		/// </summary>
		public Func<DynamicEntity> CreateNewCallback { get; set; }

		/// <summary>
		/// A new record for the collection (not added to it).
		/// </summary>
		public DynamicEntity CreateNew()
		{
			if (CreateNewCallback != null)
				return CreateNewCallback();
			return DynamicRepository.GetInstance(EntityName, GetItemType(), true).CreateNewInstance();
		}

		protected virtual Type GetItemType()
		{
			return null;
		}

		/// <summary>
		/// Tells the listeners that the whole list changed.
		/// </summary>
		public void OnListReset()
		{
			ResetBindings();
		}

		void MarkDeleted(DynamicEntity item)
		{
			if (!item.IsNew)
			{
				if (Deleted == null)
					Deleted = new List<DynamicEntity>();
				Deleted.Add(item);
			}
		}

		protected override void RemoveItem(int index)
		{
			MarkDeleted(this[index]);
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (var item in Items)
				MarkDeleted(item);
			base.ClearItems();
		}

		protected override void OnListChanged(ListChangedEventArgs e)
		{
			IsDirty = true;
			base.OnListChanged(e);
		}
	}
}
