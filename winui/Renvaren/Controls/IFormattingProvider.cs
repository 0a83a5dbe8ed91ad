namespace Renvaren.Controls
{
	/// <summary>
	/// Supplies a format for displayed values and the text shown when a value is null.
	/// </summary>
	public interface IFormattingProvider // moved to public because it can be used as base class for a public field
	{
		string FormatString { get; }
		
		string NullText { get; }
	}
}
