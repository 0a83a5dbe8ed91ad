/*
 * Holds a mutable pair of single-precision X and Y coordinates; the parameterless default leaves
 * both zero.
 */
#nullable enable

namespace Renvaren.Controls.Internal
{
    public struct PointF
    {
        public float X, Y;

        public PointF(float nx, float ny)
        {
            X = nx;
            Y = ny;
        }
    }
}
