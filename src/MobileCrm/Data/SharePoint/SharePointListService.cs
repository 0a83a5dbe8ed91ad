/*
 * Defines the shapes used to talk to SharePoint lists: request kinds, login error codes, a site id
 * and URL pair, and the IListService contract. An implementation picks a site, maps list URLs to
 * list ids, queries items, downloads files and uploads or deletes items, and is disposed when
 * done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Xsl;

using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
	enum UpdateItemRequestType
	{
		Update,
		Create,
		Delete,
	}

	public enum LoginErrorCode
	{
		NoError,
		NotInFormsAuthenticationMode,
		PasswordNotMatch,
		UnknownError
	}

	struct SiteDesc
	{
		public Guid SiteId;
		public string SiteUrl;
	}

    interface IListService : IDisposable
	{
		void SetSite(string siteUrl, bool? isREST = null);
		string GetFullFileUrl(string serverPath, bool internalUrl);
		Dictionary<string, Guid> GetListUrlMap(Guid siteId, string siteUrl, Action<int, int> progress, ListServiceStats stats, SharePointAnchor anchor = null, bool excludeUnchangedLists = false);
		IEnumerable<SharePointListItem> GetListItems(CamlQuery query);
		void DownloadFullFileUrl(string fileUrl, Stream target);
		void DeleteListItem(Guid listId, string serverPath, out string error);
		/// <summary>
		/// The stream comes from a callback, so it is opened only when the upload needs it;
		/// failures come back through the error and warning strings.
		/// </summary>
		void UploadListItem(Guid listId, string listPath, string serverPath, Func<Stream> GetInputStream
			, out Guid? listItemId, out DateTime? listItemModifiedOn, out string error, out string warn);
	}
}
