using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI
{
	/// <summary>
    /// A base form supports dynamic configuration of entity details
	/// </summary>
    public class DynamicEntityDetailForm<TEntity> : BaseEntityForm<TEntity>
        where TEntity : DynamicEntity
    {
        /// <summary>
        /// The list providing the detail view items.
        /// </summary>
        ContactDetailList m_list;

        /// <summary>
        /// Overridden. Called during first open of the form
        /// </summary>
        protected override void Initialize()
        {
            using (StreamReader reader = Configuration.Instance.OpenUIConfig(this.GetType(), this.ConfigPath))
            {
                // Only format versions 1 and 2 are accepted; any other value stops initialization
                // with an exception.
                int version = ViewParser.TryParseVersion(reader.ReadLine());
                if (version != 1 && version != 2)
                {
                    throw new InvalidOperationException("Invalid DynamicEntityDetailForm file format");
                }
                // The title and entity name lines are skipped so that the reader is positioned at
                // the item definitions; the entity name comes from EntityName, not from the file.
                reader.ReadLine(); // read title of config file (for developer by hand modifications)
                reader.ReadLine(); // read entity name
                Initialize(EntityName, reader, version);
            }
        }

        /// <summary>
        /// provided for subclasses to initialize custom form
        /// </summary>
        /// <param name="entityName">entity name</param>
        /// <param name="reader">file containing form definition</param>
        /// <param name="version">version of configuration file</param>
        protected void Initialize(string entityName, StreamReader reader, int version)
        {
            m_list = new ContactDetailList();
            m_list.AssociateEntityForm(this);
            // Create view and associate with it
            var view = m_list.CreateView(Form, "General", Localization.Get("DetailView", "General"));
            this.AddViewToForm(view, new FlexiViewLayout(view, true));

            // create edit command
            if (ControllerFactory.Instance.HasEditor(this.EntityName))
            {
                PrimaryCommand = Command.Create(this, "Edit", _ => FormManager.Instance.ShowEditDialog(Entity, Relationship));
            }
            // fill view with items
            string line;
            List<string> items = new List<string>(10);
            List<int> groups = new List<int>(5);
            while ((line = reader.ReadLine()) != null)
            {
                // A line not consumed by ParseConfigurationLines is treated as a group header, and
                // the next line holds its ';'-separated item names.
                if (!ParseConfigurationLines(entityName, line, reader, version))
                {
                    // If the file ends right after a header, ReadLine returns null and the
                    // following lines fail.
                    line = reader.ReadLine();
                    if (version == 1)
                    {
                        // Version 1 files hold item names in any case, so they are lowercased to
                        // match.
                        line = line.ToLowerInvariant();
                    }
                    string[] l = line.Split(';');
                    // An empty item line still adds a group of size 0, so the groups stay aligned
                    // with the headers; for example "a;b" adds two items and a group of 2.
                    if (l.Length == 1 && string.IsNullOrEmpty(l[0]))
                    {
                        groups.Add(0);
                    }
                    else
                    {
                        items.AddRange(l);
                        groups.Add(l.Length);
                    }
                }
            }
            // items and groups are parallel: the group sizes add up to items.Count, and m_list
            // reads items in that order.
            m_list.Initialize(Form, items, groups);
        }

        /// <summary>
        /// Overridden. Called every time the form gets visible
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            LoadContactDetails();

            // The list is loaded with the current entity and relationship before the base load.
            base.Load(options);
        }

        /// <summary>
        /// Overridden. Notifies of application asynchronous event
        /// </summary>
        public override void OnApplicationEvent(ApplicationEvent e)
        {
            base.OnApplicationEvent(e);

            if (e.Kind == ApplicationEventKind.EntityModified)
            {
                OnEntityModified(this, (EntityModifiedEventArgs)e.Arguments);
            }
        }

        /// <summary>
        /// An entity reference was modified
        /// </summary>
        private void OnEntityModified(object sender, EntityModifiedEventArgs args)
        {
            IReference reference = args.Entity;
            // Only changes to the record shown here matter; other entities' events are ignored.
            if (Entity != null && Entity.Equals(reference))
            {
                if (args.Operation == EntityOperation.Deleted)
                {
                    // The close is marshalled to the UI thread because application events can
                    // arrive on another thread.
                    this.Form.InvokeOnUIThread(f => ((IForm)f).Close(), Form);
                }
                else
                {
                    // The form is cleared before reloading so that the list drops its old entity
                    // and relationship first.
                    Clear();
                    this.LoadForm(reference, null, null);
                }
            }
        }

		/// <summary>
		/// Not supported. Defined as abstract in <see cref="BaseEntityForm&lt;TEntity&gt;"/>.
		/// </summary>
		protected override void RaiseEntityEditEvent(DynamicEntity entity, bool started)
		{
		}

        /// <summary>
        /// Updates form caption based on the associated entity, overridden from <see cref="BaseEntityForm&lt;TEntity&gt;"/>
        /// </summary>
        protected override void OnUpdateCaption()
        {
            Form.Caption = Entity.PrimaryName;
        }

        /// <summary>
        /// Sets an associated entity and relationship to the detail form.
        /// </summary>
        private void LoadContactDetails()
        {
            m_list.Relationship = this.Relationship;
            m_list.Entity = this.Entity;
        }

        /// <summary>
        /// Overridden. Clears the form
        /// </summary>
        protected override void Clear()
        {
            // The base is cleared first, then the list is detached from the entity and the
            // relationship.
            base.Clear();
            m_list.Entity = null;
            m_list.Relationship = null;
        }
    }
}
