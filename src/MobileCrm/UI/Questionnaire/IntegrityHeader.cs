/*
 * Holds a questionnaire's question and group counts, which the constructor sets.
 */
namespace MobileCrm.UI.Questionnaire {

    public class IntegrityHeader {
        public int QuestionCount;
        public int GroupCount;

        public IntegrityHeader(int questionCount, int groupCount) {
            QuestionCount = questionCount;
            GroupCount = groupCount;
        }
    }
}
