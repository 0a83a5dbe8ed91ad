/*
 * Adapts the detail view's combo box to IDetailItemComboBox. Most interface members pass straight
 * through to the base class. The added behaviour is a label setter that re-runs layout, and
 * visibility, validation and enabled state routed through DetailItemExt helpers. A data source
 * setter also refreshes the drop-down, and label drawing lets DetailItemExt.DrawAsteriskLabel
 * adjust the bounds before the base draws.
 */
using Renvaren.Controls.DetailView;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    class DetailItemComboBox : ItemComboBoxEx, IDetailItemComboBox
    {
        #region IDetailItemComboBox Members

        string IDetailItemComboBox.DisplayMember
        {
            get
            {
                return base.DisplayMember;
            }
            set
            {
                base.DisplayMember = value;
            }
        }

        string IDetailItemComboBox.ValueMember
        {
            get
            {
                return base.ValueMember;
            }
            set
            {
                base.ValueMember = value;
            }
        }

        #endregion

        #region IDetailItem Members

        string IDetailItem.Label
        {
            get { return this.Label; }
            // The label is stored before DetailItemExt.Layout runs, so the layout works with the
            // new text.
            set
            {
                this.Label = value;
                DetailItemExt.Layout(this);
            }
        }

        /// <summary>
        /// The parent selects this item first and then scrolls to it.
        /// </summary>
        public void EnsureVisible()
        {
            Parent.SelectedItem = this;
            Parent.EnsureVisible(this, false);
        }

        public bool IsVisible
        {
            get { return Visible; }
            set { DetailItemExt.SetVisible(this, value); }
        }

        public bool Validate
        {
            get { return DetailItemExt.GetValidate(this); }
            set { DetailItemExt.SetValidate(this, value); }
        }

        /// <summary>
        /// Kept here rather than on the base control and starts true. The setter stores the value
        /// before DetailItemExt.UpdateEnabled reads the item.
        /// </summary>
        private bool m_isEnabled = true;
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                DetailItemExt.UpdateEnabled(this);
            }
        }

        public bool IsNullable { get; set; }

        /// <summary>
        /// Assigning a new source refreshes the drop-down in the same step, so no separate call is
        /// needed for the list to reflect it.
        /// </summary>
        public object ListDataSource
        {
            get { return base.DataSource; }
            set { base.DataSource = value; RefreshDropDown(); }
        }

        #endregion

        string IDetailItem.Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        string IDetailItem.DataMember
        {
            get
            {
                return base.DataMember;
            }
            set
            {
                base.DataMember = value;
            }
        }

        string IDetailItem.ErrorMessage
        {
            get
            {
                return base.ErrorMessage;
            }
            set
            {
                base.ErrorMessage = value;
            }
        }

        string IDetailItem.SupportingText
        {
            get
            {
                return base.SupportingText;
            }
            set
            {
                base.SupportingText = value;
            }
        }

        /// <summary>
        /// labelBounds is passed by reference, so the base draws into whatever space remains after
        /// DetailItemExt.DrawAsteriskLabel has changed it.
        /// </summary>
        protected override void DrawItemLabelArea(Graphics gr, Rectangle labelBounds)
        {
            DetailItemExt.DrawAsteriskLabel(this, gr, ref labelBounds);
            base.DrawItemLabelArea(gr, labelBounds);
        }
    }
}
