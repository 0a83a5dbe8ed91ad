/*
 * Gives a job change order typed access to its stored attributes and turns its coded values into
 * display text. Each property reads or writes one attribute by key in the DynamicEntity store, so
 * a property and the raw indexer see the same value. GetChangeOrdersForJob builds a fetch filtered
 * on gpjobnumber, and the repository returns the typed entities. ContractType reads through the
 * changeordertype property, while Posting_Status and Change_Order_Status read the raw attribute;
 * all three turn the code into a label with a switch.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	/// <summary>
	/// Job change order entity with display text derived from coded status and type fields.
	/// </summary>
	public class changeorder : DynamicEntity
	{
		/// <summary>
		/// Maps the type code to a label; null converts to 0 and, like any unlisted code, gives an
		/// empty string.
		/// </summary>
		public string ContractType
		{
			get
			{
				// Convert.ToInt16 on the boxed int throws OverflowException for codes outside the
				// Int16 range. Example: changeordertype 3 gives "Cost Plus Net", and 7 gives an
				// empty string.
				switch (Convert.ToInt16(changeordertype))
				{
					case 1:
						return "Fixed Amount";
					case 2:
						return "Cost Plus";
					case 3:
						return "Cost Plus Net";
					default:
						return String.Empty;
				}
			}
		}

		/// <summary>
		/// Reads the raw attribute; 0 and a null value both give "Unposted", and every code other
		/// than 0 or 1 counts as "Posted".
		/// </summary>
		public string Posting_Status
		{
			get
			{
				// The value comes from the indexer rather than the postingstatus property, and it
				// reads the same attribute. Example: 0 gives "Unposted", 1 gives "Unknown", and 2
				// or 9 give "Posted".
				switch (Convert.ToInt16(this["postingstatus"]))
				{
					case 0:
						return "Unposted";
					case 1:
						return "Unknown";
					default:
						return "Posted";
				}
			}
		}

		/// <summary>
		/// Codes 1 to 5 have labels; null, 0 and anything else give an empty string.
		/// </summary>
		public string Change_Order_Status
		{
			get
			{
				// The same Int16 conversion and overflow rule apply here. Example: a status of 2
				// gives "In-Process", and 6 gives an empty string.
				switch (Convert.ToInt16(this["changeorderstatus"]))
				{
					case 1:
						return "Confirmed";
					case 2:
						return "In-Process";
					case 3:
						return "Field";
					case 4:
						return "Pending";
					case 5:
						return "User Defined 5";
					default:
						return String.Empty;
				}
			}
		}

		/// <summary>
		/// All change orders for a GP job number, with every attribute; none gives an empty
		/// sequence.
		/// </summary>
		public static IEnumerable<changeorder> GetChangeOrdersForJob(string jobNumber)
		{
			Fetch fetch = new Fetch("changeorder");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("gpjobnumber", jobNumber);

			// The sequence from the repository goes back to the caller as it is, without being
			// copied into a list here.
			var changeorders = DynamicRepository.ExecuteFetch<changeorder>(fetch, false);
			return changeorders;
		}


		/// <summary>
		/// Passing "changeorder" to the base constructor ties the instance to that entity name. The
		/// attribute only hides this constructor from editor browsing.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public changeorder() : base("changeorder")
        {}
		
		public decimal? changeorderamount
		{
			// Every typed property follows this cast pattern. A stored null gives null for
			// nullable types, and a stored value of a different type throws InvalidCastException.
			get { return (System.Decimal?)this["changeorderamount"]; }
			set { this["changeorderamount"] = value; }
		}

		public string changeorderdescription
		{
			get { return (System.String)this["changeorderdescription"]; }
			set { this["changeorderdescription"] = value; }
		}

		public int? changeorderstatus
		{
			// Change_Order_Status reads this same "changeorderstatus" key, so setting this
			// property changes its label.
			get { return (System.Int32?)this["changeorderstatus"]; }
			set { this["changeorderstatus"] = value; }
		}

		public int? changeordertype
		{
			// ContractType reads this property, so a null here becomes 0 and gives an empty label.
			get { return (System.Int32?)this["changeordertype"]; }
			set { this["changeordertype"] = value; }
		}

		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference)this["createdby"]; }
			set { this["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (System.DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public string gpchangeordernumber
		{
			get { return (System.String)this["gpchangeordernumber"]; }
			set { this["gpchangeordernumber"] = value; }
		}

		public string gpjobnumber
		{
			get { return (System.String)this["gpjobnumber"]; }
			set { this["gpjobnumber"] = value; }
		}

		public string gptechnicianid
		{
			get { return (System.String)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		public Guid id
		{
			// The cast is to a non-nullable Guid, so reading id throws when the attribute is
			// unset.
			get { return (System.Guid)this["id"]; }
			set { this["id"] = value; }
		}

		/// <summary>
		/// Non-nullable cast: throws when the attribute is unset.
		/// </summary>
		public bool isprocessed
		{
			get { return (System.Boolean)this["isprocessed"]; }
			set { this["isprocessed"] = value; }
		}

		public MobileCrm.Data.IReference jobcostcodeid
		{
			get { return (MobileCrm.Data.IReference)this["jobcostcodeid"]; }
			set { this["jobcostcodeid"] = value; }
		}

		public MobileCrm.Data.IReference jobid
		{
			get { return (MobileCrm.Data.IReference)this["jobid"]; }
			set { this["jobid"] = value; }
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference)this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (System.DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string name
		{
			get { return (System.String)this["name"]; }
			set { this["name"] = value; }
		}

		public int? postingstatus
		{
			// Posting_Status reads the same "postingstatus" key, so a null set here shows as
			// "Unposted".
			get { return (System.Int32?)this["postingstatus"]; }
			set { this["postingstatus"] = value; }
		}

		public DateTime? transactiondate
		{
			get { return (System.DateTime?)this["transactiondate"]; }
			set { this["transactiondate"] = value; }
		}

		public string userdefine1
		{
			get { return (System.String)this["userdefine1"]; }
			set { this["userdefine1"] = value; }
		}

		public string userdefine2
		{
			get { return (System.String)this["userdefine2"]; }
			set { this["userdefine2"] = value; }
		}

		public string userdefine3
		{
			get { return (System.String)this["userdefine3"]; }
			set { this["userdefine3"] = value; }
		}

		public string userdefine4
		{
			get { return (System.String)this["userdefine4"]; }
			set { this["userdefine4"] = value; }
		}

		public DateTime? userdefinedate1
		{
			get { return (System.DateTime?)this["userdefinedate1"]; }
			set { this["userdefinedate1"] = value; }
		}

		public DateTime? userdefinedate2
		{
			get { return (System.DateTime?)this["userdefinedate2"]; }
			set { this["userdefinedate2"] = value; }
		}

		public DateTime? userdefinedate3
		{
			get { return (System.DateTime?)this["userdefinedate3"]; }
			set { this["userdefinedate3"] = value; }
		}

		public DateTime? userdefinedate4
		{
			get { return (System.DateTime?)this["userdefinedate4"]; }
			set { this["userdefinedate4"] = value; }
		}
    }
}
