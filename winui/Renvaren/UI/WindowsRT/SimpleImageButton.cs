using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A button that shows its image as it is (no colorizing), with its own backgrounds for
	/// pointer-over and pressed.
	/// </summary>
	public class SimpleImageButton : Button
	{
		readonly Image m_image = new Image();
		Brush m_normalBackground;

		public SimpleImageButton()
		{
			Content = m_image;
			PointerEntered += (s, e) => SetBackground(PointerOverBackground);
			PointerExited += (s, e) => SetBackground(null);
			PointerPressed += (s, e) => SetBackground(PressedBackground);
			// On release the pointer is still over the button, so it returns to the hover look
			// rather than the normal one.
			PointerReleased += (s, e) => SetBackground(PointerOverBackground);
		}

		void SetBackground(Brush brush)
		{
			// The normal background is captured once, at the first pointer event. A null
			// Background becomes transparent so that leaving the button restores a non-null brush.
			if (m_normalBackground == null)
				m_normalBackground = Background ?? new SolidColorBrush(Microsoft.UI.Colors.Transparent);
			// A null hover or pressed brush falls back to the normal background.
			Background = brush ?? m_normalBackground;
		}

		public ImageSource Source
		{
			get { return m_image.Source; }
			set { m_image.Source = value; }
		}

		public Stretch Stretch
		{
			get { return m_image.Stretch; }
			set { m_image.Stretch = value; }
		}

		public Brush PressedBackground { get; set; }

		public Brush PointerOverBackground { get; set; }
	}
}
