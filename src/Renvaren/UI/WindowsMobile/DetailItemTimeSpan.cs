/*
 * Adapts the touch time-span control to IDetailItemTimeSpan. Through the IDetailItem interface,
 * values can pass through an optional Converter, called with true when reading and false when
 * writing, so callers can work with a different type than the control holds. Nullability and null
 * text map onto the base's AllowNoneTime and NoneText. Visibility, validation, enabled state and
 * styling go through DetailItemExt, as in the date field.
 */
using System;
using System.Windows.Forms;
using Renvaren.Controls.DetailView;
using System.Drawing;


namespace Renvaren.UI.WindowsMobile
{
    class DetailItemTimeSpan : Renvaren.Controls.DetailView.ItemTouchTimeSpan, IDetailItemTimeSpan
    {
        /// <summary>
        /// The bool selects the direction: true converts the control's value outward, and false
        /// converts an incoming value for the control. When Converter is null, values pass through
        /// unchanged.
        /// </summary>
        public Func<bool, object, object> Converter { get; set; }

        string IDetailItem.Label
        {
            get { return this.Label; }
            set
            {
                // The label is stored before DetailItemExt.Layout runs, so the layout works with
                // the new text.
                this.Label = value;
                DetailItemExt.Layout(this);
            }
        }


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
        /// Kept here and starts true. The setter stores the value before
        /// DetailItemExt.UpdateEnabled reads the item.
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

        /// <summary>
        /// Maps directly onto AllowNoneTime, so there is no separate stored flag.
        /// </summary>
        public bool IsNullable
        {
            get { return AllowNoneTime; }
            set { AllowNoneTime = value; }
        }

        public string NullText
        {
            get { return NoneText; }
            set { NoneText = value; }
        }


        /// <summary>
        /// Only this interface view converts, so code that reads this.Value directly sees the
        /// control's own value.
        /// </summary>
        object IDetailItem.Value
        {
            get
            {
                return Converter == null ? this.Value : Converter.Invoke(true, this.Value);
            }
            set
            {
                this.Value = Converter != null ? Converter.Invoke(false, value) : value;
            }
        }

        /// <summary>
        /// Uses the shared DetailItem.MinHeight, the same minimum as the date field.
        /// </summary>
        protected override int GetMinimumHeight()
        {
            return DetailItem.MinHeight;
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
        DetailViewItemStyle<Color> m_style;
        /// <summary>
        /// The setter converts the style to the platform form and applies it through DetailItemExt.
        /// The getter returns that converted style.
        /// </summary>
        public IDetailViewItemStyle ItemStyle
        {
            get
            {
                return m_style;
            }
            set
            {
                InternalSetStyle(value.ToPlatformStyle());
            }
        }

        private void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            m_style = style;
            DetailItemExt.ApplyStyle(this, m_style);
        }

        #region IDetailItem Members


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
        #endregion
    }
}
