/*
 * Maps the activity field names for service appointments: scheduled start as the activity date,
 * parentrecordid as the related record, contactid and accountid as contact and account.
 */
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Service.Model
{
	public class ServiceAppointment : SalesforceActivityEntity
	{
		public ServiceAppointment() : base("sf_serviceappointment")
		{
			ActivityDateFieldName = "schedstarttime";
			WhatIdFieldName = "parentrecordid";
			WhoIdFieldName = "contactid";
			AccountIdFieldName = "accountid";
		}
	}
}
