/*
 * Loads a named process definition from UI configuration, parses its step string into ProcessStep
 * objects and passes a JSON form of the visible steps to JavaScript callbacks.
 * LoadJSONSerializedConfiguration is the entry point: it runs LoadProcessControl, which fills the
 * shared _processControl and _processSteps fields, and then, on the UI thread, either serializes
 * them or reports failure. Step parsing reads _processControl, so it must run after
 * deserialization.
 */
using System;
using Renvaren.Data;
using MobileCrm.Data.Logging.Usage;
using System.Collections.Generic;
using System.Text;

namespace MobileCrm.UI.Process
{
	class ProcessControlController : MobileCrm.UI.Controllers.DetailViewController
	{
		ProcessControl _processControl;
		ProcessStep[] _processSteps;

		public ProcessControlController(Renvaren.UI.IForm form) : base(form)
		{	}

		/// <summary>
		/// Load process configuration from file
		/// </summary>
		private void LoadProcessControl(string name)
		{
			var relativePath = @"Controllers\Process" + name;
			using (var reader = Configuration.Instance.OpenUIConfig(null, relativePath, true))
			{
				// A null reader leaves both fields as they were; if nothing was ever loaded, the
				// entry point reports the process as not found.
				if (reader != null)
				{
					_processControl = ProcessControl.Deserialize(reader);
					_processSteps = DeserializeProcessStepsWithDescriptions(_processControl.ProcessSteps);
				}
			}
			if (_processControl != null)
			{
				// Example log detail for three steps with a final step: F:Status,#S:3,FS:1.
				UsageLogger.LogFeature("ProcessControl", _processControl.Entity, $"F:{_processControl.Field},#S:{_processControl.GetStepCount()},FS:{(_processControl.HasFinalStep ? 1 : 0)}");
			}
		}

		/// <summary>
		/// Deserialize process steps with short, long description, descriptions url and label
		/// </summary>
		private ProcessStep[] DeserializeProcessStepsWithDescriptions(string configuration)
		{
			List<ProcessStep> processSteps = new List<ProcessStep>();
			if (!String.IsNullOrEmpty(configuration))
			{
				
				// Steps are separated by '|' and each step's parts by ';' in this order: value,
				// short description key, long description, URL, then optional isFinal and isHidden
				// flags.
				string[] steps = configuration.Split('|');
				foreach (string step in steps)
				{
					string[] stepContents = step.Split(';');
					// Entries with fewer than four parts are dropped silently. The flags must
					// match "true" exactly, so "True" or "1" gives false.
					if (stepContents.Length >= 4)
					{
						ProcessStep processStep = new ProcessStep(stepContents[0]);
						processStep.ShortDescription = Localization.Get(stepContents[1]);
						processStep.LongDescription = stepContents[2];
						processStep.DescriptionUrl = stepContents[3];
						if(stepContents.Length >= 5)
						{
							processStep.IsFinal = stepContents[4].Equals("true");
						}
						if(stepContents.Length >= 6)
						{
							processStep.IsHidden = stepContents[5].Equals("true");
						}
						// The label is the localized key Entity.Field.value, for example
						// Lead.Status.2 for step value 2.
						processStep.Label = Localization.Get(_processControl.Entity + "." + _processControl.Field + "." + stepContents[0]);
						processSteps.Add(processStep);
					}
				}
			}

			return processSteps.ToArray();
		}

		/// <summary>
		/// Serialize actual process to JSON string
		/// </summary>
		private string SerializeProcessToJSON()
		{
			var result = new StringBuilder();

			// With no parsed steps the result is an empty string, and that empty string still goes
			// to the success callback.
			if (_processSteps.Length>0)
			{

				result.Append("{\"entity\":").AppendFormat("\"{0}\", \"field\":\"{1}\", \"finalStepLabel\":\"{2}\", \"finalStepDescription\":\"{3}\",\"steps\":[",_processControl.Entity, _processControl.Field, _processControl.FinalStepLabel, _processControl.FinalStepDescription);
					// Hidden steps are left out of the JSON, although GetStepCount still counts
					// them.
					foreach (ProcessStep item in Array.FindAll<ProcessStep>(_processSteps, (s => !s.IsHidden)))
					{
					result.Append(item.GetJsonString()+",");
					}
				// Removes the trailing comma. If every step is hidden, the last character is '['
				// and the array stays empty.
				if (result[result.Length - 1] == ',')
					result.Length--;
				result.Append("]}");
			}
			return result.ToString();

		}

		/// <summary>
		/// Load process control configuration to js
		/// </summary>
		public void LoadJSONSerializedConfiguration(string name, Action<string> javascriptSuccessCallback, Action<string> javascriptFailCallback)
		{
			try
			{
				LoadProcessControl(name);
			}
			catch (Exception ex)
			{
				// The exception text is appended after the localized not-found message.
				Form.InvokeOnUIThread(_ => javascriptFailCallback(Localization.Get("Msg.ProcessNotFound") + " " + ex.Message), null);
				return;
			}
			Form.InvokeOnUIThread(_ =>
			{
				if (_processControl != null)
				{
					javascriptSuccessCallback(SerializeProcessToJSON());
				}
				else
				{
					javascriptFailCallback(Localization.Get("Msg.ProcessNotFound"));
				}
			}, null);

		}
	}
}
