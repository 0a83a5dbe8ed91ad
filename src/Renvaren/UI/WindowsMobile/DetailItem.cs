/*
 * Adapts the DetailView Item to IDetailItem. The explicit interface members pass through to the
 * base item's Label, Name, DataMember, ErrorMessage and SupportingText. Visibility, the validation
 * flag, label layout and the enabled state go through the DetailItemExt extension methods. Setting
 * ItemStyle converts the style for the platform, stores it and applies it, and the apply step ends
 * with a Layout pass.
 */
using System.Drawing;
using System.Windows.Forms;
using Renvaren.Controls.DetailView;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Base class for items displayed in the DetailView
    /// </summary>
    internal class DetailItem : Renvaren.Controls.DetailView.Item, IDetailItem
    {
        /// <summary>
        /// The item's own enabled setting. The Enabled value actually used also depends on the
        /// parent view, which UpdateEnabled works out.
        /// </summary>
        bool _isEnabled = true;

        #region IDetailItem Members

        string IDetailItem.Label
        {
            get
            {
                return this.Label;
            }
            set
            {
                this.Label = value;
                // The label is laid out again because an auto-sized label width depends on the
                // label text.
                this.Layout();
            }
        }

        public bool IsVisible
        {
            get
            {
                return Visible;
            }
            set
            {
                // SetVisible tells the parent DetailViewEx only when the value really changes.
                this.SetVisible(value);
            }
        }

        public bool Validate
        {
            get
            {
                // The flag is kept in Tag, so any Tag other than a boxed true reads as false.
                return this.GetValidate();
            }
            set
            {
                this.SetValidate(value);
            }
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                this.UpdateEnabled();
            }
        }

        public bool IsNullable { get; set; }

        #endregion


        #region Style

        /// <summary>
        /// Stays null until ItemStyle is set, and Layout makes no width change while it is null.
        /// </summary>
        DetailViewItemStyle<System.Drawing.Color> m_style = null;

        /// <summary>
        /// Gets or sets the visual style for this item
        /// </summary>
        public IDetailViewItemStyle ItemStyle
        {
            get { return this.m_style; }
            set { this.InternalSetStyle(value.ToPlatformStyle()); }
        }
        protected virtual void InternalSetStyle(DetailViewItemStyle<System.Drawing.Color> style)
        {
            // The style is stored before ApplyStyle runs because ApplyStyle ends in Layout, which
            // reads ItemStyle back.
            this.m_style = style;

            this.ApplyStyle(this.m_style);
        }
        #endregion

        /// <summary>
        /// This is scaled once, when the type is first used. DetailViewItemImage also uses it as
        /// its floor height.
        /// </summary>
        public static int MinHeight = BaseForm.ScaleCoord(40);
        protected override int GetMinimumHeight()
        {
            return DetailItem.MinHeight;
        }

        #region IDetailItem Members


        string IDetailItem.ErrorMessage 
        {
            get { return this.ErrorMessage; }
            set { this.ErrorMessage = value; }
        }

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

        #endregion

        #region IDetailItem Members

        string IDetailItem.SupportingText
        {
            get { return this.SupportingText; }
            set { this.SupportingText = value; }
        }
        #endregion
    }
}
