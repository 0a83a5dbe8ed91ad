namespace MobileCrm.Model
{
	/// <summary>
	/// costcode.code values; 2 is the parts (hardware) cost code consumed inventory on a service call uses.
	/// </summary>
	public static class ServiceTypeCode
	{
		public const int HardWare = 2;
	}
}
