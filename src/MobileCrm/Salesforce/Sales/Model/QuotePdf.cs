/*
 * Quote PDF record that FillFromQuote populates from a quote: it stores a reference to the quote,
 * copies the discount and grand total, and sets the creator to the current user.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
	public class QuotePdf : SalesforceEntity
	{
		private double? Discount
		{
			get => TryGetValue<double?>(QuotePdfSchema.Discount);
			set => TrySetValue(QuotePdfSchema.Discount, value);
		}

		private decimal? GrandTotal
		{
			get => TryGetValue<decimal?>(QuotePdfSchema.GrandTotal);
			set => TrySetValue(QuotePdfSchema.GrandTotal, value);
		}

		private IReference QuoteId
		{
			get => TryGetValue<IReference>(QuotePdfSchema.QuoteId);
			set => TrySetValue(QuotePdfSchema.QuoteId, value);
		}

		public void FillFromQuote(DynamicEntity quote)
		{
			// A null quote leaves the record completely unchanged.
			if (quote == null)
				return;

			QuoteId = quote;

			var discount = quote.TryGetValue<double?>(QuoteSchema.Discount);
			// A missing discount or grand total on the quote keeps the PDF's existing value
			// instead of clearing it.
			if (discount.HasValue)
			{
				Discount = discount.Value;
			}

			var grandTotal = quote.TryGetValue<decimal?>(QuoteSchema.GrandTotal);
			if (grandTotal.HasValue)
			{
				GrandTotal = grandTotal.Value;
			}

			CreatedById = SalesforceMetadata.CurrentUserId;
		}
	}
}
