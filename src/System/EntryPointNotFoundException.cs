/*
 * Declares an exception type that derives directly from Exception and adds only a parameterless
 * constructor.
 */
namespace System;

public class EntryPointNotFoundException : Exception
{
    public EntryPointNotFoundException()
    {
    }
}
