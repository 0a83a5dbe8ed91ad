// Stands in for the code the XAML compiler generates from ContinuationPage.xaml: the named
// elements and InitializeComponent, which loads the .xaml at run time.
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Renvaren.UI.WindowsRT
{
	public sealed partial class ContinuationPage
	{
		private Grid PrintableArea;
		private RichTextBlockOverflow ContinuationPageLinkedContainer;
		private StackPanel Footer;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;
			_contentLoaded = true;
			var content = XamlPageLoader.Load(this, "ContinuationPage.xaml");
			PrintableArea = (Grid)content.FindName("PrintableArea");
			ContinuationPageLinkedContainer = (RichTextBlockOverflow)content.FindName("ContinuationPageLinkedContainer");
			Footer = (StackPanel)content.FindName("Footer");
		}

		void IComponentConnector.Connect(int connectionId, object target)
		{
		}

		IComponentConnector IComponentConnector.GetBindingConnector(int connectionId, object target)
		{
			return null;
		}
	}
}
