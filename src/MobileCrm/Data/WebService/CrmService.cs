using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Renvaren.Data;
using System.Data.SqlTypes;
using MobileCrm.Data.PhoneNumber;
using MobileCrm.Data.WebService.Crm2011;

namespace MobileCrm.Data.WebService
{
    /// <summary>
    /// Abstraction of any CRM webservice, can be used to wrap any WebMethod identifiable by the action.
    /// </summary>
    public interface ICrmService : IDisposable
    {
        /// <summary>
        /// Highest row version the server holds for the entity, used as a change anchor for
        /// incremental sync.
        /// </summary>
        string GetMaxRowVersion(string entityName);
        /// <summary>
        /// Executes the FetchXml query on server and returns the resulting rows.
        /// </summary>
        /// <param name="fetchQuery">The FetchXml query to be executed.</param>
        /// <returns>The result rows of the query, each containing the server entity guid and name as metadata.</returns>
        IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams p);
        /// <summary>
        /// Executes the FetchXml query on server and takes the response as a raw stream, for debugging purposes only.
        /// </summary>
        void InvokeRawFetch(string query, Action<Stream> handler);

        /// <summary>
        /// Starts an empty entity whose fields are added and then passed to BuildCreateRequest or
        /// BuildUpdateRequest.
        /// </summary>
        ICrmWritableEntity CreateWritableEntity(string entityName);
        ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName);
        Guid ConvertQuote(Guid quoteId, string targetEntityName);

        /// <summary>
        /// Server timestamps and device timestamps differ; convert device times with this before
        /// sending them.
        /// </summary>
        DateTime DeviceToServerTime(DateTime deviceTime);

        /// <summary>
        /// Lets callers choose request formats that depend on the back end's version.
        /// </summary>
        int ServerVersion { get; }
        object InternalWebService { get; }

        /// <summary>
        /// The Build methods only build requests; nothing is sent until ExecuteRequest or
        /// ExecuteMultiple is called.
        /// </summary>
        object BuildCreateRequest(ICrmWritableEntity entity);
        object BuildUpdateRequest(ICrmWritableEntity entity);
        object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName
            , Dictionary<string, object> extendedInfo);
        object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget);
        object BuildDeleteRequest(string entityName, Guid id);
        /// <summary>
        /// Links or unlinks two records through a many-to-many relationship; create chooses which.
        /// </summary>
        object BuildUpdateManyToManyRequest(string entityName, string relationshipName, bool create, string attribute1, Guid k1, string target1, string attribute2, Guid k2, string target2);
        object ExecuteRequest(object request);
        /// <summary>
        /// Execute the list of requests.
        /// </summary>
        /// <param name="requests">Some requests created using the <see cref="BuildCreateRequest"/>, <see cref="BuildUpdateRequest"/>, <see cref="BuildChangeStatusRequest"/> or <see cref="BuildDeleteRequest"/>.</param>
        IEnumerable ExecuteMultiple(List<object> requests);

        /// <summary>
        /// Check this before calling ExecuteMultiple; when false, send requests one at a time
        /// through ExecuteRequest.
        /// </summary>
        bool CanExecuteMultiple { get; }

        /// <summary>
        /// Gets the number of api calls since last <see cref="ResetApiStatistics"/>.
        /// </summary>
        int NumApiCalls { get; }
    }

    public interface ICrmService2 : ICrmService
    {
        /// <summary>
        /// Attaches the sync status of the record to a built request so the back end can tell a new
        /// record from one it already tracks.
        /// </summary>
        void SetExtendedStatusInfo(object request, bool isTracked, bool isNewForServer, Dictionary<string, object> statusInfo);
    }

    public interface ICrmWritableEntity
    {
        /// <summary>
        /// Type is given explicitly because a value alone does not say which CRM field type it is.
        /// </summary>
        void Add(string name, Renvaren.Common.CrmType type, object value);
        bool Remove(string name);
        int Count { get; }
        /// <summary>
        /// Stores the value the device originally loaded, so an update can be compared with the
        /// server copy.
        /// </summary>
        void SetLoadedVersion(string name, object value);
        IEnumerable<KeyValuePair<string, object>> Enumerate();
        Dictionary<string, object> ExtendedStatusInfo { get; set; }
    }
}
