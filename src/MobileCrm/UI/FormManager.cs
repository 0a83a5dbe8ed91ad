/*
 * Opens, reuses, caches and closes the edit and detail forms of records. ShowEntityForm brings a
 * running form of the same record to front; failing that, it tries a named form, then an owned
 * form to reuse, then a hidden cached form, and finally a new one from ControllerFactory. Shown
 * forms are kept in m_running and hidden reusable ones in m_formCache, and both lists are trimmed
 * by closing or disposing the entry with the lowest ZIndex. Every form shown gets an owner id from
 * MakeOwnerId and the next ZIndex. Editor_Closed, hooked to FormClosed at registration, removes
 * closed forms from m_running.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using System.Collections;
using System.Linq;

using Renvaren.Controls.CommonControls;
using Renvaren.Controls.AdvancedList;
using Renvaren.Controls.OutlookControls;
using Renvaren.Data;
using Renvaren.Data.SQLite;
using Renvaren.UI;

using X_Slot = System.Object;

namespace MobileCrm.UI
{
	public class FormManager
	{
		public static FormManager Instance
		{
			get
			{
				// Created on first access, without any locking.
				if (InstanceField == null)
					InstanceField = new FormManager();

				return InstanceField;
			}
		}
		private static FormManager InstanceField;

		/// <summary>
		/// Returns the application's main form, used when a form is shown without a parent.
		/// </summary>
		public static Func<IForm> GetApplicationFormDelegate { get; set; }

		/// <summary>
		/// Lets the application complete the options of a new record's form before it opens
		/// (entity name, form, relationship, options, new entity, continuation with the options).
		/// </summary>
		public static Action<string, IForm, Relationship, Dictionary<string, object>, DynamicEntity, Action<Dictionary<string, object>>> UpdateNewEntityDialogOptionsAsyncDelegate { get; set; }

		public static Action<IReference, object, Relationship> ShowQuestionnaireFormDelegate { get; set; }

		public static Action<IReference, object, Relationship> ShowGuideFormDelegate { get; set; }

		/// <summary>
		/// Opens the form of a new record (of the given instance when newEntity is set) once the
		/// options are completed by UpdateNewEntityDialogOptionsAsyncDelegate, then calls continueWith.
		/// </summary>
		public void ShowNewDialogAsync(string entityName, IForm form = null, Relationship relationship = null, Dictionary<string, object> options = null, IForm owner = null, DynamicEntity newEntity = null, Action<BaseEntityForm> continueWith = null)
		{
			// With newEntity set, that instance opens as an edit form; otherwise a new record of
			// entityName opens, and the owner falls back to form.
			Action<Dictionary<string, object>> show = opts =>
			{
				var f = newEntity != null
					? ShowEditDialog(newEntity, relationship, opts, owner ?? form)
					: ShowNewDialog(entityName, relationship, opts, owner ?? form);
				if (continueWith != null)
					continueWith(f);
			};
			// Reading the delegate once keeps the null check and the call on the same value;
			// without it, the options are used as given and the form opens at once.
			var update = UpdateNewEntityDialogOptionsAsyncDelegate;
			if (update != null)
				update(entityName, form, relationship, options, newEntity, show);
			else
				show(options);
		}

		/// <summary>
		/// While set, CanCloseAll is false and CloseForm refuses to close unless forced.
		/// </summary>
		public bool IsLocked { get; set; }

		public BaseEntityForm ShowEditDialog(IReference entity)
		{
			return ShowEditDialog(entity, null);
		}

		public BaseEntityForm ShowEditDialog(IReference entity, IForm owner)
		{
			return ShowEntityForm(entity, null, null, null, owner, false);
		}

		public BaseEntityForm ShowEditDialog(IReference entity, Relationship relationship = null, Dictionary<string, object> options = null, object owner = null)
		{
			return ShowEntityForm(entity, relationship, options, null, owner, false);
		}

		/// <summary>
		/// Checks only edit forms, in registration order, and calls Equals on entity, so entity
		/// must not be null.
		/// </summary>
		public BaseEntityForm FindEditDialog(IReference entity)
		{
			foreach (var editor in m_running)
			{
				if (editor.IsDetailForm) continue;

				var instance = editor.EntityInstance;
				if (instance != null && entity.Equals(instance))
					return editor;
			}
		    return null;
		}

		/// <summary>
		/// Wide-modal forms are never reused by ReuseOwnedForm or closed by CloseOwnedForm.
		/// </summary>
		static bool IsStandalone(BaseEntityForm form)
		{
			return form.Form != null && form.Form.IsWideModal;
		}

		/// <summary>
		/// Returns a running form of the same entity and kind, opened by the same owner, that can
		/// close, is not wide-modal and is a default form; it is cleared before reuse, and a null
		/// owner yields null.
		/// </summary>
		static BaseEntityForm ReuseOwnedForm(IList<BaseEntityForm> running, string entityName, object owner, bool isDetailForm)
		{
			if (owner != null)
			{
				int ownerId = MakeOwnerId(owner);
				var form = running.FirstOrDefault(f =>
					f.EntityName == entityName
					&& f.IsDetailForm == isDetailForm
					&& f.Owner == ownerId
				    && f.CanClose()
				    && !IsStandalone(f)
				    && f.IsDefaultForm);    // otherwise we close opened form

				if (form != null)
				{
					form.ClearForm();
					return form;
				}
			}

			return null;
		}

		public void CloseOwnedForms(IForm owner)
		{
			CloseOwnedForm(m_running, owner, null);
		}

		/// <summary>
		/// Closes at most one form: the first visible, closable, non-wide-modal form of that owner
		/// other than except.
		/// </summary>
		void CloseOwnedForm(IList<BaseEntityForm> running, object owner, BaseEntityForm except)
		{
			if (owner != null)
			{
				int ownerId = MakeOwnerId(owner);

				BaseEntityForm form = null;
				foreach (var editor in running)
				{
					if (editor != except && editor.Owner == ownerId
						&& editor.Visible
						&& editor.CanClose() && !IsStandalone(editor)
						)
					{
						form = editor;
						break;
					}
				}

				if (form != null)
				{
					ClearAndCloseForm(form);
				}
			}
		}

		private void ClearAndCloseForm(BaseEntityForm form)
		{
			// Unhooking and removing the form before Close means the FormClosed event raised by
			// Close no longer reaches Editor_Closed.
			Editor_Closed(form.Form, null);
			form.ClearForm();
			form.Form.Close();
		}

		/// <summary>
		/// A form opened by an owner first closes another form of that owner, so an owner normally
		/// shows one form at a time.
		/// </summary>
		public void RegisterRunningEditor(BaseEntityForm form, object owner = null)
		{
			CloseOwnedForm(m_running, owner, form);

			if (!m_running.Contains(form))
			{
				// With 5 running forms, the closable one with the lowest ZIndex is closed before
				// adding, keeping the count at 5; if none can close, the list grows.
				EnsureMaxRunning(m_running, 5);

				form.Form.FormClosed += Editor_Closed;
				m_running.Add(form);
			}
		}

		/// <summary>
		/// Size at which ShrinkCache starts disposing hidden cached forms.
		/// </summary>
		private static int MaxCachedEditors = 6;

		/// <summary>
		/// Returns the first match even when it is visible; GetEntityForm checks Visible itself.
		/// </summary>
		public bool TryGetCachedForm(string entityName, bool isDetailForm, out BaseEntityForm editor)
		{
			editor = null;
			foreach (var cachedForm in m_formCache)
			{
				if (cachedForm.EntityName == entityName && cachedForm.IsDetailForm == isDetailForm)
				{
					editor = cachedForm;
					return true;
				}
			}
			return false;
		}

		private BaseEntityForm GetEntityForm(string entityName, object owner, bool isDetailForm)
		{
			var form = ReuseOwnedForm(m_running, entityName, owner, isDetailForm);

			if (form == null)
			{
				// A visible cached match is in use, so a new form is built; standAlone is then
				// true, and that form is disposed on close and kept out of the cache, which keeps
				// at most one cached form per entity and kind.
				if (!TryGetCachedForm(entityName, isDetailForm, out form) || form.Visible)
				{
					// Shrinking first keeps the cache at MaxCachedEditors when one of its forms is
					// hidden.
					ShrinkCache(m_formCache);

					bool standAlone = form != null;
					form = ControllerFactory.Instance.CreateEntityForm(entityName, isDetailForm);
					if (form != null)
					{
						form.DisposeOnClose = standAlone;
						if (!standAlone)
							m_formCache.Add(form);
					}
					else if (!isDetailForm)
						throw new InvalidOperationException("No editor for entity " + entityName);
				}
			}

			if (form != null)
			{
				// Logs, for example, "Detail.account" with "FlexiForm" or "ClassicForm".
				var feature = form.IsDetailForm ? "Detail" : "Edit";
				MobileCrm.Data.Logging.Usage.UsageLogger.LogUiNavigation(string.Join(".", feature, entityName), form.IsFlexiForm ? "FlexiForm" : "ClassicForm", entityName);
			}

			return form;
		}

		void EnsureMaxRunning(List<BaseEntityForm> forms, int max)
		{
			if (forms.Count >= max)
			{
				BaseEntityForm oldest = null;
				foreach (var item in forms)
				{
					if (item.CanClose())
					{
						if (oldest == null || item.ZIndex < oldest.ZIndex)
						{
							oldest = item;
						}
					}
				}
				if (oldest != null)
				{
					ClearAndCloseForm(oldest);
				}
			}
		}

		/// <summary>
		/// Once the list reaches MaxCachedEditors, removes and disposes the hidden form with the
		/// lowest ZIndex; visible forms are never evicted, so the list can stay above the limit.
		/// </summary>
		static void ShrinkCache(List<BaseEntityForm> list)
		{
			if (list.Count >= MaxCachedEditors)
			{
				BaseEntityForm oldest = null;
				foreach (var item in list)
				{
					if (!item.Visible)
					{
						if (oldest == null || item.ZIndex < oldest.ZIndex)
						{
							oldest = item;
						}
					}
				}
				if (oldest != null)
				{
					list.Remove(oldest);
					oldest.Dispose();
				}
			}
		}

		void Editor_Closed(object sender, EventArgs e)
		{
			var form = (IForm)sender;
			form.FormClosed -= Editor_Closed;

			// Also drops entries whose Form is already null.
			m_running.RemoveAll(f => f.Form == null || f.Form == form);
		}

		public BaseEntityForm ShowNewDialog(string entityName, Relationship relationship)
		{
			return ShowNewDialog(entityName, relationship, null, null);
		}

		public BaseEntityForm ShowNewDialog(string entityName, Relationship relationship, Dictionary<string, object> options, IForm owner = null)
		{
			return ShowEntityForm(null, relationship, options, entityName, owner, false);
		}

		public void ShowDetailDialog(IReference entity)
		{
			ShowDetailDialog(entity, null, null);
		}

		public void ShowDetailDialog(IReference entity, IForm owner)
		{
			ShowDetailDialog(entity, null, owner);
		}

		public bool TryShowDetailDialog(IReference entity, IForm owner = null)
		{
			if (ControllerFactory.Instance.HasDetail(entity.EntityName))
			{
				ShowDetailDialog(entity, owner);
				return true;
			}
			return false;
		}

		public BaseEntityForm ShowDetailDialog(IReference entity, Relationship relationship, IForm owner)
		{
			return ShowEntityForm(entity, relationship, null, null, owner, true);
		}

		private BaseEntityForm ShowEntityForm(IReference entity, Relationship relationship, Dictionary<string,object> options, string entityName, object owner, bool isDetailForm)
		{
			// Either an existing record or the name of a new record's entity is required.
			if (entity == null && string.IsNullOrEmpty(entityName))
				throw new ArgumentException("Parameters 'entity' and 'entityName' cannot be null at the same time!");

			BaseEntityForm form = null;

			//firstly see if some of the running editors can be reopened (== entity is being edited)
			if (entity != null)
			{
				foreach (var editor in m_running)
				{
					// A running form matches when it shows the same record and is an edit form, or
					// a detail form was asked for; the loop stops at an edit form, so it wins over
					// a detail form of the same record.
					if (entity.Equals(editor.EntityInstance) && (!editor.IsDetailForm || isDetailForm))
						//when we want to open an appointment editor and there is appointment detail open, we do not want to activate the detail form
						if (!(entity.EntityName == "appointment" && editor.IsDetailForm))
						{
							form = editor;
							if (!form.IsDetailForm) break;
							//if loaded form is detail replace it with edit if any edit form for this entity type is loaded 
						}
				}

				// A given record's entity name replaces the entityName argument.
				entityName = entity.EntityName;
			}

			if (form != null)
			{
				//now found, just show it
				form.BringToFront(options);
			}
			else
			{
				// A form name comes from the record's "FormName" value or the "@@FormName" option;
				// such a form is not a default form, is disposed on close and is never cached, so
				// ReuseOwnedForm never picks it.
				object formName = null;
				var dynamicEntity = entity as DynamicEntity;
				if (dynamicEntity != null)
				{
					formName = dynamicEntity.TryGetValue<object>("FormName");
				}
				if (formName == null && options != null)
				{
					options.TryGetValue("@@FormName", out formName);
				}
				if (formName != null)
				{
					form = ControllerFactory.Instance.CreateEntityForm(entityName, null, false, (string)formName);
					if (form != null) {
						form.Form.Animate = false;
						form.IsDefaultForm = false;
						form.DisposeOnClose = true;
					}
				}

				//not running, shuffle any forms from cache or create new one if none in cache
				if (form == null)
					form = GetEntityForm(entityName, owner, isDetailForm);

				if (form == null && isDetailForm)
				{
					form = GetEntityForm(entityName, owner, false); //fallback to edit form when no detail
				}

				if (form != null)
				{
					// "@@NoAnimate" turns animation off, and it is turned back on only after a
					// successful show.
					if (options != null && options.ContainsKey("@@NoAnimate"))
						form.Form.Animate = false;
					//now we have form, let him do all the work, ie. lookup data and show himself
					if (form.ShowEditDialog(entity, relationship, options))
					{
						RegisterRunningEditor(form, owner);
						form.Form.Animate = true;
					}
				}
			}

			if (form != null)
			{
				//set owner and counter
				form.Owner = MakeOwnerId(owner);
				// Each show takes the next number, so a form brought to front becomes the newest
				// for FindTopForm and the last one chosen for eviction.
				form.ZIndex = m_zIndex++;
			}

			return form;
		}

		/// <summary>
		/// Highest ZIndex among running forms, or null when none runs.
		/// </summary>
		public BaseEntityForm FindTopForm()
		{
			BaseEntityForm top = null;
			foreach (var form in m_running)
			{
				if (top == null || top.ZIndex < form.ZIndex)
					top = form;
			}
			return top;
		}

		public bool TryPasteFileInOpenForm(string fileName)
		{
			foreach (var form in m_running)
			{
				var entity = form.EntityInstance;
				var docView = form.GetView("Attachment") as IDocumentView;
				// Matches the first running form whose record has binary content and whose
				// attachment view shows the same file; returning true means the prompt was shown,
				// while clearing and importing run only after the user answers.
				if (entity != null && entity.Meta.EntityHasBinaryContent() && docView != null && docView.FileName == fileName)
				{
					form.Form.MessageBox(y => 
					{
						docView.ExecuteAction(DocumentAction.Clear);
						docView.ExecuteAction(DocumentAction.Import);
					}, "Alert.ImportBack", "Cmd.Cancel", "Cmd.Import");
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Null gives 0, an int is used as is, any other object gives its hash code, so owners are
		/// compared by this number.
		/// </summary>
		static int MakeOwnerId(Object owner)
		{
			if (owner == null)
				return 0;
			if (owner is int)
				return (int)owner;
			return owner.GetHashCode();
		}

        /// <summary>
        /// Disposes the last running form on each pass and repeats while a pass shrinks the list;
        /// returns true only once the list is empty.
        /// </summary>
        bool CloseForms()
		{
			int count;
			do
			{
				count = m_running.Count;
				if (count > 0)
				{
					var last = m_running[count - 1];
					var form = last.Form;
					if (form != null)
						Editor_Closed(form, EventArgs.Empty);
					else
						m_running.RemoveAt(count - 1);
					last.Dispose();
				}
			}
			while (count > m_running.Count);

			return m_running.Count == 0;
		}

		public bool CloseAll(bool force)
		{
			// Without force, this refuses when CanCloseAll is false.
			if (!force && !CanCloseAll)
				return false;

			// Visible cached forms are not disposed here, but the cache is cleared either way.
			foreach (var form in m_formCache)
				if (!form.Visible)
					form.Dispose();

			m_formCache.Clear();

			if (m_running.Count == 0)
				return true;

			// Running forms are marked to dispose on close before CloseForms tears them down.
			m_running.ForEach(f => { f.DisposeOnClose = true; });

			return CloseForms();
		}

		public bool CanCloseAll
		{
			get
			{
				// Forms in m_iframeRunning must also be able to close.
				if (!IsLocked 
					&& m_running.All(f => f.CanClose())
					&& m_iframeRunning.All(f => f.CanClose()))
					return true;
				return false;
			}
		}

		public void OnApplicationEvent(ApplicationEvent applicationEvent)
		{
			foreach (var form in m_running)
				form.OnApplicationEvent(applicationEvent);
		}

		public bool CloseForm(bool force, BaseEntityForm form)
		{
			if (!force && IsLocked)
				return false;

			if (!force && !m_running.All(f => f.CanClose()))
				return false;

			// Only a cached form is closed here: it leaves m_running, its IForm is disposed, and
			// it is removed from the cache; the result is true when the form is not in m_running.
			foreach (var formToDispose in m_formCache.Where(fc => fc == form))
			{
				Editor_Closed(formToDispose.Form, EventArgs.Empty);
				formToDispose.Form.Dispose();
			}

			m_formCache.Remove(form);

			return !m_running.Contains(form);

		}

		#region Members

		/// <summary>
		/// Next ZIndex to hand out.
		/// </summary>
		int m_zIndex = 1;
		/// <summary>
		/// Shown forms, in registration order.
		/// </summary>
		List<BaseEntityForm> m_running = new List<BaseEntityForm>();
        
		public List<IFrameForm> m_iframeRunning = new List<IFrameForm>();

		List<BaseEntityForm> m_formCache = new List<BaseEntityForm>();
		#endregion
	}
}
