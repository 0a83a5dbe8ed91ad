/*
 * Wraps a task record in typed properties over the DynamicEntity indexer, where each getter casts
 * the stored object to the declared type. It also adds two static queries keyed by a task id: one
 * loads the task's subtask records and the other only checks whether any taskmaterial record
 * points at the task. The string constants hold attribute names as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="task"/>: a task of a service call for one piece of equipment.
	/// </summary>
	public class task : DynamicEntity
	{
		/// <summary>
		/// The new modifier hides the base class's EntityName member; the constructor passes this
		/// value to the base, which ties instances of this class to the task entity.
		/// </summary>
		public new const string EntityName = "task";
		public const string equipmentidSN = "equipmentid";
		public const string gpequipmentidSN = "gpequipmentid";
		public const string gpservicecallidSN = "gpservicecallid";
		public const string servicecallidSN = "servicecallid";

		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public task() : base(EntityName) {}

		/// <summary>
		/// Subtasks of the task.
		/// </summary>
		public static IEnumerable<subtask> GetSubTasks(Guid taskId)
		{
			// Filters subtask records on their taskid attribute, which is equal to the given task
			// id.
			var fetch = new Fetch("subtask");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("taskid", taskId);
			// ToList runs the fetch at once, so the query happens during this call and not later
			// when the caller enumerates the result.
			return DynamicRepository.ExecuteFetch<subtask>(fetch).ToList();
		}

		/// <summary>
		/// True when materials are recorded for the task.
		/// </summary>
		public static bool HasTaskMaterial(Guid taskId)
		{
			var fetch = new Fetch("taskmaterial");
			// Only the id attribute is requested, because the result is used just to test whether
			// a row exists.
			fetch.Entity.AddAttribute("id", false);
			fetch.Entity.Filter.Where("taskid", taskId);
			// Any returns true as soon as one record comes back, and an empty result gives false.
			return DynamicRepository.ExecuteFetch<taskmaterial>(fetch).Any();
		}

		/// <summary>
		/// The nullable casts used here and in the other nullable properties read an unset or null
		/// value back as null.
		/// </summary>
		public System.DateTime? completiondate
		{
			get { return (System.DateTime?)this["completiondate"];}
			set { this["completiondate"] = value;}
		}

		public string description
		{
			get { return (string)this["description"];}
			set { this["description"] = value;}
		}

		public IReference equipmentid
		{
			get { return (IReference)this["equipmentid"];}
			set { this["equipmentid"] = value;}
		}

		public string gpequipmentid
		{
			get { return (string)this["gpequipmentid"];}
			set { this["gpequipmentid"] = value;}
		}

		public string gpservicecallid
		{
			get { return (string)this["gpservicecallid"];}
			set { this["gpservicecallid"] = value;}
		}

		public string gpsublocationid
		{
			get { return (string)this["gpsublocationid"];}
			set { this["gpsublocationid"] = value;}
		}

		public string gpsubtaskcode
		{
			get { return (string)this["gpsubtaskcode"];}
			set { this["gpsubtaskcode"] = value;}
		}

		public int? gpsubtasklinenumber
		{
			get { return (int?)this["gpsubtasklinenumber"];}
			set { this["gpsubtasklinenumber"] = value;}
		}

		public string gptaskcode
		{
			get { return (string)this["gptaskcode"];}
			set { this["gptaskcode"] = value;}
		}

		public string gptasklevel
		{
			get { return (string)this["gptasklevel"];}
			set { this["gptasklevel"] = value;}
		}

		public int? gptasklinenumber
		{
			get { return (int?)this["gptasklinenumber"];}
			set { this["gptasklinenumber"] = value;}
		}

		public string gptasklistid
		{
			get { return (string)this["gptasklistid"];}
			set { this["gptasklistid"] = value;}
		}

		/// <summary>
		/// Unlike the nullable properties, this cast unboxes to Guid, so a null value from the
		/// indexer throws NullReferenceException instead of giving an empty Guid.
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			set { this["id"] = value;}
		}

		public string name
		{
			get { return (string)this["name"];}
			set { this["name"] = value;}
		}

		public int? recordlevel
		{
			get { return (int?)this["recordlevel"];}
			set { this["recordlevel"] = value;}
		}

		public IReference servicecallid
		{
			get { return (IReference)this["servicecallid"];}
			set { this["servicecallid"] = value;}
		}

		public string taskhierarchy
		{
			get { return (string)this["taskhierarchy"];}
			set { this["taskhierarchy"] = value;}
		}

		public IReference taskstatusid
		{
			get { return (IReference)this["taskstatusid"];}
			set { this["taskstatusid"] = value;}
		}
	}
}
