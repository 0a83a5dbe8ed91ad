using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvaren.Data;
using System.Runtime.Serialization.Json;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;

namespace MobileCrm.Data.WebService.Salesforce
{
  /// <summary>
  /// Specific ConvertLead request builder. Has to be specific since it uses its own API type descriptions, yet can return a Dynamics-compatible structure.
  /// </summary>
public class ConvertLeadRequest : IOnlineRequest, IDisposable
  {

  /// <summary>
  /// Constructs a ConvertLeadRequest instance that will convert Leads on the CRM server to Accounts, Contacts and (optionally) Opportunies.
  /// </summary>
  /// <param name="inputs">Collection of <c>ConvertLeadInput</c> instances that contain information required for the conversion.</param>
  /// <param name="callback">The callback method invoked when the request is completed or canceled.</param>
  public ConvertLeadRequest(ICollection<ConvertLeadInput> inputs, Action<ConvertLeadRequest> callback, IDisposable waitWindow = null)
  {
    // An empty batch is rejected here, so Execute never sends a convert call with no leads.
    if (inputs == null || inputs.Count == 0)
      throw new ArgumentException("ConvertLeadRequest must have at least one input.");
    this.Inputs = inputs;
    this.Callback = callback;
    this.WaitWindow = waitWindow;
  }

  /// <summary>
  /// Collection of <c>ConvertLeadInput</c> instances that contain information required for the conversion.
  /// </summary>
  public ICollection<ConvertLeadInput> Inputs { get; set; }

  /// <summary>
  /// Results of the operation - contain the IDs of created, converted entities (Accounts, Contacts, Opportunity). ReturnValue is set only if request execution finished successfully.
  /// </summary>
  public System.Collections.Generic.List<ConvertLeadResult> Results { get; private set; }

  /// <summary>
  /// Determines that an error has occurred during the execution of ConvertLeadRequest, or when some of the results is not well-formed.
  /// </summary>
  public bool HasErrors
  {
    get
    {
      // Results stays null until Execute finishes, so a request that has not run, or failed before
      // returning results, also reports errors.
      return Exception != null || Results == null || Results.Any(r => !r.IsSuccess);
    }
  }

  /// <summary>
  /// The callback method invoked when the request is completed or canceled.
  /// </summary>
  public Action<ConvertLeadRequest> Callback { get; set; }

  /// <summary>
  /// Asynchronous callback method name based on IDataRequest.Execute callback.
  /// </summary>
  public string CallbackName
  {
    get { return LoadRequest.GetCallbackName<ConvertLeadRequest>(Callback); }
  }

  /// <summary>
  /// Gets or sets an object to dispose of when the request is completed.
  /// </summary>
  /// <remarks>
  /// Use this member to set a WaitWindow that is supposed to be displayed during the request execution.
  /// </remarks>
  public IDisposable WaitWindow { get; private set; }
  #region IDataRequest support
  /// <summary>
  /// Gets or sets a value indicating whether the asynchronous request is currently in progress.
  /// </summary>
  public bool InProgress { get; set; }

  /// <summary>
  /// Gets a value indicating whether the request has been aborted.
  /// </summary>
  public bool Cancel { get; private set; }

  /// <summary>
  /// Gets or sets the exception that occurred while the asynchronous request was being executed.
  /// </summary>
  public Exception Exception { get; set; }


  /// <summary>
  /// Disposes of the object and frees the resources used.
  /// </summary>
  public virtual void Dispose()
  {
    // Clearing Callback before Completed means disposal closes the wait window without notifying
    // the caller.
    this.Cancel = true; this.Callback = null;
    Completed();
  }

  /// <summary>
  /// Raises the Completed event. Called by Execute() once execution is completed.
  /// </summary>
  public virtual void Completed()
  {
    // if there is a wait window, close it now.
    if (WaitWindow != null)
    {
      // The wait window is disposed and cleared first, so it is closed before the callback runs
      // and only once even if Completed is called again.
      WaitWindow.Dispose();
      WaitWindow = null;
    }

    if (Callback != null)
      Callback(this);
  }

  #endregion

  /// <summary>
  /// Executes the request using the ICRM service instance specified.
  /// </summary>
  /// <param name="service">ICRM service to use for execution. This should be an instance of a service the instance of this request implements processing for (f.e. SystemRequest can process any service, but NAVRequest is specific).</param>
  public void Execute(ICrmService service)
  {
    if (service == null)
      throw new ArgumentNullException("service");

    var sfService = service as SalesforceService;
    // The cast result is checked through the type test, so sfService is never null past this
    // point.
    if (!(service is SalesforceService))
      throw new ArgumentException("Given ICrmService instance must be SalesforceService.");
    // Execute does not call Completed; the caller that runs the request has to raise it.
    var results = sfService.SendConvertLeadRequest(Inputs);
    var exceptionMessages = new StringBuilder();
    // Every failed result adds one line; one combined exception covers all failures while Results
    // still holds the successful ones.
    foreach (var result in results.Where(x => !x.IsSuccess))
    {
      // A failed result must carry an ErrorDescription, otherwise reading .ToString() on the empty
      // nullable throws.
      exceptionMessages.AppendLine(result.ErrorDescription.ToString());
    }
    if (exceptionMessages.Length > 0)
    {
      var exception = new RenvarenSoapException(exceptionMessages.ToString());
      Exception = exception;
    }
    // Results is set even when Exception is set, so callers can inspect which leads converted.
    Results = results;
  }

  #region IOnlineRequest Members

  /// <summary>
  /// Gets a value indicating whether the request supports execution in parallel with other requests.
  /// </summary>
  public bool SupportsParallelExecution
  {
    // Conversion changes server records, so it is not run in parallel with other requests.
    get { return false; }
  }

  #endregion
  }

  /// <summary>
  /// Wrapper for convert lead information.
  /// </summary>
public struct ConvertLeadInput
 {

  /// <summary>
  /// Constructor for convert lead information.
  /// </summary>
  /// <param name="accountId"
  /// Unique identifier of the account with which the lead will be associated.
  ///   . </param>
  /// <param name="contactId"
  /// Unique identifier of the contact with which the lead will be associated.
  ///   . </param>
  /// <param name="convertedStatus"
  /// Status of the lead after the conversion.
  ///   . </param>
  /// <param name="doNotCreateOpportunity"> Indicates whether to create an opportunity upon lead qualification.</param>
  /// <param name="leadId"
  /// Unique identifier of the lead to convert.
  ///   . </param>
  /// <param name="opportunityName"
  /// Topic of the opportunity to create.
  ///   . </param>
  /// <param name="overwriteLeadSource"
  /// Indicates whether existing lead sources will be overwritten in the qualified account and contact.
  ///   . </param>
  /// <param name="ownerId"
  /// Unique identifier of the user to whom the lead is assigned once it is qualified.
  ///   . </param>
  /// <param name="sendNotificationEmail"
  /// Indicates whether an email notification is sent to the lead owner when the conversion is completed.
  ///   . </param>
  public ConvertLeadInput(IReference leadId, string convertedStatus, IReference ownerId = null, IReference accountId = null, IReference contactId = null, bool doNotCreateOpportunity = false, string opportunityName = null, bool overwriteLeadSource = false, bool sendNotificationEmail = false)
    : this()
  {
    // The mapper is taken only for the duration of the id translation and released in finally, so
    // its reference count stays balanced even if a lookup throws.
    IdMapper idMapper = null;
    try
    {
      IdMapper.GetInstance(ref idMapper);
      // Local Guids are translated to server ids; a null reference stays null and is left to the
      // server's defaults.
      AccountId = (accountId == null) ? null : idMapper.FindExternalId(accountId.Id);
      ContactId = (contactId == null) ? null : idMapper.FindExternalId(contactId.Id);
      ConvertedStatus = convertedStatus;
      OwnerId = (ownerId == null) ? null : idMapper.FindExternalId(ownerId.Id);
      DoNotCreateOpportunity = doNotCreateOpportunity;
      LeadId = (leadId == null) ? null : idMapper.FindExternalId(leadId.Id);
      OpportunityName = opportunityName;
      OverwriteLeadSource = overwriteLeadSource;
      SendNotificationEmail = sendNotificationEmail;
    }
    finally
    {
      if (idMapper != null)
        idMapper.ReleaseInstance();
    }
  }


  /// <summary>
  /// Constructor for convert lead information.
  /// </summary>
  /// <param name="accountId"
  /// Unique identifier of the account with which the lead will be associated.
  ///   . </param>
  /// <param name="contactId"
  /// Unique identifier of the contact with which the lead will be associated.
  ///   . </param>
  /// <param name="convertedStatus"
  /// Status of the lead after the conversion.
  ///   . </param>
  /// <param name="doNotCreateOpportunity"> Indicates whether to create an opportunity upon lead qualification.</param>
  /// <param name="leadId"
  /// Unique identifier of the lead to convert.
  ///   . </param>
  /// <param name="opportunityName"
  /// Topic of the opportunity to create.
  ///   . </param>
  /// <param name="overwriteLeadSource"
  /// Indicates whether existing lead sources will be overwritten in the qualified account and contact.
  ///   . </param>
  /// <param name="ownerId"
  /// Unique identifier of the user to whom the lead is assigned once it is qualified.
  ///   . </param>
  /// <param name="sendNotificationEmail"
  /// Indicates whether an email notification is sent to the lead owner when the conversion is completed.
  ///   . </param>
  public ConvertLeadInput(string leadId, string convertedStatus, string ownerId = null, string accountId = null, string contactId = null, bool doNotCreateOpportunity = false, string opportunityName = null, bool overwriteLeadSource = false, bool sendNotificationEmail = false)
    : this()
  {
    // This overload takes ids that are already server ids and does no mapping.
    AccountId = accountId;
    ContactId = contactId;
    ConvertedStatus = convertedStatus;
    OwnerId = ownerId;
    DoNotCreateOpportunity = doNotCreateOpportunity;
    LeadId = leadId;
    OpportunityName = opportunityName;
    OverwriteLeadSource = overwriteLeadSource;
    SendNotificationEmail = sendNotificationEmail;
  }


  /// <summary>Получить аккаунт Id.</summary>
  public string AccountId
  {
    get;
    private set;
  }

  /// <summary>Получить контакт Id.</summary>
  public string ContactId
  {
    get;
    private set;
  }

  /// <summary>Получить конвертированный статус.</summary>
  public string ConvertedStatus
  {
    get;
    private set;
  }

  /// <summary>Получить не создавать оппортунити.</summary>
  public bool DoNotCreateOpportunity
  {
    get;
    private set;
  }

  /// <summary>Получить лид Id.</summary>
  public string LeadId
  {
    get;
    private set;
  }

  /// <summary>Получить оппортунитию name.</summary>
  public string OpportunityName
  {
    get;
    private set;
  }

  /// <summary>Получить переписать лид источник.</summary>
  public bool OverwriteLeadSource
  {
    get;
    private set;
  }

  /// <summary>Получить владелец Id.</summary>
  public string OwnerId
  {
    get;
    private set;
  }

  /// <summary>Получить отправить уведомление электронной почтой.</summary>
  public bool SendNotificationEmail
  {
    get;
    private set;
  }
  }

/// <summary>
/// Описание ошибки, которая произошла во время выполнения запроса ConvertLead
/// </summary>
public struct ConvertLeadErrorDescription
  {

  private readonly string _statusCode;

  private readonly string _fields;

  
  
  
  /// <summary>
  /// Код ошибки
  /// </summary>
  public string StatusCode { get { return _statusCode; } }


  /// <summary>
  /// Массив имен полей, вызвавших сбой
  /// </summary>
  public string Fields { get { return _fields; } }

  
  
  /// <summary>
  /// Сообщение
  /// </summary>
  public string Message { get { return _message; } }

  private readonly string _message;
  
  
  /// <summary>
  /// Создать error description instance
  /// </summary>
  /// <param name="fields">The fields.</param>
  /// <param name="message">Message</param>
  /// <param name="statusCode">Status Code</param>
  public ConvertLeadErrorDescription(string fields, string message, string statusCode)
    : this()
  {
    this._statusCode = statusCode;
    this._fields = fields;
    this._message = message;
  }


  /// <summary>
  /// Returns a <see cref="System.String"/> that represents this instance.
  /// </summary>
  /// <returns>
  /// A <see cref="System.String"/> that represents this instance.
  /// </returns>
  public override string ToString()
  {
    // Example: message "Bad value", code "INVALID_FIELD", fields "Name" gives "Bad value
    // (INVALID_FIELD:Name).".
    return Message + " (" + StatusCode + ":" + Fields + ").";
  }
  }


/// <summary>
/// Wrapper for convert lead results.
/// </summary>
public struct ConvertLeadResult
 {

  /// <summary>
  /// Constructor for convert lead results.
  /// </summary>
  /// <param name="accountId"
  /// Unique identifier of the account to which the lead is qualified.
  ///   . </param>
  /// <param name="contactId"
  /// Unique identifier of the contact to which the lead is qualified.
  ///   . </param>
  /// <param name="leadId"
  /// Unique identifier of the lead that is qualified.
  ///   . </param>
  /// <param name="opportunityId"
  /// Unique identifier of the opportunity to which the lead is qualified.
  ///   . </param>
  public ConvertLeadResult(string accountId, string contactId, string leadId, string opportunityId, bool isSuccess, ConvertLeadErrorDescription? errorDescription)
    : this()
  {
    AccountId = accountId;
    ContactId = contactId;
    LeadId = leadId;
    OpportunityId = opportunityId;
    IsSuccess = isSuccess;
    ErrorDescription = errorDescription;
  }

  /// <summary>Получить аккаунт Id.</summary>
  public string AccountId
  {
    get; 
    private set;
  }

  /// <summary>Получить контакт Id.</summary>
  public string ContactId
  {
    get; 
    private set;
  }

  /// <summary>Получить лид Id.</summary>
  public string LeadId
  {
    get; 
    private set;
  }

  /// <summary>Получить оппортунити Id.</summary>
  public string OpportunityId
  {
    get; 
    private set;
  }
  
  /// <summary>
  /// Обозначает, ошибились ли во время выполнения запроса ConvertLead
  /// </summary>
  public bool IsSuccess
  {
    get;
    private set;
  }
  
  
  /// <summary>
  /// Описание ошибки, если такой была
  /// </summary>
  public ConvertLeadErrorDescription? ErrorDescription
  {
    get;
    private set;
  }
  }
}
