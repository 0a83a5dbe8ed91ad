/*
 * Extension methods that fetch and cache an Exchange account's server folder list and save the
 * folders' sync types.
 */
using MobileCrm.Data;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Exchange
{
    public static class ExchangeAccountExtensions
    {
		/// <summary>
		/// The server is queried only while account.Folders is null; later calls return the cached
		/// list.
		/// </summary>
		public static System.Collections.Generic.IList<MobileCrm.Data.Integration.Folder> GetServerFolders(this ExchangeAccount account)
		{
			if (account.Folders == null)
			{
				ExchangeFolderService.GetServerFolders(Renvaren.Data.Database.Instance, account, out _, out var folders);
				account.Folders = folders;
			}
			return account.Folders;
		}

		public static void SaveSyncTypes(this ExchangeAccount account)
		{
			ExchangeFolderService.SaveSyncTypes(account.GetAccountId(), account.Folders);
		}
    }
}
