using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Renvaren.UI;
using Renvaren.UI.WindowsMobile;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Lookups: a click on a lookup field of an edit form (the platform's link item) reaches the
    /// field's handler, which opens the record picker.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class LookupTests
    {
        /// <summary>
        /// Records which part of the field each click reached: "text" when the view reports a text
        /// click, "picker" otherwise.
        /// </summary>
        class Lookup : IDetailViewItemDelegate
        {
            public readonly List<string> Clicks = new List<string>();
            public void OnClick(object value, bool textClick) { Clicks.Add(textClick ? "text" : "picker"); }
            public string FormatValue(object value) => value == null ? "Click to select" : value.ToString();
        }

        /// <summary>
        /// Platform statics these tests rely on; the shared DataTests collection keeps other tests
        /// that set them from running alongside.
        /// </summary>
        public LookupTests()
        {
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            Renvaren.UI.Platform.Instance.AppStyle = Renvaren.UI.Platform.CreateAppStyleDelegate();
            Renvaren.UI.Platform.Instance.AppStyle.SetDefault(true);
        }

        [Fact]
        public void ClickOnTheLookupFieldOpensThePicker()
        {
            using (var form = new Form { ClientSize = new Size(400, 300) })
            {
                var view = new DetailViewEx { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                var link = (IDetailItemLink)view.CreateItem(typeof(IDetailItemLink));
                var lookup = new Lookup();
                link.Handler = lookup;
                link.IsEnabled = true;
                view.InsertItem(0, link, null);
                // Showing the form lays out the view, so GetItemBounds returns the item's real
                // rectangle.
                form.Show();

                Rectangle r = view.GetItemBounds(view.Items[0]);
                // Ten pixels in from the item's right edge, at half its height, which is expected
                // to count as a picker click.
                var at = new MouseEventArgs(MouseButtons.Left, 1, r.Right - 10, r.Top + r.Height / 2, 0);
                // Both handlers are protected on Control, so reflection calls them; a click needs
                // down, then up.
                foreach (string name in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { at });

                Assert.Equal(new[] { "picker" }, lookup.Clicks);
            }
        }
    }
}
