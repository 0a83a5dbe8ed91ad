/*
 * Provides a payment entry and detail form for an invoice, plus a weekly payment summary shown in
 * an embedded web view. Initialize sets up the numeric fields and checkbox texts and creates the
 * summary helper. Load copies invoice data into the payment and switches between detail and
 * summary layouts. OnDetailViewItemChanged keeps the amount fields and the on-account balance in
 * step with the payment-method checkboxes, and TrySave checks those amounts before the base save.
 * OnFormClosing then links the invoice to the saved payment and requests a field invoice report.
 * The nested PaymentSummaryHtml answers the page's getPaymentData call with JSON built from
 * processed payments in the week chosen by WeekMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.Util;
using Renvaren.UI;
using SimpleJSON;

namespace MobileCrm.Controllers.DalveRo
{
    public class PaymentForm : DynamicEntityForm<payment>
    {
        /// <summary>
        /// Only PaymentSummary is tested in the code below; every other value takes the editable
        /// detail path in Load, CanEdit and OnFormClosing.
        /// </summary>
        public enum PaymentFormMode
        {
            PaymentNew = 0,
            PaymentDetail = 1,
            PaymentEdit = 2,
            PaymentSummary = 3
        }

        /// <summary>
        /// Chooses which date range GetPaymentSummaryData reports on; any value other than these
        /// two makes it throw an ArgumentException.
        /// </summary>
        public enum WeekType
        {
            CurrentWeek = 0,
            PreviousWeek = 1
        }

        /// <summary>
        /// Builds the summary JSON for the web view in tab 1 and hands it to the page through a
        /// JavaScript bridge callback. It reads the owning form's week mode and controllers, so it
        /// only works for the PaymentForm passed to its constructor.
        /// </summary>
        private class PaymentSummaryHtml
        {
            #region Fields
            /// <summary>
            /// Running totals per payment method; being a struct, adding it into another total
            /// copies the values, so Reset on the day total leaves the weekly total untouched.
            /// </summary>
            private struct MoneySummary
            {
                public decimal CashAmount;
                public decimal CheckAmount;
                public decimal CreditCardAmount;

                public void Reset()
                {
                    CashAmount = decimal.Zero;
                    CheckAmount = decimal.Zero;
                    CreditCardAmount = decimal.Zero;
                }

                /// <summary>
                /// Adds field by field, so folding each finished day into the weekly total keeps
                /// cash, check and card totals apart.
                /// </summary>
                public static MoneySummary operator +(MoneySummary ms1, MoneySummary ms2)
                {
                    return new MoneySummary
                    {
                        CashAmount = ms1.CashAmount + ms2.CashAmount,
                        CheckAmount = ms1.CheckAmount + ms2.CheckAmount,
                        CreditCardAmount = ms1.CreditCardAmount + ms2.CreditCardAmount
                    };
                }
            }
            #endregion

            /// <summary>
            /// The name the page's script calls to ask for the summary JSON.
            /// </summary>
            private const string GetPaymentDataMethod = "getPaymentData";

            private const string CurrentWeekType = "current_week";
            private const string PreviousWeekType = "previous_week";

            /// <summary>
            /// "payment" is used three ways below: as the entity name in the fetch, as the key of
            /// the JSON row array, and as the type value of a single-payment row.
            /// </summary>
            private const string JsonType = "type";
            private const string JsonPaymentType = "payment";
            private const string JsonSummaryType = "summary";
            private const string JsonCustomer = "customer";
            private const string JsonLocation = "location";
            private const string JsonCardOrCheck = "card_or_check";
            private const string JsonReportCreationDate = "report_creation_date";
            private const string JsonWeekEndingDate = "week_ending_date";
            private const string JsonTechnicianId = "technician_id";
            private const string JsonTechnicianName = "technician_name";

            /// <summary>
            /// Assigned in Initialize through SetupBridge; Show and Hide dereference it, so
            /// Initialize must run first, which Load does before calling either.
            /// </summary>
            private IWebDocumentView _paymentSummaryView;
            private readonly PaymentForm _instance;

            public PaymentSummaryHtml(PaymentForm instance)
            {
                _instance = instance;
            }

            public void Initialize()
            {
                // Tab index 1 means the form's second controller must be a web-document view
                // controller, or the cast in SetupBridge throws.
                var paymentSummaryWeekBridge = SetupBridge(1, ref _paymentSummaryView);
                paymentSummaryWeekBridge.RegisterCallback(GetPaymentDataMethod, OnGetPaymentSummaryData);
            }

            public void Hide()
            {
                _paymentSummaryView.IsVisible = false;
            }

            public void Show()
            {
                _paymentSummaryView.IsVisible = true;
            }

            /// <summary>
            /// Reads the form's week mode when the page asks, not when the bridge was set up, so a
            /// WeekMode change takes effect on the next request. Any exception, including an
            /// unknown week type, goes back to the page as its message through onError instead of
            /// propagating.
            /// </summary>
            private void OnGetPaymentSummaryData(string json, Action<string> onSuccess, Action<string> onError)
            {
                try
                {
                    var weekType = _instance._weekMode;
                    var paymentSummaryData = GetPaymentSummaryData(weekType);

                    onSuccess(paymentSummaryData);
                }
                catch (Exception e)
                {
                    onError(e.Message);
                }
            }

            #region Setup Methods

            /// <summary>
            /// Casts the controller at tabIndex, stores its view through the ref parameter so Show
            /// and Hide can reach it, and returns a new bridge on that view.
            /// </summary>
            private IJavascriptBridge SetupBridge(int tabIndex, ref IWebDocumentView paymentSummaryWeekView)
            {
                var paymentSummaryWeek = (ViewController<IWebDocumentView>)_instance.Controllers[tabIndex];
                paymentSummaryWeekView = paymentSummaryWeek.View;

                return paymentSummaryWeekView.CreateJavascriptBridge();
            }

            #endregion

            /// <summary>
            /// Emits one JSON row per payment and, after each run of payments with the same date,
            /// one day-total row. The rows share one index counter. For example, two Monday
            /// payments and one Tuesday payment become rows 0 and 1 for Monday, row 2 for the
            /// Monday total, row 3 for Tuesday and row 4 for the Tuesday total. Runs are taken from
            /// consecutive payments in the order the fetch returns them, because the list is not
            /// sorted here.
            /// </summary>
            private string GetPaymentSummaryData(WeekType weekType)
            {
                DateTime weekStartAt;
                DateTime weekEndAt;

                if (weekType == WeekType.CurrentWeek)
                {
                    weekStartAt = StartEndWeekDates.Instance.CurrentWeekStartDate;
                    weekEndAt = StartEndWeekDates.Instance.CurrentWeekEndDate;
                }
                else if (weekType == WeekType.PreviousWeek)
                {
                    weekStartAt = StartEndWeekDates.Instance.PreviousWeekStartDate;
                    weekEndAt = StartEndWeekDates.Instance.PreviousWeekEndDate;
                }
                else
                {
                    // Reached only for a WeekType value outside the two named ones; the callback
                    // reports it through onError.
                    throw new ArgumentException("There is no WeekType " + weekType);
                }

                // Only processed payments are fetched. The date range and amount checks below are
                // applied in memory after ToList, not in the query.
                var fetch = new Fetch(JsonPaymentType);
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("isprocessed", true);

                // Both week bounds are inclusive and compare date parts only. A payment whose
                // cash, check and card amounts sum to zero or less is dropped; Convert.ToDecimal
                // turns a null amount into 0, so cash 0, check null and card 0 is excluded.
                var payments = DynamicRepository.ExecuteFetch<payment>(fetch, false).ToList()
                    .Where(p => p.transactiondate.HasValue && p.transactiondate.Value.Date >= weekStartAt.Date && p.transactiondate.Value.Date <= weekEndAt.Date)
                    .Where(p => Convert.ToDecimal(p.cashamount) + Convert.ToDecimal(p.checkamount) + Convert.ToDecimal(p.creditcardamount) > 0).ToArray();

                JSONNode jsonNode = new JSONClass();
                var systemUser = SystemUserUtil.GetCurrentSystemUser();
                // The "d" format gives the short date pattern of the current culture.
                jsonNode[JsonReportCreationDate] = DateTime.Now.Date.ToString("d");
                jsonNode[JsonTechnicianId] = systemUser.gptechnicianid;
                jsonNode[JsonTechnicianName] = systemUser.name;
                // currentDate begins null, and GetValueOrDefault then yields DateTime.MinValue, so
                // the first payment starts a new day. HasValue is still false at that point, so no
                // empty day-total row is written before it.
                DateTime? currentDate = null;
                MoneySummary dayMoneySummary = new MoneySummary();
                MoneySummary totalMoneySummary = new MoneySummary();
                int index = 0;

                // With no payments the loop does not run, so only this message and the zero weekly
                // totals below are sent.
                if (payments.Length == 0)
                {
                    jsonNode["nopaymentinfo"] = "Payments not found.";
                }
                for (int i = 0; i < payments.Length; i++)
                {
                    // A change of date closes the previous day: its total row is written, it is
                    // added to the weekly total, and the day total is zeroed before the new date
                    // is taken.
                    if (currentDate.GetValueOrDefault().Date != payments[i].transactiondate.GetValueOrDefault().Date)
                    {
                        if (currentDate.HasValue)
                        {
                            SetJsonNodeDaySummaryData(ref jsonNode, currentDate, dayMoneySummary, index++);
                            totalMoneySummary += dayMoneySummary;
                            dayMoneySummary.Reset();
                        }

                        currentDate = payments[i].transactiondate;
                    }

                    SetJsonNodeForOneEntry(ref jsonNode, payments[i], index++);

                    dayMoneySummary.CashAmount += payments[i].cashamount.GetValueOrDefault();
                    dayMoneySummary.CheckAmount += payments[i].checkamount.GetValueOrDefault();
                    dayMoneySummary.CreditCardAmount += payments[i].creditcardamount.GetValueOrDefault();

                    // The last payment has no following date change to close its day, so its day
                    // total is written and added to the weekly total here.
                    if (i == payments.Length - 1)
                    {
                        totalMoneySummary += dayMoneySummary;

                        SetJsonNodeDaySummaryData(ref jsonNode, currentDate, dayMoneySummary, index++);
                    }
                }

                jsonNode["total_week_text"] = Localization.Get("payment.totalforthisweek");
                // The "N" format uses group separators and two decimals in the current culture,
                // for example 1234.5 becomes "1,234.50" under en-US.
                jsonNode["total_cash_amount"] = totalMoneySummary.CashAmount.ToString("N");
                jsonNode["total_check_amount"] = totalMoneySummary.CheckAmount.ToString("N");
                jsonNode["total_credit_card_amount"] = totalMoneySummary.CreditCardAmount.ToString("N");

                return jsonNode.ToString();
            }

            /// <summary>
            /// Writes a row of type summary. Its transactiondate field holds a label rather than a
            /// date: the localized total text, the weekday name and the short date.
            /// DayOfWeek.ToString("G") gives the enum name, for example "Monday", which is not
            /// localized.
            /// </summary>
            private void SetJsonNodeDaySummaryData(ref JSONNode jsonNode, DateTime? currentTransactionDate,
                MoneySummary daySummary, int index)
            {
                jsonNode[JsonPaymentType][index][JsonType] = JsonSummaryType;
                jsonNode[JsonPaymentType][index]["transactiondate"] = Localization.Get("payment.total") + " " + currentTransactionDate.GetValueOrDefault().DayOfWeek.ToString("G") + " " + currentTransactionDate.GetValueOrDefault().ToString("d");
                jsonNode[JsonPaymentType][index]["cashamount"] = daySummary.CashAmount.ToString("N");
                jsonNode[JsonPaymentType][index]["checkamount"] = daySummary.CheckAmount.ToString("N");
                jsonNode[JsonPaymentType][index]["creditcardamount"] = daySummary.CreditCardAmount.ToString("N");
            }

            /// <summary>
            /// Loads the payment's invoice to fill in the service call, customer and location. If
            /// no invoice is found, nothing is written at this index.
            /// </summary>
            private void SetJsonNodeForOneEntry(ref JSONNode jsonNode, payment payment, int index)
            {
                var fetch = new Fetch("invoice");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("id", payment.invoiceid.Id);
                var invoice = DynamicRepository.ExecuteFetch<invoice>(fetch, false).FirstOrDefault();
                if (invoice == null)
                    return;

                // Builds the card/check text. With both parts present they are joined with " / ",
                // for example "A" and "123" give "A / 123". With one part the result is that part
                // alone, and with neither it is empty.
                string cardOrCheck;
                string cardInfo = String.Empty;
                string checkInfo = String.Empty;
                if (payment.cardnameid != null)
                {
                    cardInfo = payment.cardnameid.ToString();
                }

                if (payment.checknumber != null)
                {
                    checkInfo = payment.checknumber;
                }

                if (cardInfo != String.Empty && checkInfo != String.Empty)
                {
                    cardOrCheck = cardInfo + " / " + checkInfo;
                }
                else
                {
                    cardOrCheck = cardInfo + checkInfo;
                }

                jsonNode[JsonPaymentType][index][JsonType] = JsonPaymentType;
                jsonNode[JsonPaymentType][index]["id"] = payment.id.ToString();
                // A missing invoice number is sent as an empty string rather than left unset.
                jsonNode[JsonPaymentType][index]["gpinvoicenumber"] = payment.gpinvoicenumber ?? "";
                jsonNode[JsonPaymentType][index]["servicecallid"] = invoice.gpservicecallid;
                jsonNode[JsonPaymentType][index][JsonCustomer] = invoice.customername;
                jsonNode[JsonPaymentType][index][JsonLocation] = invoice.locationname;
                jsonNode[JsonPaymentType][index][JsonCardOrCheck] = cardOrCheck;
                jsonNode[JsonPaymentType][index]["cashamount"] = payment.cashamount.GetValueOrDefault().ToString("N");
                jsonNode[JsonPaymentType][index]["checkamount"] = payment.checkamount.GetValueOrDefault().ToString("N");
                jsonNode[JsonPaymentType][index]["creditcardamount"] = payment.creditcardamount.GetValueOrDefault().ToString("N");
            }
        }

        #region Fields

        /// <summary>
        /// Reloaded after a payment has been saved and the form closes, so the invoice list
        /// reflects the change.
        /// </summary>
        public InvoiceList ParentList;

        /// <summary>
        /// Decides between the detail and summary layouts and is read in Load, CanEdit and
        /// OnFormClosing, so set it before the form loads.
        /// </summary>
        private PaymentFormMode _formMode;
        /// <summary>
        /// Read by the summary callback each time the page requests data.
        /// </summary>
        private WeekType _weekMode;
        /// <summary>
        /// Also the backing field of InvoiceEntity. Load replaces the instance the caller set with
        /// a fresh copy loaded by the same id.
        /// </summary>
        private invoice _invoiceEntity;
        private PaymentSummaryHtml _paymentSummaryHtml;
        /// <summary>
        /// Read from the setup option CurrencyDecimalPlaces, with 0 when the option is absent.
        /// </summary>
        private int _currencyDecimalPlaces;
        /// <summary>
        /// Read from the setup option UseEventBasedSync, with true when absent; when set, Save
        /// replaces its continuation.
        /// </summary>
        private bool _useEventBasedSync;
        /// <summary>
        /// Names of detail items, not entity attribute values; they are used to look up the
        /// checkbox and on-account fields.
        /// </summary>
        private const string CashName = "cash";
        private const string CheckName = "check";
        private const string CreditCardName = "creditcard";
        private const string CollectPayment = "collectpayment";
        private const string SubtotalName = "subtotal";
        private const string OnAccountName = "onaccount";

        #endregion


        public PaymentFormMode FormMode
        {
            get { return _formMode; }
            set { _formMode = value; }
        }

        public WeekType WeekMode
        {
            get { return _weekMode; }
            set { _weekMode = value; }
        }

        /// <summary>
        /// Returns and sets the same field as _invoiceEntity, so a caller's invoice is visible to
        /// Load under either name.
        /// </summary>
        public invoice InvoiceEntity
        {
            get { return _invoiceEntity; }
            set { _invoiceEntity = value; }
        }

        #region Override Methods

        /// <summary>
        /// base.Initialize runs first because the detail view and its items are looked up right
        /// after.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            _currencyDecimalPlaces = SetupOptionLookup.GetSetupOptionValue<int>("CurrencyDecimalPlaces", 0);

            _useEventBasedSync = SetupOptionLookup.GetSetupOptionValue<bool>("UseEventBasedSync", true);

            var cashNumericField = DetailViews[0]["cashamount"] as IDetailItemNumeric;
            if (cashNumericField != null)
            {
                cashNumericField.DecimalPlaces = _currencyDecimalPlaces;
                // Makes the allowed range symmetric around zero, for example Maximum 1000 gives
                // Minimum -1000. GetSafeNumericValue treats a value equal to this Minimum as zero.
                cashNumericField.Minimum = cashNumericField.Maximum * -1;
            }

            var checkNumericField = DetailViews[0]["checkamount"] as IDetailItemNumeric;
            if (checkNumericField != null)
            {
                checkNumericField.DecimalPlaces = _currencyDecimalPlaces;
                checkNumericField.Minimum = checkNumericField.Maximum * -1;
            }

            var creditCardNumericField = DetailViews[0]["creditcardamount"] as IDetailItemNumeric;
            if (creditCardNumericField != null)
            {
                creditCardNumericField.DecimalPlaces = _currencyDecimalPlaces;
                creditCardNumericField.Minimum = creditCardNumericField.Maximum * -1;
            }

            // All amount and method fields start out required; OnDetailViewItemChanged later adds
            // or removes that requirement as each method is ticked or cleared.
            DetailViews[0]["cashamount"].MakeFieldRequired();
            DetailViews[0]["checkamount"].MakeFieldRequired();
            DetailViews[0]["checknumber"].MakeFieldRequired();
            DetailViews[0]["creditcardamount"].MakeFieldRequired();
            DetailViews[0]["cardnameid"].MakeFieldRequired();

            // Checkbox texts come from the payment localization section, with keys ending in .1
            // for checked and .0 for unchecked.
            var cashCheckBox = DetailViews[0][CashName] as IDetailItemCheckBox;
            if (cashCheckBox != null)
            {
                cashCheckBox.TextChecked = Localization.Get("payment", "cash.1");
                cashCheckBox.TextUnchecked = Localization.Get("payment", "cash.0");
            }

            var checkCheckBox = DetailViews[0][CheckName] as IDetailItemCheckBox;
            if (checkCheckBox != null)
            {
                checkCheckBox.TextChecked = Localization.Get("payment", "check.1");
                checkCheckBox.TextUnchecked = Localization.Get("payment", "check.0");
            }

            var creditCardCheckBox = DetailViews[0][CreditCardName] as IDetailItemCheckBox;
            if (creditCardCheckBox != null)
            {
                creditCardCheckBox.TextUnchecked = Localization.Get("payment", "creditcard.0");
                creditCardCheckBox.TextChecked = Localization.Get("payment", "creditcard.1");
            }

            var collectPaymentCheckBox = DetailViews[0][CollectPayment] as IDetailItemCheckBox;
            if (collectPaymentCheckBox != null)
            {
                collectPaymentCheckBox.TextChecked = Localization.Get("payment", "collectpayment.1");
                collectPaymentCheckBox.TextUnchecked = Localization.Get("payment", "collectpayment.0");
                // Collect payment starts out ticked; Load ticks it again for a new payment.
                collectPaymentCheckBox.Value = true;
            }

            var transactionDate = DetailViews[0]["transactiondate"] as IDetailItemDateTime;
            if (transactionDate != null)
            {
                // Only the date part is edited; the summary also compares payments by date alone.
                transactionDate.Parts = ItemDateTimeParts.DatePart;
            }

            // Only created here; its bridge is registered in Load, after the controllers exist.
            _paymentSummaryHtml = new PaymentSummaryHtml(this);
        }
        
        protected override void Load(Dictionary<string, object> options)
        {
            // Summary mode has no invoice, so the invoice lookup and the copied display fields are
            // skipped.
            if (_formMode != PaymentFormMode.PaymentSummary)
            {
                _invoiceEntity = InvoiceEntity != null ? DynamicEntity.LoadByPK<invoice>("invoice", InvoiceEntity.Id) : null;
                if (_invoiceEntity != null)
                {
                    // For a new, unprocessed payment the invoice is marked as payment-notified and
                    // saved at once, before the payment itself is saved, and the payment takes its
                    // service call, appointment and invoice number.
                    if (Entity.IsNew && !Entity.isprocessed)
                    {
                        _invoiceEntity.ispaymentnotified = true;
                        _invoiceEntity.Save();
                        Entity.servicecallid = _invoiceEntity.servicecallid;
                        Entity.appointmentid = _invoiceEntity.appointmentid;
                        Entity.gpinvoicenumber = _invoiceEntity.gpinvoicenumber;
                    }

                    Entity.gpinvoicenumber = _invoiceEntity.gpinvoicenumber;
                    Entity.gpservicecallid = _invoiceEntity.gpservicecallid;
                    Entity.customername = _invoiceEntity.customername;
                    Entity.locationname = _invoiceEntity.locationname;
                    // Display values are formatted with "C" in the current culture; for example
                    // amount 110 and tax 10 give a subtotal of "$100.00" under en-US.
                    Entity.subtotal = string.Format("{0:C}", _invoiceEntity.amount - _invoiceEntity.tax);
                    Entity.tax = string.Format("{0:C}", _invoiceEntity.tax);
                    Entity.amount = string.Format("{0:C}", _invoiceEntity.amount);
                }
            }

            // Method checkboxes are derived from the stored amounts; a null amount compares false,
            // so its checkbox starts unticked.
            Entity.cash = Entity.cashamount > 0;
            Entity.check = Entity.checkamount > 0;
            Entity.creditcard = Entity.creditcardamount > 0;

            if (Entity.IsNew)
            {
                Entity.collectpayment = true;
            }

            // A payment without a date defaults to now, which the date-only picker shows as today.
            if (!Entity.transactiondate.HasValue)
            {
                Entity.transactiondate = DateTime.Now;
            }

            // The bridge is registered before base.Load so the page's data callback exists once
            // the view is shown.
            _paymentSummaryHtml.Initialize();

            base.Load(options);

            // Invoice-derived fields and the on-account balance are always read-only. The method
            // and amount fields stay editable only while the payment is unprocessed.
            DetailViews[0]["gpinvoicenumber"].IsEnabled = false;
            DetailViews[0]["gpservicecallid"].IsEnabled = false;
            DetailViews[0]["customername"].IsEnabled = false;
            DetailViews[0]["locationname"].IsEnabled = false;
            DetailViews[0][SubtotalName].IsEnabled = false;
            DetailViews[0]["tax"].IsEnabled = false;
            DetailViews[0]["amount"].IsEnabled = false;
            DetailViews[0][OnAccountName].IsEnabled = false;
            DetailViews[0][CashName].IsEnabled = !Entity.isprocessed;
            DetailViews[0][CheckName].IsEnabled = !Entity.isprocessed;
            DetailViews[0][CreditCardName].IsEnabled = !Entity.isprocessed;
            DetailViews[0][CollectPayment].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["transactiondate"].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["cashamount"].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["checkamount"].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["checknumber"].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["creditcardamount"].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["cardnameid"].IsEnabled = !Entity.isprocessed;
            DetailViews[0]["authorizationcode"].IsEnabled = !Entity.isprocessed;

            // Summary mode hides the detail view, removes the Save command and shows the web page;
            // otherwise the reverse happens and Save calls ExecuteSaveCommand.
            if (_formMode == PaymentFormMode.PaymentSummary)
            {
                Form.Caption = Localization.Get("payment", "summary");
                Form.SecondaryCommand = null;
                DetailViews[0].IsVisible = false;
                _paymentSummaryHtml.Show();
            }
            else
            {
                Form.Caption = Localization.Get("payment", "detail");
                Form.SecondaryCommand = CommandFactory.Create(this, "Save", Localization.Get("Cmd.Save"), form => form.ExecuteSaveCommand());
                DetailViews[0].IsVisible = true;
                _paymentSummaryHtml.Hide();
            }
        }

        /// <summary>
        /// Reacts to a detail item changing. It toggles the visibility and requirement of the
        /// matching amount fields, pre-fills a newly ticked method with the unpaid balance,
        /// recomputes the on-account text and marks the form dirty.
        /// </summary>
        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            // A null value returns before the on-account text is recomputed and before the form is
            // marked dirty.
            if (item.Value == null)
            {
                return;
            }

            switch (item.Name)
            {
                case CashName:
                    DetailViews[0]["cashamount"].IsVisible = (bool)item.Value;
                    if ((bool)item.Value)
                    {
                        DetailViews[0]["cashamount"].MakeFieldRequired();

                        decimal cashAmount = GetSafeNumericValue(DetailViews[0]["cashamount"].Value, "cashamount");
                        decimal checkAmount = GetSafeNumericValue(DetailViews[0]["checkamount"].Value, "checkamount");
                        decimal creditCardAmount = GetSafeNumericValue(DetailViews[0]["creditcardamount"].Value, "creditcardamount");
                        decimal invoiceAmount = _invoiceEntity != null ? Convert.ToDecimal(_invoiceEntity.amount ?? 0) : 0;
                        // An empty or non-positive cash amount is pre-filled with what the other
                        // methods leave unpaid. For example, invoice 100, check 30 and card 0 give
                        // cash 70. If the other methods already exceed the invoice the result is
                        // negative, and TrySave rejects it.
                        if (cashAmount <= 0)
                            DetailViews[0]["cashamount"].Value = invoiceAmount - checkAmount - creditCardAmount;
                        DetailViews[0]["cashamount"].Validate = true;
                        if ((decimal)DetailViews[0]["cashamount"].Value > 0)
                            DetailViews[0]["cashamount"].ErrorMessage = null;

                        // Ticking any payment method also ticks collect payment.
                        DetailViews[0][CollectPayment].Value = true;

                    }
                    else
                    {
                        // Unticking clears the amount and drops the requirement, so a hidden field
                        // cannot block a save.
                        DetailViews[0]["cashamount"].MakeFieldNotRequired();

                        DetailViews[0]["cashamount"].Value = null;
                    }
                    break;
                case CheckName:

                    DetailViews[0]["checkamount"].IsVisible = (bool)item.Value;
                    DetailViews[0]["checknumber"].IsVisible = (bool)item.Value;
                    if ((bool)item.Value)
                    {
                        DetailViews[0]["checkamount"].MakeFieldRequired();
                        DetailViews[0]["checknumber"].MakeFieldRequired();

                        decimal cashAmount = GetSafeNumericValue(DetailViews[0]["cashamount"].Value, "cashamount");
                        decimal checkAmount = GetSafeNumericValue(DetailViews[0]["checkamount"].Value, "checkamount");
                        decimal creditCardAmount = GetSafeNumericValue(DetailViews[0]["creditcardamount"].Value, "creditcardamount");
                        decimal invoiceAmount = _invoiceEntity != null ? Convert.ToDecimal(_invoiceEntity.amount ?? 0) : 0;
                        // Same pre-fill rule as cash: invoice minus cash minus card when the check
                        // amount is empty or not positive.
                        if (checkAmount <= 0)
                            DetailViews[0]["checkamount"].Value = invoiceAmount - cashAmount - creditCardAmount;
                        DetailViews[0]["checkamount"].Validate = true;

                        if ((decimal)DetailViews[0]["checkamount"].Value > 0)
                            DetailViews[0]["checkamount"].ErrorMessage = null;
                        // The check number's error is cleared only once a number is present; it
                        // stays required while check is ticked.
                        if (DetailViews[0]["checknumber"].Value != null)
                            DetailViews[0]["checknumber"].ErrorMessage = null;

                        DetailViews[0][CollectPayment].Value = true;
                    }
                    else
                    {
                        DetailViews[0]["checkamount"].MakeFieldNotRequired();
                        DetailViews[0]["checknumber"].MakeFieldNotRequired();

                        DetailViews[0]["checkamount"].Value = null;
                        DetailViews[0]["checknumber"].Value = null;
                    }
                    break;
                case CreditCardName:

                    DetailViews[0]["creditcardamount"].IsVisible = (bool)item.Value;
                    DetailViews[0]["cardnameid"].IsVisible = (bool)item.Value;
                    DetailViews[0]["authorizationcode"].IsVisible = (bool)item.Value;
                    if ((bool)item.Value)
                    {
                        DetailViews[0]["creditcardamount"].MakeFieldRequired();
                        DetailViews[0]["cardnameid"].MakeFieldRequired();

                        decimal cashAmount = GetSafeNumericValue(DetailViews[0]["cashamount"].Value, "cashamount");
                        decimal checkAmount = GetSafeNumericValue(DetailViews[0]["checkamount"].Value, "checkamount");
                        decimal creditCardAmount = GetSafeNumericValue(DetailViews[0]["creditcardamount"].Value, "creditcardamount");
                        decimal invoiceAmount = _invoiceEntity != null ? Convert.ToDecimal(_invoiceEntity.amount ?? 0) : 0;
                        // Same pre-fill rule: invoice minus cash minus check when the card amount
                        // is empty or not positive.
                        if (creditCardAmount <= 0)
                            DetailViews[0]["creditcardamount"].Value = invoiceAmount - cashAmount - checkAmount;
                        DetailViews[0]["creditcardamount"].Validate = true;
                        if ((decimal)DetailViews[0]["creditcardamount"].Value > 0)
                            DetailViews[0]["creditcardamount"].ErrorMessage = null;
                        if (DetailViews[0]["cardnameid"].Value != null)
                            DetailViews[0]["cardnameid"].ErrorMessage = null;

                        DetailViews[0][CollectPayment].Value = true;
                    }
                    else
                    {
                        DetailViews[0]["creditcardamount"].MakeFieldNotRequired();
                        DetailViews[0]["cardnameid"].MakeFieldNotRequired();

                        DetailViews[0]["creditcardamount"].Value = null;
                        DetailViews[0]["cardnameid"].Value = null;
                        // The authorization code is cleared along with the card fields, although
                        // it is never made required.
                        DetailViews[0]["authorizationcode"].Value = null;
                    }
                    break;
                case CollectPayment:
                    // Unticking collect payment unticks each method that is ticked; the checks
                    // avoid assigning false to a box that is already false.
                    if ((bool)item.Value == false)
                    {
                        if ((bool)DetailViews[0][CashName].Value)
                            DetailViews[0][CashName].Value = false;
                        if ((bool)DetailViews[0][CheckName].Value)
                            DetailViews[0][CheckName].Value = false;
                        if ((bool)DetailViews[0][CreditCardName].Value)
                            DetailViews[0][CreditCardName].Value = false;
                    }
                    break;
            }

            // The on-account text is the invoice amount minus each payment amount, each rounded to
            // two places. For example, 100 - 70 - 30 - 0 gives "$0.00" under en-US. It is
            // recomputed after every non-null change.
            if (_invoiceEntity != null)
            {
                decimal cashAmount = GetSafeNumericValue(DetailViews[0]["cashamount"].Value, "cashamount");
                decimal checkAmount = GetSafeNumericValue(DetailViews[0]["checkamount"].Value, "checkamount");
                decimal creditCardAmount = GetSafeNumericValue(DetailViews[0]["creditcardamount"].Value, "creditcardamount");
                decimal invoiceAmount = Convert.ToDecimal(_invoiceEntity.amount ?? 0);
                DetailViews[0][OnAccountName].Value = string.Format("{0:C}", Math.Round(invoiceAmount, 2) - Math.Round(cashAmount, 2) - Math.Round(checkAmount, 2) - Math.Round(creditCardAmount, 2));
            }

            // Only changes made after loading, in an editable mode, mark the form dirty, so the
            // values set during Load do not.
            if (IsLoaded && CanEdit())
                IsDirty = true;
        }

        /// <summary>
        /// Converts a field value to decimal, with null giving 0. A value equal to the field's
        /// Minimum is also returned as 0. label must name a numeric item, or the cast throws.
        /// </summary>
        private decimal GetSafeNumericValue(object value, string label)
        {
            decimal result = Convert.ToDecimal(value ?? 0);
            if (result == ((IDetailItemNumeric)DetailViews[0][label]).Minimum)
                result = 0;

            return result;
        }

        protected override void OnFormClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Closing is cancelled while a background sync blocks saving, and the linking and
            // report steps below are then skipped.
            if (!CheckBackgroundSync("CantSaveWhileSync"))
            {
                args.Cancel = true;
            }

            base.OnFormClosing(sender, args);

            // The post-save steps run only for an unprocessed payment in an editable mode, and
            // only if the payment now exists in the store, meaning the user saved rather than
            // discarded it.
            if (!args.Cancel && !Entity.isprocessed && FormMode != PaymentFormMode.PaymentSummary)
            {
                // The payment was saved in the DB.
                if (DynamicEntity.LoadByPK<payment>("payment", Entity.Id) != null)
                {
                    // Links the invoice back to this payment and saves the invoice only when the
                    // link differs.
                    if (InvoiceEntity != null && InvoiceEntity.paymentid != Entity)
                    {
                        InvoiceEntity.paymentid = Entity;
                        InvoiceEntity.Save();
                    }

                    if (Entity != null && !Entity.isprocessed)
                    {
                        // A report is requested when payment collection is off, or when the
                        // on-account text differs from the invoice amount text, meaning something
                        // was paid. Both are "C"-formatted strings compared ordinally, so 100 owed
                        // with nothing paid gives equal texts and no report.
                        if (!Entity.collectpayment || string.CompareOrdinal(Entity.onaccount, Entity.amount) != 0)
                        {
                            // An existing field invoice report for the appointment is reset to
                            // REQUESTED. A new one is created only when the invoice carries both
                            // an appointment and a service call.
                            var existingReport = Entity.appointmentid != null ? report.GetFieldInvoiceReport(Entity.appointmentid.Id) : null;
                            if (existingReport != null)
                            {
                                existingReport.status = "REQUESTED";
                                existingReport.ispreview = false;
                                existingReport.errormessage = String.Empty;
                                existingReport.Save();
                            }
                            else
                            {
                                if (_invoiceEntity != null)
                                {
                                    if (_invoiceEntity.appointmentid != null && _invoiceEntity.servicecallid != null)
                                    {
                                        var appointmentReference = new Reference(_invoiceEntity.appointmentid.Id, "appointment", "appointment");
                                        var serviceCall = new Reference(_invoiceEntity.servicecallid.Id, "servicecall", "servicecall");
                                        var reportEntity = CreateReport(appointmentReference, serviceCall, "Field Invoice Report", _invoiceEntity.gpservicecallid, _invoiceEntity.email);

                                        // The new report is offered for e-mailing with an empty
                                        // list of other reports; the callback does nothing with
                                        // the chosen address.
                                        ReportUtil.PromptEmailForAppointmentCompletion(reportEntity, new List<report>(), requestedEmail => { });
                                    }
                                }
                            }
                        }
                    }

                    if (ParentList != null)
                    {
                        ParentList.Reload();
                    }
                }
            }
        }

        /// <summary>
        /// Saves a new report in REQUESTED state that points at the given entity, then saves a
        /// read-only document note attached to that report. For example, name "Field Invoice
        /// Report" and service call "X" give the note text "Field Invoice Report for Service Call:
        /// X". Both records are saved immediately.
        /// </summary>
        private report CreateReport(IReference appointmentId, IReference entity, string name, string gpServiceCallId, string emails)
        {
            report result = DynamicEntity.CreateNew<report>();

            result.id = Guid.NewGuid();
            result.name = name;
            result.appointmentid = appointmentId;
            result.email = emails;
            result.objectid = new Reference(entity.Id, entity.EntityName, entity.EntityName);
            result.ispreview = false;
            result.status = "REQUESTED";
            result.ispreview = false;
            result.errormessage = String.Empty;
            result.Save();

            var document = DynamicEntity.CreateNew<annotation>();
            document.id = Guid.NewGuid();
            document.isdocument = true;
            document.name = name;
            document.notetext = String.Format("{0} for Service Call: {1}", name, gpServiceCallId);
            document.objectid = new Reference(result.Id, result.EntityName, result.EntityName);
            document.isreadonly = true;
            document.Save();

            return result;
        }

        protected override void ExecuteSaveCommand()
        {
            // A new payment goes through TrySave with a continuation that clears the dirty flag,
            // raises the state-changed event and closes the form. An existing one uses
            // SaveAndClose.
            if (EntityInstance.IsNew)
            {
                TrySave(true, () =>
                {
                    IsDirty = false;
                    OnEntityStateChanged();
                    Form.Close();
                });
            }
            else
            {
                SaveAndClose(NeedSave(true));
            }
        }

        /// <summary>
        /// Summary mode is read-only, and as a side effect the form is set to dispose on close.
        /// </summary>
        protected override bool CanEdit()
        {
            if (_formMode == PaymentFormMode.PaymentSummary)
            {
                DisposeOnClose = true;
            }

            return FormMode != PaymentFormMode.PaymentSummary;
        }

        /// <summary>
        /// Blocks a save when a ticked method has a zero or negative amount, when the payments
        /// exceed the invoice, or when collect payment is on but nothing was paid. Unticked methods
        /// have their fields cleared first, so they count as zero.
        /// </summary>
        protected override void TrySave(bool willClose, Action continueWith)
        {
            if ((bool)DetailViews[0][CashName].Value)
            {
                if ((decimal)DetailViews[0]["cashamount"].Value <= 0)
                {
                    Form.MessageBox(null, String.Format(Localization.Get("payment", "cashamounterror"), 0), String.Empty, Localization.Get("Cmd.Ok"));
                    return;
                }
            }
            else
            {
                DetailViews[0]["cashamount"].Value = null;
            }


            if ((bool)DetailViews[0][CheckName].Value)
            {
                if ((decimal)DetailViews[0]["checkamount"].Value <= 0)
                {
                    Form.MessageBox(null, String.Format(Localization.Get("payment", "checkamounterror"), 0), String.Empty, Localization.Get("Cmd.Ok"));
                    return;
                }
            }
            else
            {
                DetailViews[0]["checkamount"].Value = null;
                DetailViews[0]["checknumber"].Value = null;
            }


            if ((bool)DetailViews[0][CreditCardName].Value)
            {
                if ((decimal)DetailViews[0]["creditcardamount"].Value <= 0)
                {
                    Form.MessageBox(null, String.Format(Localization.Get("payment", "creditcardamounterror"), 0), String.Empty, Localization.Get("Cmd.Ok"));
                    return;
                }
            }
            else
            {
                DetailViews[0]["creditcardamount"].Value = null;
                DetailViews[0]["cardnameid"].Value = null;
                DetailViews[0]["authorizationcode"].Value = null;
            }

            // Unlike the change handler, this reads _invoiceEntity.amount without a null check, so
            // a save needs an invoice loaded by Load.
            decimal cashAmount = GetSafeNumericValue(DetailViews[0]["cashamount"].Value, "cashamount");
            decimal checkAmount = GetSafeNumericValue(DetailViews[0]["checkamount"].Value, "checkamount");
            decimal creditCardAmount = GetSafeNumericValue(DetailViews[0]["creditcardamount"].Value, "creditcardamount");
            decimal invoiceAmount = Convert.ToDecimal(_invoiceEntity.amount ?? 0);
            decimal onAccountAmount = Math.Round(invoiceAmount, 2) - Math.Round(cashAmount, 2) - Math.Round(checkAmount, 2) - Math.Round(creditCardAmount, 2);

            // A negative balance means overpayment; for example, invoice 100 and cash 120 give
            // -20, and the save is refused.
            if (onAccountAmount < 0)
            {
                Form.MessageBox(null, String.Format(Localization.Get("payment", "onaccountamounterror"), 0), String.Empty, Localization.Get("Cmd.Ok"));
                return;
            }
            // The balance is compared with the unrounded invoice amount. With collect payment
            // ticked and no amounts entered, 100 equals 100 and the save is refused.
            if (onAccountAmount == invoiceAmount && (bool)DetailViews[0][CollectPayment].Value)
            {
                Form.MessageBox(null, String.Format(Localization.Get("payment", "nopaymenterror"), 0), true, String.Empty, Localization.Get("Cmd.Ok"));
                return;
            }

            // The invoice link is set only if the payment has none yet, just before the base save.
            if (InvoiceEntity != null && Entity.invoiceid == null)
            {
                Entity.invoiceid = InvoiceEntity;
            }

            base.TrySave(willClose, continueWith);
        }

        #endregion

        /// <summary>
        /// With event-based sync on, the continuation passed in is replaced, not wrapped. After the
        /// base save it runs ExecuteSaveCommand and then starts a home-form synchronization; the
        /// original continuation is not called.
        /// </summary>
        protected override void Save(Action continueWith)
        {
            if(_useEventBasedSync)
            {
                continueWith = delegate
                {
                    ExecuteSaveCommand();
                    HomeForm.Instance.Synchronize();
                };
            }
                
            base.Save(continueWith);
        }
    }
}
