/*
 * Holds the local names the app uses for Salesforce objects and fields, as string constants
 * grouped per entity in nested classes. Most entities have a Name, usually with an "sf_" prefix,
 * and a Properties class of lower-case column names, and a few add Values classes for fixed data
 * values. A small set of static helpers works on those names: IsCustomName tests for the "__c"
 * suffix, BaseObjectFeed builds feed object names from it, GetDownstreamEntitiesInSalesProcess
 * walks the ordered SalesProcessEntities array, FeedItem translates between query result keys,
 * cache fields, child entities and their back-reference columns, and Questionnaire finds its
 * serialized answer columns. The only shared state is static arrays filled when each type
 * initializes, and BaseObjectFeed.BaseFields is built from FeedItem.LocalCacheFields. Apart from
 * Questionnaire's calls into SalesforcePropertyMetadata and SalesforceLimits, the helpers read
 * only their argument and these arrays, so no call order is needed.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace MobileCrm.Data.WebService.Salesforce
{
	public static class SalesforceSchema
	{
		/// <summary>
		/// IsCustomName compares this suffix ordinally and with case, so "__C" does not count.
		/// BaseObjectFeed also swaps it for "__Feed". Being internal, it is visible only inside
		/// this assembly.
		/// </summary>
		internal const string CustomSuffix = "__c";

		/// <summary>
		/// There are ten suffixes. Every address column in Account (Billing*, Shipping*) and
		/// Contact (Mailing*, Other* address parts) ends with one of them, for example
		/// "billinggeocodeaccuracy" ends with "accuracy" and "shippingpostalcode" ends with
		/// "postalcode". Lead's unprefixed City, Country, Latitude, Longitude, PostalCode, State
		/// and Street are the bare suffixes themselves. "countrycode" and "statecode" are listed
		/// separately because neither ends with "country" or "state".
		/// </summary>
		public static readonly string[] AddressFieldSuffixes = new string[] { "accuracy", "city", "country", "countrycode", "latitude", "longitude", "postalcode", "state", "statecode", "street" };
		/// <summary>
		/// The array order is the sales process order that GetDownstreamEntitiesInSalesProcess
		/// walks: contract, opportunity, quote, order. The initializer reads only const names, so
		/// it does not depend on other classes being initialized first.
		/// </summary>
		private static readonly string[] SalesProcessEntities = new string[] { Contract.Name, Opportunity.Name, Quote.Name, Order.Name };

		public static bool IsCustomName(string entityOrPropertyName)
		{
			// A null name gives false through the null-conditional call and the ?? fallback. The
			// ordinal test makes "Invoice__c" true and "Invoice__C" false. Local lower-case names
			// such as Account.Properties.Active__c ("active__c") also count as custom.
			return entityOrPropertyName?.EndsWith(CustomSuffix, StringComparison.Ordinal) ?? false;
		}

		/// <summary>
		/// True for the entity that stores the questionnaire's serialized answers.
		/// </summary>
		public static bool IsQuestionnaireStorageEntity(string entityName)
		{
			// This is exact, case-sensitive equality with "renvaren_questionnaire". A null name, a
			// differently cased name or any prefixed variant returns false.
			return entityName == Questionnaire.RenvarenName;
		}

		/// <summary>
		/// This is a lazy iterator, so nothing runs until the caller enumerates it. It yields the
		/// entities that come after currentEntity in SalesProcessEntities. For example,
		/// Opportunity.Name yields Quote.Name and then Order.Name, and Contract.Name yields the
		/// other three. Order.Name, any name not in the list, and null all yield nothing.
		/// </summary>
		public static IEnumerable<string> GetDownstreamEntitiesInSalesProcess(string currentEntity)
		{
			bool isDownstream = false;
			foreach (string entity in SalesProcessEntities)
			{
				// The yield test runs before the match test, so the matching entity is not
				// returned and only the ones after it are. Swapping the two checks would include
				// currentEntity in the output.
				if (isDownstream)
					yield return entity;
				if (entity == currentEntity)
					isDownstream = true;
			}
		}

		public static class WorkOrderLineItem
		{
			public const string Name = "sf_workorderlineitem";
			/// <summary>
			/// The six pricing columns of a work order line item. The literals "quantity",
			/// "subtotal" and "discount" have the same values as BaseLineItem.Properties.Quantity,
			/// Subtotal and Discount. The other three come from this class's own Properties.
			/// </summary>
			public static readonly string[] PricingProperties = new string[] { "quantity", Properties.ListPrice, Properties.UnitPrice, Properties.TotalPrice, "subtotal", "discount" };
			public static class Properties
			{
				public const string WorkOrderId = "workorderid";
				public const string ParentWorkOrderLineItemId = "parentworkorderlineitemid";
				public const string PricebookEntryId = "pricebookentryid";
				public const string ListPrice = "listprice";
				public const string UnitPrice = "unitprice";
				public const string TotalPrice = "totalprice";
			}
		}
		public class Event
		{
			public const string Name = "sf_event";
			public static class Properties
			{
				public const string Subject = "subject";
				public const string IsAllDayEvent = "isalldayevent";
				public const string ActivityDate = "activitydate";
				public const string ActivityDateTime = "activitydatetime";
				public const string StartDateTime = "startdatetime";
				public const string EndDateTime = "enddatetime";
				public const string DurationInMinutes = "durationinminutes";
				public const string WhoId = "whoid";
				/// <summary>
				/// WhoId and WhatId have the same values as BaseActivity.Properties and
				/// Task.Properties ("whoid", "whatid").
				/// </summary>
				public const string WhatId = "whatid";
			}
		}
		public class ContentDocument
		{
			public const string Name = "sf_contentdocument";
			public static class Properties
			{
				public const string LatestPublishedVersionId = "latestpublishedversionid";
				/// <summary>
				/// The size column is "contentsize", the same value as
				/// ContentVersion.Properties.Size.
				/// </summary>
				public const string Size = "contentsize";
			}
		}
		public class AssignedResource
		{
			public static string Name = "sf_assignedresource";
			public static class Properties
			{
				public const string ServiceResourceId = "serviceresourceid";
				public const string ServiceAppointmentId = "serviceappointmentid";
			}
		}
		public class ServiceResource
		{
			public static string Name = "sf_serviceresource";
			public static class Properties
			{
				public const string ResourceType = "resourcetype";
				public const string IsActive = "isactive";
				public const string Name = "name";
				/// <summary>
				/// The user link is stored in "relatedrecordid". The constant name differs from the
				/// column, so use the constant rather than deriving the column from the name.
				/// </summary>
				public const string UserId = "relatedrecordid";
			}
			public static class Values
			{
				public static class ResourceType
				{
					/// <summary>
					/// A data value, not a column name: the ResourceType column holds "T" for a
					/// technician.
					/// </summary>
					public const string Technician = "T";
				}
			}
		}

		/// <summary>
		/// FeedItem keeps four views of the same three nested collections (likes, attachments,
		/// comments) in line with each other: the Salesforce query result key, the local cache
		/// field, the child entity name and the child's column that points back to the feed item.
		/// Adding a collection means extending every switch and both arrays.
		/// </summary>
		public static class FeedItem
		{
			public const string Name = "sf_feeditem";
			public static string GetLocalCacheField(string salesforceQueryResultKey)
			{
				// The switch is case-sensitive, so only "FeedLikes", "FeedAttachments" and
				// "FeedComments" map. Any other key, including null or "feedlikes", reaches
				// default and returns null.
				switch (salesforceQueryResultKey)
				{
					case "FeedLikes":
						return "feedlikes";
					case "FeedAttachments":
						return "feedattachments";
					case "FeedComments":
						return "feedcomments";
					default:
						return null;
				}
			}

			/// <summary>
			/// The order here (like, comment, attachment) differs from LocalCacheFields (likes,
			/// attachments, comments), so equal indexes do not pair up. Use GetEntityForCacheField
			/// or GetCacheFieldForEntity to match them.
			/// </summary>
			public static string[] LocallyCachedChildEntities = new string[] { FeedLike.Name, FeedComment.Name, FeedAttachment.Name };
			/// <summary>
			/// These three names are also the first three entries of BaseObjectFeed.BaseFields,
			/// which copies them when it is built.
			/// </summary>
			public static string[] LocalCacheFields = new string[] { "feedlikes", "feedattachments", "feedcomments" };

			/// <summary>
			/// This maps a cache field to its child entity and is the inverse of
			/// GetCacheFieldForEntity over the three pairs. For example, "feedcomments" gives
			/// "sf_feedcomment", which maps back to "feedcomments". Null and unknown names return
			/// null.
			/// </summary>
			public static string GetEntityForCacheField(string renvarenName)
			{
				switch (renvarenName)
				{
					case "feedlikes":
						return FeedLike.Name;
					case "feedattachments":
						return FeedAttachment.Name;
					case "feedcomments":
						return FeedComment.Name;
					default:
						return null;
				}
			}
			public static string GetCacheFieldForEntity(string renvarenName)
			{
				// C# case labels must be constants, so FeedLike.Name, FeedAttachment.Name and
				// FeedComment.Name must stay const for this switch and the next one to compile.
				switch (renvarenName)
				{
					case FeedLike.Name:
						return "feedlikes";
					case FeedAttachment.Name:
						return "feedattachments";
					case FeedComment.Name:
						return "feedcomments";
					default:
						return null;
				}
			}

			/// <summary>
			/// This returns the child's column that refers back to its feed item. Likes and
			/// comments use "feeditemid", attachments use "feedentityid", and any other entity or
			/// null returns null.
			/// </summary>
			public static string GetChildEntityPropertyRenvarenName(string childEntityRenvarenName)
			{
				switch (childEntityRenvarenName)
				{
					case FeedLike.Name:
						return FeedLike.Properties.FeedItemId;
					case FeedAttachment.Name:
						return FeedAttachment.Properties.FeedEntityId;
					case FeedComment.Name:
						return FeedComment.Properties.FeedItemId;
					default:
						return null;
				}
			}
			public static class Properties
			{
				public const string ParentId = "parentid";
				public const string Type = "type";
				public const string Body = "body";
				public const string IsRichText = "isrichtext";
				public const string Title = "title";
				public const string LinkUrl = "linkurl";
				public const string LikeCount = "likecount";
				public const string CommentCount = "commentcount";
				public const string BestCommentId = "bestcommentid";
				public const string HasContent = "hascontent";
				public const string HasFeedEntity = "hasfeedentity";
				public const string HasLink = "haslink";
				public const string HasVerifiedComment = "hasverifiedcomment";
				public const string IsClosed = "isclosed";
				public const string NetworkScope = "networkscope";
				public const string RelatedRecordId = "relatedrecordid";
				public const string Revision = "revision";
				public const string Status = "status";
				public const string Visibility = "visibilityv";
			}
		}
		public static class BaseObjectFeed
		{
			/// <summary>
			/// A standard object gets "Feed" appended, so "Account" becomes "AccountFeed". A custom
			/// object has "__c" swapped for "__Feed", so "Invoice__c" becomes "Invoice__Feed".
			/// </summary>
			public static string GetObjectFeedEntitySalesforceName(string parentEntitySfName)
			{
				// A null name is not custom, and string concatenation treats null as empty, so
				// null gives "Feed".
				if (!IsCustomName(parentEntitySfName))
					return parentEntitySfName + "Feed";
				else
					return parentEntitySfName.Replace(CustomSuffix, "__Feed");
			}

			public static bool IsObjectWithLimitedQuerySalesforceName(string sfName)
			{
				// The null check comes first, so EndsWith is never called on null and null returns
				// false. The method is true for exactly "NewsFeed" or "UserProfileFeed", or for
				// any name ending in "__Feed" (the custom feed names built above). "AccountFeed"
				// gives false.
				return sfName != null && (LimitedQueryObjects.Contains(sfName) || sfName.EndsWith("__Feed"));
			}
			/// <summary>
			/// Declaring this after the method is fine, because static initializers run before the
			/// type's static members are first used.
			/// </summary>
			private static readonly string[] LimitedQueryObjects = new string[] { "NewsFeed", "UserProfileFeed" };

			/// <summary>
			/// This is built once when BaseObjectFeed initializes: the three FeedItem cache fields
			/// first, then the nineteen listed names, for 22 entries. ToArray copies the values, so
			/// later changes to FeedItem.LocalCacheFields are not reflected here.
			/// </summary>
			public static readonly string[] BaseFields = WebService.Salesforce.SalesforceSchema.FeedItem.LocalCacheFields
				.Concat(new string[]
			{
				"id",
				"id2",
				"createdon",
				"createdbyid",
				"modifiedon",
				"bestcommentid",
				"body",
				"commentcount",
				"connectionid",
				"insertedbyid",
				"isrichtext",
				"likecount",
				"linkurl",
				"networkscope",
				"parentid",
				"relatedrecordid",
				"title",
				"type",
				"visibility"
			}).ToArray();
		}
		/// <summary>
		/// The serialized answers span the three text columns listed below, so the capacity grows
		/// with the number of columns.
		/// </summary>
		public static class Questionnaire
		{
			/// <summary>
			/// This name uses a "renvaren_" prefix, not the "sf_" prefix the other entities use.
			/// IsQuestionnaireStorageEntity compares against it.
			/// </summary>
			public const string RenvarenName = "renvaren_questionnaire";

			public static class Properties
			{
				public const string SerializeAnswers = "renvaren_serializedanswers";

				public const string SerializeAnswers2 = "renvaren_serializedanswers2";

				public const string SerializeAnswers3 = "renvaren_serializedanswers3";
			}

			/// <summary>
			/// The array order sets the index that GetSerializedAnswersFieldIndex returns:
			/// SerializeAnswers is 0, SerializeAnswers2 is 1 and SerializeAnswers3 is 2. The array
			/// length drives MaxSerializeAnswersLength.
			/// </summary>
			public static string[] SerializeAnswersFields = new string[] { Properties.SerializeAnswers, Properties.SerializeAnswers2, Properties.SerializeAnswers3 };

			public static bool IsSerializedAnswersField(string salesforcePropertyName)
			{
				// The name is first passed through GetNameWithoutNamespace and then
				// GetNameWithoutCustomSuffix, and the result is matched exactly and with case
				// against the three field names.
				string sfNoPrefix = SalesforcePropertyMetadata.GetNameWithoutCustomSuffix(SalesforcePropertyMetadata.GetNameWithoutNamespace(salesforcePropertyName));
				return SerializeAnswersFields.Contains(sfNoPrefix);
			}

			public static int GetSerializedAnswersFieldIndex(string salesforcePropertyName)
			{
				string sfNoPrefix = SalesforcePropertyMetadata.GetNameWithoutCustomSuffix(SalesforcePropertyMetadata.GetNameWithoutNamespace(salesforcePropertyName));
				// This uses the same normalization as IsSerializedAnswersField. Array.IndexOf
				// returns 0 to 2 on a match and -1 when nothing matches.
				return Array.IndexOf(SerializeAnswersFields, sfNoPrefix);
			}

			public static int MaxSerializeAnswersLength
			{
				get
				{
					// This is recomputed on every read as the number of answer columns (three)
					// times SalesforceLimits.MaxTextFieldLength. Adding a column to
					// SerializeAnswersFields raises the limit with no other change.
					return SerializeAnswersFields.Length * SalesforceLimits.MaxTextFieldLength;
				}
			}
		}
		public static class ContentDocumentLink
		{
			public const string Name = "sf_contentdocumentlink";
			public static class Properties
			{
				public const string LinkedEntityId = "linkedentityid";
				public static string ContentDocumentId = "contentdocumentid";
				public static string ShareType = "sharetype";
			}
			public static class Values
			{
				public static string GetDefaultShareType(string linkedEntityName)
				{
					// Products ("sf_product2"), work order line items ("sf_workorderlineitem") and
					// order products ("sf_orderitem") get the viewer share type "V". Every other
					// name, including null, gets "I". The comparisons are exact and
					// case-sensitive.
					return linkedEntityName == WebService.Salesforce.SalesforceSchema.Product.Name ||
						linkedEntityName == WebService.Salesforce.SalesforceSchema.WorkOrderLineItem.Name ||
						linkedEntityName == WebService.Salesforce.SalesforceSchema.OrderProduct.Name ?
						ShareType.Viewer : ShareType.Inferred;		
				}

				/// <summary>
				/// These are data values stored in the sharetype column, not column names.
				/// </summary>
				public static class ShareType
				{
					public const string Inferred = "I";
					public const string Viewer = "V";
				}
			}
		}
		public static class Account
		{
			public const string Name = "sf_account";

			public static class Properties
			{
				public const string AccountNumber = "accountnumber";
				/// <summary>
				/// The value keeps the "__c" suffix, so IsCustomName returns true for it.
				/// </summary>
				public const string Active__c = "active__c";
				public const string AnnualRevenue = "annualrevenue";
				public const string BillingCity = "billingcity";
				public const string BillingCountry = "billingcountry";
				public const string BillingGeocodeAccuracy = "billinggeocodeaccuracy";
				public const string BillingLatitude = "billinglatitude";
				public const string BillingLongitude = "billinglongitude";
				public const string BillingPostalCode = "billingpostalcode";
				public const string BillingState = "billingstate";
				public const string BillingStreet = "billingstreet";
				public const string CreatedById = "createdbyid";
				/// <summary>
				/// Several values do not follow their constant names: CreatedDate is "createdon",
				/// LastModifiedDate is "modifiedon" and OwnerId is "ownerid2". Lower-casing a
				/// constant name does not give the column.
				/// </summary>
				public const string CreatedDate = "createdon";
				public const string Description = "description";
				public const string Fax = "fax";
				/// <summary>
				/// RenvarenId ("id") and Id ("id2") are two different columns. Code that needs the
				/// "id2" column must use Id.
				/// </summary>
				public const string RenvarenId = "id";
				public const string Id = "id2";
				public const string Industry = "industry";
				public const string IsDeleted = "isdeleted";
				public const string LastModifiedById = "lastmodifiedbyid";
				public const string LastModifiedDate = "modifiedon";
				public const string Name = "name";
				public const string NumberOfEmployees = "numberofemployees";
				public const string NumberofLocations__c = "numberoflocations__c";
				public const string OwnerId = "ownerid2";
				public const string ParentId = "parentid";
				public const string Phone = "phone";
				public const string PhotoUrl = "photourl";
				public const string Rating = "rating";
				public const string ShippingCity = "shippingcity";
				public const string ShippingCountry = "shippingcountry";
				public const string ShippingGeocodeAccuracy = "shippinggeocodeaccuracy";
				public const string ShippingLatitude = "shippinglatitude";
				public const string ShippingLongitude = "shippinglongitude";
				public const string ShippingPostalCode = "shippingpostalcode";
				public const string ShippingState = "shippingstate";
				public const string ShippingStreet = "shippingstreet";
				public const string Site = "site";
				public const string SystemModstamp = "systemmodstamp";
				public const string TickerSymbol = "tickersymbol";
				public const string Tradestyle = "tradestyle";
				public const string Type = "type";
				public const string UpsellOpportunity__c = "upsellopportunity__c";
				public const string Website = "website";
				public const string YearStarted = "yearstarted";
			}
		}
		public static class Asset
		{
			public const string Name = "sf_asset";

			public static class Properties
			{
				public const string Name = "name";

				public const string ContactId = "contactid";
			}
		}
		public static class Attachment
		{
			public const string Name = "sf_attachment";

			public static class Properties
			{
				public const string Body = "body";

				public const string BodyLength = "bodylength";

				public const string Name = "name";

				public const string ContentType = "contenttype";

				public const string ParentId = "parentid";

				public const string Description = "description";
			}
		}

		/// <summary>
		/// The Base* classes have no Name and hold only property names whose values match the
		/// entity-specific ones. For example, WhoId here equals Task.Properties.WhoId and
		/// Event.Properties.WhoId ("whoid").
		/// </summary>
		public static class BaseActivity
		{
			public static class Properties
			{
				public const string AccountId = "accountid";

				public const string WhoId = "whoid";

				public const string WhatId = "whatid";

				public const string ActivityDate = "activitydate";
			}
		}
		public static class BaseContent
		{
			public static class Properties
			{
				public const string SharingOption = "sharingoption";

				public const string PublishStatus = "publishstatus";

				public const string Division = "division";

				public const string Description = "description";

				public const string Title = "title";
			}
		}
		public static class BaseEntity
		{
			public static class Properties
			{
				/// <summary>
				/// Id maps to "id2", OwnerId to "ownerid2" and SystemModstamp to "modifiedon", so
				/// the value cannot be inferred from the constant name.
				/// </summary>
				public const string Id = "id2";

				public const string CreatedById = "createdbyid";

				public const string CreatedDate = "createdon";

				public const string LastModifiedById = "lastmodifiedbyid";

				public const string LastModifiedDate = "lastmodifieddate";

				public const string OwnerId = "ownerid2";

				public const string RecordTypeId = "recordtypeid";

				public const string SystemModstamp = "modifiedon";
			}
		}
		public static class BaseKnowledgeArticleVersion
		{
			public static class Properties
			{
				public const string IsVisibleInApp = "isvisibleinapp";

				public const string UrlName = "urlname";

				public const string Title = "title";

				public const string KnowledgeArticleId = "knowledgearticleid";

				public const string PublishStatus = "publishstatus";

				public const string Language = "language";
			}

			/// <summary>
			/// Values entries are data values and keep their casing, for example "Draft", unlike
			/// the lower-case column names.
			/// </summary>
			public static class Values
			{
				public static class PublishStatus
				{
					public const string Draft = "Draft";
				}
			}
		}
		public static class BaseLineItem
		{
			public static class Properties
			{
				public const string HasQuantitySchedule = "hasquantityschedule";

				public const string HasRevenueSchedule = "hasrevenueschedule";

				public const string HasSchedule = "hasschedule";
				public const string Subtotal = "subtotal";

				public const string UnitPrice = "unitprice";

				public const string TotalPrice = "totalprice";

				public const string PricebookEntryId = "pricebookentryid";

				public const string Discount = "discount";

				public const string ListPrice = "listprice";

				public const string Quantity = "quantity";

				public const string ProductCode = "productcode";

				public const string LineNumber = "linenumber";

				/// <summary>
				/// ProductId is stored as "product2id", the same value as
				/// PricebookEntry.Properties.ProductId.
				/// </summary>
				public const string ProductId = "product2id";
			}
		}
		public static class BasePerson
		{
			public static class Properties
			{
				public const string Fax = "fax";

				public const string MobilePhone = "mobilephone";

				public const string Phone = "phone";

				public const string Birthdate = "birthdate";

				public const string Website = "website";

				public const string Email = "email";

				public const string Salutation = "salutation";

				public const string Title = "title";

				public const string FirstName = "firstname";

				public const string LastName = "lastname";

				public const string Name = "name";
			}
		}
		public static class BasePicklistValueEntity
		{
			public static class Properties
			{
				public const string ApiName = "apiname";
			}
		}
		public static class BaseSalesItem
		{
			public static class Properties
			{
				public const string Pricebook2Id = "pricebook2id";

				public const string AccountId = "accountid";
			}
		}
		public static class Campaign
		{
			public const string Name = "sf_campaign";
		}
		public static class CampaignMember
		{
			public const string Name = "sf_campaignmember";

			public static class Properties
			{
				public const string CampaignId = "campaignid";

				/// <summary>
				/// Responded maps to the "hasresponded" column, the same as
				/// CampaignMemberStatus.Properties.Responded.
				/// </summary>
				public const string Responded = "hasresponded";

				public const string Status = "status";

				public const string LeadId = "leadid";

				public const string ContactId = "contactid";
			}
		}
		public static class CampaignMemberStatus
		{
			public const string Name = "sf_campaignmemberstatus";

			public static class Properties
			{
				public const string CampaignId = "campaignid";

				public const string IsDefault = "isdefault";

				/// <summary>
				/// The member status text is stored in the "label" column.
				/// </summary>
				public const string MemberStatus = "label";

				public const string Responded = "hasresponded";

				public const string SortOrder = "sortorder";
			}
		}
		public static class Case
		{
			public const string Name = "sf_case";

			public static class Properties
			{
				public const string Subject = "subject";

				public const string ContactId = "contactid";

				public const string AssetId = "assetid";
			}
		}
		public static class Contact
		{
			public const string Name = "sf_contact";

			public static class Properties
			{
				public const string AccountId = "accountid";
				public const string AssistantName = "assistantname";
				public const string AssistantPhone = "assistantphone";
				public const string Birthdate = "birthdate";
				public const string CreatedById = "createdbyid";
				public const string CreatedDate = "createdon";
				public const string Department = "department";
				public const string Description = "description";
				public const string Email = "email";
				public const string Fax = "fax";
				public const string FirstName = "firstname";
				public const string HomePhone = "homephone";
				public const string RenvarenId = "id";
				public const string Id = "id2";
				public const string IsDeleted = "isdeleted";
				public const string Languages__c = "languages__c";
				public const string LastModifiedById = "lastmodifiedbyid";
				public const string LastName = "lastname";
				public const string LeadSource = "leadsource";
				public const string Level__c = "level__c";
				public const string MailingCity = "mailingcity";
				public const string MailingCountry = "mailingcountry";
				public const string MailingGeocodeAccuracy = "mailinggeocodeaccuracy";
				public const string MailingLatitude = "mailinglatitude";
				public const string MailingLongitude = "mailinglongitude";
				public const string MailingPostalCode = "mailingpostalcode";
				public const string MailingState = "mailingstate";
				public const string MailingStreet = "mailingstreet";
				public const string MasterRecordId = "masterrecordid";
				public const string MobilePhone = "mobilephone";
				public const string LastModifiedDate = "modifiedon";
				public const string Name = "name";
				public const string OtherCity = "othercity";
				public const string OtherCountry = "othercountry";
				public const string OtherGeocodeAccuracy = "othergeocodeaccuracy";
				public const string OtherLatitude = "otherlatitude";
				public const string OtherLongitude = "otherlongitude";
				public const string OtherPhone = "otherphone";
				public const string OtherPostalCode = "otherpostalcode";
				public const string OtherState = "otherstate";
				public const string OtherStreet = "otherstreet";
				public const string OwnerId = "ownerid2";
				public const string Phone = "phone";
				public const string PhotoUrl = "photourl";
				public const string ReportsToId = "reportstoid";
				public const string Salutation = "salutation";
				public const string SystemModstamp = "systemmodstamp";
				public const string Title = "title";
			}
		}
		public static class ContentVersion
		{
			public const string Name = "sf_contentversion";

			public static class Properties
			{
				public const string RenvarenId = "id";
				public const string RatingCount = "ratingcount";
				public const string ContentUrl = "contenturl";
				public const string ReasonForChange = "reasonforchange";
				public const string IsLatest = "islatest";
				/// <summary>
				/// VersionNumber is stored in "versionnumber2", not "versionnumber".
				/// </summary>
				public const string VersionNumber = "versionnumber2";
				public const string ContentLocation = "contentlocation";
				public const string TagCsv = "tagcsv";
				public const string ContentDocumentId = "contentdocumentid";
				public const string PathOnClient = "pathonclient";
				public const string VersionData = "versiondata";
				public const string FileType = "filetype";
				public const string FileExtension = "fileextension";
				public const string Title = "title";
				public const string Size = "contentsize";
				public const string Description = "description";
			}
		}
		public static class Contract
		{
			/// <summary>
			/// This is the first entry of SalesProcessEntities, so
			/// GetDownstreamEntitiesInSalesProcess(Name) yields opportunity, quote and order.
			/// </summary>
			public const string Name = "sf_contract";

			public static class Properties
			{
				public const string CustomerSignedTitle = "customersignedtitle";
				public const string EndDate = "enddate";
				public const string StartDate = "startdate";
				public const string ContractTerm = "contractterm";
				public const string CustomerSignedId = "customersignedid";
				public const string AccountId = "accountid";
				public const string Pricebook2Id = "pricebook2id";
				public const string Status = "status";
			}
		}
		public static class Document
		{
			public const string Name = "sf_document";
			public static class Properties
			{
				/// <summary>
				/// IsExternallyAvailable is stored in "ispublic", and FileExtension below is stored
				/// in "type".
				/// </summary>
				public const string IsExternallyAvailable = "ispublic";
				public const string IsInternalUseOnly = "isinternaluseonly";
				public const string AuthorId = "authorid";
				public const string FileExtension = "type";
				public const string FolderId = "folderid";
				public const string DeveloperName = "developername";
				public const string Body = "body";
				public const string BodyLength = "bodylength";
				public const string Name = "name";
				public const string ContentType = "contenttype";
				public const string Description = "description";
			}
		}
		public static class EmailMessage
		{
			public const string Name = "sf_emailmessage";
			public static class Properties
			{
				public const string ParentId = "parentid";
				/// <summary>
				/// IsIncoming is stored in the "incoming" column.
				/// </summary>
				public const string IsIncoming = "incoming";
				public const string HtmlBody = "htmlbody";
				public const string TextBody = "textbody";
				public const string ActivityId = "activityid";
				public const string MessageDate = "messagedate";
				public const string Status = "status";
				public const string RelatedToId = "relatedtoid";
			}
		}
		public static class FeedAttachment
		{
			public const string Name = "sf_feedattachment";
			public static class Properties
			{
				/// <summary>
				/// FeedItem.GetChildEntityPropertyRenvarenName returns this column as an
				/// attachment's link back to its feed item.
				/// </summary>
				public const string FeedEntityId = "feedentityid";
				public const string RecordId = "recordid";
				public const string Type = "type";
				public const string Title = "title";
				public const string Value = "value";
			}
			/// <summary>
			/// These are values of the Type column, in PascalCase, not column names.
			/// </summary>
			public static class Type
			{
				public const string Content = "Content";
				public const string InlineImage = "InlineImage";
				public const string Link = "Link";
				public const string FeedEntity = "FeedEntity";
				public const string ChatterExtension = "ChatterExtension";
				public const string Record = "Record";
			}
		}
		public static class FeedComment
		{
			public const string Name = "sf_feedcomment";
			public static class Properties
			{
				public const string FeedItemId = "feeditemid";
				public const string RelatedRecordId = "relatedrecordid";
				public const string CommentType = "commenttype";
				public const string CommentBody = "commentbody";
				public const string IsRichText = "isrichtext";
				public const string HasEntityLinks = "hasentitylinks";
				public const string IsVerified = "isverified";
				public const string ParentId = "parentid";
				public const string Revision = "revision";
				public const string Status = "status";
			}
		}
		public static class FeedLike
		{
			public const string Name = "sf_feedlike";
			public static class Properties
			{
				/// <summary>
				/// FeedItem.GetChildEntityPropertyRenvarenName returns FeedItemId as a like's link
				/// back to its feed item. FeedEntityId is not used there.
				/// </summary>
				public const string FeedItemId = "feeditemid";
				public const string FeedEntityId = "feedentityid";
				public const string InsertedById = "insertedbyid";
			}
		}
		public static class Idea
		{
			public const string Name = "sf_idea";
		}
		public static class IdeaComment
		{
			public const string Name = "sf_ideacomment";
			public static class Properties
			{
				/// <summary>
				/// ZoneId is stored in "communityid", matching Zone.Name, which is "sf_community".
				/// </summary>
				public const string ZoneId = "communityid";
				public const string IdeaId = "ideaid";
			}
		}
		public static class Lead
		{
			public const string Name = "sf_lead";

			public static class Properties
			{
				public const string AnnualRevenue = "annualrevenue";
				public const string City = "city";
				public const string Company = "company";
				public const string CompanyDunsNumber = "companydunsnumber";
				public const string ConvertedAccountId = "convertedaccountid";
				public const string ConvertedContactId = "convertedcontactid";
				public const string ConvertedDate = "converteddate";
				public const string ConvertedOpportunityId = "convertedopportunityid";
				public const string Country = "country";
				public const string CreatedDate = "createdon";
				public const string CurrentGenerators__c = "currentgenerators__c";
				public const string Description = "description";
				public const string Email = "email";
				public const string Fax = "fax";
				public const string FirstName = "firstname";
				public const string RenvarenId = "id";
				public const string Id = "id2";
				public const string Industry = "industry";
				public const string IsConverted = "isconverted";
				public const string IsDeleted = "isdeleted";
				public const string IsUnreadByOwner = "isunreadbyowner";
				public const string LastName = "lastname";
				public const string Latitude = "latitude";
				public const string LeadSource = "leadsource";
				public const string Longitude = "longitude";
				public const string MasterRecordId = "masterrecordid";
				public const string MobilePhone = "mobilephone";
				public const string LastModifiedDate = "modifiedon";
				public const string Name = "name";
				public const string NumberOfEmployees = "numberofemployees";
				public const string NumberofLocations__c = "numberoflocations__c";
				public const string OwnerId = "ownerid2";
				public const string Phone = "phone";
				public const string PhotoUrl = "photourl";
				public const string PostalCode = "postalcode";
				public const string Primary__c = "primary__c";
				public const string ProductInterest__c = "productinterest__c";
				public const string Rating = "rating";
				public const string Salutation = "salutation";
				public const string SICCode__c = "siccode__c";
				public const string State = "state";
				public const string Status = "status";
				public const string Street = "street";
				public const string Title = "title";
				public const string Website = "website";
			}
		}
		public static class LeadStatus
		{
			public const string Name = "sf_leadstatus";
			public static class Properties
			{
				public const string ApiName = "apiname";
				public const string IsConverted = "isconverted";
				public const string IsDefault = "isdefault";
				public const string SortOrder = "sortorder";
			}
		}
		public static class Opportunity
		{
			/// <summary>
			/// This is the second entry of SalesProcessEntities, so its downstream entities are
			/// quote and order.
			/// </summary>
			public const string Name = "sf_opportunity";

			public static class Properties
			{
				public const string Amount = "amount";
				public const string ExpectedRevenue = "expectedrevenue";
				public const string HasOpportunityLineItem = "hasopportunitylineitem";
				public const string StageName = "stagename";
				public const string Probability = "probability";
				public const string ForecastCategory = "forecastcategory";
				public const string ForecastCategoryName = "forecastcategoryname";
				public const string IsClosed = "isclosed";
				public const string IsWon = "iswon";
				public const string SyncedQuoteID = "syncedquoteid";
				public const string Pricebook2Id = "pricebook2id";
				public const string CloseDate = "closedate";
				public const string OwnerId = "ownerid2";
				public const string LeadSource = "leadsource";
			}
		}
		public static class OpportunityLineItem
		{
			public const string Name = "sf_opportunitylineitem";
			public static class Properties
			{
				public const string OpportunityId = "opportunityid";
				public const string PricebookEntryId = "pricebookentryid";
				public const string UnitPrice = "unitprice";
				public const string TotalPrice = "totalprice";
			}
		}
		public static class OpportunityStage
		{
			public const string Name = "sf_opportunitystage";
			public static class Properties
			{
				public const string ApiName = "apiname";
				public const string DefaultProbability = "defaultprobability";
				public const string ForecastCategory = "forecastcategory";
				public const string ForecastCategoryName = "forecastcategoryname";
				public const string IsClosed = "isclosed";
				public const string IsWon = "iswon";
				public const string SortOrder = "sortorder";
			}
		}
		public static class Order
		{
			/// <summary>
			/// This is the last entry of SalesProcessEntities, so
			/// GetDownstreamEntitiesInSalesProcess yields nothing for it.
			/// </summary>
			public const string Name = "sf_order";

			public static class Properties
			{
				public const string CustomerAuthorizedById = "customerauthorizedbyid";
				public const string AccountId = "accountid";
				public const string ContractId = "contractid";
				public const string Pricebook2Id = "pricebook2id";
				public const string TotalAmount = "totalamount";
				public const string Status = "status";
				public const string QuoteID = "quoteid";
				public const string OpportunityID = "opportunityid";
			}
		}
		public static class OrderProduct
		{
			/// <summary>
			/// The entity is stored as "sf_orderitem", and GetDefaultShareType gives it the viewer
			/// share type.
			/// </summary>
			public const string Name = "sf_orderitem";
			public static class Properties
			{
				public const string OrderId = "orderid";
				public const string PricebookEntryId = "pricebookentryid";
				public const string QuoteLineItemID = "quotelineitemid";
			}
		}
		public static class PriceBook
		{
			/// <summary>
			/// The entity is "sf_pricebook2", matching the "pricebook2id" columns on Contract,
			/// Opportunity, Order and BaseSalesItem.
			/// </summary>
			public const string Name = "sf_pricebook2";
			public static class Properties
			{
				public const string IsStandard = "isstandard";
			}
		}
		public static class PricebookEntry
		{
			public const string Name = "sf_pricebookentry";
			public static class Properties
			{
				public const string PricebookId = "pricebook2id";
				public const string ProductId = "product2id";
				public const string ProductCode = "productcode";
				public const string UnitPrice = "unitprice";
				public const string IsActive = "isactive";
			}
		}
		public static class Product
		{
			/// <summary>
			/// GetDefaultShareType compares against this name to give products the viewer share
			/// type.
			/// </summary>
			public const string Name = "sf_product2";
		}
		public static class Quote
		{
			/// <summary>
			/// This is the third entry of SalesProcessEntities, so its only downstream entity is
			/// order.
			/// </summary>
			public const string Name = "sf_quote";

			public static class Properties
			{
				public const string Name = "name";
				public const string Fax = "fax";
				public const string Phone = "phone";
				public const string Discount = "discount";
				public const string ContactId = "contactid";
				public const string OpportunityId = "opportunityid";
				public const string ContractId = "contractid";
				public const string GrandTotal = "grandtotal";
				public const string IsSyncing = "issyncing";
				public const string TotalPrice = "totalprice";
				public const string Subtotal = "subtotal";
				public const string Tax = "tax";
				public const string ShippingHandling = "shippinghandling";
				public const string Email = "email";
			}
		}
		public static class QuoteLineItem
		{
			public const string Name = "sf_quotelineitem";
			public static class Properties
			{
				public const string QuoteId = "quoteid";
				public const string PricebookEntryId = "pricebookentryid";
			}
		}
		public static class QuotePdf
		{
			/// <summary>
			/// The quote PDF entity is stored as "sf_quotedocument".
			/// </summary>
			public const string Name = "sf_quotedocument";

			public static class Properties
			{
				public const string GrandTotal = "grandtotal";
				public const string Discount = "discount";
				public const string TotalPrice = "totalprice";
				public const string Document = "document";
				public const string QuoteId = "quoteid";
				public const string Name = "name";
			}
		}
		public static class RecordType
		{
			public const string Name = "sf_recordtype";
			public const string MasterId = "012000000000000AAA";
			public static class Properties
			{
				public const string IsActive = "isactive";
				public const string DevelopeName = "developername";
				public const string SObjectType = "sobjecttype";
				public const string Name = "name";
			}
		}
		public static class RecordTypeLocalization
		{
			public const string Name = "sf_recordtypelocalization";
			public static class Properties
			{
				public const string Language = "language";
				public const string ParentId = "parentid";
				/// <summary>
				/// TranslationText is stored in the "value" column.
				/// </summary>
				public const string TranslationText = "value";
			}
		}
		public static class ServiceAppointment
		{
			public const string Name = "sf_serviceappointment";

			public static class Properties
			{
				public const string Subject = "subject";
				public const string ServiceTerritoryId = "serviceterritoryid";
				public const string AccountId = "accountid";
				public const string DurationInMinutes = "durationinminutes";
				public const string ContactId = "contactid";
				public const string ParentRecordId = "parentrecordid";
				/// <summary>
				/// The scheduled start and end are stored in "schedstarttime" and "schedendtime".
				/// </summary>
				public const string ScheduledStart = "schedstarttime";
				public const string ScheduledEnd = "schedendtime";
			}
		}
		public static class Task
		{
			public const string Name = "sf_task";

			public static class Properties
			{
				public const string AccountId = "accountid";
				public const string ActivityDate = "activitydate";
				public const string CallDisposition = "calldisposition";
				public const string CallDurationInSeconds = "calldurationinseconds";
				public const string CallObject = "callobject";
				public const string CallType = "calltype";
				public const string Description = "description";
				public const string IsDeleted = "isdeleted";
				public const string IsHighPriority = "ishighpriority";
				public const string OwnerId = "ownerid";
				public const string Priority = "priority";
				public const string ReminderDateTime = "reminderdatetime";
				public const string Status = "status";
				public const string Subject = "subject";
				public const string TaskSubtype = "tasksubtype";
				public const string WhatId = "whatid";
				public const string WhoId = "whoid";
			}
		}
		public static class Timesheet
		{
			public const string Name = "sf_timesheet";
		}
		public static class TimesheetEntry
		{
			/// <summary>
			/// The entity is "sf_timesheetentry", and TimesheetId below is its "timesheetid"
			/// column.
			/// </summary>
			public const string Name = "sf_timesheetentry";
			public static class Properties
			{
				public const string TimesheetId = "timesheetid";
			}
		}
		public static class User
		{
			public const string Name = "sf_user";
			public static class Properties
			{
				public const string Username = "username";
				public const string Email = "email";
			}
		}
		public static class WorkOrder
		{
			public const string Name = "sf_workorder";
			public static class Properties
			{
				public const string StartDate = "startdate";
				public const string EndDate = "enddate";
				public const string ContactId = "contactid";
				public const string AssetId = "assetid";
				public const string CaseId = "caseid";
				public const string ParentWorkOrderId = "parentworkorderid";
				public const string GrandTotal = "grandtotal";
				public const string TotalPrice = "totalprice";
				public const string Subject = "subject";
				public const string Subtotal = "subtotal";
				public const string Tax = "tax";
				public const string ServiceTerritoryId = "serviceterritoryid";
			}
		}
		public static class Zone
		{
			/// <summary>
			/// The Zone entity is stored as "sf_community".
			/// </summary>
			public const string Name = "sf_community";
		}
	}
}
