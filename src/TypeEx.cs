/*
 * Extension methods that expose Type properties with method-call syntax, such as the
 * IsGenericType() that TypeExtensions.IsNullable calls.
 */
using System;
using System.Reflection;

public static class TypeEx {
	/// <summary>
	/// For an enum type this reports the type code of its underlying integral type.
	/// </summary>
	public static TypeCode GetTypeCode(this Type type) {
		return Type.GetTypeCode(type);
	}

	public static bool IsGenericType(this Type type) {
		return type.IsGenericType;
	}

	public static bool IsEnum(this Type type) {
		return type.IsEnum;
	}

	public static Assembly GetAssembly(this Type type) {
		return type.Assembly;
	}

	public static Type GetBaseType(this Type type) {
		return type.BaseType;
	}

	public static bool IsClass(this Type type) {
		return type.IsClass;
	}

	public static bool IsInterface(this Type type) {
		return type.IsInterface;
	}

	public static bool IsValueType(this Type type) {
		return type.IsValueType;
	}
}
