using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UIElements;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Screens that follow what happened, on the program's first-start configuration and the platform as
    /// Program.Main starts it: the Dashboard's lists show a saved record at once, and the mouse wheel scrolls the
    /// Dashboard under the pointer while the focus is in another form's list, a closed form gives the focus to the form
    /// below, a modal window keeps the window below from input until it closes, a form keeps the keys when its lookup
    /// drop-down closes, a list's search bar clears by its button while its editor is open, and a toast's bar is drawn in
    /// the style's colour.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class ScreenUpdateTests : IDisposable
    {
        readonly PlatformFaultTests m_platform = new PlatformFaultTests();

        public ScreenUpdateTests()
        {
            typeof(AppSettings).Assembly.GetType("MobileCrm.ControllerRegister").GetMethod("Initialize").Invoke(null, null);
        }

        public void Dispose()
        {
            m_platform.Dispose();
        }

        static DynamicEntity NewAccount(string name)
        {
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            account.TrySetValue("name", name);
            account.Save();
            return account;
        }

        static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                var found = c as T ?? Find<T>(c);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void TheDashboardShowsASavedRecordAtOnce()
        {
            var account = NewAccount("Contoso");
            NewAccount("Fabrikam");
            var dashboard = new MobileCrm.Controllers.DashboardForm();
            dashboard.Show();
            // As the home window does: a saved record is told to the form opened from the home list.
            EventHandler<EntityModifiedEventArgs> join = (s, e) => dashboard.OnApplicationEvent(new ApplicationEvent { Kind = ApplicationEventKind.EntityModified, Arguments = e });
            DynamicEntity.Modified += join;
            try
            {
                var accounts = Find<Renvaren.UI.WindowsMobile.ListView>((Control)dashboard.Form);
                var shown = Assert.IsType<DelayLoadedBindingList>(accounts.DataSource);
                account.TrySetValue("name", "Contoso Ltd");
                var watch = Stopwatch.StartNew();
                account.Save();
                Assert.True(watch.ElapsedMilliseconds < 2000, "the list refresh held the screen for " + watch.ElapsedMilliseconds + " ms");
                // The card shows the rows read again from the database.
                Assert.NotSame(shown, accounts.DataSource);
                Assert.Contains(((DelayLoadedBindingList)accounts.DataSource).OfType<DynamicEntity>(), e => e.TryGetValue<string>("name") == "Contoso Ltd");
            }
            finally
            {
                DynamicEntity.Modified -= join;
                dashboard.Form.Close();
            }
        }

        [Fact]
        public void TheWheelScrollsTheDashboardUnderThePointer()
        {
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            var list = new EntityListForm("account", "account", null);
            var dashboard = new MobileCrm.Controllers.DashboardForm();
            list.Show();
            dashboard.Show();
            app.Show();
            try
            {
                var focused = Find<UIElementControl>((Control)list.Form);
                focused.Focus();
                var grid = (ScrollableControl)dashboard.Form[0];
                Application.DoEvents();
                Cursor.Position = grid.PointToScreen(new Point(grid.Width / 2, grid.Height / 2));
                focused.SendMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
                Assert.True(grid.VerticalScroll.Value > 0);
            }
            finally
            {
                dashboard.Form.Close();
                list.Form.Close();
                app.Hide();
            }
        }

        [Fact]
        public void AClosedFormGivesTheFocusToTheFormBelow()
        {
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            var home = new EntityListForm("account", "account", null);
            var list = new EntityListForm("contact", "contact", null);
            home.Show();
            list.Show();
            app.Show();
            try
            {
                Find<UIElementControl>((Control)list.Form).Focus();
                Application.DoEvents();
                list.Form.Close();
                // Under Mono the focus stayed on the removed form, so neither the wheel nor a key reached the list below.
                Assert.True(((Control)home.Form).ContainsFocus);
            }
            finally
            {
                home.Form.Close();
                app.Hide();
            }
        }

        [Fact]
        public void AModalFormKeepsTheWindowBelowFromInputUntilItCloses()
        {
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            var list = new EntityListForm("account", "account", null);
            var picker = new EntityListForm("contact", "contact", null);
            list.Show();
            app.Show();
            try
            {
                Find<UIElementControl>((Control)list.Form).Focus();
                picker.ShowModal(list.Form);
                Find<UIElementControl>((Control)picker.Form).Focus();
                Application.DoEvents();
                // A click on the home list behind the login screen opened a list.
                Assert.False(((Control)list.Form).Enabled);
                picker.Form.Close();
                Assert.True(((Control)list.Form).Enabled);
                // Under Mono no window took the focus back, so Ctrl+S did nothing until the form was clicked.
                Assert.True(((Control)list.Form).ContainsFocus);
            }
            finally
            {
                list.Form.Close();
                app.Hide();
            }
        }

        [Fact]
        public void AFormKeepsTheKeysWhenItsLookupDropDownCloses()
        {
            // The edit form stays cached for later tests: it is made with its texts, as the program makes it.
            Localization.Initialize(Configuration.Instance);
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            var list = new EntityListForm("salesorder", "salesorder", null);
            list.Show();
            var form = FormManager.Instance.ShowNewDialog("salesorder", null);
            app.Show();
            try
            {
                var view = Find<Renvaren.UI.WindowsMobile.DetailViewEx>((Control)form.Form);
                var customer = view.Items.First(i => i.Name == "customerid");
                // A click on the field's picker end opens its drop-down list of customers, which takes the focus.
                var r = view.GetItemBounds(customer);
                Cursor.Position = view.PointToScreen(new Point(r.Right - 10, r.Top + r.Height / 2));
                var click = new MouseEventArgs(MouseButtons.Left, 1, r.Right - 10, r.Top + r.Height / 2, 0);
                foreach (var name in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(Control).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(view, new object[] { click });
                Application.DoEvents();
                Assert.True(app.Controls.OfType<Renvaren.UI.WindowsMobile.ListView>().Single().ContainsFocus);
                // A picked row closes it so (InlineLookupController.AddSelectionToItem).
                ((Renvaren.UI.IDetailItemInlineLink)customer).ClosePopup();
                Application.DoEvents();
                // Under Mono the focus went to the list beside, so Ctrl+S after a pick did nothing until the form was clicked.
                Assert.True(((Control)form.Form).ContainsFocus);
            }
            finally
            {
                form.Form.Close();
                list.Form.Close();
                app.Hide();
            }
        }

        [Fact]
        public void TheSearchBarsClearButtonCanBeClickedWhileItsEditorIsOpen()
        {
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            var list = new EntityListForm("account", "account", null);
            list.Show();
            app.Show();
            try
            {
                var listView = Find<Renvaren.UI.WindowsMobile.ListView>((Control)list.Form);
                var uiList = typeof(Renvaren.UI.WindowsMobile.ListView).GetField("m_uiList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(listView);
                var search = (Renvaren.UI.WindowsMobile.UISearchPanel)uiList.GetType().GetProperty("SearchPanel").GetValue(uiList);
                var host = search.ElementContainer;
                search.Focus();
                Application.DoEvents();
                Find<TextBox>(host).Text = "Con";
                Assert.Equal("Con", search.Text);
                // The clear button stands at the right end of the bar, beside the editor, once there is a text.
                var clear = search.ActualLocation;
                clear.Offset(search.ContentRectangle.Right - 5, search.Height / 2);
                Assert.Null(host.GetChildAtPoint(clear));
                var click = new MouseEventArgs(MouseButtons.Left, 1, clear.X, clear.Y, 0);
                foreach (var name in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(UIElementControl).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(host, new object[] { click });
                Assert.Equal("", search.Text);
            }
            finally
            {
                list.Form.Close();
                app.Hide();
            }
        }

        [Fact]
        public void AToastsBarIsDrawnInTheStylesColour()
        {
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            app.Show();
            try
            {
                app.ShowToast("Send laptop specifications", null);
                var bar = Find<Renvaren.UI.WindowsMobile.Controls.Snackbar>(app);
                bar.Refresh();
                Application.DoEvents();
                // A point of the bar right of its label, as the screen shows it.
                using (var bitmap = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(bar.PointToScreen(new Point(bar.Width - 20, bar.Height / 2)), Point.Empty, new Size(1, 1));
                    Color style = Renvaren.UI.WindowsMobile.Platform.AppStyle.SnackbarBackground;
                    Assert.Equal(style.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                }
            }
            finally
            {
                app.Hide();
            }
        }
    }
}
