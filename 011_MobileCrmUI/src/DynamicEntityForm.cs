using MobileCrm.Data;
using Renvaren.Controls.CommonControls;
using Renvaren.CustomGeneratedEntities;
using Renvaren.UI;
using Renvaren.UI.UniversalClient;
using Renvaren.Controls.AdvancedComboBox;
using Renvaren.UI.CommonDialogs;
using Renvaren.Data;



namespace MobileCrm.UI
{
	/// <summary>
	/// Non-generic form bound to DynamicEntity.
	/// </summary>
	public class DynamicEntityForm : DynamicEntityForm<DynamicEntity>
	{
	}
}
