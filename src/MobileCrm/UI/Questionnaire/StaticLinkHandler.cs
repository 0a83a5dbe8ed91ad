using System;

using Renvaren.UI;

namespace MobileCrm.UI.Questionnaire
{
	class StaticLinkHandler : IDetailViewItemDelegate
	{
		private object m_data;
		private string m_label;

		public StaticLinkHandler(string url)
		{
			var schemeIdx = url.IndexOf("://", StringComparison.Ordinal);
			if (schemeIdx > 0)
			{
				// Searching only before "://" keeps semicolons inside the URL out of the label
				// split; a semicolon at index 0 yields no label.
				int lblidx = url.IndexOf(";", 0, schemeIdx, StringComparison.Ordinal);
				if (lblidx > 0)
				{
					m_label = QuestionBuilder.DecodeOption(url.Substring(0, lblidx));
					url = url.Substring(lblidx + 1);
				}
			}
			m_data = QuestionBuilder.DecodeOption( url );
			var mobileCRMprefix = "mobilecrm://";
			// The reference is parsed from the undecoded text, so these targets bypass
			// DecodeOption.
			if (url.StartsWith( mobileCRMprefix, StringComparison.OrdinalIgnoreCase ))
				m_data = MobileCrm.Data.Reference.ParseText(url.Substring(mobileCRMprefix.Length));

			if (string.IsNullOrEmpty(m_label))
				m_label = m_data.ToString();
		}

		public string FormatValue(object value)
		{
			return m_label;
		}

		public void OnClick(object value, bool textClick)
		{
			var reference = m_data as MobileCrm.Data.IReference;
			if (reference != null)
			{
				FormManager.Instance.TryShowDetailDialog(reference, null);
				return;
			}
			Platform.Execute(PlatformAction.ViewURL, (string)m_data);
		}
	}
}
