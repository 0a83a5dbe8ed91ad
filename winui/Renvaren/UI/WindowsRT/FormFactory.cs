/*
 * Connects the shared Renvaren.UI.FormFactory delegates to WinUI code. Intialize assigns the image
 * provider, the form creator, the status bar setup and two toast hooks. Both toast hooks end in
 * ShowToastAsNotify, which fills an XML template and shows a system toast notification. A second
 * ShowToast overload builds an in-app popup instead. The popup has an optional image and an
 * optional tap callback, and it closes itself after five seconds.
 */
using System;

using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Input;
using Windows.System.Threading;

using Renvaren.Common;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Wires the shared Renvaren.UI.FormFactory hooks to WinUI implementations; Intialize must run
	/// before any form is created or any toast is shown.
	/// </summary>
	public static partial class FormFactory
	{
        public static void Intialize(System.Reflection.Assembly imageAssembly, string imageResourcePath)
        {
            // The provider is stored first because BaseForm and the popup toast read
            // BaseForm.ImageProvider whenever they load an image.
            BaseForm.ImageProvider = new ImageFactory(imageAssembly, imageResourcePath);
            Renvaren.UI.FormFactory.Create = () => new BaseForm();
            Renvaren.UI.FormFactory.SetupStatusBar = BaseForm.SetupStatusBar;
            // ShowToastInfo2 takes a callback that runs when the user activates the toast, and
            // ShowToastInfo has none. Both produce a system notification, not the popup.
            Renvaren.UI.FormFactory.ShowToastInfo2 = ShowToastAsNotify;
            Renvaren.UI.FormFactory.ShowToastInfo = ShowToast;
            ShowEvalMsg();
        }

        [JSBridgeInvoke(LicenseProduct.CommonControls)]
        private static bool ShowToast(string label, string imageName)
        {
            // The image name is dropped on this path, so only the label reaches the toast text.
            return ShowToastAsNotify(label, imageName, null);
        }
        /// <summary>
        /// Escapes the five XML special characters so inserted text cannot change the toast markup.
        /// '&amp;' is replaced first so the entities added afterwards are not escaped twice; for
        /// example "a&lt;b" becomes "a&amp;lt;b". Null becomes an empty string.
        /// </summary>
        private static string XmlEncode(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
        private static bool ShowToastAsNotify(string text, string image, Action callback)
        {
            // The template has three placeholders: {0} is the launch argument, {1} is the first
            // text line (header) and {2} is the second line (message).
            string xml = @"<toast launch='{0}'>
	<visual version='1'>
		<binding template='ToastText02'>
			<text id='1'>{1}</text>
			<text id='2'>{2}</text>
		</binding>
	</visual>
</toast>";
            try
            {
                var param = "mobilecrm://";

                var header = "Mobile CRM";
                var messageText = text;
                var footerText = string.Empty;
                var binding = xml;
                // The invariant culture keeps formatting independent of the user's locale. The
                // fourth argument has no placeholder, so string.Format ignores it.
                binding = string.Format(System.Globalization.CultureInfo.InvariantCulture, binding, XmlEncode(param), XmlEncode(header), XmlEncode(messageText), footerText);

                var notificationXml = new Windows.Data.Xml.Dom.XmlDocument();
                notificationXml.LoadXml(binding);
                var notifier = Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier();
                var notification = new Windows.UI.Notifications.ToastNotification(notificationXml);
                // The toast expires five seconds after it is created.
                notification.ExpirationTime = DateTimeOffset.Now.AddMilliseconds(5 * 1000);  
                if (callback != null)
                  notification.Activated += (o, e) => BaseApplication.RunOnUIThread(callback);
                notifier.Show(notification);
            }
            catch { } 

            // The empty catch swallows any failure while the toast is built or shown, so the
            // result is true in every case.
            return true;
        }
        private static bool ShowToast(string text, string image, Action callback)
        {
            var popup = new Popup();
            StackPanel container = new StackPanel { Orientation = Orientation.Horizontal, 
                                                    Background = Platform.GetColorBrush(0x80000000) };

            if (!string.IsNullOrEmpty(image))
            {
                ImageSource imageSource = BaseForm.ImageProvider.GetImage(image, -1, 0);
                // If the provider returns no image, the popup shows text only.
                if (imageSource != null)
                    container.Children.Add(new Microsoft.UI.Xaml.Controls.Image
                    {
                        Source = imageSource,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(14, 14, 0, 14)
                    });
            }
            TextBlock textBlock = new TextBlock 
            {
                Text = text, 
                FontSize = 18, 
                Margin = new Thickness(14), 
                Foreground = (SolidColorBrush)Platform.AppStyle.WhiteColor, 
                VerticalAlignment = VerticalAlignment.Center
            };
            // With a callback, the plain text is replaced by an underlined run of the same text so
            // the popup reads as tappable.
            if (callback != null)
            {
                var line = new Underline();
                line.Inlines.Add(new Run { Text = text});
                textBlock.Inlines.Clear();
                textBlock.Inlines.Add(line);
            }
            container.Children.Add(textBlock);

            // The margin is recomputed whenever the panel's measured size changes, keeping it
            // centred horizontally and 64 pixels from the top. For example, a 1000-wide window and
            // a 400-wide panel give 300 on each side.
            container.SizeChanged += (o, e) =>
            {
                var sideMargin = ((BaseApplication.GetCurrentWindow().Bounds.Width - e.NewSize.Width) / 2);
                ((StackPanel)o).Margin = new Thickness(sideMargin, 64, sideMargin, 0);
            };

            popup.Child = container;
            popup.ShowPopup(BaseApplication.GetRootFrame());
            // The tap handler closes the popup before it runs the callback, so the callback sees
            // it already closed.
            if (callback != null)
                container.Tapped += (a, b) =>
                {
                    popup.IsOpen = false;
                    callback();
                };
            // ThreadPoolTimer fires on a worker thread, so closing the popup is marshaled back to
            // the UI thread after five seconds.
            ThreadPoolTimer.CreateTimer((timer) =>
            {
                popup.RunOnUIThread(() => popup.IsOpen = false);
            }, TimeSpan.FromSeconds(5));

            return true;
        }
        private static void ShowEvalMsg()
        {
        }
    }
}
