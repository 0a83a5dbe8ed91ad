namespace Renvaren.Core.Drawing
{
    /// <summary>
    /// Alpha format.
    /// </summary>
    public enum AlphaFormat : byte
    {
        /// <summary>
        /// AC_SRC_ALPHA
        /// </summary>
        AC_SRC_ALPHA = 0x01,
    }

    /// <remarks>
    ///     BlendFunction represents BLENDFUNCTION of the API.
    /// </remarks>
    public struct BlendFunction
    {
        /// <summary>
        /// Field order and byte size must stay as they are, because this mirrors the four-byte
        /// native BLENDFUNCTION.
        /// </summary>
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// Blend operation.
    /// </summary>
    public enum BlendOperation : byte
    {
        /// <summary>
        /// AC_SRC_OVER
        /// </summary>
        AC_SRC_OVER = 0x00,
    }
}
