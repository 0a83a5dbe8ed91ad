/*
 * Wraps BaseForm.ScaleCoord for ints, doubles, points and rectangles. Callers choose between
 * truncating and rounding up, and negative values pass through unscaled.
 */
using System;
using Renvaren.UI;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    public static class ListStyle
    {
        public static int ScaleCoord(int coord)
        {
            return ScaleCoord(coord, false);
        }

        /// <summary>
        /// If the scaled value is 12.3, up gives 13 and otherwise the result is 12.
        /// </summary>
        public static int ScaleCoord(int coord, bool up)
        {
            double retVal = ScaleCoord((double)coord);

            if (up)
            {
                return (int)Math.Ceiling(retVal);
            }
            else
            {
                return (int)retVal;
            }
        }

        public static double ScaleCoord(double coord)
        {
            if (coord < 0)
                return coord;

            return BaseForm.ScaleCoord((float)coord);
        }

        public static Point ScaleCoord(Point pt, bool up)
        {
            return new Point(ScaleCoord(pt.X, up), ScaleCoord(pt.Y, up));
        }

        /// <summary>
        /// Position is truncated while size is rounded up, so truncation never shrinks the scaled
        /// width or height.
        /// </summary>
        public static Rectangle ScaleRect(Rectangle r)
        {
            r = new Rectangle(ScaleCoord(r.X), ScaleCoord(r.Y), ScaleCoord(r.Width, true), ScaleCoord(r.Height, true));
            return r;
        }
    }
}
