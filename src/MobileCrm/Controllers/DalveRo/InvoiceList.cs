/*
 * Shows invoices and lets a user open a payment form for one of them, with payment features gated
 * by the "UseFieldPayments" setup option. The option is read once per instance and decides three
 * things: whether selected rows can show a payment button, whether a payment-summary report
 * command appears, and nothing payment-related otherwise. The row template selector chooses among
 * three templates and updates ListButtons as a side effect. A button click reloads the invoice,
 * refuses payment while its linked appointment is not COMPLETE, and then opens the payment form.
 * CreatePaymentForm opens both that form and the summary report.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Controller for Invoice list.
	/// </summary>
	public class InvoiceList : DynamicEntityList
	{

        /// <summary>
        /// Read when the instance is built; later changes to the setup option are not seen by this
        /// list.
        /// </summary>
        private bool useFieldPayments = SetupOptionLookup.GetSetupOptionValue("UseFieldPayments", false);
        private string PaymentButton = Localization.Get("payment");
		public InvoiceList()
		{
			// The button is always set here; Initialize clears it when field payments are off.
			ListButtons = new[] { PaymentButton };
		}


		public override void Initialize(string entityName)
		{
			if (!useFieldPayments)
			{
 				ListButtons = null;
			}
			// ListButtons is cleared before the base initialization runs, so the base sees no
			// buttons when payments are disabled.
			base.Initialize(entityName);
			
		}
		#region Methods

		int _templateRow;
		int _templateRowSelected;
		int _templateRowSelectedI;
		protected override void SetupTemplates(IFilterListView listView)
		{
			base.SetupTemplates(listView);
			_templateRow = ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0]);
			_templateRowSelected = ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1);
            _templateRowSelectedI = ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1, new[] { PaymentButton });
			// When b is false the plain row template is used. A selected row gets the button
			// template only if payments are on and the amount is non-zero, e.g. amount 25.00 gives
			// _templateRowSelectedI and 0 gives _templateRowSelected. A null "amount" converts to
			// 0 and so shows no button.
			listView.TemplateSelector = (s, o, b, l) =>
			{
				var d = (DynamicEntity)o;
				if (!b)
					return _templateRow;
				else if (useFieldPayments && d != null && Convert.ToDecimal(d["amount"]) != 0)
				{
                    ListButtons = new[] { PaymentButton };
					return _templateRowSelectedI;
				}
				else
				{
					ListButtons = null;
					return _templateRowSelected;
				}
			};
		}

		protected override void SetupCommand()
		{
			base.SetupCommand();
            // The report command exists only when payments are on and the list caption starts with
            // "Processed"; every other case sets Command to null.
            if (useFieldPayments)
                if (ListView.Caption != null && ListView.Caption.StartsWith("Processed"))
                    Command = CommandFactory.Create(this, Localization.Get("Cmd.Report"), Localization.Get("Cmd.PaymentSummary"), form => form.OnCommand());
                else
                    Command = null;
            else
                Command = null;
		}


		public override void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			base.OnFilterChanged(sender, args);
			// Repeats the SetupCommand caption rule on the form's primary command, because
			// changing the filter can change the caption.
			if (useFieldPayments && ListView.Caption != null && ListView.Caption.StartsWith("Processed"))
				ListView.Form.PrimaryCommand = CommandFactory.Create(this, Localization.Get("Cmd.Report"), Localization.Get("Cmd.PaymentSummary"), form => form.OnCommand());
			else
				ListView.Form.PrimaryCommand = null;
		}

		protected override void OnCommand()
		{
			// The summary has no payment and no invoice and opens on the current week.
			CreatePaymentForm(null, null, PaymentForm.PaymentFormMode.PaymentSummary,
                      PaymentForm.WeekType.CurrentWeek);
		}

		protected override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
		{
			// The invoice is reloaded by primary key rather than read from the row entity, and the
			// button name is compared with the literal "Payment".
			var invoise = DynamicEntity.LoadByPK<invoice>("invoice", entity.Id);
			if (invoise != null && buttonName == "Payment")
			{
				var appointment = invoise.appointmentid != null ? DynamicEntity.LoadByPK<appointment>("appointment", invoise.appointmentid.Id) : null;
				// An invoice with no appointment, or one whose appointment is missing, skips the
				// status check and goes straight to payment.
				if (appointment != null)
				{
					var status = appointmentstatus.GetAppointmentStatusIdByName("COMPLETE");
					if (appointment.appointmentstatusid.Id != status)
					{
						SayText(false, "Appointment must be complete before accepting payment.");
						return;
					}
				}

				// If the invoice already has a payment, that payment opens in detail mode;
				// otherwise the form opens with no payment.
				if (invoise.paymentid != null)
				{
                    var payment=DynamicEntity.LoadByPK<payment>("payment",invoise.paymentid.Id);
                    CreatePaymentForm(payment, invoise, PaymentForm.PaymentFormMode.PaymentDetail,
                        PaymentForm.WeekType.CurrentWeek);
				}
				else
				{
                    CreatePaymentForm(null, invoise, PaymentForm.PaymentFormMode.PaymentDetail,PaymentForm.WeekType.CurrentWeek);
				}
			}
        }

	    /// <summary>
	    /// Closes all open forms first, then builds the "payment" form and casts it to PaymentForm.
	    /// The mode, week, invoice and parent list must be set before ShowEditDialog so the form
	    /// opens with them in place.
	    /// </summary>
	    private void CreatePaymentForm(IReference payment, invoice invoice, PaymentForm.PaymentFormMode formMode,
            PaymentForm.WeekType weekMode)
	    {
	        FormManager.Instance.CloseAll(false);
	        var form = ControllerFactory.Instance.CreateEntityForm("payment", false);
	        FormManager.Instance.RegisterRunningEditor(form, null);
	        ((PaymentForm) form).FormMode = formMode;
            ((PaymentForm)form).WeekMode = weekMode;
            ((PaymentForm)form).InvoiceEntity = invoice;
            ((PaymentForm)form).ParentList = this;
            form.ShowEditDialog(payment, null, null);
	    }

	    #endregion
	}
}
