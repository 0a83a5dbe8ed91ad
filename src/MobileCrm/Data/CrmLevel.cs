namespace MobileCrm.Data
{
	/// <summary>
	/// Specifies the importance level of this CRM attribute to its format. 
	/// </summary>
	public enum CrmLevel
	{
		/// <summary>
		/// No importance predefined
		/// </summary>
		None = 0,

		/// <summary>
		/// Important CRM attribute used by the system;
		/// </summary>
		SystemRequired = 1,

		/// <summary>
		/// Important CDM attribute;
		/// </summary>
		Required = 2,

		/// <summary>
		/// Semi-important CDM attribute;
		/// </summary>
		Recommended = 3,

		/// <summary>
		/// Read-only CDM attribute
		/// </summary>
		ReadOnly = 4
	}
}
