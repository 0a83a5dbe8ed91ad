using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.Online;

namespace MobileCrm.UI.Salesforce.Chatter
{
	/// <summary>
	/// Saves chatter records online or offline. Records saved online are kept in the local database too:
	/// new ones as new local rows, pending local ones (storedOffline) updated and taken off the change log.
	/// A failure is left in Exception, not thrown.
	/// </summary>
	internal class SaveWithOfflineCacheRequest : SaveMultipleRequest
	{
		private readonly bool _isOnline;

		public SaveWithOfflineCacheRequest(IEnumerable<DynamicEntity> entities, bool isOnline)
		{
			Entities = entities.ToList();
			_isOnline = isOnline;
		}

		public async Task Execute(bool storedOffline)
		{
			try
			{
				// Pending local records are not on the server yet, so they are created there.
				if (_isOnline && storedOffline)
					foreach (var e in Entities)
						e.IsNew = true;
				await ExecuteAsync(_isOnline);
				if (!_isOnline)
					return;
				foreach (var e in Entities)
				{
					e.IsOnline = false;
					e.IsTracked = false;
					e.IsDirty = true;
					e.IsNew = !storedOffline;
				}
				await new SaveMultipleRequest { Entities = Entities }.ExecuteAsync(false);
				if (storedOffline)
					foreach (var e in Entities)
						Renvaren.Data.Database.Instance.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", e.Id);
			}
			catch (Exception ex)
			{
				Exception = ex;
			}
		}
	}
}
