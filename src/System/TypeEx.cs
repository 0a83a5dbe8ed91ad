/*
 * Recreates Type-style reflection members on top of TypeInfo. GetTypeCode maps primitive types and
 * string to their codes, maps enums to Int32, and maps other non-null types to Object. Both
 * GetField overloads walk from the given type up its base-class chain and stop after object. The
 * flag-taking overload turns the Instance/Static and Public/NonPublic pairs into optional filters
 * through AnalyzeBindingFlags, and it scans the whole chain so it can detect duplicates.
 */
using System.Linq;
using System.Reflection;

namespace System;

public static class TypeEx
{
    public static TypeCode GetTypeCode(this Type type)
    {
        System.Reflection.TypeInfo ti = type.GetTypeInfo();
        if (type == typeof(bool)) return TypeCode.Boolean;
        if (type == typeof(byte)) return TypeCode.Byte;
        if (type == typeof(DateTime)) return TypeCode.DateTime;
        if (type == typeof(decimal)) return TypeCode.Decimal;
        if (type == typeof(double)) return TypeCode.Double;
        if (type == typeof(char)) return TypeCode.Char;
        if (type == typeof(short)) return TypeCode.Int16;
        if (type == typeof(int)) return TypeCode.Int32;
        if (type == typeof(long)) return TypeCode.Int64;
        if (type == typeof(sbyte)) return TypeCode.SByte;
        if (type == typeof(float)) return TypeCode.Single;
        if (type == typeof(string)) return TypeCode.String;
        if (type == typeof(ushort)) return TypeCode.UInt16;
        if (type == typeof(uint)) return TypeCode.UInt32;
        if (type == typeof(ulong)) return TypeCode.UInt64;
        // Every enum maps to Int32, whatever its underlying type, so a byte-backed enum also
        // reports Int32.
        if (ti.IsEnum) return TypeCode.Int32;
        if (type != null) return TypeCode.Object;
        return TypeCode.Empty;
    }

    public static FieldInfo? GetField(this Type type, string name)
    {
        // Returns the first declared field with exactly this name, searching from the most derived
        // type upward, so a derived field hides a same-named base field.
        while (type != null)
        {
            System.Reflection.TypeInfo ti = type.GetTypeInfo();
            FieldInfo? result = ti.GetDeclaredField(name);
            if (result != null) return result;
            // Stops at object explicitly. For types such as interfaces, BaseType becomes null and
            // the loop condition ends the walk.
            if (type == typeof(object)) break;
            type = ti.BaseType!;
        }
        return null;
    }

    public static FieldInfo? GetField(this Type type, string name, BindingFlags flags)
    {
        AnalyzeBindingFlags(flags, out bool? publicMembers, out bool? staticMembers);
        FieldInfo? result = null;
        // Unlike the overload above, this one keeps searching after a match. The same name found
        // in both a class and its base with matching filters throws AmbiguousMatchException
        // instead of returning the derived field.
        while (type != null)
        {
            System.Reflection.TypeInfo ti = type.GetTypeInfo();
            foreach (FieldInfo fi in ti.DeclaredFields)
            {
                if (staticMembers.HasValue && fi.IsStatic != staticMembers.Value) continue;
                if (publicMembers.HasValue && fi.IsPublic != publicMembers.Value) continue;
                // When IgnoreCase is set, "count" also matches a field named "Count", which makes
                // ambiguity more likely.
                if (string.Compare(fi.Name, name, (flags & BindingFlags.IgnoreCase) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) != 0) continue;
                if (result != null) throw new AmbiguousMatchException($"Field '{name}' has more implementations.");
                result = fi;
            }
            if (type == typeof(object)) break;
            type = ti.BaseType!;
        }
        return result;
    }

    public static bool IsGenericType(this Type type)
    {
        return type.GetTypeInfo().IsGenericType;
    }

    public static bool IsEnum(this Type type)
    {
        return type.GetTypeInfo().IsEnum;
    }

    public static bool IsSubclassOf(this Type type, Type otherType)
    {
        return type.GetTypeInfo().IsSubclassOf(otherType);
    }

    public static T? GetAttribute<T>(this Type type) where T : Attribute
    {
        return type.GetTypeInfo().GetCustomAttribute<T>();
    }

    /// <summary>
    /// Turns the attribute sequence into an object array so callers get the array shape that Type's
    /// own method returns.
    /// </summary>
    public static object[] GetCustomAttributes(this Type type, bool inherit)
    {
        return type.GetTypeInfo().GetCustomAttributes(inherit).ToArray();
    }

    public static object[] GetCustomAttributes(this Type type, Type attrType, bool inherit)
    {
        return type.GetTypeInfo().GetCustomAttributes(attrType, inherit).ToArray();
    }

    public static Assembly GetAssembly(this Type type)
    {
        return type.GetTypeInfo().Assembly;
    }

    public static Type? GetBaseType(this Type type)
    {
        return type.GetTypeInfo().BaseType;
    }

    public static bool IsClass(this Type type)
    {
        return type.GetTypeInfo().IsClass;
    }

    public static bool IsInterface(this Type type)
    {
        return type.GetTypeInfo().IsInterface;
    }

    /// <summary>
    /// A null filter means no filtering. Setting neither flag of a pair, or both, leaves that
    /// filter null. Static alone sets staticMembers to true, Instance alone sets it to false, and
    /// Public and NonPublic work the same way for publicMembers.
    /// </summary>
    private static void AnalyzeBindingFlags(BindingFlags flags, out bool? publicMembers, out bool? staticMembers)
    {
        switch (flags & (BindingFlags.Instance | BindingFlags.Static))
        {
            case BindingFlags.Default:
            case BindingFlags.Instance | BindingFlags.Static:
                staticMembers = null;
                break;
            default:
                staticMembers = (flags & BindingFlags.Static) != 0;
                break;
        }
        switch (flags & (BindingFlags.Public | BindingFlags.NonPublic))
        {
            case BindingFlags.Default:
            case BindingFlags.Public | BindingFlags.NonPublic:
                publicMembers = null;
                break;
            default:
                publicMembers = (flags & BindingFlags.Public) != 0;
                break;
        }
    }

    public static bool IsValueType(this Type type)
    {
        return type.GetTypeInfo().IsValueType;
    }
}
