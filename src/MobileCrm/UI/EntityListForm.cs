using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.AdvancedList;
using Renvaren.Controls.OutlookControls;
using System.Drawing;
using Renvaren.UI;
using Renvaren.UI.DalveRo;
using MobileCrm.UI.Controllers;
#if MonoDroid
using Bitmap = Android.Graphics.Bitmap;
#else
#endif

namespace MobileCrm.UI
{
	public class EntityListForm : FormController
	{
		public EntityListForm(string entityName, string listName, string allowedViews)
		{
			m_entityName = entityName;
			m_listName = listName;
			m_allowedViews = allowedViews;

			CreateList = ControllerFactory.Instance.GetListController;
		}

		public string CurrentView
		{
			get => m_list.ListView.Caption;
			set
			{
				var group = m_list.ListView.FilterGroup;
				if (group != null)
				{
					var filter = group.Filters.FirstOrDefault(f => f.Name == "View");
					if (filter != null)
					{
						filter.SetSelection(value, true);
						m_list.Reload();
					}
				}
			}
		}

		public List<string> AvailableViews
		{
			get
			{
				var group = m_list.ListView.FilterGroup;
				if (group != null)
				{
					var filter = group.Filters.FirstOrDefault(f => f.Name == "View");
					if (filter != null)
						return filter.Values.Select(kv => kv.Key).ToList();
				}
				return null;
			}
		}

		public Func<string, BaseEntityList> CreateList { get; set; }

		protected override void Initialize()
		{
			base.Initialize();

			var listView = (IFilterListView)m_form.CreateView(typeof(IFilterListView));
			m_list = CreateList(m_entityName);
			m_list.RememberFilter = true;
			m_list.UniqueName = m_listName;
			m_list.SetupAllowedViews(m_allowedViews);
			m_list.SetView(ViewMode.Default, listView);
			m_flip = FlipController.TryCreate(m_form, m_list);
			if (m_flip != null)
			{
				m_flip.CommandChanged += m_flip_CommandChanged;

				m_form.InsertView(-1, m_flip.View);
			}
			else
			{
				m_list.CommandChanged += m_list_CommandChanged;

				m_form.InsertView(-1, listView);
			}

			var title = m_list.Caption;
			if (!string.IsNullOrEmpty(m_listName))
			{
				var value = Localization.Get(m_listName);
				title = Localization.GetTextOrDefault("HomeTitle." + m_listName, value);
			}
			m_form.Caption = title;
		}

		private void m_list_CommandChanged(object sender, EventArgs e)
		{
			m_form.PrimaryCommand = m_list.Command;
			m_form.SecondaryCommand = m_list.SecondaryCommand;
		}

		private void m_flip_CommandChanged(object sender, EventArgs e)
		{
			m_form.PrimaryCommand = m_flip.PrimaryCommand;
			m_form.SecondaryCommand = m_flip.SecondaryCommand;
		}

		protected override void Load()
		{
			MobileCrm.Data.Logging.Usage.UsageLogger.LogUiNavigation("List." + EntityName, null, m_list.EntityName);

			if (m_flip != null)
				m_flip.IsLoaded = true;
			else
			{
				m_list.IsLoaded = true;

				m_form.PrimaryCommand = m_list.Command;
				m_form.SecondaryCommand = m_list.SecondaryCommand;
			}
		}

		protected override bool IsDirty
		{
			get => m_list.IsDirty;
			set => m_list.IsDirty = value;
		}

		protected override void TrySave(bool willClose, Action continueWith)
		{
			m_list.ValidateAndSave(continueWith);
		}

		public override void OnApplicationEvent(ApplicationEvent e)
		{
			if (m_flip != null)
				m_flip.OnApplicationEvent(e);
			else
				m_list.OnApplicationEvent(e);
		}

		public string EntityName => m_entityName;

		protected override void OnFormClosed(object sender, EventArgs args)
		{
			FormManager.Instance.CloseOwnedForms(m_form);
			if (m_flip != null)
				m_flip.IsLoaded = false;
			else
				m_list.IsLoaded = false;
		}

		#region Members

		string m_entityName;
		string m_listName;
		string m_allowedViews;

		private BaseEntityList m_list;
		FlipController m_flip;

		#endregion

		public void Reload()
		{
			m_list.Reload();
		}
	}
}
