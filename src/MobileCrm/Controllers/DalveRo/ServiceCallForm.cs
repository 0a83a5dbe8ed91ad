/*
 * Drives the form for one service call record. The constructor loads the first user-define label
 * record, and Initialize adds an equipment list and locks several fields. Load then sets up fields
 * in two ways: a new call gets pending defaults, while an existing call points its related lists
 * at its stored location and service call row. Fields are then shown or hidden depending on
 * whether the status is PENDING. OnDetailViewItemChanged copies lookup names into the gp* text
 * fields and links customer, location and equipment; two flags stop one change from clearing the
 * field that another change just set. TrySave checks the caller email before saving, and Save
 * replaces the pending name with the GP service call id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.DalveRo;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Service Call Entity Form
	/// </summary>
	public class ServiceCallForm : DynamicEntityForm<servicecall>
	{
		/// <summary>
		/// Name given to every new call in Load; OnDetailViewItemChanged and Save compare
		/// Entity.name with it to tell a still-pending call from one that has a GP id.
		/// </summary>
		private const string PendingServiceCallString = "PENDING SERVICE CALL";

		/// <summary>
		/// First userdefinelabel row, or null when there is none; Load uses each of its non-null
		/// fields as a field label.
		/// </summary>
		private readonly userdefinelabel _userDefineLabel;
		/// <summary>
		/// Recomputed by CheckLocationPurchaseOrderRequired each time the location or the call type
		/// changes.
		/// </summary>
		private bool _purchaseOrderRequired;
		/// <summary>
		/// Set when a location change fills in the customer, so the customer branch does not clear
		/// the location that was just chosen; reset after every customerid change.
		/// </summary>
		private bool _updatedByLocation;
		/// <summary>
		/// Call type as loaded for an existing call; used to block changes to or from "MC".
		/// </summary>
		private IReference _originalCallType;
		private bool _useEventBasedSync;
		/// <summary>
		/// True only after the caller email was edited on a loaded entity; TrySave validates the
		/// address only in that case.
		/// </summary>
		private bool _validateEmail;
		/// <summary>
		/// Cleared while an equipment pick fills customer and location, so those branches do not
		/// clear the equipment that was just picked.
		/// </summary>
		private bool _allowUpdateEquipmentField = true;

		public ServiceCallForm()
		{
			// No filter is added, so every userdefinelabel row is fetched with all attributes, and
			// only the first is kept.
			var fetch = new Data.FetchXml.Fetch("userdefinelabel");
			fetch.Entity.AddAttributes();
			_userDefineLabel = DynamicRepository.ExecuteFetch<userdefinelabel>(fetch, false).FirstOrDefault();
		}

		protected override void Initialize()
		{
			base.Initialize();

			// Runs after base.Initialize so that the existing views can be searched for the insert
			// position.
			InitEquipmentView();

			((IDetailItemTextBox)DetailViews[0]["description"]).NumberOfLines = 3;

			DetailViews[0]["callstatusid"].IsEnabled = false;
			DetailViews[0]["primarytechemployeeid"].IsEnabled = false;
			DetailViews[0]["dateofcall"].IsEnabled = false;
			DetailViews[0]["gpequipmentid"].IsEnabled = false;
			_useEventBasedSync = SetupOptionLookup.GetSetupOptionValue("UseEventBasedSync", true);
		}

		private void InitEquipmentView()
		{
			const string entityName = "equipment";
			// Inserts the list right after the "locationcontact" view; if that view is missing, -1
			// becomes 1 and the list goes in at index 2.
			int lastLocationIndex = FindView("locationcontact");
			if (lastLocationIndex == -1)
				lastLocationIndex = 1;
			BaseFormHelper.AddAssociateView(this, entityName, "locationid", "equipment.locationid.servicecall", Localization.GetTextOrDefault(entityName, "Equipment"), lastLocationIndex + 1);
			var el = AssociatedViews.FirstOrDefault(av => av.EntityName == entityName);
			if (el == null)
				return;
			// The format produces "equipment.View Assigned:equipment.View Unassigned".
			el.SetupAllowedViews(string.Format("{0}.{1}:{0}.{2}", entityName, "View Assigned", "View Unassigned"));
			((EquipmentList) el).IsFromSeviceCall = true;
		}

		protected override void Load(Dictionary<string, object> options)
		{
			DetailViews[0]["isinternal"].IsVisible = Entity.IsNew;

			DetailViews[0]["description"].MakeFieldNotRequired();
			DetailViews[0]["problemtypeid"].MakeFieldNotRequired();
			DetailViews[0]["purchaseorder"].MakeFieldNotRequired();
			
			// For a new call, defaults are set and the entity is marked dirty before base.Load;
			// the form flag is then reset, so the values set in code, including the technician
			// assigned after loading, do not count as user edits.
			if (Entity.IsNew)
			{
				Entity.TrySetValue("name", PendingServiceCallString);
				Entity.TrySetValue("dateofcall", DateTime.Now);
				Entity.TrySetValue("isinternal", false);
				Entity.TrySetValue("callstatusid", "PENDING");
				Entity.TrySetValue("gptechnicianid", AppSettings.Instance.GPTechnicianId);
				((IDetailItemTextBox)DetailViews[0]["description"]).MaxLength = 32767;
				DetailViews[0]["calltypeid"].MakeFieldRequired();
				DetailViews[0]["customerid"].Validate = true;
				DetailViews[0]["locationid"].Validate = true;
				DetailViews[0]["customerid"].IsEnabled = true;
				DetailViews[0]["locationid"].IsEnabled = true;

				Entity.IsDirty = true;
				base.Load(options);

				Entity.primarytechemployeeid = employee.GetEmployeeByGpEmployeeId(AppSettings.Instance.GPEmployeeId);

				IsDirty = false;
			}
			else
			{
				DetailViews[0]["calltypeid"].MakeFieldNotRequired();
				base.Load(options);
				((IDetailItemTextBox)DetailViews[0]["description"]).MaxLength = 30;
				// Kept for the calltypeid rule that blocks switching to or from "MC".
				_originalCallType = Entity.calltypeid;
				DetailViews[0]["customerid"].IsEnabled = false;
				DetailViews[0]["locationid"].IsEnabled = false;
				DetailViews[0]["equipmentid"].IsVisible = false;
				DetailViews[0]["priority"].IsEnabled = false;
				if (string.IsNullOrEmpty(Entity.gpequipmentid))
				{
					DetailViews[0]["gpequipmentid"].IsVisible = false;
				}
				// The equipment list shows the call's location's equipment but takes lookups from
				// this call; notes are first pointed at the location through objectid.
				var location = DynamicEntity.LoadByPK<location>("location", Entity.locationid.Id);
				if (location != null && AssociatedViews.Any())
				{
					var associate = AssociatedViews.FirstOrDefault(av => av.EntityName == "equipment");
					if (associate != null)
					{
						associate.Relationship.Target = location;
						associate.LookupSource = new Relationship("servicecall") {Target = Entity};
					}
					associate = AssociatedViews.FirstOrDefault(av => av.EntityName == "annotation");
					if (associate != null)
					{
						associate.Relationship.SourceProperty = "objectid";
						associate.Relationship.Target = location;
					}
				}

				// The call is reloaded by id; history, tasks, materials and notes all target this
				// row, so the notes target set above is replaced whenever the row is found.
				var serviceCall = DynamicEntity.LoadByPK<servicecall>("servicecall", Entity.id);
				if (serviceCall != null)
				{
					var associate = AssociatedViews.FirstOrDefault(hv => hv.EntityName == "servicecallhistory");
					if (associate != null)
					{
						associate.Relationship.SourceProperty = "servicecallid";
						associate.Relationship.Target = serviceCall;
					}

					associate = AssociatedViews.FirstOrDefault(tv => tv.EntityName == "task");
					if (associate != null)
					{
						associate.Relationship.SourceProperty = "servicecallid";
						associate.Relationship.Target = serviceCall;
					}

					associate = AssociatedViews.FirstOrDefault(tm => tm.EntityName == "taskmaterial");
					if (associate != null)
					{
						associate.Relationship.SourceProperty = "servicecallid";
						associate.Relationship.Target = serviceCall;
					}

					associate = AssociatedViews.FirstOrDefault(tv => tv.EntityName == "annotation");
					if (associate != null)
					{
						associate.Relationship.SourceProperty = "objectid";
						associate.Relationship.Target = serviceCall;
					}
				}
			}

			object callStatusId;
			Entity.TryGetValue("callstatusid", out callStatusId);

			// A missing or non-PENDING status shows the GP call id read-only and uses either the
			// userdefine2 lookup or the gpuserdefine2 text, depending on the setup option.
			if (callStatusId == null || Convert.ToString(callStatusId) != "PENDING")
			{
				DetailViews[0]["gpservicecallid"].IsVisible = true;
				DetailViews[0]["gpservicecallid"].IsEnabled = false;

				if (SetupOptionLookup.GetSetupOptionValue("UseServiceCallUserDefine2", false))
				{
					DetailViews[0]["userdefine2id"].IsVisible = true;
					DetailViews[0]["gpuserdefine2"].IsVisible = false;
				}
				else
				{
					DetailViews[0]["userdefine2id"].IsVisible = false;
					DetailViews[0]["gpuserdefine2"].IsVisible = true;
				}
			}

			else
			{
				// A pending call keeps customer and location editable and hides the GP-side fields
				// until it has a GP id.
				DetailViews[0]["customerid"].IsEnabled = true;
				DetailViews[0]["locationid"].IsEnabled = true;
				DetailViews[0]["priority"].IsVisible = false;
				DetailViews[0]["callstatusid"].IsVisible = false;
				DetailViews[0]["equipmentid"].IsVisible = true;
				DetailViews[0]["gpequipmentid"].IsVisible = false;
				DetailViews[0]["userdefine1id"].IsVisible = false;
				DetailViews[0]["userdefine2id"].IsVisible = false;
				DetailViews[0]["gpuserdefine2"].IsVisible = false;
				DetailViews[0]["gpuserdefine3"].IsVisible = false;
				DetailViews[0]["gpuserdefine4"].IsVisible = false;
				DetailViews[0]["gpcallername"].IsVisible = false;
				DetailViews[0]["gpcallerphone"].IsVisible = false;
				DetailViews[0]["gpcalleremailaddress"].IsVisible = false;
				DetailViews[0]["gpservicecallid"].MakeFieldNotRequired();
				DetailViews[0]["gpservicecallid"].IsVisible = false;
				DetailViews[0]["primarytechemployeeid"].IsVisible = false;
			}

			if (_userDefineLabel != null)
			{
				if (_userDefineLabel.userdefine21 != null)
					DetailViews[0]["userdefine1id"].Label = _userDefineLabel.userdefine21;
				if (_userDefineLabel.userdefine22 != null)
					DetailViews[0]["userdefine2id"].Label = _userDefineLabel.userdefine22;
				// The lookup field and the text field for user define 2 share the userdefine22
				// label.
				if (_userDefineLabel.userdefine22 != null)
					DetailViews[0]["gpuserdefine2"].Label = _userDefineLabel.userdefine22;
				if (_userDefineLabel.userdefine23 != null)
					DetailViews[0]["gpuserdefine3"].Label = _userDefineLabel.userdefine23;
				if (_userDefineLabel.userdefine24 != null)
					DetailViews[0]["gpuserdefine4"].Label = _userDefineLabel.userdefine24;
			}

			if (IsFlexiForm)
			{
				var associate = AssociatedViews.FirstOrDefault(v => v.EntityName == "equipment");
				if (associate != null)
				{
					associate.Reload();
				}
			}
			// The materials list is hidden unless the UseTaskMaterials option is on.
			if (!SetupOptionLookup.GetSetupOptionValue("UseTaskMaterials", false))
			{
				var associate = AssociatedViews.FirstOrDefault(v => v.EntityName == "taskmaterial");
				if (associate != null)
				{
					associate.IsVisible = false;
				}
			}
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			base.OnDetailViewItemChanged(item);

			// Every branch below reads the matching Entity property, so the base handler runs
			// first.
			if (item == null) 
				return;

			switch (item.Name)
			{
				// The GP customer number is copied over. Because && binds tighter than ||,
				// clearing applies to new calls, or to pending calls that are dirty, and only
				// while no equipment pick is in progress.
				case "customerid":
					if (item.Value != null)
					{
						var cust = DynamicEntity.LoadByPK<customer>("customer", Entity.customerid.Id);
						if (cust != null)
						{
							Entity.gpcustomernumber = cust.gpcustomernumber;
							if (_allowUpdateEquipmentField)
							{
								if (Entity.IsNew || Entity.name == PendingServiceCallString && Entity.IsDirty)
								{
									if (!_updatedByLocation)
									{
										DetailViews[0]["locationid"].Value = null;
										Entity["gplocationnumber"] = string.Empty;
									}

									DetailViews[0]["equipmentid"].Value = null;
									Entity["gpequipmentid"] = string.Empty;
								}
							}
						}
					}

					// Reset even when the new customer is null, so the flag affects only the next
					// customer change.
					_updatedByLocation = false;
					break;
				// Equipment is cleared here for existing non-pending calls, and in the block below
				// for new or dirty pending calls; a clean pending call keeps its equipment.
				case "locationid":
					if (item.Value != null)
					{
						var loc = DynamicEntity.LoadByPK<location>("location", Entity.locationid.Id);
						if (loc != null)
						{
							CheckLocationPurchaseOrderRequired(loc);
							Entity.gplocationnumber = loc.gplocationnumber;
							if (_allowUpdateEquipmentField && !Entity.IsNew && Entity.name != PendingServiceCallString)
							{
								DetailViews[0]["equipmentid"].Value = null;
							}
							// When there is no customer number yet, the customer is taken from the
							// location, and _updatedByLocation tells the customerid branch to keep
							// this location.
							if (string.IsNullOrEmpty(Entity.gpcustomernumber))
							{
								var cust = DynamicEntity.LoadByPK<customer>("customer", loc.customerid.Id);
								if (cust != null)
								{
									_updatedByLocation = true;
									DetailViews[0]["customerid"].Value = cust;
									Entity.TrySetValue("gpcustomernumber", cust.gpcustomernumber);
								}
							}

							if (_allowUpdateEquipmentField && (Entity.IsNew || Entity.name == PendingServiceCallString && Entity.IsDirty))
							{
								DetailViews[0]["equipmentid"].Value = null;
								Entity.gpequipmentid = string.Empty;
							}
						}
					}
					break;
				case "calltypeid":
					if (item.Value != null)
					{
						var callType = DynamicEntity.LoadByPK<calltype>("calltype", Entity.calltypeid.Id);
						// For an existing non-pending call, a change between two different names
						// where either side is "MC" is refused, and break skips the gpcalltype
						// update. For example, "MCC" to "MC" is blocked, while "MCC" to another
						// non-MC type is allowed.
						if (!Entity.IsNew && Entity.name != PendingServiceCallString && callType != null && _originalCallType != null && _originalCallType.PrimaryName != callType.PrimaryName)
						{
							if (_originalCallType.PrimaryName == "MC" || callType.PrimaryName == "MC")
							{
								Form.MessageBox(null,Localization.Get("servicecall.calltypechangeerror"), true, Localization.Get("Cmd.Ok"));
								item.Value = _originalCallType;
								break;
							}
						}

						if (callType != null)
						{
							// Set before the purchase order check, because that rule reads
							// gpcalltype.
							Entity.gpcalltype = callType.name;
							if (Entity.locationid != null)
							{
								var location = DynamicEntity.LoadByPK<location>("location", Entity.locationid.Id);
								if (location != null)
								{
									CheckLocationPurchaseOrderRequired(location);
								}
							}
						}
					}
					break;
				case "problemtypeid":
					if (item.Value != null)
					{
						var problemType = DynamicEntity.LoadByPK<problemtype>("problemtype", Entity.problemtypeid.Id);
						if (problemType != null)
							Entity.gpproblemtype = problemType.name;
					}
					break;
				case "equipmentid":
					if (item.Value != null)
					{
						var equipment = DynamicEntity.LoadByPK<Model.equipment>("equipment", Entity.equipmentid.Id);

						if (equipment != null)
						{
							Entity.gpequipmentid = equipment.gpequipmentid;
							var location = equipment.locationid != null ? DynamicEntity.LoadByPK<location>("location", equipment.locationid.Id) : null;
							if (location != null)
							{
								// The flag is cleared only around these two assignments, and
								// customer and location are filled only when they are empty.
								_allowUpdateEquipmentField = false;
								if (Entity.customerid == null)
									DetailViews[0]["customerid"].Value = location.customerid;
								if (Entity.locationid == null)
									DetailViews[0]["locationid"].Value = location;
								_allowUpdateEquipmentField = true;
							}
						}
					}
					else if (Entity.IsNew || Entity.name == PendingServiceCallString && Entity.IsDirty)
					{
						Entity.gpequipmentid = string.Empty;
					}
					break;
				case "userdefine1id":
					if (item.Value != null)
					{
						var userDefine1 = DynamicEntity.LoadByPK<problemtype>("userdefine1", Entity.userdefine1id.Id);
						// The GP text is rewritten only when it differs from the looked-up name.
						if (userDefine1 != null && Entity.gpuserdefine1 != userDefine1.name)
						{
							Entity.gpuserdefine1 = userDefine1.name;
						}
					}
					break;
				case "userdefine2id":
					if (item.Value != null)
					{
						var userDefine2 = DynamicEntity.LoadByPK<problemtype>("userdefine2", Entity.userdefine2id.Id);
						if (userDefine2 != null && Entity.gpuserdefine2 != userDefine2.name)
						{
							Entity.gpuserdefine2 = userDefine2.name;
						}
					}
					break;
				case "gpcalleremailaddress":
					// IsLoaded keeps edits made while the entity loads from turning on email
					// validation.
					_validateEmail = Entity.IsLoaded;
					break;
			}
		}

		/// <summary>
		/// The location's flag is waived for the call types "MC" and "MCC". For example, a location
		/// that requires a purchase order with gpcalltype "MCC" leaves the field optional.
		/// </summary>
		private void CheckLocationPurchaseOrderRequired(location location)
		{
			_purchaseOrderRequired = location.purchaseorderrequired;
			if (_purchaseOrderRequired)
			{
				if (Entity.gpcalltype == "MC" || Entity.gpcalltype == "MCC")
					_purchaseOrderRequired = false;
			}
			if (_purchaseOrderRequired)
				DetailViews[0]["purchaseorder"].MakeFieldRequired();
			else
				DetailViews[0]["purchaseorder"].MakeFieldNotRequired();
		}

		protected override void Save(Action continueWith)
		{
			var eventBasedSyncSave = false;
			// A call still named with the pending marker keeps that name; any other call takes the
			// current GP service call id as its name before saving.
			var newServiceCall = Entity.name == PendingServiceCallString;
			if (!eventBasedSyncSave && !newServiceCall)
			{
				Entity.name = Convert.ToString(DetailViews[0]["gpservicecallid"].Value);
			}

			if (eventBasedSyncSave && newServiceCall && _useEventBasedSync)
			{
				continueWith = () =>
					{
						ExecuteSaveCommand();
						HomeForm.Instance.Synchronize(false, null);
					};
			}
			
			base.Save(continueWith);
		}

		protected override void OnEntityStateChanged()
		{
			base.OnEntityStateChanged();
			// While the call is pending, every associated list and every flip or web controller
			// view is hidden.
			if (Entity.callstatusid != null && Entity.callstatusid == "PENDING")
			{
				foreach (var view in AssociatedViews)
				{
					view.IsVisible = false;
				}
				if (Controllers != null)
				{
					foreach (var c in Controllers.OfType<FlipController>())
					{
						c.View.IsVisible = false;
					}

					foreach (var c in Controllers.OfType<WebController>())
					{
						c.View.IsVisible = false;
					}
				}
			}
		}

		public void ReloadTaskList()
		{
			// Re-runs the selected-view handling so that the current list is refreshed.
			OnSelectedViewChanged();
		}

		protected override void TrySave(bool willClose, Action continueWith)
		{
			// Any non-null address fails the save when it does not validate after an edit; the
			// form stays open and the message box is shown.
			var gpcalleremailaddress = (string)DetailViews[0]["gpcalleremailaddress"].Value;
			if (_validateEmail && gpcalleremailaddress != null && !EmailCompositeForm.Validate(gpcalleremailaddress))
			{
				string message = string.Format(Localization.Get("servicecall", "gpcalleremailerrormessage"), 0);
				Form.MessageBox(null, message, string.Empty, Localization.Get("Cmd.Ok"));
				return;
			}
			base.TrySave(willClose, continueWith);
		}

		protected override void ExecuteSaveCommand()
		{
			// A new call is saved through TrySave with a callback that clears the dirty flag,
			// refreshes view visibility and closes the form; an existing call uses SaveAndClose.
			if (EntityInstance.IsNew)
			{
				TrySave(true, () =>
					{
						IsDirty = false; //to close the form without saving...
						OnEntityStateChanged(); //as the IsDirty is not called from inside
						Form.Close();
					});
			}
			else
			{
				SaveAndClose(NeedSave(true));
			}
		}

		public bool FindViewIndex(string viewName)
		{
			// Each view is selected in turn. On a match the view stays selected and the method
			// returns true; if nothing matches, it returns false and the last view is left
			// selected.
			for (int i = 0; i < Form.ViewCount; i++)
			{
				Form.SelectedViewIndex = i;
				var view = Form.SelectedView as IFilterListView;
				if (view != null && view.Name == viewName)
				{
					Form.SelectedViewIndex = i;
					return true;
				}
			}
			return false;
		}
	}
}
