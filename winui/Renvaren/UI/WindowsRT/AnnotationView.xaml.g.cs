// Stands in for the code the XAML compiler generates from AnnotationView.xaml: the named
// elements and InitializeComponent, which loads the .xaml at run time.
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	public partial class AnnotationView
	{
		private Grid root;
		private Renvaren.Controls.PhoneImageButton closeButton;
		private Renvaren.Controls.PhoneImageButton calloutButton;
		private TextBlock titleBox;
		private TextBlock subTitleBox;
		private HyperlinkButton clusterAnnLink1;
		private HyperlinkButton clusterAnnLink2;
		private HyperlinkButton clusterAnnLink3;
		private HyperlinkButton clusterMoreLink;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;
			_contentLoaded = true;
			var content = XamlPageLoader.Load(this, "AnnotationView.xaml");
			root = (Grid)content.FindName("root");
			closeButton = (Renvaren.Controls.PhoneImageButton)content.FindName("closeButton");
			calloutButton = (Renvaren.Controls.PhoneImageButton)content.FindName("calloutButton");
			titleBox = (TextBlock)content.FindName("titleBox");
			subTitleBox = (TextBlock)content.FindName("subTitleBox");
			clusterAnnLink1 = (HyperlinkButton)content.FindName("clusterAnnLink1");
			clusterAnnLink2 = (HyperlinkButton)content.FindName("clusterAnnLink2");
			clusterAnnLink3 = (HyperlinkButton)content.FindName("clusterAnnLink3");
			clusterMoreLink = (HyperlinkButton)content.FindName("clusterMoreLink");
			closeButton.Click += closeAnnotationView;
			calloutButton.Click += calloutButton_Click;
			clusterAnnLink1.Click += calloutButton_Click;
			clusterAnnLink2.Click += calloutButton_Click;
			clusterAnnLink3.Click += calloutButton_Click;
			clusterMoreLink.Click += OnMoreLink;
		}
	}
}
