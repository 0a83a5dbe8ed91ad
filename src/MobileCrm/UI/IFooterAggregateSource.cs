/*
 * Contract for lists that feed a footer: the current fetch query, the total count, the
 * multi-selected records and a footer-changed signal.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI
{
	internal interface IFooterAggregateSource
	{
		Fetch GetCurrentFetch(out bool isOnline);
		void RaiseFooterChanged();
		bool TryGetTotalCount(out int totalCount);
		List<DynamicEntity> GetMultiSelection();
	}
}
