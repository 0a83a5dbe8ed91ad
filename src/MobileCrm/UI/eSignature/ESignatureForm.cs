/*
 * Shows a signing web page in a form and checks each page load through a JavaScript bridge set up
 * at initialization. When a loaded URL starts with one of three result prefixes, the form maps it
 * to a TransactionStatus, hands it to the constructor's callback, detaches its handler and closes.
 * Any other load leaves the form open.
 */
using MobileCrm.Data.Integration.Universign;
using Renvaren.UI;
using System;

namespace MobileCrm.UI.eSignature
{
    public class ESignatureForm : IFrameForm
    {
        private readonly Action<TransactionStatus> _redirectCallback;

        public ESignatureForm(string startUrl, Action<TransactionStatus> redirectCallback, string caption) : base(caption, startUrl, FormPlacementPolicy.Host, true)
        {
            _redirectCallback = redirectCallback;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Every page the view loads, not only the start URL, reaches OnDocumentLoaded.
            var bridge = m_web.View.CreateJavascriptBridge();
            bridge.DocumentLoaded += OnDocumentLoaded;
        }

        protected void OnDocumentLoaded(object sender, DocumentLoadedEventArgs e)
        {
            var url = e.Url;
            bool? success = null;

            var more = true;
            // The match is an ordinal prefix check, so trailing query text still matches, and a
            // null URL skips all three branches.
            if (url != null && url.StartsWith("https://www.vendor.example/oauth.html?success=true", StringComparison.Ordinal))
            {
                success = true;
            }
            else if (url != null && url.StartsWith("https://www.vendor.example/oauth.html?success=false", StringComparison.Ordinal))
            {
                success = false;
            }
            else if (url != null && url.StartsWith("https://www.vendor.example/oauth.html?success=partial", StringComparison.Ordinal))
            {
                // more set to false routes the partial case to PartiallySigned.
                more = false;
                success = false;
            }

            if (success != null)
            {
                TransactionStatus result;
                if (more)
                {
                    // For example, success=false with more still true yields New.
                    result = success.Value ? TransactionStatus.Signed : TransactionStatus.New;
                }
                else
                {
                    result = TransactionStatus.PartiallySigned;
                }

                _redirectCallback(result);

                // Unsubscribing before closing stops a later load from calling the callback again.
                var bridge = (IJavascriptBridge)sender;
                bridge.DocumentLoaded -= OnDocumentLoaded;
                CloseForm();
            }
        }
    }
}
