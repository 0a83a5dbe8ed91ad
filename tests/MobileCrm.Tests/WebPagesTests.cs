using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Web pages: the address the record's detail form opens (ContactDetailList) names the page that
    /// the build copies beside the program, and the commands that page calls are registered on its bridge.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class WebPagesTests : IDisposable
    {
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmWebTests-" + Guid.NewGuid().ToString("N"));

        public WebPagesTests()
        {
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
        }

        public void Dispose()
        {
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void DetailFormAddressNamesThePageBesideTheProgram()
        {
            var uri = new Uri(WebController.MakeLocalOrContentUrl("/ContactDetail/index.html?x=1"));

            Assert.Equal("", uri.Host);
            Assert.Equal("?x=1", uri.Query);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "ContactDetail", "index.html"), uri.LocalPath);
            Assert.True(File.Exists(uri.LocalPath));
        }
    
        [Fact]
        public void DetailPageCommandsAreRegisteredOnTheBridge()
        {
            var bridge = new CommandBridge();
            bridge.RegisterCommandsForObject(new ContactDetailList());

            Assert.Equal(new[] { "getData", "getImageColor" }, new SortedSet<string>(bridge.Commands.Keys));
        }

        /// <summary>
        /// Opens a new account form, joins a page's form handler to a bridge as a web tab on the form does, and
        /// hands the page's "insert" of an item into the form's first detail view to it.
        /// </summary>
        static void InsertFromThePage(string item, Action<IDetailView> check)
        {
            using (new ConfigurationTests())
            {
                var form = FormManager.Instance.ShowNewDialog("account", null);
                try
                {
                    var bridge = new CommandBridge();
                    var handler = Activator.CreateInstance(typeof(WebController).Assembly.GetType("MobileCrm.UI.Web.EntityFormHandler"), form, new List<string>());
                    handler.GetType().GetMethod("RegisterCommands", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, new object[] { bridge });
                    var view = ((DetailViewController)form.Controllers[0]).DetailViews[0];
                    bridge.Commands["detailViewAction"]("{\"viewName\":\"" + view.Name + "\",\"action\":\"insert\",\"index\":\"0\"," + item + "}", null, null);
                    check(view);
                }
                finally
                {
                    form.Form.Close();
                }
            }
        }

        [Fact]
        public void AnItemThePageInsertsIsOnTheForm()
        {
            InsertFromThePage("\"_type\":\"TextBox\",\"name\":\"nickname\",\"label\":\"Nickname\"",
                view => Assert.Equal("Nickname", view[0].Label));
        }

        [Fact]
        public void ADropDownThePageInsertsKeepsItsList()
        {
            InsertFromThePage("\"_type\":\"Link\",\"name\":\"size\",\"label\":\"Size\",\"listDropDownFormat\":\"0\",\"listDataSource\":{\"Small\":\"S\",\"Large\":\"L\"}",
                // The empty field shows the text its handler gives for no value, as the view draws it.
                view => Assert.Equal("Click to select", ((IDetailItemLink)view["size"]).Handler.FormatValue(null)));
        }

        /// <summary>Keeps the commands registered on it; the page side is not run here.</summary>
        class CommandBridge : IJavascriptBridge
        {
            public readonly Dictionary<string, JavascriptCallback> Commands = new Dictionary<string, JavascriptCallback>();
            public bool IsDocumentLoaded => false;
            public bool ReportInnerFrameLoads { get; set; }
            public event EventHandler<DocumentLoadedEventArgs> DocumentLoaded { add { } remove { } }
            public event EventHandler<DocumentLoadStartedEventArgs> DocumentLoadStarted { add { } remove { } }
            public void RegisterCallback(string command, JavascriptCallback callback) => Commands[command] = callback;
            public void ExposeObject(string jsObject, object obj, Func<object, string> stringify, Action<string, object> parse) { }
            public object GetExposedObject(string jsObject) => null;
            public void InvokeScript(string jsScript, Action<object> resultCallback = null, Action<string> errorCallback = null) { }
            public string MakeContentUrl(string contentPath) => contentPath;
        }
    }
}
