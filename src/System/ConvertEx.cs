/*
 * Reports whether a value is the database-null marker, using a type test.
 */
namespace System;

public static class ConvertEx
{
    public static bool IsDBNull(object? o)
    {
        return o is DBNull;
    }
}
