using System;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Util
{
	/// <summary>
	/// Helpers of the field service forms for their detail items.
	/// </summary>
	public static class DetailItemExtensions
	{
		/// <summary>
		/// The field must be filled before saving: not nullable and validated.
		/// </summary>
		public static void MakeFieldRequired(this IDetailItem item)
		{
			item.IsNullable = false;
			item.Validate = true;
		}

		/// <summary>
		/// The field may stay empty.
		/// </summary>
		public static void MakeFieldNotRequired(this IDetailItem item)
		{
			item.IsNullable = true;
		}

		/// <summary>
		/// The item as its specific kind (text box, numeric, ...).
		/// </summary>
		public static T As<T>(this IDetailItem item) where T : class, IDetailItem
		{
			return (T)item;
		}

		/// <summary>
		/// A new item of the view for a value of the given type, with the given label text.
		/// </summary>
		public static IDetailItem CreateDetailItem(this IDetailView view, string label, Type type)
		{
			var item = DetailViewBuilder.CreateDetailItem(view, label, type, null, true, false);
			item.Label = label;
			return item;
		}
	}
}
