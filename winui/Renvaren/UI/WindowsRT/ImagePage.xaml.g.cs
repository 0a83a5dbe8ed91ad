// Stands in for the code the XAML compiler generates from ImagePage.xaml: the named
// elements and InitializeComponent, which loads the .xaml at run time.
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	public sealed partial class ImagePage
	{
		private Grid PrintableArea;
		private Grid MarginGrid;
		private Image printImage;
		private Renvaren.Controls.InkBox inkBox;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;
			_contentLoaded = true;
			var content = XamlPageLoader.Load(this, "ImagePage.xaml");
			PrintableArea = (Grid)content.FindName("PrintableArea");
			MarginGrid = (Grid)content.FindName("MarginGrid");
			printImage = (Image)content.FindName("printImage");
			inkBox = (Renvaren.Controls.InkBox)content.FindName("inkBox");
		}
	}
}
