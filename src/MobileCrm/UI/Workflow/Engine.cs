using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Parses rule scripts (Workflow XML) once, replacing the stored text by the parsed Workflow,
	/// and prepares execution contexts for them.
	/// </summary>
	public static class Engine
	{
		static readonly Dictionary<string, XmlSerializer> s_serializers = new Dictionary<string, XmlSerializer>();

		/// <summary>
		/// The root element may be spelled in any case, so one serializer is kept per root name.
		/// </summary>
		static T Deserialize<T>(string xml)
		{
			string root;
			using (var reader = XmlReader.Create(new StringReader(xml)))
			{
				reader.MoveToContent();
				root = reader.LocalName;
			}
			XmlSerializer serializer;
			lock (s_serializers)
			{
				string key = typeof(T).FullName + "|" + root;
				if (!s_serializers.TryGetValue(key, out serializer))
					s_serializers[key] = serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(root));
			}
			using (var reader = new StringReader(xml))
				return (T)serializer.Deserialize(reader);
		}

		/// <summary>
		/// A string rule is parsed and decoded and the slot then holds the Workflow; false when the
		/// rule is empty or cannot be parsed (the error is logged).
		/// </summary>
		public static bool Setup(ref object workflow, out List<Step> steps)
		{
			steps = null;
			var wf = workflow as Workflow;
			if (wf == null)
			{
				var text = workflow as string;
				if (string.IsNullOrEmpty(text))
					return false;
				try
				{
					wf = Deserialize<Workflow>(text);
					wf.Decode();
				}
				catch (Exception ex)
				{
					Log(ex, "ParseError", null);
					return false;
				}
				workflow = wf;
			}
			steps = wf.Program;
			return true;
		}

		public static ExecutionContext Setup(ref object workflow, string entityName, Dictionary<string, IVariable> vars, IExternalActions externals, Action<object, bool> completedCallback)
		{
			List<Step> steps;
			if (!Setup(ref workflow, out steps))
				return null;
			return new MobileCrmExecutionContext(entityName, steps, vars, externals, completedCallback);
		}

		/// <summary>
		/// Runs the rule synchronously; true only when it completed without error.
		/// </summary>
		public static bool Execute(ref object workflow, string entityName, Dictionary<string, IVariable> vars, IExternalActions externals)
		{
			var context = Setup(ref workflow, entityName, vars, externals, null);
			return context != null && context.Execute() == true;
		}

		public static SharedVariables ParseSharedVariables(string xml)
		{
			return Deserialize<SharedVariables>(xml);
		}

		/// <summary>
		/// Texts in rules and questionnaires may be localization ids, marked by a leading '@' (as
		/// EntityList reads them); any other text stays as it is.
		/// </summary>
		public static string GetRuleLocalizedText(string text)
		{
			return string.IsNullOrEmpty(text) || text[0] != '@' ? text : Localization.Get(text.Substring(1));
		}

		public static void Log(Exception ex, string info, ExecutionContext context = null)
		{
			var sb = new StringBuilder("Workflow error: ").Append(info);
			if (context != null)
			{
				sb.Append(" | Entity:").Append(context.EntityName);
				int ip = context.InstructionPointer - 1;
				if (context.Program != null && ip >= 0 && ip < context.Program.Count)
					sb.Append(" | Step ").Append(ip).Append(':').Append(context.Program[ip].FullName);
			}
			if (ex != null)
				sb.Append(" | ").Append(ex);
			FormExtensions.Log(sb.ToString(), false);
		}

		public static void Log(Exception ex, string host, string entityName, object script, ExecutionContext context)
		{
			var wf = script as Workflow;
			Log(ex, host + "|Entity:" + entityName + (wf != null ? "|Version:" + wf.Version : string.Empty), context);
		}
	}
}
