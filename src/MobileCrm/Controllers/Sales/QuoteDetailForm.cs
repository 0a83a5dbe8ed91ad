using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity quotedetail
	/// </summary>
	public class QuoteDetailForm : SalesEntityDetailForm<Quote, QuoteDetail>
	{
	}
}
