/*
 * Helpers for item editors: a depth-first search of the visual tree finds an element by name or by
 * type, matching the type through its base chain and interfaces. The text-box lookup built on that
 * search lets one helper hook keys, so Enter moves focus within the item's detail view and arrow
 * keys in multi-line boxes keep the caret scrolled into view, and lets another helper switch
 * editing on or off.
 */
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
	class DetailItem : Renvaren.Controls.DetailItem, IDetailItem
	{
		/// <summary>
		/// Checks the element itself first, then recurses into each visual child in order, so the
		/// first match in depth-first pre-order wins and null means no match; either criterion may
		/// be null to turn it off.
		/// </summary>
		public static FrameworkElement FindChild(FrameworkElement parent, System.Type itemType, string name)
		{
			if ((name != null && parent.Name == name) ||
				 (itemType != null && IsInstanceOf(parent.GetType().GetTypeInfo(), itemType)))
				return parent;

			int count = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < count; i++)
			{
				FrameworkElement child = FindChild((FrameworkElement)VisualTreeHelper.GetChild(parent, i), itemType, name);
				if (child != null)
					return child;
			}
			return null;
		}
		/// <summary>
		/// Compares simple Name only, at each level of the base-type chain and against that level's
		/// implemented interfaces.
		/// </summary>
		private static bool IsInstanceOf(System.Reflection.TypeInfo parent, System.Type typeInfo)
		{
			if (parent.Name == typeInfo.Name)
			{
				return true;
			}
			else
			{
				foreach (var iface in parent.ImplementedInterfaces)
				{
					if (iface.Name == typeInfo.Name)
						return true;
				}
				if (parent.BaseType != null)
					return IsInstanceOf(parent.BaseType.GetTypeInfo(), typeInfo);
				else
					return false;
			}
		}

		/// <summary>
		/// A PhoneTextBox is preferred; a PasswordBox is looked for only when no PhoneTextBox is
		/// found.
		/// </summary>
		internal static Control FindTextBox(FrameworkElement editor)
		{
			Control textBox = (Control)FindChild(editor, typeof(Renvaren.Controls.PhoneTextBox), null);
			if (textBox == null)
				textBox = (Control)FindChild(editor, typeof(PasswordBox), null);
			return textBox;
		}

		public static void HandleTextBox(FrameworkElement editor, Renvaren.Controls.DetailItem item)
		{
			Control txt = FindTextBox(editor);
			if (txt != null)
			{
				txt.KeyUp += (object sender, KeyRoutedEventArgs e) =>
				{
					TextBox t = sender as TextBox;
					// In a single-line box or a non-TextBox control, Enter moves focus to the next
					// element down within the detail view; in a multi-line box Enter is left to
					// insert a line break.
					if (t == null || !t.AcceptsReturn)
					{
						if (e.Key == Windows.System.VirtualKey.Enter)
						{
							FocusManager.TryMoveFocus(FocusNavigationDirection.Down,
								new FindNextElementOptions() { SearchRoot = item.DetailView });
						}
					}
					if (t != null && t.AcceptsReturn)
					{
						if (e.Key == Windows.System.VirtualKey.Up ||
							e.Key == Windows.System.VirtualKey.PageUp ||
							e.Key == Windows.System.VirtualKey.Down ||
							e.Key == Windows.System.VirtualKey.PageDown ||
							e.Key == Windows.System.VirtualKey.Left ||
							e.Key == Windows.System.VirtualKey.Right)
						{
							((DetailViewEx)item.DetailView).EnsureChildVisible(t);
						}
					}
				};
			}
		}

		public static void EnabledTextBox(FrameworkElement editor, bool enable)
		{
			Control txt = FindTextBox(editor);
			if (txt != null)
			{
				// A PhoneTextBox is made read-only rather than disabled; any other found control
				// is disabled instead.
				Renvaren.Controls.PhoneTextBox ptxt = txt as Renvaren.Controls.PhoneTextBox;
				if (ptxt != null)
					ptxt.IsReadOnly = !enable;
				else
					txt.IsEnabled = enable;
			}
		}
	}
}
