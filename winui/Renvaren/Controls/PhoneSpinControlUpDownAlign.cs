using System;

namespace Renvaren.Controls
{
    /// <summary>
    /// Indicates the position of the spin control's buttons.
    /// </summary>
    [Flags]
    public enum PhoneSpinControlUpDownAlign
    {
        /// <summary>
        /// The buttons are aligned none.
        /// </summary>
        None = 0,

        /// <summary>
        /// The buttons are aligned vertically on the right.
        /// </summary>
        Right = 0x1,

        /// <summary>
        /// The buttons are aligned vertically on the left.
        /// </summary>
        Left = 0x2,

        /// <summary>
        /// The buttons are aligned horizontally next to each other.
        /// </summary>
        HorizontalSplit = 0x4,

        /// <summary>
        /// The buttons are aligned horizontally on the top.
        /// </summary>
        Top = 0x8,

        /// <summary>
        /// The buttons are aligned horizontally on the bottom.
        /// </summary>
        Bottom = 0x10,

        /// <summary>
        /// The buttons are aligned vertically next to each other.
        /// </summary>
        VerticalSplit = 0x20,
    }
}
