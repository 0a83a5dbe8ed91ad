namespace Renvaren.UI
{
    /// <summary>
    /// Where a toast message is shown; Default leaves it to the platform.
    /// </summary>
    public enum ToastPosition
    {
        Default,
        Up,
    }
}
