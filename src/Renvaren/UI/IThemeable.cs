namespace Renvaren.UI
{
    /// <summary>
    /// Implementers reapply colours and fonts here whenever the theme changes.
    /// </summary>
    public interface IThemeable
    {
        /// <summary>
        /// Applies the current theme.
        /// </summary>
        void OnThemeChanged();
    }
}
