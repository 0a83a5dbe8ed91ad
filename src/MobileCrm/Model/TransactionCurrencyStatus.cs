namespace MobileCrm.Model
{
	/// <summary>
	///   Status for transaction currency.
	/// </summary>
	public enum TransactionCurrencyStatus
	{
		/// <summary>
		/// Status codes are 1 and 2 and are offset from TransactionCurrencyState, so do not cast
		/// between the two.
		/// </summary>
		Active = 1,
		Inactive = 2
	}
}
