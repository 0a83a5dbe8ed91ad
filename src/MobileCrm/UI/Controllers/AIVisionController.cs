/*
 * Runs one image classification at a time. StartScan checks the document service, the entity's AI
 * vision settings and a flag shared by the whole process. It then asks for capture permission,
 * lets the user pick a setting when there are several, and starts the capture. OnPhotoCaptured
 * classifies the captured file through AzureVisionService on a background thread. Every outcome
 * goes to the callback saved by StartScan as (message, results, file path), where an empty message
 * means success or a user cancel. Each path that ends a started scan clears IsScanning so that a
 * later scan can begin.
 */
using MobileCrm.Data.Integration.AIVision;
using MobileCrm.Data.Logging.Usage;
using Renvaren.Common;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MobileCrm.UI.Controllers
{
	public class AIVisionController : IDisposable
	{
		private List<AIVisionConfiguration.Setting> m_AIVisionSettings;

		private AIVisionConfiguration.Setting m_currentSetting;
		/// <summary>
		/// Static, so it is shared by all controller instances and only one scan can be in progress
		/// in the process.
		/// </summary>
		private static bool _staticIsScanning;
		private static readonly object _staticIsScanningLock = new object();
		private string m_entityName;
		private IForm m_form;
		private IDocumentService m_documentService;
		/// <summary>
		/// Saved by StartScan and called later from the permission callback, from ExecuteAction and
		/// from OnPhotoCaptured, which can run on a background thread.
		/// </summary>
		private Action<string, List<ClassifyResult>, string> m_continueWithCallback;

		public static bool IsScanning
		{
			get
			{
				lock (_staticIsScanningLock)
				{
					return _staticIsScanning;
				}
			}
			private set
			{
				lock (_staticIsScanningLock)
				{
					_staticIsScanning = value;
				}
			}
		}

		public AIVisionController(IForm form, string entityName)
		{
			m_form = form;
			m_entityName = entityName;
			m_AIVisionSettings = Configuration.Instance.AIVision.GetSetting(entityName);
			m_documentService = Platform.GetService<IDocumentService>();
			if (m_documentService != null)
				m_documentService.MaxImageSize = MaximumImageSize.SmallSize; // Image should be transformed to small size, or else classification will take too much time.
		}

		public AIVisionController(IForm form, List<AIVisionConfiguration.Setting> settings)
		{
			m_form = form;
			// The entity name comes from the first setting, so an empty list throws here.
			m_entityName = settings[0].EntityName;
			m_AIVisionSettings = settings;
			m_documentService = Platform.GetService<IDocumentService>();
			if (m_documentService != null)
				m_documentService.MaxImageSize = MaximumImageSize.SmallSize; // Image should be transformed to small size, or else classification will take too much time.
		}

		public bool AIConfigurationExists => m_AIVisionSettings.Count > 0;


		public static List<string> GetFieldsWithAiFormat(IEnumerable<MobileCrm.Data.MetaProperty> properties)
		{
			List<string> ret = new List<string>();
			foreach (var p in properties)
				if (p != null && p.Format == CrmDisplayFormat.AIAssistant)
					ret.Add(p.Name);
			return ret;
		}

		private bool IsActionSupported(DocumentAction action)
		{
			return action == DocumentAction.BarCode || action == DocumentAction.SelectPhoto;
		}

		public void StartScan(Action<string, List<ClassifyResult>, string> continueWith, DocumentAction actionMask = DocumentAction.BarCode)
		{
			if (m_documentService == null || !IsActionSupported(actionMask))
			{
				continueWith("Service not supported.",null,null);
				return;
			}

			if (!AIConfigurationExists)
			{
				continueWith(Localization.Get("AIVision.ConfigurationNotFound"),null,null);
				return;
			}

			// The check and the set happen under one lock, so two concurrent callers cannot both
			// see false. The property re-enters the same lock on the same thread, which Monitor
			// allows.
			lock (_staticIsScanningLock)
			{
				if (IsScanning)
				{
					continueWith("Cannot run Scan command because scanning is already in progress.",null,null);
					return;
				}
				IsScanning = true;
			}

			m_continueWithCallback = continueWith;

			m_documentService.HasCapabilityPermission(granted =>
			{
				if (!granted)
				{
					IsScanning = false;
					m_continueWithCallback(Localization.Get("Alert.PermissionCapabilityCamera"), null, null);
					return;
				}

				m_documentService.DocumentReady += OnPhotoCaptured;
				m_documentService.Form = m_form;
				if (m_AIVisionSettings.Count == 1)
					ExecuteAction(actionMask, m_AIVisionSettings[0]);
				else
				{
					var settingNames = m_AIVisionSettings.Select(s => s.Name).ToList();
					settingNames.Add(Localization.Get("Cmd.Cancel"));
					m_form.MessageBox(
						index =>
						{
							// Cancel is appended last, and picking it passes a null setting. For
							// example, settings A and B give [A, B, Cancel], and index 2 yields
							// null.
							var selectedSetting = index != settingNames.Count - 1 ? m_AIVisionSettings[index] : null;
							ExecuteAction(actionMask, selectedSetting);
						},
						Localization.Get("AIVision.SelectConfig"),
						null,
						settingNames.ToArray());
				}
			});
		}

		private void ExecuteAction(DocumentAction action, AIVisionConfiguration.Setting setting)
		{
			if (setting == null)
			{
				m_documentService.DocumentReady -= OnPhotoCaptured;
				IsScanning = false;
				m_continueWithCallback("",null,null);
				return;
			}
			// Only "Azure" is handled. Any other type unsubscribes the handler, ends the scan and
			// reports the type in a localized message.
			if (setting.ServiceType != "Azure")
			{
				m_documentService.DocumentReady -= OnPhotoCaptured;
				IsScanning = false;
				m_continueWithCallback(string.Format(Localization.Get("AIVision.ServiceUnsupported"), setting.ServiceType), null, null);
				return;
			}
			m_currentSetting = setting;
			m_documentService.ExecuteAction(action);
		}

		private void OnPhotoCaptured(object sender, DocumentReadyEventArgs args)
		{
			((IDocumentService)sender).DocumentReady -= OnPhotoCaptured;
			if (!string.IsNullOrEmpty(args.FilePath))
			{
				IForm fomRef = m_form;
				var wait = fomRef.ShowLocalizedWait("Msg.Submitting");

				// Reading and classifying the image happen off the UI thread. The callback is
				// invoked from this thread, and only the wait indicator is marshalled back to the
				// UI.
				new System.Threading.Thread(() =>
				{
					try
					{
						List<ClassifyResult> results = new List<ClassifyResult>();
						var service = new AzureVisionService(m_currentSetting.Url, m_currentSetting.PredictionKey);
						var imageBytes = File.ReadAllBytes(args.FilePath);
						results = service.ClassifyImage(imageBytes);
						UsageLogger.LogFeature("AIImageRecognition.Azure", m_entityName);
						m_continueWithCallback("", results, args.FilePath);
					}
					catch (Exception err)
					{
						err.Log();
						m_continueWithCallback(Localization.Get("AIVision.ServiceError"), null, null);
					}
					finally
					{
						IsScanning = false;
						fomRef.InvokeOnUIThread(x => wait.Dispose());
					}
				}).Start();
			}
			else
			{
				// An empty path means no image was produced, so the scan ends with an empty
				// message and no results.
				IsScanning = false;

				m_continueWithCallback("",null,null);
			}

		}

		public void Dispose()
		{
			// Clears the shared flag whichever instance set it, then releases the document service
			// and the form reference.
			IsScanning = false;
			if (m_documentService != null)
			{
				m_documentService.Dispose();
				m_documentService = null;
			}
			m_form = null;
		}

	}
}
