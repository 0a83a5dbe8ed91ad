/*
 * Stores settings in two layers: defaults registered inside Add, each with an optional apply
 * callback, and overrides tagged as Local or Server. Get prefers an override and falls back to the
 * default. Setting a value equal to its default drops the override, and Remove re-applies the
 * default through its callback. ToJsonDictionary and FromJsonDictionary move overrides, grouped by
 * source, together with the public properties of derived classes, to and from JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Serialization;

namespace MobileCrm.Data;

public class LocalSettings
{
	private readonly object _lock = new object();
	private Dictionary<string, LocalSettingItem> _settings = new Dictionary<string, LocalSettingItem>();
	private Dictionary<string, IDefaultSettingItem> _settingsDefaults = new Dictionary<string, IDefaultSettingItem>();
	private bool _isAddDefaults;

	/// <summary>
	/// Only Server-sourced or null entries whose keys are not excluded are removed; Local overrides
	/// stay. Remove takes the same lock again, which Monitor allows.
	/// </summary>
	public void Clear(string[] exclude = null)
	{
		lock (_lock)
		{
			foreach (var s in _settings.Where(s => (s.Value == null || s.Value.Source == LocalSettingSource.Server) && exclude?.Contains(s.Key) != true).ToArray())
			{
				Remove(s.Key);
			}
		}
	}

	/// <summary>
	/// The flag is instance-wide, so every Set on this object while the setter runs registers a
	/// default instead of an override.
	/// </summary>
	public void Add(Action setter)
	{
		_isAddDefaults = true;
		try
		{
			setter();
		}
		finally
		{
			_isAddDefaults = false;
		}
	}

	/// <summary>
	/// The default is applied before the override is dropped, so the callback's target returns to
	/// the default value. A missing key is a no-op.
	/// </summary>
	public void Remove(string key)
	{
		lock (_lock)
		{
			if (_settingsDefaults.TryGetValue(key, out var defVal) && defVal != null)
				defVal.Apply(defVal.Value);
			_settings.Remove(key);
		}
	}

	public bool HasDefault(string key)
	{
		lock (_lock)
		{
			return _settingsDefaults.ContainsKey(key);
		}
	}

	/// <summary>
	/// A stored value that is not a T is skipped, so a default that is a T can still be returned;
	/// otherwise default(T).
	/// </summary>
	public T Get<T>(string key)
	{
		lock (_lock)
		{
			if (_settings.TryGetValue(key, out var val) && val?.Value is T t)
				return t;
			
			if (_settingsDefaults.TryGetValue(key, out var defVal) && (defVal != null? defVal.Value : null) is T td)
				return td;

			return default;
		}
	}

	/// <summary>
	/// In default mode the value is stored and applied at once. Otherwise null removes the key. A
	/// Local value equal to the current override is ignored, while a Server value is rewritten so
	/// its source changes. Example: with default 10, Set(5) stores 5 and applies 5, and then
	/// Set(10) removes the override and Remove applies 10. The callback runs outside the lock and
	/// only exists for keys with a default.
	/// </summary>
	public void Set<T>(string key, T value, LocalSettingSource source = LocalSettingSource.Local, Action<T> set = null)
	{
		if (_isAddDefaults)
		{
			lock (_lock)
			{
				_settingsDefaults[key] = new DefaultSettingItem<T>
				{
					Value = value, 
					Source = source, 
					Apply = set
				};
			}

			set?.Invoke(value);
		}
		else
		{
			if (value == null)
			{
				Remove(key);
				return;
			}

			IDefaultSettingItem defVal = null;
			lock (_lock)
			{
				bool hasVal = _settings.TryGetValue(key, out var val);
				if (source == LocalSettingSource.Local && hasVal)
				{
					if (object.Equals(val?.Value, value))
						return;
				}

				if (_settingsDefaults.TryGetValue(key, out defVal))
				{
					if (object.Equals((defVal != null)? defVal.Value : null, value))
					{
						if (hasVal) Remove(key);
						return;
					}
				}

				_settings[key] = new LocalSettingItem
				{
					Value = value,
					Source = source
				};
			}

			defVal?.Apply(value);
		}
	}

	/// <summary>
	/// Non-null public instance properties without XmlIgnore or JsonIgnore go into "local" after
	/// the overrides, replacing any override of the same name.
	/// </summary>
	public IDictionary<string, object> ToJsonDictionary()
	{
		Dictionary<string, object> localValues = new Dictionary<string, object>();
		Dictionary<string, object> serverValues = new Dictionary<string, object>();

		lock (_lock)
		{
			foreach (var s in _settings)
			{
				(s.Value.Source == LocalSettingSource.Local? localValues : serverValues)[s.Key] = s.Value.Value;
			}
		}

		foreach (var propInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
		{
			if (propInfo.GetAttribute<XmlIgnoreAttribute>() == null &&
			    propInfo.GetAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() == null)
			{
				object val = propInfo.GetValue(this);
				if (val != null) localValues[propInfo.Name] = val;
			}
		}

		return new Dictionary<string, object>
		{
			{"local", localValues},
			{"server", serverValues}
		};
	}

	/// <summary>
	/// The type is created through its parameterless constructor and cast to LoginInfo. The "local"
	/// section is read as Local, any other object section as Server, and non-object sections are
	/// skipped.
	/// </summary>
	public static LoginInfo FromJsonDictionary(Type appSettingsType, JsonObject dict)
	{
		LoginInfo res = (LoginInfo)Activator.CreateInstance(appSettingsType);

		foreach (var section in dict)
		{
			if (section.Value is JsonObject settingsSection)
				res.FromJsonDictionary(settingsSection, section.Key == "local" ? LocalSettingSource.Local : LocalSettingSource.Server);
		}

		return res;
	}

	/// <summary>
	/// Keys without a writable public property are skipped. When the converted value does not fit,
	/// the raw text is tried: enum names, "#"-prefixed hex for uint ("#FF00" gives 65280), empty
	/// text as null for nullable types, and otherwise invariant ChangeType. Keys with a default go
	/// through Set, so source and callback apply. Errors are logged per key.
	/// </summary>
	internal void FromJsonDictionary(JsonObject dict, LocalSettingSource source)
	{
		Type type = GetType();
		foreach (var kvp in dict)
		{
			string propName = kvp.Key;
			PropertyInfo prop = type.GetProperty(propName);
			if (prop != null && prop.CanWrite)
			{
				try
				{
					Type tp = prop.PropertyType;
					Type tpNullOrEnum = Nullable.GetUnderlyingType(prop.PropertyType);
					if (tpNullOrEnum != null) tp = tpNullOrEnum;

					object propVal = FromJsonConvert(kvp.Value, tp);

					if (propVal != null && !tp.IsAssignableFrom(propVal.GetType()))
					{
						string val = Convert.ToString(kvp.Value, System.Globalization.CultureInfo.InvariantCulture);
						if (tp.IsEnum)
						{
							propVal = Enum.Parse(tp, val);
						}
						else if (tp == typeof(uint) && !string.IsNullOrEmpty(val) && val[0] == '#')
						{
							propVal = uint.Parse(val.Substring(1), System.Globalization.NumberStyles.HexNumber);
						}
						else if (tpNullOrEnum != null && string.IsNullOrEmpty(val))
						{
							propVal = null;
						}
						else
						{
							propVal = Convert.ChangeType(val, tpNullOrEnum ?? prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
						}
					}

					if (HasDefault(propName))
					{
						Set(propName, propVal, source);
					}
					else
					{
						prop.SetValue(this, propVal);
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}
		}
	}

	/// <summary>
	/// Numbers become int for int targets, enum values via int, and double otherwise. Strings are
	/// parsed for DateTime (current culture) and Guid. Arrays become string[] or a list whose
	/// elements are converted recursively. Objects and missing nodes give null.
	/// </summary>
	private object FromJsonConvert(JsonNode value, Type propType)
	{
		object res = null;
		switch (value?.GetValueKind() ?? JsonValueKind.Null)
		{
			case JsonValueKind.Null:
				res = null;
				break;
			case JsonValueKind.True:
				res = true;
				break;
			case JsonValueKind.False:
				res = false;
				break;
			case JsonValueKind.String:
				if (propType == typeof(DateTime))
				{
					res = DateTime.Parse((string)value);
				}
				else if (propType == typeof(Guid))
				{
					res = Guid.Parse((string)value);
				}
				else
				{
					res = (string)value;
				}
				break;
			case JsonValueKind.Number:
				if (propType == typeof(int))
				{
					res = (int)value;
				}
				else if (propType.IsEnum)
				{
					res = Enum.ToObject(propType, (int) value);
				}
				else
				{
					res = (double)value;
				}
				break;
			case JsonValueKind.Array:
				if (propType.IsArray)  // String[]
				{
					var items = (JsonArray)value;
					res = items.Select(v => (string)v).ToArray();
				}
				else  // List<string>
				{
					Type elemType = typeof(string);
					if (propType.IsGenericType)
						elemType = propType.GetGenericArguments()[0];

					var itemList = (System.Collections.IList) Activator.CreateInstance(propType);
					var items = (JsonArray) value;
					foreach (var item in items)
						itemList.Add(FromJsonConvert(item, elemType));

					res = itemList;
				}
				break;
		}
		return res;
	}

	/// <summary>
	/// One override with the layer it came from.
	/// </summary>
	private class LocalSettingItem
	{
		public object Value { get; set; }
		public LocalSettingSource Source { get; set; }
	}

	/// <summary>
	/// Type-erased view, so defaults of different T share one dictionary.
	/// </summary>
	private interface IDefaultSettingItem
	{
		object Value { get; set; }
		void Apply(object value);
	}

	/// <summary>
	/// Casting to T throws InvalidCastException when the value does not match the registered type.
	/// </summary>
	private class DefaultSettingItem<T> : LocalSettingItem, IDefaultSettingItem
	{
		object IDefaultSettingItem.Value
		{
			get =>  Value;
			set => Value = (T)value;
		}
		public Action<T> Apply { get; set; }

		void IDefaultSettingItem.Apply(object value) => Apply?.Invoke((T)value);
	}
}
