using System;
using Renvaren.UI;

namespace MobileCrm
{
	/// <summary>
	/// Utility class for extending the framework.
	/// </summary>
	internal static class CustomDetailSetup
	{
		/// <summary>
		/// Creates a custom detail item for certain property types.
		/// </summary>
		/// <param name="view">Detail view that will contain created item.</param>
		/// <param name="propertyType">CLR type of the entity property.</param>
		/// <returns>An item created based on the property type or null if the controller should create the item.</returns>
		public static IDetailItem CreateItem(IDetailView view, Type propertyType)
		{
			// Only ProductPriceLevel properties get a custom item; every other type returns null
			// so the calling controller builds its default item.
			if (propertyType == typeof(MobileCrm.Model.ProductPriceLevel))
			{
				Renvaren.UI.IDetailItemComboBox item = view.CreateItem<Renvaren.UI.IDetailItemComboBox>();
				// The combo box shows each price level by its UnitName.
				item.DisplayMember = "UnitName";
				return item;
			}
			return null;
		}
	}
}
