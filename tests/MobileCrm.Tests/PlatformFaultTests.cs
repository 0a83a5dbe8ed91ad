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
    /// list cells bound to a record, button panels of selected rows. The platform runs as Program.Main
    /// starts it, on the first-start configuration.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class PlatformFaultTests : IDisposable
    {
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmPlatformTests-" + Guid.NewGuid().ToString("N"));

        public PlatformFaultTests()
        {
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            Renvaren.UI.Platform.Instance.AppStyle = Renvaren.UI.Platform.CreateAppStyleDelegate();
            Renvaren.UI.Platform.Instance.AppStyle.SetDefault(true);
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            Configuration.Instance.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            Metadata.ClearCache();
        }

        public void Dispose()
        {
            Metadata.ClearCache();
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void MessageBoxRowsAreDrawnWithoutACellStyle()
        {
            using (var parent = new Control())
            using (var box = new Renvaren.UI.WindowsMobile.ModalMessageBox(parent, "InvalidURL", false, null, new[] { "OK" }))
            {
                var list = (UIAdvancedList)typeof(Renvaren.UI.WindowsMobile.ModalMessageBox).GetField("m_uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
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
            account.TrySetValue("parentaccountid", parent);
            int index;
            Assert.True(account.TryGetPropertyIndex("parentaccountid", out index));

            var type = typeof(UIAdvancedList).Assembly.GetType("Renvaren.UI.WindowsMobile.UIElements.UILabelCell");
            var cell = (UIElement)Activator.CreateInstance(type, true);
            type.GetMethod("DataBind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cell, new object[] { (1000 + index).ToString(), false });
            cell.DataContext = new List<DynamicEntity> { account };
            Assert.Equal("Parent Ltd", type.GetProperty("Text").GetValue(cell));
        }

        [Fact]
        public void SelectedRowGetsItsButtonPanel()
        {
            using (var listView = new Renvaren.UI.WindowsMobile.ListView())
            {
                int row = listView.AddTemplate("Row", -1, 320, 40, 0);
                int cell = listView.AddCell(row, ListCellKind.ButtonPanel, "Open", true, "Open", new[] { 8, 40, 96, 44 }, ListCellAnchor.Bottom | ListCellAnchor.Left, null);
                Assert.Equal(0, cell);
            }
        }
    }
}
