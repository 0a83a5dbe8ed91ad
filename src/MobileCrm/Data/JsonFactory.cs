/*
 * Converts between JSON text and plain .NET values: objects become Dictionary<string, object>,
 * arrays become object[], whole numbers become long (or double when too large), other numbers
 * become double, and null stays null. Text is parsed either with Newtonsoft's JsonTextReader or,
 * for callers holding an XmlReader, from the XML mapping of JSON that JsonReaderWriterFactory
 * produces, and both paths yield these shapes. Extension getters read typed members from a parsed
 * dictionary through ConvertValue and ConvertTo. The stringify methods write such values back as
 * text, optionally indented. Deserialize runs Parse and then maps the result onto typed objects by
 * reflection, reusing ConvertTo for scalars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace MobileCrm.Data
{
	/// <summary>
	/// JSON helpers: parsing into dictionaries (Dictionary&lt;string, object&gt;), arrays (object[]), strings, bools,
	/// long/double numbers and nulls; writing those back as JSON text; filling objects from JSON.
	/// </summary>
	public static class JsonFactory
	{
		#region Parse

		public static Dictionary<string, object> ParseAsDictionary(string json)
		{
			// Text with no tokens gives null. A root array or scalar throws InvalidCastException.
			return (Dictionary<string, object>)Parse(json);
		}

		/// <summary>
		/// Reads the members of the JSON object whose start element the reader (the XML mapping of JSON from
		/// JsonReaderWriterFactory) has just passed, up to its end element, which is left for the caller.
		/// </summary>
		public static Dictionary<string, object> ParseAsDictionary(XmlReader reader)
		{
			// Each child element is one member. The item attribute holds names that are not valid
			// XML names, and otherwise the local name is the key. The loop ends at the parent's
			// end element, and a repeated key keeps its last value.
			var dict = new Dictionary<string, object>();
			while (reader.MoveToContent() == XmlNodeType.Element)
				dict[reader.GetAttribute("item") ?? reader.LocalName] = ReadValue(reader);
			return dict;
		}

		static object ReadValue(XmlReader reader)
		{
			var type = reader.GetAttribute("type");
			if (type == "object" || type == "array")
			{
				// An empty element such as {} or [] has no separate end element, so a single Read
				// steps past it.
				if (reader.IsEmptyElement)
				{
					reader.Read();
					return type == "object" ? new Dictionary<string, object>() : (object)new object[0];
				}
				reader.ReadStartElement();
				object value;
				if (type == "object")
					value = ParseAsDictionary(reader);
				else
				{
					var list = new List<object>();
					while (reader.MoveToContent() == XmlNodeType.Element)
						list.Add(ReadValue(reader));
					value = list.ToArray();
				}
				// Consumes the end element that the member or item loop stopped at.
				reader.ReadEndElement();
				return value;
			}
			// Scalars are read as text and converted by their type attribute. Strings and untyped
			// elements fall to the default branch.
			var text = reader.ReadElementContentAsString();
			switch (type)
			{
				case "null":
					return null;
				case "boolean":
					return XmlConvert.ToBoolean(text);
				case "number":
					// For example, 42 becomes 42L, while 1.5 or 9223372036854775808 (beyond long)
					// becomes a double.
					return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (object)double.Parse(text, CultureInfo.InvariantCulture);
				default:
					return text;
			}
		}

		public static bool TryParseAsDictionary(string json, out Dictionary<string, object> result)
		{
			// Returns false for null or empty text, for JSON whose root is not an object, and for
			// malformed text that raises JsonException. Other exceptions propagate.
			result = null;
			if (string.IsNullOrEmpty(json))
				return false;
			try
			{
				result = Parse(json) as Dictionary<string, object>;
			}
			catch (JsonException)
			{
			}
			return result != null;
		}

		public static object[] ParseAsArray(string json)
		{
			return (object[])Parse(json);
		}

		public static T[] ParseAsArray<T>(string json)
		{
			// Each element goes through ConvertValue, so null elements become default(T).
			return ParseAsArray(json).Select(o => ConvertValue<T>(o)).ToArray();
		}

		/// <summary>
		/// Parses any JSON value.
		/// </summary>
		public static object Parse(string json)
		{
			// DateParseHandling.None keeps date-like strings as strings, and
			// FloatParseHandling.Double makes every non-integer a double, matching the XML path.
			using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
			{
				if (!reader.Read())
					return null;
				return ReadValue(reader);
			}
		}

		static object ReadValue(JsonTextReader reader)
		{
			switch (reader.TokenType)
			{
				case JsonToken.StartObject:
					var dict = new Dictionary<string, object>();
					while (reader.Read() && reader.TokenType != JsonToken.EndObject)
					{
						var name = (string)reader.Value;
						// The extra Read moves from the PropertyName token to its value. A
						// repeated name keeps its last value.
						reader.Read();
						dict[name] = ReadValue(reader);
					}
					return dict;
				case JsonToken.StartArray:
					var list = new List<object>();
					while (reader.Read() && reader.TokenType != JsonToken.EndArray)
						list.Add(ReadValue(reader));
					return list.ToArray();
				case JsonToken.Integer:
					// JsonTextReader reports integers beyond long as BigInteger. They are turned
					// into double through their text.
					return reader.Value is long ? reader.Value : (object)double.Parse(reader.Value.ToString(), CultureInfo.InvariantCulture);
				case JsonToken.Null:
				case JsonToken.Undefined:
					return null;
				// Strings, doubles and booleans come back as the reader's own value.
				default:
					return reader.Value;
			}
		}

		/// <summary>
		/// An XmlReader over the JSON text in the XML mapping of JSON (elements with a "type" attribute).
		/// </summary>
		public static XmlReader CreateReader(string json)
		{
			// Max quotas lift the reader's default limits on size and depth.
			return JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max);
		}

		public static XmlReader CreateReader(Stream json)
		{
			return JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max);
		}

		#endregion

		#region Properties

		public static T ConvertValue<T>(object value)
		{
			// Null gives default(T), for example 0 for int and null for int?. A value already of
			// type T is returned as is; otherwise Nullable is unwrapped, so long 5 asked as int?
			// converts to int 5.
			if (value == null)
				return default(T);
			if (value is T)
				return (T)value;
			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			return (T)ConvertTo(value, type);
		}

		static object ConvertTo(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
				return value;
			// Enum names are matched ignoring case; numbers go through Int64.
			if (type.IsEnum)
				return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
			if (type == typeof(Guid))
				return new Guid(value.ToString());
			if (type == typeof(DateTime))
				return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (type == typeof(string))
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			// Throws for values that cannot convert, for example a dictionary asked as int.
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		public static T GetPropertyValue<T>(this IDictionary<string, object> json, string name)
		{
			object value;
			// A null dictionary or a missing member gives default(T), the same as an explicit
			// null.
			if (json == null || !json.TryGetValue(name, out value))
				return default(T);
			return ConvertValue<T>(value);
		}

		public static string GetStringProperty(this IDictionary<string, object> json, string name)
		{
			return GetPropertyValue<string>(json, name);
		}

		public static bool IsPropertyTrue(this IDictionary<string, object> json, string name)
		{
			object value;
			if (json == null || !json.TryGetValue(name, out value) || value == null)
				return false;
			if (value is bool)
				return (bool)value;
			if (value is string)
				return string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase) || (string)value == "1";
			return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
		}

		public static Dictionary<string, object> GetObjectProperty(this IDictionary<string, object> json, string name)
		{
			object value;
			// Also null when the member exists but is not an object.
			return json != null && json.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
		}

		public static object[] GetArrayProperty(this IDictionary<string, object> json, string name)
		{
			object value;
			return json != null && json.TryGetValue(name, out value) ? value as object[] : null;
		}

		public static T[] GetArrayProperty<T>(this IDictionary<string, object> json, string name)
		{
			var array = GetArrayProperty(json, name);
			return array == null ? null : array.Select(o => ConvertValue<T>(o)).ToArray();
		}

		#endregion

		#region Stringify

		/// <summary>
		/// True when the text has characters that must be escaped in a JSON string.
		/// </summary>
		public static bool NeedsStringify(string text)
		{
			if (text == null)
				return false;
			foreach (char c in text)
			{
				// The single quote counts here even though StringifyText escapes it only when it
				// is the chosen quote.
				if (c < ' ' || c == '"' || c == '\'' || c == '\\')
					return true;
			}
			return false;
		}

		public static string StringifyText(string text, char quote, bool addQuotes = true, bool escapeNonAscii = false)
		{
			var sb = new StringBuilder();
			StringifyText(sb, text, quote, addQuotes, escapeNonAscii);
			return sb.ToString();
		}

		/// <summary>
		/// Appends text as a JSON string literal (null as null): quote, backslash and control characters escaped,
		/// characters above 126 as \uXXXX when escapeNonAscii.
		/// </summary>
		public static void StringifyText(StringBuilder sb, string text, char quote, bool addQuotes = true, bool escapeNonAscii = false)
		{
			if (text == null)
			{
				sb.Append("null");
				return;
			}
			if (addQuotes)
				sb.Append(quote);
			foreach (char c in text)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (c == quote)
							sb.Append('\\').Append(c);
						else if (c < ' ' || (escapeNonAscii && c > '~'))
							sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else
							sb.Append(c);
						break;
				}
			}
			if (addQuotes)
				sb.Append(quote);
		}

		public static void StringifyDictionary(StringBuilder sb, IDictionary<string, object> dict, StringifyOptions options = null)
		{
			StringifyDictionary(sb, dict, options ?? new StringifyOptions(), 0, true);
		}

		/// <summary>
		/// Writes the members of dict; with isRootDictionary false they are written without the enclosing braces.
		/// </summary>
		public static void StringifyDictionary(StringBuilder sb, IDictionary<string, object> dict, bool isRootDictionary)
		{
			StringifyDictionary(sb, dict, new StringifyOptions(), 0, isRootDictionary);
		}

		static void StringifyDictionary(StringBuilder sb, IDictionary<string, object> dict, StringifyOptions options, int level, bool braces)
		{
			// Without braces only the comma-separated members are written. Members are indented at
			// level + 1 and the closing brace at level.
			if (braces)
				sb.Append('{');
			bool first = true;
			foreach (var pair in dict)
			{
				if (!first)
					sb.Append(',');
				first = false;
				NewLine(sb, options, level + 1);
				StringifyText(sb, pair.Key, '"', true, options.EscapeNonAscii);
				sb.Append(':');
				StringifyObject(sb, pair.Value, options, level + 1);
			}
			if (braces)
			{
				// An empty dictionary gives {} with no newline inside.
				if (!first)
					NewLine(sb, options, level);
				sb.Append('}');
			}
		}

		static void NewLine(StringBuilder sb, StringifyOptions options, int level)
		{
			// Two spaces per level. Without AddIndent all output stays on one line.
			if (options.AddIndent)
				sb.Append('\n').Append(' ', level * 2);
		}

		public static void StringifyObject(StringBuilder sb, object value, StringifyOptions options)
		{
			StringifyObject(sb, value, options ?? new StringifyOptions(), 0);
		}

		static void StringifyObject(StringBuilder sb, object value, StringifyOptions options, int level)
		{
			if (value == null)
				sb.Append("null");
			else if (value is string || value is char || value is Guid)
				StringifyText(sb, value.ToString(), '"', true, options.EscapeNonAscii);
			else if (value is bool)
				sb.Append((bool)value ? "true" : "false");
			else if (value is DateTime)
				StringifyText(sb, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture), '"', true, false);
			else if (value is Enum)
				sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
			else if (value is IConvertible && value.GetType().IsPrimitive || value is decimal)
				sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			else if (value is IDictionary<string, object>)
				StringifyDictionary(sb, (IDictionary<string, object>)value, options, level, true);
			else if (value is IEnumerable)
			{
				// Array items get no newlines, only a deeper level for nested objects.
				sb.Append('[');
				bool first = true;
				foreach (var item in (IEnumerable)value)
				{
					if (!first)
						sb.Append(',');
					first = false;
					StringifyObject(sb, item, options, level + 1);
				}
				sb.Append(']');
			}
			else if (options.TryObjToString)
				StringifyText(sb, value.ToString(), '"', true, options.EscapeNonAscii);
			else
			{
				// Otherwise the object is written as a JSON object of its public readable
				// properties, skipping indexers.
				var dict = new Dictionary<string, object>();
				foreach (var p in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
				{
					if (p.CanRead && p.GetIndexParameters().Length == 0)
						dict[p.Name] = p.GetValue(value, null);
				}
				StringifyDictionary(sb, dict, options, level, true);
			}
		}

		#endregion

		#region Deserialize

		/// <summary>
		/// Fills target (or a new object of type) from the JSON object. Members are matched by name or DataMember name;
		/// convertType(memberType, propertyName, value) may give the actual type of an object from its string
		/// properties (e.g. "__class").
		/// </summary>
		public static object Deserialize(Type type, object target, string json, Func<Type, string, string, Type> convertType = null)
		{
			// A target passed in is filled only at the top level; nested values always get new
			// objects.
			return ToObject(Parse(json), type, target, convertType);
		}

		static object ToObject(object value, Type type, object target, Func<Type, string, string, Type> convertType)
		{
			var dict = value as Dictionary<string, object>;
			// A JSON object maps onto a class unless the target type is a dictionary or object.
			// Those fall through to ConvertTo, which returns the parsed dictionary when it already
			// fits the type.
			if (dict != null && !typeof(IDictionary).IsAssignableFrom(type) && type != typeof(object))
			{
				if (target == null)
				{
					var actual = type;
					if (convertType != null)
					{
						// Every string member is offered to convertType in order, and the first
						// non-null type wins. Activator is allowed non-public parameterless
						// constructors.
						foreach (var pair in dict)
						{
							var s = pair.Value as string;
							var t = s == null ? null : convertType(type, pair.Key, s);
							if (t != null)
							{
								actual = t;
								break;
							}
						}
					}
					target = Activator.CreateInstance(actual, true);
				}
				var targetType = target.GetType();
				foreach (var pair in dict)
				{
					// Keys with no matching member are ignored.
					var member = FindMember(targetType, pair.Key);
					if (member is PropertyInfo)
					{
						var p = (PropertyInfo)member;
						p.SetValue(target, ToObject(pair.Value, p.PropertyType, null, convertType), null);
					}
					else if (member is FieldInfo)
					{
						var f = (FieldInfo)member;
						f.SetValue(target, ToObject(pair.Value, f.FieldType, null, convertType));
					}
				}
				return target;
			}
			var array = value as object[];
			if (array != null && type != typeof(object))
			{
				// The element type comes from an array type or the first generic argument, else
				// object. A List of that type is returned unless an array was asked for.
				var elementType = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
				var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
				foreach (var item in array)
					list.Add(ToObject(item, elementType, null, convertType));
				if (type.IsArray)
				{
					var result = Array.CreateInstance(elementType, list.Count);
					list.CopyTo(result, 0);
					return result;
				}
				return list;
			}
			// Scalars convert with Nullable unwrapped, so a JSON 3 fills an int? member with 3.
			if (value == null || type == typeof(object))
				return value;
			return ConvertTo(value, Nullable.GetUnderlyingType(type) ?? type);
		}

		static MemberInfo FindMember(Type type, string name)
		{
			// A DataMember name must match exactly. Otherwise writable properties of any
			// visibility, but only public fields, match by member name ignoring case, and the
			// first match in GetMembers order wins.
			const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			foreach (var m in type.GetMembers(flags))
			{
				if (!(m is PropertyInfo && ((PropertyInfo)m).CanWrite) && !(m is FieldInfo))
					continue;
				var dm = m.GetCustomAttributes(typeof(DataMemberAttribute), true).FirstOrDefault() as DataMemberAttribute;
				if (dm != null && dm.Name == name)
					return m;
				if ((m is PropertyInfo || ((FieldInfo)m).IsPublic) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
					return m;
			}
			return null;
		}

		#endregion
	}
}
