/*
 * Exposes the shared legacy combo box control through IDetailItemComboBox and ties it to its JSON
 * serializer, adding no behaviour of its own.
 */
namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

    [ItemSerializationAttribute(typeof(DetailItemComboBoxJsonSerializer))]
    class DetailItemComboBoxLegacy : Renvaren.Controls.DetailItemComboBoxLegacy, IDetailItemComboBox
	{
	}
}
