/*
 * Task exposes typed properties over the DynamicEntity attribute store of task records and adds
 * one static check that maps a TaskStatus onto an inherited, name-based IsEditableStatus overload.
 */
using System;
using MobileCrm.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    public class Task : DynamicEntity
    {

        /// <summary>
        /// Casts the enum to its integer value and passes it, with the entity name task, to the
        /// inherited IsEditableStatus(string, int), returning that result.
        /// </summary>
        public static bool IsEditableStatus(TaskStatus status)
        {
            return IsEditableStatus("task", (int)status);
        }

        /// <summary>
        /// Hidden from IntelliSense; passes the entity name task to the base.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Task()
            : base("task")
        {
        }

        /// <summary>
        /// Unboxes to a non-nullable Guid, so a null stored value makes the read throw a
        /// NullReferenceException.
        /// </summary>
        public Guid ActivityId 
        { 
            get { return (Guid)this["activityid"]; } 
            set { this["activityid"] = value; }
        }

        /// <summary>
        /// Nullable int, so a duration that was never recorded reads as null rather than 0.
        /// </summary>
        public int? ActualDurationMinutes 
        { 
            get { return (int?)this["actualdurationminutes"]; } 
            set { this["actualdurationminutes"] = value; }
        }

        public DateTime? CreatedOn 
        { 
            get { return (DateTime?)this["createdon"]; } 
            set { this["createdon"] = value; }
        }

        public string Description 
        { 
            get { return (string)this["description"]; } 
            set { this["description"] = value; }
        }

        public DateTime? ModifiedOn 
        { 
            get { return (DateTime?)this["modifiedon"]; } 
            set { this["modifiedon"] = value; }
        }

        public IReference OwnerId 
        { 
            get { return (IReference)this["ownerid"]; } 
            set { this["ownerid"] = value; }
        }

        /// <summary>
        /// Enum cast of the stored value; as with StatusCode, a null value makes the unboxing
        /// throw.
        /// </summary>
        public TaskPriority PriorityCode 
        { 
            get { return (TaskPriority)this["prioritycode"]; } 
            set { this["prioritycode"] = value; }
        }

        public IReference RegardingObjectId 
        { 
            get { return (IReference)this["regardingobjectid"]; } 
            set { this["regardingobjectid"] = value; }
        }

        public DateTime? ScheduledEnd 
        { 
            get { return (DateTime?)this["scheduledend"]; } 
            set { this["scheduledend"] = value; }
        }

        public DateTime? ScheduledStart 
        { 
            get { return (DateTime?)this["scheduledstart"]; } 
            set { this["scheduledstart"] = value; }
        }

        public TaskStatus StatusCode 
        { 
            get { return (TaskStatus)this["statuscode"]; } 
            set { this["statuscode"] = value; }
        }

        public string Subject 
        { 
            get { return (string)this["subject"]; } 
            set { this["subject"] = value; }
        }

    }
}
