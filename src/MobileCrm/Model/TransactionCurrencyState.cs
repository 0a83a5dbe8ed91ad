namespace MobileCrm.Model
{
	/// <summary>
	///   State for transaction currency.
	/// </summary>
	public enum TransactionCurrencyState
	{
		/// <summary>
		/// State codes are 0 and 1, while the matching status codes are 1 and 2.
		/// </summary>
		Active = 0,
		Inactive = 1
	}
}
