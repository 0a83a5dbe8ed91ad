/*
 * Shows a modal picker of cost types: Labor, Travel and Expense. Each type is listed only when its
 * setup option is on. Show wires a controller into a new form, and a row click stores the chosen
 * type and closes the form. The close handler disposes the form and hands Type to the caller. If
 * no row is chosen, the caller gets back the type passed in.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Model;
using Renvaren.UI;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;

using MobileCrm.Util;
using System.IO;

namespace MobileCrm.Controllers
{
	public class LaborExpenseTypeList : ListController
	{
		/// <summary>
		/// Text put before each type's name in the list entries.
		/// </summary>
		private string Prefix { get; set; }
		/// <summary>
		/// Starts as the caller's current type and is overwritten by a row click; it is the value
		/// reported on close.
		/// </summary>
		private LaborExpenseCostType Type { get; set; }
		private bool IsTimesheet { get; set; }

		/// <summary>
		/// Sets the fields through the initializer before SetupView, so LoadDataSource already sees
		/// Prefix and IsTimesheet when the list loads.
		/// </summary>
		public static void Show(LaborExpenseCostType currentType, bool isTimeSheet, string prefix, Action<LaborExpenseCostType> formClosed)
		{
			IForm form = FormFactory.Create();
			form.Caption = Localization.Get("laborexpense.type");
			IFilterListView view = form.AddFilterListView(null, null);
			view.IsFilterVisible = false;
			var ctrl = new LaborExpenseTypeList { Type = currentType, IsTimesheet = isTimeSheet, Prefix = prefix };
			ctrl.SetupView(true, view);
			ctrl.IsLoaded = true;
			ctrl.FromClosed = formClosed;
			form.EndCreate();
			form.FormClosed += ctrl.Form_FormClosed;
			form.ShowModal();
		}

		protected override object LoadDataSource(IFilterListView view)
		{
			var typeList = new List<laborexpensetype>();
			// A null prefix becomes empty, so names are just the enum names.
			Prefix ??= string.Empty;

			// Each option is read with true as the second argument.
			var counterLabor = SetupOptionLookup.GetSetupOptionValue<bool>("UseLabor", true);
			var counterTravel = SetupOptionLookup.GetSetupOptionValue<bool>("UseTravel", true);
			var counterExpense = SetupOptionLookup.GetSetupOptionValue<bool>("UseExpense", true);


			if (IsTimesheet)
			{

				if (counterLabor){
					// The name is the prefix plus the enum's name, for example prefix "New " with
					// Labor gives "New Labor"; type stores the enum as an int for OnRowClick to
					// cast back.
					typeList.Add(new laborexpensetype { name = Prefix + LaborExpenseCostType.Labor, type = (int)LaborExpenseCostType.Labor });
				}
				if (counterTravel) {
					typeList.Add(new laborexpensetype { name = Prefix + LaborExpenseCostType.Travel, type = (int)LaborExpenseCostType.Travel });
				}
				if (counterExpense) {
					typeList.Add(new laborexpensetype { name = Prefix + LaborExpenseCostType.Expense, type = (int)LaborExpenseCostType.Expense }); 
				}
			}
			else
			{
				if (counterLabor) {
					typeList.Add(new laborexpensetype { name = Prefix + LaborExpenseCostType.Labor, type = (int)LaborExpenseCostType.Labor });
				}
				if (counterTravel) {
					typeList.Add(new laborexpensetype { name = Prefix + LaborExpenseCostType.Travel, type = (int)LaborExpenseCostType.Travel });
				}
				if (counterExpense) {
					typeList.Add(new laborexpensetype { name = Prefix + LaborExpenseCostType.Expense, type = (int)LaborExpenseCostType.Expense }); 
				}
			}

			return typeList;
		}

		protected override void OnRowClick(object sender, EventArgs args)
		{
			base.OnRowClick(sender, args);

			var lv = (IFilterListView)sender;
			// With no selected row the click is ignored and the form stays open.
			if (lv.SelectedIndex < 0)
				return;

			// The index maps straight into the list that LoadDataSource built, so this relies on
			// that list being the data source in the same order.
			var costtype = ((List<laborexpensetype>) lv.DataSource) [lv.SelectedIndex];
			Type = (LaborExpenseCostType) costtype.type;

			lv.Form.Close();
		}

		private Action<LaborExpenseCostType> FromClosed { get; set; }
		/// <summary>
		/// The form is disposed before the callback runs, and the callback receives whatever Type
		/// holds at that point.
		/// </summary>
		private void Form_FormClosed(object sender, EventArgs e)
		{
			((IForm)sender).Dispose();
			if (FromClosed != null)
				FromClosed (Type);
		}
	}
}
