/*
 * Pairs a batch's request body with its upload items and answers two questions: whether anything
 * needs sending, and which items were delayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Data.WebService.Salesforce.Upload
{
	internal sealed class UploadJob
	{
		public UploadJob(string requestBody, List<UploadItem>? uploadItems)
		{
			RequestBody = requestBody;
			UploadItems = uploadItems;
		}

		public string RequestBody { get; }

		public List<UploadItem>? UploadItems { get; }

		public bool HasPendingUploads
		{
			get
			{
				var items = UploadItems;
				if (items == null)
					return false;

				// True when at least one item built successfully; a null item list counts as
				// nothing pending.
				return items.Any(i => i.BuildResult);
			}
		}

		public ICollection<UploadItem> GetDelayedUploads()
		{
			// Returns a snapshot array, or an empty one when there are no items, so callers can
			// check Count safely.
			return UploadItems?.Where(i => i.IsDelayed).ToArray() ?? Array.Empty<UploadItem>();
		}
	}
}
