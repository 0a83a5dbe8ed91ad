/*
 * Holds the style of one detail-view item: sizes, alignments, fonts, behaviour switches and a set
 * of colors stored as AppColor<T>. Every color getter runs Precalculate on its stored value before
 * returning it. Each color is also exposed through IDetailViewItemStyle as a uint by casting to
 * and from AppColor<T>, so interface reads take the same path. ButtonForegroundColor and
 * SupportingTextFontName are worked out from other members instead of being stored. Clone hands
 * out copies.
 */
using System;

namespace Renvaren.UI
{
	public class DetailViewItemStyle<T> : IDetailViewItemStyle
	{
		/// <summary>
		/// Name, ImageQuery and the other members initialised with default(string) start as null,
		/// not as an empty string.
		/// </summary>
		public string Name { get; set; } = default (string);

		/// <summary>
		/// Height has no initializer, so a new style starts with 0, like the relative font sizes
		/// below.
		/// </summary>
		public int Height { get; set; } 
		public int RelativeLabelFontSize { get; set; } = 0;
		public int RelativeTextFontSize { get; set; } = 0;
		public int RelativeSupportingTextFontSize { get; set; } = 0;
		public LabelPosition LabelPosition { get; set; } = default (LabelPosition);
		public SupportingTextPosition SupportingTextPosition { get; set; } = default (SupportingTextPosition);
		public bool LabelAutoHeight { get; set; } = false;
		public bool LabelAutoWidth { get; set; } = false;

		public ContentAlignment LabelHorizontalAlignment { get; set; } = default (ContentAlignment);
		public ContentAlignment EditorHorizontalAlignment { get; set; } = default (ContentAlignment);
		public ContentAlignment SupportingTextHorizontalAlignment { get; set; } = default (ContentAlignment);
		public bool IsMultiLine { get; set; }
		public string ImageQuery { get; set; } = default (string);
		/// <summary>
		/// The interface sees colors as raw uint values. Both directions depend on the casts
		/// defined for AppColor&lt;T&gt;, and a set through the interface replaces the whole stored
		/// color.
		/// </summary>
		uint IDetailViewItemStyle.LabelForegroundColor { get => (uint)LabelForegroundColor; set => LabelForegroundColor = (AppColor<T>)value; }

		private AppColor<T> _labelForegroundColor;
		public AppColor<T> LabelForegroundColor 
		{
			get 
			{ 
				// Precalculate is called on the field itself rather than on a local copy, so what
				// it prepares stays with the stored value for later reads.
				_labelForegroundColor.Precalculate();
				return _labelForegroundColor;
			}
			set { _labelForegroundColor = value; }
		}
		uint IDetailViewItemStyle.EditorForegroundColor { get => (uint)EditorForegroundColor; set => EditorForegroundColor = (AppColor<T>)value; }

		private AppColor<T> _editorForegroundColor;
		public AppColor<T> EditorForegroundColor 
		{
			get 
			{ 
				_editorForegroundColor.Precalculate();
				return _editorForegroundColor;
			}
			set { _editorForegroundColor = value; }
		}
		uint IDetailViewItemStyle.SupportingTextForegroundColor { get => (uint)SupportingTextForegroundColor; set => SupportingTextForegroundColor = (AppColor<T>)value; }

		private AppColor<T> _supportingTextForegroundColor;
		public AppColor<T> SupportingTextForegroundColor 
		{
			get 
			{ 
				_supportingTextForegroundColor.Precalculate();
				return _supportingTextForegroundColor;
			}
			set { _supportingTextForegroundColor = value; }
		}
		uint IDetailViewItemStyle.EditorBackgroundColor { get => (uint)EditorBackgroundColor; set => EditorBackgroundColor = (AppColor<T>)value; }

		private AppColor<T> _editorBackgroundColor;
		public AppColor<T> EditorBackgroundColor 
		{
			get 
			{ 
				_editorBackgroundColor.Precalculate();
				return _editorBackgroundColor;
			}
			set { _editorBackgroundColor = value; }
		}
		public int EditorCornerRadius { get; set; } = 0;
		uint IDetailViewItemStyle.EditorBorderColor { get => (uint)EditorBorderColor; set => EditorBorderColor = (AppColor<T>)value; }

		private AppColor<T> _editorBorderColor;
		public AppColor<T> EditorBorderColor 
		{
			get 
			{ 
				_editorBorderColor.Precalculate();
				return _editorBorderColor;
			}
			set { _editorBorderColor = value; }
		}
		public int EditorBorderWidth { get; set; } = 0;
		uint IDetailViewItemStyle.ErrorColor { get => (uint)ErrorColor; set => ErrorColor = (AppColor<T>)value; }

		private AppColor<T> _errorColor;
		public AppColor<T> ErrorColor 
		{
			get 
			{ 
				_errorColor.Precalculate();
				return _errorColor;
			}
			set { _errorColor = value; }
		}
		uint IDetailViewItemStyle.EditorDisabledColor { get => (uint)EditorDisabledColor; set => EditorDisabledColor = (AppColor<T>)value; }

		private AppColor<T> _editorDisabledColor;
		public AppColor<T> EditorDisabledColor 
		{
			get 
			{ 
				_editorDisabledColor.Precalculate();
				return _editorDisabledColor;
			}
			set { _editorDisabledColor = value; }
		}
		uint IDetailViewItemStyle.LinkColor { get => (uint)LinkColor; set => LinkColor = (AppColor<T>)value; }

		private AppColor<T> _linkColor;
		public AppColor<T> LinkColor 
		{
			get 
			{ 
				_linkColor.Precalculate();
				return _linkColor;
			}
			set { _linkColor = value; }
		}
		uint IDetailViewItemStyle.ButtonColor { get => (uint)ButtonColor; set => ButtonColor = (AppColor<T>)value; }

		private AppColor<T> _buttonColor;
		public AppColor<T> ButtonColor 
		{
			get 
			{ 
				_buttonColor.Precalculate();
				return _buttonColor;
			}
			set { _buttonColor = value; }
		}
		uint IDetailViewItemStyle.BackgroundColor { get => (uint)BackgroundColor; set => BackgroundColor = (AppColor<T>)value; }

		private AppColor<T> _backgroundColor;
		public AppColor<T> BackgroundColor 
		{
			get 
			{ 
				_backgroundColor.Precalculate();
				return _backgroundColor;
			}
			set { _backgroundColor = value; }
		}
		

		uint IDetailViewItemStyle.SeparatorColor { get => (uint)SeparatorColor; set => SeparatorColor = (AppColor<T>)value; }

		private AppColor<T> _separatorColor;
		public AppColor<T> SeparatorColor 
		{
			get 
			{ 
				_separatorColor.Precalculate();
				return _separatorColor;
			}
			set { _separatorColor = value; }
		}
		
		uint IDetailViewItemStyle.EditorSelectedForegroundColor { get => (uint)EditorSelectedForegroundColor; set => EditorSelectedForegroundColor = (AppColor<T>)value; }

		private AppColor<T> _editorSelectedForegroundColor;
		public AppColor<T> EditorSelectedForegroundColor 
		{
			get 
			{ 
				_editorSelectedForegroundColor.Precalculate();
				return _editorSelectedForegroundColor;
			}
			set { _editorSelectedForegroundColor = value; }
		}
		uint IDetailViewItemStyle.EditorSelectedBackgroundColor { get => (uint)EditorSelectedBackgroundColor; set => EditorSelectedBackgroundColor = (AppColor<T>)value; }

		private AppColor<T> _editorSelectedBackgroundColor;
		public AppColor<T> EditorSelectedBackgroundColor 
		{
			get 
			{ 
				_editorSelectedBackgroundColor.Precalculate();
				return _editorSelectedBackgroundColor;
			}
			set { _editorSelectedBackgroundColor = value; }
		}
		/// <summary>
		/// Computed on every read. It is normally the editor foreground, but when that equals
		/// UInt32.MaxValue it is checked against the background it will sit on, and the app style's
		/// black is used if the two are too close.
		/// </summary>
		public AppColor<T> ButtonForegroundColor
		{
			get
			{
				var f = EditorForegroundColor;
				if (f == UInt32.MaxValue)
				{
					// A transparent editor background lets the item background show through, so
					// that color is the one compared instead.
					var b = EditorBackgroundColor.IsTransparent ? BackgroundColor : EditorBackgroundColor;
					// Contrast ratios start at 1 for equal luminance. For example, an editor
					// foreground and background of the same color give exactly 1, which is below
					// 1.2, so black is returned. The cast through object treats the platform's
					// AppStyle as AppStyle<T> and throws InvalidCastException if it is another
					// type.
					if (b.ARGB.ContrastRatio(f) < 1.2) // can't rely on defaults because of possibly transparent and separator line
						return ((AppStyle<T>)(object)Platform.Instance.AppStyle).BlackColor; 
				}
				return f;
			}
		}

		/// <summary>
		/// BindingTrigger, LabelWidth, EditorWidth and AutoCorrect are nullable and start as null
		/// rather than as their type's default value.
		/// </summary>
		public BindingTrigger? BindingTrigger { get; set; }
		public DetailGridLength? LabelWidth { get; set; }
		public DetailGridLength? EditorWidth { get; set; }
		public string LabelFontName { get; set; }
		public string EditorFontName { get; set; }
		/// <summary>
		/// ImageStretch is the only bool in this style that starts as true.
		/// </summary>
		public bool ImageStretch { get; set; } = true;
		public FontWeight LabelFontWeight { get; set; } = default (FontWeight);
		public FontWeight EditorFontWeight { get; set; } = default (FontWeight);
		public bool? AutoCorrect { get; set; }
		private string _supportingTextFontName = default (string);
		/// <summary>
		/// Falls back to LabelFontName when no supporting-text font was set, or when it was set to
		/// null or an empty string, so assigning "" brings the fallback back.
		/// </summary>
		public string SupportingTextFontName 
		{
			get 
			{ 
				if (!String.IsNullOrEmpty(_supportingTextFontName))
					return _supportingTextFontName;
				
				return LabelFontName;
			}
			set { _supportingTextFontName = value; }
		}

		
		/// <summary>
		/// MemberwiseClone makes a shallow copy. Value-type members are duplicated, while
		/// reference-type members, strings included, are shared between the original and the clone.
		/// </summary>
		public IDetailViewItemStyle Clone()
		{
			return (IDetailViewItemStyle)MemberwiseClone();
		}

		public ComboBoxImageAlignment PickerImageStyle { get; set; } = default (ComboBoxImageAlignment);
		public string ImageBasePath { get; set; } = default (string);
		public int RadioButtonMaxCount { get; set; } = 0;
		public bool WrapText { get; set; } = default(bool);
		public int MinuteIncrement { get; set; } = default(int);
		public SegmentedButtonsLayout SegmentedButtonsLayout { get; set; } = default(SegmentedButtonsLayout);
		public ComponentType ComponentType { get; set; } = default(ComponentType);
	}
}
