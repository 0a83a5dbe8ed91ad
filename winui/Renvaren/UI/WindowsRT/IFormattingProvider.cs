/*
 * Exposes a format string and a null text, both read-only.
 */
namespace Renvaren.UI.WindowsRT
{
	public interface IFormattingProvider
	{
		string FormatString { get; }

		string NullText { get; }
	}
}
