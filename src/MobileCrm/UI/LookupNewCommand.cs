/*
 * Offers a "New" action on a lookup dialog, so the user can create a record of one of the lookup's
 * entity types and have it written back to the property the lookup edits. Create returns null
 * unless two things hold: the lookup's relationship names a source property that exists on a
 * DynamicEntity target, and at least one entity type is both creatable and has an editor.
 * Executing the command picks a type, asking the user when there are several. It then closes the
 * lookup form and opens a new-entity dialog. When that dialog is cleared, the entity is stored as
 * a reference, either appended to a list value or assigned to the property.
 */
namespace MobileCrm.UI
{
	using Data;
	using Renvaren.UI;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using MobileCrm.Data.Logging.Usage;
	using MobileCrm.UI.Logging.Usage;

	public class LookupNewCommand : IMultiCommand
	{
		IForm m_form;

		DynamicEntity m_lookupTarget;
		string m_lookupName;

		List<string> m_entities;


		// Return newCommand for the specified target lookup property
		public static LookupNewCommand Create(LookupController lookupController, IForm form)
		{
			var lookupName = (string)null;
			DynamicEntity lookupTarget = null;

			var rel = lookupController.LookupSource;
			if (rel != null)
			{
				lookupName = rel.SourceProperty;
				if (!string.IsNullOrEmpty(lookupName))
				{
					lookupTarget = rel.Target as DynamicEntity;

					int iItem;
					// If the target lacks the named property, the target is dropped and no command
					// is offered.
					if (lookupTarget != null && !lookupTarget.TryGetPropertyIndex(rel.SourceProperty, out iItem))
						lookupTarget = null;
				}
			}

			if (lookupTarget == null)
				return null;

			List<string> newEntities = new List<string>();

			foreach (var entity in lookupController.EntityFilter.Values)
			{
				var entityName = (string)entity.Value;

				// If create is not registered fallback to inline editor
				if (Metadata.CanCreateEntity(entityName) && ControllerFactory.Instance.HasEditor(entityName))
				{
					newEntities.Add(entityName);
				}
			}

			if (newEntities.Count > 0)
				return new LookupNewCommand
				{
					m_entities = newEntities,
					m_form = form,

					m_lookupName = lookupName,
					m_lookupTarget = lookupTarget
				};

			return null;
		}

		void CreateEntity(string entityName)
		{
			// Leave lookup dialog
			this.m_form.Close();


			// Open new form and add relationship
			var rel = new Relationship("@virtual")
			{
				Target = this.m_lookupTarget
			};
			// When no dialog is returned, no handler is attached and nothing is written back.
			var dlg = FormManager.Instance.ShowNewDialog(entityName, rel);
			if (dlg != null)
				dlg.Cleared += OnNewEntityDialogClosed;
		}

		void OnNewEntityDialogClosed(object sender, EventArgs e)
		{
			// Store result of new entity dialog to lookup
			BaseEntityForm dlg = (BaseEntityForm)sender;
			// Unsubscribing here means one dialog writes its result back once at most.
			dlg.Cleared -= OnNewEntityDialogClosed;

			object lookupValue;
			DynamicEntity entity = dlg.EntityInstance;
			// Nothing is stored when the dialog has no entity, the entity is not loaded, or the
			// target has no value for the lookup property.
			if (entity != null && entity.IsLoaded && m_lookupTarget.TryGetValue(m_lookupName, out lookupValue))
			{
				var reference = new Reference(entity.Id, entity.EntityName, entity.PrimaryName, false);

				// For MultipleReferenceList just add value
				if (lookupValue is IList<IReference> )
				{
					((IList<IReference>)lookupValue).Add(reference);
				}
				else
				{
					// Assign final value to partylist
					m_lookupTarget.TrySetValue(m_lookupName, reference);
				}
			}
		}

		private void ExecuteNewCommand(int? selection)
		{
			// With a null selection and types [account, contact], a message box lists both labels
			// and creates whichever index is chosen; that path skips usage logging. With one type,
			// index 0 is used, and with none nothing happens.
			if (!selection.HasValue)
			{
				if (m_entities.Count > 1)
				{
					m_form.MessageBox((x) => CreateEntity(m_entities[x]), Localization.Get("Cmd.New"), false, Localization.Get("Cmd.Cancel"), this.Labels);
				}
				else if (m_entities.Count == 1)
				{
					selection = 0;
				}
			}

			if (selection.HasValue)
			{
				var selectedEntity = m_entities[selection.Value];
				UsageLogger.LogUiCommand(Name, UsageLoggerHelper.GetSourceName(m_form), selectedEntity);

				this.CreateEntity(m_entities[selection.Value]);
			}
		}

		public bool CanExecute()
		{
			return m_entities.Count > 0;
		}

		public string[] Labels
		{
			get
			{
				return m_entities.Select( (e) => Localization.Get(e) ).ToArray();
			}
		}

		string IMultiCommand.DefaultText { get { return Localization.Get("Cmd.Cancel"); } }
		int? IMultiCommand.Selection { get; set; }
		/// <summary>
		/// Execute reads the Selection stored through IMultiCommand; null means no choice was made
		/// yet.
		/// </summary>
		void ICommand.Execute()
		{
			var selection = ((IMultiCommand)this).Selection;
			this.ExecuteNewCommand(selection);
		}
		string ICommand.Label { get { return Localization.Get("Cmd", Name); } }

		public string Name { get { return "New"; } }
	}
}
