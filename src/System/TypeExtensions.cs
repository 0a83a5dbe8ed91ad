/*
 * Reflection helpers for nullable detection, attribute lookup and field lookup by one of several
 * names.
 */
using System.Reflection;

namespace System {
	public static class TypeExtensions {
		/// <summary>
		/// Only closed Nullable&lt;T&gt; types match, so int? is true and plain int is false.
		/// </summary>
		public static bool IsNullable(this Type type) {
			return type.IsGenericType() && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
		}

		public static Type StripNullable(this Type type) {
			if (type.IsNullable()) {
				type = Nullable.GetUnderlyingType(type);
			}
			return type;
		}

		/// <summary>
		/// Inherited attributes are not searched. When several are present, the first one returned
		/// is used, and null means there is none.
		/// </summary>
		public static T GetAttribute<T>(this MemberInfo mi) where T : Attribute {
			T[] attrs = (T[])mi.GetCustomAttributes(typeof(T), false);
			if (attrs.Length == 0) {
				return null;
			} else {
				return attrs[0];
			}
		}

		/// <summary>
		/// Names are tried in order and the first field found wins.
		/// </summary>
		public static FieldInfo GetFirstField(this Type type, BindingFlags flags, params string[] names) {
			foreach (var name in names) {
				var fi = type.GetField(name, flags);
				if (fi != null) {
					return fi;
				}
			}
			return null;
		}
	}
}
