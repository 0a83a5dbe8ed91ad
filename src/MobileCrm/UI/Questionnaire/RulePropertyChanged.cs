/*
 * Event data carrying one property name, set by the constructor and writable afterwards.
 */
using System;

namespace MobileCrm.UI.Questionnaire
{
    public class RulePropertyChanged : EventArgs
    {
        public RulePropertyChanged(string pn) 
        { 
            PropertyName = pn;
        }

        public string PropertyName { get; set; }
    }
}
