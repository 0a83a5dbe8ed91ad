/*
 * Declares items that can merge with one another and be updated from a latitude, longitude and
 * GvmArea.
 */
using Renvaren.UI;

namespace Renvaren.UI.GVM
{
	public interface IGvmItem
	{
		IGvmItem Merge(IGvmItem other);
		IGvmItem Update(double latitude, double longitude, GvmArea area);
	}
}
