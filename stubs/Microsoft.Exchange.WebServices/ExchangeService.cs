// Stands in for ExchangeService and its responses from the Exchange Web Services Managed API, which no
// registry serves. It keeps the connection settings the callers set; its server operations are not
// implemented here and throw ServiceRequestException, so the callers' error handling reports that
// Exchange (EWS) synchronization is unavailable in this build.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
	public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

	public interface ITraceListener
	{
		void Trace(string traceType, string traceMessage);
	}

	public abstract class ExchangeCredentials
	{
		public static implicit operator ExchangeCredentials(NetworkCredential credentials)
		{
			return new WebCredentials(credentials);
		}
	}

	public class WebCredentials : ExchangeCredentials
	{
		public WebCredentials(ICredentials credentials) { Credentials = credentials; }
		public ICredentials Credentials { get; private set; }
	}

	public class OAuthCredentials : ExchangeCredentials
	{
		/// <param name="token">the access token, with or without the "Bearer " prefix</param>
		public OAuthCredentials(string token) { Token = token; }
		public string Token { get; private set; }
	}

	public class ExchangeServerInfo
	{
		public int MajorVersion { get; set; }
		public int MinorVersion { get; set; }
		public int MajorBuildNumber { get; set; }
	}

	public class ServiceResponse
	{
		public ServiceResult Result { get; set; }
		public ServiceError ErrorCode { get; set; }
		public string ErrorMessage { get; set; }
	}

	public class GetItemResponse : ServiceResponse
	{
		public Item Item { get; set; }
	}

	public class GetAttachmentResponse : ServiceResponse
	{
		public Attachment Attachment { get; set; }
	}

	public class ServiceResponseCollection<T> : List<T> where T : ServiceResponse
	{
	}

	public class ServiceRequestException : Exception
	{
		public ServiceRequestException(string message) : base(message) { }
	}

	public class ServiceResponseException : Exception
	{
		public ServiceResponseException(ServiceResponse response) : base(response.ErrorMessage ?? response.ErrorCode.ToString())
		{
			Response = response;
		}

		public ServiceResponse Response { get; private set; }
		public ServiceError ErrorCode { get { return Response.ErrorCode; } }
	}

	public class ExchangeService
	{
		public ExchangeService(ExchangeVersion requestedServerVersion)
		{
			RequestedServerVersion = requestedServerVersion;
		}

		public ExchangeVersion RequestedServerVersion { get; set; }
		public Uri Url { get; set; }
		public ExchangeCredentials Credentials { get; set; }
		public bool UseDefaultCredentials { get; set; }
		public bool PreAuthenticate { get; set; }
		public bool EnableScpLookup { get; set; }
		public bool TraceEnabled { get; set; }
		public TraceFlags TraceFlags { get; set; }
		public ITraceListener TraceListener { get; set; }
		/// <summary>Filled from the first reply of the server.</summary>
		public ExchangeServerInfo ServerInfo { get; private set; }

		/// <summary>
		/// Every server operation below throws this exception, whereas the library sends the
		/// matching EWS request. When Url is set, its text is appended in parentheses to the
		/// message. Because no call reaches a server, ServerInfo is never assigned here and stays
		/// null.
		/// </summary>
		Exception Unavailable(string operation)
		{
			return new ServiceRequestException("Exchange Web Services operation '" + operation + "' is not available in this build" + (Url != null ? " (" + Url + ")" : "") + "; use the Microsoft Graph connection.");
		}

		/// <summary>
		/// The library looks up the service endpoint and sets Url. Here it throws before touching
		/// Url, so Url keeps whatever the caller assigned.
		/// </summary>
		public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrl)
		{
			throw Unavailable("Autodiscover");
		}

		public ChangeCollection<FolderChange> SyncFolderHierarchy(FolderId syncFolderId, PropertySet propertySet, string syncState)
		{
			throw Unavailable("SyncFolderHierarchy");
		}

		/// <param name="daysToSync">only items of the last days (0: all)</param>
		public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, int daysToSync, SyncFolderItemsScope syncScope, string syncState)
		{
			throw Unavailable("SyncFolderItems");
		}

		public ServiceResponseCollection<GetItemResponse> LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
		{
			throw Unavailable("GetItem");
		}

		public ServiceResponseCollection<GetAttachmentResponse> GetAttachments(string[] attachmentIds, BodyType? bodyType, IEnumerable<PropertyDefinitionBase> additionalProperties)
		{
			throw Unavailable("GetAttachment");
		}

		internal Item BindItem(ItemId id, PropertySet properties) { throw Unavailable("GetItem"); }
		internal Folder BindFolder(FolderId id, PropertySet properties) { throw Unavailable("GetFolder"); }
		internal void Load(Item item, PropertySet properties) { throw Unavailable("GetItem"); }
		internal void Update(Item item, ConflictResolutionMode mode) { throw Unavailable("UpdateItem"); }
		internal void Delete(Item item, DeleteMode mode) { throw Unavailable("DeleteItem"); }
		internal void Move(Item item, FolderId destination) { throw Unavailable("MoveItem"); }
		internal void Save(Item item) { throw Unavailable("CreateItem"); }
		internal void SendAndSaveCopy(EmailMessage message) { throw Unavailable("CreateItem (send)"); }
		internal EmailMessage SaveResponse(ResponseMessage response) { throw Unavailable("CreateItem (" + response.Kind + ")"); }
	}
}

