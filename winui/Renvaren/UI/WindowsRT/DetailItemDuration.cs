/*
 * Exposes the shared duration control through IDetailItemDuration, passing the untyped interface
 * Value straight to the control's Value with no conversion.
 */
namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	[ItemSerializationAttribute(typeof(DetailItemDurationJsonSerializer))]
	class DetailItemDuration : Renvaren.Controls.DetailItemDuration, IDetailItemDuration
	{
		object IDetailItem.Value
		{
			get
			{
				return this.Value;
			}
			set
			{
				this.Value = value;
			}
		}
	}
}
