/*
 * Receives load-start, load-finished and command notifications; load start returns a bool.
 */
namespace Renvaren.UI.WindowsRT
{
	interface IWebViewEventHandler
	{
		bool OnDocumentLoadStarted(string url);
		void OnDocumentLoaded(string url);
		void ProcessCommand(string command);
	}
}
