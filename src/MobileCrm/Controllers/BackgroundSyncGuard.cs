using System;
using System.Threading;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// Lets one background sync run at a time: TryClaimSyncToken hands out the token while nobody holds it
	/// (else null); disposing the token frees it.
	/// </summary>
	public class BackgroundSyncGuard
	{
		public static readonly BackgroundSyncGuard Instance = new BackgroundSyncGuard();
		private int m_claimed;

		public IDisposable TryClaimSyncToken()
		{
			return Interlocked.CompareExchange(ref m_claimed, 1, 0) == 0 ? new Token(this) : null;
		}

		private class Token : IDisposable
		{
			private BackgroundSyncGuard m_owner;
			public Token(BackgroundSyncGuard owner) { m_owner = owner; }
			public void Dispose()
			{
				var owner = Interlocked.Exchange(ref m_owner, null);
				if (owner != null)
					Interlocked.Exchange(ref owner.m_claimed, 0);
			}
		}
	}
}
