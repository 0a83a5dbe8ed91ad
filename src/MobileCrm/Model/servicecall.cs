/*
 * Wraps the servicecall record as a dynamic entity whose typed properties read and write
 * attributes of the same name through the base indexer. It adds static queries that each build a
 * Fetch, add filters to it and run it through DynamicRepository. They look up purchase order
 * details, appointments and tasks linked by the call's Guid. HasMissingRequiredResponses instead
 * matches tasks on the gpservicecallid string and walks them in line-number order, skipping task
 * subtrees whose skip response was answered. The static methods share no state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Util;
using System.Linq;

namespace MobileCrm.Model
{
	public class servicecall : DynamicEntity
	{
		/// <summary>
		/// The new modifier hides the base member; the value matches the logical name passed to the
		/// base constructor.
		/// </summary>
		public new const string EntityName = "servicecall";
		/// <summary>
		/// Requests only the id attribute, since Any() needs nothing else to report whether at
		/// least one matching detail exists.
		/// </summary>
		public static bool HasPurchaseOrderDetail(Guid serviceCallId)
		{
			var detailFetch = new Fetch("purchaseorderdetail");
			detailFetch.Entity.AddAttribute("id", false);
			detailFetch.Entity.Filter.Where("servicecallid", serviceCallId);
			return DynamicRepository.ExecuteFetch<purchaseorderdetail>(detailFetch, false).Any();
		}

		/// <summary>
		/// Both Where filters go on the same entity filter, so a detail must match the call and the
		/// appointment.
		/// </summary>
		public static IEnumerable<purchaseorderdetail> GetPurchaseOrderDetailsByServiceCallAppt(Guid serviceCallId, Guid appointmentId)
		{
			var detailFetch = new Fetch("purchaseorderdetail");
			detailFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			detailFetch.Entity.Filter.Where("servicecallid", serviceCallId);
			detailFetch.Entity.Filter.Where("appointmentid", appointmentId);
			return DynamicRepository.ExecuteFetch<purchaseorderdetail>(detailFetch, false);
		}

		public static IEnumerable<purchaseorderdetail> GetPurchaseOrderDetailsByServiceCallOnly(Guid serviceCallId, Guid appointmentId)
		{
			var detailFetch = new Fetch("purchaseorderdetail");
			detailFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			detailFetch.Entity.Filter.Where("servicecallid", serviceCallId);
			// Returns the call's details whose appointment is unset, which complements the
			// per-appointment query above.
			detailFetch.Entity.Filter.WhereIsNull("appointmentid", null);
			return DynamicRepository.ExecuteFetch<purchaseorderdetail>(detailFetch, false);
		}  

		/// <summary>
		/// True when a record-level-4 task of the call has the status whose name comes from the
		/// DefaultTaskStatus setup option, with OPEN as the default argument.
		/// </summary>
		public static bool HasOpenTask(Guid serviceCallId)
		{
			var openTask = taskstatus.GetTaskStatusByName(SetupOptionLookup.GetSetupOptionValue<string>("DefaultTaskStatus", "OPEN")); // get locale ID of Open Task status
			var taskFetch = new Fetch("task");
			taskFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			taskFetch.Entity.Filter.Where("recordlevel", 4);
			taskFetch.Entity.Filter.Where("servicecallid", serviceCallId);
			taskFetch.Entity.Filter.Where("taskstatusid", "eq", openTask.Id);
			return DynamicRepository.ExecuteFetch<task>(taskFetch, false).Any();
		}

		/// <summary>
		/// Takes the entity itself and filters on its Id; true when any record-level-4 task of the
		/// call has an equipmentid set.
		/// </summary>
		public static bool HasEqupmentAssigned(servicecall serviceCallId)
		{
			var taskFetch = new Fetch("task");
			taskFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			taskFetch.Entity.Filter.Where("recordlevel", 4);
			taskFetch.Entity.Filter.Where("equipmentid", "not-null", null);
			taskFetch.Entity.Filter.Where("servicecallid", serviceCallId.Id);
			return DynamicRepository.ExecuteFetch<task>(taskFetch, false).Any();
		}

		public static IEnumerable<appointment> GetAppointments(Guid serviceCallId)
		{
			var appointmentFetch = new Fetch("appointment");
			appointmentFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			appointmentFetch.Entity.Filter.Where("servicecallid", serviceCallId);
			return DynamicRepository.ExecuteFetch<appointment>(appointmentFetch, false);
		}

		/// <summary>
		/// Returns true when any checked task of the call lacks a required response. Example,
		/// hierarchies 1, 1.1, 2 where task 1 has a canskip response answered 1: task 1 starts the
		/// skip and is not checked; 1.1 begins with 1, so it is treated as a child and is not
		/// checked; 2 does not, finds no skip response and is checked.
		/// </summary>
		public static bool HasMissingRequiredResponses(string serviceCallId)
		{
			// missingRequiredResponse is only ever set to true, so the result is an OR over all
			// checked tasks; the other two flags carry state from one task to the next.
			var missingRequiredResponse = false;
			var hasParentHierarchy = false;
			var checkHierarchy = false;

			var taskFetch = new Fetch("task");
			taskFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			taskFetch.Entity.Filter.Where("gpservicecallid", "eq", serviceCallId);
			// Order matters, because each task is compared only with the previous task that had a
			// hierarchy, so parents must precede their children by line number.
			taskFetch.Entity.OrderBy("gptasklinenumber");

			var tasks = DynamicRepository.ExecuteFetch<task>(taskFetch, true).ToList();
			if (tasks != null)
			{
				var previousHierarchy = string.Empty;
				foreach (var task in tasks)
				{
					// Tasks without a hierarchy neither get checked nor change the tracked
					// hierarchy or skip state.
					if (string.IsNullOrEmpty(task.taskhierarchy))
						continue;

					// The comparison is a plain string prefix against the previous hierarchy:
					// after 1.1 the sibling 1.2 is not a child, and 10 after 1 counts as one. A
					// repeated or first hierarchy leaves hasParentHierarchy unchanged.
					if (!string.IsNullOrEmpty(previousHierarchy) && previousHierarchy != task.taskhierarchy)
					{
						if (task.taskhierarchy.StartsWith(previousHierarchy))
							hasParentHierarchy = true;
						else
							hasParentHierarchy = false;

						previousHierarchy = task.taskhierarchy;
					}
					else
						previousHierarchy = task.taskhierarchy;

					// A child of a subtree being skipped keeps checkHierarchy true without a
					// query; any other task looks up its own skip responses.
					if (!checkHierarchy || !hasParentHierarchy)
					{
						//Add check for CanSkip task reponse. If the parent hierarchy has a CanSkip response attached, add checkHierarchy = true;
						var taskRespFetch = new Fetch("taskresponse");
						taskRespFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
						taskRespFetch.Entity.Filter.Where("canskip", "eq", 1);
						taskRespFetch.Entity.Filter.Where("taskid", "eq", task.Id);
						var hierRespFetch = DynamicRepository.ExecuteFetch<taskresponse>(taskRespFetch, true).ToList();
						if (hierRespFetch.Count >= 1)
						{
							// A skip response only counts when it is answered with 1. A matching
							// row with no integer answer does not count.
							if (hierRespFetch.Any(tr => tr.canskip && tr.integerresponse == 1))
							{
								checkHierarchy = true;
								// The skipping task itself is left unchecked; a task with no
								// answered skip clears checkHierarchy, ending the skipped subtree.
								continue;
							}
							else
								checkHierarchy = false;
						}
						else
							checkHierarchy = false;
					}

					if (!checkHierarchy)
					{
						taskresponse taskResp = new taskresponse();
						// The loop continues after a hit, so later tasks are still queried.
						if (taskResp.IsMissingRequiredTaskResponse(task.Id))
							missingRequiredResponse = true;
					}
				}
			}
			return missingRequiredResponse;
		}

		/// <summary>
		/// Hidden from editor completion; passes the logical name to the base.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public servicecall()
			: base("servicecall")
		{
		}

		/// <summary>
		/// Reference attributes hold IReference values, and nullable types let absent values read
		/// as null.
		/// </summary>
		public IReference callresolutionid { get { return (IReference)this["callresolutionid"]; } set { this["callresolutionid"] = value; } }
		public string callstatusid { get { return (string)this["callstatusid"]; } set { this["callstatusid"] = value; } }
		public IReference calltypeid { get { return (IReference)this["calltypeid"]; } set { this["calltypeid"] = value; } }
		public DateTime? completiondate { get { return (DateTime? )this["completiondate"]; } set { this["completiondate"] = value; } }
		public IReference contractid { get { return (IReference)this["contractid"]; } set { this["contractid"] = value; } }
		public IReference createdby { get { return (IReference)this["createdby"]; } set { this["createdby"] = value; } }
		public DateTime? createdon { get { return (DateTime? )this["createdon"]; } set { this["createdon"] = value; } }
		public IReference customerid { get { return (IReference)this["customerid"]; } set { this["customerid"] = value; } }
		public DateTime? dateofcall { get { return (DateTime? )this["dateofcall"]; } set { this["dateofcall"] = value; } }
		public string description { get { return (string)this["description"]; } set { this["description"] = value; } }
		public IReference employeeid { get { return (IReference)this["employeeid"]; } set { this["employeeid"] = value; } }
		public IReference equipmentid { get { return (IReference)this["equipmentid"]; } set { this["equipmentid"] = value; } }
		public decimal? estimatehours { get { return (decimal? )this["estimatehours"]; } set { this["estimatehours"] = value; } }
		public string gpcalleremailaddress { get { return (string)this["gpcalleremailaddress"]; } set { this["gpcalleremailaddress"] = value; } }
		public string gpcallername { get { return (string)this["gpcallername"]; } set { this["gpcallername"] = value; } }
		public string gpcallerphone { get { return (string)this["gpcallerphone"]; } set { this["gpcallerphone"] = value; } }
		public string gpcalltype { get { return (string)this["gpcalltype"]; } set { this["gpcalltype"] = value; } }
		public string gpcustomernumber { get { return (string)this["gpcustomernumber"]; } set { this["gpcustomernumber"] = value; } }
		public string gpequipmentid { get { return (string)this["gpequipmentid"]; } set { this["gpequipmentid"] = value; } }
		public string gplocationnumber { get { return (string)this["gplocationnumber"]; } set { this["gplocationnumber"] = value; } }
		public string gpproblemtype { get { return (string)this["gpproblemtype"]; } set { this["gpproblemtype"] = value; } }
		public string gpservicecallid { get { return (string)this["gpservicecallid"]; } set { this["gpservicecallid"] = value; } }
		public string gptechnicianid { get { return (string)this["gptechnicianid"]; } set { this["gptechnicianid"] = value; } }
		public string gpuserdefine1 { get { return (string)this["gpuserdefine1"]; } set { this["gpuserdefine1"] = value; } }
		public string gpuserdefine2 { get { return (string)this["gpuserdefine2"]; } set { this["gpuserdefine2"] = value; } }
		public string gpuserdefine3 { get { return (string)this["gpuserdefine3"]; } set { this["gpuserdefine3"] = value; } }
		public string gpuserdefine4 { get { return (string)this["gpuserdefine4"]; } set { this["gpuserdefine4"] = value; } }
		/// <summary>
		/// id and isinternal unbox to non-nullable types, so reading them throws when the attribute
		/// holds null.
		/// </summary>
		public Guid id { get { return (Guid)this["id"]; } set { this["id"] = value; } }
		public bool isinternal { get { return (bool)this["isinternal"]; } set { this["isinternal"] = value; } }
		public IReference locationid { get { return (IReference)this["locationid"]; } set { this["locationid"] = value; } }
		public IReference modifiedby { get { return (IReference)this["modifiedby"]; } set { this["modifiedby"] = value; } }
		public DateTime? modifiedon { get { return (DateTime? )this["modifiedon"]; } set { this["modifiedon"] = value; } }
		public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
		public IReference primarytechemployeeid { get { return (IReference)this["primarytechemployeeid"]; } set { this["primarytechemployeeid"] = value; } }
		public string priority { get { return (string)this["priority"]; } set { this["priority"] = value; } }
		public IReference problemtypeid { get { return (IReference)this["problemtypeid"]; } set { this["problemtypeid"] = value; } }
		public string purchaseorder { get { return (string)this["purchaseorder"]; } set { this["purchaseorder"] = value; } }
		public IReference userdefine1id { get { return (IReference)this["userdefine1id"]; } set { this["userdefine1id"] = value; } }
		public IReference userdefine2id { get { return (IReference)this["userdefine2id"]; } set { this["userdefine2id"] = value; } }
	}
}
