/*
 * WinUI page code-behind whose content comes only from its XAML markup.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
    public sealed partial class ImagePage : Page
    {
        public ImagePage()
        {
            // Loads the XAML; named elements stay null until this runs.
            this.InitializeComponent();
        }
    }
}
