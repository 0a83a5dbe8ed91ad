namespace MobileCrm.UI.Questionnaire
{
	/// <summary>
	/// Values of a questionnaire's completion status; any value above 0 counts as completed.
	/// </summary>
	public static class QuestionnaireStatus
	{
		public const int Completed = 1;
		public const int Canceled = 2;
	}
}
