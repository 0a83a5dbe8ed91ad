using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Data.WebService.Salesforce
{
  /// <summary>
  /// Helper class that can match URI of Salesforce entity and its label when parsing query results and efficiently fetch missing values.
  /// </summary>
  public class LinkedPropertyResolver
  {
    /// <summary>
    /// Target entity name to the set of server ids whose linked values must be fetched; the set
    /// drops duplicate ids.
    /// </summary>
    private IDictionary<string, ISet<string>> targetToIdMap;
    /// <summary>
    /// Server id to every entity waiting for values from that record; one id can feed several
    /// entities.
    /// </summary>
    private IDictionary<string, IList<EntityUpdateRegistration>> idToServerEntityUpdateMap;
    readonly Func<string, FetchRequestParams, IEnumerable<ServerEntity>> _executeFetchDelegate;
    readonly Action<string, string> _loggerDelegate;
    readonly bool _loadLabelsForResolvedLookupProperties;
    /// <summary>
    /// Maximum ids put into one IN filter; larger id sets are split into several fetches.
    /// </summary>
    readonly int _limitForItemsInWhereQuery;
    private ISet<PropertyRegistration> _targetProperties;

    /// <summary>
    /// Constructor for Salesforce entity and label URI matcher.
    /// </summary>
    /// <param name="executeFetchDelegate">Delegate to call when we execute fetch (that is the method in SalesforceServiceProxy).</param>
    /// <param name="loadLabelsForResolvedLookupProperties">Indicate to load labels for resolved lookup properties or not.</param>
    /// <param name="loggerDelegate">Delegate to call to write allocation details.</param>
    public LinkedPropertyResolver(Func<string, FetchRequestParams, IEnumerable<ServerEntity>> executeFetchDelegate, bool loadLabelsForResolvedLookupProperties, Action<string, string> loggerDelegate = null, int limitForItemsInWhereQuery = 200)
    {
      if (executeFetchDelegate == null)
        throw new ArgumentNullException("executeFetchDelegate");

      _executeFetchDelegate = executeFetchDelegate;
      _loadLabelsForResolvedLookupProperties = loadLabelsForResolvedLookupProperties;
      _loggerDelegate = loggerDelegate;
      _limitForItemsInWhereQuery = limitForItemsInWhereQuery;
    }

    /// <summary>
    /// Will mark targetEntityName.targetPropertyName to be resolved as [targetPropertyName]=>[sourceServerEntityField[|Label]].
    /// </summary>
    /// <remarks>
    /// There are basically three options of how to resolve a property:
    /// 
    /// RegisterTargetProperty("Lead", "OwnerLabel", "OwnerLabel") : - no strings attached, just replicate server behavior, you just request [lead.OwnerLabel] and it will resolve the link and return you the label value
    /// RegisterTargetProperty("Lead", "OwnerLabel", "Owner") : - Here you request "Lead.OwnerLabel" in SELECT command, but from each resulting entity we will read "Owner" which is always guaranteed to be ID of Owner lead
    /// RegisterTargetProperty("Lead", "AccountLabel", "Account|Label") : - Here you request "Lead.AccountLabel" in SELECT command, but from each entity we have the GUID reference to the account ("Account" field) and also the ACCOUNT LABEL THAT WOULD BE found at the moment the data was sent to us (by some internal server process).
    ///     Note that the pipe [Account|Label] is all valid.
    ///     So we have three ways of resolving, which can be combined in weird ways too:
    ///     - [Lead.AccountLabel] loads information from Account entity (it finds any account properties such as [Name])
    ///     - [Lead.Account] returns the account ID from that entity (usable when we need deep linking Lead->Account(aa08230d-4056) ); this is GUID that we get out of "Lead" entity you get from SELECT top 1 * FROM Lead).
    ///     - [Lead.Account|Label] marks we only want to use the label from Lead.Account GUID that was sent along the initial query from "Lead"
    /// </remarks>
    /// <param name="targetEntityName">The entity name this property will belong to in a Linked JOIN query.</param>
    /// <param name="targetPropertyName">The name of the property in the joined server entity in JOIN query.</param>
    /// <param name="sourceServerEntityFieldName">The field of the origin server entity that will be used to fetch missing values.</param>
    public void RegisterTargetProperty(string targetEntityName, string targetPropertyName, string sourceServerEntityFieldName)
    {
      // Registrations are kept in a set, so registering the same triple twice has no effect.
      RegisteredProperties.Add(new PropertyRegistration(targetEntityName, targetPropertyName, sourceServerEntityFieldName));
    }

    /// <summary>
    /// Adds a registration for a lookup label, specifically accounts for various Dynamics-like differences when applying lookup labels.
    /// Expands a likely lookup label property name to three variants : (1) PropertyName => PropertyName[Label], 
    /// (2) PropertyName[Label] => PropertyName[Label], (3) PropertyName.Target => PropertyName.Target[Label]
    /// </summary>
    /// <remarks>
    /// Call this method if you really need the label to be saved correctly, and you are not sure what it is computed from (f.e. Dynamics stores address labels separately from the main ID,
    /// some entities store lookups as PropertyName.Target but can also use PropertyName[Label] for application).
    /// </remarks>
    /// <param name="targetEntityName">The entity name this property will belong to in a Linked JOIN query.</param>
    /// <param name="targetLabelPropertyName">The name of the property in the joined server entity in JOIN query.</param>
    /// <param name="sourceServerEntityLookupFieldName">The field of the origin server entity that will be used to fetch missing label</param>
    /// <param name="targetEntitySalesforceId">SF ID of the target entity.</param>
    public void RegisterLookupLabelForEntity(ServerEntity serverEntity, string targetEntityName, string targetLabelPropertyName, string sourceServerEntityLookupFieldName, string targetEntitySalesforceId)
    {
      // Example: lookup field "Owner" registers source field "OwnerLabel", which the target label
      // property is written back into.
      var labelProperty = sourceServerEntityLookupFieldName + "Label";
      RegisterTargetProperty(targetEntityName, targetLabelPropertyName, labelProperty);
      RegisterEntityUpdate(serverEntity, targetEntityName, new []{ labelProperty }, targetEntitySalesforceId);
    }

    /// <summary>
    /// Marks server entity with specific ID to be updated with values of fields of entity equal to targetEntityName.
    /// </summary>
    /// <param name="serverEntity">The server entity to check updates for and apply them to if required.</param>
    /// <param name="targetEntityName">Name of the entity type to require updates for.</param>
    /// <param name="sourceServerEntityFieldNames">Name of the entity fields to ensure we have values for.</param>
    /// <param name="targetEntitySalesforceId">Id of the server entity to check for updates.</param>
    public void RegisterEntityUpdate(ServerEntity serverEntity, string targetEntityName, string[] sourceServerEntityFieldNames, string targetEntitySalesforceId)
    {
      var idMap = TargetToIdMap;
      var serverIdMap = IdToServerEntitiesMap;

      ISet<string> set;
      if (!idMap.TryGetValue(targetEntityName, out set))
        idMap.Add(targetEntityName, set = new HashSet<string>());
      
      // The same server id registered from several entities is fetched only once.
      set.Add(targetEntitySalesforceId);

      IList<EntityUpdateRegistration> list;
      if (!serverIdMap.TryGetValue(targetEntitySalesforceId, out list))
        serverIdMap.Add(targetEntitySalesforceId, list = new List<EntityUpdateRegistration>());

      list.Add(new EntityUpdateRegistration(serverEntity, sourceServerEntityFieldNames));
    }

    /// <summary>
    /// Determines whether any properties are registered for the target entity.
    /// </summary>
    public bool HasPropertiesForTargetEntity(string targetEntityName)
    {
      return RegisteredProperties.Any(tp => string.Equals(tp.TargetEntityName, targetEntityName, StringComparison.Ordinal));
    }


    /// <summary>
    /// Gets descriptions of the properties registered for the target entity.
    /// </summary>
    public IEnumerable<string> GetLinksForTargetEntity(string targetRenvarenEntityName)
    {
      return RegisteredProperties.Where(tp => string.Equals(tp.TargetEntityName, targetRenvarenEntityName, StringComparison.Ordinal))
        .Select(reg => reg.ToString());
    }

    /// <summary>
    /// Fetch label values of all registered properties.
    /// </summary>
    /// <remarks>This method can in general be called multiple times, except that it will clear the registration by default. See optional clearWhenDone parameter.</remarks>
    /// <param name="clearWhenDone">Indicates whether the registration list will be cleared after resolution is finished. This is a safety feature by default, it would be easy to resolve multiple times unintentionally.</param>
    /// <param name="continueOnFailure">Indicates whether the resolution will fail silently on failure, or propagate exception after logging into logger specified in the constructor.</param>
    /// <returns>Returns true on success if continueOnFailure is actually used, otherwise return value does mean success but exception was thrown.</returns>
    public bool Resolve(bool clearWhenDone = true, bool continueOnFailure = true)
    {
      try
      {
        // One batched query series per target entity type, loading only the properties registered
        // for that type.
        foreach (var renvarenTypeNameAndIdList in TargetToIdMap)
        {
          var lookupTarget = renvarenTypeNameAndIdList.Key;
          var idsToFetchLabelsFor = renvarenTypeNameAndIdList.Value;
          // FetchLinkedValuesFromServer is lazy, so the server is queried while the loop below
          // enumerates it, inside this try block.
          var registeredProperties = RegisteredProperties.Where(tp => string.Equals(tp.TargetEntityName, lookupTarget, StringComparison.Ordinal)).Distinct().ToArray();
          var sourceEntitiesWithResolvedPropertyValues = FetchLinkedValuesFromServer(lookupTarget, idsToFetchLabelsFor, registeredProperties.Select(reg => reg.TargetPropertyName).ToArray());

          // now map linked properties to actual labels.
          // Yes this loop is potentially ugly but in real world we should not have even more than hundreds of items, so its fine for now.
          // We should in a more complex map this if we are dealing with more than many thousands licensees possibly in one group.
          foreach (var sourceEntity in sourceEntitiesWithResolvedPropertyValues)
          {
            // Every fetch adds the "id2" attribute, so each returned entity carries the server id
            // used to find its waiting entities.
            var targetId = (string)sourceEntity["id2"];
            IList<EntityUpdateRegistration> regsForEntity;
            if (IdToServerEntitiesMap.TryGetValue(targetId, out regsForEntity))
            {
              foreach(var uReg in regsForEntity)
              {
                // Only registrations whose source field was requested by this particular update
                // are applied, so an entity gets only the fields it asked for.
                var squashedRegistrations = RegisteredProperties.Where(tp => tp.TargetEntityName == sourceEntity.LogicalName && uReg.SourceServerEntityFieldNames.Contains(tp.SourceServerEntityFieldName));
                
                foreach (var kvp in sourceEntity)
                {
                  foreach (var reg in squashedRegistrations)
                  {
                    string sourcePropName = null;
                    // two branches to make sure label works even in con foruming. "Account" propName should not map to "Account[Label]/Account.Label", but "Account[Label]/Account.Label" to "Account[Label]/Account.Label"
                    if (kvp.Key.StartsWith(reg.TargetPropertyName))
                    {
                      // Exact name copies the plain value; name plus "Label" (5 chars) or "Target"
                      // (6 chars) copies to the same suffix on the source field. Example: target
                      // "Name" and key "NameLabel" write to "<source>Label".
                      if (kvp.Key.Length == reg.TargetPropertyName.Length)
                        sourcePropName = reg.SourceServerEntityFieldName;
                      else if (kvp.Key.Length == reg.TargetPropertyName.Length + 5 && kvp.Key.EndsWith("Label"))
                        sourcePropName = reg.SourceServerEntityFieldName + "Label";
                      else if (kvp.Key.Length == reg.TargetPropertyName.Length + 6 && kvp.Key.EndsWith("Target"))
                        sourcePropName = reg.SourceServerEntityFieldName + "Target";
                    }

                    if (sourcePropName != null)
                      uReg.Entity[sourcePropName] = kvp.Value;
                  }
                }
              }
            }
          }
        }
        // Returns false only when an exception was caught with continueOnFailure set.
        return true;
      }
      catch (Exception ex)
      {
        if (continueOnFailure)
        {
          Log("Failed to fetch values of linked fields due to exception: " + ex.ExceptionToString());
          return false;
        }

        // Without continueOnFailure the exception is rethrown; the finally block still clears
        // registrations.
        throw;
      }
      finally
      {
        // Clearing runs on success and failure alike, so a later Resolve does not refetch the same
        // ids.
        if (clearWhenDone)
          Clear();
      }
    }

    /// <summary>
    /// Empties all registrations but keeps the collections for reuse.
    /// </summary>
    public void Clear()
    {
      if (this.targetToIdMap != null)
        this.targetToIdMap.Clear();

      if (this.idToServerEntityUpdateMap != null)
        this.idToServerEntityUpdateMap.Clear();

      if (this._targetProperties != null)
        this._targetProperties.Clear();
    }

    public int RegisteredServerEntityUpdatesCount
    {
      // Counts distinct server ids, not the number of entities waiting on them.
      get { return this.IdToServerEntitiesMap.Count; }
    }

    private IDictionary<string, IList<EntityUpdateRegistration>> IdToServerEntitiesMap
    {
      get { return idToServerEntityUpdateMap ?? (idToServerEntityUpdateMap = new Dictionary<string, IList<EntityUpdateRegistration>>()); }
    }

    private IDictionary<string, ISet<string>> TargetToIdMap
    {
      get { return targetToIdMap ?? (targetToIdMap = new Dictionary<string, ISet<string>>()); }
    }

    /// <summary>
    /// Equality and hash both come from the "Entity.Property =&gt; Source" text, so two
    /// registrations with the same three names count as one.
    /// </summary>
    private class PropertyRegistration
    {
      private readonly int hashCode;
      private string _toString;

      public PropertyRegistration(string targetEntityName, string targetPropertyName, string sourceServerEntityFieldName)
      {
        this.TargetPropertyName = targetPropertyName;
        this.SourceServerEntityFieldName = sourceServerEntityFieldName;
        this.TargetEntityName = targetEntityName;
        // The hash is computed once from the final field values; the properties are never changed
        // after construction.
        hashCode = ToString().GetHashCode();
      }

      public string TargetPropertyName { get; private set; }
      public string SourceServerEntityFieldName { get; private set; }
      public string TargetEntityName { get; private set; }

      public override int GetHashCode()
      {
        return hashCode;
      }

      public override string ToString()
      {
        return _toString ?? (_toString = TargetEntityName + "." + TargetPropertyName + " => " + SourceServerEntityFieldName);
      }

      public override bool Equals(object obj)
      {
        if (!(obj is PropertyRegistration))
          return false;

        return string.Equals(((PropertyRegistration)obj).ToString(), ToString(), StringComparison.Ordinal);
      }
    }

    private class EntityUpdateRegistration
    {
      public ServerEntity Entity { get; private set; }
      public string[] SourceServerEntityFieldNames { get; private set; }

      public EntityUpdateRegistration(ServerEntity entity, string[] sourceServerEntityFieldNames)
      {
        Entity = entity;
        SourceServerEntityFieldNames = sourceServerEntityFieldNames;
      }

      public override string ToString()
      {
        return "ServerEntity => " + this.SourceServerEntityFieldNames;
      }
    }

    /// <summary>
    /// Writes the message to the logger delegate, if any.
    /// </summary>
    private void Log(string message)
    {
      if (_loggerDelegate != null)
        _loggerDelegate(message, null);
    }

    private ISet<PropertyRegistration> RegisteredProperties
    {
      get { return _targetProperties ?? (_targetProperties = new HashSet<PropertyRegistration>()); }
    }


    /// <summary>
    /// Try to actually fetch values by its ID.
    /// </summary>
    /// <remarks>
    /// This might require splitting query into multiple parts for performance / query size / complexity reasons.
    /// </remarks>
    private IEnumerable<ServerEntity> FetchLinkedValuesFromServer(string targetRenvarenName, IEnumerable<string> sfIds, ICollection<string> renvarenPropertiesToLoad)
    {
      Fetch anyFetch = null;
      foreach (var sfid in sfIds)
      {
        // A new fetch is started for the first id and after each full batch sent below.
        if (anyFetch == null || anyFetch.Entity.Filter.Conditions[0].Values.Count == 0)
        {
          anyFetch = new Fetch(targetRenvarenName);
          anyFetch.Entity.Attributes = new List<FetchXml.Attribute>();

          bool alreadyIncludesId = false;
          foreach (var propToLoad in renvarenPropertiesToLoad)
          {
            // The second argument is the inverse of the label-loading flag passed to the
            // constructor.
            anyFetch.Entity.AddAttribute(propToLoad, !this._loadLabelsForResolvedLookupProperties);
            alreadyIncludesId |= propToLoad == "id2";
          }

          if (!alreadyIncludesId)
            anyFetch.Entity.AddAttribute("id2", !this._loadLabelsForResolvedLookupProperties);

          // select account.name from account where account.id in -> link IN GUIDs
          anyFetch.Entity.Filter = new Filter("id", null, "in");
          anyFetch.Entity.Filter.Conditions[0].Values = new List<object>();
        }

        anyFetch.Entity.Filter.Conditions[0].Values.Add(sfid);

        // Example: with limit 200 and 450 ids, batches of 200 and 200 are sent here and the last
        // 50 after the loop.
        if (anyFetch.Entity.Filter.Conditions[0].Values.Count == this._limitForItemsInWhereQuery)
        {
          foreach (var label in ExecuteFetch(anyFetch))
            yield return label;

          anyFetch = null;
        }
      }

      if (anyFetch != null && anyFetch.Entity.Filter.Conditions[0].Values.Count > 0)
      {
        foreach (var label in ExecuteFetch(anyFetch))
          yield return label;
      }
    }

    private IEnumerable<ServerEntity> ExecuteFetch(Fetch fetch)
    {
      // Page size is one more than the number of ids, so a single page is expected to hold every
      // match.
      var serverEntities = _executeFetchDelegate(fetch.Serialize(), new FetchRequestParams() { Page = 1, PageSize = fetch.Entity.Filter.Conditions[0].Values.Count + 1, ResolveLabels = _loadLabelsForResolvedLookupProperties });
      return serverEntities;
    }
  }
}
