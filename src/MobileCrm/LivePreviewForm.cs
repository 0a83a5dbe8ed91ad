/*
 * Modal form that connects the app to a live preview session, either from a PIN typed into a text
 * box or from a QR code read by the platform barcode scanner. Both paths end in Connect, which
 * shows a wait indicator and calls HotReloadClient.Connect. Back on the UI thread, it then either
 * shows the error or closes the form. Show runs the caller's callback whenever the form closes,
 * and the scanner is created on first use and released on dispose.
 */
using System;
using System.Linq;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Data;

namespace MobileCrm
{
    public class LivePreviewForm : FormController
    {
        private readonly IForm _parent;
        private IBarcodeScanner _scanner;

        public LivePreviewForm(IForm parent)
        {
            _parent = parent;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _scanner != null)
            {
                _scanner.ScanCompleted -= OnScanSompleted;
                _scanner.Dispose();
                _scanner = null;
            }
            
            base.Dispose(disposing);
        }

        public static void Show(IForm parent, Action onClose)
        {
            LivePreviewForm form = new LivePreviewForm(parent);
            form.m_form.FormClosed += (s, e) => onClose?.Invoke();
            form.ShowModal(parent);
        }

        protected override void Initialize()
        {
            IDetailView view = (IDetailView)m_form.CreateView(typeof(IDetailView), null, null);
            view.ShowSeparators = false;
            // Redraw stays off while items are added and is turned back on before the view is
            // inserted as the form's first view.
            view.SetRedraw(false);

            view.AddItem<IDetailItemSeparator>(null, Localization.Get("LivePreviewForm.Title"), false, null, ControllerFactory.Instance.LoginTextStylePrimary);
            view.AddItem<IDetailItemSeparator>(null, Localization.Get("LivePreviewForm.Description"), false, null, ControllerFactory.Instance.LoginTextStyle);
            AddButton(view, "LivePreviewForm.ScanQR", ControllerFactory.Instance.LoginButtonStyleSecondary, StartScanner);
            AddSeparator(view);

            IDetailItemTextBox sessionSource = view.AddItem<IDetailItemTextBox>(null, Localization.Get("LivePreviewForm.EnterPIN"), false, null, ControllerFactory.Instance.LoginGenericStyle);
            sessionSource.Kind = ItemTextBoxKind.Plain;
            sessionSource.ImageButtonMode = ItemButtonMode.Mouse;
            // Any text-box button click in the view starts the scanner, so the PIN box's image
            // button is a second scan trigger.
            view.TextButtonClick += (o, e) => StartScanner();

            // The PIN is read when Connect is clicked, not when the form is built.
            AddButton(view, "Cmd.Connect", ControllerFactory.Instance.LoginButtonStylePrimary, () => Connect(sessionSource.Value));

            IAppStyle style = Platform.Instance.AppStyle;
            view.SetBackgroundColor(style.Surface);

            view.SetRedraw(true);
            m_form.InsertView(0, view);
            m_form.Caption = Localization.Get("Setup.LivePreview");
        }

        private void StartScanner()
        {
            // The scanner is created and subscribed once and reused by later scans; Dispose
            // unsubscribes and frees it.
            if (_scanner == null)
            {
                _scanner = Platform.GetService<IBarcodeScanner>();
                _scanner.ScanCompleted += OnScanSompleted;
            }
            _scanner.StartScan();
        }

        private void Connect(object sessionObj)
        {
            if (m_form == null)
            {
                // closed?
                return;
            }
            // Non-string or empty values do nothing, so an empty PIN or a blank scan leaves the
            // form open.
            if(sessionObj is string session && !string.IsNullOrEmpty(session))
            {
                IDisposable wait = m_form.ShowLocalizedWait("Msg.Connecting");
                // The continuation may run off the UI thread, so all form work is posted back to
                // it, and the wait is dismissed whatever the outcome.
                HotReloadClient.Connect(session, Configuration.Instance).ContinueWith(t =>
                {
                    m_form.InvokeOnUIThread(_ =>
                    {
                        wait.Dispose();
                        if (t.IsFaulted)
                        {
                            Form.SayText(HotReloadClient.GetExceptionMessage(t.Exception));
                        }
                        else
                        {
                            m_form.Close();
                        }
                    });
                });
            }
        }

        private void OnScanSompleted(object sender, ScanCompletedEventArgs e)
        {
            // Only the first barcode is used; a null or empty result is ignored.
            string value = e.Barcodes?.FirstOrDefault();
            if(!string.IsNullOrEmpty(value))
            {
                Connect(value);
            }
        }

        private IDetailItemButton AddButton(IDetailView detailView, string text, IDetailViewItemStyle style, Action action)
        {
            var button = detailView.AddItem<IDetailItemButton>(null, null, false, Localization.Get(text), style);
            button.Handler = new SimpleLinkItemHandler { ClickCallback = (o, t) => action() };
            if (button is IDetailItemEditorHeight height)
            {
                height.EditorDesiredHeight = 52;
            }

            return button;
        }

        private static void AddSeparator(IDetailView detailView)
        {
            detailView.AddItem<IDetailItemSeparator>(null, null, false, null, ControllerFactory.Instance.LoginButtonStyleTertiary);
        }
    }
}
