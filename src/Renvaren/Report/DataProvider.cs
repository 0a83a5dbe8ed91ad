using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renvaren.Report
{
	/// <summary>
	/// Supplies data to report generators: records of fetches, bound values, fonts and images.
	/// A value binding is "alias.attribute" (a record bound under its repeater alias) or a root
	/// name (variable, "{alias}Index"), optionally followed by ":" and a composite format.
	/// Constant text is shown as is, with {Name} placeholders replaced by bound values.
	/// </summary>
	public abstract class DataProvider
	{
		readonly RootDataContext m_root = new RootDataContext();

		public RootDataContext DataContext { get { return m_root; } }

		public int CurrentPage { get; set; }

		public int PageCount { get; set; }

		/// <summary>
		/// Records of a fetch, each one bound under alias while it is enumerated.
		/// </summary>
		public abstract IEnumerable<DataContext> ExecuteFetch(string fetch, string alias);

		public virtual string GetConstant(string binding)
		{
			return binding;
		}

		public virtual Stream GetFont(string name)
		{
			return null;
		}

		public virtual Stream GetImage(string name, string fetch)
		{
			return null;
		}

		public virtual string GetImageId(string fetch)
		{
			return fetch;
		}

		public void BindVariables(List<InputVariable> variables)
		{
			if (variables == null)
				return;
			foreach (var v in variables)
				m_root[v.Name] = v.IsSource || v.Value == null && !string.IsNullOrEmpty(v.Fetch) ? v.Fetch : v.Value;
		}

		public void ClearVariables(List<InputVariable> variables)
		{
			if (variables == null)
				return;
			foreach (var v in variables)
				m_root.Remove(v.Name);
		}

		/// <summary>
		/// An empty condition is visible; otherwise the bound value decides (false, 0, empty and
		/// null hide the object). A leading '!' negates it.
		/// </summary>
		public bool CheckVisible(string visibleFunction)
		{
			if (string.IsNullOrEmpty(visibleFunction))
				return true;
			bool negate = visibleFunction[0] == '!';
			object value = GetRawValue(negate ? visibleFunction.Substring(1) : visibleFunction);
			bool visible = value != null && !false.Equals(value) && !0.Equals(value) && !"".Equals(value) && !"false".Equals(value as string, StringComparison.OrdinalIgnoreCase) && !"0".Equals(value);
			return visible != negate;
		}

		public object GetRawValue(string binding)
		{
			object raw;
			GetValue(binding, false, null, out raw);
			return raw;
		}

		public string GetContent(Binding binding, string content)
		{
			object value;
			return GetContent(binding, content, out value);
		}

		public string GetContent(Binding binding, string content, out object value)
		{
			value = null;
			if (string.IsNullOrEmpty(content))
				return content;
			if (binding == Binding.Constant)
			{
				string text = ExpandPlaceholders(GetConstant(content));
				value = text;
				return text;
			}
			string format = null;
			int sep = content.IndexOf(':');
			if (sep >= 0)
			{
				format = content.Substring(sep + 1);
				content = content.Substring(0, sep);
			}
			object result = GetValue(content, binding == Binding.Value, format, out value);
			if (binding == Binding.Raw && string.IsNullOrEmpty(format))
				result = value;
			return result == null ? null : Convert.ToString(result);
		}

		object GetValue(string binding, bool asText, string format, out object rawValue)
		{
			switch (binding)
			{
				case Placeholders.PageNumber:
					return rawValue = CurrentPage;
				case Placeholders.PageCount:
					return rawValue = PageCount;
				case Placeholders.CurrentDate:
					rawValue = DateTime.Now;
					return asText ? DateTime.Now.ToShortDateString() : rawValue;
			}
			int dot = binding.IndexOf('.');
			if (dot > 0)
			{
				var context = m_root[binding.Substring(0, dot)] as DataContext;
				if (context != null)
					return context.GetValue(binding.Substring(dot + 1), asText, format, out rawValue);
			}
			return m_root.GetValue(binding, asText, format, out rawValue);
		}

		string ExpandPlaceholders(string text)
		{
			if (string.IsNullOrEmpty(text) || text.IndexOf(Placeholders.Start) < 0)
				return text;
			var sb = new StringBuilder();
			int pos = 0;
			while (pos < text.Length)
			{
				int start = text.IndexOf(Placeholders.Start, pos);
				int end = start < 0 ? -1 : text.IndexOf(Placeholders.End, start + 1);
				if (end < 0)
				{
					sb.Append(text, pos, text.Length - pos);
					break;
				}
				sb.Append(text, pos, start - pos);
				sb.Append(GetContent(Binding.Value, text.Substring(start + 1, end - start - 1)));
				pos = end + 1;
			}
			return sb.ToString();
		}
	}
}
