/*
 * Holds one request's state through an upload. It starts with the source entity, its Salesforce
 * metadata, the local ID and the build outcome. After execution it is filled in with the new
 * Salesforce ID, the execute result and the delayed flag. ToString summarizes that state for logs.
 */
using System;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Data.WebService.Salesforce.Upload
{
	internal sealed class UploadItem
	{
		public UploadItem(XrmEntity sourceEntity, SalesforceEntityMetadata sfMetaEntity, Guid renvarenId, bool buildResult, Exception? buildException)
		{
			SourceEntity = sourceEntity;
			SfMetaEntity = sfMetaEntity;
			RenvarenId = renvarenId;
			BuildResult = buildResult;
			BuildException = buildException;
		}

		public XrmEntity SourceEntity { get; }

		public SalesforceEntityMetadata SfMetaEntity { get; }

		public Guid RenvarenId { get; }

		public bool BuildResult { get; }

		public Exception? BuildException { get; }

		public string NewSalesforceId { get; set; } = null!;

		public object? ExecuteResult { get; set; }

		public bool IsDelayed { get; set; }

		public bool IsCreate() => SourceEntity.Action == "Create";
		public bool IsUpdate() => SourceEntity.Action == "Update";
		public bool IsDelete() => SourceEntity.Action == "Delete";

		public override string ToString()
		{
			// A failed build whose exception Source is "missingLookup" is reported as skipped, not
			// failed. No exception at all also means skipped.
			var build = BuildResult ? " Built" : (BuildException != null ? (BuildException.Source == "missingLookup" ? " Skipped (missingLookup)" : " Build failed: " + BuildException.Message) : " Skipped");
			// The response is shown only for built items. For example, a built delayed item prints
			// its debug info followed by " Delayed Built Response:" and its result.
			string execResult = BuildResult ? " Response:" + ExecuteResult : "";

			var delayed = IsDelayed ? " Delayed" : "";
			return SourceEntity.DebugInfo + delayed + build + execResult;
		}
	}
}
