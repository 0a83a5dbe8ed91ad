/*
 * Holds the parameter and entity names of a primary entity.
 */
namespace MobileCrm.UI.ProcessFlow
{
    public class PrimaryEntity
    {
        public string ParameterName { get; set; }
        public string EntityName { get; set; }
    }
}
