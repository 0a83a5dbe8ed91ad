using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Stands in for the XAML compiler's InitializeComponent: reads a page's .xaml (embedded in
	/// this assembly under its file name), drops x:Class and the event attributes (the page's
	/// InitializeComponent wires those handlers itself), parses it with XamlReader and moves the
	/// parsed content and resources into the page.
	/// </summary>
	internal static class XamlPageLoader
	{
		static readonly Regex EventAttribute = new Regex("\\s(Click|Tapped|Loaded|SizeChanged|KeyUp|SelectionChanged)=\"[^\"]*\"");
		static readonly Regex ClassAttribute = new Regex("\\sx:Class=\"[^\"]*\"");

		static string ReadXaml(string fileName)
		{
			var assembly = typeof(XamlPageLoader).GetTypeInfo().Assembly;
			using (var stream = assembly.GetManifestResourceStream(fileName))
			using (var reader = new StreamReader(stream))
			{
				string xaml = reader.ReadToEnd();
				xaml = ClassAttribute.Replace(xaml, string.Empty);
				return EventAttribute.Replace(xaml, string.Empty);
			}
		}

		/// <summary>Loads the page's XAML into the user control; returns the root of its content.</summary>
		public static FrameworkElement Load(UserControl target, string fileName)
		{
			var loaded = (UserControl)XamlReader.Load(ReadXaml(fileName));
			CopyResources(loaded.Resources, target.Resources);
			var content = loaded.Content;
			loaded.Content = null;
			target.Content = content;
			return (FrameworkElement)content;
		}

		/// <summary>Loads the page's XAML into the page; returns the root of its content.</summary>
		public static FrameworkElement Load(Page target, string fileName)
		{
			var loaded = (Page)XamlReader.Load(ReadXaml(fileName));
			CopyResources(loaded.Resources, target.Resources);
			var content = loaded.Content;
			loaded.Content = null;
			target.Content = content;
			return (FrameworkElement)content;
		}

		static void CopyResources(ResourceDictionary from, ResourceDictionary to)
		{
			foreach (var pair in from)
				to[pair.Key] = pair.Value;
		}
	}
}
