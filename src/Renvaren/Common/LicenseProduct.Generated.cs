/*
 * License product numbers. Free is -1, so default(LicenseProduct) is External (0).
 */
namespace Renvaren.Common
{
	public enum LicenseProduct
	{
		Free = -1,
		External = 0,
		Core = 1,
		Inspections = 2,
		Routes = 3,
		Guides = 4,
		DocsPlus = 5,
		StepsPlus = 6,
		FormsPlus = 7,
		Essential = 8,
		CommonControls = 9,
		JSBridge = 10,
		ChildEntities = 11,
		Agent = 12,
		Mocobridge = 13,
	}
}
