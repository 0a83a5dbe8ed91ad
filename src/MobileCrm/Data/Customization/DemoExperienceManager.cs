using MobileCrm.Data.WebService;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// Manages the demo experience by facilitating the discovery and retrieval of various scenarios.
	/// </summary>
	public class DemoExperienceManager : WebServiceBase
	{
		private const string DemoCustomizationStorageUrl = "https://demo-storage.example";
		private Scenario[] _scenarios;

		/// <summary>
		/// Initializes a new instance of the <see cref="DemoExperienceManager"/> class with predefined settings for communication with the demo storage.
		/// The constructor sets up the URL for the demo storage and configures raw mode for direct data retrieval.
		/// </summary>
		public DemoExperienceManager()
		{
			Url = DemoCustomizationStorageUrl;
			IsRaw = true;
		}

		/// <summary>
		/// Asynchronously retrieves the collection of demo customizations.
		/// If the demo customizations have already been retrieved, it returns the cached collection.
		/// Otherwise, it fetches the collection from the remote source, caches it, and then returns it.
		/// </summary>
		/// <returns>
		/// A <see cref="Task{TResult}"/> representing the asynchronous operation.
		/// The task result contains an array of <see cref="Scenario"/> objects representing the demo customizations.
		/// </returns>
		public async Task<Scenario[]> GetDemoCustomizations()
		{
			// The cached array is returned without a request once set; two concurrent first calls
			// can both fetch, and the later assignment wins.
			return _scenarios ?? (_scenarios = await Task.Run(() => GetScenarios()));
		}

		private Scenario[] GetScenarios()
		{
			if (_scenarios == null)
			{
				var request = CreateRequest("/DemoScenario.json");
				request.Method = "GET";
				using (var webResponse = request.GetResponse())
				using (var stream = webResponse.GetResponseStream())
				{
					// The body must be a JSON array of objects; any other shape throws here and
					// nothing is cached, so the next call fetches again.
					var jsonArray = JsonNode.Parse(stream).AsArray();
					_scenarios = jsonArray.Select(node => new Scenario(node.AsObject())).ToArray();
				}
			}
			return _scenarios;
		}

		public Task<Stream> DownloadCustomization(string name, string path)
		{
			return Task.Run(() =>
			{
				// A scenario with an empty path yields a null stream rather than a request, so
				// callers must check for null.
				if (string.IsNullOrEmpty(path))
				{
					return null;
				}

				// Spaces are encoded so scenario names and paths containing them form a valid URL;
				// other special characters pass through as they are.
				var request = CreateRequest($"/{name}/{path}".Replace(" ", "%20"));
				request.Method = "GET";
				using (var webResponse = request.GetResponse())
				{
					// The body is copied into memory so the returned stream stays readable after
					// the response is disposed; Position is reset so readers start at the
					// beginning.
					var memoryStream = new MemoryStream();
					using (var stream = webResponse.GetResponseStream())
					{
						stream.CopyTo(memoryStream);
					}
					memoryStream.Position = 0;
					return (Stream)memoryStream;
				}
			});
		}

		public class Scenario
		{
			public string Name { get; private set; }
			public string CustomizationPath { get; private set;}
			public string DatabasePath { get; private set; }
			public string BlobsPath { get; private set; }

			/// <summary>
			/// Each of the four keys must exist; a missing key makes the indexer return null and
			/// the GetValue call throw.
			/// </summary>
			internal Scenario(JsonObject obj)
			{
				Name = obj["name"].GetValue<string>();
				CustomizationPath = obj["customization"].GetValue<string>();
				DatabasePath = obj["db"].GetValue<string>();
				BlobsPath = obj["blobs"].GetValue<string>();
			}
		}
	}
}
