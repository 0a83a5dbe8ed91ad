/*
 * Offers a questionnaire question's answer choices as a string list, showing each stored value by
 * its label; choices come from QuestionBuilder on first use and stay cached in builder order.
 */
using System.Collections.Generic;
using System.Linq;
using Renvaren.Controls.CommonControls;
using Renvaren.UI;
using MobileCrm;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
	public class QuestionStringListController : BaseStringListController
	{
		private KeyValuePair<string, string>[] m_options;
		private Question m_property;

		public QuestionStringListController(IDetailView detailView, IDetailItemInlineLink item, Question property)
			: base(detailView, item, property.Format)
		{
			m_property = property;
			// Keeps the options in the order QuestionBuilder returns.
			SortDataSource = false;
		}

		protected override string GetLabelForValue(object value)
		{
			string valueId = (string)value;
			foreach (KeyValuePair<string, string> option in this.GetOptions())
				if (option.Value == valueId)
					return option.Key;

			// An unmatched value is shown as its raw id.
			return valueId;
		}
		
		protected override KeyValuePair<string, string>[] GetOptions()
		{
			if (m_options == null)
			{
				// Key is the label and Value the stored id, which must be a string.
				m_options = (from enOption in QuestionBuilder.CreatePropertyComboItems(m_property, false, null, false) 
							 select new KeyValuePair<string, string>(enOption.Key, (string)enOption.Value)).ToArray();
			}
			return m_options;
		}
	}
}
