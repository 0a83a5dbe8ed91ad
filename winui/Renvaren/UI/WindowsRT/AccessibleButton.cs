/*
 * A button that gives automation clients its settable AccesibilityLabel text as its accessible
 * name, through its own automation peer, and exposes no child elements.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
    class AccessibleButton : Button
    {
        public string AccesibilityLabel { get; set; }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AccessibleButtonAutomationPeer(this);
        }

        public class AccessibleButtonAutomationPeer : FrameworkElementAutomationPeer
        {
            public AccessibleButtonAutomationPeer(FrameworkElement owner) : base(owner) { }
            protected override IList<AutomationPeer> GetChildrenCore()
            {
                // Returns no child peers, so automation clients see only the button itself.
                return null;
            }

            protected override string GetNameCore()
            {
                return ((AccessibleButton)Owner).AccesibilityLabel;
            }
        }
    }
}
