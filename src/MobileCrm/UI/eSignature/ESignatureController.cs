/*
 * Runs an electronic-signature round trip for a PDF. It picks a signing service, either from the
 * stored server accounts or from a JSON request, and collects the signers. It then asks the
 * service for a transaction and shows its signing URL in a modal web form. When that form closes,
 * it either fetches a URL for the next signer or downloads the signed document and passes the
 * transaction to a completion callback. The native path starts with ShowESignatureSignersForm and
 * reports through SayText, while the JavaScript path starts with ExecuteSignatureJavascript and
 * reports through string callbacks. Service calls run on Task.Run, and the shared fields
 * _signService, _signers, _document and _transaction carry state from step to step, so a
 * transaction must exist before the signing form opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.Integration.Docusign;
using MobileCrm.Data.Integration.eSignature;
using MobileCrm.Data.Integration.Universign;
using Renvaren.UI;

namespace MobileCrm.UI.eSignature
{
	public class ESignatureController
	{
		#region Attributes
		/// <summary>
		/// Null when no matching account is stored, or while the user is still choosing between two
		/// providers. It is set by SetSignatureService, SignatureServiceChoiceCallback or
		/// ExecuteSignatureJavascript.
		/// </summary>
		private IESignatureService _signService;
		private readonly IForm _form;
		private Transaction _transaction;
		private Document _document;

		/// <summary>
		/// In the JavaScript constructor this is OnESignatureCompletedJavascript, which turns the
		/// finished transaction into string callbacks.
		/// </summary>
		private readonly Action<Transaction> _signatureProcessCompletedCallback;
		/// <summary>
		/// Null in the native constructors; several methods test it to choose between a wait
		/// indicator with SayText and the JavaScript reporting.
		/// </summary>
		private readonly Action<string> _javascriptSuccessCallback; // for javascript calls
		private readonly Action<string> _javascriptFailCallback; // for javascript calls

		/// <summary>
		/// Set by the setup form's callback or built from the JSON request. A null value is treated
		/// as "no signers" by OnESignatureSetupFormClosed and ReplacedTokenCallback.
		/// </summary>
		private List<Signer> _signers; // source of user inputs
		private ESignatureForm _eSignatureForm;
		private ESignatureSetupForm _eSignatureSetupForm;
		private readonly DynamicEntity _entity;
		private readonly List<ServerAccount> _serverAccounts;
		/// <summary>
		/// Comes from the JSON request and is passed again when the signed document is downloaded.
		/// </summary>
		private string _authHeader;
		/// <summary>
		/// Set when the signers form is requested before a service is chosen, so the choice
		/// callback can open it afterwards.
		/// </summary>
		private bool _continueWithSignatureForm;
		/// <summary>
		/// Stays empty in the JavaScript constructor. An empty array together with Universign makes
		/// the setup-close handler add invisible signature fields.
		/// </summary>
		private readonly string[] _signatureFieldsArr =  EmptySignatureFieldsArray;
		#endregion

		#region Initialization
		/// <summary>
		/// Loads the accounts, scans the base64 PDF for signature field names and then picks a
		/// service. If both accounts exist, the service stays null and a choice dialog is queued
		/// instead.
		/// </summary>
		public ESignatureController(Document document, IForm form, DynamicEntity entityReference, Action<Transaction> signatureProcessCompletedCallback)
		{
			_document = document;
			_form = form;
			_entity = entityReference;
			_signatureProcessCompletedCallback = signatureProcessCompletedCallback;
			_serverAccounts = ServerAccount.Load(Configuration.Instance);
			_signatureFieldsArr = GetDistinctSignatureFieldNames(_document.Content);
			_signService = SetSignatureService();
		}

		/// <summary>
		/// A shared empty result, so the field scan never hands back null.
		/// </summary>
		private static readonly string[] EmptySignatureFieldsArray = new string[0];

		/// <summary>
		/// Serializes the view into a Document, then runs the main constructor.
		/// </summary>
		public ESignatureController(IDocumentView documentView, IForm form, DynamicEntity entityReference, Action<Transaction> signatureProcessCompletedCallback) : this(CreateDocumentFromView(documentView), form, entityReference, signatureProcessCompletedCallback)
		{
		}

		/// <summary>
		/// No document, entity or service is set here; ExecuteSignatureJavascript supplies them
		/// later.
		/// </summary>
		public ESignatureController(IForm form, Action<string> javascriptSuccessCallback, Action<string> javascriptFailCallback)
		{
			_form = form;
			_javascriptSuccessCallback = javascriptSuccessCallback;
			_javascriptFailCallback = javascriptFailCallback;
			_signatureProcessCompletedCallback = OnESignatureCompletedJavascript;
			_serverAccounts = ServerAccount.Load(Configuration.Instance);
		}

		/// <summary>
		/// The index follows the order of the providers array in SetSignatureService: 0 picks
		/// Docusign and 1 picks Universign. Any other index, such as cancel, leaves the service as
		/// it was.
		/// </summary>
		private void SignatureServiceChoiceCallback(int indexChoice)
		{
			if (indexChoice == 0)
			{
				_signService = new DocusignService();
			}
			else if (indexChoice == 1)
			{
				_signService = new UniversignService();
			}

			if (_continueWithSignatureForm)
			{
				ShowESignatureSignersForm();
			}
		}

		/// <summary>
		/// Returns a service only when exactly one of the two named accounts exists. If both exist,
		/// it shows a choice dialog and returns null, and SignatureServiceChoiceCallback assigns
		/// the service later. If neither exists, it also returns null.
		/// </summary>
		private IESignatureService SetSignatureService()
		{
			var serverAccounts = ServerAccount.Load(Configuration.Instance);

			var docuSignAccount = serverAccounts.FirstOrDefault(a => a.Name == "Docusign");
			var uniSignAccount = serverAccounts.FirstOrDefault(a => a.Name == "Universign");

			if (docuSignAccount != null && uniSignAccount != null)
			{
				var providers = new[] { docuSignAccount.Name,  uniSignAccount.Name};

                // The order of the providers array fixes the indexes that
                // SignatureServiceChoiceCallback maps back to a service.
                _form.InvokeOnUIThread(_ => _form.MessageBox(SignatureServiceChoiceCallback,Localization.Get("eSignature.serviceChoice"),Localization.Get("Cmd.Cancel"), providers));
			}
			else
			{
				if (docuSignAccount != null)
				{
					return new DocusignService();
				}
				if (uniSignAccount != null)
				{
					return new UniversignService();
				}
			}

			return null;
		}

		/// <summary>
		/// Decodes the base64 content, which throws FormatException on invalid input. It reads the
		/// PDF form fields with PDF Clown, keeps the names that match the signature prefixes, then
		/// removes duplicates and sorts them.
		/// </summary>
		private static string[] GetDistinctSignatureFieldNames(string base64Content)
		{
			string[] distinctSignatureFields = null;

			using (var inputStream = new MemoryStream(Convert.FromBase64String(base64Content)))
			{
				using (var file = new org.pdfclown.files.File(inputStream))
				{
					var document = file.Document;

					// If any level of the form structure is missing, the result stays null and is
					// turned into the empty array below.
					if (document != null && document.Form.Fields != null && document.Form.Fields.Values != null)
					{
						distinctSignatureFields = document.Form.Fields.Values.Where(v => v != null && v.Name != null && (
								v.Name.StartsWith("Signature") ||
								v.Name.StartsWith("eSignSignHere") ||
								v.Name.StartsWith("eSignSignHereOptional") &&
								v.Name.Length > 9 && v.Name.Substring(9).All(Char.IsNumber))).Select(s => s.Name).Distinct().OrderBy(o => o).ToArray();
					}
				}
			}

			return distinctSignatureFields ?? EmptySignatureFieldsArray;
		}
		#endregion

		#region Javascript

		/// <summary>
		/// Reads the service name case-insensitively: a missing name or "Universign" picks
		/// Universign, "Docusign" picks Docusign, and any other name goes to the fail callback and
		/// stops. It then reads language, signers and authHeader. Only the first entry of
		/// "documents" is used, and nothing further happens when that list is missing or empty.
		/// </summary>
		public void ExecuteSignatureJavascript(string json)
		{
			var signersList = new List<Signer>();
			var dict = JsonFactory.ParseAsDictionary(json);
			var service = GetValue<string>(dict, "service");

			if (!string.IsNullOrEmpty(service) && string.Equals(service,"Docusign",StringComparison.OrdinalIgnoreCase))
			{
				_signService = new DocusignService();
			}
			else if (string.IsNullOrEmpty(service) || string.Equals(service,"Universign",StringComparison.OrdinalIgnoreCase))
			{
				_signService = new UniversignService();
			}
			else
			{
				_javascriptFailCallback(Localization.Get("Msg.ESignatureNoServiceError"));
				return;
			}

			var language = GetValue<string>(dict, "language");
			var signers = GetValue<object[]>(dict, "signers");
			_authHeader = GetValue<string>(dict, "authHeader");

			if (signers != null && signers.Length > 0)
			{
				// Each signer entry is cast to a string-keyed dictionary, whose keys name the
				// signer's contact fields.
				foreach (Dictionary<string, object> signer in signers)
				{
					var firstName = GetValue<string>(signer, "firstname");
					var email = GetValue<string>(signer, "emailAddress");
					var lastName = GetValue<string>(signer, "lastname");
					var phoneNum = GetValue<string>(signer, "phoneNum");
					var organisaiton = GetValue<string>(signer, "organization");
					var sfield = GetChildDict(signer, "signatureField");

					SignatureField signatureField = null;

					if (sfield != null)
					{
						var signatureName = GetValue<string>(sfield, "name");
						int? x = null;
						int? y = null;

						// Coordinates are read only when both x and y are present; otherwise both
						// stay null and the SignatureField gets no position.
						if(sfield.ContainsKey("x") && sfield.ContainsKey("y"))
						{
							x = sfield.GetPropertyValue<int>("x");
							y = sfield.GetPropertyValue<int>("y");
						}

						var page = sfield.GetPropertyValue<int>("page");

						// Anchor offsets are used only with Docusign and only when anchorXOffset
						// is present; the Y offset and the ignore flag are then read with it.
						if (_signService is DocusignService && sfield.ContainsKey("anchorXOffset"))
						{
							var anchorXOffset = sfield.GetPropertyValue<int>("anchorXOffset");
							var anchorYOffset = sfield.GetPropertyValue<int>("anchorYOffset");
							var anchorIgnoreIfNotPresent = sfield.GetPropertyValue<bool>("anchorIgnoreIfNotPresent");

							signatureField = new SignatureField(signatureName, x, y, page, anchorXOffset, anchorYOffset, anchorIgnoreIfNotPresent);
						}
						else
						{
							signatureField = new SignatureField(signatureName, x, y, page);
						}
					}

					// The signer subtype must match the chosen service, since later steps cast the
					// signers to the service's own type.
					if (_signService is UniversignService)
					{
						signersList.Add(new UniversignSigner(email, firstName, lastName, null, signatureField, organisaiton, phoneNum));
					}
					else
					{
						signersList.Add(new DocusignSigner(email, firstName, lastName, null, signatureField, organisaiton, phoneNum));
					}
				}
			}

			var documents = GetChildDictEnumerable(dict, "documents");

			if (documents != null && documents.Length > 0)
			{
				List<SignatureField> signatureFields = null;
				var document = documents[0];
				var name = GetValue<string>(document, "name");
				var content = GetValue<string>(document, "content");
				// Each entry's signerIndex ties that field to a signer by its position in the
				// signers list.
				var sfields = GetValue<object[]>(document, "signatureFields");

				if (sfields != null)
				{
					signatureFields = new List<SignatureField>();

					// OfType skips any entry that is not a dictionary.
					foreach (var sfield in sfields.OfType<Dictionary<string, object>>())
					{
						var signatureFieldName = GetValue<string>(sfield, "name");
						var x = sfield.GetPropertyValue<int>("x");
						var y = sfield.GetPropertyValue<int>("y");
						var page = sfield.GetPropertyValue<int>("page");
						var signerIndex = sfield.GetPropertyValue<int>("signerIndex");
						var patternName = GetValue<string>(sfield, "patternName");
						var label = GetValue<string>(sfield, "label");

						signatureFields.Add(new SignatureField(signatureFieldName, x, y, page, signerIndex, patternName, label));
					}
				}

				_document = new Document(name, content, "application/pdf", signatureFields);
				_signers = signersList;

				if (_signers != null)
				{
					// Runs off the UI thread with no wait indicator. On success,
					// ShowESignatureForm opens the signing URL.
					Task.Run(() => CreateTransaction(ShowESignatureForm, null, language: language, authHeader: _authHeader));
				}
				else
				{
					_form.InvokeOnUIThread(_ => _javascriptFailCallback(Localization.Get("Msg.TransactionNoSignersError")));
				}
			}
		}

		/// <summary>
		/// Maps the final status to the string callbacks. On success it sends a single-quoted
		/// object holding the first document, for example
		/// {'name':'a.pdf','content':'&lt;base64&gt;'}.
		/// </summary>
		private void OnESignatureCompletedJavascript(Transaction transaction)
		{
			if (transaction.Status == TransactionStatus.SignError)
			{
				_form.InvokeOnUIThread(_ => _javascriptFailCallback(string.Concat(Localization.Get("Msg.SigningFailed"), "\n", transaction.Exception.Message)));
			}
			else if (transaction.Status == TransactionStatus.CompletionError)
			{
				_form.InvokeOnUIThread(_ => _javascriptFailCallback(string.Concat(Localization.Get("Msg.SignedDocumentDownloadFailed"), "\n", transaction.Exception.Message)));
			}
			else if (transaction.Status == TransactionStatus.Completed)
			{
				var sb = new StringBuilder();

				sb.Append("{'name':'").Append(transaction.Documents[0].Name).Append("','content':'").Append(
					transaction.Documents[0].Content).Append("'}");

				_form.InvokeOnUIThread(_ => _javascriptSuccessCallback(sb.ToString()));
			}
			else
			{
				_form.InvokeOnUIThread(_ => _javascriptFailCallback(Localization.Get("Msg.FailUpdate")));
			}
		}

		private Dictionary<string, object> GetChildDict(IDictionary<string, object> dict, string key)
		{
			return GetValue<Dictionary<string, object>>(dict, key);
		}

		private TChild[] GetChildEnumerable<TChild>(IDictionary<string, object> dict, string key)
		{
			var childs = GetValue<object[]>(dict, key);

			if (childs != null)
			{
				return childs.OfType<TChild>().ToArray();
			}
			return null;
		}

		private Dictionary<string, object>[] GetChildDictEnumerable(IDictionary<string, object> dict, string key)
		{
			return GetChildEnumerable<Dictionary<string, object>>(dict, key);
		}
		/// <summary>
		/// Returns null for a null dictionary, a missing key or a value of another type. For
		/// example, a number stored under "name" gives null when T is string.
		/// </summary>
		private static T GetValue<T>(IDictionary<string, object> dict, string key) where T : class
		{
			if (dict == null)
			{
				return null;
			}

			object value;

			dict.TryGetValue(key, out value);

			return value as T;
		}

		#endregion

		/// <summary>
		/// Opens the OAuth form for the current service. If the form closes with a code, the stored
		/// account of that name is replaced by a fresh one holding the user name and the code as
		/// password, all accounts are saved, and successCallback runs. Without a code, only the
		/// JavaScript path is told.
		/// </summary>
		private void ReplaceExpiredAccessToken(Action successCallback)
		{
			BaseOAuthCodeReceiverForm form;
			string accountName;

			if (_signService is UniversignService)
			{
				accountName = "Universign";
				form = new UniversignAuthorizationForm();
			}
			else
			{
				accountName = "Docusign";
				form = new DocusignAuthorizationForm();
			}

			form.Form.FormClosed += (a, b) =>
			{
				if (!string.IsNullOrEmpty(form.Code))
				{
					var account = ServerAccount.Create(accountName);

					// Removing before adding keeps one account per name in the saved list.
					_serverAccounts.RemoveAll(x => x.Name == accountName);
					_serverAccounts.Add(account);

					account.UserName = form.UserName;
					account.Password = form.Code;

					ServerAccount.Save(Configuration.Instance, _serverAccounts);

					successCallback();
				}
				else
				{
					if (_javascriptFailCallback != null)
					{
						_javascriptFailCallback(Localization.Get("Msg.LoginFailed"));
					}
				}
			};

			form.ShowModal(_form);
		}

		/// <summary>
		/// Builds the transaction from the shared _document and _signers. On failure it reports on
		/// the UI thread and returns without calling the callback. The finally block closes the
		/// wait indicator in both cases, before the callback runs.
		/// </summary>
		private void CreateTransaction(Action callback, IDisposable wait, string language = null, string authHeader = null, bool retryAuth = true)
		{
			try
			{
				_transaction = _signService.CreateTransaction(_document, _signers, language, authHeader);
			}
			catch (Exception ex)
			{
				_form.InvokeOnUIThread(_ =>
				{
					// retryAuth limits both the SecurityException case and the HTTP 401 case, so
					// either leads to a new login only once.
					if (retryAuth && (ex is SecurityException || (ex is System.Net.HttpException && ((System.Net.HttpException) ex).StatusCode == 401)))
					{
						// After a successful login, ReplacedTokenCallback retries with retryAuth
						// set to false.
						ReplaceExpiredAccessToken(ReplacedTokenCallback);
					}
					else if (_javascriptFailCallback != null)
					{
						_javascriptFailCallback(string.Concat(Localization.Get("Msg.TransactionRequestError"), "\n", ex.Message));
					}
					else
					{
					    _form.SayText(string.Concat(Localization.Get("Msg.TransactionRequestError"), "\n", ex.Message));
					}
				});
				return;
			}
			finally
			{
				CloseWait(wait);
			}

			callback();
		}

		/// <summary>
		/// Retries after a new login. A wait indicator is shown only on the native path, and
		/// retryAuth is false, so a second authorization failure is reported instead of prompting
		/// again.
		/// </summary>
		private void ReplacedTokenCallback()
		{
			IDisposable wait = null;

			if (_signers != null)
			{
				if (_javascriptSuccessCallback == null)
				{
					wait = _form.ShowLocalizedWait("Msg.SignatureRequest");
				}
				Task.Run(() => CreateTransaction(ShowESignatureForm, wait, retryAuth: false));
			}
			else
			{
				_form.InvokeOnUIThread(_ =>
				{
					if (_javascriptFailCallback != null)
					{
						_javascriptFailCallback(Localization.Get("Msg.TransactionNoSignersError"));
					}
					else
					{
					    _form.SayText(Localization.Get("Msg.TransactionNoSignersError"));
					}
				});
			}
		}

		/// <summary>
		/// The wait is null on the JavaScript path. Disposal is marshalled to the UI thread because
		/// callers run on background tasks.
		/// </summary>
		private void CloseWait(IDisposable wait)
		{
			if (wait == null)
			{
				return;
			}

			_form.InvokeOnUIThread(_ => wait.Dispose());
		}

		/// <summary>
		/// OnSignatureRedirect records the status the web form reports, and closing the form hands
		/// control to OnESignatureFormClosed.
		/// </summary>
		private void ShowESignatureForm()
		{
			_form.InvokeOnUIThread(_ =>
			{
				_eSignatureForm = new ESignatureForm(_transaction.SignatureProcessUrl, OnSignatureRedirect, Localization.Get("Cmd.eSignature"));
                if(_eSignatureForm.Form != null)
                    _eSignatureForm.Form.FormClosing += OnESignatureFormClosed;
				_eSignatureForm.ShowModal(_form);
			});
		}

		private void OnSignatureRedirect(TransactionStatus status)
		{
			_transaction.Status = status;
		}

		/// <summary>
		/// If no service is known yet, because the provider choice is still pending, this only sets
		/// a flag so the choice callback opens the form later. The setup form writes its signer
		/// list straight into _signers.
		/// </summary>
		public void ShowESignatureSignersForm()
		{
			if (_signService != null)
			{
				_form.InvokeOnUIThread(_ =>
				{
					_eSignatureSetupForm = new ESignatureSetupForm(_entity, list => { _signers = list;}, _signatureFieldsArr, _signService.GetType());

					_eSignatureSetupForm.Form.FormClosing += OnESignatureSetupFormClosed;
					_eSignatureSetupForm.ShowModal(_form);
				});
			}
			else
			{
				_continueWithSignatureForm = true;
			}
		}

		/// <summary>
		/// Moves each signer's positioned field into an invisible document-level field tagged with
		/// that signer's index, then removes it from the signer. For example, if signers 0 and 2
		/// have fields and signer 1 has none, the document gets two fields with indexes 0 and 2.
		/// </summary>
		private void CreateInvisibleSignature()
		{
			_document.InitializeSignatureFields();

			for (int index = 0; index < _signers.Count; index++)
			{
				var signer = _signers[index];

				var signatureField = signer.SignatureField;

				if (signatureField != null)
				{
					_document.SignatureFields.Add(new SignatureField(null, signatureField.X, signatureField.Y, signatureField.Page, index, "invisible", null));
					_signers[index].RemoveSignatureField();
				}
			}
		}

		/// <summary>
		/// Once the setup form closes, a transaction is started in the background behind a wait
		/// indicator, or the user is told there are no signers.
		/// </summary>
		private void OnESignatureSetupFormClosed(object sender, CancelEventArgs cancelEventArgs)
		{
			_form.FormClosing -= OnESignatureSetupFormClosed;

			_form.InvokeOnUIThread(_ => _eSignatureSetupForm.Dispose());

			if (_signers != null)
			{
				// Invisible fields are added only for Universign when the PDF has no signature
				// fields of its own.
				if (_signatureFieldsArr.Length == 0 && _signService is UniversignService)
				{
					CreateInvisibleSignature();
				}

				var wait = _form.ShowLocalizedWait("Msg.SignatureRequest");

				Task.Run(() => CreateTransaction(ShowESignatureForm, wait));
			}
			else
			{
				_form.InvokeOnUIThread(_ => _form.SayText(Localization.Get("Msg.TransactionNoSignersError")));
			}
		}

		/// <summary>
		/// Chooses the next step from the status set by OnSignatureRedirect. PartiallySigned
		/// fetches a URL for the next signer and reopens the form. Signed downloads the result. Any
		/// other status is reported as a closed signing window.
		/// </summary>
		private void OnESignatureFormClosed(object sender, CancelEventArgs cancelEventArgs)
		{
			IDisposable wait = null;
			_form.InvokeOnUIThread(_ => _eSignatureForm.Dispose());
			_form.FormClosing -= OnESignatureFormClosed;


			if (_transaction.Status == TransactionStatus.PartiallySigned)
			{
				if (_javascriptSuccessCallback == null)
				{
					wait = _form.ShowLocalizedWait("Msg.Loading");
				}
				Task.Run(() => GetNewSignerTransactionUrl(SignerUrlReceivedCallback, wait));
			}
			else if (_transaction.Status == TransactionStatus.Signed)
			{
				if (_javascriptSuccessCallback == null)
				{
					wait = _form.ShowLocalizedWait("Msg.SignatureDownload");
				}
				Task.Run(() => FinalizeSignatureProcess(_signatureProcessCompletedCallback, wait, authHeader: _authHeader));
			}
			else
			{
				HandleClosedSigningWindowFailure();
			}
		}

		/// <summary>
		/// An empty URL ends the process with the closed-window message instead of reopening the
		/// form.
		/// </summary>
		private void SignerUrlReceivedCallback(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				_transaction.SignatureProcessUrl = url;
				ShowESignatureForm();
			}
			else
			{
				HandleClosedSigningWindowFailure();
			}
		}

		/// <summary>
		/// Acts only for Docusign. It picks the first signer who has not signed and requests a new
		/// signing URL. If that request throws, the transaction is marked CompletionError, but the
		/// callback still runs with whatever SigningUrl then holds.
		/// </summary>
		private void GetNewSignerTransactionUrl(Action<string> signerUrlReceivedCallback, IDisposable wait)
		{
			var docuSignService = _signService as DocusignService;

			if (docuSignService != null)
			{
				var signer = _transaction.Signers.Cast<DocusignSigner>().FirstOrDefault(s => !s.HasSigned);

				if (signer != null)
				{
					try
					{
						signer.SigningUrl = docuSignService.CreateSignerUrl(signer, null);
					}
					catch (Exception ex)
					{
						_transaction.Exception = ex;
						_transaction.Status = TransactionStatus.CompletionError;
					}
					finally
					{
						CloseWait(wait);
						signerUrlReceivedCallback(signer.SigningUrl);
					}
				}
				else
				{
					CloseWait(wait);
					HandleClosedSigningWindowFailure();
				}
			}
		}

		/// <summary>
		/// The same message goes to SayText on the native path or to the fail callback on the
		/// JavaScript path.
		/// </summary>
		private void HandleClosedSigningWindowFailure()
		{
			_form.InvokeOnUIThread(_ =>
			{
				if (_javascriptFailCallback == null)
				{
				    _form.SayText(Localization.Get("Msg.TransactionClosedWindowError"));
				}
				else
				{
					_javascriptFailCallback(Localization.Get("Msg.TransactionClosedWindowError"));
				}
			});
		}

		/// <summary>
		/// The callback runs whether the download succeeded or not, after the wait has closed, so
		/// it must check the transaction status. A failure is recorded as CompletionError together
		/// with the exception.
		/// </summary>
		private void FinalizeSignatureProcess(Action<Transaction> callback, IDisposable wait, string authHeader = null)
		{
			try
			{
				var signedDocument = _signService.RequestSignedDocument(_transaction, authHeader);
				_transaction.Complete(signedDocument);
			}
			catch (Exception ex)
			{
				_transaction.Exception = ex;
				_transaction.Status = TransactionStatus.CompletionError;
			}
			finally
			{
				CloseWait(wait);
			}

			callback(_transaction);
		}

		/// <summary>
		/// Saves the view into memory as base64 content with no predefined signature fields.
		/// </summary>
		private static Document CreateDocumentFromView(IDocumentView documentView)
		{
			using (var documentStream = new MemoryStream())
			{
				documentView.Save(documentStream);

				var documentContent = Convert.ToBase64String(documentStream.ToArray());

				return new Document(documentView.FileName, documentContent, documentView.MimeType, null);
			}
		}

		/// <summary>
		/// Allows signing only when exactly one reference is selected and it is a DynamicEntity.
		/// </summary>
		public static bool CanDoESignature(List<IReference> sourceList, IDocumentView documentView, object sender)
		{
            // ESignatureController for single selected references only
			return sourceList.Count == 1 && sourceList[0] is DynamicEntity && CanDoESignature(sourceList[0], documentView, sender);

		}

		/// <summary>
		/// Requires the sender's full type name to appear in SupportedControllers and an access
		/// token for at least one service. The file must also be a PDF, judged by a MIME type
		/// containing "pdf" or a ".pdf" name; for example, a null MIME type with "report.PDF" still
		/// passes.
		/// </summary>
		public static bool CanDoESignature(IReference source, IDocumentView documentView, object sender)
		{
			if (sender == null || !(source is DynamicEntity) || !SupportedControllers.ContainsKey(sender.GetType().ToString()))
			{
				return false;
			}

			//check if access token does exist
			var docusignToken = Configuration.Instance.GetServerAccountAccessToken("Docusign");
			var universignToken = Configuration.Instance.GetServerAccountAccessToken("Universign");


			return (!string.IsNullOrEmpty(docusignToken) || !string.IsNullOrEmpty(universignToken))
				&& ((documentView.MimeType != null && documentView.MimeType.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) > -1) || documentView.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Completion handler for the native path. On Completed, it reloads the view from the first
		/// signed document, marks it dirty, then calls continueWith; other statuses only show a
		/// message.
		/// </summary>
		public static void OnESignatureCompleted(Transaction transaction, IForm form, Action<Transaction> continueWith, IDocumentView documentView = null)
		{
			form.InvokeOnUIThread(_ =>
			{
				if (transaction.Status == TransactionStatus.SignError)
				{
			        form.SayText(Localization.Get("Msg.SigningFailed") + "\n" + transaction.Exception.Message);
				}
				else if (transaction.Status == TransactionStatus.CompletionError)
				{
				    form.SayText(Localization.Get("Msg.SignedDocumentDownloadFailed") + "\n" + transaction.Exception.Message);
				}
				else if (transaction.Status == TransactionStatus.Completed)
				{
					if (documentView != null)
					{
						documentView.Load(transaction.Documents[0].Name, transaction.Documents[0].MimeType, new MemoryStream(Convert.FromBase64String(transaction.Documents[0].Content)));
						documentView.IsDirty = true;
					}

					if (continueWith != null)
					{
						continueWith(transaction);
					}
				}
				else
				{
				    form.SayLocalizedText("Msg.FailUpdate");
				}
			});
		}

		/// <summary>
		/// Keys are compared with sender.GetType().ToString(), so they must be full type names.
		/// Only the keys are looked up; the values are never read.
		/// </summary>
		private static readonly Dictionary<string, object> SupportedControllers = new Dictionary<string, object>{
			{"MobileCrm.UI.Report.MobileReportController", null},
			{"MobileCrm.Controllers.Common.NoteForm", null},
			{"MobileCrm.Salesforce.Common.Controllers.AttachmentForm", null},
			{"MobileCrm.Salesforce.Common.Controllers.DocumentForm", null},
			{"MobileCrm.Salesforce.Sales.Controllers.QuotePdfForm", null},
		};
	}
}
