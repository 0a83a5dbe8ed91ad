using MobileCrm.UI;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Controller for entity form of entity fs_agreementjobdate
	/// </summary>
	public class AgreementJobDateForm : DynamicEntityForm
	{
	}
}
