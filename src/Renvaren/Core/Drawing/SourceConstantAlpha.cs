/*
 * Names the two ends of a byte alpha: 0 transparent, 255 opaque.
 */
namespace Renvaren.Core.Drawing;

public enum SourceConstantAlpha : byte {
	Transparent = 0,
	Opaque = 0xFF
}
