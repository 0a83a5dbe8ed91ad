/*
 * A global-constants connection: its scheme and, for a table, the table name, key column and value
 * column.
 */
namespace MobileCrm.UI.Workflow {
    public enum GlobalConstantsUriScheme {
        Unknown,
        Table,
    }

    public struct GlobalConstantsUriConnection {
        public GlobalConstantsUriScheme Scheme;
        public string TableName;
        public string KeyColumn;
        public string ValueColumn;
    }
}
