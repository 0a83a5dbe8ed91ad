/*
 * Four visual states a button can be in, including pointer-over.
 */
namespace Renvaren.Controls
{
	public enum ButtonState
	{
		Normal,
		Pressed,
		Disabled,
		PointerOver
	}
}
