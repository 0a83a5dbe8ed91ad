/*
 * Shows a web page in a form and answers two JavaScript callbacks from it. One callback lists the
 * .js files in the app's Diagnostics storage folder, plus a built-in CreateScript.js entry when a
 * setting allows it. The other returns the text of a named file. Initialize must run first,
 * because it creates the view and the bridge that both callbacks are registered on.
 */
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MobileCrm.UI;
using MobileCrm.Data;
using MobileCrm.UI.Controllers;

namespace MobileCrm.Controllers
{
  public class RenvarenDiagnosticiFrame : IFrameForm
  {
    /// <summary>
    /// Resolved again on every access, so each call uses the current storage path.
    /// </summary>
    public static string DirectoryPath => Configuration.Instance.GetStoragePath(Path.Combine("WWW", "Diagnostics"));

    private IJavascriptBridge m_diagnosticBridge;

    private IDocumentView m_webView;

    private string m_url;

    public RenvarenDiagnosticiFrame(string url)
      : base(Localization.Get("Diagnostic Iframe"), url, FormPlacementPolicy.ClearTabs, true)
    {
      m_url = url;
    }

    protected override void Initialize()
    {
      m_web = new WebController();
      m_webView = (IDocumentView)m_web.CreateView(m_form, null, "iFrame");
      
      m_diagnosticBridge = m_webView.CreateJavascriptBridge();
      // Both callbacks are registered before m_web.Initialize loads the URL, so they already exist
      // when the page first calls them.
      m_diagnosticBridge.RegisterCallback("onInitialization", OnInitCallback);
      m_diagnosticBridge.RegisterCallback("onRunScript", OnRunScript);
      m_web.Initialize(m_url);
      m_form.InsertView(0, m_webView);
      if (m_registerCommands)
      {
        m_diagnosticBridge.RegisterCommandsForObject(this);
      }
    }

    [MobileCrm.Data.JavascriptCallback("onInitialization")]
    private void OnInitCallback(string data, Action<string> success, Action<string> failure)
    {
      try
      {
        // The list holds the folder's scripts, when the folder exists, and then the optional
        // built-in entry; an empty list is reported as a failure, not as an empty JSON array.
        List<string> files = new List<string>();
        if (Directory.Exists(DirectoryPath))
        {
          files.AddRange(GetDataSource(DirectoryPath));
        }
        if(Configuration.Instance.Settings.EnableDiagnosticScriptsImport)
        {
          files.Add("CreateScript.js");
        }
        
        if(files.Count < 1)
        {
          failure("Not any files!");

        } else
        {
          success(Json.Stringify(files));
        }
      } catch(Exception ex)
      {
        failure(ex.Message);
      }
    }

    [MobileCrm.Data.JavascriptCallback("onRunScript")]
    private void OnRunScript(string data, Action<string> success, Action<string> failure)
    {
      string fileName = JsonFactory.GetStringProperty(JsonFactory.ParseAsDictionary(data), "fileName");
      Stream stream = null;
      // This name is opened from the app's packaged content rather than the storage folder,
      // matching the entry that OnInitCallback adds.
      if (fileName == "CreateScript.js")
      {
        stream = Configuration.Instance.OpenContentFile(Path.Combine("www", "Diagnostics", fileName), false);
      }
      else
      {
        string directoryPath = DirectoryPath;
        string filePath = Path.Combine(directoryPath, fileName);
        // A name that resolves outside the folder, such as "../x.js", leaves stream null and ends
        // in the failure branch.
        if (IsInsideDirectory(directoryPath, filePath))
        {
          stream = Configuration.Instance.OpenFile(filePath, FileMode.Open);
        }
      }

      if (stream != null)
      {
        // The stream is disposed after reading, and the file text goes back as a JSON string.
        using (Stream fileStream = stream)
        {
          StreamReader streamReader = new StreamReader(fileStream);
          success(Json.Stringify(streamReader.ReadToEnd()));
        }
      } else
      {
        failure("Unable to open StreamReader");
      }
      
    }

    private static bool IsInsideDirectory(string baseDir, string path)
    {
      // Trailing separators are trimmed and exactly one is appended, so "Diagnostics" does not
      // match a sibling folder such as "DiagnosticsOld"; the ordinal comparison is case-sensitive.
      string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(path);
      return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }

    public static List<string> GetDataSource(string dirPath)
    {
      // The extension check ignores case, so ".JS" passes; these names are what the page receives
      // as the list.
      return (from f in Configuration.Instance.GetFiles(dirPath)
              where f.ToLower().EndsWith(".js")
              select f).ToList();
    }
  }
}
