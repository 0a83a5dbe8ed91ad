/*
 * Shows one social-feeds form with an embedded wall for the current system user. The static Show
 * creates the form on first use and shows the same instance again afterwards; Close and the form's
 * closing both clear that instance. While the form is open it listens to the static wall events,
 * so posts added or deleted through other wall controllers also appear here.
 */
using System;

using Renvaren.UI;
using MobileCrm.Data;


namespace MobileCrm.Controllers
{
	using UI;
	using UI.Controllers;

	public class ActivityFeedsForm : FormController
	{
		static ActivityFeedsForm InstanceField;
		WallController m_wallController;

		public static void Show()
		{
			if (InstanceField == null)
				InstanceField = new ActivityFeedsForm();

			((FormController)InstanceField).Show();
		}

		protected override void Dispose(bool disposing)
		{
			if (m_wallController != null)
			{
				m_wallController.CloseForms();
				m_wallController = null;
			}

			base.Dispose(disposing);
		}

		public static void Close()
		{
			if (InstanceField != null)
			{
				InstanceField.Dispose();
				InstanceField = null;
			}
		}

		protected override void Initialize()
		{
			m_form.CanMaximize = true;
			m_form.Caption = Localization.Get("SocialFeeds");

			// embed wall
			m_wallController = new WallController();
			m_wallController.CreateView(m_form, null, null);

			m_form.InsertView(-1, m_wallController.View);

			base.Initialize();

			m_wallController.InfoLoader = new UserWallInfoLoader(m_form);
			m_wallController.LoadWallData(Metadata.SystemUserId);

			m_form.PrimaryCommand = m_wallController.PrimaryCommand;
			m_form.SecondaryCommand = m_wallController.SecondaryCommand;

			WallController.FeedPosted += WallController_FeedPosted;
			WallController.FeedDeleted += WallController_FeedDeleted;
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			// Static events keep a reference to this form, so handlers are removed before the
			// instance is dropped.
			WallController.FeedPosted -= WallController_FeedPosted;
			WallController.FeedDeleted -= WallController_FeedDeleted;

			base.OnFormClosed(sender, e);
			InstanceField = null;
		}

		void WallController_FeedDeleted(WallController sender, IReference e)
		{
			// Events raised by this form's own wall are ignored because that wall already shows
			// the change; entities other than posts are ignored too.
			if (sender != m_wallController && e.EntityName.CompareTo("post") == 0)
				m_wallController.DeletePost(e);
		}

		void WallController_FeedPosted(WallController sender, DynamicEntity e)
		{
			if (sender != m_wallController && e.EntityName.CompareTo("post") == 0)
				m_wallController.AddPost(e, true, null);
		}

	}
}
