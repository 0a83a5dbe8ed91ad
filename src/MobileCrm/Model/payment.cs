/*
 * Holds a payment record for the mobile client. Most properties read and write named values
 * through the DynamicEntity indexer under the entity name "payment". A handful of flags and
 * display strings live only in private fields of the object. The cash, check and creditcard flags
 * feed the computed collectpayment value, and the string fields subtotal, tax and amount sit
 * beside the decimal amounts stored on the entity. Nothing here queries or saves; loading and
 * persisting are left to the base type and the repository.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq.Expressions;

namespace MobileCrm.Model
{
    public class payment : DynamicEntity
    {
        /// <summary>
        /// Kept in a private field rather than among the entity's indexed values, so these
        /// accessors never go through base[...]. The same holds for every field-backed property
        /// down to amount.
        /// </summary>
        private bool _cash;
        public bool cash
        {
            set { _cash = value; }
            get { return _cash; }
        }

        private bool _check;
        public bool check
        {
            set { _check = value; }
            get { return _check; }
        }

        private bool _creditcard;
        public bool creditcard
        {
            set { _creditcard = value; }
            get { return _creditcard; }
        }

        /// <summary>
        /// Reads as true when it was set to true or when any of the cash, check or creditcard flags
        /// is true. For example, cash = true with this field left false still yields true, and
        /// setting it to false cannot turn it off while one of those flags is set.
        /// </summary>
        private bool _collectpayment;
        public bool collectpayment
        {
            set { _collectpayment = value; }
            get { return _collectpayment || cash || check || creditcard; }
        }

        private string _onaccount;
        public string onaccount
        {
            set { _onaccount = value; }
            get { return _onaccount; }
        }

        private string _gpservicecallid;
        public string gpservicecallid
        {
            get { return _gpservicecallid; }
            set { _gpservicecallid = value; }
        }

        private string _customername;
        public string customername
        {
            get { return _customername; }
            set { _customername = value; }
        }

        private string _locationname;
        public string locationname
        {
            get { return _locationname; }
            set { _locationname = value; }
        }

        /// <summary>
        /// Subtotal, tax and amount are held as strings, separate from the decimal? cashamount,
        /// checkamount and creditcardamount values kept on the entity; nothing in this class
        /// converts between them.
        /// </summary>
        private string _subtotal;
        public string subtotal
        {
            get { return _subtotal; }
            set { _subtotal = value; }
        }

        private string _tax;
        public string tax
        {
            get { return _tax; }
            set { _tax = value; }
        }

        private string _amount;
        public string amount
        {
            get { return _amount; }
            set { _amount = value; }
        }

        /// <summary>
        /// Hidden from editor listings; passes "payment" to the base so the indexer works against
        /// that entity's values.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public payment() : base("payment")
        {
        }

        public IReference appointmentid
        {
            get { return (IReference)base["appointmentid"]; }
            set { base["appointmentid"] = value; }
        }

        public string authorizationcode
        {
            get { return (string)base["authorizationcode"]; }
            set { base["authorizationcode"] = value; }
        }

        public IReference cardnameid
        {
            get { return (IReference)base["cardnameid"]; }
            set { base["cardnameid"] = value; }
        }

        public decimal? cashamount
        {
            get { return (decimal?)base["cashamount"]; }
            set { base["cashamount"] = value; }
        }

        public decimal? checkamount
        {
            get { return (decimal?)base["checkamount"]; }
            set { base["checkamount"] = value; }
        }

        public string checknumber
        {
            get { return (string)base["checknumber"]; }
            set { base["checknumber"] = value; }
        }

        public IReference createdby
        {
            get { return (IReference)base["createdby"]; }
            set { base["createdby"] = value; }
        }

        public DateTime? createdon
        {
            get { return (DateTime?)base["createdon"]; }
            set { base["createdon"] = value; }
        }

        public decimal? creditcardamount
        {
            get { return (decimal?)base["creditcardamount"]; }
            set { base["creditcardamount"] = value; }
        }

        public IReference employeeid
        {
            get { return (IReference)base["employeeid"]; }
            set { base["employeeid"] = value; }
        }

        public string gpinvoicenumber
        {
            get { return (string)base["gpinvoicenumber"]; }
            set { base["gpinvoicenumber"] = value; }
        }

        public Guid id
        {
            get { return (Guid)base["id"]; }
            set { base["id"] = value; }
        }

        public IReference invoiceid
        {
            get { return (IReference)base["invoiceid"]; }
            set { base["invoiceid"] = value; }
        }

        /// <summary>
        /// Unboxed to a non-nullable bool, so a value must be present under "isprocessed" before
        /// this getter is read.
        /// </summary>
        public bool isprocessed
        {
            get { return (bool)base["isprocessed"]; }
            set { base["isprocessed"] = value; }
        }

        public IReference modifiedby
        {
            get { return (IReference)base["modifiedby"]; }
            set { base["modifiedby"] = value; }
        }

        public DateTime? modifiedon
        {
            get { return (DateTime?)base["modifiedon"]; }
            set { base["modifiedon"] = value; }
        }

        public string name
        {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }

        public IReference servicecallid
        {
            get { return (IReference)base["servicecallid"]; }
            set { base["servicecallid"] = value; }
        }

        public DateTime? transactiondate
        {
            get { return (DateTime?)base["transactiondate"]; }
            set { base["transactiondate"] = value; }
        }
    }
}
