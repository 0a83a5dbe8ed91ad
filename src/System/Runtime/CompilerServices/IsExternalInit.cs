#if !NET5_0_OR_GREATER
namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets the compiler emit init-only setters for net48, whose class library lacks this marker type.
/// </summary>
internal static class IsExternalInit
{
}
#endif
