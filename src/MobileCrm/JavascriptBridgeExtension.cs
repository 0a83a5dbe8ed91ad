using MobileCrm.Data;
using Renvaren.UI;
using System;
using System.Reflection;

namespace MobileCrm
{
	public static class JavascriptBridgeExtension
	{
		private static Delegate CreateDelegate(this MethodInfo mi, Type type, object obj)
		{
			return Delegate.CreateDelegate(type, obj, mi);
		}

		/// <summary>
		///     Registers all the callbacks specified over the <see cref="Type"/> using the <see cref="JavascriptCallbackAttribute"/>.
		/// </summary>
		/// <param name="bridge">The <see cref="IJavascriptBridge"/> where the callbacks should be registered</param>
		/// <param name="type">The <see cref="Type"/> with methods with <see cref="JavascriptCallbackAttribute"/></param>
		public static void RegisterCommandsForType(this IJavascriptBridge bridge, Type type)
		{
			RegisterCommands(bridge, type, null);
		}

		/// <summary>
		///     Registers all the callbacks specified over all methods of the <see cref="object"/> type using the <see cref="JavascriptCallbackAttribute"/>.
		/// </summary>
		/// <param name="bridge">The <see cref="IJavascriptBridge"/> where the callbacks should be registered</param>
		/// <param name="obj">The <see cref="object"/> with methods with <see cref="JavascriptCallbackAttribute"/></param>
		public static void RegisterCommandsForObject(this IJavascriptBridge bridge, object obj)
		{
			RegisterCommands(bridge, obj.GetType(), obj);
		}

		/// <summary>
		/// Registers all the callbacks specified over all methods of the <see cref="object"/> type using the <see cref="JavascriptCallbackAttribute"/>.
		/// </summary>
		/// <param name="bridge">The <see cref="IJavascriptBridge"/> where the callbacks should be registered</param>
		/// <param name="type">The <see cref="Type"/> with methods with <see cref="JavascriptCallbackAttribute"/></param>
		/// <param name="obj">The <see cref="object"/> with nonstatic methods to be bound</param>
		private static void RegisterCommands(IJavascriptBridge bridge, Type type, object obj)
		{
			// A null object means static methods only; with an object, instance methods are added
			// too. DeclaredOnly skips inherited methods, so callbacks on base types are not
			// registered.
			BindingFlags bindingFlags =
				(obj == null ? BindingFlags.DeclaredOnly | BindingFlags.Static : BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Instance) | BindingFlags.Public | BindingFlags.NonPublic;

			foreach (MethodInfo mi in type.GetMethods(bindingFlags))
			{
				try
				{
					JavascriptCallbackAttribute attr = System.TypeExtensions.GetAttribute<JavascriptCallbackAttribute>(mi);
					if (attr != null)
					{
						// Instance methods are bound to the given object, static ones to null;
						// binding fails if the signature does not match the delegate type.
						var del = (JavascriptCallback) mi.CreateDelegate(typeof (JavascriptCallback), mi.IsStatic ? null : obj);
						bridge.RegisterCallback(attr.Command, del);
					}
				}
				catch (Exception ex)
				{
					// Any failure is rethrown, but a signature other than (string, Action<string>,
					// Action<string>) is reported as an ArgumentException naming the method.
					var pms = mi.GetParameters();
					if (pms.Length != 3 || !pms[0].ParameterType.Equals(typeof(string)) || !pms[1].ParameterType.Equals(typeof(Action<string>)) || !pms[2].ParameterType.Equals(typeof(Action<string>)))
					{
						throw new ArgumentException(string.Format("Cannot create JavascriptCallback delegate for method '{0}'. Method has different parameters.", mi.Name), ex);
					}
					else
					{
						throw;
					}
				}
			}
		}

		public static void ExposeObject(this IJavascriptBridge bridge, string jsObject, object obj)
		{
			bridge.ExposeObject(jsObject, obj, Json.Stringify, Json.Parse);
		}
	}
}
