/*
 * Read-only view of a placed hologram: whether it floats, and its position.
 */
namespace Renvaren.UI
{
	public interface IVisualHologram
	{
		bool IsFloating
		{
			get;
		}

		float[] Position
		{
			get;
		}
	}
}
