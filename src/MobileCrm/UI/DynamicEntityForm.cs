/*
 * Binds the generic dynamic entity form to DynamicEntity and adds no members of its own.
 */
using MobileCrm.Data;
using Renvaren.Controls.CommonControls;
using Renvaren.UI;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.Data;



namespace MobileCrm.UI
{
	public class DynamicEntityForm : DynamicEntityForm<DynamicEntity>
	{
	}
}
