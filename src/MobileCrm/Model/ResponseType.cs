namespace MobileCrm.Model
{
	/// <summary>
	/// taskresponse.responsetype values the task form branches on (numbering of taskresponse's header):
	/// 1 is a string answer, 4 an integer link answer (yes/no), 5 a string link answer (response list).
	/// </summary>
	public enum ResponseType
	{
		String = 1,
		YesNo = 4,
		List = 5
	}
}
