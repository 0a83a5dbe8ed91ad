namespace MobileCrm.Model
{
	/// <summary>
	/// Response type numbers compared with a response's int responsetype.
	/// </summary>
	public static class ResponseDataType
	{
		public const int TaskResponseString = (int)ResponseType.String;
		public const int TaskResponseLookUp = (int)ResponseType.List;
	}
}
