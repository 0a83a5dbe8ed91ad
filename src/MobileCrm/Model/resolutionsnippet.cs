using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="resolutionsnippet"/>.
	/// </summary>
	public class resolutionsnippet : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public resolutionsnippet() : base("resolutionsnippet") {}
			
		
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
		/// Description of the Resolution Snippet.
		/// </summary>
		public string description
		{
			get { return (string)this["description"];}
			// No length limit is enforced by this accessor.
			set { this["description"] = value;}
		}
		
		/// <summary>
		/// Great Plains Resolution Code.
		/// </summary>
		public string gpresolutioncode
		{
			get { return (string)this["gpresolutioncode"];}
			// Kept as a string, unlike the int Great Plains ids on other records.
			set { this["gpresolutioncode"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// Throws on read when the id is null.
			set { this["id"] = value;}
		}
		
		/// <summary>
		/// Information about whether the detail is selected to send part order or not.
		/// </summary>
		public bool isselected
		{
			get { return (bool)this["isselected"];}
			// Non-nullable bool: the field must be set before it is read.
			set { this["isselected"] = value;}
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
			// Stored as given.
			set { this["name"] = value;}
		}

	}
}
