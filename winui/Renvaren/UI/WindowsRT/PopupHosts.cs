/*
 * Popup hosts for list menus and modal content. ListBoxPopupHost wraps a Selector and reports the
 * chosen index through Selected when the user taps or presses Enter or Space. It also supports
 * type-ahead search and detaches all its handlers on the first selection or close, and it offers a
 * fade-and-grow open animation. ModalPopupHost keeps a static list of open popups so all of them
 * can be closed at once, and while open it resizes its content to stay above the on-screen
 * keyboard.
 */
using System;
using System.Collections.Generic;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

using Renvaren.Controls;

namespace Renvaren.UI.WindowsRT
{
	using Controls = Microsoft.UI.Xaml.Controls;

	public class ListBoxPopupHost : BasePopupHost
	{
		private Controls.Primitives.Selector _listBox;
		private string m_menuSearchText;
		private int m_menuSearchDate;
		public event EventHandler Dismissed;
		public event EventHandler<int> Selected;
		/// <summary>
		/// With no popup given, the panel is wrapped in a modal popup; light dismiss lets a tap
		/// outside close it, which raises Dismissed.
		/// </summary>
		public ListBoxPopupHost(Controls.Primitives.Popup popup, Controls.Primitives.Selector listBox, Controls.StackPanel panel)
			: base(popup ?? AssignElementToModalPopup(panel))
		{
			this._listBox = listBox;
			this.Closed += this.popup_Closed;
			this.Opened += this.popup_Opened;
			listBox.Tapped += this.listBox_Tapped;
			listBox.KeyUp += this.ListBox_KeyUp;
			this.Popup.IsLightDismissEnabled = true;
		}

		private void ListBox_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			// The handler is attached only to the Selector passed to the constructor.
			var listBox = (Controls.Primitives.Selector)sender;

			// search item as user types
			var now = Environment.TickCount;
			// Typed keys build one search prefix as long as each key follows the previous one
			// within 1000 ms; a longer pause, or the first key ever (date still 0), starts a new
			// prefix. Example: b then a in quick succession selects the first item starting with
			// "ba", ignoring case.
			if (m_menuSearchDate == 0 || now - m_menuSearchDate > 1000)
			{
				m_menuSearchText = null;
			}

			var keyChar = 0;
			var key = e.Key;
			if (key >= Windows.System.VirtualKey.A && key <= Windows.System.VirtualKey.Z)
			{
				keyChar = 'a' + (key - Windows.System.VirtualKey.A);
			}
			else if (key >= Windows.System.VirtualKey.Number0 && key <= Windows.System.VirtualKey.Number9)
			{
				keyChar = '0' + (key - Windows.System.VirtualKey.Number0);
			}
			else if (key == Windows.System.VirtualKey.Space)
			{
				keyChar = ' ';
			}

			// Searching more text; auto repeated characters are counted if less than a second elapsed since last search.
			if (keyChar != 0)
				m_menuSearchText += (char)keyChar;

			// Search
			if (!string.IsNullOrEmpty(m_menuSearchText))
			{
				// Search works only when ItemsSource is a list of strings; Enter and Space still
				// commit otherwise.
				var list = listBox.ItemsSource as IList<string>;
				if (list != null)
				{
					int iIndex = 0;
					foreach (string i in list)
					{
						if (!string.IsNullOrEmpty(i) && i.StartsWith(m_menuSearchText, StringComparison.CurrentCultureIgnoreCase))
						{
							listBox.SelectedIndex = iIndex;
							break;
						}

						iIndex++;
					}
				}
			}

			m_menuSearchDate = now;

			// items seleted and double tapped will cause popup to close and send a selected event
			if ((e.Key == Windows.System.VirtualKey.Enter ||e.Key == Windows.System.VirtualKey.Space ))
				listBox_Tapped(sender, new TappedRoutedEventArgs());
		}

		private void popup_Closed(object sender, object e)
		{
			Clear();
			this.Dismissed?.Invoke(this, EventArgs.Empty);
		}

		private void popup_Opened(object sender, object e)
		{
			if (_listBox != null)
				_listBox.Focus(FocusState.Programmatic);
		}

		/// <summary>
		/// Does nothing while no item is selected; after reporting, it detaches the handlers and
		/// hides the popup.
		/// </summary>
		private void listBox_Tapped(object sender, TappedRoutedEventArgs e)
		{
			if (!e.Handled)
			{
				int iiSelected = ((Controls.Primitives.Selector)sender).SelectedIndex;
				if (iiSelected >= 0)
				{
					Selected?.Invoke(this, iiSelected);
					Clear();
					Hide();

					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Makes the host single-use: after this, neither a selection nor a close is reported
		/// again.
		/// </summary>
		private void Clear()
		{
			var listBox = this._listBox;

			if (listBox != null)
			{
				listBox.Tapped -= this.listBox_Tapped;
				listBox.KeyUp -= this.ListBox_KeyUp;
			}

			this.Closed -= this.popup_Closed;
			this.Opened -= this.popup_Opened;

			this._listBox = null;
		}

		/// <summary>
		/// An element not yet measured has height 0 or NaN, so the animation waits for its first
		/// SizeChanged to learn the target height.
		/// </summary>
		public static void StartOpenAnimation(FrameworkElement element)
		{
			double h = element.ActualHeight;

			if (h == 0 || double.IsNaN(h))
			{
				element.SizeChanged += ReadyForAnimation;
				return;
			}
			ReadyForAnimation(element, null);
		}
		/// <summary>
		/// Fades in and grows the height from 0 to the measured height over 150 ms.
		/// EnableDependentAnimation is required for the Height animation to run. On completion,
		/// Height goes back to NaN so the element sizes itself again.
		/// </summary>
		static void ReadyForAnimation(object sender, object args)
		{
			FrameworkElement element = (FrameworkElement)sender;

			element.SizeChanged -= ReadyForAnimation;
			element.Opacity = 0;
			double currentHeight = element.ActualHeight;
			element.Height = 0;

			Duration duration = new Duration(TimeSpan.FromMilliseconds(150));

			DoubleAnimation animOpacity = new DoubleAnimation();
			animOpacity.Duration = duration;
			animOpacity.From = 0;
			animOpacity.To = 1;
			Storyboard.SetTarget(animOpacity, element);
			Storyboard.SetTargetProperty(animOpacity, "Opacity");

			DoubleAnimation animHeight = new DoubleAnimation();
			animHeight.Duration = duration;
			animHeight.From = 0;
			animHeight.To = currentHeight;
			animHeight.EnableDependentAnimation = true;
			Storyboard.SetTarget(animHeight, element);
			Storyboard.SetTargetProperty(animHeight, "Height");

			Storyboard sb = new Storyboard();
			sb.Duration = duration;
			sb.Children.Add(animOpacity);
			sb.Children.Add(animHeight);
			sb.Completed += (o, e) => { element.Height = Double.NaN; };
			sb.Begin();
		}
	}

	public class ModalPopupHost : BasePopupHost
	{
		/// <summary>
		/// Shared by all instances; each popup is removed when it closes.
		/// </summary>
		static List<Controls.Primitives.Popup> _openedPopups = new List<Controls.Primitives.Popup>();
		Windows.UI.ViewManagement.InputPane _HookedInputPane;

		public ModalPopupHost(FrameworkElement element)
			: base(AssignElementToModalPopup(element))
		{
			Popup.Closed += OnPopupClosed;
			_openedPopups.Add(Popup);

			_HookedInputPane = Windows.UI.ViewManagement.InputPaneInterop.GetForWindow(BaseApplication.GetCurrentWindowHandle());
			_HookedInputPane.Showing += OnInputPaneChanged;
			_HookedInputPane.Hiding += OnInputPaneChanged;
		}

		public static void ClosePopups()
		{
			foreach (Controls.Primitives.Popup p in _openedPopups)
			{
				p.IsOpen = false;
			}
		}

		/// <summary>
		/// Unhooks the input pane and this handler, drops the popup from the shared list and
		/// empties its inner panel.
		/// </summary>
		void OnPopupClosed(object sender, object e)
		{
			if (_HookedInputPane != null)
			{
				_HookedInputPane.Showing -= OnInputPaneChanged;
				_HookedInputPane.Hiding -= OnInputPaneChanged;
				_HookedInputPane = null;
			}

			Controls.Primitives.Popup p = Popup;
			p.Closed -= OnPopupClosed;
			p.IsOpen = false;
			_openedPopups.Remove(p);

			Controls.Panel innerPanel = p.Child as Controls.Panel;
			if (innerPanel != null)
			{
				innerPanel.Children.Clear();
			}
		}

		/// <summary>
		/// Sizes the popup content to end at the keyboard top. For example, a window height of 800
		/// with the keyboard starting at 500 gives 500. When the occluded rect is empty or falls
		/// outside the window, the full window height is used.
		/// </summary>
		void OnInputPaneChanged(Windows.UI.ViewManagement.InputPane inputPane, Windows.UI.ViewManagement.InputPaneVisibilityEventArgs args)
		{
			FrameworkElement element = (FrameworkElement)Popup.Child;
			double windowHeight = BaseApplication.GetCurrentWindow().Bounds.Height;
			Rect occludedRect = inputPane.OccludedRect;
			if (!occludedRect.IsEmpty && occludedRect.Top > 0 && occludedRect.Top < windowHeight)
				element.Height = occludedRect.Top;
			else
				element.Height = windowHeight;
		}
	}
}
