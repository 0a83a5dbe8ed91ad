/*
 * Shows a modal form that draws the API call chart in an embedded HTML page and lets the user
 * clear the call history or all counts. Initialize builds the commands and the document view, then
 * calls ReloadChart, which loads the page. When the page reports that it has loaded,
 * OnDocumentLoaded serializes ApiCallLogger data and passes it to the page's drawChart script.
 * Each menu action changes the logger and then reloads the page the same way.
 */
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;


namespace MobileCrm.Controllers
{
    public class ApiCallLoggerForm : FormController
    {
        /// <summary>
        /// The order of these values must match menuActions, because the index chosen in the
        /// message box is cast straight to MenuActions.
        /// </summary>
        internal enum MenuActions
        {
            ClearHistory,
            ClearAll
        }

        readonly string[] menuActions =
        {
            "Clear History" ,
            "Clear All"
        };

        public static void Show(IForm parentForm)
        {
            var form = new ApiCallLoggerForm();
            form.ShowModal(parentForm);
        }

        IJavascriptBridge m_bridge;
        IDocumentView m_view;

        private ApiCallLoggerForm()
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The primary command opens a choice box on the UI thread, and the selected index
            // picks the menu action.
            m_form.PrimaryCommand = CommandFactory.Create(this, "Select", ". . .", f =>
            {
                IForm form = m_form;
                if (form is object)
                {

                    form.InvokeOnUIThread(obj =>
                    {
                        form.MessageBox(index =>
                        {
                            f.DoMenuAction(0, (MenuActions)index);
                        }, "Select", true, "Cancel", this.menuActions);
                    });

                }
            }
            );

            m_form.SecondaryCommand = Command.Create(this, "Help", f => Platform.Execute(PlatformAction.OpenUrl, "https://docs.example/wiki/API_calls"));

            m_form.Caption = "API Calls Overview";

            m_view = m_form.AddView<IDocumentView>("ApiCalls", "ApiCalls");
            m_bridge = m_view.CreateJavascriptBridge();

            ReloadChart();

        }

        

        void ReloadChart()
        {
            // The handler is attached before loading and removed by OnDocumentLoaded after one
            // run, so each reload draws the chart once.
            m_bridge.DocumentLoaded += OnDocumentLoaded;
            m_view.Load(WebController.MakeFullLocalOrContentUrl("/ApiCalls/ApiCallsForm.html", m_bridge), "text/html", null);
        }


        void OnDocumentLoaded(object sender, DocumentLoadedEventArgs e)
        {
            // The chart ends at the last logged call rather than at the current time; the
            // serialized JSON is itself passed through Json.Stringify before going into the script
            // call.
            string data = ApiCallLogger.GetData(ApiCallLogger.Instance.LastAccess).Serialize();
            m_bridge.InvokeScript("drawChart(" + Json.Stringify(data) + ")");
            m_bridge.DocumentLoaded -= OnDocumentLoaded;
        }

        void DoMenuAction(int action, MenuActions reportType)
        {
            switch (reportType)
            {
                case MenuActions.ClearHistory:
                    ApiCallLogger.Instance.ClearHistory();
                    break;
                case MenuActions.ClearAll:
                    ApiCallLogger.Instance.Reset();
                    break;
            }
            // Reloads after either action so the chart shows the changed counts.
            ReloadChart();
        }
    }

}
