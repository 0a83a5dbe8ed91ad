using System;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// No mobile project is assigned to the user; the sync ends with SyncResult.MissingAppProject.
	/// </summary>
	public class MissingAppProjectException : Exception
	{
		public MissingAppProjectException(string message)
			: base(message)
		{
		}
	}
}
