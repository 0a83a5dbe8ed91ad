/*
 * Scan button that captures a photo, has an AI vision controller classify it, and filters the
 * owning list by the top result. Setup reads the list's fetch XML to pick the vision settings for
 * its entity, and those settings also decide visibility. OnClick remembers the list, creates the
 * controller if needed and starts a capture. The callback then switches to the UI thread to apply
 * the result.
 */
using System.Collections;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Integration.AIVision;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.UI
{
	/// <summary>
	/// AI Vision button in List Command Bar.
	/// </summary>
	class AIVisionButton : ScanButton
	{
		BaseEntityList m_listController;
		AIVisionController m_aiVisionController;
		List<AIVisionConfiguration.Setting> m_AIVisionSettings;

		public AIVisionButton()
		{
			Label = string.Empty;
		}

		/// <summary>
		/// Hidden when no vision settings exist for the list's entity; Setup must run first because
		/// it assigns the settings list.
		/// </summary>
		public override bool IsVisible => base.IsVisible && m_AIVisionSettings.Count > 0;
		public override string Image => "Cmd.Ai.png";

		public override void Setup(string fetchXml)
		{
			base.Setup(fetchXml);
			DynamicRepository repository = new DynamicRepository(Fetch.Deserialize(fetchXml));
			m_AIVisionSettings = Configuration.Instance.AIVision.GetSetting(repository.EntityName);
		}
		
		public override void OnClick(BaseEntityList listController)
		{
			m_listController = listController;
			if (m_aiVisionController == null)
			{
				m_aiVisionController = new AIVisionController(listController.ListView.Form, m_AIVisionSettings);
			}
			m_aiVisionController.StartScan(AsyncScanCallback, DocumentAction.CapturePhoto);
		}

		void AsyncScanCallback(string err, IList<ClassifyResult> classifyResults, string filPath)
		{
			m_listController.ListView.Form.InvokeOnUIThread(delegate (object dummy)
			{
				if (!string.IsNullOrEmpty(err))
				{
					m_listController.ListView.Form.SayText(err);
				}
				else if (string.IsNullOrEmpty(err) && classifyResults != null && classifyResults.Count > 0)
				{
					// The label first holds the bare tag so that it becomes the filter value, and
					// only after the reload does it show a score, e.g. probability 0.873 gives
					// "87% " plus the tag.
					Reset();
					Label = classifyResults[0].TagName;
					string[] filter = { Label };
					UpdateFilter(Filter, filter);
					OnChanged();
                    
					m_listController.Reload();
					m_listController = null;

					Label = ((int)(classifyResults[0].Probability * 100)).ToString() + "% " + classifyResults[0].TagName;
					OnChanged();
				}

				// The controller is disposed after every callback, error or not, so the next click
				// builds a new one.
				m_aiVisionController.Dispose();
				m_aiVisionController = null;
			}, null);
		}
	}
}
