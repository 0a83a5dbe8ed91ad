/*
 * Connects a native entity form to the page's script through a Javascript bridge. RegisterCommands
 * exposes the form as "EntityForm" and registers the JavascriptCallback methods. After that,
 * native events such as field changes, save, post-save, command execution and command enablement
 * become calls to MobileCRM.UI.EntityForm handlers, each carrying the form serialized to JSON. The
 * shared _eventHandlers list decides which events are forwarded, using names like "onSave",
 * "cmd:X", "cmdEnabled:X" and "onChange:item". Script results are parsed back into the form by
 * ParseJsonForm while a bridge is set. Clear drops the bridge, so results that arrive later are no
 * longer parsed into the form.
 */
using MobileCrm.Data;
using Renvaren.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;


namespace MobileCrm.UI.Web
{
	/// <summary>
	/// Registers Javascript handling of eForm events and allows based-on-screen scripting (DetailItems, Views, etc.)
	/// </summary>
	internal class EntityFormHandler
	{
		BaseEntityForm _entityForm;
		/// <summary>
		/// Null until RegisterCommands and again after Clear; asynchronous callbacks check it
		/// before touching the form or page.
		/// </summary>
		IJavascriptBridge _bridge;
		/// <summary>
		/// Names of the events the page subscribed to; the list is changed in place here, since
		/// onChange is inserted and removed, so whoever else holds it sees those changes.
		/// </summary>
		List<string> _eventHandlers;

		public BaseEntityForm EntityForm
		{
			get { return _entityForm; }
		}

		public EntityFormHandler(BaseEntityForm entityForm, List<string> eventHandlers)
		{
			_entityForm = entityForm;
			_eventHandlers = eventHandlers;
		}

		/// <summary>
		/// Clears the reference to to WebController object
		/// </summary>
		public void Clear()
		{
			_bridge = null;
		}

		/// <summary>
		/// Registers form data and enables form operations
		/// </summary>
		/// <param name="bridge">WebView Javascript bridge</param>
		internal void RegisterCommands(IJavascriptBridge bridge)
		{
			// Json.Stringify and ParseJsonForm are passed to the bridge as the serializer and
			// parser for the exposed form.
			bridge.ExposeObject("EntityForm", _entityForm, Json.Stringify, ParseJsonForm);
			bridge.RegisterCommandsForObject(this);
			_bridge = bridge;
		}

		/// <summary>
		/// Finds item with specified name in <see cref="DetailView"/> and returns it
		/// </summary>
		/// <param name="fieldName">Field name that tries to find in defined <see cref="DetailView"/></param>
		public IDetailItem FindItem(string fieldName)
		{
			// Only the first controller is searched, cast to DetailViewController; views are
			// checked in order, so a name present in two views resolves to the earlier one.
			foreach (IDetailView view in ((Controllers.DetailViewController)_entityForm.Controllers[0]).DetailViews)
			{
				IDetailItem item = view[fieldName];
				if (item != null)
					return item;
			}

			return null;
		}

		/// <summary>
		/// Control the execution of onChange, calling it first
		/// </summary>
		/// <param name="setHandled">Defines the new state</param>
		/// <returns>Returns the previous state of onChange (true if was set to call this event first).</returns>
		public bool HandleOnChange(bool setHandled)
		{
			// Example: onChange absent and setHandled true inserts it at index 0 and returns
			// false; a second call with true changes nothing and returns true.
			bool result = _eventHandlers.Contains("onChange");

			if (result != setHandled)
				if (setHandled)
					_eventHandlers.Insert(0, "onChange");
				else
					_eventHandlers.Remove("onChange");

			return result;
		}

		/// <summary>
		/// Checks whether form commands can be executed and disables those that cannot or executes the script to determine which commands are to be disabled.
		/// </summary>
		/// <param name="commands">A collection of <see cref="FormCommand"/></param>
		public void OnCanExecuteChanged(List<FormCommand> commands)
		{
			if (_bridge != null)
			{
				// Each "cmdEnabled:X" handler name gives a filter entry X; for example
				// "cmdEnabled:save/1" gives "save/1".
				string[] commandFilter = _eventHandlers.Where(name => name.StartsWith("cmdEnabled:", StringComparison.Ordinal)).Select(n => n.Substring("cmdEnabled:".Length)).ToArray();
				if (commandFilter.Length > 0)
				{
					string formJson = null;
					foreach (FormCommand cmd in commands)
					{
						// A name/param entry wins over a bare name: for command save with Param 1,
						// "save/1" is used if registered, else "save", else the command is
						// skipped.
						string cmdName = cmd.Name + "/" + cmd.Param;
						if (!commandFilter.Contains(cmdName))
							cmdName = commandFilter.Contains(cmd.Name) ? cmd.Name : null;

						if (cmdName != null)
						{
							// The form is serialized at most once per call, and only if some
							// command matches.
							if (formJson == null)
								formJson = Json.Stringify(_entityForm);

							string script = "MobileCRM.UI.EntityForm._callCmdHandlers('CanExecute_" + cmdName + "'," + formJson + ")";
							_bridge.InvokeScript(script, result =>
							{
								if (result != null && _bridge != null && _entityForm != null)
								{
									// A null result leaves the command unchanged; the command is
									// disabled only for the string "0" or text equal to "false" in
									// any case, and any other result enables it.
									bool enabled = !"0".Equals(result) && string.Compare(result.ToString(), "false", StringComparison.OrdinalIgnoreCase) != 0;
									_entityForm.EnableCommandByName(cmdName, enabled);
								}
							});
						}
					}
				}
			}
		}

		/// <summary>
		/// Executes javascript command registered in eForm
		/// </summary>
		/// <param name="cmdName">Command name</param>
		/// <param name="cmdParam">Command parameter</param>
		/// <returns>True, if command was executed, false if JS handler is not registered. If the handler is not registered <see cref="BaseEntityForm.InvokeCommand"/> is executed on client.</returns>
		public bool ExecuteCommand(string cmdName, int cmdParam)
		{
			// This path does not wait for the page to load; an unloaded page makes it return
			// false.
			if (_eventHandlers.Contains("cmd:" + cmdName) && _bridge != null && _bridge.IsDocumentLoaded)
			{
				var form = Json.Stringify(_entityForm);
				string script = "MobileCRM.UI.EntityForm._callHandlers('" + cmdName + "'," + form + ",{cmdParam:" + cmdParam + "})";
				if (_bridge != null)
					InvokeEntityFormScript(script, null);
				return true;
			}
			return false;
		}

		internal void RefreshCommands()
		{
			// Asks the form to re-evaluate command state only when a bridge is set and some
			// cmdEnabled: handler is registered.
			if (_bridge != null && _entityForm != null && _eventHandlers.Any(name => name.StartsWith("cmdEnabled:", StringComparison.Ordinal)))
				_entityForm.OnCanExecuteChanged();
		}

		#region Javascript Commands
		[JavascriptCallback("addSalesDetailProduct")]
		internal void OnAddSalesEntityProduct(string data, Action<string> success, Action<string> failure)
		{
			// AddProduct is found by reflection, so only form types with a public AddProduct
			// method support this. It receives the product reference, the quantity and a callback
			// that returns the created child as JSON.
			MethodInfo addProductMethod = _entityForm.GetType().GetMethod("AddProduct");
			if (addProductMethod != null)
			{
				object tmp;
				DynamicEntity entity = _entityForm.EntityInstance;
				// Deal entities are exempt; every other entity needs a non-null pricelevelid.
				if ((entity.EntityName != "deal") && (!entity.TryGetValue("pricelevelid", out tmp) || tmp == null))
				{
					failure("pricelevelid must be defined");
					return;
				}

				Reference product = null;
				decimal quantity = decimal.One;
				// data may be "#quantity:reference-json". For example "#2.5:{...}" gives quantity
				// 2.5, parsed with invariant culture, and the rest becomes the product. A
				// remainder of two characters or fewer, such as "{}", leaves product null and
				// quantity 1.
				if (!string.IsNullOrEmpty(data) && data.Length > 2)
				{
					if (data[0] == '#')
					{
						int splitIndex = data.IndexOf(':');
						if (splitIndex > 0)
						{
							quantity = decimal.Parse(data.Substring(1, splitIndex - 1), System.Globalization.CultureInfo.InvariantCulture);
							data = data.Substring(splitIndex + 1);
						}
					}
					if (data.Length > 2)
						product = ReferenceJsonSerializer.DeserializeFromJSON(data);
				}

				addProductMethod.Invoke(_entityForm, new object[] { product, quantity, new Action<IReference>(childEntity =>
				{
					success(Json.Stringify(childEntity));
				})});
			}
			else
				failure("addProduct is only allowed on Sales entity forms");
		}

		[JavascriptCallback("updateSalesDetailProduct")]
		internal void OnUpdateSalesEntityProduct(string data, Action<string> success, Action<string> failure)
		{
			DynamicEntity entity = _entityForm.EntityInstance;
			// The detail collection is read through a DetailCollection property getter found by
			// reflection on the entity's runtime type.
			var salesDetailGetter = entity.GetType().GetMethod("get_DetailCollection");
			if (salesDetailGetter != null)
			{
				var collection = (IEnumerable)salesDetailGetter.Invoke(entity, new object[0]);
				if (collection != null)
				{
					var product = ReferenceJsonSerializer.DeserializeFromJSON(data);
					foreach (DynamicEntity e in collection)
					{
						// The first detail whose Id matches is updated by parsing the incoming
						// JSON onto it, and is returned serialized.
						if (e.Id.Equals(product.Id))
						{
							Json.Parse(data, e);
							success(Json.Stringify(e));
							return;
						}
					}
					failure("Sales detail entity was not found");
					return;
				}
			}
			failure("Sales details are supported only on Sales entity forms.");
		}

		[JavascriptCallback("detailViewAction")]
		internal void OnInsertDetailItem(string data, Action<string> success, Action<string> failure)
		{
			// data is a JSON object with viewName, action, index and members specific to each
			// action. An unrecognized action does nothing, and no result is reported back when the
			// view is found.
			var comand = JsonFactory.ParseAsDictionary(data);
			string viewName = (string)comand["viewName"];
			IDetailView view = _entityForm.GetView(viewName) as IDetailView;

			if (view != null)
			{
				// For delete, index may be an array instead of a string, in which case this is
				// null.
				string index = comand["index"] as string;
				switch ((string)comand["action"])
				{
					case "insert":
						{
							// The item is created from the command dictionary, then the same JSON
							// text is parsed onto it to set its properties.
							IDetailItem detailItem = CreateDetailItem(view, comand);
							Json.Parse(data, detailItem);
							view.InsertItem(int.Parse(index), detailItem, GetItemStyle(comand));
						}
						break;

					case "insertMultiple":
						{
							List<IDetailItem> items = new List<IDetailItem>();
							int firstIndex = int.Parse(index);
							// The JSON is read twice: as a dictionary for each item's type and
							// style, and as a reader positioned on the items array for the
							// properties. Both walk the array in the same order, which keeps each
							// element paired with its item.
							using (var reader = JsonFactory.CreateReader(data))
							{
								//skip the wrapper object
								reader.ReadStartElement();
								// Sibling members before "items" are skipped.
								while (reader.Name != "items" && reader.NodeType != XmlNodeType.EndElement)
								{
									reader.Skip();
								}

								reader.ReadStartElement();
								foreach (IDictionary<string, object> jsonItem in (IEnumerable)comand["items"])
								{
									IDetailItem detailItem = CreateDetailItem(view, jsonItem);
									detailItem.ItemStyle = GetItemStyle(jsonItem);
									items.Add(detailItem);

									reader.ReadStartElement();
									Json.Parse(reader, detailItem);
									reader.ReadEndElement();
									// An index of -1 is passed to every item; otherwise positions
									// increase, so index "3" with three items inserts at 3, 4 and
									// 5.
									view.InsertItem(firstIndex == -1 ? -1 : firstIndex++, detailItem, detailItem.ItemStyle);
								}

								reader.ReadEndElement();
							}
						}
						break;

					case "delete":
						if (index != null)
							view.RemoveItem(int.Parse(index));
						else
						{
							var indexes = comand["index"] as IEnumerable<object>;
							if (indexes != null)
							{
								// Indexes are removed from highest to lowest so earlier removals
								// do not shift those still to be removed; for example [4, 1]
								// removes 4 and then 1.
								var indexSequece = indexes.Select(o => int.Parse((string)o)).ToList();
								indexSequece.Sort();
								for (int i = indexSequece.Count - 1; i >= 0; i--)
								{
									view.RemoveItem(indexSequece[i]);
								}
							}
						}
						break;

					case "updateDataSource":
						{
							// A non-combo item gives null here, and the update then does nothing.
							var checkedListBox = view[int.Parse(index)] as IDetailItemComboBox;
							UpdateComboboxItemDataSource(checkedListBox, comand);
						}
						break;

					case "startEditItem":
						view.StartEditItem(int.Parse(index));
						break;

					case "updateLookupFilter":
						// views comes through as a string, or as null when the member is absent.
						var reference = view[int.Parse(index)] as IDetailItemLink;
						object views;
						comand.TryGetValue("views", out views);
						((ItemReferenceLink)reference.Handler).SetupAllowedViews(views as string);
						break;
				}
			}
			else
				failure("DetailView not found");
		}

		private static DetailViewItemStyle GetItemStyle(IDictionary<string, object> itemJson)
		{
			object styleName;
			DetailViewItemStyle result = null;
			// The default style is used when "style" is missing or is not a registered style name.
			if (itemJson.TryGetValue("style", out styleName) && ControllerFactory.Instance.DetailStyles.TryGetValue((string)styleName, out result))
				return result;
			else
				return ControllerFactory.Instance.DefaultDetailItemStyle;
		}

		private IDetailItem CreateDetailItem(IDetailView view, IDictionary<string, object> dict)
		{
			object tmp;

			// The item type is built as "IDetailItem" plus _type from the assembly that holds
			// IDetailItem. An unknown _type leaves the type null.
			Type itemType = typeof(IDetailItem).Assembly.GetType("Renvaren.UI.IDetailItem" + dict["_type"]);
			IDetailItem detailItem = view.CreateItem(itemType);

			IDetailItemLink link = detailItem as IDetailItemLink;
			if (link != null)
			{
				// Links start disabled and are enabled only when listDropDownFormat installs a
				// string-list controller.
				link.IsEnabled = false;
				object formatValue;
				dict.TryGetValue("listDropDownFormat", out formatValue);
				if (formatValue != null)
				{
					KeyValuePair<string, string>[] dataSource;
					if (dict.TryGetValue("listDataSource", out tmp))
					{
						var source = (IDictionary<string, object>)tmp;
						// listDataSource maps display keys to values, each value cast to string;
						// without it the list is empty.
						dataSource = source.Select(kv => new KeyValuePair<string, string>(kv.Key, (string)kv.Value)).ToArray();
					}
					else
						dataSource = new KeyValuePair<string, string>[0];

					// The format arrives as a string holding an integer, which is cast to
					// CrmDisplayFormat.
					var ctrl = new LateBindStringListController(view, (IDetailItemInlineLink)link, (CrmDisplayFormat)int.Parse((string)formatValue), () => dataSource);
					link.Handler = ctrl;
					link.IsEnabled = true;
				}
				if (dict.TryGetValue("value", out tmp))
				{
					link.Value = tmp;
					// Because value is removed, the check further down no longer finds it, so a
					// matching entity field then overwrites this link value.
					dict.Remove("value");
				}
			}

			IDetailItemDuration durationItem = detailItem as IDetailItemDuration;
			if (durationItem != null)
			{
				durationItem.Converter = DetailViewBuilder.DurationValueConverter;
			}

			if (detailItem is IDetailItemComboBox)
				UpdateComboboxItemDataSource((IDetailItemComboBox)detailItem, dict);

			string itemName = dict["name"] as string;
			// A link with no list controller gets a click handler that calls back into the page
			// with the view and item names.
			if (link != null && link.Handler == null)
			{
				string viewName = view.Name;
				// A link without the list controller set above gets the click callback that calls
				// back into the page's script.
				link.Handler = new SimpleLinkItemHandler()
				{
					ClickCallback = (val, textClick) =>
					{
						if (_bridge != null)
							_bridge.InvokeScript("MobileCRM.UI._DetailView._callHandler(" + Json.Stringify(viewName) + ", " + Json.Stringify(itemName) + ")");
					},
				};
			}

			if (_entityForm != null)
			{
				DynamicEntity dynamicEntity = _entityForm.EntityInstance;
				// An item without an explicit value takes the entity field of the same name; for
				// example, item "subject" copies the entity's subject.
				if (dynamicEntity != null && !dict.TryGetValue("value", out tmp) && dynamicEntity.TryGetValue(itemName, out tmp))
					detailItem.Value = tmp;
			}

			return detailItem;
		}

		/// <summary>
		/// Without listDataSource nothing changes, not even the value. Key becomes the display text
		/// and Value the stored value. When listDataSourceValueType is "int", every value and the
		/// selected value are parsed to int, so {"Open":"1"} becomes ("Open", 1).
		/// </summary>
		void UpdateComboboxItemDataSource(IDetailItemComboBox comboItem, IDictionary<string, object> dict)
		{
			if (comboItem != null)
			{
				object tmp;
				if (dict.TryGetValue("listDataSource", out tmp))
				{
					var source = (IDictionary<string, object>)tmp;
					comboItem.DisplayMember = "Key";
					comboItem.ValueMember = "Value";

					object type;
					object value;
					dict.TryGetValue("value", out value);
					if (dict.TryGetValue("listDataSourceValueType", out type) && (string)type == "int")
					{
						comboItem.ListDataSource = source.Select(kv => new KeyValuePair<string, int>(kv.Key, int.Parse(((string)kv.Value)))).ToList();
						if (value != null)
							value = int.Parse((string)value);
					}
					else
						comboItem.ListDataSource = source.ToList();

					if (value != null)
						comboItem.Value = value;
				}
			}
		}

		[JavascriptCallback("getViewData")]
		internal void OnGetViewData(string data, Action<string> success, Action<string> failure)
		{
			// data is the view name; the saved content is returned as a quoted base64 string,
			// which forms a JSON string literal.
			IDocumentView view = _entityForm.GetView(data) as IDocumentView;
			if (view == null)
			{
				failure("View not found");
				return;
			}

			string base64String;
			using (MemoryStream ms = new MemoryStream())
			{
				view.Save(ms);
				// GetBuffer may be longer than the written data, so only ms.Length bytes are
				// encoded.
				base64String = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
			}

			success("\"" + base64String + "\"");
		}
		#endregion

		#region Javascript Events
		public string ValidateAsync(DynamicEntity entity, string contextParams, Action<string> callback)
		{
			// Returns null when the result will arrive through callback from the onSave handler,
			// or "OK" at once otherwise; contextParams is inserted as object members.
			if (_eventHandlers.Contains("onSave"))
			{
				RaiseJSEvent("onSave", "new MobileCRM.ObservableObject({" + contextParams + "})", callback);
				return null;
			}
			return "OK";
		}

		public bool PostSaveAsync(Action continueWith)
		{
			if (_eventHandlers.Contains("onPostSave"))
			{
				// If the script sets context.pendingPostSaveCommand, continueWith waits until the
				// page calls a callback of that name. That callback unregisters itself and runs
				// only if the bridge is unchanged. Otherwise continueWith runs as soon as the
				// handler returns.
				RaiseJSEvent("onPostSave", "new MobileCRM.ObservableObject({pendingPostSaveCommand:null})", result =>
				{
					if (!string.IsNullOrEmpty(result) && result != "undefined" && result != "null")
					{
						string cmdName = Json.ParseValue(result, typeof(string), "context.pendingPostSaveCommand") as string;
						if (!string.IsNullOrEmpty(cmdName))
						{
							var currentBridge = _bridge;
							_bridge.RegisterCallback(cmdName, (data, success, failed) =>
							{
								if (currentBridge == _bridge)
								{
									_bridge.RegisterCallback(cmdName, null);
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

		public void OnDetailItemChanged(IDetailItem item)
		{
			string eventName = "onChange";

			// The general onChange handler runs before the item-specific one, such as
			// "onChange:subject"; both can fire for one change.
			if (_eventHandlers.Contains(eventName))
			{
				RaiseJSEvent(eventName, GetOnChangeContext(item), null);
			}
			eventName += ":" + item.Name;
			if (_eventHandlers.Contains(eventName))
			{
				RaiseJSEvent(eventName, GetOnChangeContext(item), null);
			}
		}

		private static string GetOnChangeContext(IDetailItem item)
		{
			return "{changedItem:" + JsonFactory.StringifyText(item.Name, '"', true, true) + "}";
		}

		public void OnSelectedViewChanged(string viewName)
		{
			if (_eventHandlers.Contains("onSelectedViewChanged"))
				RaiseJSEvent("onSelectedViewChanged", "{selectedView:'" + viewName + "'}", null);
		}

		public void OnSalesEntityListItemChanged(ListChangedEventArgs args)
		{
			if (_eventHandlers.Contains("onDetailCollectionChange"))
			{
				// type is the numeric ListChangedType value.
				string context = string.Format("{{oldIndex:{0},newIndex:{1},type:{2}}}", args.OldIndex, args.NewIndex, (int)args.ListChangedType);

				RaiseJSEvent("onDetailCollectionChange", context, null);
			}
		}

		#region Support methods
		/// <summary>
		/// If the page has not loaded, the script built now, with the form serialized now, runs
		/// once on the next DocumentLoaded. It unsubscribes first and is dropped if the bridge or
		/// form was replaced in between.
		/// </summary>
		private void RaiseJSEvent(string eventName, string context, Action<string> callback)
		{
			if (_bridge != null)
			{
				var form = Json.Stringify(_entityForm);
				string script = "MobileCRM.UI.EntityForm._callHandlers('" + eventName + "'," + form + "," + context + ")";
				if (_bridge.IsDocumentLoaded)
					InvokeEntityFormScript(script, callback);
				else
				{
					IJavascriptBridge bridge = _bridge;
					var form2 = _entityForm;
					EventHandler<DocumentLoadedEventArgs> runScript = null;
					runScript = (o, e) =>
					{
						bridge.DocumentLoaded -= runScript;
						if (_bridge == bridge && _entityForm == form2)
							InvokeEntityFormScript(script, callback);
					};
					bridge.DocumentLoaded += runScript;
				}
			}
		}

		void InvokeEntityFormScript(string script, Action<string> callback)
		{
			// A non-null result is treated as form JSON and parsed back into the form before
			// callback gets the text; a null result passes null.
			_bridge.InvokeScript(script, obj =>
			{
				string result;
				if (obj != null)
				{
					result = obj.ToString();
					ParseJsonForm(result, _entityForm);
				}
				else
					result = null;
				if (callback != null)
					callback(result);
			});
		}

		void ParseJsonForm(string jsonForm, object form)
		{
			if (_entityForm != null && _bridge != null && _entityForm.Equals(form) && !string.IsNullOrEmpty(jsonForm) && jsonForm != "undefined")
			{
			//remove onChange handler to prevent JS onChange calls while parsing the form
			bool removedOnchangeHandler = _eventHandlers.Remove("onChange");
			// The finally block puts onChange back at the front even if parsing throws, but only
			// if it had been present.
			try
			{
				Json.Parse(jsonForm, _entityForm);
			}
			finally
			{
				if (removedOnchangeHandler)
					_eventHandlers.Insert(0, "onChange");
			}
			}
		}
		#endregion
		#endregion
	}
}
