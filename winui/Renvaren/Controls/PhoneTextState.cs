/*
 * Three states for phone text input: normal, focused or disabled.
 */
namespace Renvaren.Controls
{
  public enum PhoneTextState
  {
    Normal,
    Focused,
    Disabled
  }
}
