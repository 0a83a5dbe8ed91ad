/*
 * Connects a route plan controller to a page's JavaScript bridge. RegisterCommands exposes the
 * controller as "RoutePlan" and stores the bridge; Clear drops the bridge, which stops both event
 * raising and parsing. RaiseJSEvent serializes the route plan and calls the page's _callHandlers,
 * waiting for the document to load if needed. It then parses the returned JSON back into the
 * controller and applies changes only to entities whose properties changed. ValidateAsync and
 * PostSaveAsync raise save events only when the page registered the matching handler.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;

namespace MobileCrm.UI.Web
{
	/// <summary>
	/// Handles route plan commands
	/// </summary>
    class RoutePlanHandler
	{
		/// <summary>
		/// The definition of route plan object inside JS bridge
		/// </summary>
		public const string JSObjectName = "MobileCRM.UI.RoutePlan";

		/// <summary>
		/// Wraps the entity context so that a returned object's context member can be parsed into
		/// the same entity.
		/// </summary>
		private class RoutePlanContextStub
		{
			[Renvaren.UI.JsonProperty]
			public RoutePlanContext Context { get; set; }
		}

        /// <summary>
        /// All three properties expose the same entity, so a script writing to any of them reaches
        /// that one object.
        /// </summary>
        private class RoutePlanContext
        {
            DynamicEntity _entity;

			public RoutePlanContext(DynamicEntity entity)
            {
                _entity = entity;
            }

            [Renvaren.UI.JsonProperty]
            public DynamicEntity Entity { get { return _entity; } }

            [Renvaren.UI.JsonProperty]
            public DynamicEntity SavedEntity { get { return _entity; } }

            [Renvaren.UI.JsonProperty]
            public DynamicEntity EntityToSave { get { return _entity; } }
        }
        
        private UI.RoutePlan.RouteController _routeController;
        private Renvaren.UI.IJavascriptBridge _bridge;

		/// <summary>
		/// Gets the route plan for this handler
		/// </summary>
        public UI.RoutePlan.RouteController RouteController
        {
            get { return _routeController; }
        }
        /// <summary>
        /// Handler names defined by the page; the save methods check this list before raising an
        /// event.
        /// </summary>
        private List<string> _eventHandlers;

        /// <summary>
        /// Initializes new instance of RoutePlanHandler
        /// </summary>
        /// <param name="list">The route plan to handle by the handler</param>
        /// <param name="eventHandlers">The names of the available handler callbacks in JS (onShow, onHide, onItemSelect)</param>
        public RoutePlanHandler(UI.RoutePlan.RouteController list, List<string> eventHandlers)
        {
            _routeController = list;
            _eventHandlers = eventHandlers;
        }

		internal void RegisterCommands(Renvaren.UI.IJavascriptBridge bridge)
		{
			// The controller is serialized for the page, and values the page sets come back
			// through ParseRoutePlan.
			bridge.ExposeObject("RoutePlan", _routeController, Json.Stringify, ParseRoutePlan);
			bridge.RegisterCommandsForObject(this);
			_bridge = bridge;
		}

		/// <summary>
		/// Clears the handler
		/// </summary>
		public void Clear()
		{
			_bridge = null;
		}
        
        private void ParseRoutePlan(string jsonForm, object qf)
        {
            // Text is accepted only for this handler's own controller, only while a bridge is
            // attached, and only when the text is non-empty and not "undefined".
            if (_routeController != null && _bridge != null && _routeController.Equals(qf) && !string.IsNullOrEmpty(jsonForm) && jsonForm != "undefined")
            {
                List<DynamicEntity> changedEntities = new List<DynamicEntity>();
                Dictionary<DynamicEntity, System.ComponentModel.PropertyChangedEventHandler> helper = new Dictionary<DynamicEntity, System.ComponentModel.PropertyChangedEventHandler>();

                foreach (var entity in _routeController.MyRoute)
                {
                    // Custom handler to dont changed entity in main MyRoute list
                    System.ComponentModel.PropertyChangedEventHandler handler = 
                        delegate(object o, System.ComponentModel.PropertyChangedEventArgs e)
                        {
                            if (!changedEntities.Contains(entity))
                                changedEntities.Add(entity);
                        };

                    // One handler per entity records which route entities the coming Json.Parse
                    // actually modifies.
                    entity.DynamicPropertyChanged += handler;
                    helper.Add(entity, handler);
                }

                try
                {
                    // Parsing updates the controller and its entities in place.
                    Json.Parse(jsonForm, _routeController);
                }
                finally
                {
                    // Running in finally, every handler is detached even if parsing throws, and
                    // the recorded changes are still applied once per changed entity.
                    foreach (KeyValuePair<DynamicEntity, System.ComponentModel.PropertyChangedEventHandler> pair in helper)
                        pair.Key.DynamicPropertyChanged -= pair.Value;

					foreach (DynamicEntity changedEntity in changedEntities)
						_routeController.ApplyRouteEntityChanges(changedEntity);
				}
            }
        }
        
        public void RaiseJSEvent(string eventName, DynamicEntity entity, string context, Action<string> callback)
        {
            if (_bridge != null)
            {
                string jsonForm = Json.Stringify(_routeController);

                // For "onSave" this gives
                // MobileCRM.UI.RoutePlan._callHandlers('onSave',{...plan...},context), where
                // context is a script expression passed in by the caller.
                string script = "" + JSObjectName + "._callHandlers('" + eventName + "'," + jsonForm + "," + context + ")";

				RoutePlanContextStub contextStub = entity != null ? new RoutePlanContextStub() { Context = new RoutePlanContext(entity) } : null;

                if (_bridge.IsDocumentLoaded)
					InvokeRoutePlanScript(script, callback, contextStub);
				else
				{
					// The current bridge and controller are captured. Once the document loads, the
					// handler removes itself and runs the script only if the handler is still
					// bound to both, so a cleared or rebound handler runs nothing stale.
					Renvaren.UI.IJavascriptBridge bridge = _bridge;
					RoutePlan.RouteController form = _routeController;
					EventHandler<Renvaren.UI.DocumentLoadedEventArgs> runScript = null;
					runScript = delegate(object o, Renvaren.UI.DocumentLoadedEventArgs e)
					{
						bridge.DocumentLoaded -= runScript;
						if (_bridge == bridge && _routeController == form)
							InvokeRoutePlanScript(script, callback, contextStub);
					};
					bridge.DocumentLoaded += runScript;
				}
            }
        }

		void InvokeRoutePlanScript(string script, Action<string> callback, RoutePlanContextStub contextStub)
		{
			// call the function
			_bridge.InvokeScript(script, obj =>
			{
				// parse returned route plan
				string returnValue = obj != null ? obj.ToString() : null;
				// The returned plan is parsed first. For item events it is parsed a second time
				// into the context stub, to detect edits to that single entity.
				if (_routeController != null && _bridge != null && !string.IsNullOrEmpty(returnValue) && returnValue != "undefined")
				{
					ParseRoutePlan(returnValue, _routeController);
					if (contextStub != null)
					{ // context kill validation response
						DynamicEntity entity = contextStub.Context.Entity;
						bool changed = false;
						System.ComponentModel.PropertyChangedEventHandler handler = (senter, args) => { changed = true; };
						entity.DynamicPropertyChanged += handler;
						try
						{
							Json.Parse(returnValue, contextStub);
						}
						finally
						{
							entity.DynamicPropertyChanged -= handler;
						}
						if (changed)
							_routeController.ApplyRouteEntityChanges(entity);
					}
				}

				// The callback receives the raw return string, or null when the script returned
				// nothing.
				if (callback != null)
					callback(returnValue);
			});
		}

		/// <summary>
		/// Calls onSave/onItemSave JS handler with the specified context object.
		/// </summary>
		public string ValidateAsync(DynamicEntity entity, string contextParams, Action<string> callback)
        {
            // A null entity means a whole-plan save; otherwise the event concerns a single item.
            string eventName = entity == null ? "onSave" : "onItemSave";
            if (_eventHandlers.Contains(eventName))
            {
                if (entity != null)
                    contextParams += ",entityToSave:" + Json.Stringify(entity);
                RaiseJSEvent(eventName, entity, "new MobileCRM.ObservableObject({" + contextParams + "})", callback);
                return null; // this signals that calling of onSave/onItemSave will not finish sychronously
            }
            else return "OK";
        }

        /// <summary>
        /// Calls onPostSave/onItemPostSave JS handler with the specified context object.
        /// </summary>
        public bool PostSaveAsync(DynamicEntity entity, Action<string> resultHandler)
        {            
            string eventName = entity == null ? "onPostSave" : "onItemPostSave";
            if (_eventHandlers.Contains(eventName))
            {
                string contextParams = "pendingPostSaveCommand:null";
                if (entity != null)
                    contextParams += ",savedEntity:" + Json.Stringify(entity);
                    
                RaiseJSEvent(eventName, entity, "new MobileCRM.ObservableObject({" + contextParams + "})", resultHandler);
                // True means the result arrives later through resultHandler; false means no
                // handler is registered.
                return true;
            }
            else
                return false;            
        }        
    }
}
