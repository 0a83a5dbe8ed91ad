/*
 * Registration run states and registration schema types, each explicitly numbered from zero
 * (Invalid, Empty).
 */
namespace MobileCrm.Data.WebService.Xrm
{
	public enum RegistrationStatus
	{
		Invalid = 0,
		Running = 1,
		Success = 2,
		Error = 3,
		Stopped = 4
	}

	public enum RegistrationSchemaType
	{
		Empty = 0,
		AdvancedSales = 1,
		SimpleSales = 2,
		ExternalCustomer = 3,
		FieldService = 4,
		Inspection = 5,
		Routes = 6,
		Common = 7,
		ConsumerAppResource = 8,
	}
}
