namespace MobileCrm.Data.WebService.Salesforce
{
  /// <summary>
  /// List of constants that represents limits of the Force.com environment.
  /// </summary>
  public static class SalesforceLimits
  {
    /// <summary>
    /// Maximum number of records that a single query returns.
    /// </summary>
    public const int MaxNumberOfReturnedRecords = 2000;

    /// <summary>
    /// maximum number of items in query like: Where NonAutoNumberField IN ('item1','item2',.....itemN)
    /// for this size you can also get exception: 'The query returned too many records, please refine your
    /// search query to reduce the number of records returned.'
    /// This is default limit and it may be changed (for example for Opportunity).
    /// See: http://www.salesforce.com/us/developer/docs/api/Content/retrieve_limits.htm
    /// </summary>
    public const int LimitForItemsInWhereQuery = 200;

    /// <summary>
    /// Upper bounds on subrequest counts for batch, collection and composite calls.
    /// </summary>
    public const int MaxBatchRequestCount = 25;
    public const int MaxCollectionsRequestCount = 200;
    public const int MaxCollectionsRequestsInCompositeRequest = 5;

    /// <summary>
    /// This field is static but not const, so it can be changed at run time and the new value
    /// applies to every caller.
    /// </summary>
    public static int MaxTextFieldLength = 131072;
  }
}
