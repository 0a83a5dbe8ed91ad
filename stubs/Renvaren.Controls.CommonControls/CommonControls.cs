// Stand-in for the Renvaren.Controls.CommonControls toolkit library: shared border styles.
namespace Renvaren.Controls
{
    public enum RenvarenBorderStyle { None, FixedSingle, Fixed3D }
}

namespace Renvaren.Controls.CommonControls
{
    /// <summary>Converts the toolkit border style to the WinForms one.</summary>
    public static class BorderStyles
    {
        public static System.Windows.Forms.BorderStyle ToBorderStyle(RenvarenBorderStyle style) =>
            style == RenvarenBorderStyle.None ? System.Windows.Forms.BorderStyle.None : style == RenvarenBorderStyle.Fixed3D ? System.Windows.Forms.BorderStyle.Fixed3D : System.Windows.Forms.BorderStyle.FixedSingle;
    }
}
