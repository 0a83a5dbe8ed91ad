/*
 * Report data context for a question group; renvaren_label is answered here, and other bindings go
 * to the base.
 */
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using Renvaren.Report;

namespace MobileCrm.UI.Report
{
	internal class QuestionGroupContext : EntityDataContext
	{
		public QuestionGroupContext(DynamicEntity entity, RootDataContext globalContext)
			: base(entity, globalContext)
		{
		}

		/// <summary>
		/// Binding "renvaren_label" yields the question group's Label, while rawValue keeps the stored
		/// attribute.
		/// </summary>
		public override object GetValue(string binding, bool asText, string format, out object rawValue)
		{
			if (binding == "renvaren_label") {
				rawValue = m_entity.TryGetValue<string>("renvaren_label");
				// Requires a QuestionGroup entity, else the cast throws; asText is ignored here,
				// and a format like "Group {0}" gets the label.
				string value = ((QuestionGroup)m_entity).Label;
				return string.IsNullOrEmpty(format) ? value : string.Format(format, value);
			}
			return base.GetValue(binding, asText, format, out rawValue);
		}
	}
}
