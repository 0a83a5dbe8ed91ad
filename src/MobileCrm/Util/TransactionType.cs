/*
 * Holds the text codes for three transaction kinds as static, reassignable strings.
 */
namespace MobileCrm.Util
{
    public static class TransactionType
    {
        public static string Service = "SERVICE";
        public static string JobCost = "JOB COST";
        public static string Unbilled = "UNBILLED";
    }
}
