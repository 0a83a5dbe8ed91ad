namespace MobileCrm.Model {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvaren.UI;
	using MobileCrm.Data;
	using MobileCrm.Data.FetchXml;

	public class taskresponse : DynamicEntity {

		/* Task Response Note    responsetype >> T-SQL server response
		 * 1 = String - SQL nvarchar(4000)                 Yes/No      -- stringresponse
		 * 2 = Numeric - SQL decimal(15,5)                 No/Skip     -- numericresponse
		 * 3 = Integer - SQL int                           Numeric     -- integerresponse
		 * 4 = Integer - SQL int                           Meter+      -- integerresponse
		 * 5 = String - SQL nvarchar(4000)                 Device/Task -- stringresponse
		 * 6 = Text - SQL varchar(max)                     String/Text -- textresponse
		 * 8 = DateTime -- T-SQL DateTime                              -- dateresponse
		 * 7 = Vehicle Position# -- T-SQL int                          -- integerresponse
		 */

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public taskresponse() : base("taskresponse") {
		}

		public Type GetResponseType() {
			int responseType = Convert.ToInt32(this["responsetype"]);
			switch (responseType) {
				case 1:			//stringresponse
				case 6:			//textresponse			
					return typeof(string);
				case 2:			//numericresponse
					return typeof(decimal);
				case 3:			//integerresponse		
					return typeof(int);
				case 4:			//integerresponse		
				case 5:			//stringresponse		
				case 7:			//integerresponse		
					return typeof(IDetailItemLink);
				case 8:			//dateresponse
					return typeof(DateTime);
				default:
					throw new Exception(String.Format("Couldn't determine type for, Task code: {0} Task Label: {1} Task Line # {2} Task Response Type Number: {3}  .", this["gptaskcode"], this["responselabel"], this["gptasklinenumber"], this["responsetype"]));
			}
		}
	
		public object GetResponseValue() {
			int responseType = Convert.ToInt32(this["responsetype"]);
			switch (responseType) {
				case 5:
				case 1:
					if (this["stringresponse"] != null) { //stringresponse
						if (!String.IsNullOrWhiteSpace(Convert.ToString(this["stringresponse"]))) { //stringresponse
							return this["stringresponse"];
						} else {
							return null; //How do we handle strings empty string, so far null seems to work.
						}
					}
					return null;
				case 2:
					if (this["numericresponse"] != null) { //numericresponse
						if (Convert.ToDecimal(this["numericresponse"]) != decimal.Zero) { //numericresponse
							return this["numericresponse"]; 
						} else {
							return null;	//How do we handle decimals with no values, so far null seems to work.
						}
					}
					return null;
				case 3:
				case 4:
				case 7:
					if (this["integerresponse"] != null) { //integerresponse
						if (Convert.ToInt32(this["integerresponse"]) != 0) { //integerresponse
							return (this["integerresponse"]);
						} else {
							return null; //How do we handle ints with no values, so far null seems to work.
						}
					}
					return null;
				case 6:
					if (this["textresponse"] != null) { //textresponse
						if (!String.IsNullOrWhiteSpace(Convert.ToString(this["textresponse"]))) { //textresponse
							return this["textresponse"];
						} else {
							return null; //How do we handle strings empty string, so far null seems to work.
						}
					}
					return null;
				case 8:
					if (this["dateresponse"] != null) {
						if (Convert.ToDateTime(this["dateresponse"]).Year > 1901) {
							return this["dateresponse"];
						}
					}
					// If not a date is set return a default date
					return new DateTime(1900, 1, 1, 12, 0, 0);
				default:
					throw new Exception(String.Format("Failed to get response for, Task code: {0} Task Label: {1} Task Line # {2}.", this["gptaskcode"], this["responselabel"], this["gptasklinenumber"]));
			}
		}
	
		public void SaveResponseValue(object value)
		{
			int responseType = Convert.ToInt32(this["responsetype"]);
			switch (responseType) {
				case 5:
				case 1:
					this["stringresponse"] = Convert.ToString(value);					//stringresponse
					break;
				case 2:
					this["numericresponse"] = Convert.ToDecimal(value);					//numericresponse
					break;
				case 3:
				case 4:
				case 7:
					this["integerresponse"] = Convert.ToInt32(value);					//integerresponse
					break;
				case 6:
					this["textresponse"] = Convert.ToString(value);						//textresponse
					break;
				case 8:
					this["dateresponse"] = value == null ? DateTime.MinValue : Convert.ToDateTime(value);
					break;

				default:
					throw new Exception(String.Format("Task code: {0} Task Label: {1} Task Line # {2} failed to save.", this["gptaskcode"], this["responselabel"], this["gptasklinenumber"]));
			}

		}

		public bool IsMissingRequiredTaskResponse(Guid TaskId) {
			var taskResponseF = new Fetch("taskresponse");
			taskResponseF.Entity.AddAttributes();
			taskResponseF.Entity.Filter.Where("taskid", TaskId);
			taskResponseF.Entity.OrderBy("linenumber");
			// Load the responses for a given task
			List<taskresponse> tasResponseList = DynamicRepository.ExecuteFetch<taskresponse>(taskResponseF).ToList();
			// Check for a response that has required false && skip true pass according to task definition
			if (tasResponseList.Any(tr => tr.canskip && (tr.integerresponse == 1))) {
				return false;
			}
			foreach (var tr in tasResponseList) {
				// If task responce if required
				if (tr.isrequired) {
					// Check if missing
					if (isTaskResponseNeeded(tr) && !IsParentTaskSkipped(tr)){
						//response found and its missing return true
						return true;
					}
				}
			}
			return false;
		}

		public bool isTaskResponseNeeded(taskresponse response) {
			if (response.responsetype != null) {
				switch (response.responsetype.Value) {
					case 5:
					case 1:
						if (String.IsNullOrWhiteSpace(response.stringresponse)) {
							return true;
						}
						break;
					case 2:
						if (response.numericresponse == null || response.numericresponse == default(decimal)) {
							return true;
						}
						break;
					case 3:
					case 4:
					case 7:
						if (response.integerresponse == null || response.integerresponse.Value == 0) {
							return true;
						}
						break;
					case 6:
						if (String.IsNullOrWhiteSpace(response.textresponse)) {
							return true;
						}
						break;
					case 8:
						if (response.dateresponse == null || !(response.dateresponse.Value.Year > 1901)) {
							return true;
						}
						break;
				}
			}
			return false;
		}

		public bool IsParentTaskSkipped(taskresponse response) {
			/* Will return true if there is a parent task that has been skipped
			 * To determine if a task already has been skipped we do another query for the tasks related to the task in question. 
			 * Next we filter these tasks by looking at their hierarcy.  
			 * If we are looking at task 0000.0002 we will filter the list of task to tasks that start with 0000 this is our base task, 
			 * next we remove any tasks that are larger than "gptasklinenumber" 0000.0002. At this point the list contains tasks 
			 * with hierarcy's of 0000.0001 and 0000.0002.  
			 * First we remove any task responses that do not allow skipping. 
			 * Next we remove the lower arch task par example 0000.0001 we do this by comparing the length of the hierarcy and check the base. 0000 == 0000. 
			 * Next we check if the task has already been skipped if so we do not force the user to enter their response. 
			*/ 
			bool skipFound = false;
			var entityTask = new Fetch("task");
			entityTask.Entity.AddAttributes();
			entityTask.Entity.Filter.Where("id", response.taskid.Id); //The task that owns this task response
			entityTask.Entity.OrderBy("taskhierarchy");
			// Should have 1 task loaded
			foreach (var taskInQuestion in DynamicRepository.ExecuteFetch<task>(entityTask, true).ToList()) {
				if (!string.IsNullOrEmpty(taskInQuestion.taskhierarchy)) {
					string taskHierarcyBase = taskInQuestion.taskhierarchy.Substring(0, 4);
					//Get all the task's responses for the given service call id
					var entityTaskF = new Fetch("task");
					entityTaskF.Entity.AddAttributes();
					entityTaskF.Entity.Filter.Where("gpservicecallid", taskInQuestion.gpservicecallid);
					entityTaskF.Entity.Filter.Where("gptasklinenumber", "le", taskInQuestion.gptasklinenumber);
					entityTaskF.Entity.Filter.StartsWith("taskhierarchy", taskHierarcyBase);
					entityTaskF.Entity.OrderBy("taskhierarchy");
					var tasks = DynamicRepository.ExecuteFetch<task>(entityTaskF, true).ToList();
					foreach (var t in tasks) {
						if (t.taskhierarchy.Length <= taskInQuestion.taskhierarchy.Length) {
							if (t.taskhierarchy.Length < taskInQuestion.taskhierarchy.Length || (t.taskhierarchy.Length == taskInQuestion.taskhierarchy.Length && t.taskhierarchy == taskInQuestion.taskhierarchy)) {
								//Same Service Call make sure it has already been skipped for required responces
								var entityTaskResponceF = new Fetch("taskresponse");
								entityTaskResponceF.Entity.AddAttributes();
								entityTaskResponceF.Entity.Filter.Where("taskid", t.Id);
								entityTaskResponceF.Entity.Filter.Where("canskip", true);
								entityTaskResponceF.Entity.OrderBy("linenumber");
								// Load the responses for a given task
								List<taskresponse> tasResponseList = DynamicRepository.ExecuteFetch<taskresponse>(entityTaskResponceF).ToList();
								// Check for a response that has required false && skip true pass according to task definition
								if (tasResponseList.Any(tr => tr.canskip && (tr.integerresponse == 1))) {
									skipFound = true;
									break;
								}
							}
						}
					}
				}
			}
			return skipFound;
		}

		public bool canskip {
			get { return (bool)this["canskip"]; }
			set { this["canskip"] = value; }
		}

		public IReference createdby {
			get { return (IReference)this["createdby"]; }
			set { this["createdby"] = value; }
		}

		public DateTime? createdon {
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public DateTime? dateresponse {
			get { return (DateTime?)this["dateresponse"]; }
			set { this["dateresponse"] = value; }
		}

		public string gpcustomernumber {
			get { return (string)this["gpcustomernumber"]; }
			set { this["gpcustomernumber"] = value; }
		}

		public string gpequipmentid {
			get { return (string)this["gpequipmentid"]; }
			set { this["gpequipmentid"] = value; }
		}

		public string gplocationnumber {
			get { return (string)this["gplocationnumber"]; }
			set { this["gplocationnumber"] = value; }
		}

		public string gprepairtaskcode {
			get { return (string)this["gprepairtaskcode"]; }
			set { this["gprepairtaskcode"] = value; }
		}

		public string gpresponselistid {
			get { return (string)this["gpresponselistid"]; }
			set { this["gpresponselistid"] = value; }
		}

		public int? gpsequencenumber {
			get { return (int?)this["gpsequencenumber"]; }
			set { this["gpsequencenumber"] = value; }
		}

		public string gpservicecallid {
			get { return (string)this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}

		public string gpsublocationid {
			get { return (string)this["gpsublocationid"]; }
			set { this["gpsublocationid"] = value; }
		}

		public string gptaskcode {
			get { return (string)this["gptaskcode"]; }
			set { this["gptaskcode"] = value; }
		}

		public int? gptasklinenumber {
			get { return (int?)this["gptasklinenumber"]; }
			set { this["gptasklinenumber"] = value; }
		}

		public string gptasklistid {
			get { return (string)this["gptasklistid"]; }
			set { this["gptasklistid"] = value; }
		}

		public int? gpvehiclepositionresponse {
			get { return (int?)this["gpvehiclepositionresponse"]; }
			set { this["gpvehiclepositionresponse"] = value; }
		}

		public int? gpvehicletypeposition {
			get { return (int?)this["gpvehicletypeposition"]; }
			set { this["gpvehicletypeposition"] = value; }
		}

		public Guid id {
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public int? integerresponse {
			get { return (int?)this["integerresponse"]; }
			set { this["integerresponse"] = value; }
		}

		public bool isrequired {
			get { return (bool)this["isrequired"]; }
			set { this["isrequired"] = value; }
		}

		public int? linenumber {
			get { return (int?)this["linenumber"]; }
			set { this["linenumber"] = value; }
		}

		public IReference modifiedby {
			get { return (IReference)this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}

		public DateTime? modifiedon {
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string name {
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public decimal? numericresponse {
			get { return (decimal?)this["numericresponse"]; }
			set { this["numericresponse"] = value; }
		}

		public string responselabel {
			get { return (string)this["responselabel"]; }
			set { this["responselabel"] = value; }
		}

		public int? responsetype {
			get { return (int?)this["responsetype"]; }
			set { this["responsetype"] = value; }
		}

		public string responsevalue {
			get { return (string)this["responsevalue"]; }
			set { this["responsevalue"] = value; }
		}

		public string stringresponse {
			get { return (string)this["stringresponse"]; }
			set { this["stringresponse"] = value; }
		}

		public IReference taskid {
			get { return (IReference)this["taskid"]; }
			set { this["taskid"] = value; }
		}

		public string textresponse {
			get { return (string)this["textresponse"]; }
			set { this["textresponse"] = value; }
		}
	}

}
