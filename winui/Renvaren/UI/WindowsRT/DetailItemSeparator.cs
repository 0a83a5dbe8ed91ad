/*
 * A detail item with no editor used as a separator; Validate always reports false and ignores
 * writes, and measuring shrinks its height when no supporting text is shown.
 */
using Renvaren.Controls;

namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	[ItemSerializationAttribute(typeof(DetailItemSeparatorJsonSerializer))]
	class DetailItemSeparator : Renvaren.Controls.DetailItem, IDetailItemSeparator
	{
		private const double EmptySeparatorHeight = 12;

		bool IDetailItem.Validate
		{
			get
			{
				return false;		//no editor to validate
			}
			set
			{
			}
		}

		protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
		{
			var size = base.MeasureOverride(availableSize);

			// With no supporting text shown, a top-positioned label gives height 0 and an empty
			// label gives 12; otherwise the base height is kept.
			if (!SupportingTextVisible || string.IsNullOrEmpty(SupportingText))
			{
				if (ItemStyle != null && ItemStyle.LabelPosition == LabelPosition.Top)
				{
					size.Height = 0;		//no label, no editor,
				}
				else if (string.IsNullOrEmpty(Label))
				{
					size.Height = EmptySeparatorHeight;		//height of label without any text
				}
			}
			
			return size;
		}
	}
}
