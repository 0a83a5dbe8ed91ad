/*
 * Three states a phone combo can be in: normal, focused or disabled.
 */
namespace Renvaren.Controls
{
  public enum PhoneComboState
  {
    Normal,
    Focused,
    Disabled
  }
}
