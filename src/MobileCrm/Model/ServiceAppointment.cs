/*
 * ServiceAppointment exposes typed properties over the DynamicEntity attribute store of
 * serviceappointment records; each getter casts the stored value and each setter writes it back
 * under the same lowercase attribute name, with no further logic.
 */
using System;
using MobileCrm.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    public class ServiceAppointment : DynamicEntity
    {
        /// <summary>
        /// Hidden from IntelliSense; hands the entity name serviceappointment to the base.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ServiceAppointment()
            : base("serviceappointment")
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

        public DateTime? CreatedOn 
        { 
            get { return (DateTime?)this["createdon"]; } 
            set { this["createdon"] = value; }
        }

        public string Location 
        { 
            get { return (string)this["location"]; } 
            set { this["location"] = value; }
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
        /// Casts the stored value to the enum; as with StatusCode, a null value makes the unboxing
        /// cast throw.
        /// </summary>
        public ServiceAppointmentPriority PriorityCode 
        { 
            get { return (ServiceAppointmentPriority)this["prioritycode"]; } 
            set { this["prioritycode"] = value; }
        }

        public IReference RegardingObjectId 
        { 
            get { return (IReference)this["regardingobjectid"]; } 
            set { this["regardingobjectid"] = value; }
        }

        /// <summary>
        /// Both schedule times are nullable and stored independently; nothing here checks their
        /// order.
        /// </summary>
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

        public IReference ServiceId 
        { 
            get { return (IReference)this["serviceid"]; } 
            set { this["serviceid"] = value; }
        }

        public ServiceAppointmentStatus StatusCode 
        { 
            get { return (ServiceAppointmentStatus)this["statuscode"]; } 
            set { this["statuscode"] = value; }
        }

        public string Subject 
        { 
            get { return (string)this["subject"]; } 
            set { this["subject"] = value; }
        }

    }
}
