using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace MobileCrm.Data
{
	/// <summary>
	/// The entities of a repository loaded page by page through the request queue; enumerating waits for each page.
	/// </summary>
	public class OnlineEntityQuery<T> : OnlineBaseQuery, IEnumerable<T> where T : DynamicEntity
	{
		readonly AutoResetEvent m_pageLoaded = new AutoResetEvent(false);

		public OnlineEntityQuery(DynamicRepository localRepository, bool online)
			: base(localRepository, online)
		{
		}

		protected override void OnRequestCompleted()
		{
			m_pageLoaded.Set();
		}

		public IEnumerator<T> GetEnumerator()
		{
			int i = 0;
			while (true)
			{
				while (i < m_data.Count)
					yield return (T)m_data[i++];
				if (Completed)
				{
					if (Exception != null)
						throw Exception;
					yield break;
				}
				SendNextRequest();
				m_pageLoaded.WaitOne();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
