using System;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using Renvaren.UI;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// One question group for the questionnaire rules: "Group.Prop" is a property of the group's view
	/// (IsVisible, IsEnabled) or else of the group (Name, Label, IsExpanded, RepeatIndex...).
	/// </summary>
	public class QuestionGroupVariable : AbstractVariable
	{
		readonly QuestionController m_controller;
		readonly QuestionGroup m_group;
		readonly IDetailView m_view;

		public QuestionGroupVariable()
		{
		}

		internal QuestionGroupVariable(QuestionController controller, QuestionGroup group, IDetailView view)
		{
			m_controller = controller;
			m_group = group;
			m_view = view;
		}

		object Target(string[] path)
		{
			if (path.Length != 2)
				throw new InvalidOperationException("Invalid group path '" + string.Join(".", path) + "'");
			if (m_group == null)
				throw new InvalidOperationException("No question group for '" + string.Join(".", path) + "'");
			return m_view != null && m_view.GetType().GetProperty(path[1]) != null ? (object)m_view : m_group;
		}

		public override object GetValue(string[] path)
		{
			return GetObjectValue(Target(path), path[1]);
		}

		public override void SetValue(string[] path, object value)
		{
			SetObjectValue(Target(path), path[1], value);
		}

		public override CrmType GetValueType(string[] path)
		{
			return GetObjectValueType(Target(path), path[1]);
		}
	}
}
