/*
 * Gives question records their answer under the "renvaren_value" binding, and shares that answer
 * formatting with QuestionnaireContext.
 */
using Renvaren.Report;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;

namespace MobileCrm.UI.Report
{
	/// <summary>
	/// Data context for a question record whose "renvaren_value" binding returns the question's answer
	/// instead of the stored attribute.
	/// </summary>
	class QuestionContext : EntityDataContext
	{
		public QuestionContext(DynamicEntity entity) : base(entity)
		{
		}

		public override object GetValue(string binding, bool asText, string format, out object rawValue)
		{
			// The cast relies on question records being loaded as Question, which
			// CrmDataProvider.ExecuteFetch sets up.
			if (binding == "renvaren_value")
				return GetValueFromEntity((Question)m_entity, asText, format, out rawValue);
			return base.GetValue(binding, asText, format, out rawValue);
		}

		/// <summary>
		/// Uses the answer's value, or its formatted text when asText is set. A format is applied
		/// as in EntityDataContext but without the "{0:S&lt;n&gt;}" decimal form, and a null answer
		/// yields the format's empty text.
		/// </summary>
		public static object GetValueFromEntity(Question q, bool asText, string format, out object rawValue)
		{
			object result = rawValue = q.Value;
			if (asText)
			{
				result = q.FormattedValue;
			}

			if (!string.IsNullOrEmpty(format))
			{
				var formatProvider = ParseFormat(ref format, out var emptyString);
				if (result != null)
				{
					result = string.Format(formatProvider, format, result);
				}
				else
				{
					result = emptyString;
				}
			}
			return result;
		}
	}
}
