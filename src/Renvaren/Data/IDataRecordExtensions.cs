/*
 * Extension methods read a column by ordinal from an IDataRecord and turn a database null into a
 * C# null, returning a nullable of the requested type. Each reads the value once with GetValue and
 * then converts it with a direct cast. A cast only unboxes the exact stored type, so a column
 * holding a short read through GetSafeInt32 throws InvalidCastException instead of widening.
 */
using System;
using System.Data;

namespace Renvaren.Data
{
    public static class IDataRecordExtensions
    {
        public static string GetSafeString(this IDataRecord rec, int ordinal)
        {
            // Database nulls arrive as DBNull.Value, not null, which is why each method compares
            // against DBNull.
            object val = rec.GetValue(ordinal);
            // Any value that is not DBNull is cast to string, so a numeric column throws
            // InvalidCastException.
            if (val != DBNull.Value)
                return (string)val;

            return null;
        }

        public static int? GetSafeInt32(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            // A boxed long throws here instead of narrowing, because unboxing needs the exact
            // type.
            return (int)val;
        }

        public static long? GetSafeInt64(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            return (long)val;
        }

        public static DateTime? GetSafeDateTime(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            return (DateTime)val;
        }

        public static Guid? GetSafeGuid(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            return (Guid)val;
        }

        public static bool? GetSafeBoolean(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            return (bool)val;
        }

        public static decimal? GetSafeDecimal(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            return (decimal)val;
        }

        public static double? GetSafeDouble(this IDataRecord rec, int ordinal)
        {
            object val = rec.GetValue(ordinal);
            if (val == DBNull.Value)
                return null;

            return (double)val;
        }
    }
}
