/*
 * Runs text recognition on a photo for an owner form and shows the result in a reusable viewer
 * form, reporting back through two events. An image arrives in one of two ways: directly through
 * the path or byte overloads of Start, or through the document service's DocumentReady event after
 * the parameterless Start asks the user to capture, pick or reuse a photo. Each of these paths
 * awaits GetTextFromImage under a wait indicator and hands the result to ShowForm on the UI
 * thread. The viewer's callbacks raise OCRComplete with the last image path, start another photo
 * choice for a retake, and raise FieldUpdate for each edited field. Dispose closes the viewer and
 * unhooks the document service.
 */
using Renvaren.UI;
using System;
using System.Collections.Generic;
using static Renvaren.UI.Platform;

namespace MobileCrm.UI.OCR
{
    public class OCRService : IDisposable
    {
        private IDocumentService _documentService;
        private OCRViewerForm _form;
        private IForm _owner;
        /// <summary>
        /// Stays false until the viewer has been shown modally once; from then on, each new modal
        /// show also pushes updateUI() to the page.
        /// </summary>
        private bool _needUpdateUI = false;
        /// <summary>
        /// Path of the image last sent to recognition, reported in OCRComplete; it is empty after
        /// the byte-array overload.
        /// </summary>
        private string _imagePath = null;

        public Dictionary<string, string> TargetFields { get; set; }

        public event EventHandler<OCRCompleteEventArgs> OCRComplete;
        public event EventHandler<OCRFieldUpdateEventArgs> FieldUpdate;

        public OCRService(IForm owner)
        {
            _documentService = GetService<IDocumentService>();
            _documentService.Form = owner;
            _owner = owner;
            // DisposeOnClose false keeps one viewer alive across runs, so closing it between
            // retakes or later Start calls does not destroy it; the retake callback reuses the
            // current caption as the title.
            _form = new OCRViewerForm(
                (text) => OCRComplete?.Invoke(this, new OCRCompleteEventArgs() { Text = text, PathToImage = _imagePath}),
                () => Start(_form.Form.Caption),
                (field, value) => FieldUpdate?.Invoke(this, new OCRFieldUpdateEventArgs() { FieldName = field, Value = value }))
            { DisposeOnClose = false };
            if(_documentService != null)
            {
                _documentService.DocumentReady += OnDocumentReady;
            }
        }

        private async void OnDocumentReady(object sender, DocumentReadyEventArgs e)
        {
            // Events without a file path are ignored and show nothing.
            if(e.FilePath == null)
            {
                return;
            }
            using (_owner.ShowPleaseWait(Localization.Get("Msg.Loading")))
            {
                _imagePath = e.FilePath;
                var ocrResult = await _documentService.GetTextFromImage(e.FilePath);
                // The await may resume off the UI thread, so the viewer update is marshalled back
                // through the form.
                _form.Form.InvokeOnUIThread(_ => ShowForm(ocrResult));
            }           
        }

        private void ShowForm(OCRResult ocrResult)
        {
            _form.SetOCRResult(ocrResult);
            // If the viewer is already visible, for example after a retake started from it, only
            // the page is refreshed; otherwise it is shown modally.
            if (_form.Form.Visible)
            {
                _form.UpdateUI();
            }
            else
            {
                _form.ShowModal(_owner);
                if (_needUpdateUI)
                {
                    _form.UpdateUI();
                }

                _needUpdateUI = true;
            }                  
        }

        public void SetTargetFields(Dictionary<string, string> targetFields)
        {
            TargetFields = targetFields;
            _form.SetTargetFields(targetFields);
        }

        public async void Start(string path, string formTitle = "")
        {
            _form.Form.Caption = formTitle;
            using (_owner.ShowPleaseWait(Localization.Get("Msg.Loading")))
            {
                _imagePath = path;
                var ocrResult = await _documentService.GetTextFromImage(path);
                _form.Form.InvokeOnUIThread(_ => ShowForm(ocrResult));
            }
        }

        public async void Start(byte[] imageData, string formTitle = "")
        {
            _form.Form.Caption = formTitle;
            using (_owner.ShowPleaseWait(Localization.Get("Msg.Loading")))
            {
                // Byte input has no file, so OCRComplete will report an empty PathToImage.
                _imagePath = "";
                var ocrResult = await _documentService.GetTextFromImage(imageData);
                _form.Form.InvokeOnUIThread(_ => ShowForm(ocrResult));
            }
        }

        public async void Start(string formTitle = "")
        {
            _form.Form.Caption = formTitle;
            var action = await _owner.MessageBoxAsync(Localization.Get("Cmd.Select"), true, Localization.Get("Cmd.CapturePhoto"), Localization.Get("Cmd.SelectPhoto"), Localization.Get("Cmd.UseLastPhotoTaken"), Localization.Get("Cmd.Cancel"));
            // The photo picker is parented to the viewer when it is open, otherwise to the owner.
            // Index 3 (Cancel) or any other value falls through the switch and does nothing; a
            // chosen image comes back later through DocumentReady.
            _documentService.Form = _form.Form.Visible ? _form.Form : _owner;
            switch (action)
            {
                case 0:
                    _documentService.ExecuteAction(DocumentAction.CapturePhoto);
                    break;
                case 1:
                    _documentService.ExecuteAction(DocumentAction.SelectPhoto);
                    break;
                case 2:
                    _documentService.ExecuteAction(DocumentAction.UseLastPhotoTaken);
                    break;
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything, so the finalizer's call with false does
        /// nothing. Fields are nulled so a second Dispose is a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (_form != null)
                {
                    _form.CloseForm();
                    _form.Dispose();
                    _form = null;
                }

                if (_documentService != null)
                {
                    _documentService.DocumentReady -= OnDocumentReady;
                    _documentService.Form = null;
                    _documentService.Dispose();
                    _documentService = null;
                }
            }
        }

        ~OCRService()
        {
            Dispose(false);
        }

        #endregion
    }
}
