/*
 * Base class for workflow variables. GetValue, SetValue and GetValueType throw
 * NotSupportedException by default, so each subclass overrides only the accessors it supports.
 * Static helpers use reflection to read and write public properties by name and to map CLR types
 * to CrmType. Subclasses use these helpers as the fallback when a field name is not one they
 * handle themselves.
 */
using System;
using System.Linq;
using System.Reflection;
using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;

namespace MobileCrm.UI.Workflow
{
	public abstract class AbstractVariable : IVariable
	{
		public virtual object GetValue(string[] path)
		{
			throw new NotSupportedException();
		}

		public virtual void SetValue(string[] path, object value)
		{
			throw new NotSupportedException();
		}

		public virtual CrmType GetValueType(string[] path)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// A missing property throws InvalidOperationException instead of returning null. The
		/// message names the object by its ToString text, or by the type's full name when that text
		/// is empty.
		/// </summary>
		protected static PropertyInfo GetProperty(object o, string propertyName)
		{
			Type type = o.GetType ();
			PropertyInfo pi = type.GetProperty (propertyName);
			if (pi == null) {
				string objectName = o.ToString();
				if (string.IsNullOrEmpty (objectName))
					objectName = type.FullName;
				throw new InvalidOperationException ("Property not found on object '" + objectName + "." + propertyName + "'");
			}

			return pi;
		}

		/// <summary>
		/// Only exact type matches count, so int? or long fall through to Object. Any type
		/// implementing IReference maps to Lookup.
		/// </summary>
		public static CrmType GetCrmType(Type type)
		{
			if (type == typeof(string))
				return CrmType.String;
			if (type == typeof(bool))
				return CrmType.Boolean;
			if (type == typeof(int))
				return CrmType.Integer;
			if (type == typeof(double))
				return CrmType.Float;
			if (type == typeof(decimal))
				return CrmType.Decimal;
			if (type == typeof(DateTime))
				return CrmType.DateTime;
			if (type == typeof(Guid))
				return CrmType.UniqueIdentifier;
			if (typeof(IReference).IsAssignableFrom(type))
				return CrmType.Lookup;
			return CrmType.Object;
		}

		/// <summary>
		/// The value as T (null gives default(T)), converted with the invariant culture.
		/// </summary>
		protected static T SafeCastValue<T>(object value)
		{
			if (value == null)
				return default(T);
			// A value that is already T is returned as is. Otherwise Convert.ChangeType converts
			// it with the invariant culture, so "1.5" becomes 1.5 as a double whatever the UI
			// culture. A value that cannot be converted throws.
			return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
		}

		protected static object GetObjectValue(object o, string propertyName)
		{
			return GetProperty (o, propertyName).GetValue (o, null);
		}

		protected static CrmType GetObjectValueType(object o, string propertyName)
		{
			// The lookup uses the runtime type of o, not the declared type.
			return GetPropertyType (o.GetType (), propertyName);
		}

		/// <summary>
		/// Works from a Type alone, so no instance is needed. Unlike GetProperty, the error message
		/// here always shows the type name.
		/// </summary>
		protected static CrmType GetPropertyType(Type type, string propertyName)
		{
			PropertyInfo pi = type.GetProperty (propertyName);
			if (pi == null)
				throw new InvalidOperationException ("Property not found on Type'" + type + "." + propertyName + "'");
			return GetCrmType (pi.PropertyType);
		}

		protected static void SetObjectValue(object o, string propertyName, object value)
		{
			GetProperty (o, propertyName).SetValue(o, value, null);
		}
	}
}
