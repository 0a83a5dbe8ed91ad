using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common;
using MobileCrm.Salesforce.Sales;
using MobileCrm.Salesforce.Service;

namespace MobileCrm
{
	/// <summary>
	/// This class is generated automatically and must not be modified manually.
	/// </summary>
	internal class ControllerRegister
	{
		public static void Initialize()
		{
			Configuration cfg = Configuration.Instance;
			MobileCrm.UI.ControllerFactory f = MobileCrm.UI.ControllerFactory.Instance;
			bool external = false;
			
			f.Clear();
			f.InitializeAppStyle();

			MobileCrm.Data.DynamicRepository.TypeRegistry["annotation"] = typeof(MobileCrm.Model.Annotation);
			MobileCrm.Data.DynamicRepository.TypeRegistry["invoice"] = typeof(MobileCrm.Model.Invoice);
			MobileCrm.Data.DynamicRepository.TypeRegistry["invoicedetail"] = typeof(MobileCrm.Model.InvoiceDetail);
			MobileCrm.Data.DynamicRepository.TypeRegistry["opportunity"] = typeof(MobileCrm.Model.Opportunity);
			MobileCrm.Data.DynamicRepository.TypeRegistry["opportunityproduct"] = typeof(MobileCrm.Model.OpportunityProduct);
			MobileCrm.Data.DynamicRepository.TypeRegistry["salesorder"] = typeof(MobileCrm.Model.SalesOrder);
			MobileCrm.Data.DynamicRepository.TypeRegistry["salesorderdetail"] = typeof(MobileCrm.Model.SalesOrderDetail);
			MobileCrm.Data.DynamicRepository.TypeRegistry["quote"] = typeof(MobileCrm.Model.Quote);
			MobileCrm.Data.DynamicRepository.TypeRegistry["quotedetail"] = typeof(MobileCrm.Model.QuoteDetail);
			MobileCrm.Data.DynamicRepository.TypeRegistry["@SalesforceEntity"] = typeof(MobileCrm.Salesforce.Common.Model.SalesforceEntity);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_account"] = typeof(MobileCrm.Salesforce.Common.Model.Account);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_attachment"] = typeof(MobileCrm.Salesforce.Common.Model.Attachment);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_contact"] = typeof(MobileCrm.Salesforce.Common.Model.Contact);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_lead"] = typeof(MobileCrm.Salesforce.Common.Model.Lead);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_contentversion"] = typeof(MobileCrm.Salesforce.Common.Model.ContentVersion);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_contentdocumentlink"] = typeof(MobileCrm.Salesforce.Common.Model.ContentDocumentLink);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_document"] = typeof(MobileCrm.Salesforce.Common.Model.Document);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_emailmessage"] = typeof(MobileCrm.Salesforce.Common.Model.EmailMessage);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_event"] = typeof(MobileCrm.Salesforce.Common.Model.Event);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_task"] = typeof(MobileCrm.Salesforce.Common.Model.Task);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_user"] = typeof(MobileCrm.Salesforce.Common.Model.User);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_contract"] = typeof(MobileCrm.Salesforce.Sales.Model.Contract);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_opportunity"] = typeof(MobileCrm.Salesforce.Sales.Model.Opportunity);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_opportunitylineitem"] = typeof(MobileCrm.Salesforce.Sales.Model.OpportunityProduct);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_quote"] = typeof(MobileCrm.Salesforce.Sales.Model.Quote);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_quotelineitem"] = typeof(MobileCrm.Salesforce.Sales.Model.QuoteProduct);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_quotedocument"] = typeof(MobileCrm.Salesforce.Sales.Model.QuotePdf);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_order"] = typeof(MobileCrm.Salesforce.Sales.Model.Order);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_orderitem"] = typeof(MobileCrm.Salesforce.Sales.Model.OrderProduct);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_pricebookentry"] = typeof(MobileCrm.Salesforce.Sales.Model.PricebookEntry);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_orderitem"] = typeof(MobileCrm.Salesforce.Sales.Model.OrderProduct);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_workorder"] = typeof(MobileCrm.Salesforce.Service.Model.WorkOrder);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_workorderlineitem"] = typeof(MobileCrm.Salesforce.Service.Model.WorkOrderLineItem);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_serviceappointment"] = typeof(MobileCrm.Salesforce.Service.Model.ServiceAppointment);
			MobileCrm.Data.DynamicRepository.TypeRegistry["sf_serviceappointment"] = typeof(MobileCrm.Salesforce.Service.Model.ServiceAppointment);

			HomeFormItems = DefaultHomeFormItems;
			try
			{
				if (!String.IsNullOrEmpty(cfg.ExternalConfiguration))
				{
					using (StreamReader r = cfg.OpenUIConfig("ControllerRegister"))
					{
						string line = r.ReadLine();
						switch (line)
						{
							case "V1":
							case "V2":
								bool v1 = line == "V1";
								line = r.ReadLine();
								TextReader tr;
								if (MobileCrm.Data.HotReloadClient.LoadConfig("HomeForm.txt", out tr))
								{
									line = tr.ReadLine();
									tr.Dispose();
								}
								if (!String.IsNullOrEmpty(line))
								{
									HomeFormItems = line.Split(',');
									if (v1)
										HomeFormItems = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(HomeFormItems, x => x[0] == '@' ? x : x.ToLowerInvariant()));
								}
								while ((line = r.ReadLine()) != null)
								{
									var args = line.Split(',');
									string entityName = args[1];
									string path = args[0].Replace('\\', Path.DirectorySeparatorChar);
									int type = int.Parse(args[2], System.Globalization.NumberFormatInfo.InvariantInfo);
									if (v1)
										entityName = entityName.ToLowerInvariant();
									f.Register(entityName, type, path, false);
									if (type == 1)
									{
										var metaEntity = MobileCrm.Data.Metadata.TryGetEntity(entityName);
										if (metaEntity != null && (metaEntity.Attributes & MobileCrm.Data.EntityMetadataFlags.Activity) != 0)
											f.Register(entityName, type, typeof(MobileCrm.Controllers.Activity.ActivityForm), true);
									}
									if (SalesforceMetadata.IsSalesforceEntity(entityName) && !SalesforceMetadata.IsTransparentlyMappedToSalesforceObject(entityName))
									{
										switch (type)
										{
											case 1:
												f.Register(entityName, type, SalesforceMetadata.IsKnowledgeArticleVersionEntity(entityName) ? typeof(MobileCrm.Salesforce.Common.Controllers.KnowledgeArticleVersionForm) : typeof(MobileCrm.Salesforce.Common.Controllers.SalesforceEntityForm), true);
												break;
											case 0:
												f.Register(entityName, type, typeof(MobileCrm.Salesforce.Common.Controllers.SalesforceEntityList), true);
												break;
										}
									}
								}
								external = true;
								break;
							default:
								throw new InvalidOperationException("Invalid controller register file format");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Program.OnUnhandledException(ex, false);
			}

			if (AppSettings.Instance.UseCombinedForms)
			{
				var l = new List<object>(m_register);
				l.AddRange(new object[] { typeof(MobileCrm.UI.FieldOne.F1BookableResourceBooking), "bookableresourcebooking", 1, typeof(MobileCrm.UI.FieldOne.F1WorkOrderForm), "msdyn_workorder", 1 });
				m_register = l.ToArray();
			}

			System.Collections.Generic.IList<string> reg_always = new string[] { "activity", "subject", "activitymimeattachment", "renvaren_chatuser", "renvaren_sharepointdoc", "renvaren_questionnaire" };
			for (int i = 0; i < m_register.Length; i += 3)
			{
				System.Type type = (System.Type)m_register[i];
				string entityName = (string)m_register[i + 1];
				int instanceType = (int)m_register[i + 2];
				if (!external || f.HasController(entityName, instanceType) || reg_always.Contains(entityName))
				{
					f.Register(entityName, instanceType, type, true);
				}
			}
			f.InitializeStyles();

			MobileCrm.UI.FormManager.GetApplicationFormDelegate = () => MobileCrm.Controllers.HomeForm.Instance?.Form;

			if (((SimpleLoginInfo)Configuration.Instance.Settings).IsConnectedToSalesforce)
			{
				MobileCrm.UI.FormManager.UpdateNewEntityDialogOptionsAsyncDelegate = (entityName, form, rel, opts, newEntity, continueWith) =>
				{
					// Set RecordTypeId if one is already selected on the form
					var recordId = newEntity?.TryGetValue<MobileCrm.Data.IReference>("recordtypeid");
					if (recordId != null)
					{
						if (!MobileCrm.Salesforce.Common.Controllers.SalesforceEntityForm<MobileCrm.Salesforce.Common.Model.SalesforceEntity>.HasInitPropertyInOptions(opts, "recordtypeid"))
						{
							opts = MobileCrm.Salesforce.Common.Controllers.SalesforceEntityForm<MobileCrm.Salesforce.Common.Model.SalesforceEntity>.CreateOptionsToInitProperties(new System.Collections.Generic.Dictionary<string, object>
							{
								["recordtypeid"] = recordId
							}, opts);
						}
					}
					form = form ?? MobileCrm.UI.FormManager.Instance?.FindTopForm()?.Form ?? MobileCrm.UI.FormManager.GetApplicationFormDelegate?.Invoke();
					MobileCrm.Salesforce.Common.Controllers.RecordTypeController.AskForRecordTypeAsync(entityName, opts, form, true, continueWith, null);
				};
			}
			else
			{
				MobileCrm.UI.FormManager.UpdateNewEntityDialogOptionsAsyncDelegate = null;
			}
			
			MobileCrm.UI.FormManager.ShowQuestionnaireFormDelegate = (iRef, form, rel) => { var rForm = form as Renvaren.UI.IForm; MobileCrm.UI.Questionnaire.QuestionnairePlayerLauncher.Show(iRef, rForm, false, rel); };
			MobileCrm.UI.FormManager.ShowGuideFormDelegate = (iRef, form, relationship) => { var rForm = form as Renvaren.UI.IForm; MobileCrm.UI.Guides.GuideForm.Show(iRef, rForm, false); };
		}

		private static string[] DefaultHomeFormItems = new string[]
{
"@Dashboard",
"@Map",
"@activity",
"@Tourplan",
"account",
"contact",
"lead",
"opportunity",
"quote",
"salesorder",
"invoice",
"product",
"incident",
"@CallImport",
"@Setup",
"@About",
};

		public static string[] HomeFormItems = DefaultHomeFormItems;

		private static object[] m_register = new object[]
{
typeof(MobileCrm.Controllers.Activity.ActivityList),
"activity",
0,
typeof(MobileCrm.Controllers.Activity.AppointmentForm),
"appointment",
1,
typeof(MobileCrm.Controllers.Activity.AppointmentList),
"appointment",
0,
typeof(MobileCrm.Controllers.Activity.EmailForm),
"email",
1,
typeof(MobileCrm.Controllers.Activity.EmailList),
"email",
0,
typeof(MobileCrm.Controllers.Activity.PhoneCallForm),
"phonecall",
1,
typeof(MobileCrm.Controllers.Activity.PhoneCallList),
"phonecall",
0,
typeof(MobileCrm.Controllers.Activity.TaskForm),
"task",
1,
typeof(MobileCrm.Controllers.Activity.TaskList),
"task",
0,
typeof(MobileCrm.Controllers.Common.AccountDetail),
"account",
2,
typeof(MobileCrm.Controllers.Common.AccountForm),
"account",
1,
typeof(MobileCrm.Controllers.Common.AccountList),
"account",
0,
typeof(MobileCrm.Controllers.Common.ContactDetail),
"contact",
2,
typeof(MobileCrm.Controllers.Common.ContactForm),
"contact",
1,
typeof(MobileCrm.Controllers.Common.ContactList),
"contact",
0,
typeof(MobileCrm.Controllers.Common.LeadForm),
"lead",
1,
typeof(MobileCrm.Controllers.Common.LeadList),
"lead",
0,
typeof(MobileCrm.Controllers.Common.NoteForm),
"annotation",
1,
typeof(MobileCrm.Controllers.Common.NoteList),
"annotation",
0,
typeof(MobileCrm.Controllers.Sales.InvoiceForm),
"invoice",
1,
typeof(MobileCrm.Controllers.Sales.InvoiceList),
"invoice",
0,
typeof(MobileCrm.Controllers.Sales.InvoiceDetailForm),
"invoicedetail",
1,
typeof(MobileCrm.Controllers.Sales.InvoiceDetailList),
"invoicedetail",
0,
typeof(MobileCrm.Controllers.Sales.OpportunityProductForm),
"opportunityproduct",
1,
typeof(MobileCrm.Controllers.Sales.OpportunityProductList),
"opportunityproduct",
0,
typeof(MobileCrm.Controllers.Sales.QuoteDetailForm),
"quotedetail",
1,
typeof(MobileCrm.Controllers.Sales.QuoteDetailList),
"quotedetail",
0,
typeof(MobileCrm.Controllers.Sales.SalesOrderDetailForm),
"salesorderdetail",
1,
typeof(MobileCrm.Controllers.Sales.SalesOrderDetailList),
"salesorderdetail",
0,
typeof(MobileCrm.Controllers.Sales.OpportunityChart),
"opportunity",
3,
typeof(MobileCrm.Controllers.Sales.OpportunityForm),
"opportunity",
1,
typeof(MobileCrm.Controllers.Sales.OpportunityList),
"opportunity",
0,
typeof(MobileCrm.Controllers.Sales.PriceLevelList),
"pricelevel",
0,
typeof(MobileCrm.Controllers.Sales.ProductForm),
"product",
1,
typeof(MobileCrm.Controllers.Sales.ProductList),
"product",
0,
typeof(MobileCrm.Controllers.Sales.QuoteForm),
"quote",
1,
typeof(MobileCrm.Controllers.Sales.QuoteList),
"quote",
0,
typeof(MobileCrm.Controllers.Sales.SalesLiteratureItemForm),
"salesliteratureitem",
1,
typeof(MobileCrm.Controllers.Sales.SalesOrderChart),
"salesorder",
3,
typeof(MobileCrm.Controllers.Sales.SalesOrderForm),
"salesorder",
1,
typeof(MobileCrm.Controllers.Sales.SalesOrderList),
"salesorder",
0,
typeof(MobileCrm.Controllers.Service.IncidentChart),
"incident",
3,
typeof(MobileCrm.Controllers.Service.IncidentForm),
"incident",
1,
typeof(MobileCrm.Controllers.Service.IncidentList),
"incident",
0,
typeof(MobileCrm.Controllers.Service.ServiceAppointmentForm),
"serviceappointment",
1,
typeof(MobileCrm.Controllers.Service.ServiceAppointmentList),
"serviceappointment",
0,
typeof(MobileCrm.Controllers.Service.SubjectList),
"subject",
0,
typeof(MobileCrm.Controllers.GuideList),
"rh_guide",
0,
typeof(MobileCrm.Controllers.Common.ConnectionForm),
"connection",
1,
typeof(MobileCrm.Controllers.Common.EmailAttachmentForm),
"activitymimeattachment",
1,
typeof(MobileCrm.Controllers.Common.EmailAttachmentList),
"activitymimeattachment",
0,
typeof(MobileCrm.Controllers.Sales.DealLineList),
"dealline",
0,
typeof(MobileCrm.Controllers.Sales.DealForm),
"deal",
1,
typeof(MobileCrm.UI.ChatUserForm),
"renvaren_chatuser",
1,
typeof(MobileCrm.Controllers.SharePoint.DocumentForm),
"renvaren_sharepointdoc",
1,
typeof(MobileCrm.Controllers.SharePoint.DocumentList),
"renvaren_sharepointdoc",
0,
typeof(MobileCrm.Controllers.Activity.CampaignResponseForm),
"campaignresponse",
1,
typeof(MobileCrm.Controllers.Marketing.MarketingListForm),
"list",
1,
typeof(MobileCrm.Controllers.Field.IncidentTemplateForm),
"fs_incidenttemplate",
1,
typeof(MobileCrm.Controllers.Field.IncidentTemplateProductForm),
"fs_incidenttemplateproduct",
1,
typeof(MobileCrm.Controllers.Field.WorkOrderForm),
"fs_workorder",
1,
typeof(MobileCrm.Controllers.Field.WorkOrderProductList),
"fs_workorderproduct",
0,
typeof(MobileCrm.Controllers.Field.WorkOrderProductForm),
"fs_workorderproduct",
1,
typeof(MobileCrm.Controllers.Field.WorkOrderTaskList),
"fs_workordertask",
0,
typeof(MobileCrm.Controllers.Field.WorkOrderTaskForm),
"fs_workordertask",
1,
typeof(MobileCrm.Controllers.Field.WorkOrderIncidentList),
"fs_workorderincident",
0,
typeof(MobileCrm.Controllers.Field.WorkOrderIncidentForm),
"fs_workorderincident",
1,
typeof(MobileCrm.Controllers.Field.WorkOrderScheduleList),
"fs_workorderschedule",
0,
typeof(MobileCrm.Controllers.Field.WorkOrderScheduleForm),
"fs_workorderschedule",
1,
typeof(MobileCrm.Controllers.Field.AssetList),
"fs_asset",
0,
typeof(MobileCrm.Controllers.Field.AssetForm),
"fs_asset",
1,
typeof(MobileCrm.Controllers.Field.PropertyLogList),
"renvaren_propertylog",
0,
typeof(MobileCrm.Controllers.Field.PropertyLogForm),
"renvaren_propertylog",
1,
typeof(MobileCrm.Controllers.Field.AgreementJobForm),
"fs_agreementjob",
1,
typeof(MobileCrm.Controllers.Field.AgreementJobDateList),
"fs_agreementjobdate",
0,
typeof(MobileCrm.Controllers.Field.AgreementJobDateForm),
"fs_agreementjobdate",
1,
typeof(MobileCrm.Controllers.Field.WorkOrderTimeSheetEntryList),
"fs_workordertimesheetentry",
0,
typeof(MobileCrm.Controllers.Field.WorkOrderTimeSheetEntryForm),
"fs_workordertimesheetentry",
1,
typeof(MobileCrm.Controllers.Field.WorkingHoursForm),
"fs_workinghours",
1,
typeof(MobileCrm.Controllers.Field.WorkingHoursForm),
"renvaren_fs_workinghours",
1,
typeof(MobileCrm.Controllers.Field.LocationTagForm),
"fs_locationtag",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.LeadForm),
"sf_lead",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.AttachmentList),
"sf_attachment",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.AttachmentForm),
"sf_attachment",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.ContentDocumentList),
"sf_contentdocument",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.ContentDocumentLinkList),
"sf_contentdocumentlink",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.ContentDocumentLinkForm),
"sf_contentdocumentlink",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.ContentVersionList),
"sf_contentversion",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.ContentVersionForm),
"sf_contentversion",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.DocumentList),
"sf_document",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.DocumentForm),
"sf_document",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.ContractForm),
"sf_contract",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.OpportunityForm),
"sf_opportunity",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.OpportunityProductForm),
"sf_opportunitylineitem",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.QuoteForm),
"sf_quote",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.QuoteProductForm),
"sf_quotelineitem",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.QuotePdfList),
"sf_quotedocument",
0,
typeof(MobileCrm.Salesforce.Sales.Controllers.QuotePdfForm),
"sf_quotedocument",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.OrderForm),
"sf_order",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.OrderProductForm),
"sf_orderitem",
1,
typeof(MobileCrm.Salesforce.Service.Controllers.CaseForm),
"sf_case",
1,
typeof(MobileCrm.Salesforce.Service.Controllers.AssetForm),
"sf_asset",
1,
typeof(MobileCrm.Salesforce.Service.Controllers.WorkOrderForm),
"sf_workorder",
1,
typeof(MobileCrm.Salesforce.Service.Controllers.WorkOrderLineItemForm),
"sf_workorderlineitem",
1,
typeof(MobileCrm.Salesforce.Service.Controllers.ServiceAppointmentForm),
"sf_serviceappointment",
1,
typeof(MobileCrm.Salesforce.Marketing.Controllers.CampaignMemberForm),
"sf_campaignmember",
1,
typeof(MobileCrm.Salesforce.Marketing.Controllers.CampaignMemberList),
"sf_campaignmember",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.EventForm),
"sf_event",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.SalesforceEntityList<MobileCrm.Salesforce.Common.Model.Task>),
"sf_task",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.TaskForm),
"sf_task",
1,
typeof(MobileCrm.Salesforce.Sales.Controllers.PricebookForm),
"sf_pricebook2",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.SalesforceEntityList<MobileCrm.Salesforce.Sales.Model.PricebookEntry>),
"sf_pricebookentry",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.AccountForm),
"sf_account",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.ContactForm),
"sf_contact",
1,
typeof(MobileCrm.Salesforce.Common.Controllers.ContactList),
"sf_contact",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.EmailMessageForm),
"sf_emailmessage",
1,
typeof(MobileCrm.Controllers.Activity.EmailList),
"sf_emailmessage",
0,
typeof(MobileCrm.Salesforce.Common.Controllers.SalesforceEntityForm<MobileCrm.Salesforce.Common.Model.User>),
"sf_user",
1,
typeof(MobileCrm.UI.Questionnaire.QuestionnaireList),
"renvaren_questionnaireanswer",
0,
typeof(MobileCrm.UI.Questionnaire.QuestionnaireList),
"renvaren_questionnaire",
0,
};

	}
}
