/*
 * Shows a full-screen web page that collects lead details and offers demo scenarios, after first
 * downloading the page's form configuration in the background. TryShow fetches the configuration
 * text off the UI thread and then opens the form modally; any failure along the way skips the form
 * and only logs a usage command. The page reads the stored configuration and the scenario names
 * through bridge callbacks. A chosen scenario is applied by downloading its customization,
 * database and blobs, which replace the app's configuration and data before the home screen
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.Data.Logging.Usage;
using System.Linq;
using MobileCrm.Data.Customization;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.Controllers.Wizard
{
    internal class CollectLeadForm : IFrameForm
    {
        /// <summary>
        /// Any exception, from the download or from showing the form, is caught and logged as a
        /// skip, so the caller never sees a failure.
        /// </summary>
        public static async void TryShow(IForm parentForm)
        {
            try
            {
                string hubspotConfig;
                // The using block ends before ShowModal, so the wait handle is released once the
                // download finishes and before the form appears.
                using (parentForm.ShowLocalizedWait("Msg.Loading"))
                {
                    hubspotConfig = await Task.Run(DownloadHubSpotFormConfig);
                }
                new CollectLeadForm(hubspotConfig).ShowModal(parentForm);
            }
            catch
            {
                UsageLogger.LogUiCommand("SkipCollectLead", "FirstLaunchForm");
            }
        }

        private DemoExperienceManager _demoManager = new DemoExperienceManager();
        private string _hubspotConfig;

        private CollectLeadForm(string hubspotConfig)
            : base(Localization.Get("FirstLaunchForm.TryDemo"), @"content://www/MakeHubspotLead.html", FormPlacementPolicy.AlwaysFullscreen, true)
        {
            _hubspotConfig = hubspotConfig;
            DocumentLoadSettings = WebDocumentLoadSettings.KeepOnError;
            m_form.IsCloseVisible = false;
        }

        protected override void InitializeJsBridge(IJavascriptBridge jsBridge)
        {
            jsBridge.ReportInnerFrameLoads = true;
            base.InitializeJsBridge(jsBridge);

            // Hands the page the raw configuration text downloaded in TryShow, unchanged.
            jsBridge.RegisterCallback("getHubspotConfig", (d, s, f) => { s(_hubspotConfig); });
            jsBridge.RegisterCallback("loadScenarios", async (d, s, f) =>
            {
                var scenarios = await _demoManager.GetDemoCustomizations();
                s(Json.Stringify(scenarios.Select(sc => sc.Name)));
            });
            // The callback argument is taken as the scenario name. Awaiting a 500 ms delay
            // together with the apply keeps the wait shown at least that long. An error from the
            // apply is logged and shown as a toast, and the form closes in either case.
            jsBridge.RegisterCallback("applyScenario", async (d, s, f) =>
            {
                using (m_form.ShowLocalizedWait("Downloading"))
                {
                    try
                    {
                        await Task.WhenAll(new List<Task> {
                            Task.Delay(500),
                            ApplyDemoCustomization(d) });
                    }
                    catch (Exception exc)
                    {
                        Platform.ExceptionLogger?.Invoke(exc);
                        FormFactory.ShowToastInfo(exc.Message, "Cmd.Error");
                    }
                }

                CloseForm();
            });
        }

        private static string DownloadHubSpotFormConfig()
        {
            HttpWebRequestSync request = HttpRequestFactory.Create("https://leads-web.example/CollectMobileCrmLeadFormConfig.json");
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// An unknown scenario name does nothing, and the caller still closes the form. The
        /// configuration is loaded first. The database is shut down before the new database and
        /// blobs are installed. Localization, images and the home screen are refreshed last, from
        /// the new configuration.
        /// </summary>
        private async Task ApplyDemoCustomization(string scenarioName)
        {
            var scenarios = await _demoManager.GetDemoCustomizations();
            var scenario = scenarios.FirstOrDefault(s => s.Name == scenarioName);
            if (scenario != null)
            {
                var config = Configuration.Instance;
                // The stream is disposed when this block ends, so the configuration must read it
                // within the InitializeLegacyConfig call.
                using (var customizationStream = await _demoManager.DownloadCustomization(scenario.Name, scenario.CustomizationPath))
                {
                    config.InitializeLegacyConfig(() => customizationStream);
                }
                AppDatabase.Shutdown();
                using (var dbStream = await _demoManager.DownloadCustomization(scenario.Name, scenario.DatabasePath))
                using (var blobsStream = await _demoManager.DownloadCustomization(scenario.Name, scenario.BlobsPath))
                {

                    Metadata.ClearCache();
                    ((AppDatabase)Database.Instance).InstallDemoDatabase(() => dbStream, () => blobsStream);
                }
                Localization.Initialize(config);
                Platform.Instance.CustomImagePath = config.GetCustomImageFolder("Images.MonoTouch", "Images.MonoTouch");
                HomeForm.Instance.ReloadHome(true);
            }
        }
    }
}
