using System.Collections;
using System.Collections.Generic;

namespace MobileCrm.Data.WebService.Salesforce.Upload {
	/// <summary>
	/// Splits Salesforce uploads into batch jobs, runs them and maps the batch responses back to
	/// the single requests. Call the methods in order: build the job, execute it, then process its
	/// results.
	/// </summary>
	internal interface IUploadStrategy {
		/// <summary>
		/// Splits the requests into batches according to the strategy's rules.
		/// </summary>
		/// <param name="requests">List of individual requests</param>
		/// <returns>List of request arrays (each array = one batch request)</returns>
		IList<object[]> SplitToBatches(ICollection<object> requests);

		/// <summary>
		/// Creates a separate batch for standalone operations.
		/// </summary>
		/// <param name="requestsToProcess">List of individual requests that are ready for processing</param>
		UploadJob BuildUploadJobs(ICollection<object> requestsToProcess);
		/// <summary>
		/// Executes the upload process for current job/batch
		/// </summary>
		/// <param name="uploadJob">The upload job that is processed</param>
		IList<object> ExecuteUploadJob(UploadJob uploadJob);
		/// <summary>
		/// Processes the batch response and yields back each individual response for post processing
		/// </summary>
		/// <param name="batchResponse"></param>
		/// <param name="uploadJob"></param>
		IEnumerable ProcessUploadJobResults(IList<object> batchResponse, UploadJob uploadJob);

	}
}
