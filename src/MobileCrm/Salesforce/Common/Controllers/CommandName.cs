/*
 * Holds the string names of form commands as constants, visible only inside this assembly because
 * the class is internal. As const values they are copied into each use at compile time. A caller
 * matching an incoming name with == compares ordinally and case-sensitively.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
    internal static class CommandName
    {
        public const string ChangeRecordType = "ChangeRecordType";
        public const string Clone = "Clone";
        public const string CreateNewVersion = "CreateNewVersion";
        public const string CreateWorkOrder = "CreateWorkOrder";
        public const string CreateCase = "ConvertCase";
        public const string ViewAttachmentDetails = "ViewAttachmentDetails";
        public const string ViewAttachmentContent = "ViewAttachmentContent";
        public const string ViewKnowledgeArticleDetails = "ViewKnowledgeArticleDetails";
        public const string ViewKnowledgeArticleContent = "ViewKnowledgeArticleContent";
        public const string CreateOpportunity = "CreateOpportunity";
        public const string CreateContact = "CreateContact";
        public const string CreateLead = "CreateLead";
        public const string CreateQuote = "CreateQuote";
        public const string CreateOrder = "CreateOrder";
    }
}
