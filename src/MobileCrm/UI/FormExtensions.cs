/*
 * Extension helpers that localize text ids and forward to the form's MessageBox or ShowPleaseWait,
 * wrap message boxes as tasks, and pass errors to a logger the host assigns.
 */
using System;
using System.Linq;
using MobileCrm.Data;
using Renvaren.UI;


namespace MobileCrm.UI
{
    public static class FormExtensions
    {
        /// <summary>
        /// Receives the error object and the terminating flag; while it is null, Log does nothing.
        /// </summary>
        public static Action<object, bool> Logger;

        public static void SayText(this IForm form, string text)
        {
            form.MessageBox(null, text, true, null, Localization.Get("Cmd.Ok"));
        }

        public static void SayError(this IForm form, Exception exception)
        {
            SayError(form, exception, false);
        }

        public static void SayError(this IForm form, Exception exception, bool log)
        {
            if (log)
                Log(exception, false);
            // A null exception still shows a box, with the fixed text "Error".
            form.MessageBox(null, exception != null? exception.GetExtendedMessage(false) : "Error", true, null, Localization.Get("Cmd.Ok"));
        }

        public static void SayLocalizedText(this IForm form, string msgId)
        {
            string text = Localization.Get("Alert", msgId);
            SayText(form, text);
        }

        public static void AskSave(this IForm form, Action<int> callback)
        {
			// The continue-edit text goes in the slot the other helpers fill with default text;
			// save-and-close and discard are the buttons, and the callback gets the pressed index.
			form.MessageBox(callback, form.Caption, false, Localization.Get("Cmd.ContinueEdit"), Localization.Get("Cmd.SaveClose"), Localization.Get("Cmd.Discard"));
        }

        public static void MessageBox(this IForm form, Action<int> callback, string titleId, string defaultTextId, params string[] itemsId)
        {
            string title = Localization.Get(titleId);
            // A null defaultTextId stays null rather than being looked up.
            string defaultText = defaultTextId == null ? null : Localization.Get(defaultTextId);
            string[] items = itemsId.Select(s => Localization.Get(s)).ToArray();
            form.MessageBox(callback, title, false, defaultText, items);
        }

        /// <summary>
        /// The message box as a task giving the index of the pressed button.
        /// </summary>
        public static System.Threading.Tasks.Task<int> MessageBoxAsync(this IForm form, string title, bool multiline, params string[] buttons)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<int>();
            // TrySetResult keeps a second callback from throwing; if the form never calls back,
            // the task never completes.
            form.MessageBox(i => tcs.TrySetResult(i), title, multiline, null, buttons);
            return tcs.Task;
        }

        /// <summary>
        /// SayText as a task that ends when the message is closed.
        /// </summary>
        public static System.Threading.Tasks.Task SayTextAsync(this IForm form, string text)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            form.MessageBox(i => tcs.TrySetResult(true), text, true, null, Localization.Get("Cmd.Ok"));
            return tcs.Task;
        }

        public static IDisposable ShowLocalizedWait(this IForm form, string titleId)
        {
            string title = Localization.Get(titleId);
            // The object from ShowPleaseWait is returned unchanged, so the caller handles it
            // exactly as that call's result.
            return form.ShowPleaseWait(title);
        }

        public static void Log(this object error, bool terminating = false)
        {
            // Copied to a local so the delegate tested for null is the one invoked.
            var logger = Logger;
            if (logger != null)
                logger(error, terminating);
        }
    }
}
