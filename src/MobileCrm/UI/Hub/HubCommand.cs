/*
 * Hub "New" command that lets the user create a record of one of several entity types, each linked
 * to the current form through the given relationship. The constructor stores the localized names
 * once, sorted by label. Every query re-filters that list by create permission and editor
 * availability. When executed, the command either uses a selection the UI has already made or
 * works out what to do from the filtered list: it shows a choice box for several types, goes
 * straight to creation for one, and shows a message for none.
 */
namespace MobileCrm.UI.Hub
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using MobileCrm.Data;
	using MobileCrm.Data.Logging.Usage;
	using Renvaren.UI;

  
  /// <summary> Represents command for opening new entity dialog.
  /// <seealso cref="Renvaren.UI.ICommand" /> </summary>
  public class HubCommand: IMultiCommand
  {
      private IForm m_form;
      private List<KeyValuePair<string, object>> m_entities;
      private MobileCrm.Data.Relationship m_relationship;

      public HubCommand(List<string> entities, IForm form, MobileCrm.Data.Relationship relationship)
      {
          m_form = form;
          // Key is the localized label shown to the user; Value is the entity name used for
          // metadata lookup and creation.
          m_entities = entities.Select(e => new KeyValuePair<string, object>(Localization.Get(e), e)).ToList();
          // Sorting by label, culture-aware and case-insensitive, puts the choice box and Labels
          // in alphabetical order. Indexes from either one line up with this order after
          // filtering.
          m_entities.Sort((KeyValuePair<string, object> a, KeyValuePair<string, object> b) => string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));
          m_relationship = relationship;
      }

      private void CreateEntity(string entityName)
      {
          FormManager.Instance.ShowNewDialog(entityName, m_relationship, null, m_form);
      }

      private List<KeyValuePair<string, object>> GetEntities()
      {
          // The filter runs again on each call, so its result follows the current metadata. The
          // positions in Selection and in the choice box refer to this filtered list, not to
          // m_entities.
          return m_entities.Where(kv => CanCreateEntity((string)kv.Value)).ToList();
      }

      private static bool CanCreateEntity(string entityName)
      {
          MetaEntity e;
          // A type counts only if it exists in metadata, allows creation, and has a registered
          // editor; failing any one hides it.
          return Metadata.Entities.TryGetValue(entityName, out e) && e.CanCreate() && ControllerFactory.Instance.HasEditor(entityName);
      }

      private void ExecuteNewCommand(int? selection)
      {
          List<KeyValuePair<string, object>> names = this.GetEntities();

          if (selection == null)
          {
              string[] labels = names.Select(kv => kv.Key).ToArray();
              if (labels.Length > 1)
              {
                  // The callback gets the index the user picked in labels, which matches names
                  // because both come from the same filtered list.
                  m_form.MessageBox(x => { CreateEntity((string)names[x].Value); }, Localization.Get("Cmd.New"), false, Localization.Get("Cmd.Cancel"), labels);
              }
              else if (labels.Length == 1)
              {
                  // With exactly one allowed type, no prompt is shown; the block below creates it
                  // at once.
                  selection = 0;
              }
              else
              {
                  m_form.SayText("No permission to Create a Record");
              }
          }

          if (selection != null)
          {
              // Example: filtered names ["Account", "Contact"] with Selection = 1 creates a
              // Contact.
              string entityName = (string)names[(int)selection].Value;
              UsageLogger.LogUiCommand(this.Name, "EntityHub", entityName);
              CreateEntity(entityName);
          }
      }

      #region ICommand interface
      
      public bool CanExecute()
      {
          return GetEntities().Count > 0;
      }

      public string[] Labels
      {
          get
          {
              var entities = GetEntities();
              // Returns null when zero or one type is allowed, so the command needs no submenu;
              // with two or more it returns the sorted labels.
              return entities.Count > 1 ? entities.Select(kv => kv.Key).ToArray() : null;
          }
      }

      string IMultiCommand.DefaultText
      {
          get
          {
              return Localization.Get("Cmd.Cancel");
          }
      }

      int? IMultiCommand.Selection
      {
          get;
          set;
      }

      void ICommand.Execute()
      {
          // The UI may set Selection from a Labels entry before calling Execute; null means no
          // choice has been made yet.
          int? selection = ((IMultiCommand)this).Selection;
          ExecuteNewCommand(selection);
      }

      string ICommand.Label
      {
          get
          {
              return Localization.Get("Cmd", "New");
          }
      }

      #endregion ICommand interface

      public string Name
      {
          get
          {
              return "New";
          }
      }
  }
}
