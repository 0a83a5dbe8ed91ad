using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="roleprivileges"/>.
	/// </summary>
	public class roleprivileges : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public roleprivileges() : base("roleprivileges") {}
			
		
		/// <summary>
		/// Access Right.
		/// </summary>
		public int? accessright
		{
			get { return (int?)this["accessright"];}
			// Raw int value; any integer is accepted and no flag values are checked.
			set { this["accessright"] = value;}
		}
		
		/// <summary>
		/// Shows who created the record.
		/// </summary>
		public IReference createdby
		{
			get { return (IReference)this["createdby"];}
			set { this["createdby"] = value;}
		}
		
		/// <summary>
		/// Shows the date and time when the record was created. The date and time are displayed in the time zone selected in Microsoft Dynamics 365 options.
		/// </summary>
		public System.DateTime? createdon
		{
			get { return (System.DateTime?)this["createdon"];}
			set { this["createdon"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// The Guid cast fails on a null id.
			set { this["id"] = value;}
		}
		
		/// <summary>
		/// Shows who last updated the record.
		/// </summary>
		public IReference modifiedby
		{
			get { return (IReference)this["modifiedby"];}
			set { this["modifiedby"] = value;}
		}
		
		/// <summary>
		/// Shows the date and time when the record was modified. The date and time are displayed in the time zone selected in Microsoft Dynamics 365 options.
		/// </summary>
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?)this["modifiedon"];}
			set { this["modifiedon"] = value;}
		}
		
		/// <summary>
		/// Name.
		/// </summary>
		public string name
		{
			get { return (string)this["name"];}
			set { this["name"] = value;}
		}
		
		/// <summary>
		/// Privilege Depth.
		/// </summary>
		public int? privilegedepth
		{
			get { return (int?)this["privilegedepth"];}
			// An int with no range check here.
			set { this["privilegedepth"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Security Role associated with Role Privileges.
		/// </summary>
		public IReference roleid
		{
			get { return (IReference)this["roleid"];}
			// Links the privilege to a role; null leaves it unlinked.
			set { this["roleid"] = value;}
		}

	}
}
