/*
 * Resolves "Questions.name" to a question's answer and "Questions.name.Prop" to a property of the
 * question's form item, or else of the question. A question is found by Name, then by
 * TemplateName. Its item comes from the first view that holds an entry under the question's Name.
 * Writing the answer also updates the item. Writing "Style" reinserts the item in its view with
 * the named style. Each call repeats the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using Renvaren.UI;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// The questions of a questionnaire (or of one group) for its rules: "Questions.name" is the
	/// answer, "Questions.name.Prop" a property of the question's form item (IsVisible, IsEnabled,
	/// ErrorMessage...) or else of the question (Label, Style, Score...). Within a group a question
	/// is also found by its template name.
	/// </summary>
	public class QuestionsVariable : AbstractVariable
	{
		readonly List<Question> m_questions;
		readonly List<IDetailView> m_views;
		readonly Dictionary<string, DetailViewItemStyle> m_styles;

		public QuestionsVariable()
			: this(Enumerable.Empty<Question>(), (IEnumerable<IDetailView>)null, null)
		{
		}

		public QuestionsVariable(IEnumerable<Question> questions, IEnumerable<IDetailView> views, Dictionary<string, DetailViewItemStyle> styles)
		{
			m_questions = questions.ToList();
			// Null views are dropped here, so the group constructor's one-element array holding a
			// null view ends up as an empty list.
			m_views = views == null ? new List<IDetailView>() : views.Where(v => v != null).ToList();
			m_styles = styles;
		}

		public QuestionsVariable(IEnumerable<Question> questions, QuestionGroup group, IDetailView view, Dictionary<string, DetailViewItemStyle> styles)
			: this(questions, new[] { view }, styles)
		{
			Group = group;
		}

		public QuestionGroup Group { get; private set; }

		Question Find(string[] path, out IDetailItem item)
		{
			if (path.Length < 2 || path.Length > 3)
				throw new InvalidOperationException("Invalid question path '" + string.Join(".", path) + "'");
			string name = path[1];
			// All questions are searched by Name before any TemplateName is tried. So a question
			// named like another question's template wins over that template match.
			var q = m_questions.FirstOrDefault(x => x.Name == name) ?? m_questions.FirstOrDefault(x => x.TemplateName == name);
			if (q == null)
				throw new InvalidOperationException("Question not found '" + name + "'");
			// If no view has an item under the question's Name, item stays null. Reads and writes
			// then go to the question alone.
			item = m_views.Select(v => v[q.Name]).FirstOrDefault(i => i != null);
			return q;
		}

		static bool HasProperty(object o, string name)
		{
			return o != null && o.GetType().GetProperty(name) != null;
		}

		public override object GetValue(string[] path)
		{
			IDetailItem item;
			var q = Find(path, out item);
			if (path.Length == 2)
				return q.Value;
			// When the item and the question share a property name, the item's property is used.
			return HasProperty(item, path[2]) ? GetObjectValue(item, path[2]) : GetObjectValue(q, path[2]);
		}

		public override void SetValue(string[] path, object value)
		{
			IDetailItem item;
			var q = Find(path, out item);
			if (path.Length == 2)
			{
				q.Value = value;
				// The item gets q.Value rather than value, so it shows whatever the question's
				// setter actually stored.
				if (item != null)
					item.Value = q.Value;
				return;
			}
			string prop = path[2];
			bool set = false;
			// A writable question property is set first, and the item may also receive the value
			// below. The flag only stops the question from being written a second time through
			// SetObjectValue.
			var qp = q.GetType().GetProperty(prop);
			if (qp != null && qp.CanWrite)
			{
				qp.SetValue(q, value, null);
				set = true;
			}
			DetailViewItemStyle style;
			// A Style value must be a string naming an entry in m_styles. The item is then removed
			// and reinserted at the same index so that the view applies the new style.
			if (prop == "Style" && item != null && m_styles != null && value != null && m_styles.TryGetValue((string)value, out style))
			{
				// This lookup mirrors the one in Find, so it finds the view that supplied item.
				var view = m_views.First(v => v[q.Name] == item);
				for (int i = 0; i < view.Count; i++)
					if (view[i] == item)
					{
						view.RemoveItem(i);
						view.InsertItem(i, item, style);
						break;
					}
			}
			else if (HasProperty(item, prop))
				SetObjectValue(item, prop, value);
			else if (!set)
				SetObjectValue(q, prop, value);
		}

		public override CrmType GetValueType(string[] path)
		{
			IDetailItem item;
			var q = Find(path, out item);
			if (path.Length == 2)
				return q.Type;
			return HasProperty(item, path[2]) ? GetObjectValueType(item, path[2]) : GetObjectValueType(q, path[2]);
		}
	}
}
