using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// The items of this platform draw with <see cref="DetailViewItemStyle{T}"/> of Color; a style the
    /// program built as a plain <see cref="DetailViewItemStyle"/> is copied into one through the
    /// shared <see cref="IDetailViewItemStyle"/> members.
    /// </summary>
    internal static class DetailViewItemStyleExtensions
    {
        public static DetailViewItemStyle<Color> ToPlatformStyle(this IDetailViewItemStyle style)
        {
            if (style == null || style is DetailViewItemStyle<Color>)
                return (DetailViewItemStyle<Color>)style;
            var rv = new DetailViewItemStyle<Color>();
            foreach (var p in typeof(IDetailViewItemStyle).GetProperties())
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                    p.SetValue(rv, p.GetValue(style));
            return rv;
        }
    }
}
