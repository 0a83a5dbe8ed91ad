/*
 * Wraps a 32-bit ARGB value and converts it on demand into a platform color of type T, using the
 * shared static GetColor delegate. That delegate must be assigned before Color or Precalculate is
 * read. Equality, hashing, the casts and the hex text form all use only the integer. The converted
 * color is a per-instance cache, filled on first access.
 */
using System;

namespace Renvaren.UI
{
    public struct AppColor<T> : IEquatable<AppColor<T>>
    {
        #region Private fields

        private uint _argb;
        private T _color;
        #endregion

        #region Properties
        /// <summary>
        /// Shared by every AppColor with the same T. Precalculate invokes it without a null check,
        /// so it must be set first.
        /// </summary>
        public static Func<uint, T> GetColor;

        public uint ARGB { readonly get => _argb; private set => _argb = value; }

        public T Color
        {
            get
            {
                Precalculate();
                return _color;
            }
            private set => _color = value;
        }

        #endregion

        #region Constructors

        public AppColor(uint color)
        {
            this.ARGB = color;
            this._color = default;
        }

        /// <summary>
        /// Precalculates the color represented by its integral value.
        /// </summary>
        public bool Precalculate()
        {
            // A converted color equal to default(T) counts as not yet computed, so it is converted
            // again on each read. Returns true only when the conversion ran.
            if (_color == null || _color.Equals(default(T)))
            {
                _color = GetColor(ARGB);
                return true;
            }
            return false;
        }
        #endregion

        #region cast operators
        public static implicit operator int(AppColor<T> appColor)
        {
            // In an unchecked context, 0xFF000000 becomes -16777216, and casting back through the
            // int operator restores the same bits.
            return (int)appColor.ARGB;
        }

        public static implicit operator uint(AppColor<T> appColor)
        {
            return appColor.ARGB;
        }
        
        public static implicit operator string(AppColor<T> appColor)
        {
            return appColor.ToString();
        }
        #endregion
        
        #region Equality operators

        public static implicit operator T(AppColor<T> appColor)
        {
            return appColor.Color;
        }

        public static implicit operator AppColor<T>(int appColor)
        {
            return new AppColor<T>((uint)appColor);
        }

        public static implicit operator AppColor<T>(uint appColor)
        {
            return new AppColor<T>(appColor);
        }

        public static bool operator ==(AppColor<T> left, AppColor<T> right)
        {
            return left.ARGB == right.ARGB;
        }

        public static bool operator !=(AppColor<T> left, AppColor<T> right)
        {
            return left.ARGB != right.ARGB;
        }
        #endregion

        public bool IsTransparent
        {
            // Alpha sits in the top byte, so 0x00FFFFFF is transparent and 0x01000000 is not.
            get { return (this.ARGB & 0xFF000000) == 0; }
        }

        #region Methods

        public override string ToString()
        {
            // Zero padded to eight digits, so alpha is kept: 0x00FF0000 gives "#00FF0000", while
            // 0xFF0000FF gives "#FF0000FF".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X8}", ARGB);
        }

        public override int GetHashCode()
        {
            return ARGB.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Anything that is not an AppColor of the same T, including null, is unequal.
            if (obj is AppColor<T>)
            {
                AppColor<T> color = (AppColor<T>)obj;
                return Equals(color);
            }
            return false;
        }

        public bool Equals(AppColor<T> color)
        {
            // The cached color is ignored, which keeps this consistent with GetHashCode and the ==
            // and != operators.
            return color.ARGB == ARGB;
        }
        public bool IsDark => UintColor.IsColorDark(ARGB);

        #endregion
    }

}
