namespace MobileCrm.Model
{
	/// <summary>
	/// Repair task code answer stored in taskresponse.integerresponse.
	/// </summary>
	public enum RepairTaskCodeEnum
	{
		None = 0,
		Pass = 1,
		Fail = 2,
		Repaired = 3
	}
}
