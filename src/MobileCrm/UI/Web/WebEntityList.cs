/*
 * Connects an entity list to the page's script. RegisterCommands exposes the list as "EntityList"
 * and its edited entities as "EditedEntities". RaiseJSEvent sends named events to
 * MobileCRM.UI.EntityList with the given entities inside an observable context. Results are parsed
 * back into the list and into those entities, but only if the bridge has not changed in the
 * meantime.
 */
using MobileCrm.Data;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Xml;

namespace MobileCrm.UI.Web
{
	/// <summary>
	/// Registers Javascript handling of entity list events
	/// </summary>
	internal class EntityListHandler
	{
		BaseEntityList _entityList;
		IJavascriptBridge _bridge;
		List<string> _eventHandlers;

		public BaseEntityList EntityList { get { return _entityList; } }

		public EntityListHandler(BaseEntityList list, List<string> eventHandlers)
		{
			_entityList = list;
			_eventHandlers = eventHandlers;
		}

		internal void RegisterCommands(IJavascriptBridge bridge)
		{
			bridge.ExposeObject("EntityList", _entityList);
			bridge.ExposeObject("EditedEntities", new EditedEntities(_entityList), Json.Stringify, ParseEditedEntities);
			bridge.RegisterCommandsForObject(this);
			_bridge = bridge;
		}

		/// <summary>
		/// After parsing, each edited entity raises a change on "Item[]" so anything bound to its
		/// values refreshes.
		/// </summary>
		private static void ParseEditedEntities(string jsonData, object obj)
		{
			Json.Parse(jsonData, obj);
			var editedEntities = obj as EditedEntities;
			if (editedEntities != null && editedEntities.Items != null)
				foreach (DynamicEntity de in editedEntities.Items)
					de.OnPropertyChanged("Item[]");
		}

		/// <summary>
		/// Clears the reference to to WebController object
		/// </summary>
		public void Clear()
		{
			_bridge = null;
		}

		private void ParseResultContext(string result, IEnumerable<DynamicEntity> entities)
		{
			if (!string.IsNullOrEmpty(result) && entities != null)
			{
				using (XmlReader reader = JsonFactory.CreateReader(result))
				{
					reader.ReadStartElement();
					// Searches the result for context.entities and parses consecutive entity
					// objects onto the given entities by position.
					while (reader.NodeType != XmlNodeType.EndElement)
					{
						if (reader.LocalName != "context")
							reader.Skip();
						else
						{
							reader.ReadStartElement();
							while (reader.NodeType != XmlNodeType.EndElement)
							{
								if (reader.LocalName != "entities")
									reader.Skip();
								else
								{
									reader.ReadStartElement();
									// An empty entities array leaves every entity untouched.
									if (reader.NodeType != XmlNodeType.EndElement)
									{
										foreach (DynamicEntity entity in entities)
										{
											DynamicEntityJsonSerializer.Parse(reader, entity);
											entity.OnPropertyChanged("Item[]");
										}
									}
								}
							}
						}
					}
				}
			}
		}

		public void RaiseJSEvent(string commandName, IEnumerable<DynamicEntity> entities, string contextParameters, Action<string> callback)
		{
			// For example, contextParameters "cmdParam:5" produces {cmdParam:5,entities:[...]}.
			if (!string.IsNullOrEmpty(contextParameters))
				contextParameters += ",";

			string jsCode = "new MobileCRM.ObservableObject({" + contextParameters + "entities:" + Json.Stringify(entities) + "})";
			var currentBridge = _bridge;
			Controllers.WebController.RaiseJSEvent(_bridge, commandName, "MobileCRM.UI.EntityList", _entityList, jsCode, result =>
			{
				// A result that arrives after Clear or re-registration is ignored, and the
				// callback is not called.
				if (currentBridge == _bridge)
				{
					Json.Parse(result, _entityList);
					ParseResultContext(result, entities);
					if (callback != null)
						callback(result);
				}
			});
		}

		public string ValidateAsync(IEnumerable<DynamicEntity> entities, string contextParams, Action<string> callback)
		{
			// Returns null when the onSave handler will report through callback; otherwise "OK",
			// including when the page is not loaded.
			if (_eventHandlers.Contains("onSave") && _bridge != null && _bridge.IsDocumentLoaded)
			{
				RaiseJSEvent("onSave", entities, contextParams, callback);
				return null;
			}
			return "OK";
		}

		public bool ExecuteCommand(string cmdName, IEnumerable<DynamicEntity> entities, object cmdParam, Action<string> callback = null)
		{
			if (_eventHandlers.Contains("cmd:" + cmdName) && _bridge != null && _bridge.IsDocumentLoaded)
			{
				string contextParams = "cmdParam:" + Json.Stringify(cmdParam);
				RaiseJSEvent(cmdName, entities, contextParams, callback);
				return true;
			}
			return false;
		}
	}

	public class EditedEntities
	{
		BaseEntityList _entityList;

		public EditedEntities(BaseEntityList list)
		{
			_entityList = list;
		}

		[JsonProperty("items")]
		public IEnumerable<DynamicEntity> Items
		{
			get
			{
				// Computed on each read, so the page always sees the list's current edited
				// entities.
				return _entityList.GetEditedEntities();
			}
		}
	}
}
