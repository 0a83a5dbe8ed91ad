/*
 * Resolves three-part paths of the form "QuestionGroups.name.Prop". It finds the group whose Name
 * equals the middle part and pairs it with the detail view named after that group's Id. It then
 * hands a two-part path to a new QuestionGroupVariable, which picks the view or the group as the
 * target. Every get, set or type query repeats this lookup, so nothing is cached between calls.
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
	/// All question groups by name: "QuestionGroups.name.Prop" as on the Group variable.
	/// </summary>
	public class QuestionGroupsVariable : AbstractVariable
	{
		readonly QuestionController m_controller;
		readonly IEnumerable<QuestionGroup> m_groups;
		readonly IEnumerable<IDetailView> m_views;

		internal QuestionGroupsVariable(QuestionController controller, IEnumerable<DynamicEntity> groups, IEnumerable<IDetailView> views)
		{
			m_controller = controller;
			// OfType drops entities that are not QuestionGroup. It is deferred, so it filters the
			// passed sequence again on each lookup.
			m_groups = groups.OfType<QuestionGroup>();
			m_views = views;
		}

		QuestionGroupVariable Find(string[] path)
		{
			if (path.Length != 3)
				throw new InvalidOperationException("Invalid group path '" + string.Join(".", path) + "'");
			// On duplicate names, the first group with that exact Name wins.
			var group = m_groups.FirstOrDefault(g => g.Name == path[1]);
			if (group == null)
				throw new InvalidOperationException("Question group not found '" + path[1] + "'");
			string id = group.Id.ToString();
			// Views are matched by Name against the group Id's string form. With no matching view,
			// the group variable gets null and resolves every property on the group itself.
			return new QuestionGroupVariable(m_controller, group, m_views.FirstOrDefault(v => v.Name == id));
		}

		static string[] Sub(string[] path)
		{
			// Example: ["QuestionGroups","Address","IsVisible"] becomes
			// ["QuestionGroups","IsVisible"], the two-part shape QuestionGroupVariable requires.
			return new[] { path[0], path[2] };
		}

		public override object GetValue(string[] path)
		{
			return Find(path).GetValue(Sub(path));
		}

		public override void SetValue(string[] path, object value)
		{
			Find(path).SetValue(Sub(path), value);
		}

		public override CrmType GetValueType(string[] path)
		{
			return Find(path).GetValueType(Sub(path));
		}
	}
}
