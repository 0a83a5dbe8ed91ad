namespace MobileCrm.Data.Logging.Usage.Impl.GA
{
    internal static class ValueNormalizationExtensions
    {
        public const string ValueEmpty = "None";
        public const string ValueNotApplicable = "N/A";
        public const long LongValueNotApplicable = 0L;

        /// <summary>
        /// Replace with default if <paramref name="value"/> is null or empty; return the <see cref="value"/> otherwise.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ForGA(this string value)
        {
            if (value == null) return ValueNotApplicable;
            if (value == string.Empty) return ValueEmpty;
            return value;
        }
    }
}
