using System;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// The "renvaren_property" tab of the asset form: lists the asset's property logs
	/// ("renvaren_propertylog" records whose object is the asset) and raises PropertiesChanged
	/// when one of them is modified.
	/// </summary>
	public class AssetPropertyController : ViewController<IFilterListView>
	{
		BaseEntityList m_list;

		public event EventHandler PropertiesChanged;

		/// <param name="form">The asset form that hosts the view.</param>
		public AssetPropertyController(IForm form)
		{
			m_list = ControllerFactory.Instance.GetListController("renvaren_propertylog");
			m_list.Relationship = new Relationship("renvaren_objectid");
			m_list.CommandChanged += (s, e) => OnCommandChanged();
		}

		public override ICommand PrimaryCommand { get { return m_list.Command; } protected set { } }

		public override ICommand SecondaryCommand { get { return m_list.SecondaryCommand; } protected set { } }

		public override IView CreateView(IForm form, string name, string label)
		{
			base.CreateView(form, name, label);
			m_list.SetView(ViewMode.Relationship, View);
			return View;
		}

		protected override void Load(DynamicEntity entity)
		{
			base.Load(entity);
			m_list.Relationship.Target = entity;
			if (m_list.IsLoaded)
				m_list.Reload();
			else
				m_list.IsLoaded = true;
		}

		protected override void Clear()
		{
			base.Clear();
			m_list.IsLoaded = false;
		}

		public override void OnApplicationEvent(ApplicationEvent e)
		{
			m_list.OnApplicationEvent(e);
			if (e.Kind == ApplicationEventKind.EntityModified && ((EntityModifiedEventArgs)e.Arguments).EntityName == "renvaren_propertylog")
				PropertiesChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
