/*
 * Calls UIScrollView.HideAutoScrollers and UIElement.OnMouseUp on a given instance through
 * reflection, so both can be reached whatever their access level; the mouse-up call passes the
 * event args as its only argument.
 */
using System.Reflection;
using Renvaren.UIElements;
namespace Renvaren.UI.WindowsMobile.UIElements
{
	internal static class Helper
	{
		public static void InvokeHideAutoScrollers(UIScrollView target)
		{
			typeof(UIScrollView).InvokeMember("HideAutoScrollers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, target, new object[0]);
		}

		public static void InvokeOnMouseUp(UIElement target, UIMouseEventArgs e)
		{
			typeof(UIElement).InvokeMember("OnMouseUp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, target, new object[]
			{
				e
			});
		}
	}
}
