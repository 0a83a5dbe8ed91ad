// Stands in for the code the XAML compiler generates from RoutePlanView.xaml: the named
// elements and InitializeComponent, which loads the .xaml at run time.
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	public partial class RoutePlanView
	{
		private Grid LayoutRoot;
		private WebViewImpl webView;
		private Grid Overview;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;
			_contentLoaded = true;
			var content = XamlPageLoader.Load(this, "RoutePlanView.xaml");
			LayoutRoot = (Grid)content.FindName("LayoutRoot");
			webView = (WebViewImpl)content.FindName("webView");
			Overview = (Grid)content.FindName("Overview");
			Overview.Tapped += OnOverviewTapped;
		}
	}
}
