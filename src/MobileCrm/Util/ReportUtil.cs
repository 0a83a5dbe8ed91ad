/*
 * Keeps the report records attached to an appointment in step with setup options, and drives
 * preview requests and the emailing of finished reports. Queries build a Fetch on "report"
 * filtered by objectid (and sometimes name) and run it through DynamicRepository.
 * InitializeReports branches on appointment type and setup options, calling HasReportByName before
 * CreateReport or UpdateReportName so a given report name is added once per appointment.
 * CreateReport saves a report and then an annotation that points at it.
 * PromptEmailForAppointmentCompletion works through a report list one email form at a time,
 * re-entering itself from the form's callback until the list is empty.
 */
using System;
using System.Linq;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Util
{
	public static class ReportUtil
	{
	    #region Constants
        /// <summary>
        /// Status values written to report.status; RequestPreview sets Requested, and
        /// HasReportsQueued searches for it.
        /// </summary>
        public const string Ready = "READY";
        public const string InProgress = "IN PROGRESS";
        public const string Requested = "REQUESTED";
        public const string Failed = "FAILED";
        #region Report Names
        /// <summary>
        /// Report names stored in report.name; existence checks and renames match these strings
        /// exactly, so changing one leaves existing records under the old name unmatched.
        /// </summary>
        public const string INSPECTION_REPORT             = "Inspection Report";
        public const string APPOINTMENT_SUMMARY_REPORT    = "Appointment Summary Report";
        public const string CALL_SUMMARY_REPORT           = "Call Summary Report";
        public const string FIELD_INVOICE_REPORT          = "Field Invoice Report";
        public const string JOB_APPOINTMENT_SUMMARY_REPORT = "Job Appt Summary Report";
        #endregion
        #endregion

        
		/// <summary>
		/// True when any report record has objectid equal to the entity's id, whatever its name or
		/// status; only id is fetched because existence is all that matters.
		/// </summary>
		public static bool HasReports(DynamicEntity entity)
		{
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttribute("id", true);
            fetch.Entity.Filter.Where("objectid", entity.Id);

		    return DynamicRepository.ExecuteFetch(fetch).Any();
		}

        /// <summary>
        /// Adds a name filter to the objectid filter; InitializeAppointmentReports relies on this
        /// to avoid creating the same named report twice for one appointment.
        /// </summary>
        public static bool HasReportByName(DynamicEntity entity, string reportName)
        {
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttribute("id", true);
            fetch.Entity.Filter.Where("objectid", entity.Id);
            fetch.Entity.Filter.Where("name", reportName);

            return DynamicRepository.ExecuteFetch(fetch).Any();
        }

        /// <summary>
        /// Renames the first matching report only; when none matches, nothing is saved. The name
        /// attribute is fetched so the loaded record carries the field being changed.
        /// </summary>
        public static void UpdateReportName(DynamicEntity entity, string reportName, string newName)
        {
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttribute("id", true);
            fetch.Entity.AddAttribute("name", true);
            fetch.Entity.Filter.Where("objectid", entity.Id);
            fetch.Entity.Filter.Where("name", reportName);

            var report = DynamicRepository.ExecuteFetch(fetch).FirstOrDefault();
            if (report != null)
            {
                report.TrySetValue("name", newName);
                report.Save();
            }
        }

        /// <summary>
	    /// Check if this entity has a report still waiting to be generated (report was printed but not generated yet)
	    /// </summary>
	    public static bool HasReportsQueued(DynamicEntity entity)
	    {
            // Passes the Requested status, so only reports asked for by RequestPreview and not yet
            // moved on count as queued.
            if (report.GetReportWithStatus(entity.Id, Requested, "").Any())
            {
                return true;
            }
            
	        return false;
	    }


        public static bool HasReportsWithoutEmails(DynamicEntity entity)
        {
            // Negates report.AllReportsHaveEmails for the entity's id.
            return !report.AllReportsHaveEmails(entity.Id);
        }

		/// <summary>
		/// Whenever a report is to be viewed - it needs to be ensured that the reports first have been created

        /// Whenever an appointment is created
        /// Whenever some values on the appointment are set
        /// Whenever a report is viewed
		/// </summary>
		public static void InitializeReports(DynamicEntity entity)
		{
			// Only appointments get reports; any other entity name leaves everything unchanged.
			if (entity.EntityName == "appointment")
			{
				InitializeAppointmentReports((appointment) entity);
			}
		}

		private static void InitializeAppointmentReports(appointment entityAppointment)
		{
			if (entityAppointment == null) return;
			if (entityAppointment.gpappointmenttype == (int)AppointmentType.ServiceAppointment)
			{
			    // Each option defaults to false, so an option missing from setup turns that report
			    // off.
			    var useFieldInvoicing = SetupOptionLookup.GetSetupOptionValue("UseFieldInvoicing", false);
				var inspectionReport = SetupOptionLookup.GetSetupOptionValue("IsVisualInspectionRegistered", false);
				var appointmentSummaryReport = SetupOptionLookup.GetSetupOptionValue("UseAppointmentResolutionNote", false);

                calltype calltype = null;
				var customerDisableInvoicing = false;
				// The service call supplies the call type and customer used below; if it is not
				// found, calltype stays null and customerDisableInvoicing stays false.
				var entityServiceCall = DynamicEntity.LoadByPK<servicecall>("servicecall", ((Reference)entityAppointment.servicecallid).Id);
				if (entityServiceCall != null)
				{
                    calltype = entityServiceCall.calltypeid != null ? DynamicEntity.LoadByPK<calltype>("calltype", entityServiceCall.calltypeid.Id) : null;
					var entityCustomer = DynamicEntity.LoadByPK<customer>("customer", entityServiceCall.customerid.Id);
					if (entityCustomer != null)
					{
						customerDisableInvoicing = entityCustomer.disablefieldinvoicing;
					}
				}

				if (inspectionReport && calltype != null)
				{
				    // The inspection report needs both the option on and a call type named "OUB"
				    // or "INB".
				    if (calltype.name == "OUB" || calltype.name == "INB")
				    {
				        if (!HasReportByName(entityAppointment, INSPECTION_REPORT))
				        {
				            CreateReport(entityAppointment, entityAppointment, INSPECTION_REPORT);
				        }
				    }
				}

			    // Only one summary report is kept: with UseAppointmentResolutionNote on, an
			    // existing Call Summary Report is renamed to Appointment Summary Report instead of
			    // adding a second record; with it off, the rename runs the other way.
			    if (appointmentSummaryReport)
			    {
			        if (!HasReportByName(entityAppointment, APPOINTMENT_SUMMARY_REPORT))
			        {
			            if (HasReportByName(entityAppointment, CALL_SUMMARY_REPORT))
			            {
			                UpdateReportName(entityAppointment, CALL_SUMMARY_REPORT, APPOINTMENT_SUMMARY_REPORT);
			            }
			            else
			            {
			                CreateReport(entityAppointment, entityAppointment, APPOINTMENT_SUMMARY_REPORT);
			            }

			        }
			    }
			    else
			    {
			    if (!HasReportByName(entityAppointment, CALL_SUMMARY_REPORT))
			    {
			            if (HasReportByName(entityAppointment, APPOINTMENT_SUMMARY_REPORT))
			            {
			                UpdateReportName(entityAppointment, APPOINTMENT_SUMMARY_REPORT, CALL_SUMMARY_REPORT);
			            }
			            else
			            {
					CreateReport(entityAppointment, entityAppointment, CALL_SUMMARY_REPORT);
					    }
					    
					}
				}

                // The count of open appointments on the service call decides between creating and
                // removing field invoice reports.
                var scAppointments = appointment.OpenAppointmentsOnServiceCall(entityAppointment.servicecallid.Id);

				// Example: field invoicing on, customer not disabled, call type "SVC", one open
				// appointment: a Field Invoice Report is created if absent and the method returns.
				// A count of zero also passes, "MC" and "MCC" call types are excluded and a null
				// call type is allowed.
				if (useFieldInvoicing && !customerDisableInvoicing && scAppointments.Count <= 1 && (calltype == null || (calltype.name != "MC" && calltype.name != "MCC")))
				{
					if (!HasReportByName(entityAppointment, FIELD_INVOICE_REPORT))
					{
						CreateReport(entityAppointment, entityAppointment, FIELD_INVOICE_REPORT);
					}
					return;
				}



				// With two or more open appointments, every field invoice report on those
				// appointments is deleted, this appointment's included, each annotation before the
				// report it points to.
				if (useFieldInvoicing && !customerDisableInvoicing && scAppointments.Count > 1 && (calltype == null || (calltype.name != "MC" && calltype.name != "MCC")))
				{
                    foreach (var scAppointment in scAppointments)
					{
						var fieldInvoiceReport = report.GetFieldInvoiceReport(scAppointment.Id);
						if (fieldInvoiceReport != null)
						{
							var reportAnnotation = annotation.GetByObjectId(fieldInvoiceReport.Id);
							if (reportAnnotation != null)
							{
								reportAnnotation.Delete();
							}
							fieldInvoiceReport.Delete();
						}

					}
				}
			}
			else if (entityAppointment.gpappointmenttype == (int)AppointmentType.JobAppointment)
			{
                // Job appointments get a Job Appt Summary Report regardless of setup options;
                // other appointment types get no reports.
                if (!HasReportByName(entityAppointment, JOB_APPOINTMENT_SUMMARY_REPORT))
                {
                    CreateReport(entityAppointment, entityAppointment, JOB_APPOINTMENT_SUMMARY_REPORT);
                }
			}
			
		}

		/// <summary>
		/// The report id is assigned before saving so the annotation's objectid can reference it.
		/// The first argument supplies appointmentid and the service call number for the note; the
		/// second supplies the report's objectid. Callers here pass the same appointment for both.
		/// </summary>
		private static void CreateReport(appointment appointmentId, DynamicEntity entity, string name)
		{
			var entityReport = DynamicEntity.CreateNew<report>();
			entityReport.id = Guid.NewGuid();
			entityReport.name = name;
			entityReport.appointmentid = appointmentId;
			// In CustomerPreferences mode the email stays null; otherwise it is the current user's
			// internal address. A missing option counts as DefaultForAll.
			entityReport.email = (SetupOptionLookup.GetSetupOptionValue("ReportEmailMode", (int) reportEmailMode.DefaultForAll) == (int) reportEmailMode.CustomerPreferences)
				? (string) null
				: SystemUserUtil.GetCurrentSystemUser()
					.internalemailaddress;
			entityReport.objectid = new Reference(entity.Id, entity.EntityName, entity.EntityName);
			entityReport.ispreview = false;
			entityReport.Save();


			var entityAnnotation = DynamicEntity.CreateNew<annotation>();
			entityAnnotation.id = Guid.NewGuid();
			entityAnnotation.isdocument = true;
			entityAnnotation.name = name;
			// Gives text such as "Field Invoice Report for Service Call: " followed by
			// gpservicecallid.
			entityAnnotation.notetext = string.Format("{0} for Service Call: {1}", name, appointmentId.gpservicecallid);
			entityAnnotation.objectid = new Reference(entityReport.Id, entityReport.EntityName, entityReport.EntityName);
			entityAnnotation.isreadonly = true;
			entityAnnotation.Save();
		}

		public static void RequestPreview(DynamicEntity entity, bool makeFinal)
		{
			if (entity == null) return;

       	    // The query result is materialized before the loop, which saves each report.
       	    var listEntities = report.GetAppointmentReports(entity.Id).ToList(); 
			foreach (var entityReport in listEntities)
			{
				RequestPreview(entityReport, makeFinal);
			}
		}

		public static void RequestPreview(report entityReport, bool makeFinal)
		{
			if (entityReport == null) return;

			// makeFinal true gives ispreview false; errormessage is cleared so an earlier failure
			// text does not stay on the re-requested report.
			entityReport.status = Requested;
			entityReport.ispreview = !makeFinal;
			entityReport.errormessage = string.Empty;
			entityReport.Save();
		}

        public static DynamicEntity GetRelatedEntity(report entityReport)
        {
            // Only an objectid pointing at an appointment resolves, with all its attributes; other
            // entity names return null.
            if (entityReport == null || entityReport.objectid == null) return null;

            if (entityReport.objectid.EntityName.Equals("appointment"))
            {
                Fetch fetch = new Fetch("appointment");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("id", entityReport.objectid.Id);
                return DynamicRepository.ExecuteFetch(fetch).FirstOrDefault();
            }

            return null;
        }


		/// <summary>
		/// Each pass picks one report, removes every report of that name from the list and shows
		/// the email form; the form's callback re-enters with the same list. When the list is
		/// empty, finalCallback(true) runs and the form closes. If the list can't be built (another
		/// entity type, or a report not found), nothing is shown and finalCallback is not called.
		/// </summary>
		public static void PromptEmailForAppointmentCompletion(DynamicEntity entity, System.Collections.Generic.List<report> listEntities, Action<bool> finalCallback)
		{
			// "entity" can be either "appointment" or "report"
			if (entity == null) return;

			if (listEntities == null)
			{
				if (entity.EntityName.Equals("appointment"))
					listEntities = report.GetReportByObjectId(entity.Id).ToList();
				else if (entity.EntityName.Equals("report"))
				{
					var entityReport = DynamicEntity.LoadByPK<report>("report", entity.Id);
					if (entityReport != null)
						listEntities = report.GetReportByObjectId(entityReport.objectid.Id).ToList(); // "entityReport.objectid" has the appointment's id
				}
			}

            if (listEntities != null && !listEntities.Any())
            {
                finalCallback(true);
                EmailCompositeForm.Close();
                return;
            }

            // The lambda captures this list instance, so removals carry over between passes; the
            // entity the form passes back is then only checked for null.
            Action<DynamicEntity> callback = (d) => PromptEmailForAppointmentCompletion(d, listEntities, finalCallback);
				
			if (listEntities != null)
			{
                // If we go with the Call Summary Report - we don't want to do each requested report!  Only do that 1 time!
                report entityReport;
                // A summary report, when present, is emailed before any other report.
                if (listEntities.FindAll(a => a.name.Equals(CALL_SUMMARY_REPORT) || a.name.Equals(APPOINTMENT_SUMMARY_REPORT)).Any())
                {
                    entityReport = listEntities.FirstOrDefault(a => a.name.Equals(CALL_SUMMARY_REPORT) || a.name.Equals(APPOINTMENT_SUMMARY_REPORT));
                }
                else
                {
				entityReport = listEntities.FirstOrDefault();
                }


				if (entityReport != null)
				{
                                        // for the special Call Summary report - if the current email address is not filled-in (because we're after the Customer Signature)
					// check other reports for defined email addresses so we can use them in this report
					if (string.IsNullOrEmpty(entityReport.email))
					{
						// This may find the current report itself, whose email is empty, in which
						// case nothing is copied.
						var reportWithEmail = report.GetReportByObjectId(entityReport.objectid.Id).FirstOrDefault(r => r.name == "Call Summary Report" || r.name == "Appointment Summary Report");
						if (reportWithEmail != null && !string.IsNullOrEmpty(reportWithEmail.email))
						{
							// pull-out the "System User" email address from the list so that it's not confused with a real Customer Contact's email address
							var userEmail = SystemUserUtil.GetCurrentSystemUser().internalemailaddress;
							// Replace strips the user's address from the copied text but leaves
							// any separators around it.
							entityReport.email = string.IsNullOrEmpty(userEmail) ? reportWithEmail.email : reportWithEmail.email.Replace(userEmail, "");
						}
					}


					// Removing by name rather than by instance drops duplicate names too, so each
					// name is emailed once.
					listEntities.RemoveAll(e => e.name.Equals(entityReport.name));
					EmailCompositeForm.Show(entityReport, callback);
				}
			}
		}

        /// <summary>
        /// Unlike the loop in InitializeAppointmentReports, this covers every appointment on the
        /// service call, open or not.
        /// </summary>
        public static void ClearRequestedFieldInvoiceReports(Guid serviceCallId)
        {
            Fetch fetch = new Fetch("appointment");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("servicecallid", serviceCallId);
            var lstAppointments = DynamicRepository.ExecuteFetch<appointment>(fetch).ToList();
            foreach (var appt in lstAppointments)
            {
                var fieldInvoiceReport = report.GetFieldInvoiceReport(appt.Id);
                if (fieldInvoiceReport != null)
                {
                    var reportAnnotation = annotation.GetByObjectId(fieldInvoiceReport.Id);
                    if (reportAnnotation != null)
                    {
                        reportAnnotation.Delete();
                    }
                    fieldInvoiceReport.Delete();
                }
            }
        }
	}
}
