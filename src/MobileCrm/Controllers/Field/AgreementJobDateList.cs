using MobileCrm.UI;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Controller for entity list of entity fs_agreementjobdate
	/// </summary>
	public class AgreementJobDateList : DynamicEntityList
	{
	}
}
