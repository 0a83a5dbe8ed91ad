namespace MobileCrm.UI
{
	/// <summary>
	/// Contact detail kinds; used by action bar controls
	/// </summary>
	public enum ContactDetailKind
	{
		/// <summary>
		/// Navigation to a customer was requested
		/// </summary>
		Customer = 0,
		/// <summary>
		/// Call request
		/// </summary>
		Call = 1,
		/// <summary>
		/// Email request
		/// </summary>
		Email = 2,
		/// <summary>
		/// SMS request
		/// </summary>
		Sms = 3,
		/// <summary>
		/// Web request
		/// </summary>
		Web = 4,
		/// <summary>
		/// Customer weather request
		/// </summary>
		Weather = 5,
		/// <summary>
		/// Auxiliary constant value useful in enumerations
		/// </summary>
		Count
	}
}
