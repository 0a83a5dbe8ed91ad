#region Using Directives

using System;

using System.Collections.Generic;
using System.Linq;

using Renvaren.UI;

using MobileCrm.Data;

#endregion

namespace MobileCrm.UI
{
	/// <summary>
	/// Represents a lookup item on <see cref="IDetailView"/>.
	/// The lookup item can have more than one target.
	/// Client responsible for creating <see cref="IDetailView"/>, <see cref="IDetailItemValue"/> and providing proper value through DataSource property of the view 
	/// To correctly handle this object, adds this item to the targeted view with AddItemLink method
	/// </summary>
	public class ItemReferenceLink : Renvaren.UI.IDetailViewItemDelegate2
    {
        private bool m_isDialogOnly;
        private string m_views;
        private string m_inlineViews;
        private string[] m_targets;
        private InlineLookupController m_inlineHandler;
        private bool m_isRequired;
        /// <summary>
        /// Creates a new instance targeted to be placed on the specified view
        /// </summary>
        /// <param name="view">A view who reference to data source.</param>
        /// <param name="item"><see cref="IDetailItemLink"/> associated with the view</param>
        /// <param name="isRequired">Tells if binded data is required or not</param>
        /// <param name="targets">Array of targets, that repesents possible link values without value argument, must be None better put no target</param>
        public ItemReferenceLink(IDetailView view, IDetailItemLink item, bool isRequired, string[] targets, bool isDialogOnly = false)
        {
            m_view = view;
            m_item = item;
            m_isDialogOnly = isDialogOnly;
            // The Targets setter, not the field, is used so that an inline controller is created
            // when targets are present; m_isDialogOnly is still false here, so the handler is
            // created whenever targets exist and the item is an inline link.
            this.Targets = targets; // call setter to initialize inline controller as needed
            m_isRequired = isRequired;
			this.AllowLinkClick = true;
        }

        ///////////////////////////////////////////////////////////////////////
        #region Public

        /// <summary>
        /// Setups allowed views from given configuration.
        /// </summary>
        /// <param name="configuration"><see cref="IDetailViewItemConfiguration"/> from which the <see cref="Views"/> property is set</param>
        public void SetupAllowedViews(string configuration)
        {
            string dialogViews, inlineViews;
            // m_isDialogOnly is set here before InitializeAllowedViews runs, because that method
            // decides from it whether the inline handler is kept, dropped or created.
            BaseEntityList.ParseLookupAllowedViews(configuration, out dialogViews, out inlineViews, out m_isDialogOnly);
            InitializeAllowedViews(dialogViews, inlineViews);
        }

        /// <summary>
        /// Supposed to use when one prepares new data and wants to restore initial configuration.
        /// </summary>
        public void RestoreAllowedViews()
        {
            InitializeAllowedViews(this.InitialViews, this.InitialInlineViews);
        }

        private void InitializeAllowedViews(string dialogViews, string inlineViews)
        {
            // The first non-null assignment to Views and InlineViews also fixes InitialViews and
            // InitialInlineViews, so the first call to this method defines what
            // RestoreAllowedViews returns to.
            this.Views = dialogViews;
            this.InlineViews = inlineViews;
            if (m_inlineHandler != null)
            {
                // Switching to dialog-only unregisters and drops the inline handler; a later call
                // that is not dialog-only creates a fresh one.
                if (m_isDialogOnly)
                {
                    m_inlineHandler.Unregister();
                    m_inlineHandler = null;
                }
                else
                {
                    m_inlineHandler.ClearCachedController(); // cached controller uses initial views
                }
            }
            else if (!m_isDialogOnly)
            {
                CreateHandler();
            }
        }

        private void CreateHandler()
        {
            // An inline controller needs at least one target and an item that supports inline
            // links; otherwise m_inlineHandler stays null and lookups go through the dialog only.
            if (m_targets != null && m_targets.Length > 0 && m_item is IDetailItemInlineLink)
            {
                m_inlineHandler = new InlineLookupController(this);
            }
        }

        /// <summary>
        /// Tells if allowed views configuration contains only entity list views. It means that link actions are not available
        /// </summary>
        public bool IsDialogOnly
        {
            get { return m_isDialogOnly; }
        }

        /// <summary>
        /// Represents initial value of the <see cref="Views"/> property. 
        /// Used to setup item label value when the magnifier is clicked.
        /// </summary>
        public string InitialViews
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets/sets allowed view for to collect values on this item. It is a string of ';' separated entity names.
        /// </summary>
        public string Views
        {
            get { return m_views; }
            set
            {
                // Only the first assignment is recorded as the initial value, and null does not
                // count, so assigning null first leaves the initial value open for the next
                // assignment.
                if (InitialViews == null)
                {
                    InitialViews = value;
                }
                m_views = value;
            }
        }

        /// <summary>
        /// Represents initial value of the <see cref="InlineViews"/> property. 
        /// Used to setup item label value when the magnifier is clicked.
        /// </summary>
        public string InitialInlineViews
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets/sets allowed view for to collect values on this item when customizable inline lookup is used. It is a string of ';' separated entity names.
        /// </summary>
        public string InlineViews
        {
            get { return m_inlineViews; }
            set
            {
                // Same rule as Views: the first non-null value becomes InitialInlineViews and
                // later assignments never change it.
                if (InitialInlineViews == null)
                {
                    InitialInlineViews = value;
                }
                m_inlineViews = value;
            }
        }

        /// <summary>
        /// Intersect entity. The entity to use as N:N relationship (many-to-many)
        /// </summary>
        public string IntersectEntity
        {
            get;
            set;
        }

        /// <summary>
        /// Determines, that this lookup allows more than one value (is multiparty).
        /// </summary>
        public bool IsMultiParty
        {
            get;
            set;
        }

		/// <summary>
		/// Determines if clicking the item text opens the linked entity.
		/// </summary>
		public bool AllowLinkClick
		{
			get;
			set;
		}

		private void OnValueSelected(IReference value)
		{
			// A list-valued item is edited in place: it is cleared, and the single picked value is
			// added only when one was chosen, so picking nothing empties the list.
			IList<IReference> links = m_item.Value as IList<IReference>;
			if (links != null)
			{
				links.Clear();
				if (value != null)
				{
					links.Add(value);
				}
				OnLookupClosed(true);
			}
			else
			{
                IReference dataSource = m_view.DataSource as IReference;
                // The value is written back unless the picked reference equals the view's own data
                // source, so a record cannot be linked to itself through this path.
                if (dataSource == null || !object.Equals(dataSource, value))
                {
                    m_item.Value = value; // single value lookup dont care if new value is the same (it may change the MOB.Id)
                }
			}
		}
		protected static int GetItemCount(object value)
		{
			// A list counts all its entries, even ones with an empty Id; a single reference counts
			// only when its Id is not Guid.Empty. Anything else, including null, counts as 0.
			System.Collections.Generic.IList<IReference> refs = value as System.Collections.Generic.IList<IReference>;
			if (refs != null)
			{
				return refs.Count;
			}
			IReference @ref = value as IReference;
			if ((@ref != null) && (@ref.Id != Guid.Empty))
			{
				return 1;
			}
			return 0;
		}
       
        protected void ShowEntityDialog(object value, int index)
        {
            IReference reference = value as IReference;
            if (reference == null)
            {
                System.Collections.Generic.IList<IReference> refs = value as System.Collections.Generic.IList<IReference>;
                // An index outside the list leaves reference null, which falls through to the
                // lookup branch below instead of throwing.
                if ((refs != null) && (index >= 0 && index < refs.Count))
                {
                    reference = refs[index];
                }
            }

            EventHandler<ReferenceClickArgs> clickDel = Click;
            if (clickDel != null)
            {
                ReferenceClickArgs args = new ReferenceClickArgs(m_item, reference);
                clickDel(this, args);
                // A Click handler can set Cancel to stop both the detail dialog and the lookup.
                if (args.Cancel)
                {
                    return;
                }
            }

            // The detail is opened only for a saved reference of an enabled entity that has a
            // detail form; an empty Id, a disabled entity or no detail form opens the lookup
            // instead.
            if (reference != null && reference.Id != Guid.Empty && reference.IsEntityEnabled() && ControllerFactory.Instance.HasDetail(reference.EntityName))
            { // show entity detail
                if (this.SingleTargetInvocationOptions != null)
                {
                    FormManager.Instance.ShowEditDialog(reference, null, this.SingleTargetInvocationOptions);
                }
                else
                {
                    FormManager.Instance.ShowDetailDialog(reference);
                }
            }
            else
            { // show entity lookup
				if (m_item.IsEnabled)
				{
					Relationship rel = CreateRelationship();
					if (this.IsMultiParty)
					{
						// The multi lookup is started with no preselected values here, unlike
						// OnClick, which passes the current list.
						MultiLookupForm.ShowDialog(rel, m_item.Label, null, OnLookupClosed, Views, Targets);
					}
					else
					{
						LookupForm.SelectEntityDialog(rel, null, OnValueSelected, Views, !m_isRequired, Targets);
					}
				}
            }
        }

        /// <summary>
        /// Raised when the user clicks a referenced entity, before its dialog is shown. Can be cancelled.
        /// </summary>
        public event EventHandler<ReferenceClickArgs> Click;

        /// <summary>
        /// Implements the <see cref="IDetailViewItemDelegate.OnClick"/> interface.
        /// Called when the user clicks on this item. 
        /// When user clicks the text item, detail for the first link is displayed.
        /// In case of more than one link, MultiLookupEntityForm is displayed.
        /// When user clicks the value editor item, MultiLookupEntityForm dialog is displayed.
        /// </summary>
        /// <param name="value">Associated <see cref="IDetailItem.Value"/>.</param>
        /// <param name="textClick">Describes where user clicked</param>
        public virtual void OnClick(object value, bool textClick)
        {
            int count = GetItemCount(value);
            IList<IReference> valueRefs = value as IList<IReference>;

			// A text click on a filled item opens the linked record; an empty item, or one with
			// link clicks disabled, falls through to the picker below.
			if (textClick && AllowLinkClick && count > 0)
            {
                if (count == 1)
                {
                    ShowEntityDialog(value, 0);
                }
                else
                {
                    // With several links the user chooses one by primary name; the callback reads
                    // m_item.Value again when the choice is made, not the value captured at click
                    // time. Here count > 1 implies a list, so valueRefs is not null.
                    m_view.Form.MessageBox(
                        x => ShowEntityDialog(m_item.Value, x),
                        null, false, Localization.Get("Cmd.Cancel"), valueRefs.Select(e => e.PrimaryName).ToArray());
                }
				return;
			}

            // Both the item and the whole view must be enabled before a picker is shown.
            if (m_item.IsEnabled && m_view.IsEnabled)
            {
                Relationship rel = CreateRelationship();
                if (this.IsMultiParty)
                {
                    MultiLookupForm.ShowDialog(rel, m_item.Label, valueRefs, OnLookupClosed, Views, Targets);
                }
                else
                {
                    LookupForm.SelectEntityDialog(rel, null, OnValueSelected, Views, !m_isRequired, Targets);
                }
            }
        }

        /// <summary>
        /// Creates a new relationship instance to target data source of <see cref="View"/> property,
        /// which is defined on the moment as object returned by <see cref="IDetailView.DataSource"/> property.
        /// NOTE: not thread safe method
        /// </summary>
        /// <returns>If data source of the detail view is not an <see cref="IReference"/>, it returns null.</returns>
        public virtual Relationship CreateRelationship()
        {
            Relationship rel = null;
            if (this.CustomRelationship != null)
            {
                // A custom relationship gets the raw DataSource even when it is not an IReference.
                rel = this.CustomRelationship(m_view.DataSource); 
            }
            else
            {
                IReference source = m_view.DataSource as IReference;
                if (source != null)
                {
                    rel = new Relationship(Item.Name) { Target = source, IntersectEntity = IntersectEntity };
                }
            }
            return rel;
        }

        /// <summary>
        /// Controls relationship which is created and associated with this link.
        /// If setted, <see cref="CreateRelationship"/> method invokes <see cref="CustomRelationship"/> delegate with <see cref="IDetailView.DataSource"/> property of the associated view.
        /// </summary>
        public Func<object, Relationship> CustomRelationship { get; set; }

        #endregion // Public
        ///////////////////////////////////////////////////////////////////////

        #region Helper methods
        /// <summary>
        /// Called when the multi lookup dialog is closed or a value was selected into a multiparty link.
        /// </summary>
		private void OnLookupClosed(bool modified)
		{ }
     
        /// <summary>
        /// Implements <see cref="IDetailViewItemDelegate.FormatValue"/> interface.
        /// Called when the view needs to update item's text. Returns string representing 'value'. This function also can access DataSource.
        /// </summary>
        public string FormatValue(object value)
        {
            int count = GetItemCount(value);
            if (count == 0)
            {
                // An empty item shows a prompt only when it can be edited; a read-only empty item
                // shows an empty string.
                return m_item.IsEnabled && m_view.IsEnabled ? Localization.Get("Link.ClickToSelect") : ""; 
            }
            string text;

            if (CustomFormatValue != null)
            {
                // Slot 0 of CustomFormatValue is the text; GetImage asks for slot 1 and
                // GetTextColor for slot 2.
                text = (string)CustomFormatValue(value, 0);
            }
            else
            {
                text = value.ToString();
            }
            // Both a null and an empty formatted text are replaced with the localized unknown
            // label.
            if (string.IsNullOrEmpty(text))
            {
                text = Localization.Get("Link.Unknown");
            }
            return text;
        }

        /// <summary>
        /// Controls what value is actually displayed on the <see cref="IDetailItem"/>.
        /// Has argument int representing value, methods <see cref="GetImage(object)"/> and <see cref="IDetailViewItemDelegate.GetTextColor"/> pass 1 and 2.
        /// </summary>
        public Func<object, int, object> CustomFormatValue { get; set; }

        /// <summary>
        /// Gets/sets possible targets for this lookup item.
        /// </summary>
        public string[] Targets
        {
            get { return m_targets; }
            set 
            { 
                m_targets = value;
                // A handler is created only once, and never when the lookup is dialog-only;
                // changing the targets later does not rebuild an existing handler.
                if (!m_isDialogOnly && m_inlineHandler == null)
                {
                    CreateHandler();
                }
            }
        }

		/// <summary>
		/// Gets the associated detail item.
		/// </summary>
		public IDetailItemLink Item
		{
			get { return m_item; }
		}
		/// <summary>
		/// Gets the associated detail view.
		/// </summary>
		public IDetailView View
        {
			get { return m_view; }
        }

        /// <summary>
        /// Contains options passed on <see cref="FormManager.ShowEditDialog"/> method when just single relationship is available to edit.
        /// </summary>
        public Dictionary<string, object> SingleTargetInvocationOptions { get; set; }

        #endregion // Helper methods

        #region IDetailViewItemDelegate Members

        /// <summary>
        /// Gets the associated <see cref="IDetailItemLink"/>
        /// </summary>
        IDetailItemLink m_item;

        /// <summary>
        /// Gets the containing <see cref="IDetailView"/>
        /// </summary>
        IDetailView m_view;

        #endregion
        #region IDetailViewItemDelegate2 Members

        /// <summary>
        /// Returns the image shown for the value: the custom one if provided, otherwise the entity's home image if it exists.
        /// </summary>
        public object GetImage(object value)
        {
            if (CustomFormatValue != null)
            {
                object image = CustomFormatValue(value, 1);
                if (image != null)
                {
                    return image;
                }
            }

            IReference reference = value as IReference;
            if (reference != null && !string.IsNullOrEmpty(reference.EntityName))
            {
                // For example, EntityName "account" gives "Home.account.png"; null is returned
                // when no such image exists.
                string imageName = "Home." + reference.EntityName + ".png";
                if (Renvaren.UI.Platform.ImageExists(imageName))
                {
                    return imageName;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the text color for the value from the custom formatter, or 0.
        /// </summary>
        public int GetTextColor(object value)
        {
            // A formatter result that is not an int, including null, gives color 0.
            return CustomFormatValue == null ? 0 : (CustomFormatValue(value, 2) as int?).GetValueOrDefault();
        }

		#endregion	// IDetailViewItemDelegate2 Members
	}
}
