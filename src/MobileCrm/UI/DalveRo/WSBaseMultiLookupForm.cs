/*
 * Builds a modal multi-select lookup form with an "All" list and a "Create" command that closes it
 * by default. ShowModal must be used to open it, because it builds the form through Initialize
 * before setting up the controllers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.UI.DalveRo
{
	public abstract class WSBaseMultiLookupForm : BaseMultiLookupForm
	{
		protected override void Initialize(string tabPrefix)
		{
			m_form = FormFactory.Create();
			m_lookupController = new LookupController(m_form.AddFilterListView(tabPrefix + "all", "All"));
			m_lookupController.EntitySelected = AddEntity;
			m_form.FormClosed += OnFormClosed;

			m_form.PrimaryCommand = CommandFactory.Create(this, "Create", "Create", (WSBaseMultiLookupForm workCrewList) => OnSubmit());
			m_form.EndCreate();
		}

		protected virtual void OnSubmit()
		{
			m_form.Close();
		}

		public void ShowModal(IList<IReference> entityList, List<KeyValuePair<string, object>> data, Relationship source, string allowedViews)
		{
			// Entries whose key contains "PARAM-" are dropped before the data reaches the lookup
			// setup.
			data = data.Where(dat => !dat.Key.Contains("PARAM-")).ToList();

			string tabPrefix = null;
			foreach(var pair in data)
			{
				// A "TabPrefix" of "Crew" gives view id "Crew.all". With none, the null prefix
				// gives "all".
				if (pair.Key == "TabPrefix")
					tabPrefix = (string)pair.Value + ".";
			}
			Initialize(tabPrefix);

			CreateSelectedController(entityList);
			m_lookupController.Setup(data, source, allowedViews);
			m_lookupController.Refresh();

			m_form.ShowModal(null);
		}
	}
}
