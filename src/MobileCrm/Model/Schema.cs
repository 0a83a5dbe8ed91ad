/*
 * Holds string constants for entity names and attribute names, so other code can build queries and
 * read record fields without repeating literals. Each nested class pairs a Name constant, which
 * holds the entity name, with a Properties class listing that entity's attribute names. The
 * classes hold no state, and no call order applies. A caller reads a constant such as
 * Schema.Contact.Properties.FullName, which yields "fullname". Every member is const, so C# copies
 * each value into the referencing code at compile time, and a changed value reaches other
 * assemblies only after they are rebuilt.
 */
namespace MobileCrm.Model {
	/// <summary>
	/// Every value in this class is lowercase, so a case-sensitive comparison against these
	/// constants needs input in the same casing. Attribute names such as createdon, modifiedon,
	/// ownerid and statuscode recur with the same value across many entities, so one literal found
	/// in code can correspond to several classes.
	/// </summary>
	public static class Schema {
		/// <summary>
		/// Account.Name is the entity name "account", while Account.Properties.Name is the
		/// attribute "name". Code inside Properties that writes Name alone gets the attribute,
		/// because the inner member hides the outer one.
		/// </summary>
		public static class Account {
			public const string Name = "account";
			public static class Properties {
				public const string AccountId = "accountid";
				/// <summary>
				/// The nine Address1_ constants here have the same values as the matching constants
				/// in Contact and Lead.
				/// </summary>
				public const string Address1_City = "address1_city";
				public const string Address1_Country = "address1_country";
				public const string Address1_Latitude = "address1_latitude";
				public const string Address1_Line1 = "address1_line1";
				public const string Address1_Line2 = "address1_line2";
				public const string Address1_Line3 = "address1_line3";
				public const string Address1_Longitude = "address1_longitude";
				public const string Address1_PostalCode = "address1_postalcode";
				public const string Address1_StateOrProvince = "address1_stateorprovince";
				public const string CreatedOn = "createdon";
				/// <summary>
				/// DefaultPriceLevelId holds "defaultpricelevelid". That differs from the
				/// "pricelevelid" value declared as PriceLevelId by PriceLevel, Product,
				/// ProductPriceLevel, Opportunity, Quote, SalesOrder, Invoice and MobileWarehouse.
				/// </summary>
				public const string DefaultPriceLevelId = "defaultpricelevelid";
				public const string EMailAddress1 = "emailaddress1";
				public const string Fax = "fax";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string OwnerId = "ownerid";
				public const string StatusCode = "statuscode";
				public const string Telephone1 = "telephone1";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string WebSiteURL = "websiteurl";
			}
		}

		/// <summary>
		/// ActivityParty declares only four attribute names and has no CreatedOn or ModifiedOn. Its
		/// ActivityId value "activityid" equals the ActivityId constants of Appointment, Email,
		/// PhoneCall, ServiceAppointment and Task.
		/// </summary>
		public static class ActivityParty {
			public const string Name = "activityparty";
			public static class Properties {
				public const string ActivityId = "activityid";
				public const string ActivityPartyId = "activitypartyid";
				public const string ParticipationTypeMask = "participationtypemask";
				public const string PartyId = "partyid";
			}
		}

		/// <summary>
		/// The ObjectId and ObjectTypeCode values, "objectid" and "objecttypecode", appear in no
		/// other class here. The remaining constants cover NoteText and Subject alongside
		/// DocumentBody, FileName, FileSize, MimeType and IsDocument.
		/// </summary>
		public static class Annotation {
			public const string Name = "annotation";
			public static class Properties {
				public const string AnnotationId = "annotationid";
				public const string CreatedOn = "createdon";
				public const string DocumentBody = "documentbody";
				public const string FileName = "filename";
				public const string FileSize = "filesize";
				public const string IsDocument = "isdocument";
				public const string MimeType = "mimetype";
				public const string ModifiedOn = "modifiedon";
				public const string NoteText = "notetext";
				public const string ObjectId = "objectid";
				public const string ObjectTypeCode = "objecttypecode";
				public const string OwnerId = "ownerid";
				public const string Subject = "subject";
			}
		}

		/// <summary>
		/// ActivityId, RegardingObjectId, ScheduledStart, ScheduledEnd, PriorityCode, StatusCode
		/// and Subject are also declared, with the same values, by Email, PhoneCall,
		/// ServiceAppointment and Task. Only Appointment adds Organizer and requiredattendees.
		/// </summary>
		public static class Appointment {
			public const string Name = "appointment";
			public static class Properties {
				public const string ActivityId = "activityid";
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string Location = "location";
				public const string ModifiedOn = "modifiedon";
				public const string Organizer = "organizer";
				public const string OwnerId = "ownerid";
				public const string PriorityCode = "prioritycode";
				public const string RegardingObjectId = "regardingobjectid";
				/// <summary>
				/// This member's identifier is lowercase, matching its value, unlike the PascalCase
				/// members around it, so code must reference it as
				/// Schema.Appointment.Properties.requiredattendees.
				/// </summary>
				public const string requiredattendees = "requiredattendees";
				public const string ScheduledEnd = "scheduledend";
				public const string ScheduledStart = "scheduledstart";
				public const string StatusCode = "statuscode";
				public const string Subject = "subject";
			}
		}

		/// <summary>
		/// Like Lead, Contact keeps FirstName, LastName and FullName as separate attribute names.
		/// ParentCustomerId holds "parentcustomerid", which is distinct from the "customerid" value
		/// that Incident, Invoice, Lead, Opportunity, Quote and SalesOrder declare.
		/// </summary>
		public static class Contact {
			public const string Name = "contact";
			public static class Properties {
				public const string Address1_City = "address1_city";
				public const string Address1_Country = "address1_country";
				public const string Address1_Latitude = "address1_latitude";
				public const string Address1_Line1 = "address1_line1";
				public const string Address1_Line2 = "address1_line2";
				public const string Address1_Line3 = "address1_line3";
				public const string Address1_Longitude = "address1_longitude";
				public const string Address1_PostalCode = "address1_postalcode";
				public const string Address1_StateOrProvince = "address1_stateorprovince";
				public const string ContactId = "contactid";
				public const string CreatedOn = "createdon";
				public const string EMailAddress1 = "emailaddress1";
				public const string Fax = "fax";
				public const string FirstName = "firstname";
				public const string FullName = "fullname";
				public const string JobTitle = "jobtitle";
				public const string LastName = "lastname";
				public const string MobilePhone = "mobilephone";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string ParentCustomerId = "parentcustomerid";
				public const string StatusCode = "statuscode";
				public const string Telephone1 = "telephone1";
			}
		}

		/// <summary>
		/// Discount and DiscountType both declare DiscountTypeId and IsAmountType, with the values
		/// "discounttypeid" and "isamounttype". ProductPriceLevel also carries DiscountTypeId.
		/// Discount has both Amount and Percentage names, alongside LowQuantity and HighQuantity.
		/// </summary>
		public static class Discount {
			public const string Name = "discount";
			public static class Properties {
				public const string Amount = "amount";
				public const string CreatedOn = "createdon";
				public const string DiscountId = "discountid";
				public const string DiscountTypeId = "discounttypeid";
				public const string HighQuantity = "highquantity";
				public const string IsAmountType = "isamounttype";
				public const string LowQuantity = "lowquantity";
				public const string ModifiedOn = "modifiedon";
				public const string Percentage = "percentage";
			}
		}

		/// <summary>
		/// DiscountType.Name is "discounttype", while DiscountType.Properties.Name is "name", the
		/// same split between entity name and attribute name as in Account.
		/// </summary>
		public static class DiscountType {
			public const string Name = "discounttype";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string DiscountTypeId = "discounttypeid";
				public const string IsAmountType = "isamounttype";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
			}
		}

		/// <summary>
		/// The members cc, from and to have lowercase identifiers equal to their values. PhoneCall
		/// also declares from and to with the same values, while cc and TrackingToken appear only
		/// in this class.
		/// </summary>
		public static class Email {
			public const string Name = "email";
			public static class Properties {
				public const string ActivityId = "activityid";
				public const string ActualDurationMinutes = "actualdurationminutes";
				public const string cc = "cc";
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string DirectionCode = "directioncode";
				public const string from = "from";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string PriorityCode = "prioritycode";
				public const string RegardingObjectId = "regardingobjectid";
				public const string ScheduledEnd = "scheduledend";
				public const string ScheduledStart = "scheduledstart";
				public const string StatusCode = "statuscode";
				public const string Subject = "subject";
				public const string to = "to";
				public const string TrackingToken = "trackingtoken";
			}
		}

		/// <summary>
		/// Incident declares Title, not Subject or Name. Its SubjectId value "subjectid" equals
		/// Subject.Properties.SubjectId and Product.Properties.SubjectId.
		/// </summary>
		public static class Incident {
			public const string Name = "incident";
			public static class Properties {
				public const string CaseTypeCode = "casetypecode";
				public const string CreatedOn = "createdon";
				public const string CustomerId = "customerid";
				public const string CustomerSatisfactionCode = "customersatisfactioncode";
				public const string IncidentId = "incidentid";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string PriorityCode = "prioritycode";
				public const string StatusCode = "statuscode";
				public const string SubjectId = "subjectid";
				public const string TimeZoneRuleVersionNumber = "timezoneruleversionnumber";
				public const string Title = "title";
			}
		}

		/// <summary>
		/// Invoice declares seven ShipTo_ names whose values match the ShipTo_ constants in
		/// MobileWarehouse, Quote and SalesOrder. Its OpportunityId and SalesOrderId values equal
		/// the id constants of Opportunity and SalesOrder.
		/// </summary>
		public static class Invoice {
			public const string Name = "invoice";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string CustomerId = "customerid";
				public const string Description = "description";
				public const string DiscountAmount = "discountamount";
				public const string DiscountPercentage = "discountpercentage";
				public const string ExchangeRate = "exchangerate";
				public const string FreightAmount = "freightamount";
				public const string InvoiceId = "invoiceid";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string OwnerId = "ownerid";
				public const string OpportunityId = "opportunityid";
				public const string PriceLevelId = "pricelevelid";
				public const string SalesOrderId = "salesorderid";
				public const string ShipTo_City = "shipto_city";
				public const string ShipTo_Country = "shipto_country";
				public const string ShipTo_Line1 = "shipto_line1";
				public const string ShipTo_Line2 = "shipto_line2";
				public const string ShipTo_Line3 = "shipto_line3";
				public const string ShipTo_PostalCode = "shipto_postalcode";
				public const string ShipTo_StateOrProvince = "shipto_stateorprovince";
				public const string StatusCode = "statuscode";
				public const string TotalAmount = "totalamount";
				public const string TotalTax = "totaltax";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// InvoiceDetail is the only class outside the MSDyn ones whose values carry the msdyn_
		/// prefix, in its three MSDyn constants. BaseAmount appears nowhere else.
		/// </summary>
		public static class InvoiceDetail {
			public const string Name = "invoicedetail";
			public static class Properties {
				public const string BaseAmount = "baseamount";
				public const string CreatedOn = "createdon";
				public const string ExtendedAmount = "extendedamount";
				public const string InvoiceDetailId = "invoicedetailid";
				public const string InvoiceId = "invoiceid";
				public const string IsPriceOverridden = "ispriceoverridden";
				public const string IsProductOverridden = "isproductoverridden";
				public const string ManualDiscountAmount = "manualdiscountamount";
				public const string ModifiedOn = "modifiedon";
				/// <summary>
				/// This constant holds "msdyn_workorderid", the same value as
				/// MSDynWorkOrder.Properties.WorkOrderId, not "msdyn_workorder", which the MSDyn
				/// classes use for their WorkOrder constants. The next two likewise equal
				/// WorkOrderProductId and WorkOrderServiceId.
				/// </summary>
				public const string MSDynWorkOrder = "msdyn_workorderid";
				public const string MSDynWorkOrderProduct = "msdyn_workorderproductid";
				public const string MSDynWorkOrderService = "msdyn_workorderserviceid";
				public const string PricePerUnit = "priceperunit";
				public const string ProductDescription = "productdescription";
				public const string ProductId = "productid";
				public const string Quantity = "quantity";
				public const string Tax = "tax";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string UoMId = "uomid";
				public const string VolumeDiscountAmount = "volumediscountamount";
			}
		}

		/// <summary>
		/// Lead shares the FirstName, LastName, FullName, MobilePhone, Telephone1, EMailAddress1
		/// and Address1_ values with Contact. It adds CompanyName, CustomerId, EstimatedAmount,
		/// EstimatedCloseDate, LeadQualityCode, LeadSourceCode and Subject.
		/// </summary>
		public static class Lead {
			public const string Name = "lead";
			public static class Properties {
				public const string Address1_City = "address1_city";
				public const string Address1_Country = "address1_country";
				public const string Address1_Latitude = "address1_latitude";
				public const string Address1_Line1 = "address1_line1";
				public const string Address1_Line2 = "address1_line2";
				public const string Address1_Line3 = "address1_line3";
				public const string Address1_Longitude = "address1_longitude";
				public const string Address1_PostalCode = "address1_postalcode";
				public const string Address1_StateOrProvince = "address1_stateorprovince";
				public const string CompanyName = "companyname";
				public const string CreatedOn = "createdon";
				public const string CustomerId = "customerid";
				public const string EMailAddress1 = "emailaddress1";
				public const string EstimatedAmount = "estimatedamount";
				public const string EstimatedCloseDate = "estimatedclosedate";
				public const string FirstName = "firstname";
				public const string FullName = "fullname";
				public const string LastName = "lastname";
				public const string LeadId = "leadid";
				public const string LeadQualityCode = "leadqualitycode";
				public const string LeadSourceCode = "leadsourcecode";
				public const string MobilePhone = "mobilephone";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string StatusCode = "statuscode";
				public const string Subject = "subject";
				public const string Telephone1 = "telephone1";
			}
		}

		/// <summary>
		/// These member names drop the msdyn_ prefix but the values keep it, so Account holds
		/// "msdyn_account", not "accountid". TransactionCurrency is the one unprefixed value in
		/// this class.
		/// </summary>
		public static class MSDynPayment {
			public const string Name = "msdyn_payment";
			public static class Properties {
				public const string Account = "msdyn_account";
				public const string Amount = "msdyn_amount";
				public const string CheckNumber = "msdyn_checknumber";
				public const string Date = "msdyn_date";
				public const string TransactionCurrency = "transactioncurrencyid";
				public const string WorkOrder = "msdyn_workorder";
			}
		}

		/// <summary>
		/// Here the currency constant is named Currency rather than TransactionCurrency, yet it
		/// holds the same "transactioncurrencyid". ExchangeRate is also unprefixed, and Payment
		/// holds "msdyn_payment", the same string as MSDynPayment.Name.
		/// </summary>
		public static class MSDynPaymentDetail {
			public const string Name = "msdyn_paymentdetail";
			public static class Properties {
				public const string Currency = "transactioncurrencyid";
				public const string ExchangeRate = "exchangerate";
				public const string Invoice = "msdyn_invoice";
				public const string Payment = "msdyn_payment";
				public const string PaymentAmount = "msdyn_paymentamount";
				public const string WorkOrder = "msdyn_workorder";
			}
		}

		/// <summary>
		/// Properties.Name here is "msdyn_name", unlike the plain "name" held by every other
		/// Properties.Name constant. ExchangeRate, TransactionCurrency and OwnerId are the
		/// unprefixed values in this class.
		/// </summary>
		public static class MSDynWorkOrder {
			public const string Name = "msdyn_workorder";
			public static class Properties {
				public const string WorkOrderId = "msdyn_workorderid";
				public const string BillingAccount = "msdyn_billingaccount";
				public const string ExchangeRate = "exchangerate";
				public const string TransactionCurrency = "transactioncurrencyid";
				public const string TotalSalesTax = "msdyn_totalsalestax";
				public const string PriceList = "msdyn_pricelist";
				public const string TotalAmount = "msdyn_totalamount";
				public const string Name = "msdyn_name";
				/// <summary>
				/// This OpportunityId holds "msdyn_opportunityid", so it does not equal
				/// Opportunity.Properties.OpportunityId, which is "opportunityid".
				/// </summary>
				public const string OpportunityId = "msdyn_opportunityid";
				public const string OwnerId = "ownerid";
				public const string ServiceAccount = "msdyn_serviceaccount";
				public const string Summary = "msdyn_workordersummary";
			}
		}

		/// <summary>
		/// MSDynWorkOrderProduct and MSDynWorkOrderService share WorkOrder, TransactionCurrency,
		/// DiscountAmount, UnitAmount, TotalAmount, Unit and Description with equal values. They
		/// differ in Product with Quantity here, against Service with DurationToBill there.
		/// </summary>
		public static class MSDynWorkOrderProduct {
			public const string Name = "msdyn_workorderproduct";
			public static class Properties {
				public const string WorkOrderProductId = "msdyn_workorderproductid";
				public const string WorkOrder = "msdyn_workorder";
				public const string TransactionCurrency = "transactioncurrencyid";
				public const string Product = "msdyn_product";
				public const string DiscountAmount = "msdyn_discountamount";
				public const string UnitAmount = "msdyn_unitamount";
				public const string TotalAmount = "msdyn_totalamount";
				public const string Quantity = "msdyn_quantity";
				public const string Unit = "msdyn_unit";
				public const string Description = "msdyn_description";
			}
		}

		/// <summary>
		/// WorkOrderServiceId holds the same value as
		/// InvoiceDetail.Properties.MSDynWorkOrderService, and Service holds "msdyn_service", not
		/// Service.Properties.ServiceId.
		/// </summary>
		public static class MSDynWorkOrderService {
			public const string Name = "msdyn_workorderservice";
			public static class Properties {
				public const string WorkOrderServiceId = "msdyn_workorderserviceid";
				public const string WorkOrder = "msdyn_workorder";
				public const string TransactionCurrency = "transactioncurrencyid";
				public const string Service = "msdyn_service";
				public const string DiscountAmount = "msdyn_discountamount";
				public const string UnitAmount = "msdyn_unitamount";
				public const string TotalAmount = "msdyn_totalamount";
				public const string DurationToBill = "msdyn_durationtobill";
				public const string Unit = "msdyn_unit";
				public const string Description = "msdyn_description";
			}
		}

		/// <summary>
		/// The fs_ prefix appears only in the entity name, never in this class's attribute values.
		/// Apart from MobileWarehouseId, every constant here has the same value as one in
		/// SalesOrder, including SalesOrderId.
		/// </summary>
		public static class MobileWarehouse {
			public const string Name = "fs_mobilewarehouse";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string DiscountAmount = "discountamount";
				public const string DiscountPercentage = "discountpercentage";
				public const string FreightAmount = "freightamount";
				public const string MobileWarehouseId = "mobilewarehouseid";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string OwnerId = "ownerid";
				public const string PriceLevelId = "pricelevelid";
				public const string SalesOrderId = "salesorderid";
				public const string ShipTo_City = "shipto_city";
				public const string ShipTo_Country = "shipto_country";
				public const string ShipTo_Line1 = "shipto_line1";
				public const string ShipTo_Line2 = "shipto_line2";
				public const string ShipTo_Line3 = "shipto_line3";
				public const string ShipTo_PostalCode = "shipto_postalcode";
				public const string ShipTo_StateOrProvince = "shipto_stateorprovince";
				public const string StatusCode = "statuscode";
				public const string TotalAmount = "totalamount";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// The fs_ prefix again appears only in the entity name. Apart from
		/// MobileWarehouseProductId and MobileWarehouseId, every constant matches a QuoteDetail
		/// constant of the same name and value.
		/// </summary>
		public static class MobileWarehouseProduct {
			public const string Name = "fs_mobilewarehouseproduct";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string ExtendedAmount = "extendedamount";
				public const string MobileWarehouseProductId = "mobilewarehouseproductid";
				public const string MobileWarehouseId = "mobilewarehouseid";
				public const string IsPriceOverridden = "ispriceoverridden";
				public const string IsProductOverridden = "isproductoverridden";
				public const string ManualDiscountAmount = "manualdiscountamount";
				public const string ModifiedOn = "modifiedon";
				public const string PricePerUnit = "priceperunit";
				public const string ProductDescription = "productdescription";
				public const string ProductId = "productid";
				public const string Quantity = "quantity";
				public const string Tax = "tax";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string UoMId = "uomid";
				public const string VolumeDiscountAmount = "volumediscountamount";
			}
		}

		/// <summary>
		/// OriginatingLeadId holds "originatingleadid", which is distinct from
		/// Lead.Properties.LeadId. OpportunityId matches the same-named constants in Invoice and
		/// OpportunityProduct.
		/// </summary>
		public static class Opportunity {
			public const string Name = "opportunity";
			public static class Properties {
				public const string ActualCloseDate = "actualclosedate";
				public const string ActualValue = "actualvalue";
				public const string CreatedOn = "createdon";
				public const string CustomerId = "customerid";
				public const string EstimatedValue = "estimatedvalue";
				public const string IsRevenueSystemCalculated = "isrevenuesystemcalculated";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string OpportunityId = "opportunityid";
				public const string OpportunityRatingCode = "opportunityratingcode";
				public const string OriginatingLeadId = "originatingleadid";
				public const string OwnerId = "ownerid";
				public const string PriceLevelId = "pricelevelid";
				public const string StatusCode = "statuscode";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// OpportunityProduct lacks IsProductOverridden and ProductDescription, which QuoteDetail,
		/// SalesOrderDetail, InvoiceDetail and MobileWarehouseProduct all declare.
		/// </summary>
		public static class OpportunityProduct {
			public const string Name = "opportunityproduct";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string ExtendedAmount = "extendedamount";
				public const string IsPriceOverridden = "ispriceoverridden";
				public const string ManualDiscountAmount = "manualdiscountamount";
				public const string ModifiedOn = "modifiedon";
				public const string OpportunityId = "opportunityid";
				public const string OpportunityProductId = "opportunityproductid";
				public const string PricePerUnit = "priceperunit";
				public const string ProductId = "productid";
				public const string Quantity = "quantity";
				public const string Tax = "tax";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string UoMId = "uomid";
				public const string VolumeDiscountAmount = "volumediscountamount";
			}
		}

		/// <summary>
		/// PhoneCall repeats every Email attribute value except cc and TrackingToken.
		/// </summary>
		public static class PhoneCall {
			public const string Name = "phonecall";
			public static class Properties {
				public const string ActivityId = "activityid";
				public const string ActualDurationMinutes = "actualdurationminutes";
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string DirectionCode = "directioncode";
				public const string from = "from";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string PriorityCode = "prioritycode";
				public const string RegardingObjectId = "regardingobjectid";
				public const string ScheduledEnd = "scheduledend";
				public const string ScheduledStart = "scheduledstart";
				public const string StatusCode = "statuscode";
				public const string Subject = "subject";
				public const string to = "to";
			}
		}

		/// <summary>
		/// PriceLevelId here matches the same-named constant in Product, ProductPriceLevel,
		/// Opportunity, Quote, SalesOrder, Invoice and MobileWarehouse. Account uses
		/// DefaultPriceLevelId instead.
		/// </summary>
		public static class PriceLevel {
			public const string Name = "pricelevel";
			public static class Properties {
				public const string BeginDate = "begindate";
				public const string CreatedOn = "createdon";
				public const string EndDate = "enddate";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string PriceLevelId = "pricelevelid";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// DefaultUoMId and DefaultUoMScheduleId hold "defaultuomid" and "defaultuomscheduleid",
		/// which differ from UoM.Properties.UoMId and UoMSchedule.Properties.UoMScheduleId.
		/// CurrentCost, StandardCost and Price are three separate attribute names.
		/// </summary>
		public static class Product {
			public const string Name = "product";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string CurrentCost = "currentcost";
				public const string DefaultUoMId = "defaultuomid";
				public const string DefaultUoMScheduleId = "defaultuomscheduleid";
				public const string IsKit = "iskit";
				public const string IsStockItem = "isstockitem";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string Price = "price";
				public const string PriceLevelId = "pricelevelid";
				public const string ProductId = "productid";
				public const string ProductNumber = "productnumber";
				public const string ProductTypeCode = "producttypecode";
				public const string QuantityDecimal = "quantitydecimal";
				public const string QuantityOnHand = "quantityonhand";
				public const string StandardCost = "standardcost";
				public const string StatusCode = "statuscode";
				public const string SubjectId = "subjectid";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// PriceLevelId, ProductId, UoMId and DiscountTypeId here equal the id constants of
		/// PriceLevel, Product, UoM and DiscountType. The three Rounding constants and
		/// PricingMethodCode appear only in this class.
		/// </summary>
		public static class ProductPriceLevel {
			public const string Name = "productpricelevel";
			public static class Properties {
				public const string Amount = "amount";
				public const string CreatedOn = "createdon";
				public const string DiscountTypeId = "discounttypeid";
				public const string ModifiedOn = "modifiedon";
				public const string Percentage = "percentage";
				public const string PriceLevelId = "pricelevelid";
				public const string PricingMethodCode = "pricingmethodcode";
				public const string ProductId = "productid";
				public const string ProductPriceLevelId = "productpricelevelid";
				public const string QuantitySellingCode = "quantitysellingcode";
				public const string RoundingOptionAmount = "roundingoptionamount";
				public const string RoundingOptionCode = "roundingoptioncode";
				public const string RoundingPolicyCode = "roundingpolicycode";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string UoMId = "uomid";
			}
		}

		/// <summary>
		/// Every Quote value also appears in SalesOrder, which adds SalesOrderId. Quote declares
		/// FreightTermsCode, which Invoice lacks.
		/// </summary>
		public static class Quote {
			public const string Name = "quote";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string CustomerId = "customerid";
				public const string DiscountAmount = "discountamount";
				public const string DiscountPercentage = "discountpercentage";
				public const string FreightAmount = "freightamount";
				public const string FreightTermsCode = "freighttermscode";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string OwnerId = "ownerid";
				public const string PriceLevelId = "pricelevelid";
				public const string QuoteId = "quoteid";
				public const string ShipTo_City = "shipto_city";
				public const string ShipTo_Country = "shipto_country";
				public const string ShipTo_Line1 = "shipto_line1";
				public const string ShipTo_Line2 = "shipto_line2";
				public const string ShipTo_Line3 = "shipto_line3";
				public const string ShipTo_PostalCode = "shipto_postalcode";
				public const string ShipTo_StateOrProvince = "shipto_stateorprovince";
				public const string StatusCode = "statuscode";
				public const string TotalAmount = "totalamount";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// QuoteDetail and SalesOrderDetail differ only in their own id and in QuoteId versus
		/// SalesOrderId. Those two values equal Quote.Properties.QuoteId and
		/// SalesOrder.Properties.SalesOrderId.
		/// </summary>
		public static class QuoteDetail {
			public const string Name = "quotedetail";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string ExtendedAmount = "extendedamount";
				public const string IsPriceOverridden = "ispriceoverridden";
				public const string IsProductOverridden = "isproductoverridden";
				public const string ManualDiscountAmount = "manualdiscountamount";
				public const string ModifiedOn = "modifiedon";
				public const string PricePerUnit = "priceperunit";
				public const string ProductDescription = "productdescription";
				public const string ProductId = "productid";
				public const string Quantity = "quantity";
				public const string QuoteDetailId = "quotedetailid";
				public const string QuoteId = "quoteid";
				public const string Tax = "tax";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string UoMId = "uomid";
				public const string VolumeDiscountAmount = "volumediscountamount";
			}
		}

		/// <summary>
		/// SalesOrder keeps a QuoteId with the same value as Quote.Properties.QuoteId. Its
		/// SalesOrderId equals the constants of that name in Invoice and MobileWarehouse.
		/// </summary>
		public static class SalesOrder {
			public const string Name = "salesorder";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string CustomerId = "customerid";
				public const string DiscountAmount = "discountamount";
				public const string DiscountPercentage = "discountpercentage";
				public const string FreightAmount = "freightamount";
				public const string FreightTermsCode = "freighttermscode";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string OwnerId = "ownerid";
				public const string PriceLevelId = "pricelevelid";
				public const string QuoteId = "quoteid";
				public const string SalesOrderId = "salesorderid";
				public const string ShipTo_City = "shipto_city";
				public const string ShipTo_Country = "shipto_country";
				public const string ShipTo_Line1 = "shipto_line1";
				public const string ShipTo_Line2 = "shipto_line2";
				public const string ShipTo_Line3 = "shipto_line3";
				public const string ShipTo_PostalCode = "shipto_postalcode";
				public const string ShipTo_StateOrProvince = "shipto_stateorprovince";
				public const string StatusCode = "statuscode";
				public const string TotalAmount = "totalamount";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		public static class SalesOrderDetail {
			public const string Name = "salesorderdetail";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string ExtendedAmount = "extendedamount";
				public const string IsPriceOverridden = "ispriceoverridden";
				public const string IsProductOverridden = "isproductoverridden";
				public const string ManualDiscountAmount = "manualdiscountamount";
				public const string ModifiedOn = "modifiedon";
				public const string PricePerUnit = "priceperunit";
				public const string ProductDescription = "productdescription";
				public const string ProductId = "productid";
				public const string Quantity = "quantity";
				public const string SalesOrderDetailId = "salesorderdetailid";
				public const string SalesOrderId = "salesorderid";
				public const string Tax = "tax";
				public const string TransactionCurrencyId = "transactioncurrencyid";
				public const string UoMId = "uomid";
				public const string VolumeDiscountAmount = "volumediscountamount";
			}
		}

		/// <summary>
		/// Duration and Granularity appear in no other class. ServiceId matches
		/// ServiceAppointment.Properties.ServiceId.
		/// </summary>
		public static class Service {
			public const string Name = "service";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string Duration = "duration";
				public const string Granularity = "granularity";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string ServiceId = "serviceid";
			}
		}

		/// <summary>
		/// Unlike Appointment, ServiceAppointment declares no Description, Organizer or
		/// requiredattendees, and it adds ServiceId.
		/// </summary>
		public static class ServiceAppointment {
			public const string Name = "serviceappointment";
			public static class Properties {
				public const string ActivityId = "activityid";
				public const string CreatedOn = "createdon";
				public const string Location = "location";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string PriorityCode = "prioritycode";
				public const string RegardingObjectId = "regardingobjectid";
				public const string ScheduledEnd = "scheduledend";
				public const string ScheduledStart = "scheduledstart";
				public const string ServiceId = "serviceid";
				public const string StatusCode = "statuscode";
				public const string Subject = "subject";
			}
		}

		/// <summary>
		/// Subject.Name is "subject", the same string as the Subject attribute constants of
		/// Annotation, Appointment, Email, Lead, PhoneCall, ServiceAppointment and Task, so the
		/// string alone does not distinguish this entity name from that attribute name.
		/// </summary>
		public static class Subject {
			public const string Name = "subject";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string ModifiedOn = "modifiedon";
				public const string ParentSubject = "parentsubject";
				public const string SubjectId = "subjectid";
				public const string Title = "title";
			}
		}

		/// <summary>
		/// Inside Schema the simple name Task binds to this nested class ahead of any imported Task
		/// type, and from outside it is reached as Schema.Task. Its values are PhoneCall's minus
		/// DirectionCode, from and to.
		/// </summary>
		public static class Task {
			public const string Name = "task";
			public static class Properties {
				public const string ActivityId = "activityid";
				public const string ActualDurationMinutes = "actualdurationminutes";
				public const string CreatedOn = "createdon";
				public const string Description = "description";
				public const string ModifiedOn = "modifiedon";
				public const string OwnerId = "ownerid";
				public const string PriorityCode = "prioritycode";
				public const string RegardingObjectId = "regardingobjectid";
				public const string ScheduledEnd = "scheduledend";
				public const string ScheduledStart = "scheduledstart";
				public const string StatusCode = "statuscode";
				public const string Subject = "subject";
			}
		}

		/// <summary>
		/// TransactionCurrencyId holds the "transactioncurrencyid" string that many classes
		/// declare, under the name TransactionCurrencyId, TransactionCurrency in the MSDyn classes,
		/// or Currency in MSDynPaymentDetail.
		/// </summary>
		public static class TransactionCurrency {
			public const string Name = "transactioncurrency";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string CurrencyName = "currencyname";
				public const string CurrencySymbol = "currencysymbol";
				public const string ISOCurrencyCode = "isocurrencycode";
				public const string ModifiedOn = "modifiedon";
				public const string StatusCode = "statuscode";
				public const string TransactionCurrencyId = "transactioncurrencyid";
			}
		}

		/// <summary>
		/// UoMId matches the UoMId constants of the detail and price-level classes, while the MSDyn
		/// work order classes use Unit with "msdyn_unit". UoMScheduleId equals
		/// UoMSchedule.Properties.UoMScheduleId.
		/// </summary>
		public static class UoM {
			public const string Name = "uom";
			public static class Properties {
				public const string BaseUoM = "baseuom";
				public const string CreatedOn = "createdon";
				public const string IsScheduleBaseUoM = "isschedulebaseuom";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string Quantity = "quantity";
				public const string UoMId = "uomid";
				public const string UoMScheduleId = "uomscheduleid";
			}
		}

		/// <summary>
		/// UoMSchedule declares only four names: CreatedOn, ModifiedOn, Name and its own id.
		/// </summary>
		public static class UoMSchedule {
			public const string Name = "uomschedule";
			public static class Properties {
				public const string CreatedOn = "createdon";
				public const string ModifiedOn = "modifiedon";
				public const string Name = "name";
				public const string UoMScheduleId = "uomscheduleid";
			}
		}
	}
}
