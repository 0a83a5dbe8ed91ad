using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity quote
	/// </summary>
	public class QuoteForm : SalesEntityForm<Quote, QuoteDetail>
	{
	}
}
