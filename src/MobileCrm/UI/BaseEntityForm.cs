/*
 * Builds and runs a form that shows one entity record. A layout definition is read line by line,
 * and each directive creates a view controller or a list of related records whose view goes into
 * the underlying form: as a tab, or in flexi mode into one of two flexible grids inside a
 * splitter. LoadForm resets scrolling, gets the entity from the repository or through an
 * asynchronous request, then sets EntityInstance and runs Load under PrvLoad so controllers and
 * lists receive it. The selected view decides which primary and secondary commands the form shows,
 * and command changes from controllers are pushed back to the grid or the tab bar. Clear detaches
 * the record, and closing the form clears it and, when asked, unhooks events and disposes the
 * underlying form.
 */
namespace MobileCrm.UI
{
	using Data;
	using Data.Logging.Usage;
	using Data.WebService;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using UI.Controllers;
	using MobileCrm.Data.Online;
	using Renvaren.UI;
	using System.ComponentModel;
	using System.Linq;
	using UI.Hub;
	using IResCommand = Renvaren.UI.ICommand;

	/// <summary>
	/// Base class for a form that displays a single entity.
	/// </summary>
	/// <remarks>
	/// <h3>JSON properties</h3>
	/// <table class="props">
	///		<tr><th>Property</th><th>Type</th><th>Description</th></tr>
	///		<tr><td>form</td><td><see cref="IForm"/></td><td>An underlying form for this entity form.</td></tr>
	///		<tr><td>relationship</td><td><see cref="Relationship"/></td><td>A relationship between the current entity instance and the entity instance that was used to open this form.</td></tr>
	///		<tr><td>controllers</td><td><see cref="ViewController"/> array</td><td>An array containing view controllers associated with this form.</td></tr>
	///		<tr><td>associatedViews</td><td><see cref="EntityListController"/> array</td><td>An array containing associated lists.</td></tr>
	///		<tr><td>canEdit</td><td>bool</td><td>If the user has edit permissions for this entity, this property will equal <c>true</c>.</td></tr>
	///		<tr><td>visible</td><td>bool</td><td>A value indicating whether this form is currently visible.</td></tr>
	///		<tr><td>iFrameOptions</td><td>object</td><td>Property used to configure inline web pages opened by APIs, like <see cref="Functions.OpenPage"/> or <see cref="Functions.PageFormHtml"/>. You can set it either from a callback function, or within options from <see cref="Functions.OpenForm"/>.</td></tr>
	/// </table>
	/// </remarks>
	public abstract class BaseEntityForm : IEntityForm, IEntityController
	{
		/// <exclude/>
		protected class InvalidEntityException : Exception
		{
			/// <exclude/>
			public InvalidEntityException() { }
		}

		/// <summary>
		/// Backing field for EntityInstance; it is assigned only through that property so that
		/// EditEnded and EditStarted are raised for every change.
		/// </summary>
		private MobileCrm.Data.DynamicEntity m_entityInstance;
		/// <summary>
		/// Explicit caption. When null or empty, OnUpdateCaption uses the primary name (flexi mode
		/// only) or the localized entity name. Load resets it to null for each record.
		/// </summary>
		private string m_caption;

		/// <exclude/>
		public EventHandler Cleared;
		/// <summary>
		/// Separator arrays shared by the Split calls: dots split a list configuration into its
		/// parts, semicolons split the "@" list line.
		/// </summary>
		static readonly char[] SplitCharDot = new char[] { '.' };
		static readonly char[] SplitCharSemi = new char[] { ';' };
		/// <summary>
		/// Edit permission computed in OnEntityStateChanged from EntityInstance.IsEditable and
		/// passed to every controller and related list.
		/// </summary>
		private bool m_canEdit;
		/// <summary>
		/// Created by SetupPrimaryCommand the first time a non-empty command set arrives; later
		/// calls only replace its Commands.
		/// </summary>
		private FormCommandAdapter m_command;
		/// <summary>
		/// Name-to-view map filled at the end of CreateInstance. While it is null, GetView scans
		/// the layouts or the form's tabs instead.
		/// </summary>
		protected Dictionary<string, IView> m_viewNameCache;
		/// <summary>
		/// Orientation of a list before it was maximized, restored when it is un-maximized. Because
		/// there is a single field, only the most recent maximize is remembered.
		/// </summary>
		private bool m_wasMaximizedListVertical;
		/// <summary>
		/// Created only in flexi mode, when the first view is added, and kept in insertion order.
		/// The scripting API treats a non-null value as meaning flexi layout is active.
		/// </summary>
		protected List<FlexiViewLayout> m_viewLayout;
		/// <summary>
		/// Set by Clear and cleared by ReloadForm. LoadForm scrolls both flexi grids to the top
		/// only while it is true, so a reload keeps the scroll position.
		/// </summary>
		private bool m_resetScroll;
		/// <exclude />
		protected IDisposable m_loadRequest;
		/// <exclude />
		protected DynamicRepository m_repository;

		/// <exclude/>
		protected abstract void Initialize();
		/// <exclude/>
		protected abstract void InitializeRepository();

		private int PanelMode = 1;
		/// <summary>
		/// When false, OnSelectedViewChanged hides the form-level primary command for a new,
		/// unsaved record.
		/// </summary>
		private bool m_commandsVisibleForNew = true;
		/// <exclude/>
		public bool IsDefaultForm = true;
		/// <exclude/>
		protected BaseEntityForm()
		{
			// Flexi and full-screen defaults come from the settings; an "@flex" line in the layout
			// can override them later. ClearForm(true) unhooks exactly the handlers attached here.
			IForm form = FormFactory.Create();
			this.Form = form;
			IsFlexiForm = Configuration.Instance.Settings.UseFlexiForms;
			IsFullScreenForm = Configuration.Instance.Settings.FullScreenForms;
			form.PlacementPolicy = FormPlacementPolicy.FromLeft;
			form.CanMaximize = true;
			form.FormClosed += OnFormClosed;
			form.FormClosing += OnFormClosing;
			form.Maximized += OnFormMaximized;
			form.Maximizing += OnFormMaximizing;
			var formEvents = form as IFormKeyEvents;
			if (formEvents != null) formEvents.FormKeyDown += OnFormKeyDown;
			form.SelectedViewChanged += SelectedViewChanged;
			AssociatedViews = new List<BaseEntityList>();
			this.Controllers = new List<ViewController>();
		}

		/// <exclude/>
		public virtual void OnApplicationEvent(ApplicationEvent e)
		{
			// Forwards the event to every view controller first, then to every related list.
			foreach (var controller in Controllers)
			{
				controller.OnApplicationEvent(e);
			}
			foreach (var associatedController in AssociatedViews)
			{
				associatedController.OnApplicationEvent(e);
			}
		}

		/// <summary>
		/// Creates a new instance of an entity form.
		/// </summary>
		/// <param name="entityName">Internal entity name for which the form is to be created.</param>
		/// <param name="entityFormType">Custom entity form type, or null to create a form using default implementation</param>
		/// <param name="definitionFile">Path to a layout definition file for this form.</param>
		/// <param name="isDetailForm">Whether the form is a detail form shown from a dropdown control within another form.</param>
		/// <returns>A new entity form.</returns>
		public static BaseEntityForm CreateInstance(string entityName, Type entityFormType, string definitionFile, bool isDetailForm)
		{
			// The order matters. Create parses the layout and adds all views, EndCreate finishes
			// the form, and only then is the name cache built, so it sees every view plus the
			// aliases of related lists whose relationships are already set.
			BaseEntityForm f;
			if (entityFormType != null)
				f = (BaseEntityForm)Activator.CreateInstance(entityFormType);
			else if (isDetailForm)
				f = new DynamicEntityDetailForm<MobileCrm.Data.DynamicEntity>();
			else
				f = new DynamicEntityForm();
			f.Create(entityName, definitionFile, isDetailForm);
			f.Form.EndCreate();
			f.InitializeViewNameCache();
			return f;
		}

		/// <exclude/>
		protected void Create(string entityName, string definitionFile, bool isDetailForm)
		{
			// These properties are assigned before the abstract hooks run, so the
			// InitializeRepository and Initialize overrides see them already set.
			IsDetailForm = isDetailForm;
			EntityName = entityName;
			ConfigPath = definitionFile;
			InitializeRepository();
			Initialize();
		}

		/// <exclude/>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ConfigPath { get; private set; }

		/// <summary>
		/// Gets an entity name.
		/// </summary>
		/// <value>An entity name.</value>
		public string EntityName { get; private set; }

		/// <summary>
		/// Gets an underlying form for this entity form.
		/// </summary>
		/// <value>Form object.</value>
		[JsonProperty("form", typeof(IForm))]
		public IForm Form { get; protected set; }

		/// <summary>
		/// Gets or sets the current entity shown in this form.
		/// </summary>
		/// <value>The shown entity.</value>
		public MobileCrm.Data.DynamicEntity EntityInstance
		{
			get { return m_entityInstance; }
			set
			{
				// Assigning the same reference does nothing. Otherwise EditEnded fires for the old
				// record and EditStarted for the new one; a null side raises nothing, so going
				// from null to a record raises only EditStarted.
				if (m_entityInstance != value)
				{
					RaiseEntityEditEvent(m_entityInstance, false);
					m_entityInstance = value;
					RaiseEntityEditEvent(m_entityInstance, true);
				}
			}
		}
		/// <summary>
		/// Gets a relationship between the current entity instance and the entity instance that was used to open this form.
		/// </summary>
		/// <value>The relationship object.</value>
		[JsonProperty]
		public Relationship Relationship { get; private set; }

		/// <exclude/>
		public static event Action<MobileCrm.Data.DynamicEntity> EditStarted;
		/// <exclude/>
		public static event Action<MobileCrm.Data.DynamicEntity> EditEnded;
		/// <exclude/>
		protected virtual void RaiseEntityEditEvent(MobileCrm.Data.DynamicEntity entity, bool started)
		{
			// The events are static and shared by all forms, so subscribers get edits from every
			// open entity form. Null entities never reach them.
			var evt = started ? EditStarted : EditEnded;
			if (evt != null && entity != null)
				evt(entity);
		}

		/// <exclude/>
		protected virtual bool ParseConfigurationLines(string entityName, string line, TextReader reader, int version, IFormTabView dv = null)
		{
			// Returns true when the directive and its following lines were consumed, and false for
			// an unknown line so the caller can handle it. A bare "@" is followed by one line of
			// semicolon-separated list configurations, lowercased for version 1, and each entry
			// becomes a related list with no tab name, layout or actions.
			if (line == "@")
			{
				line = reader.ReadLine();  // @;
				if (version == 1)
				{
					line = line.ToLowerInvariant();
				}
				var list = line.Split(SplitCharSemi);  // recent.primaryContactId.contact;account.primaryContactId.contact;...
				for (int i = 0; i < list.Length; i++)
				{
					InitializeAssociatedView(null, entityName, list[i], null, null, null);
				}
				return true;
			}

			ViewController controller = null;
			string layout = null;
			// An "@layout" prefix carries the flexi layout string on the next line; the directive
			// itself follows on the line after.
			if (line == "@layout")
			{
				layout = reader.ReadLine();  // short layout
				line = reader.ReadLine();  // view
			}
			// If "@layout" was the last directive in the stream, line is null here, no controller
			// is made and false is returned.
			if (line != null) switch (line)
			{
				case "@wall":
					// With the feature disabled, the view and data lines are still read and
					// dropped so the reader stays on the next directive. The "@chatter" branch
					// does the same.
					if (!Metadata.IsActivityFeedEnabled)
					{
						reader.ReadLine();
						reader.ReadLine();
						return true;
					}
					controller = new WallController();
					break;
				case "@chatter":
					if (!Metadata.IsChatterEnabled)
					{
						reader.ReadLine();
						reader.ReadLine();
						return true;
					}
					controller = new ChatterController(Form);
					break;
				case "@sign":
					controller = new SignatureController();
					break;
				case "@map":
					// Without the Geolocation capability, a plain ViewController is created
					// instead of the map controller, so the view and data lines are still
					// consumed.
					controller = Platform.HasCapability(DeviceCapability.Geolocation) ? new SimpleMapController() : new ViewController();
					break;
				case "@web":
					// The web controller is linked to this form before its view is created in the
					// common tail below.
					var webController = new WebController();
					webController.AssociateEntityForm(this);
					controller = webController;
					break;
				case "@report":
					controller = new ReportController(Form);
					break;
				case "@assoc":
				case "@flip":
					// flip.activity_contacts.activity_contacts.6C73...
					var tabName = reader.ReadLine();
					var sourceEntity = reader.ReadLine();  // appointmentid
					string displayFieldsConfig = null;
					string chartConfig = null;
					if (line == "@flip")
					{
						displayFieldsConfig = reader.ReadLine();
						chartConfig = reader.ReadLine();
					}
					InitializeAssociatedView(tabName, entityName, sourceEntity, layout, displayFieldsConfig, chartConfig);
					return true;
				case "@hub":
					controller = new EntityHubController();
					break;

			}
			// Common tail for controller directives: the next line names the view, which is
			// created with its localized "DetailView" label, and the line after it is the data
			// passed to Initialize. The controller is registered even when no view was created.
			if (controller != null)
			{
				line = reader.ReadLine();  // view;
				var view = controller.CreateView(Form, line, Localization.GetComponentLabel(this.EntityName, "DetailView", line));
				if (view != null)
				{
					AddViewToForm(view, new FlexiViewLayout(view, layout));
				}
				line = reader.ReadLine();  // data;
				controller.Initialize(line);
				AddController(controller);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The extras line is empty or an XML "extra" element; its "iconname" child names the tab icon.
		/// </summary>
		protected static string ParseIconNameFromExtras(string extras)
		{
			// Returns null for an empty value, for text not starting with '<', or when there is no
			// iconname child. XElement.Parse throws on malformed XML.
			if (string.IsNullOrEmpty(extras) || extras[0] != '<')
				return null;
			return System.Xml.Linq.XElement.Parse(extras).Element("iconname")?.Value;
		}

		/// <exclude/>
		protected virtual void InitializeFlexiConfig(ref string line, TextReader reader)
		{
			// The flags line needs at least four characters. For each of the first three, '0'
			// keeps the current setting, '1' turns it on and any other character turns it off. The
			// fourth digit becomes PanelMode. Example: "1203" turns flexi on and full screen off,
			// leaves CanMaximize unchanged and sets PanelMode 3. The line is advanced through ref
			// so the caller continues with the next directive.
			if (line == "@flex")
			{
				var flags = reader.ReadLine();
				if (flags[0] != '0')
					IsFlexiForm = flags[0] == '1';
				if (flags[1] != '0')
					IsFullScreenForm = flags[1] == '1';
				if (flags[2] != '0')
					Form.CanMaximize = flags[2] == '1';
				PanelMode = flags[3] - '0';
				line = reader.ReadLine();
			}
		}

		/// <exclude/>
		[JsonProperty("controllers")]
		public IList<ViewController> Controllers { get; private set; }

		/// <summary>
		/// Gets a view controller.
		/// </summary>
		/// <param name="name">View name.</param>
		/// <returns>A view controller.</returns>
		public ViewController GetController(string name)
		{
			// Only view controllers are searched, so a related list's view returns null here.
			var view = GetView(name);
			if (view == null) return null;
			return Controllers.FirstOrDefault(c => c.ManagesView(view));
		}

		/// <exclude/>
		protected void AddController(ViewController controller)
		{
			// The handler is attached before the controller is stored so that every later command
			// change is routed to the form.
			controller.CommandChanged += OnControllerCommandChanged;
			Controllers.Add(controller);
		}

		void OnControllerCommandChanged(object sender, EventArgs e)
		{
			ViewController controller = (ViewController)sender;
			// In flexi mode each view has its own command bar in its grid, so all of this
			// controller's views are updated. In classic mode only the selected tab shows
			// commands, so the commands are recomputed only when this controller owns that tab.
			if (IsFlexiForm)
			{
				foreach (IView v in controller.GetViews())
				{
					UpdateViewCommands(v, controller.PrimaryCommand, controller.SecondaryCommand);
				}
			}
			else
			{
				IView currentView = (IView)Form.SelectedView;
				if (controller.ManagesView(currentView))
					OnSelectedViewChanged();
			}
		}

		/// <exclude/>
		[JsonProperty("associatedViews")]
		public IList<BaseEntityList> AssociatedViews { get; private set; }
		/// <exclude/>
		protected void AddAssociatedView(BaseEntityList controller, string name, string label, string flexiConfig)
		{
			// In flexi mode the list shrinks to fit and takes its orientation from the layout. A
			// horizontal list gets MaxRows from a fixed-value layout height, otherwise 2. Classic
			// tabs get the label as their caption instead.
			IFilterListView view = (IFilterListView)Form.CreateView(typeof(IFilterListView), name, label);
			controller.SetView(ViewMode.Relationship, view);
			var layout = new FlexiViewLayout(view, flexiConfig);

			if (this.IsFlexiForm)
			{
				view.IsFilterVisible = controller.AllowFlexiSearch;
				view.ShrinkToFit = true;
				view.IsVertical = layout.IsVertical;
				if (!view.IsVertical)
				{
					// MAX-1024 not optimal however - assume first DWord is column count (0) and when 0, take height as max rows
					view.MaxRows = layout.Height.Kind == GridUnitKind.FromValue ? layout.Height.Value : 2;
				}
			}
			else view.Caption = label;

			// When a flip controller is created, its view takes the list view's place in the
			// layout and it is registered as an ordinary controller. The list is then not added to
			// AssociatedViews, and FindListController reaches it through flip.List.
			var flipController = FlipController.TryCreate(Form, controller, name, label);
			if (flipController != null)
			{
				var flipView = flipController.View;

				layout.View = flipView;
				AddViewToForm(flipView, layout);
				AddController(flipController);
				return;
			}

			AddViewToForm(view, layout);
			controller.CommandChanged += OnAssociatedViewCommandChanged;
			AssociatedViews.Add(controller);
		}

		void OnAssociatedViewCommandChanged(object sender, EventArgs e)
		{
			// Same routing as for controllers, except that the selected view is matched by
			// reference to the list's view.
			BaseEntityList controller = (BaseEntityList)sender;
			if (IsFlexiForm)
			{
				this.UpdateViewCommands(controller.ListView, controller.Command, controller.SecondaryCommand);
			}
			else
			{
				IView currentView = (IView)Form.SelectedView;
				if (ReferenceEquals(controller.ListView, currentView))
					OnSelectedViewChanged();
			}
		}

		/// <exclude/>
		protected virtual BaseEntityList CreateAssociatedViewController(string sourceEntity)
		{
			// Default list controller from the factory; subclasses can override this to supply
			// their own.
			return ControllerFactory.Instance.GetListController(sourceEntity);
		}

		/// <summary>
		/// The configuration is split into dot-separated parts, and only two parts
		/// (entity.property) or four parts (entity.property.intersectEntity.intersectProperty)
		/// produce a list; any other count is ignored. Example: "contact.parentcustomerid|v|l"
		/// gives views "v", lookups "l" and parts ["contact","parentcustomerid"].
		/// </summary>
		private void InitializeAssociatedView(string tabName, string entityName, string listConfig, string flexiConfig, string actionSetup, string chartConfig)
		{
			string viewsConfig = null;
			string lookupConfig = null;
			var cache = ParseAssociatedConfiguration(listConfig, ref viewsConfig, ref lookupConfig);
			var cacheLen = cache.Length;
			switch (cacheLen)
			{
				case 2:  // activity_contacts|account
				case 4:  // activity_contacts|contact_customer_accounts|account|relationshipid
					var relationEntity = cache[0];
					int add = 0;
					// A leading '+' or '-' is stripped. '+' sets AllowAddExisting to true and '-'
					// to false; with no prefix the controller keeps its own default.
					var ch = relationEntity[0];
					if (ch == '+' || ch == '-')
					{
						relationEntity = relationEntity.Substring(1);
						add = ch == '+' ? 1 : -1;
					}
					var sourceProperty = cache[1];
					string intersectEntity = null, intersectProperty = null;

					// Lists of these entities are always linked through appointmentid, whatever
					// property the configuration names.
					if (relationEntity != null)
					{
						switch (relationEntity)
						{
							case "laborexpense":
							case "consumedinventory":
							case "purchaseorderreceipt":
							case "report":
							case "signature":
								sourceProperty = "appointmentid";
								break;
						}
					}

					// The controller is created before the metadata checks. If the entity or its
					// properties are disabled, the method returns and the controller is never
					// added.
					var view = CreateAssociatedViewController(relationEntity);
					// With four parts, the intersect entity must exist and have both the intersect
					// property and the source property enabled. With two parts, the source
					// property must be enabled on the related entity itself.
					if (cacheLen > 2)
					{
						intersectEntity = cache[2];
						intersectProperty = cache[3];

						var intersect = Metadata.TryGetEntity(intersectEntity);
						if (intersect == null || !Metadata.IsEnabled(intersect, intersectProperty) || !Metadata.IsEnabled(intersect, sourceProperty)) return;
					}
					else if (!Metadata.IsEnabled(relationEntity, sourceProperty))
					{
						return;
					}

					var relation = new Relationship(sourceProperty)
					{
						IntersectEntity = intersectEntity,
						IntersectProperty = intersectProperty,
					};
					if (add != 0)
						view.AllowAddExisting = add == 1;
					view.Relationship = relation;

					// An actionSetup starting with '<' is an XML views configuration that replaces
					// the one from the pipe section. In that case SetupActions and AllowedCharts
					// are skipped.
					if (!string.IsNullOrEmpty(actionSetup) && actionSetup[0] == '<')
					{
						// legacy commands from command file
						viewsConfig = actionSetup;
					}
					else
					{
						view.SetupActions(actionSetup);
						view.AllowedCharts = chartConfig;
					}
					view.SetupAllowedViews(viewsConfig);
					view.LookupViewsConfiguration = lookupConfig;

					var listViewName = tabName;
					string listCaption;
					// With a tab name, the caption is the localized "DetailView" label. Without
					// one, the name is built from the parts, e.g. internal name "contact",
					// property "parentcustomerid" and form entity "account" give
					// "contact.parentcustomerid.account", and the caption falls back to the list's
					// own caption.
					if (!string.IsNullOrEmpty(listViewName))
					{
						listCaption = Localization.GetComponentLabel(entityName, "DetailView", listViewName);
					}
					else
					{
						if (cacheLen > 2) // cache.Length > 2
						{
							listViewName = view.InternalName + "." + sourceProperty + "." + cache[2] + "." + cache[3] + "." + entityName;  // activity_contacts.activityid.activity_contacts.4160538d-a78c-d933-21fc-5ac9f1845c1c.f01009d5-3a49-d711-247c-f1988c7f8ff8
						}
						else
						{
							listViewName = view.InternalName + "." + sourceProperty + "." + entityName; //ex:opportunity_productssourceproperty.opportunityid.opportunity
						}
						listCaption = Localization.GetTextOrDefault(listViewName, view.Caption);
					}

					// The relationship records which view of this form the list is shown in.
					relation.SourceUIElement = listViewName;
					AddAssociatedView(view, listViewName, listCaption, flexiConfig);
					break;
			}
		}

		private static string[] ParseAssociatedConfiguration(string listConfig, ref string viewsConfig, ref string lookupConfig)
		{
			// A pipe at index 0, or no pipe at all, leaves the whole string for splitting and the
			// ref outputs untouched. "a.b|x|y" sets views "x" and lookups "y" and returns
			// ["a","b"]; "a.b|x" sets views "x" and leaves lookups as they were.
			int start = listConfig.IndexOf('|');
			if (start > 0)
			{
				int end = listConfig.IndexOf('|', start + 1);
				if (end >= 0)
				{
					viewsConfig = listConfig.Substring(start + 1, end - start - 1);
					lookupConfig = listConfig.Substring(end + 1);
				}
				else
				{
					viewsConfig = listConfig.Substring(start + 1);
				}
				listConfig = listConfig.Substring(0, start);
			}
			return listConfig.Split(SplitCharDot);
		}

		/// <summary>
		/// On load, only lists without a relationship are marked loaded; lists with a relationship
		/// are loaded lazily when shown. A relationship target already set is kept until the form is
		/// cleared, which drops it for the next record.
		/// </summary>
		private void LoadAssociatedViewSource(bool load)
		{
			// Clearing (load false) sets every target to null and every list's IsLoaded to false.
			DynamicEntity entity = load ? EntityInstance : null;
			foreach (var controller in AssociatedViews)
			{
				if (controller.Relationship != null)
				{
					if (!load || controller.Relationship.Target == null)
						controller.Relationship.Target = entity;
					// attention! after logging, the original data is no longer present, so bindings without the related data will cause a crash
					// do not clear this data
					if (load) continue;
				}
				controller.IsLoaded = load;
			}
		}

		/// <exclude />
		protected static T GetOption<T>(Dictionary<string, object> options, string optionName, T defaultValue = default(T))
		{
			// A missing key or null options gives the default. A string is parsed as JSON into T
			// unless T is string itself. A dictionary becomes a reference when T accepts
			// IReference, with ActivityParty using its own serializer. Anything else is cast
			// directly and throws on a type mismatch. Example: for GetOption<object> a string
			// value is JSON-parsed, because T is object, not string.
			object optionValue;
			if (options != null && options.TryGetValue(optionName, out optionValue)) //if dialog runs via JS protocol the dynamic entity is in options as json
			{
				var jsonString = optionValue as string;
				if (jsonString != null && typeof(T) != typeof(string)) {
					return (T)Json.Parse(jsonString, typeof(T));
				} 
				var jsonDict = optionValue as IDictionary<string, object>;
				if (jsonDict != null && typeof(IReference).IsAssignableFrom(typeof(T))) 
				{
					if (typeof(ActivityParty).Equals(typeof(T)))
						return (T)(object)ActivityPartySerializer.DeserializeFromJsonObject(jsonDict);
					return (T)(object)ReferenceJsonSerializer.DeserializeFromJsonObject(jsonDict);
				}
				return (T)optionValue;
			}

			return defaultValue;
		}

		/// <exclude/>
		protected virtual void OnEntityStateChanged()
		{
			// Lists with a relationship get the record and the edit flag; in flexi mode the
			// visible ones are loaded and their command bars refreshed so the item count shown is
			// current. Every controller gets the flag and visible ones are loaded. Commands and
			// caption are refreshed last.
			m_canEdit = EntityInstance != null && EntityInstance.IsEditable;
			foreach (var associatedController in AssociatedViews)
			{
				if (associatedController.Relationship != null)
				{
					associatedController.OnEntityStateChanged(EntityInstance, m_canEdit);
					if (IsFlexiForm && associatedController.IsVisible) {
						associatedController.IsLoaded = true;
						this.UpdateViewCommands(associatedController.ListView, associatedController.Command, associatedController.SecondaryCommand); //used to update the list count
					}
				}
			}
			foreach (var controller in Controllers)
			{
				controller.OnEntityStateChanged(m_canEdit);
				if (IsFlexiForm && controller.IsVisible) {
					controller.IsLoaded = true;
				}
			}
			OnSelectedViewChanged();
			this.OnUpdateCaption();
		}

		/// <exclude/>
		protected virtual void OnUpdateCaption()
		{
			// In flexi mode this reads EntityInstance.PrimaryName, so it expects a record to be
			// set whenever no explicit caption exists.
			var caption = this.m_caption;
			if (string.IsNullOrEmpty(caption))
			{
				if (IsFlexiForm)
					caption = EntityInstance.PrimaryName;
				if (string.IsNullOrEmpty(caption)) caption = Localization.Get(EntityName);
			}
			Form.Caption = caption;
		}

		/// <summary>
		/// Only a real change refreshes the form caption. Setting null or empty restores the
		/// fallback caption.
		/// </summary>
		public string Caption 
		{
			get { return this.m_caption; }
			set 
			{ 	
				if (this.m_caption != value)
				{
					this.m_caption = value;
					this.OnUpdateCaption();
				}
			}
			
		}

		/// <exclude/>
		protected virtual void Load(Dictionary<string, object> options)
		{
			// The explicit caption is dropped so each record starts with the default. Lists get
			// their relationship targets before controllers receive the entity and options, and
			// OnEntityStateChanged runs last so it sees both.
			this.m_caption = null;
			if (AssociatedViews.Count > 0)
				LoadAssociatedViewSource(true);
			this.IFrameOptions = GetOption<object>(options, "iFrameOptions", null);
			foreach (var controller in Controllers)
			{
				controller.SetEntityAndOptions(EntityInstance, options);
			}
			OnEntityStateChanged();
		}

		/// <summary>
		/// Read from the options on each Load; null when the key is absent.
		/// </summary>
		[JsonProperty("iFrameOptions")]
		internal object IFrameOptions { get; set; }

		/// <exclude/>
		protected void PrvLoad(Dictionary<string, object> options)
		{
			// SelectedViewChanged is unhooked during Load so view switches caused by loading
			// neither log navigation nor recompute commands midway. The finally block reattaches
			// it even when Load throws.
			Form.SelectedViewChanged -= SelectedViewChanged;
			try
			{
				Load(options);
			}
			finally
			{
				if (Form != null) Form.SelectedViewChanged += SelectedViewChanged;
			}

			// When a record is loaded and EnsureViewVisible returns false, the commands are set
			// here directly.
			if (EntityInstance != null)
			{
				if (!Form.EnsureViewVisible())
				{
					OnSelectedViewChanged();
				}
			}
		}
		/// <exclude/>
		protected Func<Exception, bool> LoadExceptionHandler { get; set; }

		private void CancelAsyncLoad() { }

		/// <exclude/>
		protected virtual void Clear()
		{
			// Order: the pending load request is disposed, list targets dropped and lists marked
			// unloaded, and controller entities cleared. Cleared is then raised while
			// EntityInstance is still set, and only after that are the entity (raising EditEnded)
			// and relationship nulled. m_resetScroll makes the next load scroll to the top.
			CancelAsyncLoad();
			DisposeLoadRequest();
			LoadAssociatedViewSource(false);

			foreach (var controller in Controllers)
			{
				controller.Entity = null;
			}
			var evt = Cleared;
			if (evt != null) evt(this, EventArgs.Empty);

			EntityInstance = null;
			Relationship = null;
			m_resetScroll = true;
		}
		/// <exclude/>
		protected void DisposeLoadRequest()
		{
			// Safe to call repeatedly; the field is nulled after disposal.
			if (m_loadRequest != null)
			{
				m_loadRequest.Dispose();
				m_loadRequest = null;
			}
		}

		/// <exclude/>
		[JsonProperty("canEdit")]
		protected virtual bool CanEdit()
		{
			// False whenever no record is loaded, whatever m_canEdit holds.
			return EntityInstance != null && m_canEdit;
		}

		/// <exclude/>
		protected virtual DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			// A copy from the repository is returned synchronously. Otherwise the load is online
			// unless the "ForceOffline" key is present, whatever its value. Offline without
			// AsyncOffline loads by id and throws InvalidEntityException when nothing is found,
			// which ShowEditDialog turns into false. All other cases queue a one-row request
			// filtered on the primary key, show a wait window and return null, so LoadForm stops
			// and LoadAsyncCompleted finishes.
			var copy = m_repository.TryCopy(entity);
			if (copy == null)
			{
				// load from repository
				bool online = Configuration.Instance.IsOnline && (options == null || !options.ContainsKey("ForceOffline"));
				if (!Configuration.AsyncOffline && !online)
				{
					copy = m_repository.LoadInstanceById(entity.Id);
					if (copy == null) throw new InvalidEntityException();
					return copy;
				}

				// asynchronous load from web service
				var fetch = m_repository.Fetch.Clone();
				fetch.Entity.Filter.Where(m_repository.MetaEntity.PrimaryKeyName, entity.Id);

				var loadRequest = CreateAsyncLoadRequest(online);
				loadRequest.Repository = m_repository;
				loadRequest.Fetch = fetch;
				loadRequest.Page = 1;
				loadRequest.PageSize = 1;
				loadRequest.Callback = LoadAsyncCompleted;
				loadRequest.Options = options;
				loadRequest.WaitWindow = Form.ShowLocalizedWait("Msg.Loading");
				m_loadRequest = loadRequest;
				OnlineRepository.AddRequest(loadRequest, online);
			}

			return copy;
		}

		/// <summary>
		/// Subclasses can override this to supply a request type of their own.
		/// </summary>
		protected virtual LoadRequest CreateAsyncLoadRequest(bool online)
		{
			return new LoadRequest() { IsOnline = online };
		}

		/// <exclude/>
		protected virtual void LoadAsyncCompleted(object x)
		{
			// The request field is cleared first. An exception yields its extended message, or
			// "Exception"; an empty result yields the localized not-found alert. On success the
			// first row becomes the record and PrvLoad runs with the original options. On error a
			// message box with an OK button closes the form.
			var loadRequest = (LoadRequest)x;
			m_loadRequest = null;

			string error = null;
			if (loadRequest.Exception != null)
				error = loadRequest.Exception.GetExtendedMessage(false) ?? "Exception";
			else if (loadRequest.Result == null || loadRequest.Result.Count == 0)
				error = Localization.Get("Alert.EntityNotFound");

			if (string.IsNullOrEmpty(error))
			{
				this.EntityInstance = loadRequest.Result[0];
				PrvLoad((Dictionary<string, object>)loadRequest.Options);
			}
			else
			{
				this.Form.MessageBox(value =>
				                     	{
											Form.Close();
				                     	}, error, true, null, Localization.Get("Cmd.Ok"));
			}
		}

		/// <exclude/>
		public IResCommand PrimaryCommand { get; set; }

		/// <exclude/>
		public bool CommandsVisibleForNew { get { return this.m_commandsVisibleForNew; } }

		/// <exclude/>
		public void SetCommandsVisibleForNew(bool value, bool refreshCommands = false)
		{
			// Commands are recomputed only when the value actually changes and refreshCommands is
			// true.
			if (this.m_commandsVisibleForNew != value)
			{
				this.m_commandsVisibleForNew = value;
				if (refreshCommands)
					OnSelectedViewChanged();
			}
		}

		/// <exclude/>
		protected void SetupPrimaryCommand(FormCommand[] commands)
		{
			// An empty array is treated as null. The adapter is created only by the first non-null
			// set; after that its Commands are replaced, possibly with null. PrimaryCommand holds
			// the adapter only while it has commands. A change recomputes the form commands when a
			// record is loaded; otherwise, if the form already shows this command, the same value
			// is assigned to Form.PrimaryCommand again.
			if (commands != null && commands.Length == 0)
				commands = null;
			if (m_command == null)
			{
				if (commands != null)
					m_command = new FormCommandAdapter(this.Form, OnExecuteCommand, commands);
			}
			else
			{
				m_command.Commands = commands;
			}
			IResCommand newCommand = null;
			if (m_command != null && m_command.Commands != null)
				newCommand = m_command;
			if (PrimaryCommand != newCommand)
			{
				PrimaryCommand = newCommand;
				if (EntityInstance != null)
					OnSelectedViewChanged();
			}
			else if (this.Form.PrimaryCommand == newCommand)
				this.Form.PrimaryCommand = newCommand;
		}

		/// <exclude/>
		public virtual void EnableCommandByName(string cmdName, bool enable)
		{
		}

		/// <exclude/>
		public virtual void ExecuteCommandByName(string cmdName)
		{
			//execute the custom command action
		}

		/// <exclude/>
		protected virtual void OnExecuteCommand(FormCommand command)
		{
			//execute the command action
		}

		/// <exclude/>
		public virtual void OnCanExecuteChanged()
		{
			//Event handler for updating the state of the commands
		}

		/// <exclude/>
		public IResCommand SecondaryCommand
		{
			get
			{
				// Passes straight through to the form, and OnSelectedViewChanged overwrites it on
				// every view change.
				return this.Form.SecondaryCommand;
			}
			set
			{
				this.Form.SecondaryCommand = value;
			}
		}

		/// <exclude/>
		protected virtual void OnSelectedViewChanged()
		{
			// The selected view is matched first against related lists, which are loaded on first
			// selection, and then against controllers. When neither supplies a primary command,
			// the form's own is used for saved records, or for new ones while
			// CommandsVisibleForNew is true. When that flag is false, EntityInstance must be set.
			// With no match the secondary command is null.
			IResCommand newPrimaryCommand = null, newSecondaryCommand = null;
			var selView = (IView)Form.SelectedView;
			var selList = AssociatedViews.FirstOrDefault(v => v.ListView == selView);
			if (selList != null)
			{
				if (!selList.IsLoaded) selList.IsLoaded = true;
				newPrimaryCommand = selList.Command;
				newSecondaryCommand = selList.SecondaryCommand;
			}
			else
			{
				var controller = Controllers.FirstOrDefault(v => v.ManagesView(selView));
				if (controller != null)
				{
					controller.IsLoaded = true;
					newPrimaryCommand = controller.PrimaryCommand;
					newSecondaryCommand = controller.SecondaryCommand;
				}
			}

			if (newPrimaryCommand == null && (CommandsVisibleForNew || !EntityInstance.IsNew))
				newPrimaryCommand = PrimaryCommand;

			Form.PrimaryCommand = newPrimaryCommand;
			Form.SecondaryCommand = newSecondaryCommand;
		}

		/// <exclude/>
		private void SelectedViewChanged(object sender, System.EventArgs args)
		{
			// Ignored while no record is loaded. Navigation is logged as "FormTab." plus the view
			// name together with the form kind, then commands are recomputed and every web
			// controller is told the new view name.
			if (EntityInstance != null)
			{
				IView view = (IView)Form.SelectedView;
				UsageLogger.LogUiNavigation("FormTab." + view.Name, this.IsFlexiForm ? "FlexiForm" : "ClassicForm", this.EntityName);

				OnSelectedViewChanged();

				foreach (WebController c in this.Controllers.OfType<WebController>())
				{
					c.OnSelectedViewChanged(view.Name);
				}
			}
		}

		/// <exclude/>
		protected virtual void OnFormClosing(object sender, CancelEventArgs args)
		{
		}

		/// <exclude/>
		public virtual void AddViewToForm(IView view, FlexiViewLayout layout)
		{
			// On the first flexi view a vertical splitter holding two flexible grids becomes the
			// form's only top-level view, with its first pane collapsed, and m_viewLayout is
			// created. Each view is then appended to FlexiGrid; when its layout is not expanded,
			// it is collapsed through IFlexiGridView2 where the grid supports that. Classic forms
			// just append a tab.
			if (IsFlexiForm)
			{
				if (Form.ViewCount == 0)
				{
					var detailGrid = (IFlexiGridView)Form.CreateView(typeof(IFlexiGridView), null, null);
					detailGrid.IsFlexible = true;
					detailGrid.HeaderClick += OnGridHeaderDoubleClick;
					detailGrid.BackgroundColor = (int)Platform.Instance.AppStyle.FormBackground;

					var flexiGrid = (IFlexiGridView)Form.CreateView(typeof(IFlexiGridView), null, null);
					flexiGrid.IsFlexible = true;
					flexiGrid.ViewBorderColor = -1;
					flexiGrid.BackgroundColor = (int)Platform.Instance.AppStyle.FormBackground;
					flexiGrid.HeaderClick += OnGridHeaderDoubleClick;

					var splitView = (ISplitterView)Form.CreateView(typeof(ISplitterView), null, null);
					splitView.IsVertical = true;

					splitView.InsertView(true, flexiGrid);
					splitView.InsertView(false, detailGrid);
					splitView.IsFirstCollapsed = true;

					Form.InsertView(0, splitView);
					m_viewLayout = new List<FlexiViewLayout>();
				}
				m_viewLayout.Add(layout);
				IFlexiGridView grid = FlexiGrid;
				grid.InsertAt(-1, view, layout.IsHeaderVisible, layout.Width, layout.Height);
				var gridEx = grid as IFlexiGridView2;
				if (gridEx != null && !layout.IsExpanded) gridEx.ExpandView(view, layout.IsExpanded);
			}
			else
			{
				Form.InsertView(-1, view);
			}
		}

		private IFlexiGridView DetailGrid { get { return GetFlexiGrid(0); } }
		private IFlexiGridView FlexiGrid { get { return GetFlexiGrid(1); } }
		/// <summary>
		/// Assumes Form[0] is the splitter, so this is only valid in flexi mode after the first
		/// view was added.
		/// </summary>
		private IFlexiGridView GetFlexiGrid(int index)
		{
			return (IFlexiGridView)((ISplitterView)Form[0])[index];
		}

		private IFlexiGridView GetParentGrid(IView view)
		{
			// Views move between the two grids in OnFormMaximized, so the owning grid is looked up
			// each time; FlexiGrid is the default.
			IFlexiGridView result = FlexiGrid;
			if (DetailGrid.IsParentOf(view)) result = DetailGrid;
			return result;
		}

		/// <exclude/>
		protected int FindView(string viewName)
		{
			// Searches only top-level views, which in flexi mode is just the splitter. Returns -1
			// when no view has that name.
			for (int i = 0; i < Form.ViewCount; i++)
			{
				if (Form[i].Name == viewName)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Pages (tabs) by name, for the form rules: visibility and selection.
		/// </summary>
		public bool IsPageVisible(string name)
		{
			// Unknown names count as not visible.
			var view = GetView(name);
			return view != null && view.IsVisible;
		}

		public bool IsPageSelected(string name)
		{
			var view = GetView(name);
			return view != null && Form.SelectedView == view;
		}

		public void SetPageVisible(string name, bool visible)
		{
			var view = GetView(name);
			if (view != null)
				view.IsVisible = visible;
		}

		public void SelectPage(string name)
		{
			var view = GetView(name);
			// Only top-level views are compared, so in flexi mode a view inside a grid is not
			// selected. An unknown name does nothing.
			for (int i = 0; view != null && i < Form.ViewCount; i++)
				if (Form[i] == view)
					Form.SelectedViewIndex = i;
		}

		/// <summary>
		/// Get view from the form
		/// </summary>
		/// <param name="name">Name of the view</param>
		/// <returns>Instance of <seealso cref="Renvaren.UI.IView"/> or null if the view was not found</returns>
		public IView GetView(string name)
		{
			// Once built, the cache answers alone and returns null for unknown names. Before that,
			// flexi forms scan their layouts and classic forms scan their tabs.
			if (m_viewNameCache != null)
			{
				IView view;
				m_viewNameCache.TryGetValue(name, out view);
				return view;
			}
			if (m_viewLayout != null)
			{
				for (int i = 0; i < m_viewLayout.Count; i++)
				{
					IView v = m_viewLayout[i].View;
					if (v.Name == name) return v;
				}
			}
			else
			{
				for (int i = 0; i < Form.ViewCount; i++)
				{
					IView v = Form[i];
					if (v.Name == name) return v;
				}
			}
			return null;
		}

		private void InitializeViewNameCache()
		{
			m_viewNameCache = new Dictionary<string, IView>();
			// The walk goes backwards, so when two views share a name the one added first ends up
			// in the map.
			for (int i = (m_viewLayout == null) ? Form.ViewCount - 1 : m_viewLayout.Count - 1; i >= 0; i--)
			{
				IView view = (m_viewLayout == null) ? Form[i] : m_viewLayout[i].View;
				m_viewNameCache[view.Name] = view;
			}
			foreach (var associatedView in this.AssociatedViews)
			{
				// A list whose EntityName and InternalName are not the same string instance also
				// gets an alias entity.sourceProperty.formEntity, e.g.
				// "contact.parentcustomerid.account", pointing at its list view.
				if (!ReferenceEquals(associatedView.EntityName, associatedView.InternalName) && associatedView.Relationship != null)
				{
					string nameInForm = associatedView.EntityName + "." + associatedView.Relationship.SourceProperty + "." + EntityName;
					m_viewNameCache[nameInForm] = associatedView.ListView;
				}
			}
		}

		/// <summary>
		/// A list of view names in this entity form
		/// </summary>
		public List<string> TabNames
		{
			get
			{
				// Includes the aliases of related lists. Requires the cache built at the end of
				// CreateInstance.
				return m_viewNameCache.Keys.ToList();
			}
		}

		private void OnGridHeaderDoubleClick(object sender, HeaderClickEventArgs e)
		{
			var grid = (IFlexiGridView)sender;
			// A header click maximizes the clicked view when nothing in that grid is maximized;
			// otherwise it clears the grid's maximized view.
			this.InternalMaximizeView(grid, e.View, grid.MaximizedView == null);
		}

		private void InternalMaximizeView(IFlexiGridView grid, IView view, bool maximize)
		{
			// A maximized list is forced vertical and its filter follows AllowSearch.
			// Un-maximizing restores the saved orientation and the AllowFlexiSearch filter
			// setting. Non-list views only change the grid's MaximizedView.
			var list = FindListController(view.Name);
			if (list != null)
			{
				var filterList = list.ListView;
				if (filterList != null)
				{
					if (maximize)
					{
						m_wasMaximizedListVertical = filterList.IsVertical;
						filterList.IsVertical = true;
					}
					else
					{
						filterList.IsVertical = m_wasMaximizedListVertical;
					}
					filterList.IsFilterVisible = maximize ? list.AllowSearch : list.AllowFlexiSearch;
				}
			}
			grid.MaximizedView = maximize ? view : null;
		}

		/// <exclude/>
		protected void UpdateViewCommands(IView view, IResCommand primary, IResCommand secondary)
		{
			// Routes to whichever grid currently holds the view, so this is meaningful only in
			// flexi mode.
			GetParentGrid(view).UpdateCommands(view, primary, secondary);
		}
		#region Scripting API
		/// <exclude/>
		public bool IsViewMaximied(string viewName)
		{
			// False for an empty name, for a classic form and for an unknown view.
			if (!string.IsNullOrEmpty(viewName) && m_viewLayout != null)
			{
				var view = GetView(viewName);
				if (view != null)
				{
					IFlexiGridView grid = GetParentGrid(view);
					return view == grid.MaximizedView;
				}
			}
			return false;
		}
		/// <exclude/>
		public void MaximizeView(string viewName, bool maximize)
		{
			// Un-maximizing acts only when this view is the maximized one. Maximizing first
			// restores any other maximized view in the same grid, so that view's list orientation
			// comes back before the new view takes over.
			if (m_viewLayout != null)
			{
				var view = GetView(viewName);
				if (view != null)
				{
					IFlexiGridView grid = GetParentGrid(view);
					var maximized = grid.MaximizedView;
					if (!maximize)
					{
						if (maximized == view)
							InternalMaximizeView(grid, view, false);
					}
					else if (maximized != view)
					{
						if (maximized != null)
							InternalMaximizeView(grid, maximized, false);
						InternalMaximizeView(grid, view, true);
					}
				}
			}
		}
		/// <exclude/>
		public bool IsViewMaximized(string viewName)
		{
			if (m_viewLayout != null)
			{
				var view = GetView(viewName);
				if (view != null)
				{
					IFlexiGridView grid = GetParentGrid(view);
					return view == grid.MaximizedView;
				}
			}
			return false;
		}
		/// <exclude/>
		public void ExpandView(string viewName, bool expand)
		{
			// Only grids that implement IFlexiGridView2 can expand or collapse a view; otherwise
			// nothing happens.
			if (m_viewLayout != null)
			{
				var view = GetView(viewName);
				if (view != null)
				{
					var grid = GetParentGrid(view) as IFlexiGridView2;
					if (grid != null) grid.ExpandView(view, expand);
				}
			}
		}
		/// <exclude/>
		public bool IsViewExpanded(string viewName)
		{
			if (m_viewLayout != null)
			{
				var view = GetView(viewName);
				if (view != null)
				{
					var grid = GetParentGrid(view) as IFlexiGridView2;
					if (grid != null) return grid.IsViewExpanded(view);
				}
			}
			return false;
		}

		/// <exclude/>
		public bool IsViewLoaded(string viewName)
		{
			// Lists report their own state; otherwise the controller found for the view does.
			BaseEntityList list;
			ViewController controller;
			if (FindController(viewName, out list, out controller))
			{
				if (list != null)
					return list.IsLoaded;
				return controller.IsLoaded;
			}
			return false;
		}
		/// <exclude/>
		public void LoadView(string viewName, bool load)
		{
			// A loaded list asked to load is reloaded; otherwise its flag is just set. A
			// controller is always marked unloaded first and, when load is requested, gets the
			// current record again before being loaded, which forces a refresh.
			BaseEntityList list;
			ViewController controller;
			if (FindController(viewName, out list, out controller))
			{
				if (list != null)
				{
					if (list.IsLoaded && load) list.Reload();
					else list.IsLoaded = load;
				}
				else
				{
					controller.IsLoaded = false;
					if (load)
					{
						controller.Entity = EntityInstance;
						controller.IsLoaded = true;
					}
				}
			}
		}
		/// <exclude/>
		public bool HasListCreateNewCommand(string viewName)
		{
			// True only when the list's primary command is named "New".
			var list = FindListController(viewName);
			if (list != null)
			{
				var cmd = list.Command;
				return cmd != null && cmd.Name == "New";
			}
			return false;
		}
		/// <exclude/>
		public void ShowListCreateNewCommand(string viewName, bool show)
		{
			var list = FindListController(viewName);
			if (list != null)
			{
				// The command is rebuilt at once so the change shows without reselecting the view.
				list.AllowCreateNew = show;
				list.RefreshCommand();
			}
		}
		/// <exclude/>
		protected BaseEntityList FindListController(string viewName)
		{
			// Lists wrapped by a flip controller are found through the flip controller's List.
			BaseEntityList list;
			ViewController controller;
			if (FindController(viewName, out list, out controller) && list == null)
			{
				var flip = controller as FlipController;
				if (flip != null) list = flip.List;
			}
			return list;
		}
		/// <exclude/>
		protected bool FindController(string viewName, out BaseEntityList listController, out ViewController controller)
		{
			// Related lists take precedence; at most one of the two outputs is non-null. Returns
			// false for unknown names.
			listController = null;
			controller = null;
			IView selView = GetView(viewName);
			if (selView != null)
			{
				listController = this.AssociatedViews.FirstOrDefault(v => v.ListView == selView);
				if (listController == null) controller = this.Controllers.FirstOrDefault(v => v.ManagesView(selView));
			}
			return listController != null || controller != null;
		}
		/// <exclude/>
		protected T FindController<T>(string viewName) where T : ViewController
		{
			IView selView = GetView(viewName);
			if (selView != null)
			{
				// Returns the first controller of type T that manages the named view, or null.
				return this.Controllers.OfType<T>().FirstOrDefault(f => f.ManagesView(selView));
			}
			return null;
		}

		/// <exclude/>
		public virtual bool IsMediaTabEmpty(string viewName)
		{
			// False when the view has no signature controller.
			var controller = this.FindController<SignatureController>(viewName);
			return controller != null && controller.IsEmpty;
		}
		/// <exclude/>
		public bool IsControllerDirty(string viewName)
		{
			BaseEntityList list;
			ViewController controller;
			if (FindController(viewName, out list, out controller))
			{
				// The controller is checked first, but FindController never returns both.
				if (controller != null) return controller.IsDirty;
				if (list != null) return list.IsDirty;
			}
			return false;
		}
		/// <exclude/>
		public string MediaTabCaption(string viewName, bool set = false, string caption = null)
		{
			// With set true the caption is written first; the current value is returned either
			// way. Views that are not document views give null.
			var document = GetView(viewName) as IDocumentView;
			if (document != null)
			{
				if (set) document.InkTitle = caption;
				return document.InkTitle;
			}
			return null;
		}
		/// <exclude/>
		public virtual bool MediaTabEditable(string viewName, bool set = false, bool value = false)
		{
			var controller = this.FindController<SignatureController>(viewName);
			if (controller != null)
			{
				if (set) controller.IsEditable = value;
				return controller.IsEditable;
			}
			return false;
		}
		/// <exclude/>
		public virtual int MediaTabCommandsMask(string viewName, bool set = false, int value = 0)
		{
			var controller = this.FindController<SignatureController>(viewName);
			if (controller != null)
			{
				if (set) controller.CommandsMask = value;
				return controller.CommandsMask;
			}
			return 0;
		}
		#endregion

		/// <exclude/>
		public void SetPanelMode(int mode)
		{
			// Reapplies the splitter layout at once by rerunning the maximized handler.
			this.PanelMode = mode;
			OnFormMaximized(this.Form, EventArgs.Empty);
		}

		/// <exclude/>
		public bool IsFlexiForm { get; set; }

		private bool IsFullScreenForm { get; set; }

		/// <summary>
		/// Static, so shared by all forms: 0 until the user first toggles maximize, +1 after
		/// maximizing, -1 after restoring. ShowEditDialog uses it for the next form opened.
		/// </summary>
		private static int m_wasMaximizedByUser = 0;
		/// <exclude/>
		void OnFormMaximizing(object sender, CancelEventArgs args)
		{
			// The direction comes from the state before the change: a maximized form being toggled
			// records -1.
			if (!args.Cancel) m_wasMaximizedByUser = this.Form.IsMaximized ? -1 : +1;
		}
		/// <exclude/>
		protected virtual void OnFormMaximized(object sender, EventArgs args)
		{
			// Skipped when the first view's type name is the markup view. The first pane opens
			// only when the form is maximized, PanelMode is not 0 and the platform is multi-panel.
			// On a change, every layout flagged LeftPanel moves from one grid to the other,
			// inserted from the top in layout order, and command bars are pushed again because
			// views changed grids. Example: PanelMode 3 puts the split at 0.66.
			if (IsFlexiForm && Form[0].GetType().ToString() != "Renvaren.UI.MarkupView")
			{
				var splitter = (ISplitterView)Form[0];
				bool isFirstCollapsed = !this.Form.IsMaximized || this.PanelMode == 0 || !Platform.Instance.IsMultiPanel;
				if (splitter.IsFirstCollapsed != isFirstCollapsed)
				{
					splitter.IsFirstCollapsed = isFirstCollapsed;

					IFlexiGridView left = this.DetailGrid, right = this.FlexiGrid;
					if (!isFirstCollapsed)
					{
						left = this.FlexiGrid;
						right = this.DetailGrid;
						splitter.RelativeSplitPosition = (PanelMode == 3) ? 0.66 : 0.33;
					}
					int nVisibleRight = 0;
					foreach (var layout in m_viewLayout)
					{
						if (layout.LeftPanel)
						{
							IView view = layout.View;
							left.RemoveView(view);
							right.InsertAt(nVisibleRight++, view, layout.IsHeaderVisible, layout.Width, layout.Height);
						}
					}
					foreach (var controller in Controllers)
					{
						this.OnControllerCommandChanged(controller, EventArgs.Empty);
					}
					foreach (var associatedController in this.AssociatedViews)
					{
						this.OnAssociatedViewCommandChanged(associatedController, EventArgs.Empty);
					}
				}
			}
		}

		/// <exclude/>
		public bool DisposeOnClose { get; set; }
		/// <exclude/>
		protected virtual void OnFormClosed(object sender, System.EventArgs args)
		{
			// The global event is raised before clearing, while the record is still set.
			WebController.RaiseGlobalEvent("EntityFormClosed", this);
			ClearForm(DisposeOnClose);
		}

		private void ClearForm(bool dispose)
		{
			// Clear always runs. Disposing unhooks the constructor's handlers. With
			// DisposeOnClose, the form manager closes the form first and the form is disposed only
			// if it is still set afterwards.
			Clear();
			if (dispose && Form != null)
			{
				var formEvents = Form as IFormKeyEvents;
				if (formEvents != null) formEvents.FormKeyDown -= OnFormKeyDown;
				this.Form.FormClosed -= OnFormClosed;
				this.Form.FormClosing -= OnFormClosing;
				this.Form.SelectedViewChanged -= SelectedViewChanged;
				this.Form.Maximized -= OnFormMaximized;
				this.Form.Maximizing -= OnFormMaximizing;

				if (DisposeOnClose)
				{
					FormManager.Instance.CloseForm(true, this);
					if (Form != null)
					{
						Form.Dispose();
					    Form = null;
					}
				}
				else
				{
					Form.Dispose();
					Form = null;
				}
			}
		}

		/// <exclude/>
		protected virtual void OnFormKeyDown(object sender, FormKeyEventArgs e)
		{
		}
		/// <exclude/>
		public void ClearForm()
		{
			Clear();
		}

		/// <exclude/>
		public void ReloadForm()
		{
			// The reference and relationship are captured before ClearForm nulls them, and
			// m_resetScroll is turned off so the reload keeps the scroll position. Non-default
			// forms reopen through the form manager without animation under the same Owner;
			// default forms reload in place.
			var entity = EntityInstance;
			if (entity != null)
			{
				var relationship = Relationship;
				var reference = new Reference(entity.Id, entity.EntityName, entity.PrimaryName, false);
				ClearForm();

				m_resetScroll = false;
				if (!IsDefaultForm)
				{
					this.Form.Animate = false;
					var options = new Dictionary<string, object> { { "@NoAnimate", true } };
					FormManager.Instance.ShowEditDialog(reference, relationship, options, Owner);
				}
				else
					ShowEditDialog(reference, relationship, null);
			}
		}

		/// <exclude/>
		protected void LoadForm(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			// The panel layout is applied before loading. Both flexi grids scroll to the top after
			// a Clear. When GetEntity returns null because the load is asynchronous, loading
			// finishes in LoadAsyncCompleted.
			OnFormMaximized(Form, EventArgs.Empty);//flexi

			if (m_resetScroll && IsFlexiForm)
			{
				for (int i = 0; i < 2; i++)
				{
					var grid = ((ISplitterView)Form[0])[i] as IFlexiGridView2;
					if (grid != null)
						grid.SetVerticalScrollPosition(0);
				}
			}

			Relationship = relationship;
			var copy = GetEntity(entity, relationship, options);
			if (copy != null)
			{
				EntityInstance = copy;
				PrvLoad(options);
			}
		}

		/// <exclude/>
		public void Dispose()
		{
			// Always unhooks and disposes the underlying form, whatever DisposeOnClose holds.
			ClearForm(true);
		}

		/// <exclude/>
		[JsonProperty("visible")]
		public bool Visible
		{
			get
			{
				return this.Form.Visible;
			}
		}

		/// <exclude/>
		public virtual void BringToFront(Dictionary<string, object> options)
		{
			// "SelectedViewIndex" must hold a boxed int; without it the first view is selected.
			Form.Show();
			if (options != null && options.ContainsKey("SelectedViewIndex"))
			{
				int viewIndex = (int)options["SelectedViewIndex"];
				Form.SelectedViewIndex = viewIndex;
			}
			else
				Form.SelectedViewIndex = 0;
		}

		/// <exclude/>
		[JsonProperty("canClose")]
		public virtual bool CanClose()
		{
			// Always true here; subclasses can override it.
			return true;
		}

		/// <exclude/>
		public bool HasModalDialog { get; set; }

		/// <exclude/>
		public virtual bool CheckBackgroundSync(string warningAlert)
		{
			// While data is read-only, shows the given localized warning and returns false.
			if (Configuration.IsDataReadOnly)
			{
				Form.SayLocalizedText(warningAlert);
				return false;
			}
			return true;
		}

		/// <exclude/>
		public bool ShowEditDialog(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			try
			{
				// In flexi multi-panel mode, the full-screen setting decides maximization when the
				// form cannot maximize or the user never toggled it; otherwise the user's last
				// choice does. True is returned even while an asynchronous load is pending. On
				// failure the form is disposed when DisposeOnClose is set, InvalidEntityException
				// yields false, and any other exception is rethrown.
				Form.SelectedViewIndex = 0;
				if (IsFlexiForm && Platform.Instance.IsMultiPanel)
				{
					var isMaximized = false;
					if (!Form.CanMaximize || (m_wasMaximizedByUser == 0))
						isMaximized = IsFullScreenForm;
					else
						isMaximized = m_wasMaximizedByUser > 0;
					Form.Maximize(isMaximized, false);
				}
				LoadForm(entity, relationship, options);
				Form.Show();
				return true;
			}
			catch (Exception exc)
			{
				if (HandleLoadException(exc))
					return false;
				throw;
			}
		}

		/// <summary>
		/// Disposal happens before the exception type is checked, so it also happens for exceptions
		/// that are rethrown.
		/// </summary>
		private bool HandleLoadException(Exception exc)
		{
			if (DisposeOnClose) Dispose();
			return exc is InvalidEntityException;
		}

		internal int ZIndex { get; set; }
		/// <exclude/>
		public int Owner { get; set; }
		/// <exclude/>
		internal bool IsDetailForm { get; private set; }
	}
}
