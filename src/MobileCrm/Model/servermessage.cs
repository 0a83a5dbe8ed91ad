using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="servermessage"/>.
	/// </summary>
	public class servermessage : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public servermessage() : base("servermessage") {}
			
		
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
			// Reading an unset id throws, since Guid cannot be null.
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
		/// Unique identifier for object on which the message is posted.
		/// </summary>
		public IReference objectid
		{
			get { return (IReference)this["objectid"];}
			// Any referenced record type is accepted; no entity type is checked here.
			set { this["objectid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for User or Team who owns the Server Message.
		/// </summary>
		public IReference ownerid
		{
			get { return (IReference)this["ownerid"];}
			// Holds either a user or a team reference; the accessor does not distinguish them.
			set { this["ownerid"] = value;}
		}
		
		/// <summary>
		/// Message.
		/// </summary>
		public string textmessage
		{
			get { return (string)this["textmessage"];}
			// No length or content check is made on the message text.
			set { this["textmessage"] = value;}
		}

	}
}
