/*
 * Wires the shared UI layer to the Android app form. Intialize installs the image provider and the
 * form-creation and toast hooks, the MainForm setter keeps the status-bar hook tied to the current
 * main form, and the other members forward panel widths and UI-thread work to the single AppForm.
 */
namespace Renvaren.UI.MonoDroid
{
    using System;
    using Android.Content;
    using Android.Widget;

    /// <summary>
    /// Routes the platform-neutral Renvaren.UI.FormFactory hooks to Android forms; Intialize must
    /// run once AppForm.Instance exists, since it reads its Context.
    /// </summary>
    public static class FormFactory
    {
        static BaseForm _mainForm;

        public static void Intialize(string imageResourcePath)
        {
            BaseForm.ImageProvider = new ImageFactory(imageResourcePath, AppForm.Instance.Context);
            // The lambdas read AppForm.Instance on every call, so each new form takes the Context
            // of whatever instance exists then.
            Renvaren.UI.FormFactory.Create = () => { return new BaseForm(AppForm.Instance.Context); };
            Renvaren.UI.FormFactory.ShowToastInfo = (string text, string imageName) => { return AppForm.Instance.ShowToastInfo(text, ToastLength.Long, imageName); };
        }

        public static BaseForm MainForm
        {
            get
            {
                return _mainForm;
            }
            set
            {
                _mainForm = value;
                // The cast gives the conditional a delegate type; setting MainForm to null clears
                // the status-bar hook.
                Renvaren.UI.FormFactory.SetupStatusBar = _mainForm != null ? _mainForm.SetupStatusBar : (Action<string>)null;
            }
        }

        public static int Panel0Width
        {
            get
            {
                return AppForm.Instance._width0;
            }
            set
            {
                // Without an app form the new width is dropped.
                if (AppForm.InstanceExists)
                    AppForm.Instance._width0 = value;
            }
        }

        public static int Panel1Width
        {
            get
            {
                return AppForm.Instance._width1;
            }
            set
            {
                if (AppForm.InstanceExists)
                    AppForm.Instance._width1 = value;
            }
        }

        public static void InvokeOnUIThread(Action action)
        {
            var appForm = AppForm.SafeInstance;
            // With no app form the action is dropped, not queued.
            if (appForm != null)
                appForm.Post(action);
        }
    }
}
