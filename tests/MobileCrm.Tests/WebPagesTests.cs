using System;
using System.IO;
using MobileCrm.UI.Controllers;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// The web pages job: the address the record's detail form opens (ContactDetailList) names the page that
    /// the build copies beside the program.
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
    }
}
