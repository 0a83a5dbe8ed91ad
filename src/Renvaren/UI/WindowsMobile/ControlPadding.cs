/*
 * Static helpers that treat a Rectangle as padding rather than a box: X is left, Y is top, Width
 * is right and Height is bottom. Scale resizes that padding, and Apply shrinks a bounds rectangle
 * by it in place.
 */
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    internal static class ControlPadding
    {
        public static Rectangle Create(int all)
        {
            return new Rectangle(all, all, all, all);
        }

        public static Rectangle Create(int width, int height)
        {
            return new Rectangle(width, height, width, height);
        }

        /// <summary>
        /// Each side is multiplied and then cast to int, which truncates toward zero, so 5 scaled
        /// by 1.5 becomes 7, not 8.
        /// </summary>
        public static void Scale(ref Rectangle rect, SizeF factor)
        {
            rect.X = (int)(rect.X * factor.Width);
            rect.Y = (int)(rect.Y * factor.Height);
            rect.Width = (int)(rect.Width * factor.Width);
            rect.Height = (int)(rect.Height * factor.Height);
        }

        /// <summary>
        /// Shifts the origin by left/top and shrinks the size by both opposing sides; with rect
        /// (0,0,100,50) and padding Create(5,3) = (5,3,5,3), rect becomes (5,3,90,44).
        /// </summary>
        public static void Apply(ref Rectangle rect, ref Rectangle padding)
        {
            rect.X += padding.X;
            rect.Y += padding.Y;
            rect.Width -= padding.Width + padding.X;
            rect.Height -= padding.Height + padding.Y;
        }
    }
}
