/*
 * Shows a modal list of entities whose name equals the given response list id. Picking a row
 * records it and closes the form. On close the caller receives that row's responsevalue as a
 * string, but only if a row was picked.
 */
using System;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers
{
	public class TaskResponseListValueList : DynamicEntityList
	{
		private readonly string _responseListId;
		private DynamicEntity _selected;

		public TaskResponseListValueList(string responseListId)
		{
			_responseListId = responseListId;
			UseResourceFallbackConfiguration = true;
		}

		protected override void OnRowClick(object sender, EventArgs args)
		{
			base.OnRowClick(sender, args);
			// The selection is stored before the index check, so Close sees whatever Selected
			// returned for this click.
			_selected = Selected;
			var lv = (IFilterListView)sender;
			if (lv.SelectedIndex < 0)
				return;
			lv.Form.Close();
		}

		protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
			// Adds the name filter before the base customization runs.
			fetch.Entity.Filter.Where("name", _responseListId);
			base.CustomizeQuery(filterText, fetch);
		}

		private Action<string> FormClosed { get; set; }

		public void Show(string caption, Action<string> formClosed)
		{
			IForm form = FormFactory.Create();
			form.Caption = caption;
			IFilterListView view = form.AddFilterListView(null, null);
			view.IsFilterVisible = false;

			SetupView(true, view);
			IsLoaded = true;
			FormClosed = formClosed;
			form.EndCreate();
			form.FormClosed += Close;
			form.ShowModal();
		}

		private void Close(object sender, EventArgs e)
		{
			// No row picked means no callback; the form is disposed after the callback returns.
			if (FormClosed != null && _selected != null)
				FormClosed(Convert.ToString(_selected["responsevalue"]));
			((IForm)sender).Dispose();
		}
	}
}
