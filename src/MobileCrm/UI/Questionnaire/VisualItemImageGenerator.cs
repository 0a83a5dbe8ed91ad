/*
 * Renders an image for a visual inspection question by driving a hidden web page through a script
 * bridge. Generate lazily sets up the shared web view and bridge on the UI thread, registers
 * per-question result and error callbacks, builds a JSON config from the question and its
 * attachments, and asks the page script to create the image. The calling thread blocks on one
 * Signal until the page answers, an error is reported, or initialization finishes. The web view
 * and bridge are kept in fields and reused while the page stays loaded.
 */
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MobileCrm.UI.Questionnaire
{
    public class VisualItemImageGenerator
    {
        private IForm m_form;
        private WebController m_web;
        private IJavascriptBridge m_bridge;
        /// <summary>
        /// Set while Initialize runs; Generate polls it so a concurrent call waits instead of
        /// starting its own setup.
        /// </summary>
        private bool isLoading;

        public VisualItemImageGenerator(IForm form)
        {
            this.m_form = form;
        }

        /// <summary>
        /// Creates the web view and bridge only once, then blocks until the page is loaded. The
        /// signal is released at once if it already is, or later by the DocumentLoaded handler.
        /// isLoading is cleared on both the success and the throwing path.
        /// </summary>
        private void Initialize(Signal signal)
        {
            isLoading = true;

            m_form.InvokeOnUIThread(delegate (object x)
            {
                if (m_web == null)
                {
                    m_web = new WebController();
                    IDocumentView webView = m_web.CreateHiddenWebView(m_form, "NoIE", "");
                    m_web.Initialize(WebController.MakeLocalOrContentUrl("/VisualItemImage/index.html"));
                    
                    m_bridge = webView.CreateJavascriptBridge();

                    // Closing the form marks the page unloaded, so the next Generate goes through
                    // Initialize again.
                    m_form.FormClosed += delegate
                    {
                        m_web.IsLoaded = false;
                    };
                }

                if ((!m_web.IsLoaded || !m_bridge.IsDocumentLoaded))
                {
                    m_bridge.DocumentLoaded += delegate (object s, DocumentLoadedEventArgs e)
                    {
                        signal.Notify();
                    };

                    m_web.IsLoaded = true;
                }
                else
                {
                    signal.Notify();
                }
            }, null, 0);

            signal.Wait();

            // The signal only says the wait ended, so the load state is checked again before any
            // script is run.
            if (m_web == null || m_bridge == null || !m_web.IsLoaded || !m_bridge.IsDocumentLoaded)
            {
                isLoading = false;
                throw new Exception("Cannot initialize WebView for VisualItemImageGenerator.");
            }

            isLoading = false;
        }

        public string Generate(Question question, IEnumerable<DynamicEntity> attEntities)
        {
            while (isLoading)
            {
                Thread.Sleep(10);
            }

            // One signal serves both the initialization wait and the wait for the script's answer.
            Signal signal = new Signal(false, true);

            if (m_web == null || m_bridge == null || !m_web.IsLoaded || !m_bridge.IsDocumentLoaded)
            {
                Initialize(signal);
            }

            string threadResult = null;
            Exception threadEx = null;

            // Callback names carry the question id, so the page reports under names unique to this
            // question. Calling success(null) acknowledges the bridge call before the result is
            // stored and the waiting thread is released.
            m_bridge.RegisterCallback("result_" + question.Id, delegate (string result, Action<string> success, Action<string> failure)
            {
                success(null);
                threadResult = result;
                signal.Notify();
            });

            m_bridge.RegisterCallback("error_" + question.Id, delegate (string error, Action<string> success, Action<string> failure)
            {
                success(null);
                threadEx = new Exception(error);
                signal.Notify();
            });

            var config = LoadVisualQuestionConfig(question, attEntities);

            m_form.InvokeOnUIThread(delegate (object x)
            {
                // If the page is no longer loaded here, no script runs and the wait below is
                // released with an error.
                if (m_bridge?.IsDocumentLoaded == true)
                {
                    m_bridge.InvokeScript("VisualItemImage.Application.createImage(" + config + ")", null);
                }
                else
                {
                    threadEx = new Exception("Cannot generate image, WebView for VisualItemImageGenerator is not loaded.");
                    signal.Notify();
                }
            }, null, 0);

            signal.Wait();

            if (threadEx != null)
            {
                throw threadEx;
            }
            else
            {
                return threadResult;
            }
        }

        /// <summary>
        /// Builds the createImage argument. The background is the attachment whose display name
        /// equals the question name, and a missing image throws. Each answer in the question's JSON
        /// value gets groupIcon64 from the attachment named TemplateName-groupName, for example
        /// "Car-Door", and uiColor from the first mapping entry with the same group name.
        /// </summary>
        private static string LoadVisualQuestionConfig(Question question, IEnumerable<DynamicEntity> attEntities)
        {
            var entity = attEntities.FirstOrDefault(e => e.TryGetValue<string>(Metadata.GetAttachmentDisplayName(e.Meta)) == question.Name);
            var base64 = QuestionController.GetBase64Image(entity);

            if (string.IsNullOrEmpty(base64))
                throw new Exception(string.Format("Cannot find image for tagged question with id={0}, name={1}! Try to increase max attachment size in settings.", question.Id, question.Name));

            object[] answers = new object[] { };
            object[] visualMapping = new object[] { };

            string value = question.Value as string;
            if (value != null)
                answers = MobileCrm.Data.JsonFactory.ParseAsArray(value);
            if (!string.IsNullOrEmpty(question.VisualInspectionConfig))
                visualMapping = MobileCrm.Data.JsonFactory.ParseAsArray(question.VisualInspectionConfig);

            foreach (Dictionary<string, object> ans in answers)
            {
                int offset;
                string groupName = QuestionBuilder.StripDuplicateGroupName(MobileCrm.Data.JsonFactory.GetStringProperty(ans, "name"), out offset);

                var iconAtt = attEntities.FirstOrDefault(e => e.TryGetValue<string>(Metadata.GetAttachmentDisplayName(e.Meta)) == question.TemplateName + "-" + groupName);
                var iconBase64 = QuestionController.GetBase64Image(iconAtt);

                // Dictionary.Add throws if the parsed answer already holds this key; uiColor below
                // behaves the same way.
                ans.Add("groupIcon64", iconBase64);

                foreach (Dictionary<string, object> map in visualMapping)
                {
                    string mapGroupName = MobileCrm.Data.JsonFactory.GetStringProperty(map, "name");

                    if (mapGroupName == groupName)
                    {
                        ans.Add("uiColor", MobileCrm.Data.JsonFactory.GetStringProperty(map, "color"));
                        break;
                    }
                }
            }

            // Becomes the literal argument of VisualItemImage.Application.createImage, with the
            // answers array carrying the added icon and color fields.
            Dictionary<string, object> config = new Dictionary<string, object>
            {
                { "questionId", question.Id },
                { "bgImg64", base64 },
                { "answers", answers }
            };

            return Json.Stringify(config);
        }
    }
}
