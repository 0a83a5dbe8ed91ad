/*
 * Each test builds a small piece of the WinForms platform layer and checks one behavior. Where the
 * platform keeps the state in private fields and methods, the tests reach them through reflection.
 * The constructor sets up localized strings, the platform, the form factory and a default app
 * style for each test, on a fresh DataTests data set that Dispose releases. Several tests read the
 * UIAdvancedList that a ListView or message box keeps in its m_uiList field, to inspect row
 * templates and cell layouts. One test replaces the static screen scale and restores it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MobileCrm.Data;
using Renvaren.UI;
using Renvaren.UI.WindowsMobile.UIElements;
using Renvaren.UIElements;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Faults of the WinForms platform that ended the program or hid what it computed: message-box rows,
    /// list cells bound to a record, button panels of selected rows, the map and tour plan, forms shown
    /// again, stretched row cells, number boxes and stacked forms. The platform runs as
    /// Program.Main starts it, on the first-start database that DataTests makes.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class PlatformFaultTests : IDisposable
    {
        readonly DataTests m_data = new DataTests();

        public PlatformFaultTests()
        {
            // Points the platform's string lookup at the application's localization before any
            // control asks for text.
            Renvaren.UI.Platform.GetLocalizedString = Localization.Get;
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            var style = Renvaren.UI.Platform.CreateAppStyleDelegate();
            // The style gets its defaults before it is installed on the platform instance.
            style.SetDefault(true);
            Renvaren.UI.Platform.Instance.AppStyle = style;
        }

        public void Dispose()
        {
            m_data.Dispose();
        }

        [Fact]
        public void MessageBoxRowsAreDrawnWithoutACellStyle()
        {
            using (var parent = new Control())
            using (var box = new Renvaren.UI.WindowsMobile.ModalMessageBox(parent, "InvalidURL", false, null, new[] { "OK" }))
            {
                var list = (UIAdvancedList)typeof(Renvaren.UI.WindowsMobile.ModalMessageBox).GetField("m_uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                // The template chosen for the first row must be the list's first template, as one
                // that has no cell style.
                var row = list.ListView.DataTemplateSelector.SelectTemplate(list.GetObject(0), 0);
                Assert.Same(list.Templates[0], row);
            }
        }

        [Fact]
        public void ListCellBoundPastTheOffsetShowsTheFormattedValue()
        {
            var parent = new DynamicEntity("account");
            parent.InitializeNewEntity();
            parent.TrySetValue("name", "Parent Ltd");
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            // The parent account is stored directly as the parentaccountid value, and neither
            // account is saved.
            account.TrySetValue("parentaccountid", parent);
            int index;
            Assert.True(account.TryGetPropertyIndex("parentaccountid", out index));

            var type = typeof(UIAdvancedList).Assembly.GetType("Renvaren.UI.WindowsMobile.UIElements.UILabelCell");
            var cell = (UIElement)Activator.CreateInstance(type, true);
            // The binding key is 1000 plus the property's index; for example, index 5 binds as
            // "1005", and the cell must still resolve it to that property.
            type.GetMethod("DataBind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cell, new object[] { (1000 + index).ToString(), false });
            // The data context is a list holding the account, and the label text must become the
            // parent's name.
            cell.DataContext = new List<DynamicEntity> { account };
            Assert.Equal("Parent Ltd", type.GetProperty("Text").GetValue(cell));
        }

        [Fact]
        public void SelectedRowGetsItsButtonPanel()
        {
            using (var listView = new Renvaren.UI.WindowsMobile.ListView())
            {
                // AddTemplate returns the new template's index: a 320 by 40 row.
                int row = listView.AddTemplate("Row", -1, 320, 40, 0);
                int cell = listView.AddCell(row, ListCellKind.ButtonPanel, "Open", true, "Open", new[] { 8, 40, 96, 44 }, ListCellAnchor.Bottom | ListCellAnchor.Left, null);
                // The button panel is the template's first cell, so it must get index 0.
                Assert.Equal(0, cell);
            }
        }
    
        [Fact]
        public void AClosedFormIsShownAgain()
        {
            IForm form = Renvaren.UI.FormFactory.Create();
            int closed = 0;
            // Counts FormClosed raises across both rounds.
            form.FormClosed += (s, e) => closed++;
            form.Show();
            form.Close();
            form.Show();
            form.Close();
            // Each show and close round must raise FormClosed exactly once.
            Assert.Equal(2, closed);
        }

        [Fact]
        public void TourPlanOpensWithItsMapAndCloses()
        {
            var tourPlan = new MobileCrm.Controllers.RoutePlannerForm("Tour plan", null);
            tourPlan.Show();
            // The route planner's first view must implement IRoutePlanView.
            Assert.IsAssignableFrom<IRoutePlanView>(tourPlan.Form[0]);
            tourPlan.Form.Close();
        }

        [Fact]
        public void ACellAnchoredLeftAndRightStretchesWithTheRow()
        {
            using (var listView = new Renvaren.UI.WindowsMobile.ListView())
            {
                int row = listView.AddTemplate("Row", -1, 320, 96, 0);
                // A label at 10,6 that is 300 wide, anchored left and right so it grows with the
                // row.
                listView.AddCell(row, ListCellKind.Label, "ProductTitleAndVersion", false, "ProductTitleAndVersion", new[] { 10, 6, 300, 30 }, ListCellAnchor.Top | ListCellAnchor.Left | ListCellAnchor.Right, null);
                var list = (UIAdvancedList)typeof(Renvaren.UI.WindowsMobile.ListView).GetField("m_uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listView);
                var template = list.Templates[row];
                var setWidth = typeof(UIRowTemplate).GetMethod("SetRenderWidth", BindingFlags.NonPublic | BindingFlags.Instance);
                // Sets the row's render width to its design width of 320, then to 640, measuring
                // the cell after each one.
                setWidth.Invoke(template, new object[] { 320 });
                int narrow = template.Children[0].Layout.GetBounds(new System.Drawing.Size(320, 96)).Width;
                setWidth.Invoke(template, new object[] { 640 });
                int wide = template.Children[0].Layout.GetBounds(new System.Drawing.Size(640, 96)).Width;
                // Widening the row by 320 must widen the cell by the same amount; if it measures
                // 300 at 320, it must measure 620 at 640.
                Assert.Equal(narrow + 320, wide);
            }
        }

        [Fact]
        public void AScrollableRowOnAScaledScreenIsLaidOutAtItsScaledDesignWidth()
        {
            // A screen at 192 dpi: design units count twice.
            var scale = typeof(Constants).GetField("s_scale", BindingFlags.NonPublic | BindingFlags.Static);
            // The scale is static and shared by later tests, so the current value is kept for the
            // finally block.
            object screen = scale.GetValue(null);
            scale.SetValue(null, new System.Drawing.SizeF(2, 2));
            try
            {
                using (var listView = new Renvaren.UI.WindowsMobile.ListView { IsHorizontalScrollEnabled = true })
                {
                    int row = listView.AddTemplate("Row", -1, 320, 40, 0);
                    listView.AddCell(row, ListCellKind.Label, "ProductTitleAndVersion", false, "ProductTitleAndVersion", new[] { 10, 6, 300, 30 }, ListCellAnchor.Top | ListCellAnchor.Left | ListCellAnchor.Right, null);
                    var list = (UIAdvancedList)typeof(Renvaren.UI.WindowsMobile.ListView).GetField("m_uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listView);
                    var template = list.Templates[row];
                    // A 480 list is narrower than the 640 scaled design, so the row keeps its design width and scrolls.
                    typeof(UIRowTemplate).GetMethod("SetRenderWidth", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(template, new object[] { 480 });
                    // 300 design units times the scale of 2 give a width of 600.
                    Assert.Equal(600, template.Children[0].Layout.Width);
                }
            }
            finally
            {
                scale.SetValue(null, screen);
            }
        }

        [Fact]
        public void ANumberBoxSelectsItsValueWhenEnteredAndShowsItAgainAfterTheFormIsCleared()
        {
            using (var form = new System.Windows.Forms.Form())
            using (var view = new Renvaren.UI.WindowsMobile.DetailViewEx { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                var quantity = view.CreateItem(typeof(IDetailItemNumeric));
                // The value is set before the item is inserted, and the item is selected after the
                // form is shown.
                quantity.Value = 10m;
                view.InsertItem(-1, quantity, null);
                view.SelectedItem = (Renvaren.Controls.DetailView.Item)quantity;
                // GetControl returns the NumericUpDown that edits the selected item.
                var box = (Renvaren.Controls.NumericUpDown.NumericUpDown)view.GetControl(typeof(Renvaren.Controls.NumericUpDown.NumericUpDown));
                Assert.Equal(0, box.SelectionStart);
                // The whole text must be selected: starting at 0 and as long as the text.
                Assert.Equal(box.Text.Length, box.SelectionLength);

                // A form that reloads a saved line clears its items first, then sets the same value again.
                view.ClearContents();
                quantity.Value = 10m;
                // Setting the same value 10 again after ClearContents must put text back into the
                // box.
                Assert.NotEqual(string.Empty, box.Text);
            }
        }

        [Fact]
        public void AFormWithoutSeparatorsSaysSo()
        {
            using (var view = new Renvaren.UI.WindowsMobile.DetailViewEx { SeparatorColor = System.Drawing.Color.LightGray })
            {
                // The property must read back each value that is set, in both directions, while a
                // separator color is set.
                view.ShowSeparators = false;
                Assert.False(view.ShowSeparators);
                view.ShowSeparators = true;
                Assert.True(view.ShowSeparators);
            }
        }

        [Fact]
        public void ALinkLeftEnabledAsMadeOpensOnAClick()
        {
            using (var form = new System.Windows.Forms.Form { ClientSize = new System.Drawing.Size(400, 300) })
            using (var view = new Renvaren.UI.WindowsMobile.DetailViewEx { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                form.Controls.Add(view);
                // As TaskForm.AddLinkToMarkup adds its link: made by the view, given a handler, its enabled state left as made.
                var link = view.CreateItem<IDetailItemLink>();
                link.Value = "Markup Image";
                int clicks = 0;
                // The handler counts the clicks that reach it.
                link.Handler = new MobileCrm.UI.SimpleLinkItemHandler { ClickCallback = (value, textClick) => clicks++ };
                view.InsertItem(0, link, null);
                form.Show();

                // A click on the link's picker end.
                var r = view.GetItemBounds(view.Items[0]);
                // The cursor is moved to the same point as the event, converted to screen
                // coordinates.
                Cursor.Position = view.PointToScreen(new System.Drawing.Point(r.Right - 10, r.Top + r.Height / 2));
                var click = new MouseEventArgs(MouseButtons.Left, 1, r.Right - 10, r.Top + r.Height / 2, 0);
                foreach (var name in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { click });
                // One click on the picker end must reach the handler once.
                Assert.Equal(1, clicks);
            }
        }

        [Fact]
        public void AFormCoveredByTwoOthersStaysOpen()
        {
            var forms = new List<IForm>();
            for (int i = 0; i < 3; i++)
            {
                forms.Add(Renvaren.UI.FormFactory.Create());
                // Each form is shown after the one before it, so form 0 ends up covered by two
                // others.
                forms[i].Show();
            }
            // The bottom form is still visible while it is covered.
            Assert.True(forms[0].Visible);
            for (int i = 2; i >= 0; i--)
                forms[i].Close();
            // Closing from the top down also closes the bottom form.
            Assert.False(forms[0].Visible);
        }
    }
}
