/*
 * Shows a guide player form for one guide record, hosting a GuideViewController that loads the
 * player page for the record's id. Show sets Id before showing, because Initialize passes it to
 * the controller; showing modally also makes PDFs open modally. On close, the time since
 * construction is compared with the configured feedback timeout.
 */
using System;
using Renvaren.UI;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data;

namespace MobileCrm.UI.Guides
{
	public class GuideForm : FormController
	{
		GuideViewController _guideViewController;
		public string Id { get; private set; }
		DateTime _startTime;

		private GuideForm()
		{
			_guideViewController = new GuideViewController();
			_startTime = DateTime.Now;
		}

		public static GuideForm Show(IReference entity, IForm parent, bool modal = false )
		{
			GuideForm guideForm = new GuideForm();
			guideForm.Form.Maximize(MobileCrm.Configuration.Instance.Settings.FullScreenForms, false);
			guideForm.Id = entity.Id.ToString();

			if (modal)
			{
				guideForm.ShowModal(parent);
			}
			else
			{
				guideForm.Show();
			}
			return guideForm;
		}

		protected override void Load()
		{
			base.Load();

			_guideViewController.IsLoaded = true;
		}

		protected override void Initialize()
		{
			UsageLogger.LogUiNavigation("Houston.GuidePlayer", null, "rh_guide");

			m_form.CanMaximize = true;
			m_form.PlacementPolicy = FormPlacementPolicy.MaximizeDisableIfNotSuitable;
			var view = _guideViewController.CreateView(m_form, "general", "general");
			m_form.InsertView(-1, view);
			_guideViewController.Initialize(Id);
		}

		public override void ShowModal(IForm owner)
		{
			_guideViewController.ShowPdfModal = true;
			base.ShowModal(owner);
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			base.OnFormClosed(sender, e);
			int time = (int)(DateTime.Now - _startTime).TotalSeconds;
			int timeOut = MobileCrm.Configuration.Instance.Settings.GuideFeedbackTimeout;
			// A positive timeout enables feedback: with 60, a guide left open for 75 seconds opens
			// FeedbackForm, while 0 or less never does.
			if ( timeOut > 0 && time> timeOut)
			{
				new FeedbackForm(Id).Show();
			}
			UsageLogger.LogUiCommand("Houston.GuidePlayer.Close", null, "rh_guide", time);
		}
	}
}
