/*
 * Completes a many-to-many subscription update by disposing any wait window, then passing the
 * request to its callback if one is set.
 */
using MobileCrm.Data.Online;
using System;

namespace MobileCrm.UI
{
	internal class UpdateUserSubscriptionRequest : UpdateManyToManyReferenceRequest
	{
		public override void Completed()
		{
			if (WaitWindow != null)
			{
				WaitWindow.Dispose();
				WaitWindow = null;
			}

			Action<object> callback = Callback;
			if (callback != null)
				callback(this);
		}
	}
}
