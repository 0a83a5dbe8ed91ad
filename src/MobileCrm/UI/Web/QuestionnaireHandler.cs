/*
 * Connects a questionnaire form to JavaScript in a web view. The QuestionController is exposed to
 * scripts, and a named script event is raised only when its name is in the shared handler list.
 * The form JSON returned by each script is parsed back into the controller. Events raised before
 * the page loads are deferred until DocumentLoaded, and asynchronous events report back through
 * callbacks so that save, post-save and group deletion can wait for the script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using Renvaren.UI;

namespace MobileCrm.UI.Web
{
	internal class QuestionnaireHandler
	{
		private QuestionController _questionController;
		private IJavascriptBridge _bridge;
		/// <summary>
		/// Names of events that scripts subscribe to, such as "onChange" or "onChange:itemName";
		/// the list is shared with the caller.
		/// </summary>
		private List<string> _eventHandlers;

		public QuestionnaireHandler(QuestionController questionController, List<string> eventHandlers)
		{
			_questionController = questionController;
			_eventHandlers = eventHandlers;
		}

		/// <summary>
		/// Without a bridge, RaiseJSEvent does nothing, and pending deferred or post-save callbacks
		/// see a different bridge and stop.
		/// </summary>
		public void Clear()
		{
			_bridge = null;
		}

		internal void RegisterCommands(IJavascriptBridge bridge)
		{
			bridge.ExposeObject("QuestionnaireForm", _questionController, Json.Stringify,
				ParseQuestionnaireForm);
			bridge.RegisterCommandsForObject(this);
			_bridge = bridge;
		}

		/// <summary>
		/// Adds or removes the "onChange" subscription to match setHandled, and returns whether it
		/// was subscribed before the call.
		/// </summary>
		public bool HandleOnChange(bool setHandled)
		{
			bool isHandled = _eventHandlers.Contains("onChange");
			if (isHandled != setHandled)
			{
				if (setHandled)
				{
					_eventHandlers.Insert(0, "onChange");
					return isHandled;
				}
				_eventHandlers.Remove("onChange");
			}
			return isHandled;
		}

		/// <summary>
		/// Returns "OK" when no onSave handler exists. Otherwise it returns null and later passes
		/// the form JSON returned by the script to callback.
		/// </summary>
		public string ValidateAsync(DynamicEntity entity, string contextParams, Action<string> callback)
		{
			if(_eventHandlers.Contains("onSave"))
			{
				RaiseJSEvent("onSave", "new MobileCRM.ObservableObject({" + contextParams + "})", callback);
				return null;
			}
			return "OK";
		}

		/// <summary>
		/// Returns false when there is no onPostSave handler, leaving the caller to continue.
		/// Otherwise continueWith runs after the script, or, if the script set
		/// pendingPostSaveCommand, only once JavaScript calls that callback name on the same
		/// bridge, which then unregisters it.
		/// </summary>
		public bool PostSaveAsync(Action continueWith)
		{
			if (_eventHandlers.Contains("onPostSave"))
			{
				RaiseJSEvent("onPostSave", "new MobileCRM.ObservableObject({pendingPostSaveCommand:null})", 
					result =>
					{
						if (!string.IsNullOrEmpty(result) && result != "undefined" && result != "null")
						{
							var pendingPostSaveCommand = Json.ParseValue(result, typeof(string),
								"context.pendingPostSaveCommand") as string;

							if (!string.IsNullOrEmpty(pendingPostSaveCommand) && _bridge != null)
							{
								var bridge = _bridge;
								_bridge.RegisterCallback(pendingPostSaveCommand, (data, success, failed) =>
								{
									if (bridge == _bridge)
									{
										_bridge.RegisterCallback(pendingPostSaveCommand, null);
										if (continueWith != null)
											continueWith();
									}
								});

								return;
							}
						}
						if (continueWith != null)
							continueWith();
					});
				return true;
			}
			return false;
		}

		/// <summary>
		/// Raises the general onChange event, then the item-specific "onChange:name" event. The
		/// name has its repeated-group suffix removed, so all copies of a repeated group share one
		/// handler.
		/// </summary>
		public void OnDetailItemChanged(IDetailItem item)
		{
			const string onChange = "onChange";
			if (_eventHandlers.Contains(onChange))
				RaiseJSEvent(onChange, GetOnChangeContext(item), null);

			int duplicateNameSuffix;
			var itemName = QuestionBuilder.StripDuplicateGroupName(item.Name, out duplicateNameSuffix);
			var orgOnChange = onChange + ":" + itemName;
			if (_eventHandlers.Contains(orgOnChange))
				RaiseJSEvent(orgOnChange, GetOnChangeContext(item), null);
		}

		private static string GetOnChangeContext(IDetailItem item)
		{
			return "{changedItem:" + JsonFactory.StringifyText(item.Name, '"', true, true) + ",newValue:" + Json.Stringify(item.Value) + "}";
		}

		internal void OnQuestionGroupRepeated(Guid newGroupId, Guid sourceGroupId)
		{
			if (_eventHandlers.Contains("onRepeatGroup"))
				RaiseJSEvent("onRepeatGroup", "{newGroup:'" + newGroupId + "',sourceGroup:'" + sourceGroupId + "'}", null);
		}

		internal bool OnQuestionGroupDeleted(Guid groupId, Action continueWith)
		{
			if(_eventHandlers.Contains("onDeleteGroup"))
			{
				RaiseJSEvent("onDeleteGroup", "{group:'" + groupId + "'}", result =>
					{
						if (continueWith != null)
							continueWith();
					});
				return true;
			}
			return false;
		}

		/// <summary>
		/// Builds a _callHandlers call from the event name, the serialized form and the context
		/// literal. If the page is not loaded yet, a one-shot DocumentLoaded handler runs it later,
		/// but only if neither the bridge nor the controller was replaced in the meantime.
		/// </summary>
		private void RaiseJSEvent(string eventName, string context, Action<string> callback)
		{
			if (_bridge != null)
			{
				var json = Json.Stringify(_questionController);
				var script = "MobileCRM.UI.QuestionnaireForm._callHandlers('" + eventName + "'," + json + "," + context + ")";

				if (_bridge.IsDocumentLoaded)
					InvokeQuestionnaireScript(script, callback);
				else
				{
					var bridge = _bridge;
					var form = _questionController;

					EventHandler<DocumentLoadedEventArgs> runScript = null;
					runScript = (o, e) =>
					{
						bridge.DocumentLoaded -= runScript;
						if (_bridge == bridge && _questionController == form)
							InvokeQuestionnaireScript(script, callback);
					};
					bridge.DocumentLoaded += runScript;
				}
			}
		}

		private void InvokeQuestionnaireScript(string script, Action<string> callback)
		{
			_bridge.InvokeScript(script, obj =>
			{
				var jsonForm = obj == null ? null : obj.ToString();
				ParseQuestionnaireForm(jsonForm, _questionController);
				if (callback != null)
					callback(jsonForm);
			});
		}

		void ParseQuestionnaireForm(string jsonForm, object qf)
		{
			// Ignores results for another or a cleared controller, and empty or "undefined"
			// results.
			if(_questionController != null && _bridge != null && _questionController.Equals(qf) && !string.IsNullOrEmpty(jsonForm) && jsonForm != "undefined")
			{
				// onChange is removed while the JSON is applied, so change notifications caused by
				// parsing find no onChange subscriber. It is put back at the front even if parsing
				// throws.
				bool removedOnChange = _eventHandlers.Remove("onChange");
				try
				{
					Json.Parse(jsonForm, _questionController);
				}
				finally
				{
					if (removedOnChange)
						_eventHandlers.Insert(0, "onChange");
				}
			}
		}
	}
}
