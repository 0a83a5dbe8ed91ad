using System;
using System.Collections.Generic;
using System.Reflection;
using MobileCrm.Data;
using Renvaren.UI;
using Renvaren.UI.WindowsMobile.UIElements;
using Renvaren.UIElements;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Platform faults seen by use on the sales documents, the About screen and the form stack.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class PlatformFollowUpTests : IDisposable
    {
        readonly DataTests m_data = new DataTests();

        public PlatformFollowUpTests()
        {
            Renvaren.UI.Platform.GetLocalizedString = Localization.Get;
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            var style = Renvaren.UI.Platform.CreateAppStyleDelegate();
            style.SetDefault(true);
            Renvaren.UI.Platform.Instance.AppStyle = style;
        }

        public void Dispose()
        {
            m_data.Dispose();
        }

        [Fact]
        public void ACellAnchoredLeftAndRightStretchesWithTheRow()
        {
            using (var listView = new Renvaren.UI.WindowsMobile.ListView())
            {
                int row = listView.AddTemplate("Row", -1, 320, 96, 0);
                listView.AddCell(row, ListCellKind.Label, "ProductTitleAndVersion", false, "ProductTitleAndVersion", new[] { 10, 6, 300, 30 }, ListCellAnchor.Top | ListCellAnchor.Left | ListCellAnchor.Right, null);
                var list = (UIAdvancedList)typeof(Renvaren.UI.WindowsMobile.ListView).GetField("m_uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listView);
                var template = list.Templates[row];
                var setWidth = typeof(UIRowTemplate).GetMethod("SetRenderWidth", BindingFlags.NonPublic | BindingFlags.Instance);
                setWidth.Invoke(template, new object[] { 320 });
                int narrow = ((UIElement)template.Children[0]).Layout.GetBounds(new System.Drawing.Size(320, 96)).Width;
                setWidth.Invoke(template, new object[] { 640 });
                int wide = ((UIElement)template.Children[0]).Layout.GetBounds(new System.Drawing.Size(640, 96)).Width;
                Assert.Equal(narrow + 320, wide);
            }
        }

        [Fact]
        public void ANumberBoxSelectsItsValueWhenEntered()
        {
            using (var form = new System.Windows.Forms.Form())
            using (var view = new Renvaren.UI.WindowsMobile.DetailViewEx { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                var quantity = view.CreateItem(typeof(IDetailItemNumeric));
                quantity.Value = 10m;
                view.InsertItem(-1, quantity, null);
                view.SelectedItem = (Renvaren.Controls.DetailView.Item)quantity;
                var box = (Renvaren.Controls.NumericUpDown.NumericUpDown)view.GetControl(typeof(Renvaren.Controls.NumericUpDown.NumericUpDown));
                Assert.Equal(0, box.SelectionStart);
                Assert.Equal(box.Text.Length, box.SelectionLength);
            }
        }

        [Fact]
        public void AFormCoveredByTwoOthersStaysOpen()
        {
            var forms = new List<IForm>();
            for (int i = 0; i < 3; i++)
            {
                forms.Add(Renvaren.UI.FormFactory.Create());
                forms[i].Show();
            }
            Assert.True(forms[0].Visible);
            for (int i = 2; i >= 0; i--)
                forms[i].Close();
            Assert.False(forms[0].Visible);
        }

        [Fact]
        public void ANumberBoxShowsItsValueAgainAfterTheFormIsCleared()
        {
            using (var form = new System.Windows.Forms.Form())
            using (var view = new Renvaren.UI.WindowsMobile.DetailViewEx { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                var quantity = view.CreateItem(typeof(IDetailItemNumeric));
                quantity.Value = 3m;
                view.InsertItem(-1, quantity, null);
                view.SelectedItem = (Renvaren.Controls.DetailView.Item)quantity;
                view.ClearContents();
                quantity.Value = 3m;
                var box = (Renvaren.Controls.NumericUpDown.NumericUpDown)view.GetControl(typeof(Renvaren.Controls.NumericUpDown.NumericUpDown));
                Assert.NotEqual(string.Empty, box.Text);
            }
        }
    }
}
