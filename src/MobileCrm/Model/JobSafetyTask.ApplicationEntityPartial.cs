/*
 * Builds the job safety checklist for an appointment from stored template rows, and gives each
 * task's responses a typed way to get and set their answer. LoadTasks reads the tasks already
 * stored for the appointment. With none, it copies every Activity and Menu template into a new
 * task; otherwise it copies only the templates that have no matching task yet. Each new Activity
 * task then either takes over the responses already stored for its code, task list, service call
 * and GP appointment, or gets new responses copied from the Response templates for its code and
 * list. Both entity classes expose their attributes as typed properties over the DynamicEntity
 * indexer.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MobileCrm.Model
{
    /// <summary>
    /// One checklist line of an appointment, created from a template row; the static methods below
    /// hold all of the generation logic and are reached only through LoadTasks.
    /// </summary>
    public class jobsafetytask : DynamicEntity
    {
    	public new const string EntityName = "jobsafetytask";
        /// <summary>
        /// Can be called again for the same appointment: the first branch adds only templates that
        /// have no task yet, and it leaves existing tasks and the values entered on them unchanged.
        /// </summary>
        public static void LoadTasks(IReference appointmentReference)
        {
            // Tasks are found by the appointment Guid in appointmentid, which CreateNewTask sets
            // from appointmentReference, so tasks made by an earlier call are found here.
            var existingTask = GetTasks(appointmentReference.Id);

            if (existingTask.Any())
            {
                GetNewTask(appointmentReference.Id, existingTask, appointmentReference);              
            }
            else
            {
                // The appointment is loaded once, not once per template, because each new task
                // copies its GP service call and GP appointment numbers.
                var appointEntity = DynamicEntity.LoadByPK<appointment>("appointment", appointmentReference.Id);

                foreach (var task in GetJobSafetyTaskListTemplate())
                {
                    CreateNewTask(task, appointEntity, appointmentReference);
                }
            }
        }

        private static void GetNewTask(Guid id, List<jobsafetytask> existingTask, IReference appointmentReference)
        {            
            // The id is the same appointmentReference.Id that LoadTasks used to read the existing
            // tasks.
            var appointEntity = DynamicEntity.LoadByPK<appointment>("appointment", id);

            foreach (var task in GetJobSafetyTaskListTemplate())
            {
                // The stored task code is trimmed on creation, so the template code is trimmed
                // the same way before it is compared here.
                if (!existingTask.Any(et => et.gptasklinenumber == task.gptasklinenumber && et.tasklistid == task.tasklistid && et.gptaskcode == task.gptaskcode.TrimEnd()))
                {
                    CreateNewTask(task, appointEntity, appointmentReference);
                }
            }
        }

        /// <summary>
        /// Only Activity and Menu rows become tasks; Response rows are read separately, for each
        /// task, by GetResponseFromTemplate.
        /// </summary>
        private static List<jobsafetytasklisttemplate> GetJobSafetyTaskListTemplate()
        {
            var fetch = new Fetch("jobsafetytasklisttemplate");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.In("recordtype", new[] { (int)RecordType.Activity, (int)RecordType.Menu});
            return DynamicRepository.ExecuteFetch<jobsafetytasklisttemplate>(fetch).ToList();
        }

        /// <summary>
        /// Matches template rows on the code exactly as given, so callers pass the template's own
        /// code rather than the trimmed copy stored on the task.
        /// </summary>
        private static List<jobsafetytasklisttemplate> GetResponseFromTemplate(string gptaskcode, int tasklistid)
        {
            var fetch = new Fetch("jobsafetytasklisttemplate");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("recordtype", (int)RecordType.Response);
            fetch.Entity.Filter.Where("gptaskcode", gptaskcode);
            fetch.Entity.Filter.Where("tasklistid", tasklistid);
            return DynamicRepository.ExecuteFetch<jobsafetytasklisttemplate>(fetch).ToList();
        }

        /// <summary>
        /// Returns an empty list when the appointment has no tasks, which sends LoadTasks into the
        /// full-creation branch.
        /// </summary>
        private static List<jobsafetytask> GetTasks(Guid id)
        {
            var fetch = new Fetch("jobsafetytask");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("appointmentid", id);
            return DynamicRepository.ExecuteFetch<jobsafetytask>(fetch).ToList();
        }

        /// <summary>
        /// Copies one template row into a new task and saves it before any responses are created or
        /// relinked, so the responses refer to a task that is already stored.
        /// </summary>
        private static void CreateNewTask(jobsafetytasklisttemplate task, appointment appointementEntity, IReference appointmentReference)
        {
            var jobSafetyTask = DynamicEntity.CreateNew<jobsafetytask>();
            jobSafetyTask.gpservicecallid = appointementEntity.gpservicecallid;
            jobSafetyTask.gpappointmentid = appointementEntity.gpappointmentid;
            // Setting the reference is what lets GetTasks find this task on later calls to
            // LoadTasks.
            jobSafetyTask.appointmentid = appointmentReference;
            // Trimmed so that the stored code matches the TrimEnd comparison in GetNewTask and the
            // value that TryGetResponses and the new responses use.
            jobSafetyTask.gptaskcode = task.gptaskcode.TrimEnd();
            jobSafetyTask.tasklistid = task.tasklistid;
            jobSafetyTask.gptasklinenumber = task.gptasklinenumber;
            jobSafetyTask.taskstatusid = task.taskstatusid;
            // The template value is converted to a bool because the task's booleanresponse
            // property is a non-nullable bool.
            jobSafetyTask.booleanresponse = Convert.ToBoolean(task.booleanresponse);
            // The template attribute is estimatedhours and the task attribute is estimatehours;
            // the names differ on purpose and both must be kept.
            jobSafetyTask.estimatehours = task.estimatedhours;
            jobSafetyTask.taskdescription = task.taskdescription;
            jobSafetyTask.completiondate = task.completiondate;
            jobSafetyTask.numericresponse1 = task.numericresponse1;
            jobSafetyTask.numericresponse2 = task.numericresponse2;
            jobSafetyTask.numericresponse3 = task.numericresponse3;
            jobSafetyTask.Save();

            // Menu rows get no responses; only Activity rows go on to the response step.
            if (task.recordtype == (int)RecordType.Activity)
            {
                // The untrimmed template code goes along for the template lookup, while
                // CreateResponseForTask reads the task's trimmed code for its lookup of stored
                // responses.
                CreateResponseForTask(jobSafetyTask, task.gptaskcode, Convert.ToInt32(task.tasklistid));
            }
        }

        /// <summary>
        /// Links responses to a freshly saved task: it reuses matching stored responses when any
        /// exist, and otherwise creates them from Response templates. It never does both for the
        /// same task.
        /// </summary>
        private static void CreateResponseForTask(jobsafetytask jobSafetyTask, string gptaskcode, int gptasklistid)
        {
            // Uses the task's trimmed code, because responses created below store that same
            // trimmed value.
            var existingResponse = TryGetResponses(jobSafetyTask.gptaskcode, jobSafetyTask.tasklistid, jobSafetyTask.gpservicecallid, jobSafetyTask.gpappointmentid);

            if (existingResponse.Any())
            {
                // Responses already linked to this task are skipped. All other matches for the
                // same code, list, service call and GP appointment are relinked to this task and
                // saved one by one. This branch adds no responses from templates, even if new
                // Response templates exist.
                foreach (var response in existingResponse.Where(er => er.jobsafetytaskid.Id != jobSafetyTask.id))
                {
                    response.jobsafetytaskid = jobSafetyTask;
                    response.Save();
                }
            }                  
            else            
            {
                // Reached only when no stored response matches; the lookup uses the untrimmed
                // template code and integer list id passed in by CreateNewTask.
                var task = GetResponseFromTemplate(gptaskcode, gptasklistid);
                
                // With no Response templates the task is left without responses, and nothing else
                // is saved.
                if(!task.Any())
                {
                    return;
                }

                foreach (var t in task)
                {                
                    var jobSafetyTaskResponse = DynamicEntity.CreateNew<jobsafetytaskresponse>();
                    // The reference carries the task id with the localized entity name as its
                    // display text, instead of the task object used in the relink branch above.
                    jobSafetyTaskResponse.jobsafetytaskid = new Reference(jobSafetyTask.id, "jobsafetytask", Localization.Get("jobsafetytask"));
                    jobSafetyTaskResponse.gpappointmentid = jobSafetyTask.gpappointmentid;
                    jobSafetyTaskResponse.gpservicecallid = jobSafetyTask.gpservicecallid;
                    // The trimmed task code is stored, so a later TryGetResponses for the same
                    // task finds these rows.
                    jobSafetyTaskResponse.gptaskcode = jobSafetyTask.gptaskcode;
                    jobSafetyTaskResponse.gptasklinenumber = t.gptasklinenumber;
                    jobSafetyTaskResponse.textresponse = t.textresponse;
                    // The template's dropdown value becomes responsevalue, which GetResponseValue
                    // returns for List and Camera response types.
                    jobSafetyTaskResponse.responsevalue = t.dropdownresponse;
                    jobSafetyTaskResponse.tasklistid = t.tasklistid;
                    jobSafetyTaskResponse.responselistid = t.responselistid; 
                    jobSafetyTaskResponse.responsetype = t.responsetype;
                    jobSafetyTaskResponse.responselabel = t.responselabel;                    
                    jobSafetyTaskResponse.Save();
                }                            
            }
        }

        /// <summary>
        /// Finds responses by code, task list, service call and GP appointment all together; the
        /// task list id must not be null.
        /// </summary>
        private static List<jobsafetytaskresponse> TryGetResponses(string gptaskcode, int? tasklistid, string gpservicecallid, string gpappointmentid)
        {
            // A null list id is rejected with ArgumentNullException instead of being used as a
            // filter value.
            if (tasklistid == null)
            {
                throw new ArgumentNullException("tasklistid");
            }

            var fetch = new Fetch("jobsafetytaskresponse");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("gptaskcode", gptaskcode);
            fetch.Entity.Filter.Where("tasklistid", tasklistid);
            fetch.Entity.Filter.Where("gpservicecallid", gpservicecallid);
            fetch.Entity.Filter.Where("gpappointmentid", gpappointmentid);
            return DynamicRepository.ExecuteFetch<jobsafetytaskresponse>(fetch).ToList();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public jobsafetytask() : base("jobsafetytask")
        {
        }

        /// <summary>
        /// Each property below reads or writes the attribute of the same name through the
        /// DynamicEntity indexer and casts it to the property type.
        /// </summary>
        public IReference appointmentid
        {
            get { return (IReference)this["appointmentid"]; }
            set { this["appointmentid"] = value; }
        }

        public bool booleanresponse
        {
            get { return (bool)this["booleanresponse"]; }
            set { this["booleanresponse"] = value; }
        }

        public DateTime? completiondate
        {
            get { return (DateTime?)this["completiondate"]; }
            set { this["completiondate"] = value; }
        }

        public IReference createdby
        {
            get { return (IReference)this["createdby"]; }
            set { this["createdby"] = value; }
        }

        public DateTime? createdon
        {
            get { return (DateTime?)this["createdon"]; }
            set { this["createdon"] = value; }
        }

        public string dropdownresponse
        {
            get { return (string)this["dropdownresponse"]; }
            set { this["dropdownresponse"] = value; }
        }

        public IReference equipmentid
        {
            get { return (IReference)this["equipmentid"]; }
            set { this["equipmentid"] = value; }
        }

        public decimal? estimatehours
        {
            get { return (decimal?)this["estimatehours"]; }
            set { this["estimatehours"] = value; }
        }

        public string gpappointmentid
        {
            get { return (string)this["gpappointmentid"]; }
            set { this["gpappointmentid"] = value; }
        }

        public string gpservicecallid
        {
            get { return (string)this["gpservicecallid"]; }
            set { this["gpservicecallid"] = value; }
        }

        public string gptaskcode
        {
            get { return (string)this["gptaskcode"]; }
            set { this["gptaskcode"] = value; }
        }

        public int? gptasklinenumber
        {
            get { return (int?)this["gptasklinenumber"]; }
            set { this["gptasklinenumber"] = value; }
        }

        public Guid id
        {
            get { return (Guid)this["id"]; }
            set { this["id"] = value; }
        }

        public IReference modifiedby
        {
            get { return (IReference)this["modifiedby"]; }
            set { this["modifiedby"] = value; }
        }

        public DateTime? modifiedon
        {
            get { return (DateTime?)this["modifiedon"]; }
            set { this["modifiedon"] = value; }
        }

        public string name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        public decimal? numericresponse1
        {
            get { return (decimal?)this["numericresponse1"]; }
            set { this["numericresponse1"] = value; }
        }

        public decimal? numericresponse2
        {
            get { return (decimal?)this["numericresponse2"]; }
            set { this["numericresponse2"] = value; }
        }

        public decimal? numericresponse3
        {
            get { return (decimal?)this["numericresponse3"]; }
            set { this["numericresponse3"] = value; }
        }

        public int? sequencenumber
        {
            get { return (int?)this["sequencenumber"]; }
            set { this["sequencenumber"] = value; }
        }

        public IReference sublocationid
        {
            get { return (IReference)this["sublocationid"]; }
            set { this["sublocationid"] = value; }
        }

        public string taskdescription
        {
            get { return (string)this["taskdescription"]; }
            set { this["taskdescription"] = value; }
        }

        public int? tasklistid
        {
            get { return (int?)this["tasklistid"]; }
            set { this["tasklistid"] = value; }
        }

        public string tasklisttype
        {
            get { return (string)this["tasklisttype"]; }
            set { this["tasklisttype"] = value; }
        }

        public IReference taskresponseid
        {
            get { return (IReference)this["taskresponseid"]; }
            set { this["taskresponseid"] = value; }
        }

        public int? taskresponsetype
        {
            get { return (int?)this["taskresponsetype"]; }
            set { this["taskresponsetype"] = value; }
        }

        public IReference taskstatusid
        {
            get { return (IReference)this["taskstatusid"]; }
            set { this["taskstatusid"] = value; }
        }

        public string textresponse
        {
            get { return (string)this["textresponse"]; }
            set { this["textresponse"] = value; }
        }
    }

    /// <summary>
    /// One answer row of a task; its responsetype decides which attribute holds the answer and what
    /// type that answer is given as.
    /// </summary>
    public class jobsafetytaskresponse : DynamicEntity
    {
    	public new const string EntityName = "jobsafetytaskresponse";
        /// <summary>
        /// Camera responses map to IDetailItemLink. Every other type, including unknown and missing
        /// ones, maps to string.
        /// </summary>
        public Type GetResponseType()
        {
            // Convert.ToInt32 turns a missing (null) attribute into 0.
            int responsetype = Convert.ToInt32(this["responsetype"]);

            switch(responsetype)
            {
                default:
                    return typeof(string);

                case (int)JobSafetyListType.Camera:
                    return typeof(Renvaren.UI.IDetailItemLink);
            }
        }        

        /// <summary>
        /// List and Camera answers come from responsevalue and Boolean answers from textresponse.
        /// Any other type returns a fixed message string rather than throwing.
        /// </summary>
        public object GetResponseValue()
        {
            int responsetype = Convert.ToInt32(this["responsetype"]);

            switch(responsetype)
            {
                case (int)JobSafetyListType.List:
                case (int)JobSafetyListType.Camera:
                    return this["responsevalue"];

                case (int)JobSafetyListType.Boolean:
                    return this["textresponse"];

                default:
                    return "type not found";
            }
        }

        /// <summary>
        /// Writes to the same attribute that GetResponseValue reads for each type, converting the
        /// value with Convert.ToString, and throws for the types that method answers with its fixed
        /// message. It only sets the attribute; the caller must still call Save.
        /// </summary>
        public void SaveResponseValue(object value)
        {
            int responsetype = Convert.ToInt32(this["responsetype"]);

            switch(responsetype)
            {
                case (int)JobSafetyListType.List:
                case (int)JobSafetyListType.Camera:
                    this["responsevalue"] = Convert.ToString(value);
                    break;

                case (int)JobSafetyListType.Boolean:
                    this["textresponse"] = Convert.ToString(value);
                    break;
                default:
                    throw new Exception("type not found");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public jobsafetytaskresponse() : base("jobsafetytaskresponse")
        {
        }

        public IReference createdby
        {
            get { return (IReference)this["createdby"]; }
            set { this["createdby"] = value; }
        }

        public DateTime? createdon
        {
            get { return (DateTime?)this["createdon"]; }
            set { this["createdon"] = value; }
        }

        public string gpappointmentid
        {
            get { return (string)this["gpappointmentid"]; }
            set { this["gpappointmentid"] = value; }
        }

        public string gpservicecallid
        {
            get { return (string)this["gpservicecallid"]; }
            set { this["gpservicecallid"] = value; }
        }

        public string gptaskcode
        {
            get { return (string)this["gptaskcode"]; }
            set { this["gptaskcode"] = value; }
        }

        public int? gptasklinenumber
        {
            get { return (int?)this["gptasklinenumber"]; }
            set { this["gptasklinenumber"] = value; }
        }

        public Guid id
        {
            get { return (Guid)this["id"]; }
            set { this["id"] = value; }
        }

        public IReference jobsafetytaskid
        {
            get { return (IReference)this["jobsafetytaskid"]; }
            set { this["jobsafetytaskid"] = value; }
        }

        public IReference modifiedby
        {
            get { return (IReference)this["modifiedby"]; }
            set { this["modifiedby"] = value; }
        }

        public DateTime? modifiedon
        {
            get { return (DateTime?)this["modifiedon"]; }
            set { this["modifiedon"] = value; }
        }

        public string name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        public string responselabel
        {
            get { return (string)this["responselabel"]; }
            set { this["responselabel"] = value; }
        }

        public string responselistid
        {
            get { return (string)this["responselistid"]; }
            set { this["responselistid"] = value; }
        }

        /// <summary>
        /// Holds the response type as an int; the three methods above read the raw attribute and
        /// convert it with Convert.ToInt32 instead of using this property.
        /// </summary>
        public int? responsetype
        {
            get { return (int?)this["responsetype"]; }
            set { this["responsetype"] = value; }
        }

        public string responsevalue
        {
            get { return (string)this["responsevalue"]; }
            set { this["responsevalue"] = value; }
        }

        public int? seqnumber
        {
            get { return (int?)this["seqnumber"]; }
            set { this["seqnumber"] = value; }
        }

        public int? tasklistid
        {
            get { return (int?)this["tasklistid"]; }
            set { this["tasklistid"] = value; }
        }

        public string textresponse
        {
            get { return (string)this["textresponse"]; }
            set { this["textresponse"] = value; }
        }
    }
}
