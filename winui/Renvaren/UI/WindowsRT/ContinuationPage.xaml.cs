/*
 * Hosts the overflow text of a caller's RichTextBlockOverflow in this page's linked container, so
 * rich text that doesn't fit on the previous page continues here.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Renvaren.UI.WindowsRT
{
    public sealed partial class ContinuationPage : Page, IComponentConnector
    {
        public ContinuationPage(RichTextBlockOverflow textLinkContainer)
        {
            InitializeComponent();

            // Connect the next page and the previous page
            textLinkContainer.OverflowContentTarget = ContinuationPageLinkedContainer;
        }
    }
}
