namespace MobileCrm.Model
{
	/// <summary>
	/// Yes/no answer stored in taskresponse.integerresponse; 1 (No) is the value the skip checks look for.
	/// </summary>
	public enum YesNoEnum
	{
		None = 0,
		No = 1,
		Yes = 2
	}
}
