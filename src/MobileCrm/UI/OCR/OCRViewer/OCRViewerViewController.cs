/*
 * Backs the OCR viewer's HTML page: it loads /OCRViewer/index.html into a web view and answers the
 * page's JavaScript calls with the current recognition result and target fields. It forwards
 * edits, retakes and completion to callbacks supplied by its creator. SetOCRResult must be called
 * before the page asks for the image or rectangles, and UpdateUI asks the already loaded page to
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvaren.UI;

namespace MobileCrm.UI.OCR.OCRViewer
{
    public class OCRViewerViewController : MobileCrm.UI.Controllers.WebController
    {
        private readonly Action<string> _onComplete = null;
        private readonly Action _retake = null;
        /// <summary>
        /// Optional; when null, field edits are acknowledged to the page but go nowhere.
        /// </summary>
        private Action<string, string> _onFieldUpdate = null;
        private Renvaren.UI.OCRResult _ocrResult;
        private Dictionary<string, string> _targetFields;

        public OCRViewerViewController(Action<string> onOcrCompleteHandler, Action retake, Action<string, string> onFieldUpdate = null)
        {
            _retake = retake;
            _onComplete = onOcrCompleteHandler;
            _onFieldUpdate = onFieldUpdate;
        }

        public void SetOCRResult(OCRResult ocrResult)
        {
            _ocrResult = ocrResult;
        }

        public void SetTargetFields(Dictionary<string, string> targetFields)
        {
            _targetFields = targetFields;
        }

        /// <summary>
        /// The id is ignored; the view always loads the local or content copy of the viewer page.
        /// </summary>
        public override void Initialize(string id)
        {
            var url = MakeLocalOrContentUrl("/OCRViewer/index.html");
            base.Initialize(url);
        }

        public void UpdateUI()
        {
            // Calls the page's global updateUI() function; used when a new result is set on a page
            // that is already loaded.
            View.CreateJavascriptBridge().InvokeScript("updateUI()");
        }

        public override IView CreateView(IForm form, string name, string label)
        {
            // The cast requires the base controller to create a web document view.
            var view = (IWebDocumentView)base.CreateView(form, name, label);
            view.LoadSettings |= WebDocumentLoadSettings.NoJavascriptBridge;
            return view;
        }

        [MobileCrm.Data.JavascriptCallback("getImage")]
        internal void GetImage(string args, Action<string> success, Action<string> failure)
        {
            // The image's data URL is sent to the page as a JSON string.
            success.Invoke(Json.Stringify(_ocrResult.DataUrl));
        }

        [MobileCrm.Data.JavascriptCallback("getRects")]
        internal void GetRects(string args, Action<string> success, Action<string> failure)
        {
            // Builds the JSON array by hand. Numbers use the invariant culture so a value such as
            // 12.5 is never written as 12,5, which would break the JSON, and text goes through
            // Json.Stringify for quoting and escaping. One box with X=10, Y=20, Width=30, Height=8
            // and Text ACME gives [{"x":10,"y":20,"width":30,"height":8,"text":"ACME"}]; no boxes
            // give [].
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < _ocrResult.Rects.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                var rect = _ocrResult.Rects[i];
                sb.Append("{\"x\":");
                sb.Append(rect.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"y\":");
                sb.Append(rect.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"width\":");
                sb.Append(rect.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"height\":");
                sb.Append(rect.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"text\":");
                sb.Append(Json.Stringify(rect.Text));
                sb.Append('}');
            }

            sb.Append(']');
            success.Invoke(sb.ToString());
        }

        [MobileCrm.Data.JavascriptCallback("getTargetFields")]
        internal void GetTargetFields(string args, Action<string> success, Action<string> failure)
        {
            // Without target fields the page gets an empty object rather than null.
            var result = _targetFields != null ? Json.Stringify(_targetFields) : "{}";
            success.Invoke(result);
        }

        [MobileCrm.Data.JavascriptCallback("updateFieldValue")]
        internal void UpdateFieldValue(string jsonArgs, Action<string> success, Action<string> failure)
        {
            try
            {
                // Expects an object such as {"field":"name","value":"ACME"}; a field or value that
                // is not a string reaches the handler as null because of the as casts.
                var args = Data.JsonParser.ParseAsDictionary(jsonArgs);
                if (args == null || !args.ContainsKey("field") || !args.ContainsKey("value"))
                {
                    failure.Invoke("Invalid arguments");
                }
                else
                {
                    var field = args["field"] as string;
                    var value = args["value"] as string;
                    _onFieldUpdate?.Invoke(field, value);
                    success.Invoke(Json.Stringify(ValidateResultOK));
                }
            }
            catch (Exception e)
            {
                failure.Invoke(e.Message);
            }
        }

        [MobileCrm.Data.JavascriptCallback("retake")]
        internal void Retake(string args, Action<string> success, Action<string> failure)
        {
            _retake?.Invoke();
            success.Invoke(Json.Stringify("null"));
        }

        [MobileCrm.Data.JavascriptCallback("ocrComplete")]
        internal void OCRComplete(string text, Action<string> success, Action<string> failure)
        {
            // The raw callback argument is passed on as the recognized text, without JSON parsing.
            _onComplete?.Invoke(text);
            success.Invoke(Json.Stringify("null"));
        }
    }
}
