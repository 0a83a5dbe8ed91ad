/*
 * Holds paging and option settings for one fetch request and turns them into attributes that are
 * spliced into the opening tag of a fetch query string. PrepareFetch adds each setting only when
 * the query's opening tag does not already carry that attribute, so attributes already written
 * into the query win. Clone gives a shallow copy, so paging state can change on the copy without
 * touching the original; the FindProperty delegate is shared between the two.
 */
using System;
using System.Text;
using Renvaren.Data;

namespace MobileCrm.Data.WebService
{
	public class FetchRequestParams : ICloneable
	{
		/// <summary>
		/// Default page size used by the constructor; PrepareFetch caps it by its maxCount
		/// argument.
		/// </summary>
		public const int RecordsPerRequest = 500;

		public FetchRequestParams()
		{
			this.Page = 1;
			this.PageSize = RecordsPerRequest;
			this.MaxCount = Int32.MaxValue;
		}


		public bool IsDistinct
		{
			get;
			set;
		}

		public int Page
		{
			get;
			set;
		}

		public int PageSize
		{
			get;
			set;
		}

		public int MaxCount
		{
			get;
			set;
		}

		public string Cookie
		{
			get;
			set;
		}

		public string LastRowVersion
		{
			get;
			set;
		}

		public bool HasMoreRecords
		{
			get;
			set;
		}



		public bool ResolveLabels
		{
			get;
			set;
		}

		public string MinActiveRowVersion
		{
			get;
			set;
		}

		public bool RequestMinActiveRowVersion
		{
			get;
			set;
		}

		public Func<string, MetaProperty> FindProperty
		{
			get;
			set;
		}

		/// <summary>
		/// Builds the attribute text, then inserts it at index 6, which relies on the query
		/// beginning with the six characters of an opening fetch tag. The count attribute is the
		/// smaller of PageSize and maxCount: PageSize 500 with maxCount 120 gives count='120'.
		/// </summary>
		public String PrepareFetch(string fetchQuery, int maxCount, bool noLookupLabels = false)
		{
            StringBuilder sb = new StringBuilder();

		    // Only the text before the first '>' is searched, so attributes of child elements
		    // never suppress a setting; with no '>' the whole query is searched.
		    int lastChar = fetchQuery.IndexOf('>');
            if (lastChar < 0)
                lastChar = fetchQuery.Length;

            AppendIfNotFound(sb, lastChar, fetchQuery, "distinct=", this.IsDistinct ? "1" : "0");
            AppendIfNotFound(sb, lastChar, fetchQuery, "page=", this.Page.ToString());

            if (RequestMinActiveRowVersion)
                AppendIfNotFound(sb, lastChar, fetchQuery, "min-active-row-version=", "1");

            String cookie = this.Cookie;
			if (!String.IsNullOrEmpty(cookie))
			{
                // The cookie goes inside a single-quoted attribute value, so it is XML-encoded
                // first.
                cookie = LiveIdTicketManager.XmlEncode(cookie); // escaped
                AppendIfNotFound(sb, lastChar, fetchQuery, "paging-cookie=", cookie);
			}

            int ps = Math.Min(PageSize, maxCount);
            AppendIfNotFound(sb, lastChar, fetchQuery, "count=", ps.ToString());

			if (noLookupLabels)
                AppendIfNotFound(sb, lastChar, fetchQuery, "nolookuplabels=", "1");

            // The trailing space separates the last inserted attribute from whatever followed the
            // tag name.
            sb.Append(' ');
            return fetchQuery.Insert(6, sb.ToString()); // 6 = position right after first 'fetch'
		}

        /// <summary>
        /// Appends a space and attr'value' when attr does not occur in the first lastChar
        /// characters of q. The match is ordinal and includes the '=', so 'page=' already present
        /// in the tag suppresses the page setting.
        /// </summary>
        private static void AppendIfNotFound(StringBuilder sb, int lastChar, string q, string attr, string value)
        {
            if (q.IndexOf(attr, 0, lastChar, StringComparison.Ordinal) < 0)
            {
                sb.Append(' ');
                sb.Append(attr);
                sb.Append('\'');
                sb.Append(value);
                sb.Append('\'');
            }
        }


        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Shallow copy via MemberwiseClone; all state is value types, strings and one delegate
        /// reference, so the copy can be edited on its own.
        /// </summary>
        public FetchRequestParams Clone()
        {
            return (FetchRequestParams) this.MemberwiseClone();
        }

        #endregion
	}
}
