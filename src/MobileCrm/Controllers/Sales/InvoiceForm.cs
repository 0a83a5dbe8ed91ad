using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using MobileCrm.Data;
using MobileCrm.Data.Integration.Payment;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.Data;
using Renvaren.UI;
using QRCoder;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity invoice
	/// </summary>
	public class InvoiceForm : SalesEntityForm<Invoice, InvoiceDetail>
	{
		private const string CmdCollectPayment = "CollectPayment";

		protected override void InitializeCommand(string? configuration)
		{
			if (configuration is null)
			{
				// Default command set when no configuration is given.
				configuration = "GetProducts|||ChangeState||2;3";    //GetProducts, ChangeState - Complete & Canceled
			}
			base.InitializeCommand(configuration);
		}

		protected override bool CanExecuteCommand(FormCommand command)
		{
			if (command.Name == CmdCollectPayment)
			{
				AppSettings appSettings = AppSettings.Instance;
				MobileProjectSecrets projectSecrets = appSettings.ProtectedSettings.ProjectSecrets;
				// Collecting is allowed only for open invoices, online Dynamics 365 with a token,
				// not in external mode, and with a Stripe key set.
				return
				Entity.StatusCode != InvoiceStatus.Complete   //Invoice is not closed for business
				&& Entity.StatusCode != InvoiceStatus.Partial
				&& Entity.StatusCode != InvoiceStatus.Canceled
				&& appSettings.UserMode == UserMode.Standard
				&& appSettings.ServerVersion == 5      //syncing online organization
				&& appSettings.ProtectedSettings.ServiceToken != null
				&& !appSettings.IsExternalMode
				&& !string.IsNullOrEmpty(projectSecrets.StripeApiKey); //have API key
			}
			return base.CanExecuteCommand(command);
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			if (command.Name == CmdCollectPayment)
			{
				// The payment is posted to the online record, so an offline invoice is saved first
				// if dirty and then copied online before collecting.
				if (EntityInstance.IsOnline)
				{
					if (EntityInstance.IsDirty)
					{
						Save(CollectPayment);
					}
					else
					{
						CollectPayment();
					}
				}
				else if (EntityInstance.IsDirty)
				{
					Save(() => SaveOnlineCopy(CollectPayment));
				}
				else
				{
					SaveOnlineCopy(CollectPayment);
				}
			}
			else
			{
				base.OnExecuteCommand(command);
			}
		}

		/// <summary>
		/// async void: every failure must be caught here, because no caller can observe it. The
		/// wait indicator is disposed on both paths.
		/// </summary>
		private async void CollectPayment()
		{
			IDisposable? wait = null;
			RenvarenPaymentGW pg;
			string ckoutUrl;
			string? email;
			try
			{
				//LogFeatureCall
				UsageLogger.LogFeature(CmdCollectPayment, EntityName);
				Invoice invoice = Entity;
				AppSettings settings = AppSettings.Instance;
				ProtectedSettings protectedSettings = settings.ProtectedSettings;
				string? apiKey = protectedSettings.ProjectSecrets.StripeApiKey;
				if (string.IsNullOrEmpty(apiKey))
					throw new Exception("Missing Stripe API key.");
				string orgUrl = OnlineRepository.GetServiceUrl() ?? throw new Exception("Unable to connect. Missing organization endpoint URL.");
				var oauthToken = protectedSettings.ServiceToken ?? throw new Exception("Unable to connect. Missing authentication token.");
				decimal? totalAmount = invoice.TotalAmount;
				if (totalAmount is null)
					throw new Exception("Invoice has unknown total amount.");
				wait = this.Form.ShowLocalizedWait("Msg.Submitting");

				//Check if token is valid, if not use refresh token
				//Refresh if about to expire in two hours to avoid expiring in the middle of a long operation
				if (settings.ServerVersion == 5 && oauthToken.AccessExpireDate - DateTime.UtcNow < TimeSpan.FromHours(2))
				{
					await Task.Run(() => CrmService2011.RefreshAccessToken(oauthToken, null, settings));
				}
				//Add all data
				pg = RenvarenPaymentGW.CreateStripePaymentGW(apiKey, protectedSettings.ProjectSecrets.StripePaymentGW);
				//For easy accounting create a payment record to connect the external Stripe payment to the mobile entity
				IReference[] referencesForPayment = await AddPaymentProducts(invoice, pg);
				//+ Now that we have it create MSDyn REST actions
				List<string> actions = new();
				// The payment record is created only when the organization has the msdyn_payment
				// entity; the state change is always sent.
				if (Metadata.TryGetEntity("msdyn_payment") is not null)
				{
					actions.Add(pg.CreateMSDynCreatePaymentAction(invoice, invoice.CustomerId, referencesForPayment[0], referencesForPayment[1]));
				}
				//Other make sure that invoice has an update after payment is posted by calling the paid action
				actions.Add(pg.CreateMSDynSetStateAction(invoice.EntityName, invoice.Id, 2, 100001));
				//Send everything to CRM at once
				//create MSDyn request
				pg.CreateMSDynRequest(orgUrl, oauthToken.AccessToken, oauthToken.AccessExpireDate, actions);
				//Launch checkout session
				ckoutUrl = await pg.InitiatePayment();
				email = null;
				if (invoice.CustomerId is not null)
				{
					DynamicEntity customer = await DynamicRepository.LoadInstanceAsync(false, invoice.CustomerId.EntityName, null, invoice.CustomerId.Id);
					email = customer.TryGetValue<string>("emailaddress1");
				}
				wait.Dispose();
			}
			catch (Exception ex)
			{
				wait?.Dispose();
				this.Form.SayError(ex);
				return;
			}
			// Runs only after the try block succeeded, so pg, ckoutUrl and email are assigned.
			ShowPaymentTrackingIFrame(ckoutUrl, email, pg.GetPaymentStatus);
		}

		/// <summary>
		/// Returns { work order, currency } in that order; CollectPayment reads index 0 and 1 to
		/// link the payment record. A detail in another currency or for a second work order throws.
		/// </summary>
		async private static Task<IReference?[]> AddPaymentProducts(Invoice invoice, RenvarenPaymentGW gw)
		{
			bool mergeProducts = false;
			decimal totalAmount = 0;
			//+ currency safety check in the process
			//SP/Payment
			IReference? workOrder = null;
			IReference? currencyId = invoice.TransactionCurrencyId;
			DynamicEntity? currency = null;

			if (currencyId is not null)
			{
				currency = await DynamicRepository.LoadInstanceAsync(false, currencyId.EntityName, null, currencyId.Id);
			}
			foreach (InvoiceDetail detail in invoice.DetailCollection)
			{
				//Products
				if (!(detail.PricePerUnit.HasValue && detail.Quantity.HasValue))
				{
					// One incomplete detail stops the loop, so later details are not checked for
					// currency or work order.
					mergeProducts = true;//just add totals if we failed to add detail products
					break;
				}
				//Check if the currency is the same for all as we are simplifying record and not supporting more currencies
				IReference? currId = detail.TransactionCurrencyId;
				if (currId is not null)
				{
					if (currency is null)
						currency = await DynamicRepository.LoadInstanceAsync(false, currId.EntityName, null, currId.Id);
					else if (!currId.Equals(currency))
						throw new Exception("Multi-currency payments are not supported.");
				}
				// When neither the invoice nor any detail carries a currency, currency is still
				// null here.
				string? currencyCode = currency.TryGetValue<string>("isocurrencycode");
				totalAmount += gw.AddProduct(detail.PrimaryName, currencyCode, detail.PricePerUnit.Value, detail.Quantity.Value);
				//+ SP/Payment preparation for associating to jobs
				if (detail.TryGetValue("msdyn_workorderid", out object? value)
				&& value is IReference wo)
				{
					if (workOrder is null)
						workOrder = wo;
					else if (!workOrder.Equals(wo))
						throw new Exception("Payments for more WorkOrders are not supported.");
				}
			}
			//Filters
			//If something changed from the cached product total amounts or we were unable to list everything just list the entire Invoice
			if (mergeProducts || ((long)(invoice.TotalAmount!.Value * 100)) != ((long)(totalAmount * 100)))
			{
				gw.ClearProducts();
				string? currencyCode = currency!.TryGetValue<string>("isocurrencycode");
				gw.AddProduct(invoice.PrimaryName, currencyCode, invoice.TotalAmount!.Value, 1);
			}
			return new IReference?[2] { workOrder, currencyId };
		}

		private void ShowPaymentTrackingIFrame(string paymentCheckoutUrl, string? customerEmail, Func<Task<PaymentStatusDetails>> statusCheckFactory)
		{
			var qr =  QRCodeGenerator.GenerateQrCode(paymentCheckoutUrl, QRCodeGenerator.ECCLevel.Q);
			// The QR code is passed to the page as a base64 PNG string.
			string qrBase64 = Convert.ToBase64String(new PngByteQRCode(qr).GetGraphic(24));

			Entity.TryGetPropertyIndex("totalamount", out int totalAmountIndex);

			IFrameForm form = new IFrameForm("Online Payment", "content://www/OnlinePayment/collectpayment.html", FormPlacementPolicy.Window, true)
			{
				Options = new Dictionary<string, object?>
				{
					["paymentUrl"] = paymentCheckoutUrl,
					["qrCode"] = qrBase64,
					["customerEmail"] = customerEmail,
					["emailSubject"] = Localization.Get("Msg.PaymentSubject"),
					["emailBody"] = Localization.Format("Msg.PaymentEmailBody", AboutForm.LoadAboutInfo().Manufacturer,
						Entity.GetPropertyValue(totalAmountIndex), paymentCheckoutUrl)
				}
			};
			// The bridge is created on the UI thread before the modal form is shown.
			Form.InvokeOnUIThread(InstallJsCallbacks, new object[] { form, statusCheckFactory });
			form.ShowModal(this.Form);
		}

		private void InstallJsCallbacks(object state)
		{
			object[] args = (object[])state;
			IFrameForm form = (IFrameForm)args[0];
			var statusCheckFactory = (Func<Task<PaymentStatusDetails>>)args[1];
			IJavascriptBridge bridge = form.DocumentView.CreateJavascriptBridge();
			bridge.RegisterCallback("GetPaymentStatus",
			 async (_, onSuccess, onFailure) =>
			 {
				 // The page polls this callback; each call queries the gateway again.
				 try
				 {
					 PaymentStatusDetails status = await statusCheckFactory();
					 onSuccess(status.ToJson());
				 }
				 catch (Exception ex)
				 {
					 onFailure(ex.Message);
				 }
			 }
		 );
			// An empty session means no payment was made, so the form closes without reloading.
			bridge.RegisterCallback("PaymentFinished", (string paymentSession, Action<string> onSuccess, Action<string> onFail) =>
			{
				if (!string.IsNullOrEmpty(paymentSession))
				{
					if (this.EntityInstance.IsOnline)//Update the instance to reflect new values
					{
						this.ReloadForm();
					}
					else if (AppSettings.Instance.RequireSyncLogin)
					{
						ReloadFromOnlineCopy();
					}
					else
					{
						HomeForm homeForm = HomeForm.Instance;
						// If a sync is running or can be started, the reload waits for its
						// Synchronize event; otherwise the online copy is read now.
						if (homeForm.IsSyncActive(false) || homeForm.Synchronize(true))
							_reloadAfterSync = true;
						else
							ReloadFromOnlineCopy();
					}
				}
				//we are in the worker thread -> need to marshal on the UI thread
				this.Form.InvokeOnUIThread((_) => form.CloseForm(), null);
			});
		}

		private bool _reloadAfterSync;

		/// <summary>
		/// Writes the offline invoice to the server too (the payment is posted to the online record), then continues.
		/// </summary>
		private void SaveOnlineCopy(Action continueWith)
		{
			var copy = EntityInstance.Repository.TryCopy(EntityInstance);
			copy.IsOnline = true;
			var request = new SaveRequest { Entity = copy, WaitWindow = Form.ShowLocalizedWait("Msg.Saving") };
			request.Callback = r =>
			{
				if (request.Exception != null)
					Form.SayError(request.Exception);
				else
					continueWith();
			};
			OnlineRepository.AddRequest(request, true);
		}

		/// <summary>
		/// Takes the server's values of the invoice (changed by the payment) into the local record and shows them.
		/// </summary>
		private void ReloadFromOnlineCopy()
		{
			var local = EntityInstance;
			DynamicRepository.LoadInstanceById(true, EntityName, local.GetType(), local.Id, (online, ex) =>
			{
				if (ex != null || online == null)
				{
					Form.SayError(ex ?? new InvalidEntityException());
					return;
				}
				local.Copy(online);
				local.IsOnline = false;
				local.Save();
				ReloadForm();
			}, () => Form.ShowLocalizedWait("Msg.Loading"));
		}

		public override void OnApplicationEvent(ApplicationEvent e)
		{
			base.OnApplicationEvent(e);

			// Reloads once after the next sync, then clears the flag.
			if (_reloadAfterSync && e.Kind == ApplicationEventKind.BackgroundSyncCompleted)
			{
				_reloadAfterSync = false;
				ReloadForm();
			}
		}
	}
}
