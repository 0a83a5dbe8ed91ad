/*
 * Builds the welcome screen: a local web page above a panel of buttons for connecting to an
 * account, connecting by QR code and, on first launch, trying demo data. Each button routes its
 * choice to CloseWithResult, which opens the login form, starts the barcode scanner, or reports
 * null and hands over to the lead form. A scan, or a QR image picked through the document service,
 * arrives in OnScanSompleted, which turns Key=Value lines into a preset login before the login
 * form opens. The web controller's IsLoaded flag follows the form's load and close.
 */
using System;
using MobileCrm.Data.Logging;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.Controllers.Wizard
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Renvaren.UI;
    using MobileCrm.UI;
    using MobileCrm.UI.Controllers;

    /// <summary>
    /// Welcome form for first start of application
    /// With modes: Connect - Login form; Scan - opens QR Code scanner; SkipAndUseDemoData - form is closed and the demo is offered
    /// </summary>
    public class WelcomeForm : FormController
    {
        private readonly IForm _parent;
        private readonly bool _isFirstLaunch;
        private readonly Action<int?> _onWizardCompleted;
        private WebController _webController;
        /// <summary>
        /// Null when the platform offers no barcode scanner; in that case the QR button is not
        /// added and the scan branch is skipped.
        /// </summary>
        private IBarcodeScanner _scanner;

        private WelcomeForm(IForm parent, bool isFirstLaunch, Action<int?> onWizardCompleted)
        {
            if (isFirstLaunch)
            {
                UsageLogger.LogServiceOperation(UsageEventCategory.App_Started);
            }

            UsageLogger.LogUiNavigation("Open Welcome Form");

            _parent = parent;
            _isFirstLaunch = isFirstLaunch;
            _onWizardCompleted = onWizardCompleted;
        }

        /// <summary>
        /// The scanner's handlers are removed before the scanner is disposed, even if no scan was
        /// ever started.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_scanner != null)
                {
                    _scanner.ScanCompleted -= OnScanSompleted;
                    _scanner.Browse -= OnBrowse;
                    _scanner.Dispose();
                    _scanner = null;
                }

                _webController = null;
            }

            base.Dispose(disposing);
        }

        public static void Show(IForm parent, bool isFirstLaunch, Action<int?> onWizardCompleted)
        {
            var form = new WelcomeForm(parent, isFirstLaunch, onWizardCompleted);
            form.ShowModal(parent);
        }

        protected override void Initialize()
        {
            // With FixedSecondView, the button panel inserted second keeps its size, and the web
            // view inserted first gets the rest.
            var splitterView = (ISplitterView)m_form.CreateView(typeof(ISplitterView), null, null);
            splitterView.IsVertical = false;
            splitterView.IsSeparatorVisible = false;
            splitterView.Mode = SplitterViewMode.FixedSecondView;

            _webController = new WebController();
            var docView = (IDocumentView)_webController.CreateView(m_form, null, null);
            string url = WebController.MakeLocalOrContentUrl("/Welcome/index.html");
            _webController.Initialize(url);
            splitterView.InsertView(first: true, docView);

            var detailView = (IDetailView)m_form.CreateView(typeof(IDetailView), null, null);
            detailView.SetRedraw(false);

            AddButton(detailView, "ConnectToAccount", ControllerFactory.Instance.LoginButtonStylePrimary, WelcomeDialogResult.Connect);
            AddSeparator(detailView);

            // The QR button depends on the scanner service. ShowBrowseButton lets the scanner
            // offer picking an image instead, which is handled by OnBrowse.
            _scanner = Platform.GetService<IBarcodeScanner>();

            if (_scanner != null)
            {
                _scanner.ShowBrowseButton = true;
                AddButton(detailView, "ConnectToAccountQR", ControllerFactory.Instance.LoginButtonStyleSecondary, WelcomeDialogResult.ScanQRCode);
            }

            // The demo button exists only on first launch, and the close button is hidden then, so
            // the user has to choose.
            if (_isFirstLaunch)
            {
                AddSeparator(detailView);
                AddButton(detailView, "TryDemo", ControllerFactory.Instance.LoginButtonStyleTertiary, WelcomeDialogResult.SkipAndUseDemoData);
            }

            detailView.ShowSeparators = false;

            var style = Platform.Instance.AppStyle;
            detailView.SetBackgroundColor(style.Surface);
            detailView.SetRedraw(true);
            splitterView.InsertView(first: false, detailView);

            m_form.InsertView(0, splitterView);
            m_form.Caption = Localization.Get("Form", "WelcomeLabel");
            m_form.IsCloseVisible = !_isFirstLaunch;
        }

        protected override void Load()
        {
            base.Load();
            // IsLoaded is set after the base load and is cleared on close before the base close
            // handling runs.
            _webController.IsLoaded = true;
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            _webController.IsLoaded = false;
            base.OnFormClosed(sender, e);
        }


        private IDetailItemButton AddButton(IDetailView detailView, string value, IDetailViewItemStyle style, WelcomeDialogResult dialogResult)
        {
            var item = (IDetailItemButton)detailView.AddItem(
                typeof(IDetailItemButton),
                null, null, false,
                Localization.Get("WelcomeForm", value),
                style, false);

            item.Handler = new SimpleLinkItemHandler
            {
                ClickCallback = (o, t) => CloseWithResult(dialogResult)
            };

            // Only items that support a desired editor height get the height of 52; other items
            // keep their default height.
            if (item is IDetailItemEditorHeight itemEditorHeight)
            {
                itemEditorHeight.EditorDesiredHeight = 52;
            }

            return item;
        }

        private static void AddSeparator(IDetailView detailView)
        {
            detailView.AddItem(
                typeof(IDetailItemSeparator),
                null, null, false, null,
                ControllerFactory.Instance.LoginButtonStyleTertiary,
                false);
        }

        private void CloseWithResult(WelcomeDialogResult result)
        {
            // Connect opens the login form with no preset. For a scan, the handlers are attached
            // here and detached again in OnScanSompleted, so repeated scans don't stack
            // subscriptions.
            if (result == WelcomeDialogResult.Connect)
            {
                ShowLoginForm(login: null);
            }
            else if (result == WelcomeDialogResult.ScanQRCode && _scanner != null)
            {
                UsageLogger.LogUiCommand("ScanQRCode", "WelcomeForm");
                _scanner.ScanCompleted += OnScanSompleted;
                _scanner.Browse += OnBrowse;
                _scanner.StartScan();
            }
            else if (result == WelcomeDialogResult.SkipAndUseDemoData)
            {
                UsageLogger.LogUiCommand("SkipAndUseDemoData", "WelcomeForm");

                // Null tells the caller that no login happened. Closing this form and showing the
                // lead form both run on the UI thread.
                _onWizardCompleted?.Invoke(null);

                _parent.InvokeOnUIThread(_ =>
                {
                    m_form.Close();
                    CollectLeadForm.TryShow(_parent);
                });
            }
        }

        private void OnScanSompleted(object sender, ScanCompletedEventArgs e)
        {
            // The handlers come off first, so they are removed even when parsing throws or the
            // result is empty. A new scan must subscribe again.
            _scanner.ScanCompleted -= OnScanSompleted;
            _scanner.Browse -= OnBrowse;

            try
            {
                // Only the first barcode is used. An empty or missing barcode ends the method
                // without any message.
                string url = e.Barcodes.FirstOrDefault();

                if (!string.IsNullOrEmpty(url))
                {
                    bool bOrganization = false;

                    // Maps each accepted key, compared without regard to case, to the
                    // SimpleLoginInfo property it fills; lines with any other key are ignored.
                    var qrKeys = new Dictionary<string, string>()
                     {
                        {"Url", nameof(SimpleLoginInfo.OrganizationUrl)},
                       {"UserName", nameof(SimpleLoginInfo.UserLogin)},
                       {"Password", nameof(SimpleLoginInfo.Password)},
                       {"SavePassword", nameof(SimpleLoginInfo.SavePassword)},
                       {"UserMode", nameof(SimpleLoginInfo.UserMode)},
                       {"HomeRealm", nameof(SimpleLoginInfo.HomeRealm)}
                    };

                    var loginData = new SimpleLoginInfo();
                    var piCog = loginData.GetType().GetProperties();

                    using (var reader = new StringReader(url))
                    {
                        while (reader.ReadLine() is { } line)
                        {
                            // Splitting only on the first '=' keeps the whole value, even when
                            // the value itself contains '='.
                            var parts = line.Split(new[] { '=' }, 2);

                            if (parts.Length >= 2)
                            {
                                var name = qrKeys.FirstOrDefault(x => x.Key.Equals(parts[0], StringComparison.OrdinalIgnoreCase)).Value; // PropertyName

                                if (!string.IsNullOrEmpty(name))
                                {
                                    var pi = piCog.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                                    if (pi != null)
                                    {
                                        var value = parts[1];
                                        object finalValue = value;

                                        if (name.Equals(nameof(SimpleLoginInfo.UserMode), StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (Enum.TryParse(value, out UserMode userMode))
                                            {
                                                finalValue = userMode;
                                            }
                                        }
                                        else if (name.Equals(nameof(SimpleLoginInfo.SavePassword), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Only the exact text 1 gives true; anything else,
                                            // including "true", gives false.
                                            finalValue = value == "1";
                                        }
                                        else if (name.Equals(nameof(SimpleLoginInfo.OrganizationUrl), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Only a Url line marks the data as usable; without
                                            // one the login form isn't opened and the invalid-QR
                                            // message is shown.
                                            bOrganization = true;
                                        }
                                        pi.SetValue(loginData, finalValue);
                                    }
                                }
                            }
                        }
                    }

                    if (bOrganization == false)
                    {
                        m_form.SayLocalizedText("InvalidScanQR");
                        return;
                    }

                    ShowLoginForm(login: loginData);
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing or assigning the values is reported on the form.
                Form.SayError(ex);
            }
        }

        private void OnBrowse(object sender, EventArgs args)
        {
            // Without a document service, the browse request does nothing.
            IDocumentService docService = Platform.GetService<IDocumentService>();

            if (docService != null)
            {
                docService.AllowMultipleFiles = false;
                docService.Form = Form;

                EventHandler<DocumentReadyEventArgs> onDocumentReady = null;
                // The handler removes itself and disposes the service in finally, so each browse
                // produces one answer and the service is used only once.
                onDocumentReady = async (s, e) =>
                {
                    try
                    {
                        string[] barcodes = await _scanner.OnBrowseCompleted(e);

                        // A picked file with no barcode shows the invalid-file message. No file
                        // and no barcodes goes on with an empty list, which OnScanSompleted ends
                        // quietly after detaching the scanner handlers.
                        if (e.FilePath != null && barcodes == null)
                        {
                            m_form.SayLocalizedText("InvalidFileQR");
                            return;
                        }

                        OnScanSompleted(this, new ScanCompletedEventArgs { Barcodes = barcodes ?? Array.Empty<string>() });
                    }
                    catch (Exception ex)
                    {
                        Data.Logger.LogException(ex);
                    }
                    finally
                    {
                        docService.DocumentReady -= onDocumentReady;
                        docService.Dispose();
                    }
                };

                docService.DocumentReady += onDocumentReady;
                docService.ExecuteAction(DocumentAction.SelectFile);
            }
        }
        /// <summary>
        /// login is null for a plain connect and holds the parsed QR data otherwise. The result
        /// goes to the callback even when null, and this form closes only when the result has a
        /// value.
        /// </summary>
        private void ShowLoginForm(SimpleLoginInfo login)
        {
            var settings = Configuration.Instance.Settings;

            var addWizard = new LoginForm(_parent, settings, (loginResult) =>
            {
                _onWizardCompleted?.Invoke(loginResult);

                if (loginResult.HasValue)
                {
                    _parent.InvokeOnUIThread(delegate
                    {
                        m_form.Close();
                    });

                }
            })
            {
                ForcedLogin = login
            };

            addWizard.ShowModal(_parent);
        }

        /// <summary>
        /// The choices that the buttons pass to CloseWithResult.
        /// </summary>
        private enum WelcomeDialogResult
        {
            Connect,
            ScanQRCode,
            SkipAndUseDemoData
        }
    }
}
