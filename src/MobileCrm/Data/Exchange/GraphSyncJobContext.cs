namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// What the e-mail download jobs of one Graph sync share: the sync context, the e-mail lookups and a lock
	/// that serializes their database writes.
	/// </summary>
	class GraphSyncJobContext
	{
		public GraphApiSyncContext context;
		public bool firstEmail;
		public string sqlGetEmailId, sqlGetLocalEmailId;
		public string emailPrimaryKey;
		public bool useFolderItems;
		public object dbLock = new object();
		public int daysToSync;
		public System.DateTime lastDate;
		public DynamicRepository repository;

		public GraphSyncJobContext(GraphApiSyncContext context)
		{
			this.context = context;
			firstEmail = context.Database.IsTableEmpty(Integration.EmailModel.Schema.EntityName);
			useFolderItems = Configuration.Instance.Exchange.Version > 1;
			emailPrimaryKey = Metadata.Entities[Integration.EmailModel.Schema.EntityName].PrimaryKeyName;
			sqlGetEmailId = Integration.EmailModel.Query.GetSqlEmailByLocalId(false);
			sqlGetLocalEmailId = Integration.EmailModel.Query.GetSqlEmailByLocalId(true);
			daysToSync = context.DaysToSync;
			lastDate = context.LastDate;
			repository = DynamicRepository.GetInstance(Integration.EmailModel.Schema.EntityName, null, false);
		}
	}
}
