using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for the product line list of entity quotedetail
	/// </summary>
	public class QuoteDetailList : SalesDetailEntityList<Quote, QuoteDetail>
	{
	}
}
