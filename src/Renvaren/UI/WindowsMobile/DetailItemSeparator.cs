/*
 * A DetailView separator row. It starts one pixel high with auto label height. Its minimum height
 * is the label font height plus a scaled 10 when it has a label, or the scaled group padding when
 * the label is empty. It re-implements the IDetailItem name, data member, error and
 * supporting-text members as pass-throughs to the base item.
 */
using System.Windows.Forms;
using Renvaren.Controls.DetailView;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Class represents separator as a part of Detailview.
	/// </summary>
	internal class DetailItemSeparator : DetailItem, IDetailItemSeparator, IDetailItem
	{
		/// <summary>
        /// Default ctor. sets item height and LabelAutoHeight property to true.
		/// </summary>
        public DetailItemSeparator() : base()        
        {
			this.Height = 1;
            this.LabelAutoHeight = true;
        }

        protected override int GetMinimumHeight()
        {
            // A labelled separator needs room for one line of label text. For example, a font
            // height of 14 plus a scaled 10 gives 24 at a scale factor of 1.
            if (!string.IsNullOrEmpty(this.Label))
                return this.LabelFont.Height + BaseForm.ScaleCoord(10);
            else
                return BaseForm.ScaleCoord(DetailViewEx.GroupPadding);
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
            get { return this.ErrorMessage; }
            set { this.ErrorMessage = value; }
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
