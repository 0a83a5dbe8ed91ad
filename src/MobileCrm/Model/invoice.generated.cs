using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region invoice

	/// <summary>
	/// Invoice Entity
	/// Custom entity
	/// </summary>
	public class invoice : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The base constructor string "invoice" must match the stored entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public invoice() : base ("invoice")
		{
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// Nothing here ties amount to tax. Whether amount already includes tax is not shown, so do
		/// not add the two without checking how the total is set.
		/// </summary>
		public System.Nullable<System.Decimal> amount
		{
			get { return (System.Nullable<System.Decimal>)base["amount"]; }
			set 
			{
				base["amount"] = value;
			}
		}

		public MobileCrm.Data.IReference appointmentid
		{
			get { return (MobileCrm.Data.IReference)base["appointmentid"]; }
			set 
			{
				base["appointmentid"] = value;
			}
		}

		/// <summary>
		/// Unique identifier of the user who created the record.
		/// </summary>
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference)base["createdby"]; }
			set 
			{
				base["createdby"] = value;
			}
		}

		/// <summary>
		/// Date and time when the record was created. 
		/// </summary>
		public System.Nullable<System.DateTime> createdon
		{
			get { return (System.Nullable<System.DateTime>)base["createdon"]; }
			set 
			{
				base["createdon"] = value;   
			}
		}

		public System.String customername
		{
			get { return (System.String)base["customername"]; }
			set 
			{
				base["customername"] = value;
			}
		}

		public System.String email
		{
			get { return (System.String)base["email"]; }
			set 
			{
				base["email"] = value;
			}
		}

		/// <summary>
		/// GP INvoice Batch Number
		/// </summary>
		public System.String gpbatchnumber
		{
			get { return (System.String)base["gpbatchnumber"]; }
			set 
			{
				base["gpbatchnumber"] = value;
			}
		}

		/// <summary>
		/// GP Invoice Number
		/// </summary>
		public System.String gpinvoicenumber
		{
			get { return (System.String)base["gpinvoicenumber"]; }
			set 
			{
				base["gpinvoicenumber"] = value;
			}
		}

		/// <summary>
		/// GP Service Call Id
		/// </summary>
		public System.String gpservicecallid
		{
			get { return (System.String)base["gpservicecallid"]; }
			set 
			{
				base["gpservicecallid"] = value;
			}
		}

		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public System.Guid id
		{
			get { return (System.Guid)base["id"]; }
			set 
			{
				base["id"] = value;
			}
		}

		/// <summary>
		/// This and the other payment flags are non-nullable bools. Reading one throws if its field
		/// was never set.
		/// </summary>
		public System.Boolean ispaymentnotified
		{
			get { return (System.Boolean)base["ispaymentnotified"]; }
			set 
			{
				base["ispaymentnotified"] = value;
			}
		}

		public System.Boolean ispaymentprocessed
		{
			get { return (System.Boolean)base["ispaymentprocessed"]; }
			set 
			{
				base["ispaymentprocessed"] = value;
			}
		}

		public System.Boolean ispreview
		{
			get { return (System.Boolean)base["ispreview"]; }
			set 
			{
				base["ispreview"] = value;
			}
		}

		public System.String locationname
		{
			get { return (System.String)base["locationname"]; }
			set 
			{
				base["locationname"] = value;
			}
		}

		/// <summary>
		/// Unique identifier of the user who modified the record.
		/// </summary>
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference)base["modifiedby"]; }
			set 
			{
				base["modifiedby"] = value;
			}
		}

		/// <summary>
		/// Date and time when the record was modified. 
		/// </summary>
		public System.Nullable<System.DateTime> modifiedon
		{
			get { return (System.Nullable<System.DateTime>)base["modifiedon"]; }
			set 
			{
				base["modifiedon"] = value;   
			}
		}

		public System.String name
		{
			get { return (System.String)base["name"]; }
			set 
			{
				base["name"] = value;
			}
		}

		/// <summary>
		/// Owner Id
		/// </summary>
		public MobileCrm.Data.IReference ownerid
		{
			get { return (MobileCrm.Data.IReference)base["ownerid"]; }
			set 
			{
				base["ownerid"] = value;
			}
		}

		/// <summary>
		/// Payment GUID
		/// </summary>
		public MobileCrm.Data.IReference paymentid
		{
			get { return (MobileCrm.Data.IReference)base["paymentid"]; }
			set 
			{
				base["paymentid"] = value;
			}
		}

		/// <summary>
		/// Service Call GUID.
		/// </summary>
		public MobileCrm.Data.IReference servicecallid
		{
			get { return (MobileCrm.Data.IReference)base["servicecallid"]; }
			set 
			{
				base["servicecallid"] = value;
			}
		}

		/// <summary>
		/// Status Code
		/// </summary>
		public invoiceStatus StatusCode
		{
			// The field is unboxed as int and then converted to the enum. A null or non-int value
			// throws, and an int with no matching member still converts without error.
			get { return (invoiceStatus)(int)base["statuscode"]; }
			set 
			{
				// The enum value is stored as given. The getter can read it back because unboxing
				// a boxed enum as its underlying int is allowed.
				base["statuscode"] = value;
			}
		}

		/// <summary>
		/// Invoice Total Tax
		/// </summary>
		public System.Nullable<System.Decimal> tax
		{
			// This is nullable, so a missing tax reads as null, not 0. Treat null before adding it
			// to amount.
			get { return (System.Nullable<System.Decimal>)base["tax"]; }
			set 
			{
				base["tax"] = value;
			}
		}

		/// <summary>
		/// Nullable, so an invoice without a transaction date reads as null.
		/// </summary>
		public System.Nullable<System.DateTime> transactiondate
		{
			get { return (System.Nullable<System.DateTime>)base["transactiondate"]; }
			set 
			{
				base["transactiondate"] = value;   
			}
		}

		#endregion
	}

	#endregion

	#endregion

}
