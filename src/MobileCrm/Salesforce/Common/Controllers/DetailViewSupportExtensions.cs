using System.Linq;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Field rules of a Salesforce form, applied to the detail items of the property's name.
	/// </summary>
	public static class DetailViewSupportExtensions
	{
		public static void TrySetPropertyEnabled(this IDetailViewSupport form, string propertyName, bool enabled)
		{
			form.DetailViews.TrySetItemEnabled(propertyName, enabled);
		}

		public static void TrySetPropertyVisible(this IDetailViewSupport form, string propertyName, bool visible)
		{
			form.DetailViews.ForAll(item => item.IsVisible = visible, propertyName);
		}

		public static void TrySetPropertiesEnabled(this IDetailViewSupport form, bool enabled, params string[] propertyNames)
		{
			if (propertyNames == null || propertyNames.Length == 0)
				return;
			form.DetailViews.ForAll(item => item.IsEnabled = enabled, propertyNames);
		}

		public static void TrySetPropertiesVisible(this IDetailViewSupport form, bool visible, params string[] propertyNames)
		{
			if (propertyNames == null || propertyNames.Length == 0)
				return;
			form.DetailViews.ForAll(item => item.IsVisible = visible, propertyNames);
		}

		/// <summary>
		/// Enables or disables the detail items named itemName (items that show no property of
		/// the record too).
		/// </summary>
		public static void TrySetItemEnabled(this IDetailViewSupport form, string itemName, bool enabled)
		{
			form.DetailViews.TrySetItemEnabled(itemName, enabled);
		}

		/// <summary>
		/// A required field may not stay empty: its items are made not nullable.
		/// </summary>
		public static void TrySetPropertiesRequired(this IDetailViewSupport form, bool required, params string[] propertyNames)
		{
			if (propertyNames == null || propertyNames.Length == 0)
				return;
			form.DetailViews.ForAll(item => item.IsNullable = !required, propertyNames);
		}

		public static bool HasField(this IDetailViewSupport form, string propertyName)
		{
			return form.DetailViews.DetailItems.Any(item => item.Name == propertyName);
		}

		/// <summary>
		/// Lookups are filtered by the record's account only where the form shows the account.
		/// </summary>
		public static bool IsAccountFilteringDisabled(this IDetailViewSupport form)
		{
			return !form.HasField("accountid");
		}
	}
}
