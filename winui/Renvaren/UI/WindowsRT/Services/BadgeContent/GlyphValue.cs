/*
 * Badge glyph choices, with None first and so the zero value.
 */
namespace Renvaren.UI.WindowsRT.Services.BadgeContent
{
	public enum GlyphValue
	{
		None,
		Activity,
		Alert,
		Available,
		Away,
		Busy,
		NewMessage,
		Paused,
		Playing,
		Unavailable,
		Error,
		Attention,
		Alarm,
	}
}
