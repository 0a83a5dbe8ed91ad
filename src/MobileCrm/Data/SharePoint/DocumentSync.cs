using System;
using System.Collections.Generic;
using System.Text;

namespace MobileCrm.Data.SharePoint
{
	/// <summary>
	/// Synchronization of the SharePoint documents (renvaren_sharepointdoc) of the CRM records' document locations.
	/// </summary>
	public static partial class DocumentSync
	{
		const string InvalidChars = "~\"#%&*:<>?/\\{|}";

		/// <summary>Whether the SharePoint document entities are enabled in the customization.</summary>
		public static bool CanSyncSharePoint()
		{
			return Metadata.TryGetEntity("renvaren_sharepointdoc") != null && Metadata.TryGetEntity("sharepointdocumentlocation") != null;
		}

		/// <summary>Keeps the document's server identity in its status info, so its deletion can be uploaded.</summary>
		public static void SetDeleteMark(DynamicEntity document)
		{
			var info = document.ExtendedStatusInfo ?? (document.ExtendedStatusInfo = new Dictionary<string, object>());
			info["renvaren_source"] = document.TryGetValue<int?>("renvaren_source") ?? (int)Integration.CloudStorageSource.SharePoint;
			info["renvaren_relativepath"] = document.TryGetValue<string>("renvaren_relativepath");
			info["renvaren_siteid"] = document.TryGetValue<Guid?>("renvaren_siteid");
			info["renvaren_name"] = document.TryGetValue<string>("renvaren_name");
		}

		/// <summary>A SharePoint file name: characters SharePoint refuses become '_', leading/trailing spaces and dots go; null if nothing is left.</summary>
		public static string NormalizeName(string name)
		{
			if (name == null)
				return null;
			var sb = new StringBuilder(name.Length);
			foreach (char c in name)
				sb.Append(InvalidChars.IndexOf(c) >= 0 || c < ' ' ? '_' : c);
			string result = sb.ToString().Trim(' ', '.');
			return result.Length == 0 ? null : result;
		}
	}
}
