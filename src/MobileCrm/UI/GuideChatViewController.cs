/*
 * Web controller that hosts the local GuideChat page and answers its getContext script callback.
 * The callback sends back a JSON object holding the API key read from the user's AI settings and
 * the configured organization id.
 */
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.Common;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MobileCrm.UI;

public class GuideChatViewController : WebController {
	public override void Initialize(string id) {
		string url = WebController.MakeLocalOrContentUrl("/GuideChat/index.html");
		base.Initialize(url);
	}

	public override IView CreateView(IForm form, string name, string label) {
		IWebDocumentView view = (IWebDocumentView)base.CreateView(form, name, label);
		// ExecuteScript is OR'ed onto the existing load settings so the other flags stay set.
		view.LoadSettings = view.LoadSettings | WebDocumentLoadSettings.ExecuteScript;
		return view;
	}

	[JavascriptCallback("getContext")]
	internal async void GetContext(string object_data, Action<string> success, Action<string> failure) {
		var settings = await UserSettings.Load(null, "AI", null, null, true);
		var apiKey = settings.GetValue("OpenAIApiKey", (string)null);
		var context = new Dictionary<string, string> { { "apiKey", apiKey }, { "organizationId", Configuration.Instance.Settings.OrganizationId.ToString() } };
		success(JsonSerializer.Serialize(context));
	}
}
