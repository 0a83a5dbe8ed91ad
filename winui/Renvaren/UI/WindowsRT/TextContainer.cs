/*
 * Content control using its own type as default style key for theme lookup.
 */
namespace Renvaren.UI.WindowsRT
    {
    using Microsoft.UI.Xaml.Controls;

	public class TextContainer : ContentControl
        {
        public TextContainer()
            {
            this.DefaultStyleKey = typeof(TextContainer);
            }
        }
    }
