/*
 * Lets one entity form be shown inside another: a HostForm keeps an EmbeddedForm child that shares
 * its window and places its views in the host's layout. HostForm creates the child through
 * CreateEmbedded while setting up commands, and passes the child record through the options
 * dictionary, keyed by the embedded entity name. Load, Validate, Save and post-save run the child
 * first and then the host, and the child entity is added to a children collection on the host
 * entity before the host saves. An EmbeddedForm opened on its own for a record whose parent has an
 * editor opens the parent's editor instead and aborts its own load, unless the "noembed" option is
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.UI.FieldOne
{
	/// <summary>
	/// Represents a form that shares view data with the host form.
	/// </summary>
	public class EmbeddedForm : DynamicEntityForm<DynamicEntity>
	{
		/// <summary>
		/// Only the presence of this key in the options matters; ShowDialogNoEmbedding stores null
		/// as its value.
		/// </summary>
		private const string PreventEmbeddingOption = "noembed";
		/// <summary>
		/// Null while the form runs on its own; set by InitializeEmbedding, and most overrides
		/// below branch on it.
		/// </summary>
		private HostForm m_hostForm;

		/// <summary>
		/// Gets or sets the name of the lookup to the host form.
		/// </summary>
		public string ParentLookup { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:MobileCrm.UI.FieldOne.EmbeddedForm"/> class.
		/// </summary>
		public EmbeddedForm()
		{
		}

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			TryOpenParentForm(entity, options);
			return base.GetEntity(entity, relationship, options);
		}

		private void TryOpenParentForm(IReference entity, Dictionary<string, object> options)
		{
			// Only a form that runs on its own redirects; an embedded child is loaded by its host
			// and never reaches the parent lookup.
			if (entity != null && m_hostForm == null)
			{
				if (options == null || !options.ContainsKey(PreventEmbeddingOption))
				{
					var parentLookup = ParentLookup;
					IReference parent = null;

					var de = entity as DynamicEntity;
					if (de != null)
						parent = de.TryGetValue<IReference>(parentLookup);

					// Redirection needs a non-null parent reference and an editor registered for
					// the parent's entity.
					if (parent != null && ControllerFactory.Instance.HasEditor(parent.EntityName))
					{
						// HostForm.GetEntity reads this entry under its m_embeddedEntity name, so
						// the child entity name must equal that key, e.g.
						// "bookableresourcebooking" for F1WorkOrderForm.
						var parentOptions = new Dictionary<string, object>
						{
						   {entity.EntityName, entity}
						};

						var parentEditDialog = FormManager.Instance.FindEditDialog(parent);
						if (parentEditDialog != null)
						{
							// An open parent dialog is reused only if it can close; otherwise the
							// user is asked to save it first.
							if (parentEditDialog.CanClose())
							{
								parentEditDialog.ClearForm();
								parentEditDialog.ShowEditDialog(parent, null, parentOptions);
							}
							else
							{
								parentEditDialog.Form.SayLocalizedText("PleaseSaveData");
							}
						}
						else
						{
							FormManager.Instance.ShowEditDialog(parent, null, parentOptions);
						}
						// Thrown whether or not the parent could be opened, so this form's own
						// load stops; LoadAsyncCompleted and OnAsyncLoadException close the window
						// when they see it.
						throw new InvalidEntityException();
					}
				}
			}
		}

		protected override void Load(Dictionary<string, object> options)
		{
			// Skipped for new records.
			if (!EntityInstance.IsNew)
			{
				TryOpenParentForm(EntityInstance, options);
			}
			base.Load(options);
		}

		protected override void LoadAsyncCompleted(object x)
		{
			try
			{
				// The handler is set before the base completion runs, so an InvalidEntityException
				// reported through it closes the form instead of surfacing.
				LoadExceptionHandler = OnAsyncLoadException;
				base.LoadAsyncCompleted(x);
			}
			catch (InvalidEntityException)
			{
				Form.Close();
			}
		}

		private bool OnAsyncLoadException(Exception exc)
		{
			if (exc is InvalidEntityException)
			{
				Form.Close();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Opens a record in its own dialog with the "noembed" key set, so TryOpenParentForm does
		/// not redirect it back to its parent.
		/// </summary>
		public static void ShowDialogNoEmbedding(IReference entity)
		{
			var options = new Dictionary<string, object>
			{
			   { PreventEmbeddingOption, null }
			};
			FormManager.Instance.ShowEditDialog(entity, null, options);
		}

		/// <summary>
		/// Processes the additional form configuration lines, in addition to the ones handled by the base form.
		/// </summary>
		protected override void InitializeFlexiConfig(ref string line, TextReader reader)
		{
			base.InitializeFlexiConfig(ref line, reader);
			// The host's flexi mode overrides what the configuration set, so child and host lay
			// out views the same way.
			if (m_hostForm != null)
				IsFlexiForm = m_hostForm.IsFlexiForm;
		}

		public void LoadForm(DynamicEntity entity)
		{
			var lookup = ParentLookup;
			// Builds the relationship from ParentLookup, with the lookup's value on this entity as
			// its target.
			LoadForm(entity, new Relationship(lookup) { Target = entity.TryGetValue<IReference>(lookup) }, null);
		}

		protected override void OnFormMaximized(object sender, EventArgs args)
		{
			// An embedded child ignores maximize events, since the window belongs to the host.
			if (m_hostForm != null) return;

			base.OnFormMaximized(sender, args);
		}

		/// <summary>
		/// Validates the form and view data.
		/// </summary>
		/// <param name="continueWith">Callback function.</param>
		public void ValidateForm(Action<bool> continueWith)
		{
			Validate(continueWith);
			var dynamicEntity = EntityInstance;
			if (!dynamicEntity.IsDirty && IsDirty)
			{
				// hack: Force EntityInstance to Become dirty, so Save() accepts it for processing
				// this is necessary if user does not change embedded entity and tries to close the host form
				var primaryKeyName = dynamicEntity.Meta.PrimaryKeyName;
				// Writing a new Guid and then restoring the old value leaves the key unchanged but
				// goes through the setter twice.
				var idValue = dynamicEntity[primaryKeyName];
				dynamicEntity[primaryKeyName] = Guid.NewGuid();
				dynamicEntity[primaryKeyName] = idValue;
			}
		}

		/// <summary>
		/// Saves the form and view data. Should only be called on embedded form if it is in operation.
		/// </summary>
		public bool SaveForm()
		{
			// Saves only the child's associated views and controllers; the child entity itself is
			// saved with the host through its children collection. An exception stops the
			// remaining saves, is shown to the user and yields false.
			try
			{
				foreach (var associatedView in AssociatedViews)
				{
					if (associatedView.IsDirty)
						associatedView.Save();
				}

				foreach (var controller in Controllers)
				{
					if (controller.IsDirty)
						controller.Save();
				}

				return true;
			}
			catch (Exception exc)
			{
				Form.SayError(exc);

				return false;
			}
		}

		public void ShowForm(bool show)
		{
			// The cache holds the views routed to the host by AddViewToForm.
			foreach (var view in m_viewNameCache.Values)
			{
				view.IsVisible = show;
			}
		}

		protected override void TrySave(bool willClose, Action continueWith)
		{
			base.TrySave(willClose, () =>
			{
				// After a save that keeps a standalone form open, the saved entity is reopened in
				// a fresh edit dialog, which may redirect to its parent, and this form is closed.
				if (!willClose && m_hostForm == null)
				{
					var dynamicEntity = EntityInstance;
					ClearForm();
					FormManager.Instance.ShowEditDialog(dynamicEntity);
					SaveAndClose(false);
				}
				else
					if (continueWith != null)
						continueWith();
			});
		}

		/// <summary>
		/// Checks if a view belongs to this form.
		/// </summary>
		/// <param name="view">View to examine.</param>
		/// <returns>True if the view is assigned to this form.</returns>
		public bool ContainsView(IView view)
		{
			// && binds tighter than ||, so the null check guards only the associated-view test;
			// controllers are still asked about a null view.
			return view != null && AssociatedViews.Any(v => v.ListView == view) ||
						Controllers.Any(c => c.ManagesView(view));
		}

		public void InitializeEmbedding(string entityName, string definitionFile, HostForm hostForm)
		{
			// From here on, Form is the host's window, so Close, SayError and similar calls on the
			// child act on the host window.
			Dispose();
			m_hostForm = hostForm;
			Form = m_hostForm.Form;
			m_viewNameCache = new Dictionary<string, IView>();

			// Create runs after m_hostForm is set, so each view it adds goes into the host's
			// layout.
			Create(entityName, definitionFile, false);
		}

		public static EmbeddedForm CreateEmbedded(string entityName, HostForm hostForm)
		{
			Type formType = null;
			// The configuration may name a form type; EmbeddedForm is the default. Without a
			// configuration the host gets null and runs without a child.
			string configuration = ControllerFactory.Instance.GetEntityFormConfiguration(entityName, ref formType, false);
			if (formType == null)
				formType = typeof(EmbeddedForm);
			if (string.IsNullOrEmpty(configuration))
				return null;
			// The configured type must derive from EmbeddedForm, or this cast throws.
			var embedded = (EmbeddedForm)Activator.CreateInstance(formType);
			embedded.InitializeEmbedding(entityName, configuration, hostForm);
			return embedded;
		}

		public override void AddViewToForm(IView view, FlexiViewLayout layout)
		{
			if (m_hostForm != null)
			{
				m_hostForm.AddViewToFormInternal(view, layout);
				// Views are cached by name; a second view with the same name replaces the first.
				m_viewNameCache[view.Name] = view;
			}
			else
			{
				base.AddViewToForm(view, layout);
			}
		}

		public bool IsFormDirty
		{
			get { return IsDirty; }
			set { IsDirty = value; }
		}

		protected override void OnSelectedViewChanged()
		{
			// A flexi host ignores selection changes while the child is still loading.
			if (m_hostForm != null && m_hostForm.IsFlexiForm && !IsLoaded)
				return;

			// Once loaded, the child reacts only when one of its own views is selected.
			if (m_hostForm != null && IsLoaded && !ContainsView(Form.SelectedView as IView))
				return;

			base.OnSelectedViewChanged();
		}

		public override void OnCanExecuteChanged()
		{
			// update primary command in flexi form
			base.OnCanExecuteChanged();
			// In a flexi host the child's primary command is mirrored onto the host window.
			if (m_hostForm != null && m_hostForm.IsFlexiForm)
				m_hostForm.Form.PrimaryCommand = PrimaryCommand;
		}

		public void RaiseOnSelectedViewChanged()
		{
			if (IsLoaded)
				base.OnSelectedViewChanged();
		}
	}

	/// <summary>
	/// Represents a form that contains an EmbeddedForm.
	/// </summary>
	public class HostForm : DynamicEntityForm<DynamicEntity>
	{
		/// <summary>
		/// Name of the embedded entity, set by subclass constructors; also the options key that
		/// carries the child record.
		/// </summary>
		protected string m_embeddedEntity;
		/// <summary>
		/// When true, Clear does nothing; GetEntity resets it to false on every load.
		/// </summary>
		private bool m_ignoreClearOnClose;
		private EmbeddedForm m_childForm;

		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);
			m_childForm = EmbeddedForm.CreateEmbedded(m_embeddedEntity, this);
		}

		public override void OnApplicationEvent(ApplicationEvent e)
		{
			base.OnApplicationEvent(e);
			if (m_childForm != null && m_childForm.EntityInstance != null)
				m_childForm.OnApplicationEvent(e);
		}

		protected override bool IsDirty
		{
			// The host counts as dirty if either it or its child is dirty.
			get { return base.IsDirty || m_childForm != null && m_childForm.IsFormDirty; }
			set
			{
				base.IsDirty = value;
				if (m_childForm != null)
					m_childForm.IsFormDirty = value;
			}
		}

		protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
		{
			m_ignoreClearOnClose = false;

			var embedded = GetOption<IReference>(options, m_embeddedEntity);
			if (embedded != null)
			{
				var repositoryEmbedded = DynamicRepository.GetInstance(embedded.EntityName);
				var de = embedded as DynamicEntity;
				// A reference that is not an entity from the embedded repository is reloaded by id
				// first.
				if (de == null || de.Repository != repositoryEmbedded)
				{
					bool isOnline = Configuration.Instance.IsOnline;
					if (isOnline || Configuration.AsyncOffline)
					{
						// Online or async offline, the child loads in the background with a wait
						// message; the callback puts the loaded entity into the options and calls
						// the base GetEntity again, while this call returns null.
						m_loadRequest = repositoryEmbedded.LoadInstanceById(isOnline, embedded.Id, (a, e) =>
							{
								// The window may have closed while the load was running.
								if (Form != null)
								{
									options[m_embeddedEntity] = a;
									base.GetEntity(entity, relationship, options);
								}
							},
							() => Form.ShowLocalizedWait("Msg.Loading"));
						return null;
					}
					options[m_embeddedEntity] = repositoryEmbedded.LoadInstanceById(embedded.Id);
				}
			}

			try
			{
				return base.GetEntity(entity, relationship, options);
			}
			catch (InvalidEntityException)
			{
				// If the host record is invalid, the child record is opened on its own with
				// "noembed", which prevents a redirect loop back to the host; the exception is
				// still rethrown.
				if (embedded != null)
					EmbeddedForm.ShowDialogNoEmbedding(embedded);
				throw;
			}
		}

		protected override void LoadAsyncCompleted(object x)
		{
			var request = (LoadRequest)x;
			// A load that succeeded but found no host record shows the child on its own and closes
			// the host.
			if (request.Exception == null && (request.Result == null || request.Result.Count == 0))
			{
				var options = (Dictionary<string, object>)request.Options;
				var embedded = GetOption<IReference>(options, m_embeddedEntity);
				if (embedded != null)
				{
					EmbeddedForm.ShowDialogNoEmbedding(embedded);
					m_loadRequest = null;
					Form.Close();
					return;
				}
			}

			base.LoadAsyncCompleted(x);
		}

		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);

			if (m_childForm != null)
			{
				// A plain reference that is not a DynamicEntity gives null, so the child views are
				// hidden and nothing is loaded.
				var embedded = GetOption<IReference>(options, m_embeddedEntity) as DynamicEntity;

				m_childForm.ShowForm(embedded != null);
				if (embedded != null)
					m_childForm.LoadForm(embedded);
			}
		}


		protected override void Save(Action continueWith)
		{
			// The child is saved only when its entity is dirty, which is why ValidateForm forces
			// the dirty flag. If SaveForm fails, the host does not save and continueWith is never
			// called.
			if (m_childForm != null && m_childForm.EntityInstance != null && m_childForm.EntityInstance.IsDirty)
			{
				if (!m_childForm.SaveForm())
					return;

				// The child entity joins a children collection under a name unique to the host
				// type, so the base save stores it with the host; Contains prevents adding it
				// twice on repeated saves.
				var childDataRelationshipName = EmbeddedRelationshipName;
				var childCollection = Entity.GetChildrenCollection(childDataRelationshipName);
				if (childCollection == null)
				{
					childCollection = new DynamicEntityCollection();
					Entity.SetChildrenCollection(childCollection, childDataRelationshipName,
						m_childForm.EntityName);
				}
				var childInstance = m_childForm.EntityInstance;
				if (!childCollection.Contains(childInstance))
					childCollection.Add(childInstance);
			}

			base.Save(continueWith);
		}

		internal protected override void RaisePostSaveAsync(int startIndex, Action continueWith)
		{
			// On the first pass the child's post-save handlers run first, then the host's,
			// starting from index 0.
			if (startIndex == 0 && m_childForm != null && m_childForm.EntityInstance != null)
			{
				m_childForm.RaisePostSaveAsync(0, () => base.RaisePostSaveAsync(0, continueWith));
				return;
			}
			base.RaisePostSaveAsync(startIndex, continueWith);
		}

		protected override void OnSaveCompleted()
		{
			base.OnSaveCompleted();
			var childCollection = Entity.GetChildrenCollection(EmbeddedRelationshipName);
			if (childCollection != null && childCollection.Count > 0)
			{
				// Only the first child in the collection is reported as updated.
				DynamicEntity.OnModified(childCollection[0], EntityOperation.Updated);
			}
		}

		private string EmbeddedRelationshipName
		{
			// Type.ToString gives the full type name, e.g.
			// "Embedded-MobileCrm.UI.FieldOne.F1WorkOrderForm".
			get { return "Embedded-" + GetType(); }
		}

		protected override void Validate(Action<bool> continueWith)
		{
			if (m_childForm != null && m_childForm.EntityInstance != null)
			{
				// The host validates only if the child passes; a child failure reports false
				// straight away.
				m_childForm.ValidateForm(r =>
				{
					if (r)
						base.Validate(continueWith);
					else
						continueWith(false);
				});
			}

			else
				base.Validate(continueWith);
		}

		protected override void OnSelectedViewChanged()
		{
			base.OnSelectedViewChanged();
			var entityName = EntityName;

			var selectedView = Form.SelectedView as IView;
			// When a child view is selected, the caption shows the child entity name and the child
			// updates its own state.
			if (m_childForm != null && m_childForm.ContainsView(selectedView))
			{
				entityName = m_childForm.EntityName;
				m_childForm.RaiseOnSelectedViewChanged();
			}

			// If the user has applied some change to the form, the primary command of the form might have been temporarily switched
			// to the static "Save" command in function CanEdit of the DynamicForm form.
			// Then the user navigates to a list view and when switching from the form to the list view (it can even be the embedded form)
			// he does not apply any change, since "Save" static command is enabled without change, all changes are undone.
			var saveStaticCommand = Form.SecondaryCommand;
			// The secondary command becomes Save only if it is empty or already Save, the form can
			// edit, and some enabled secondary status command exists.
			if (saveStaticCommand == null || saveStaticCommand.Name == CmdSave)
			{
				if (CanEdit())
				{
					if (m_statusCommand.Any(c => c.IsSecondary && c.IsEnabled))
						Form.SecondaryCommand = m_saveCmd;
				}
			}

			if(IsFlexiForm && m_childForm != null && m_childForm.EntityInstance != null)
			{
				Form.PrimaryCommand = m_childForm.PrimaryCommand;
			}

			Form.Caption = Localization.Get(entityName);
		}

		protected override void TrySave(bool willClose, Action continueWith)
		{
			base.TrySave(willClose, () =>
			{
				// After a save that keeps the form open, the host reopens itself by id with the
				// child entity in the options, so GetEntity and Load rebuild the child as well.
				if (!willClose && m_childForm != null)
				{
					var embedded = m_childForm.EntityInstance;
					if (embedded != null)
					{
						var options = new Dictionary<string, object>
						{
						   {embedded.EntityName, embedded}
						};
						var current = new Reference(EntityInstance.Id, EntityInstance.EntityName);
						Clear();
						ShowEditDialog(current, null, options);
						return;
					}
				}
				if (continueWith != null)
					continueWith();
			});
		}

		protected override void Clear()
		{
			if (m_ignoreClearOnClose)
				return;

			// The child is cleared before the host so no child data remains after the host resets.
			if (m_childForm != null)
				m_childForm.ClearForm();
			base.Clear();
		}

		public void AddViewToFormInternal(IView view, FlexiViewLayout layout)
		{
			// Lets the child place its views in the host window through the host's own
			// AddViewToForm.
			AddViewToForm(view, layout);
		}
	}


	public class F1WorkOrderForm : HostForm
	{
		public F1WorkOrderForm()
		{
			// Works with F1BookableResourceBooking, whose ParentLookup points back to the work
			// order.
			m_embeddedEntity = "bookableresourcebooking";
		}
	}


	public class F1BookableResourceBooking : EmbeddedForm
	{
		public F1BookableResourceBooking()
		{
			// Name of the lookup that TryOpenParentForm and LoadForm use to find the parent
			// record.
			ParentLookup = "msdyn_workorder";
		}
	}
}
