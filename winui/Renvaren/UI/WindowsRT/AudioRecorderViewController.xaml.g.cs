// Stands in for the code the XAML compiler generates from AudioRecorderViewController.xaml: the named
// elements and InitializeComponent, which loads the .xaml at run time.
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	public sealed partial class AudioRecorderViewController
	{
		private Grid audioRecorderGrid;
		private Border _titleBackground;
		private TextBlock _titleTextBlock;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;
			_contentLoaded = true;
			var content = XamlPageLoader.Load(this, "AudioRecorderViewController.xaml");
			audioRecorderGrid = (Grid)content.FindName("audioRecorderGrid");
			_titleBackground = (Border)content.FindName("_titleBackground");
			_titleTextBlock = (TextBlock)content.FindName("_titleTextBlock");
		}
	}
}
