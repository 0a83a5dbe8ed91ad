/*
 * Web controller for the guide player page. It loads the page either by guide id or from a JSON
 * guide plus a map of image paths, and the page calls back into it through JavaScript callbacks.
 * Those callbacks hand over the stored JSON and base64 image data, open a guide's PDF annotation,
 * set the form caption and report the backend type, each replying through its success or failure
 * delegate.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging.Usage;
using System.IO;

namespace MobileCrm.UI.Guides
{
	public class GuideViewController : WebController
	{
		string jsonGuide;
		Dictionary<string, string> paths;
		string id;

		/// <summary>
		/// Shows pdf within GuideForm (or its view).
		/// If the value is true, the shown pdf view opens in modal view.
		/// </summary>
		public bool ShowPdfModal { get; set; }

		public override void Initialize(string id) 
		{
			// Stores id for GetPdfFetchByName, which filters PDF annotations by it.
			string url = MakeLocalOrContentUrl("/GuidePlayer/index.html?guide_id=" + id);
			this.id = id;
			base.Initialize(url);
		}

		public void Initialize(string jsonGuide, Dictionary<string, string> imagesPaths)
		{
			// Both the JSON and the path map are required; the page URL carries a fixed from_json
			// marker instead of an id, and getJsonGuide then supplies the stored JSON.
			if (string.IsNullOrEmpty(jsonGuide) || imagesPaths == null)
			{
				throw new ArgumentException();
			}
			paths = imagesPaths;
			this.jsonGuide = jsonGuide;
			string url = MakeLocalOrContentUrl("/GuidePlayer/index.html?guide_id=from_json");
			base.Initialize(url);
		}

		[JavascriptCallback("getJsonGuide")]
		internal void GetJsonGuide(string arg, Action<string> success, Action<string> failure)
		{
			if (string.IsNullOrEmpty(jsonGuide))
			{
				failure("JSON with guide is not loaded.");
				return;
			}
			success(jsonGuide);
		}

		[JavascriptCallback("getImage")]
		internal void GetImage(string imageName, Action<string> success, Action<string> failure)
		{
			string path;
			if (paths.TryGetValue(imageName, out path) && !string.IsNullOrEmpty(path))
			{
				// The file's bytes are base64-encoded and JSON-stringified, so the script receives
				// a quoted string; a missing key or an empty path fails with a message instead.
				string base64Source = Convert.ToBase64String(File.ReadAllBytes(path));
				success(Json.Stringify(base64Source));
			}
			else
			{
				failure("Image not found.");
			}
		}

		[JavascriptCallback("showPdf")]
		internal void ShowPdf(string name, Action<string> success, Action<string> failure)
		{
			var fetch = GetPdfFetchByName(name);

			new DynamicRepository("annotation").LoadSingle(MobileCrm.Configuration.Instance.IsOnline, fetch, (data, exception) =>
			{
				if (exception != null)
				{
					failure(exception.ToString());
					return;
				}

				if (data == null)
				{
					failure(Localization.Format("Err.PdfNotFound", name));
					return;
				}
				// The annotation opens read-only, modally only when ShowPdfModal is set, and its
				// primary and secondary commands are then removed.
				var parameters = new Dictionary<string, object>() {
					{"DirectEditShowDetails", false},
					{"ShowModal", ShowPdfModal },
					{"DisableEdit", true}
				};
				var pdfForm = FormManager.Instance.ShowEditDialog(data, null, parameters);
				pdfForm.Form.PrimaryCommand = null;
				pdfForm.Form.SecondaryCommand = null;
				success(Json.Stringify("ok"));

			});
		}

		[JavascriptCallback("setFormTitle")]
		internal void SetFormTitle(string title, Action<string> success, Action<string> /*unused*/failure)
		{
			View.Form.Caption = title;
			success(Json.Stringify("ok"));
		}

		[JavascriptCallback("getBackendType")]
		internal void GetBackendType(string /*unused*/arg, Action<string> success, Action<string> failure)
		{
			var primaryAttribute = MobileCrm.Data.Metadata.TryGetEntity("systemuser")?.PrimaryKey?.Name;

			// The backend is told apart by the primary key name of systemuser: systemuserid and id
			// map to two different identifiers, and anything else, including missing metadata,
			// fails.
			switch (primaryAttribute)
			{
				case "systemuserid":
					success(Json.Stringify("DynCRM"));
					break;
				case "id":
					success(Json.Stringify("DalveTo"));
					break;
				default:
					failure("GetBackendType failed");
					break;
			}
		}

		Fetch GetPdfFetchByName(string name)
		{
			// Matches annotations whose subject is the requested name, attached to the stored
			// guide id, with a PDF mime type, and requests all of their attributes.
			var fetch = new Fetch();
			fetch.ResultFormat = "DynamicEntities";
			fetch.Entity = new Entity();
			fetch.Entity.Name = "annotation";
			fetch.Entity.AddAttributes();
			var filter = new Filter();
			filter.Where("subject", "eq", name);
			filter.Where("objectid", "eq", id);
			filter.Where("mimetype", "eq", "application/pdf");
			fetch.Entity.Filter = filter;
			return fetch;
		}
	}
}
