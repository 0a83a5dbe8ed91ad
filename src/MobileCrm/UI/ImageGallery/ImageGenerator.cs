/*
 * Renders images by calling scripts in a hidden web view attached to the given form. Each public
 * method first makes sure the view exists, then builds a JSON config, calls an
 * ImageGenerator.Application function on the UI thread and awaits the script's async result
 * through a TaskCompletionSource. The multi-image thumbnail passes its arguments straight through.
 * The visual item image first has LoadVisualQuestionConfig gather the background, group icons and
 * colors from the questionnaire.
 */
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Questionnaire;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace MobileCrm.UI.ImageGallery
{
	public class ImageGenerator
	{
		IForm m_form;
		WebController m_web;
		IJavascriptBridge m_bridge;

		public ImageGenerator(IForm form)
		{
			m_form = form;
		}

		private void Initialize()
		{
			// The web view is created once per generator; closing the form clears IsLoaded, and
			// the next call sets it again.
			m_form.InvokeOnUIThread(_ =>
			{
				if (m_form.IsDisposed)
					return;

				if (m_web == null)
				{
					m_web = new WebController();
					var view = m_web.CreateHiddenWebView(m_form, "NoIE");
					m_web.Initialize(Controllers.WebController.MakeLocalOrContentUrl("/ImageGenerator/index.html"));
					m_bridge = view.CreateJavascriptBridge();
					// Attached only when the view is created, so the handler is registered once.
					m_form.FormClosed += (s, e) =>
					{
						if (!m_form.IsDisposed)
							m_web.IsLoaded = false;
					};
				}
				if (!m_web.IsLoaded)
				{
					m_web.IsLoaded = true;
				}
			});
		}
		public async Task<string> GenerateMultiImageThumbnail(IEnumerable<string> imageList, int allImagesCount, bool canCreateNew, int breakAfter)
		{
			Initialize();

			var config = new Dictionary<string, object>
			{
				{ "imageList", imageList },
				{ "allImagesCount", allImagesCount },
				{ "canCreateNew", canCreateNew },
				{ "breakAfter", breakAfter }
			};

			var tcs = new TaskCompletionSource<string>();
			
			m_form.InvokeOnUIThread(_ =>
			{
				var call = $"ImageGenerator.Application.generateMultiImageThumbnail({Json.Stringify(config)})";
				m_bridge.InvokeScriptWithAsyncResult(call, (result, error) =>
				{
					// An error string from the script becomes an exception on the awaited task.
					if (!string.IsNullOrEmpty(error))
						tcs.TrySetException(new Exception(error));
					tcs.TrySetResult((string)result);
				});
			});

			return await tcs.Task;
		}

		public async Task<string> GenerateVisualItemImage(Question question)
		{
			Initialize();

			// A null or empty config ends the call with null, and no script runs.
			string config = await LoadVisualQuestionConfig(question);
			
			if (string.IsNullOrEmpty(config))
				return null;

			var tcs = new TaskCompletionSource<string>();

			m_form.InvokeOnUIThread(_ =>
			{
				var call = $"ImageGenerator.Application.generateVisualItemImage({config})";
				m_bridge.InvokeScriptWithAsyncResult(call, (result, error) =>
				{
					if (!string.IsNullOrEmpty(error))
						tcs.TrySetException(new Exception(error));
					tcs.TrySetResult((string)result);
				});
			});

			return await tcs.Task;
		}

		private async Task<string> LoadVisualQuestionConfig(Question question)
		{
			// Only a concrete Questionnaire parent is handled; any other kind yields null.
			var parent = question.Questionnaire as Questionnaire.Questionnaire;
			if (parent == null)
				return null;

			// The template is loaded when static images are not copied and TemplateId does not
			// already hold a questionnaire. A load failure is shown to the user, and the image
			// lookup continues anyway.
			if (!parent.CopyStaticImages && !(parent.TemplateId is Questionnaire.Questionnaire))
			{
				try
				{
					await QuestionController.LoadQuestionnaireTemplate(parent);
				}
				catch (Exception ex)
				{
					m_form.SayError(ex);
				}
			}

			// The background comes from the note found for the question's name; if it is missing,
			// the user gets a localized message filled with the question's id and name.
			string backgroundImg64 = Data.BlobStore.GetBase64Image(QuestionController.FindQuestionNote(question.Name, parent));
			if (string.IsNullOrEmpty(backgroundImg64))
			{
				var msg = "Cannot find image for tagged question with id={0}, name={1}! Try to increase max attachment size in settings.";
				msg = Localization.GetTextOrDefault("Alert.ImageNotDownloaded", msg);
				msg = string.Format(CultureInfo.CurrentCulture, msg, question.Id, question.Name);
				m_form.SayTextAsync(msg);
				return null;
			}

			var answers = new object[0];
			var config = new object[0];
			var qAnswers = question.Value as string;
			if (qAnswers != null)
				answers = Data.JsonFactory.ParseAsArray(qAnswers);

			if (!string.IsNullOrEmpty(question.VisualInspectionConfig))
				config = Data.JsonFactory.ParseAsArray(question.VisualInspectionConfig);

			// Each answer gets its group's icon as base64 and, when a config entry has the same
			// group name, that entry's color; the first match wins. The answer's name goes through
			// StripDuplicateGroupName before both lookups.
			foreach (Dictionary<string, object> answer in answers)
			{
				var groupName = QuestionBuilder.StripDuplicateGroupName(Data.JsonFactory.GetStringProperty(answer, "name"), out _);
				var groupImg64 = Data.BlobStore.GetBase64Image(QuestionController.FindVisualGroupNote(question.Name, question.TemplateName, groupName, parent));
				answer.Add("groupIcon64", groupImg64);
				foreach (Dictionary<string, object> conf in config)
				{
					if (Data.JsonFactory.GetStringProperty(conf, "name") == groupName)
					{
						answer.Add("uiColor", Data.JsonFactory.GetStringProperty(conf, "color"));
						break;
					}
				}
			}

			var options = new Dictionary<string, object>
			{
				{ "questionId", question.Id },
				{ "bgImg64", backgroundImg64 },
				{ "answers", answers },
				{ "version", question.VisualInspectionVersion }
			};

			// The result is an object literal that is inserted unquoted into the script call.
			return Json.Stringify(options);
		}
	}
}
