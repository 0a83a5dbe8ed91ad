/*
 * Wraps the detail view's base item as a button that passes taps on to a handler. A tap reaches
 * Handler only when the item passes DetailItemExt.IsItemAndParentEnabled and QuickChange is set,
 * and it sends ButtonId with true. ClickText is another view of the item's Text. Styling lays the
 * button foreground color over the base style, and the explicit IDetailItem members pass straight
 * through to the base class.
 */
using System.Drawing;
using System.Windows.Forms;
using Renvaren.Controls.DetailView;

namespace Renvaren.UI.WindowsMobile
{
    class DetailItemButton : DetailItem, ISelectableItem, IDetailItemButton, IDetailItemLink
    {
        #region IDetailItemButton Members

        public bool QuickChange { get; set; }

        /// <summary>
        /// With no Handler set, even an allowed tap does nothing, and this path always passes true
        /// as the second argument.
        /// </summary>
        protected override void Click(int yOffset, int parentWidth)
        {
            if (!DetailItemExt.IsItemAndParentEnabled(this) || !QuickChange)
                return;

            if (Handler != null) Handler.OnClick(ButtonId, true);
        }

        public string ButtonId { get; set; }

        /// <summary>
        /// Has no storage of its own, so setting ClickText replaces Text and reading it returns
        /// whatever Text currently holds.
        /// </summary>
        public string ClickText
        {
            get { return Text; }
            set { Text = value; }
        }

        public string ClickCommand { get; set; }

        /// <summary>
        /// Empty override: clearing contents leaves Text, ButtonId and the other properties
        /// unchanged.
        /// </summary>
        public override void ClearContents()
        {
            
        }

        public IDetailViewItemDelegate Handler { get; set; }

        //Auto layout extension
        public bool WrapText { get; set; }
        public bool IsMultiline { get; set; }

        /// <summary>
        /// This class only stores the grid placement values and never reads them itself.
        /// </summary>
        public int Column { get; set; }

        public int Row { get; set; }

        public int ColSpan { get; set; }

        public int RowSpan { get; set; }

        public AutoGridLayout AutoGridLayout { get; set; }

        /// <summary>
        /// The base styling runs first, so the button foreground color then replaces whatever text
        /// color it applied.
        /// </summary>
        protected override void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            base.InternalSetStyle(style);
            TextForeColor = style.ButtonForegroundColor;
        }

        /// <summary>
        /// QuickChange starts true, so a new button responds to taps without any further setup.
        /// </summary>
        public DetailItemButton()
        {
            QuickChange = true;
        }

        #endregion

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
