/*
 * Carries a questionnaire and a relationship as event data; both properties are set by the
 * constructor and stay settable.
 */
using System;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
    public class QuestionnaireEventArgs : EventArgs
    {
        public Questionnaire Questionnaire { get; set; }
        public Relationship Relationship { get; set; }

        public QuestionnaireEventArgs(Questionnaire q, Relationship r)
        {
            this.Questionnaire = q;
            this.Relationship = r;
        }
    }
}
