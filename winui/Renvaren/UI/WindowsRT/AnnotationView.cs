/*
 * Builds a map annotation bubble from a MapAnnotation. A single annotation gets a subtitle, a
 * callout icon picked from its command, and a close image. A cluster instead gets up to three
 * title links and a "More..." link. Buttons carry the annotation or cluster in their Tag, and the
 * click handlers read it back to raise CalloutClick or CloseClick. Images and link color are
 * dependency properties, and DataContext is the control itself so bindings can resolve them.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;

namespace Renvaren.UI.WindowsRT
{
    public partial class AnnotationView : UserControl
    {
        /// <summary>
        /// This color is the default LinkColor brush and also tints the callout and arrow images,
        /// so links and icons share one color.
        /// </summary>
        private static readonly global::Windows.UI.Color LinkForeground = global::Windows.UI.Color.FromArgb(255, 0x0D, 0x66, 0xA6);
        private static readonly global::Windows.UI.Color CloseColor = global::Windows.UI.Color.FromArgb(255, 255, 0, 0);

        #region Properties
        public static readonly DependencyProperty CloseImageProperty = DependencyProperty.Register("CloseImage", typeof(ImageSource), typeof(AnnotationView), null);
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(AnnotationView), null);
        /// <summary>
        /// A default value in metadata is a single brush instance, shared by every AnnotationView
        /// that leaves LinkColor unset.
        /// </summary>
        public static readonly DependencyProperty LinkColorProperty = DependencyProperty.Register("LinkColor", typeof(Brush), typeof(AnnotationView), new PropertyMetadata(new SolidColorBrush(LinkForeground)));

        public AnnotationView(MapAnnotation annot)
        {
            this.InitializeComponent();
            // Bindings to Image, CloseImage and LinkColor resolve against this control because
            // DataContext points at itself.
            this.DataContext = this;
            this.Title = annot.Title;
            this.IsCalloutVisible = annot.HasCallout;
            // The annotation (or cluster) is kept in the button's Tag so calloutButton_Click can
            // hand it on without a field.
            this.calloutButton.Tag = annot;

            MapAnnotationCluster cluster = annot as MapAnnotationCluster;
            if (cluster == null)
            {
                this.SubTitle = annot.Subtitle;
                // With no callout command the generic info icon is used; otherwise the command
                // string itself is passed as the image name.
                this.Image = BaseForm.ImageProvider.GetImage(string.IsNullOrEmpty(annot.CalloutCommand) ? "Cmd.Info.png" : annot.CalloutCommand, LinkForeground.ToInt());
                this.CloseImage = BaseForm.ImageProvider.GetImage("Buttons.Delete.png", CloseColor.ToInt());
                this.clusterAnnLink1.Visibility = Visibility.Collapsed;
                this.clusterAnnLink2.Visibility = Visibility.Collapsed;
                this.clusterAnnLink3.Visibility = Visibility.Collapsed;
                this.clusterMoreLink.Visibility = Visibility.Collapsed;
            }
            else// cluster with multiple annotations
            {
                // Clusters show titles as links, so the subtitle line is hidden.
                this.subTitleBox.Visibility = Visibility.Collapsed;
                this.Image = BaseForm.ImageProvider.GetImage("Controls.arrow_right.png", LinkForeground.ToInt());
                // Indexes 0 and 1 are read without a count check, so the cluster must hold at
                // least two annotations; fewer throws ArgumentOutOfRangeException. With 5
                // annotations, three links plus More show; with 3, three links and no More; with
                // 2, only two links show.
                List<MapAnnotation> annotList = cluster.Annotations;
                int count = annotList.Count;
                this.clusterAnnLink1.Content = annotList[0].Title;
                this.clusterAnnLink1.Tag = annotList[0];
                this.clusterAnnLink2.Content = annotList[1].Title;
                this.clusterAnnLink2.Tag = annotList[1];
                if (count > 2)
                {
                    this.clusterAnnLink3.Content = annotList[2].Title;
                    this.clusterAnnLink3.Tag = annotList[2];
                }
                else
                    this.clusterAnnLink3.Visibility = Visibility.Collapsed;
                if (count > 3)
                {
                    // The More link carries the whole cluster, so the handler can pass on all
                    // annotations, not just the three shown.
                    this.clusterMoreLink.Tag = cluster;
                    this.clusterMoreLink.Content = Renvaren.UI.Platform.GetLocalizedString("Buttons.More") + "...";
                }
                else
                    this.clusterMoreLink.Visibility = Visibility.Collapsed;
            }
        }

        public void SetBottomPad(double d)
        {
            // Only the bottom margin is set; this replaces any other margin the root had.
            this.root.Margin = new Thickness(0, 0, 0, d);
        }
        #endregion

        #region MapAnnotation data
        /// <summary>
        /// Title and SubTitle wrap the text blocks directly rather than being dependency
        /// properties, so they raise no change notifications and can't be binding targets.
        /// </summary>
        public string Title
        {
            get { return this.titleBox.Text; }
            set { this.titleBox.Text = value; }
        }

        public string SubTitle
        {
            get { return this.subTitleBox.Text; }
            set { this.subTitleBox.Text = value; }
        }

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public ImageSource CloseImage
        {
            get { return (ImageSource)GetValue(CloseImageProperty); }
            set { SetValue(CloseImageProperty, value); }
        }

        public Brush LinkColor
        {
            get { return (Brush)GetValue(LinkColorProperty); }
            set { SetValue(LinkColorProperty, value); }
        }

        public bool IsCalloutVisible
        {
            // Only Visible reads as true; Collapsed reads as false.
            get { return this.calloutButton.Visibility == Visibility.Visible; }
            set { this.calloutButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public event EventHandler<MapAnnotationEventArgs> CalloutClick;
        public event EventHandler<MapAnnotationEventArgs> CloseClick;

        private void calloutButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            // The null check skips raising the event when nothing is subscribed.
            if (this.CalloutClick != null)
                this.CalloutClick(this, new MapAnnotationEventArgs((MapAnnotation)element.Tag, false, false));
        }

        private void closeAnnotationView(object sender, RoutedEventArgs e)
        {
            // The annotation comes from the sender's Tag, so the close element must carry a
            // MapAnnotation there or the cast fails.
            FrameworkElement element = (FrameworkElement)sender;
            if (CloseClick != null)
                CloseClick(this, new MapAnnotationEventArgs((MapAnnotation)element.Tag, false, false));
        }

        private void OnMoreLink(object sender, RoutedEventArgs e)
        {
            // Raises CalloutClick with the cluster from the More link's Tag and the second flag
            // true, which distinguishes it from a click on a single annotation.
            FrameworkElement element = (FrameworkElement)sender;
            if (this.CalloutClick != null)
                this.CalloutClick(this, new MapAnnotationEventArgs((MapAnnotation)element.Tag, true, false));
        }
        #endregion
    }
}
