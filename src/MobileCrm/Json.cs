/*
 * Converts between .NET objects and the app's JavaScript side. It writes values as JSON-like
 * JavaScript text and reads JSON back into existing objects or method arguments. Stringify walks a
 * value recursively. It writes primitives, references, collections and dictionaries directly, and
 * wraps any other object in a "new <JS type>({...})" call built from a member map for its type.
 * The same member maps, cached in a shared table keyed by type, drive Parse. Parse reads an
 * XmlReader from JsonFactory in which each JSON member is an element named after its key, and
 * fills the matching properties in place. InvokeMethod and InvokeStaticMethod resolve a dotted
 * path to a method by reflection and decode a JSON array into its arguments before calling it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Linq.Expressions;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

using Renvaren.Data;
using Renvaren.UI;

using System.Resources;

namespace MobileCrm
{
	public static class Json
	{
		/// <summary>
		/// Constructor name for objects with no explicit JS type and for detail items; also the
		/// fallback inside the "(X||...)" expressions of GetExplicitJSType.
		/// </summary>
		private const string DefaultJSType = "MobileCRM.ObservableObject";

		#region Serializer

		/// <summary>
		/// Entry point with no type hints; nested values get hints only from the conversion map of
		/// the member that holds them.
		/// </summary>
		public static string Stringify(object o)
		{
			var sb = new StringBuilder();
			Stringify(sb, o, null);
			return sb.ToString();
		}

		private static void Stringify(StringBuilder sb, object o, Type[] serializeAs)
		{
			// DBNull is written like null, so empty database values become JavaScript null.
			if (o == null || o == System.DBNull.Value)
			{
				sb.Append("null");
				return;
			}

			// When hints are given, the first hint type the value is an instance of decides how it
			// is written; e.g. with hints {string, object} a string is written as text and
			// anything else as an object. Nullable is stripped so an int? writes like an int.
			var oType = GetFirstBaseType(o, serializeAs) ?? o.GetType();
			oType = System.TypeExtensions.StripNullable(oType);
			var explicityNewType = GetExplicitJSType(oType);

			// A non-null explicit JS type skips every primitive and collection case below, so such
			// types are always written as a constructor call even when they are enumerable.
			if (explicityNewType == null)
			{
				if (oType == typeof(string) || oType == typeof(char) || oType == typeof(Guid))
				{
                    JsonFactory.StringifyText(sb, o.ToString(), '"', true, true);
					return;
				}

				if (oType == typeof(bool))
				{
					sb.Append(Stringify((bool)o));
					return;
				}

				// Enums are written as their numeric value, not their name.
				if (oType.IsEnum())
				{
					sb.Append(((int)o).ToString(CultureInfo.InvariantCulture));
					return;
				}

				if (oType == typeof(DateTime))
				{
					sb.Append(Stringify((DateTime)o));
					return;
				}

				// Dynamic entities use the full entity serializer and other references the
				// reference serializer; each appends its complete text.
				if (typeof(IReference).IsAssignableFrom(oType))
				{
					string esReference;
					if (typeof(DynamicEntity).IsAssignableFrom(oType))
						esReference = DynamicEntityJsonSerializer.SerializeToJSON((DynamicEntity)o, null);
					else
						esReference = ReferenceJsonSerializer.SerializeToJSON((IReference)o);
					sb.Append(esReference);
					return;
				}

				// IView and IForm implementations are enumerable but are written as objects, not
				// arrays.
				if (typeof(IEnumerable).IsAssignableFrom(oType)
					&& !typeof(IView).IsAssignableFrom(oType) && !typeof(IForm).IsAssignableFrom(oType)) // not quite IEnumerable
				{
					if (typeof(IDictionary).IsAssignableFrom(oType))
					{
						Stringify(sb, (IDictionary)o);
					}
					else
					{
						Stringify(sb, (IEnumerable)o, serializeAs);
					}
					return;
				}

				// The delegate is invoked and its result appended verbatim, so it must return
				// ready-made JavaScript text.
				if (o is Func<string>)
				{
					sb.Append(((Func<string>)o)());
					return;
				}

				if (o is Fetch)
				{
					FetchJsonSerializer.ToJson((Fetch)o, sb);
					return;
				}

				// TypeCode.SByte through TypeCode.Decimal covers every integral and floating-point
				// type; Char and Boolean lie outside this range and were handled above. Invariant
				// culture keeps '.' as the decimal separator, so 1.5 is written as 1.5 under any
				// locale.
				var typeCode = oType.GetTypeCode();
				if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal)
				{
					sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
					return;
				}
			}

			// Anything not matched above ends here; e.g. a MetaEntity becomes new
			// MobileCRM.MetaEntity({"name":...,...}).
			sb.Append("new ");
			sb.Append(explicityNewType ?? DefaultJSType);
			sb.Append("({");

			var properties = GetJsonPropertyMap(oType);
			var conversionMap = GetJsonConversionMap(oType);

			foreach (var pair in properties)
			{
				var propName = pair.Key;
				var memberInfoEx = pair.Value;
				var memberInfo = memberInfoEx.Info;

				object val = null;

				// serializeAs is reused to hold the hint types of the current member; members
				// without an entry get no hints.
				if (!conversionMap.TryGetValue(propName, out serializeAs))
					serializeAs = null;

				// Map entries may be methods marked with JsonPropertyAttribute; these are invoked
				// on o with no arguments, like getters.
				Func<MemberInfo, object[], object> getValue = memberInfo is PropertyInfo
					? new Func<MemberInfo, object[], object>((mi, args) => ((PropertyInfo)mi).GetValue(o, args))
					: new Func<MemberInfo, object[], object>((mi, args) => ((MethodInfo)mi).Invoke(o, args));

				// Remembered so that a member that throws while being read or written can be cut
				// back out, and no half-written member stays in the output.
				var oldLen = sb.Length;
				try
				{
					// An indexer named Item is written as an array by reading Count and calling
					// the indexer for 0..Count-1. The Select is lazy, so indexer failures surface
					// during the nested Stringify and are still rolled back by the catch.
					if (memberInfo.Name.Equals("Item"))
					{
						var countProp = oType.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						if (countProp != null)
							val = Enumerable.Range(0, (int)getValue(countProp, null)).Select(i => getValue(memberInfo, new object[] { i }));
						else
							throw new ArgumentException("Cannot serialize 'Item' property.");
					}
					else
						val = getValue(memberInfo, null);

					// Members flagged IgnoreNull are left out entirely when null; all others are
					// written as "name":null.
					if (!memberInfoEx.IgnoreNull || val != null)
					{
						sb.Append('"');
						sb.Append(propName);
						sb.Append("\":");
						Stringify(sb, val, serializeAs);
						sb.Append(',');
					}
				}
				catch (Exception)
				{
					// A failure drops only this member; the rest of the object is still written.
					sb.Length = oldLen;
				}
			}

			var length = sb.Length;
			// Removes the comma after the last member; when no member was written the last
			// character is '{', nothing is removed and the result is new T({}).
			if (sb[length - 1] == ',')
				sb.Length = length - 1;

			sb.Append("})");
		}

		public static string Stringify(string str)
		{
            return JsonFactory.StringifyText(str, '"', true, true);
		}

		public static string Stringify(bool b)
		{
			return b ? "true" : "false";
		}

		public static string Stringify(DateTime d)
		{
			return d.ToJson();
		}

        public static string Stringify(IDictionary dictionary)
        {
            var sb = new StringBuilder();
            Stringify(sb, dictionary);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a plain JSON object. Keys go through ToString and are quoted, so key 5 becomes
        /// "5". Values are written without type hints.
        /// </summary>
        static void Stringify(StringBuilder sb, IDictionary dictionary)
        {
            if (dictionary == null)
            {
                sb.Append("null");
                return;
            }

            sb.Append("{");
            bool first = true;
            foreach (DictionaryEntry de in dictionary)
            {
                if (first)
                    first = false;
                else
                    sb.Append(',');

                JsonFactory.StringifyText(sb, de.Key.ToString(), '"', true, true);
                sb.Append(':');
                Stringify(sb, de.Value, null);
            }
            sb.Append('}');
        }

		public static string Stringify(IEnumerable arr, Type[] itemTypes)
		{
			var sb = new StringBuilder();
			Stringify(sb, arr, itemTypes);
			return sb.ToString();
		}

		/// <summary>
		/// Every item is matched against the same itemTypes hints, so mixed items can each pick a
		/// different hint.
		/// </summary>
		static void Stringify(StringBuilder sb, IEnumerable arr, Type[] itemTypes)
		{
			if (arr == null)
			{
				sb.Append("null");
				return;
			}

			sb.Append("[");
			bool first = true;
			foreach (object o in arr)
			{
				if (first)
					first = false;
				else
					sb.Append(',');

				Stringify(sb, o, itemTypes);
			}
			sb.Append(']');
		}
		#endregion

		#region JSON Support
		/// <summary>
		/// Member-map cache: each entry is an object[] holding the name-to-member map at index 0
		/// and the name-to-hint-types map at index 1. Entries are added on first use and never
		/// removed.
		/// </summary>
		static Hashtable _jsonTypeMap = new Hashtable();

		/// <summary>
		/// One serializable member, a property or a method, plus whether a null value is omitted on
		/// output.
		/// </summary>
		private sealed class MemberInfoEx
		{
			public MemberInfo Info;
			public bool IgnoreNull;
		}

		/// <summary>
		/// Types serialized from all public instance properties instead of attributes. The value
		/// lists property names to skip, comma-separated without spaces, since it is split on ','
		/// only. A null value still registers the type, with nothing excluded.
		/// </summary>
		static readonly Dictionary<Type, string> _excludedTypeProps = new Dictionary<Type, string>()
		{
			{ typeof(Configuration), null },
			{ typeof(MetaEntity), "Item,PrimaryKey,PrimaryField,StatusField,Repository,StateStatusMap" },
			{ typeof(MetaProperty), "Entity,NativeType" },
			{ typeof(Relationship),  null},
			{ typeof(Data.WebService.OsmAddress),  null},
			{ typeof(DateTimeFormatInfo), "Calendar,IsReadOnly"},
            {typeof(NumberFormatInfo),"IsReadOnly"}
		};

		/// <summary>
		/// Hint types for the "value" member of each detail item interface. EnumerateJsonProps
		/// matches these keys only exactly, so implementing classes receive the hints through its
		/// interface merge. Order matters: for IDetailItemLink a value that is an IReference is
		/// taken as such before ActivityPartyList is tried.
		/// </summary>
		static readonly Dictionary<Type, Type[]> _detailItemValueConversionMap = new Dictionary<Type, Type[]>()
		{
			{ typeof(IDetailItemTextBox), new [] { typeof(string) } },
			{ typeof(IDetailItemCheckBox), new [] { typeof(bool?) } },
			{ typeof(IDetailItemDateTime), new [] { typeof(DateTime?) } },
			{ typeof(IDetailItemDuration), new [] { typeof(int?) } },
			{ typeof(IDetailItemNumeric), new [] { typeof(decimal?) } },
			{ typeof(IDetailItemImage), new [] { typeof(string), typeof(object) } },
			{ typeof(IDetailItemLink), new [] { typeof(IReference), typeof(ActivityPartyList) } }
		};

		/// <summary>
		/// Tests run in order and the first match wins. A "(X||MobileCRM.ObservableObject)" name
		/// evaluates to the base constructor when X is not defined on the JavaScript side.
		/// </summary>
		static string GetExplicitJSType(Type t)
		{
			return typeof(IDetailItem).IsAssignableFrom(t) ? DefaultJSType
				: t == typeof(MetaEntity) ? "MobileCRM.MetaEntity"
				: typeof(IDetailView).IsAssignableFrom(t) ? "MobileCRM.UI._DetailView"
				: typeof(UI.BaseEntityForm).IsAssignableFrom(t) ? "MobileCRM.UI.EntityForm"
				: typeof(UI.BaseEntityList).IsAssignableFrom(t) ? "(MobileCRM.UI.EntityList||" + DefaultJSType + ")"
				: t == typeof(UI.IFrameForm) ? "(MobileCRM.UI.IFrameForm||" + DefaultJSType + ")"
				: t == typeof(UI.ChatService) ? "MobileCRM.Services.ChatService"
                : typeof(UI.ProcessFlow.ProcessController).IsAssignableFrom(t) ? "(MobileCRM.UI.ProcessController||" + DefaultJSType + ")"
				: t == typeof(UI.Questionnaire.QuestionController) ? "MobileCRM.UI.QuestionnaireForm"
				: t == typeof(UI.Questionnaire.QuestionController.QuestionRec) ? "MobileCRM.UI.QuestionnaireForm.Question"
				: t == typeof(UI.Questionnaire.QuestionController.QuestionGroupRec) ? "MobileCRM.UI.QuestionnaireForm.Group"
				: null;
		}

		/// <summary>
		/// Builds the maps on first request for a type; both getters share one cache entry.
		/// </summary>
		static Dictionary<string, MemberInfoEx> GetJsonPropertyMap(Type t)
		{
			if (!_jsonTypeMap.ContainsKey(t))
				EnumerateJsonProps(t);
			return (Dictionary<string, MemberInfoEx>)((object[])_jsonTypeMap[t])[0];
		}

		static Dictionary<string, Type[]> GetJsonConversionMap(Type t)
		{
			if (!_jsonTypeMap.ContainsKey(t))
				EnumerateJsonProps(t);
			return (Dictionary<string, Type[]>)((object[])_jsonTypeMap[t])[1];
		}

		/// <summary>
		/// Excluded-list types, SimpleLoginInfo types and KeyValuePair&lt;,&gt; use their public
		/// properties. All other types expose only members carrying JsonPropertyAttribute,
		/// including non-public properties and methods.
		/// </summary>
		static void EnumerateJsonProps(Type type)
		{
			string excludedPropsVal = null;
			if (_excludedTypeProps.TryGetValue(type, out excludedPropsVal) || typeof(SimpleLoginInfo).IsAssignableFrom(type) || type.IsGenericType() && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
			{
				EnumeratePublicProps(type, excludedPropsVal);
				return;
			}

			var propMap = new Dictionary<string, MemberInfoEx>();
			var convMap = new Dictionary<string, Type[]>();

			Action<IEnumerable<MemberInfo>> fillMaps = members =>
			{
				foreach (var mi in members)
				{
					var jpas = (JsonPropertyAttribute)System.Attribute.GetCustomAttributes(mi, typeof(JsonPropertyAttribute), true).FirstOrDefault();
					if (jpas != null)
					{
						// Without an explicit name the key is the member name with its first
						// letter lowercased, e.g. DisplayName becomes displayName.
						string key = jpas.PropertyName ?? (char.ToLowerInvariant(mi.Name[0]) + mi.Name.Substring(1));
						// A later member with the same key overwrites an earlier one, so a method,
						// enumerated after the properties, can replace a property entry.
						propMap[key] = new MemberInfoEx { Info = mi, IgnoreNull = jpas.IgnoreNull };

						if (jpas.SerializedAs != null)
							convMap[key] = jpas.SerializedAs;
					}
				}
			};

			fillMaps(type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
			fillMaps(type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));

			// Interface entries fill only keys the type does not define itself, so the type's own
			// attributes win. Asking for an interface's map caches that interface too, and
			// GetInterfaces already includes inherited interfaces.
			foreach (var t in type.GetInterfaces())
			{
				GetJsonPropertyMap(t).ForEach(pair => { if (!propMap.ContainsKey(pair.Key)) propMap[pair.Key] = pair.Value; });
				GetJsonConversionMap(t).ForEach(pair => { if (!convMap.ContainsKey(pair.Key)) convMap[pair.Key] = pair.Value; });
			}

			Type[] convTypes;
			// True only when type is itself one of the detail item interfaces in the hint table.
			if (typeof(IDetailItem).IsAssignableFrom(type) && _detailItemValueConversionMap.TryGetValue(type, out convTypes))
				convMap["value"] = convTypes;

			_jsonTypeMap.Add(type, new object[] { propMap, convMap });
		}

		/// <summary>
		/// Uses no attributes; a KeyValuePair, for example, yields the keys "key" and "value". Hint
		/// types come only from interfaces.
		/// </summary>
		static void EnumeratePublicProps(Type type, string excludedPropsVal)
		{
			var propMap = new Dictionary<string, MemberInfoEx>();
			var convMap = new Dictionary<string, Type[]>();
			string[] excludedProps;

			if (!string.IsNullOrEmpty(excludedPropsVal))
				excludedProps = excludedPropsVal.Split(',');
			else
				excludedProps = new string[0];

			Action<IEnumerable<MemberInfo>> fillMaps = members =>
			{
				foreach (var mi in members)
				{
					var propName = mi.Name;
					if (!excludedProps.Contains(propName))
					{
						// Same camel-casing as the attribute path, e.g. NativeName becomes
						// nativeName.
						string key = char.ToLowerInvariant(propName[0]) + propName.Substring(1);
						propMap[key] = new MemberInfoEx { Info = mi, IgnoreNull = false };
					}
				}
			};

			fillMaps(type.GetProperties(BindingFlags.Instance | BindingFlags.Public));

			foreach (var t in type.GetInterfaces())
			{
				GetJsonPropertyMap(t).ForEach(pair => { if (!propMap.ContainsKey(pair.Key)) propMap[pair.Key] = pair.Value; });
				GetJsonConversionMap(t).ForEach(pair => { if (!convMap.ContainsKey(pair.Key)) convMap[pair.Key] = pair.Value; });
			}

			_jsonTypeMap.Add(type, new object[] { propMap, convMap });
		}

		/// <summary>
		/// Returns the first hint type that fits obj, or null when there are no hints or none fits,
		/// so the order of types is a priority order.
		/// </summary>
		static Type GetFirstBaseType(object obj, Type[] types)
		{
			if (types == null)
				return null;

			Type baseType;
			if (obj == null) // only interfaces, strings, objects and nullables can hold null
				baseType = types.FirstOrDefault(t => t.IsInterface() || t.Equals(typeof(string)) || t.Equals(typeof(object)) || System.TypeExtensions.IsNullable(t));
			else
				baseType = types.FirstOrDefault(t => t.IsInstanceOfType(obj));
			return baseType;
		}

		#endregion

		#region Parser

		/// <summary>
		/// Empty input and the literal "undefined" leave obj unchanged; otherwise the root element
		/// is consumed and its children fill obj's properties.
		/// </summary>
		public static void Parse(string jsonData, object obj)
		{
			if (!string.IsNullOrEmpty(jsonData) && jsonData != "undefined")
			{
                using (var reader = JsonFactory.CreateReader(jsonData))
					ParseObject(reader, obj, null);
			}
		}

		/// <summary>
		/// Reads one value at a dotted path such as "entity.name" without building objects; returns
		/// null when any segment is missing.
		/// </summary>
		public static object ParseValue(string jsonData, Type resultType, string jsPath)
		{
            using (var reader = JsonFactory.CreateReader(jsonData))
			{
				reader.ReadStartElement();
				return ParseValue(reader, resultType, jsPath);
			}
		}

		static object ParseValue(XmlReader reader, Type resultType, string jsPath)
		{
			// Only the first segment is matched at this level; the rest is handed to the recursive
			// call once inside the matching element.
			var dotIndex = jsPath.IndexOf('.');
			var prop = dotIndex < 0 ? jsPath : jsPath.Substring(0, dotIndex);

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				if (prop == reader.Name)
				{
					reader.ReadStartElement();

					if (dotIndex < 0)
					{
						// A string[] is read from an array element, with each child element's text
						// becoming one item.
						if (resultType.Equals(typeof(string[])))
						{
							var list = new List<string>();

							while (reader.NodeType != XmlNodeType.EndElement)
							{
								reader.ReadStartElement();
								list.Add(reader.ReadContentAsString());
								reader.ReadEndElement();
							}

							return list.ToArray();
						}
						else
							return reader.ReadContentAs(resultType, null);
					}
					else
					{
						return ParseValue(reader, resultType, jsPath.Substring(dotIndex + 1));
					}
				}

				// Siblings with other names are skipped whole, children included.
				reader.Skip();
			}

			return null;
		}

		/// <summary>
		/// Fills an existing object in place from the members of the current element. The reader
		/// must sit on the first member and is left on the closing element, which the caller
		/// consumes. parseAs chooses which type's member map is used, as in Stringify.
		/// </summary>
		public static void Parse(XmlReader reader, object obj, Type[] parseAs = null)
		{
			Type objType = GetFirstBaseType(obj, parseAs) ?? obj.GetType();
			var properties = GetJsonPropertyMap(objType);
			var conversionMap = GetJsonConversionMap(objType);

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				string jsName = reader.Name;

				if (string.IsNullOrEmpty(jsName))
					reader.Skip();
				else
				{
					int expTypeIdx;
					Type explicitType = null;

					MemberInfoEx memberInfoEx;
					// A member name may carry its runtime type after the first dash, with dashes
					// standing for commas, so "value-Type-Assembly" resolves "Type,Assembly" and
					// fills member "value". A dash at index 0 is not read as a suffix.
					if ((expTypeIdx = jsName.IndexOf('-')) > 0)
					{
						var expTypeVal = jsName.Substring(expTypeIdx + 1).Replace('-', ',');
						explicitType = Type.GetType(expTypeVal, false);
						if (explicitType == null)
							throw new Exception(string.Format("Unresolved explicit property type \"{0}\"", expTypeVal));

						jsName = jsName.Substring(0, expTypeIdx);
					}

					// Unknown keys and keys mapped to methods are skipped; "context" is skipped
					// without a debug message.
					if (!properties.TryGetValue(jsName, out memberInfoEx) || !(memberInfoEx.Info is PropertyInfo))
					{
						if (jsName != "context")
							System.Diagnostics.Debug.WriteLine("Unsupported JSON property: {0}", jsName);
						reader.Skip();
					}
					else
					{
						var propInfo = (PropertyInfo)memberInfoEx.Info;

						PropertyInfo sizeProp = null;
						var ps = propInfo.GetIndexParameters();
						// Current value of the property; indexed properties have no single value,
						// so child stays null for them.
						var child = ps.Length != 0 ? null : propInfo.GetValue(obj, null);

						Type[] convTypes = null;
						// Type is resolved in this order: the explicit suffix, then the first hint
						// type matching the current value, then the declared property type.
						if (explicitType == null)
						{
							if (!conversionMap.TryGetValue(jsName, out convTypes) || (explicitType = GetFirstBaseType(child, convTypes)) == null)
								explicitType = propInfo.PropertyType;
						}

						// Entities and activity party lists are filled in place in the current
						// value; a reference is replaced by a newly read one, which is discarded
						// when there is no setter.
						if (typeof(DynamicEntity).IsAssignableFrom(explicitType))
							DynamicEntityJsonSerializer.Parse(reader, (DynamicEntity)propInfo.GetValue(obj, null));
						else if (typeof(IReference).IsAssignableFrom(explicitType))
						{
							var reference = ReferenceJsonSerializer.DeserializeFromJSON(reader);
							if (propInfo.CanWrite)
								propInfo.SetValue(obj, reference, null);
						}
						else if (typeof(ActivityPartyList).IsAssignableFrom(explicitType))
							ActivityPartySerializer.DeserializePartyList(reader, (ActivityPartyList)child, true);
						else
						{
							reader.ReadStartElement();

							if (reader.HasValue)
							{
								// Without a setter the text is still consumed below, so the reader
								// moves past it.
								if (propInfo.CanWrite)
								{
									var pt = explicitType;
									if (System.TypeExtensions.IsNullable(pt))
										pt = System.TypeExtensions.StripNullable(pt);

									object val;
									// For object-typed members the text is tested against the
									// current value's type. If conversion succeeds the member is
									// read as that type, keeping e.g. an int an int; otherwise it
									// is read as object.
									if (pt.Equals(typeof(object)) && child != null) // child is anyway allocated
									{
										try
										{
											val = Convert.ChangeType(reader.Value, child.GetType(), CultureInfo.InvariantCulture);
											pt = child.GetType(); // save allocation of next phase
										}
										catch { }
									}

									// Enums arrive as numbers and Guids as text, matching what
									// Stringify writes.
									if (pt.IsEnum())
										val = Enum.ToObject(pt, reader.ReadContentAsInt());
									else if (pt.Equals(typeof(Guid)))
										val = new Guid(reader.ReadContentAsString());
									else
									{
										val = reader.ReadContentAs(pt, null);
										// A UTC value becomes local only when the property
										// currently holds a local DateTime, so the property keeps
										// its kind; otherwise it is stored as read.
										if (val is DateTime)
										{
											var dt = (DateTime)val;
											var curDt = propInfo.GetValue(obj, null);
											if (curDt is DateTime && dt.Kind == DateTimeKind.Utc)
											{
												if (((DateTime)curDt).Kind == DateTimeKind.Local)
													val = dt.ToLocalTime(); // utc time is converted to local when the target holds a local time
											}
										}
									}

									propInfo.SetValue(obj, val, null);
								}
								else
									reader.ReadContentAsObject();
							}
							else if (reader.NodeType == XmlNodeType.EndElement)
							{
								// An empty element clears only members that can hold null; any
								// other member keeps its current value.
								if (propInfo.CanWrite && (explicitType.Equals(typeof(string)) || explicitType.Equals(typeof(object)) || System.TypeExtensions.IsNullable(explicitType)))
									propInfo.SetValue(obj, null, null); // only primitive types can have an empty value element
							}
							else
							{
								// Child elements mean a nested object or array, which is filled
								// into the current value.
								var subTypes = convTypes;
								var list = child as IEnumerable;
								// Views and forms are parsed as objects, matching Stringify.
								if (child is IView || child is IForm) // not quite IEnumerable
									list = null;

								// When a hint type matches the current value, it is parsed as an
								// object of that hint type.
								if (subTypes == null || GetFirstBaseType(child, subTypes) == null)
								{
									// Arrays are mapped onto existing items one by one: the JSON
									// must hold exactly as many elements as the collection has
									// items, and none are added or removed.
									if (list != null || ps.Length != 0) // only allow collections and indexed properties
									{
										if (list == null)
										{
											// An int indexer whose owner has a Count property is
											// read like a list; e.g. Count 3 yields items 0, 1 and
											// 2.
											if (ps.Length == 1 && typeof(int).Equals(ps[0].ParameterType))
											{
												sizeProp = objType.GetProperty("Count");
												if (sizeProp != null)
												{
													try
													{
														int count = (int)sizeProp.GetValue(obj, null);
														list = Enumerable.Range(0, count).Select(i => propInfo.GetValue(obj, new object[] { i }));
													}
													catch (Exception e)
													{
														throw new ArgumentException(string.Format("JSON property '{0}' cannot be parsed.", jsName), e);
													}
												}
											}

											if (list == null)
												throw new ArgumentException(string.Format("JSON property '{0}' cannot be parsed.", jsName));
										}

										foreach (var childI in list)
										{
											if (reader.NodeType == XmlNodeType.EndElement)
												throw new ArgumentException(string.Format("JSON property '{0}' has not enough child elements.", jsName));

											ParseObject(reader, childI, subTypes);
										}

										if (reader.NodeType != XmlNodeType.EndElement)
											throw new ArgumentException(string.Format("JSON property '{0}' has too many child elements.", jsName));
									}
									else
									{
										// Any other value is parsed as a nested object in place.
										Parse(reader, child, subTypes);
									}
								}
								else
									Parse(reader, child, subTypes);
							}

							// Closes the member element opened by ReadStartElement above.
							reader.ReadEndElement();
						}
					}
				}
			}
		}

		/// <summary>
		/// Keys come from element names converted to the first template type, and values from
		/// element text read as the second; e.g. for Dictionary&lt;string,int&gt; an element named
		/// count with text 3 adds "count" → 3.
		/// </summary>
		static void Parse(XmlReader reader, IDictionary dict, Type[] templateTypes)
		{
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				object key = Convert.ChangeType(reader.Name, templateTypes[0], CultureInfo.InvariantCulture);
				reader.ReadStartElement();
				var value = reader.Value;
				dict[key] = reader.ReadContentAs(templateTypes[1], null);
				reader.ReadEndElement();
			}
		}

		/// <summary>
		/// Each child element's text is converted to templateType with invariant culture and
		/// appended.
		/// </summary>
		static void Parse(XmlReader reader, IList list, Type templateType)
		{
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				reader.ReadStartElement();
				var value = reader.Value;
				object realval = Convert.ChangeType(reader.ReadContentAsString(), templateType, CultureInfo.InvariantCulture);
				list.Add(realval);
				reader.ReadEndElement();
			}
		}

		/// <summary>
		/// Dynamic entities read their own element; for other objects the wrapper element is opened
		/// and closed here around Parse.
		/// </summary>
		static void ParseObject(XmlReader reader, object child, Type[] parseAs)
		{
			var de = child as DynamicEntity;
			if (de != null)
				DynamicEntityJsonSerializer.Parse(reader, de);
			else
			{
				reader.ReadStartElement();
				Parse(reader, child, parseAs);
				reader.ReadEndElement();
			}
		}
		#endregion

		#region Conversions

		/// <summary>
		/// Converts a single JSON literal to dstType; "null" and "undefined" give null.
		/// </summary>
		public static object Parse(string json, Type dstType)
		{
			if (json == "null" || json == "undefined")
				return null;

			if (typeof(IReference).IsAssignableFrom(dstType))
				return ReferenceJsonSerializer.DeserializeFromJSON(json);

			// Quotes are trimmed and any non-local result is converted to local time; ToLocalTime
			// treats an unspecified kind as UTC.
			if (dstType.Equals(typeof(DateTime)) || dstType.Equals(typeof(DateTime?)))
			{
				var dateTime = (DateTime)Convert.ChangeType(json.Trim('"'), typeof(DateTime));
				if (dateTime.Kind != DateTimeKind.Local)
					dateTime = dateTime.ToLocalTime();
				return dateTime;
			}

			if (dstType.Equals(typeof(Guid)) || dstType.Equals(typeof(Guid?)))
				return new Guid(json.Trim('"'));

			// Enums are expected as integer text, e.g. "2" gives the member whose value is 2.
			if (dstType.IsEnum())
				return Enum.ToObject(dstType, int.Parse(json));

			// Other types are converted from the raw text with invariant culture, e.g. "1.5" to
			// double 1.5.
			return Convert.ChangeType(json, dstType, CultureInfo.InvariantCulture);
		}
		#endregion

		#region Method invocation

		/// <summary>
		/// Resolves a path like "Form.Entity.Save": each segment before the last dot names an
		/// instance property, public or not, read from the current object, and the last segment
		/// names the method.
		/// </summary>
		public static object InvokeMethod(object obj, string methodPath, string paramsJson, Func<string, object> getExtObject)
		{
			var objType = obj.GetType();
			int splitter;
			while ((splitter = methodPath.IndexOf(".")) > 0)
			{
				var propName = methodPath.Substring(0, splitter);
				var property = objType.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (property == null)
					throw new Exception("Property '" + propName + "' not found");
				obj = property.GetValue(obj, new object[0]);
				objType = obj.GetType();
				methodPath = methodPath.Substring(splitter + 1);
			}

			MethodInfo method = null;
			try
			{
				// Quick overload choice: "[]" selects a public parameterless overload, and a
				// single quoted argument without commas selects a public (string) overload.
				// Anything else, or no such overload, falls back to a lookup by name alone.
				if (paramsJson == "[]")
					method = objType.GetMethod(methodPath, new Type[] { });
				else if (paramsJson.StartsWith("[\"", StringComparison.Ordinal) && !paramsJson.Contains(","))
					method = objType.GetMethod(methodPath, new[] { typeof(string) });

				if (method == null)
					method = objType.GetMethod(methodPath, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			}
			catch (AmbiguousMatchException)
			{
				// When the name is overloaded, each overload is tried in turn and the first call
				// that completes wins; an exception from decoding arguments or from the method
				// itself moves on to the next one.
				foreach (var m in objType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == methodPath))
				{
					try { return InvokeMethod(m.IsStatic ? null : obj, m, paramsJson, getExtObject); }
					catch { }
				}
				throw new Exception("None of '" + methodPath + "' implementations can accept given parameters.");
			}

			if (method == null)
				throw new Exception("Method '" + methodPath + "' not found");
			return InvokeMethod(method.IsStatic ? null : obj, method, paramsJson, getExtObject);
		}

		/// <summary>
		/// Decodes the JSON array positionally into mi's parameters and invokes mi. More items than
		/// parameters fail on the parameter index; fewer leave the argument list short, which
		/// Invoke rejects.
		/// </summary>
		static object InvokeMethod(object obj, MethodInfo mi, string paramsJson, Func<string, object> getExtObject)
		{
			var paramsIn = mi.GetParameters();
			var methodParams = new List<object>();
			using (var reader = JsonFactory.CreateReader(paramsJson))
			{
				reader.ReadStartElement();
				
				int i = 0;
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					var pType = paramsIn[i].ParameterType;
					// Only parameters declared exactly as IReference use the reference reader,
					// which consumes the whole item element itself.
					if (pType.Equals(typeof(IReference)))
						methodParams.Add(ReferenceJsonSerializer.DeserializeFromJSON(reader));
					else
					{
						reader.ReadStartElement();

						// Text of the form ~ExpObj:<id> refers to an object held by the caller.
						// The part after the 8-character prefix goes to getExtObject, and its
						// result is used whatever the parameter type.
						if (reader.Value.StartsWith("~ExpObj:"))
						{
							var id = reader.ReadContentAsString().Substring(8);
							methodParams.Add(getExtObject(id));
						}
						else if (pType.IsEnum())
							methodParams.Add(Enum.ToObject(pType, reader.ReadContentAsInt()));
						else if (typeof(IDictionary).IsAssignableFrom(pType))
						{
							// Dictionary parameters are created with their parameterless
							// constructor and typed by their generic arguments.
							var dict = (IDictionary)Activator.CreateInstance(pType);
							Parse(reader, dict, pType.GetGenericArguments());
							methodParams.Add(dict);
						}
						else if (typeof(Array).IsAssignableFrom(pType))
						{
							// Items are gathered untyped, then copied into an array of the element
							// type, because Invoke needs the exact array type.
							var list = new List<object>();
							var itemType = pType.GetElementType();
							Parse(reader, list, itemType);

							int len = list.Count;
							var arr = Array.CreateInstance(itemType, len);
							for (int j = 0; j < len; j++)
								arr.SetValue(list[j], j);

							methodParams.Add(arr);
						}
						else if (typeof(IEnumerable).IsAssignableFrom(pType) && pType.GetGenericArguments().Length != 0)
						{
							var targs = pType.GetGenericArguments()[0];
							// Concrete list classes are created and filled directly; interfaces
							// such as IEnumerable<int> receive a typed array instead, e.g. [1,2]
							// becomes int[] {1, 2}.
							var isList = typeof(IList).IsAssignableFrom(pType) && !pType.IsInterface();
							var list = isList
								? (IList)Activator.CreateInstance(pType)
								: new List<object>();

							Parse(reader, list, targs);

							if (isList)
								methodParams.Add(list);
							else
							{
								// collected items are copied into a typed array
								int len = list.Count;
								var arr = Array.CreateInstance(targs, len);
								for (int j = 0; j < len; j++)
									arr.SetValue(list[j], j);

								methodParams.Add(arr);
							}
						}
						else if (System.TypeExtensions.IsNullable(pType))
						{
							// An empty element gives null for a nullable parameter.
							if (reader.HasValue)
							{
								var pTypeI = System.TypeExtensions.StripNullable(pType);
								methodParams.Add(reader.ReadContentAs(pTypeI, null));
							}
							else
								methodParams.Add(null);
						}
						else
						{
							switch (reader.NodeType)
							{
								case XmlNodeType.EndElement:
									methodParams.Add(null);
									break;
								default:
									methodParams.Add(reader.ReadContentAs(pType, null));
									break;
							}
						}

						reader.ReadEndElement();
					}
					i++;
				}

				// Consumes the closing element of the parameter array.
				reader.ReadEndElement();
			}
			return mi.Invoke(obj, methodParams.ToArray());
		}

		/// <summary>
		/// Runs a static method on a type named by typeName, optionally qualified by assembly. If
		/// the name does not resolve, it is read as a path: the shortest prefix that resolves to a
		/// type is used, the next segment names a static property, and the remaining segments plus
		/// methodName are invoked on that property's value.
		/// </summary>
		public static object InvokeStaticMethod(string assembly, string typeName, string methodName, string paramsJson, Func<string, object> getExtObject)
		{
			Type type;
			string classType;
			// Builds an assembly-qualified name of the form "TypeName,Assembly".
			if (!string.IsNullOrEmpty(assembly))
				classType = typeName + "," + assembly;
			else
				classType = typeName;
			type = Type.GetType(classType, false);

			if (type != null)
			{
				MethodInfo method;
				try { method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
				catch (AmbiguousMatchException)
				{
					// Overloads are tried as in InvokeMethod; if none accepts the parameters, the
					// original AmbiguousMatchException is rethrown.
					foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == methodName))
					{
						try { return InvokeMethod(null, m, paramsJson, getExtObject); }
						catch { }
					}
					throw;
				}
				if (method != null)
					return InvokeMethod(null, method, paramsJson, getExtObject);
				throw new Exception("Method '" + methodName + "' not found");
			}
			else
			{
				int index = 0;
				// Example: typeName "A.B.Prop.Sub" with methodName "Run". Prefix "A" fails, "A.B"
				// resolves, Prop is read as a static property and "Sub.Run" is invoked on its
				// value. A missing property ends the search with the type-not-found error.
				while ((index = typeName.IndexOf('.', index)) > 0)
				{
					var className = typeName.Substring(0, index);
					if (!string.IsNullOrEmpty(assembly))
						classType = className + "," + assembly;
					else
						classType = className;
					type = Type.GetType(classType, false);
					if (type != null)
					{
						int nextDotIndex = typeName.IndexOf('.', index + 1);
						string propName;
						if (nextDotIndex > 0)
						{
							propName = typeName.Substring(index + 1, nextDotIndex - index - 1);
							methodName = typeName.Substring(nextDotIndex + 1) + "." + methodName;
						}
						else
							propName = typeName.Substring(index + 1);

						var propInfo = type.GetProperty(propName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
						if (propInfo == null)
							break;

						return InvokeMethod(propInfo.GetValue(null, new object[0]), methodName, paramsJson, getExtObject);
					}
					// Steps past the current dot so the next search finds the following one.
					index++;
				}
			}

			// Reached when no prefix of typeName resolves to a type or the static property is
			// missing.
			throw new Exception("Type '" + typeName + "' not found");
		}
		#endregion
	}
}
