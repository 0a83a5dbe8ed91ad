using System;
using System.ComponentModel;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="job"/>.
	/// </summary>
	public class job : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public job() : base("job") {}

		/// <summary>
		/// Customer number from Great Plains.
		/// </summary>
		public string gpcustomernumber
		{
			get { return (string)this["gpcustomernumber"];}
			set { this["gpcustomernumber"] = value;}
		}

		/// <summary>
		/// Job number from Great Plains.
		/// </summary>
		public string gpjobnumber
		{
			get { return (string)this["gpjobnumber"];}
			set { this["gpjobnumber"] = value;}
		}

		/// <summary>
		/// Location number from Great Plains.
		/// </summary>
		public string gplocationnumber
		{
			get { return (string)this["gplocationnumber"];}
			set { this["gplocationnumber"] = value;}
		}
	}
}
