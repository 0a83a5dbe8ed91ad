/*
 * Routes detail-view text button clicks so that picker items of the IWSDetailItemTextBox kind run
 * their own callback, while every other text box goes to the base handler.
 */
using System;
using MobileCrm;
using MobileCrm.Data;
using Renvaren.UI;
using Renvaren.Controls.CommonControls;
using MobileCrm.Data.Online;

namespace MobileCrm.UI.Controllers
{
    public class WSDetailViewController : DetailViewController
	{
		public WSDetailViewController(IForm form) : base(form)
		{
		}

        protected override void detailView_TextButtonClick(object sender, DetailViewItemTextClickArgs e)
        {
            try
            {
                var detailItem = e.Item as IDetailItemTextBox;
                // Items that are not text boxes are dropped here and never reach the base handler.
                if (detailItem == null)
                {
                    return;
                }

                // A picker that is not an IWSDetailItemTextBox also returns here and gets no
                // handling at all.
                if (detailItem.Kind == ItemTextBoxKind.Picker)
                {
                    if (detailItem is IWSDetailItemTextBox)
                    {
                        ((IWSDetailItemTextBox)detailItem).Callback(true);
                    }
                    return;
                }

                base.detailView_TextButtonClick(sender, e);
            }
            catch (Exception)
            {
                // Any exception thrown in the try block hands the click to the base handler.
                base.detailView_TextButtonClick(sender, e);
            }
        }
    }
}
