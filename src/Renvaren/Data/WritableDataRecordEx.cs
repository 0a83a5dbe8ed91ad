/*
 * Writes a value by column name, returning false without writing when GetOrdinal reports a
 * negative ordinal.
 */
namespace Renvaren.Data
{
    public static class WritableDataRecordEx
    {
        public static bool TrySetValue(this IWritableDataRecord rec, string columnName, object value)
        {
            int ordinal = rec.GetOrdinal(columnName);
            if (ordinal < 0)
                return false;

            rec.SetValue(ordinal, value);
            return true;
        }
    }
}
