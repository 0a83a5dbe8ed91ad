/*
 * Reflection helpers that detect and unwrap Nullable<T>, and read a member's first attribute of
 * type T.
 */
using System;

namespace Renvaren.UI
{
    public static class TypeExtensions
    {
        public static bool IsNullable(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }

        public static Type StripNullable(this Type type)
        {
            if (type.IsNullable())
                type = Nullable.GetUnderlyingType(type);

            return type;
        }

        /// <summary>
        /// Inherited attributes are not searched; returns null when the member declares none of
        /// type T.
        /// </summary>
        public static T GetAttribute<T>(this System.Reflection.MemberInfo mi) where T : class
        {
            var attrs = (T[])mi.GetCustomAttributes(typeof(T), false);
            if (attrs.Length == 0)
                return null;
            return attrs[0];
        }
    }
}
