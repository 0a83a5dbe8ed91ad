/*
 * Hosts the OCR viewer controller in a maximizable, manually placed form. The completion callback
 * passed to the controller first runs the caller's onComplete and then closes the form. Initialize
 * creates the "general" view and inserts it into the form. Load marks the controller as loaded,
 * and UpdateUI forwards refreshes to it on the UI thread.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.UI.OCR.OCRViewer;

namespace MobileCrm.UI.OCR
{
    public class OCRViewerForm : FormController
    {
        private readonly OCRViewerViewController _ocrViewerViewController;

        public OCRViewerForm(Action<string> onComplete, Action retake, Action<string, string> onFieldUpdate = null) : base()
        {
            _ocrViewerViewController = new OCRViewerViewController(text =>
            {
                onComplete(text);
                CloseForm();
            }, retake, onFieldUpdate);
        }

        public void UpdateUI()
        {
            // Marshals the refresh to the form's UI thread, so callers may update from background
            // work.
            IFormExtensions.InvokeOnUIThread(Form, _ =>
            {
                _ocrViewerViewController.UpdateUI();
            });
        }

        public void SetOCRResult(OCRResult ocrResult)
        {
            _ocrViewerViewController.SetOCRResult(ocrResult);
        }

        public void SetTargetFields(Dictionary<string, string> targetFields)
        {
            _ocrViewerViewController.SetTargetFields(targetFields);
        }

        protected override void Load()
        {
            base.Load();
            // Set after base.Load so the controller knows its view is ready.
            _ocrViewerViewController.IsLoaded = true;
        }

        protected override void Initialize()
        {
            m_form.CanMaximize = true;
            m_form.PlacementPolicy = FormPlacementPolicy.Manual;

            var generalView = _ocrViewerViewController.CreateView(m_form, "general", "general");
            m_form.InsertView(-1, generalView);
            _ocrViewerViewController.Initialize("");
        }

    }
}
