using System;
using MobileCrm.Data.Synchronization.SmartSync;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// What a started background sync runs with: the smart sync job (null for an auto sync) and the
	/// guard token it releases when it ends.
	/// </summary>
	public class SyncStartParams
	{
		public readonly SmartSyncJob Job;
		public readonly bool IsManual;
		public readonly IDisposable BackgroundSyncToken;
		public readonly bool ForceFullSync;

		public SyncStartParams(SmartSyncJob job, bool isManual, IDisposable backgroundSyncToken, bool forceFullSync)
		{
			Job = job;
			IsManual = isManual;
			BackgroundSyncToken = backgroundSyncToken;
			ForceFullSync = forceFullSync;
		}
	}
}
