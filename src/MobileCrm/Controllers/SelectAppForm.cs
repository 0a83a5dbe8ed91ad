/*
 * Shows a modal list of app names as buttons and returns the chosen index to the awaiting caller.
 * ShowAsync creates the controller, opens it modally over the parent and awaits a task completion
 * source. Initialize lays out the header text and one button per app. A click stores that button's
 * index and closes the form, and OnFormClosed completes the task with the stored value.
 */
using Renvaren.UI;
using System;
using MobileCrm.Data.Logging.Usage;
using System.Threading.Tasks;
using MobileCrm.UI;


namespace MobileCrm.Controllers
{
    class SelectAppForm : FormController
    {
        private string[] m_apps;
        private int m_result;
        private TaskCompletionSource<int> m_resultTask;

        public SelectAppForm(string[] apps)
        {
            UsageLogger.LogUiNavigation("SelectApp", null, null);

            // -1 is the result if the form closes before any button stores an index.
            m_result = -1;
            m_resultTask = new TaskCompletionSource<int>();
            m_apps = apps;
        }

        protected override void Initialize()
        {
            IDetailView view = (IDetailView)m_form.CreateView(typeof(IDetailView), null, null);
            // Redraw stays off while items are added and is turned back on once the view is
            // complete.
            view.SetRedraw(false);

            ControllerFactory cf = ControllerFactory.Instance;
            IAppStyle style = Platform.Instance.AppStyle;

            view.AddItem(typeof(IDetailItemSeparator), null, string.Empty, false, null, cf.LoginGenericStyle, false);
            view.AddItem(typeof(IDetailItemSeparator), null, Localization.Get("LoginForm", "ChooseApp"), false, null, cf.LoginTextStylePrimary, false);
            view.AddItem(typeof(IDetailItemSeparator), null, Localization.Get("LoginForm", "ChooseAppInfo"), false, null, cf.LoginTextStyle, false);
            view.AddItem(typeof(IDetailItemSeparator), null, string.Empty, false, null, cf.LoginGenericStyle, false);

            for (int i = 0; i < m_apps.Length; i++)
            {
                IDetailItemButton item = (IDetailItemButton)view.AddItem(typeof(IDetailItemButton), null, null, false, m_apps[i], cf.LoginButtonStyleSecondary, false);

                // A C# for loop shares one i across iterations, so each button needs its own copy.
                // With three apps, capturing i directly would make every button report 3.
                int index = i;
                item.Handler = new SimpleLinkItemHandler
                {
                    ClickCallback = (o, t) => { SelectCommand(index); },
                };
            }

            view.ShowSeparators = false;
            view.SetBackgroundColor(style.Surface);
            view.SetRedraw(true);

            m_form.InsertView(0, view);
            m_form.IsCloseVisible = false;
        }

        public async static Task<int> ShowAsync(IForm parent, string[] apps)
        {
            SelectAppForm form = new SelectAppForm(apps);
            form.ShowModal(parent);
            return await form.m_resultTask.Task;
        }

        private void SelectCommand(int result)
        {
            m_result = result;
            // The index is stored first because the awaited result is only published from
            // OnFormClosed.
            m_form?.Close();
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            // This releases the await in ShowAsync. For example, it returns 1 after the second
            // button is clicked, or -1 if no button was clicked.
            m_resultTask.SetResult(m_result);
            base.OnFormClosed(sender, e);
        }
    }
}
