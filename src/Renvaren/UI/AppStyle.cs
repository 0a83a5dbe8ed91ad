using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents the style (theme) of the application.
	/// </summary>
	public class AppStyle<T> : IAppStyle
	{
		/// <summary>
		/// Keys are case-sensitive. Most keys match the property name, but the colour-scheme
		/// entries use lower camel case such as "primary" and "onSurface". Style files and
		/// dictionaries must use these exact spellings.
		/// </summary>
		readonly Dictionary<string, AppColor<T>> _colors;

		/// <summary>
		/// Initializes new instance of <see cref="AppStyle{T}"/>.
		/// </summary>
		public AppStyle()
		{
			// The dictionary must exist before the constant colours below are assigned, because
			// every setter writes into it.
			_colors = new Dictionary<string, AppColor<T>>();

			// These constants have private setters, so only this constructor, SetDefault,
			// Initialize and the deserializers change them. Deserialize can still overwrite any of
			// them when a file or dictionary uses the same name.
			RouteStroke = (AppColor<T>) 0xFF0000FF;
			TransparentColor = (AppColor<T>) 0x00000000;
			BlackColor = (AppColor<T>) 0xFF000000;
			WhiteColor = (AppColor<T>) 0xFFFFFFFF;
			InkBoxTitleColor = (AppColor<T>) 0xFF808080;
			PointerOverBackground = (AppColor<T>) 0x40000000;
			PressedBackground = (AppColor<T>) 0x40FFFFFF;
		}

		/// <summary>
		/// Gets or sets the version assigned to the current theme.
		/// When the application loads the theme from settings,
		/// current theme version from application settings is compared to
		/// the one stored in style file. If different, style file is used.
		/// </summary>
		public int Version { get; set; }

		#region Application

		/// <summary>
		/// The explicit uint members pass through the implicit conversions between uint and
		/// AppColor&lt;T&gt;. Reading or writing through IAppStyle therefore hits the same
		/// dictionary entry as the public property.
		/// </summary>
		uint IAppStyle.TitleBackground
		{
			get { return TitleBackground; }
			set { TitleBackground = value; }
		}

		/// <summary>
		/// Gets or sets title background color
		/// </summary>
		public AppColor<T> TitleBackground
		{
			get { return GetAppColor("TitleBackground"); }
			set { _colors["TitleBackground"] = value; }
		}

		uint IAppStyle.TitleForeground
		{
			get { return TitleForeground; }
			set { TitleForeground = value; }
		}

		/// <summary>
		/// Gets or sets title foreground color
		/// </summary>
		public AppColor<T> TitleForeground
		{
			get { return GetAppColor("TitleForeground"); }
			set { _colors["TitleForeground"] = value; }
		}
		#endregion

		#region Lists
		uint IAppStyle.ListBackground
		{
			get { return ListBackground; }
			set { ListBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for expose "View Lists", "Menu" and "Combo-box dropdown" forms.
		/// </summary>
		public AppColor<T> ListBackground
		{
			get { return GetAppColor("ListBackground"); }
			set { _colors["ListBackground"] = value; }
		}

		uint IAppStyle.ListForeground
		{
			get { return ListForeground; }
			set { ListForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for expose "View Lists", "Menu" and "Combo-box dropdown" forms.
		/// </summary>
		public AppColor<T> ListForeground
		{
			get { return GetAppColor("ListForeground"); }
			set { _colors["ListForeground"] = value; }
		}

		uint IAppStyle.ListSelBackground
		{
			get { return ListSelBackground; }
			set { ListSelBackground = value; }
		}

		/// <summary>
		/// Gets or sets the selected background color for expose "View Lists", "Menu" and "Combo-box dropdown" forms.
		/// </summary>
		public AppColor<T> ListSelBackground
		{
			get { return GetAppColor("ListSelBackground"); }
			set { _colors["ListSelBackground"] = value; }
		}

		uint IAppStyle.ListSelForeground
		{
			get { return ListSelForeground; }
			set { ListSelForeground = value; }
		}

		/// <summary>
		/// Gets or sets the selected foreground color for expose "View Lists", "Menu" and "Combo-box dropdown" forms.
		/// </summary>
		public AppColor<T> ListSelForeground
		{
			get { return GetAppColor("ListSelForeground"); }
			set { _colors["ListSelForeground"] = value; }
		}

		uint IAppStyle.ListSeparator
		{
			get { return ListSeparator; }
			set { ListSeparator = value; }
		}

		/// <summary>
		/// Gets or sets the separator color for expose "View Lists" forms, currently implemented only for Android and iOS.
		/// </summary>
		public AppColor<T> ListSeparator
		{
			get { return GetAppColor("ListSeparator"); }
			set { _colors["ListSeparator"] = value; }
		}

		uint IAppStyle.ListHeaderForeground
		{
			get { return ListHeaderForeground; }
			set { ListHeaderForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color of the table header for saved search lists
		/// </summary>
		public AppColor<T> ListHeaderForeground
		{
			get { return GetAppColor("ListHeaderForeground"); }
			set { _colors["ListHeaderForeground"] = value; }
		}

		uint IAppStyle.ListHeaderBackground
		{
			get { return ListHeaderBackground; }
			set { ListHeaderBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color of the table header for saved search lists
		/// </summary>
		public AppColor<T> ListHeaderBackground
		{
			get { return GetAppColor("ListHeaderBackground"); }
			set { _colors["ListHeaderBackground"] = value; }
		}
		#endregion

		#region Form

		uint IAppStyle.FormBackground
		{
			get { return FormBackground; }
			set { FormBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormBackground
		{
			get { return GetAppColor("FormBackground"); }
			set { _colors["FormBackground"] = value; }
		}

		uint IAppStyle.FormItemBackground
		{
			get { return FormItemBackground; }
			set { FormItemBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for form item on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemBackground
		{
			get { return GetAppColor("FormItemBackground"); }
			set { _colors["FormItemBackground"] = value; }
		}

		uint IAppStyle.FormItemForeground
		{
			get { return FormItemForeground; }
			set { FormItemForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for form item on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemForeground
		{
			get { return GetAppColor("FormItemForeground"); }
			set { _colors["FormItemForeground"] = value; }
		}

		uint IAppStyle.FormItemLabelForeground
		{
			get { return FormItemLabelForeground; }
			set { FormItemLabelForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for form item label on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemLabelForeground
		{
			get { return GetAppColor("FormItemLabelForeground"); }
			set { _colors["FormItemLabelForeground"] = value; }
		}

		uint IAppStyle.FormItemDisabled
		{
			get { return FormItemDisabled; }
			set { FormItemDisabled = value; }
		}

		/// <summary>
		/// Gets or sets the color for disabled form items on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemDisabled
		{
			get { return GetAppColor("FormItemDisabled"); }
			set { _colors["FormItemDisabled"] = value; }
		}

		uint IAppStyle.FormItemLink
		{
			get { return FormItemLink; }
			set { FormItemLink = value; }
		}

		/// <summary>
		/// Gets or sets the color for link form items on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemLink
		{
			get { return GetAppColor("FormItemLink"); }
			set { _colors["FormItemLink"] = value; }
		}

		uint IAppStyle.FormItemSeparator
		{
			get { return FormItemSeparator; }
			set { FormItemSeparator = value; }
		}

		/// <summary>
		/// Gets or sets the separator color for expose "View Lists" forms, currently implemented only for Android and iOS.
		/// </summary>
		public AppColor<T> FormItemSeparator
		{
			get { return GetAppColor("FormItemSeparator"); }
			set { _colors["FormItemSeparator"] = value; }
		}

		uint IAppStyle.FormItemButton
		{
			get { return FormItemButton; }
			set { FormItemButton = value; }
		}

		/// <summary>
		/// Gets or sets the color for button control on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemButton
		{
			get { return GetAppColor("FormItemButton"); }
			set { _colors["FormItemButton"] = value; }
		}

		uint IAppStyle.FormError
		{
			get { return FormError; }
			set { FormError = value; }
		}

		/// <summary>
		/// Gets or sets the form error color.
		/// </summary>
		public AppColor<T> FormError
		{
			get { return GetAppColor("FormError"); }
			set { _colors["FormError"] = value; }
		}

		uint IAppStyle.FormItemEditorBackground
		{
			get { return FormItemEditorBackground; }
			set { FormItemEditorBackground = value; }
		}

		/// <summary>
		/// Gets or sets the editor background color for expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemEditorBackground
		{
			get { return GetAppColor("FormItemEditorBackground"); }
			set { _colors["FormItemEditorBackground"] = value; }
		}

		uint IAppStyle.FormItemSelectedBackground
		{
			get { return FormItemSelectedBackground; }
			set { FormItemSelectedBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for selected form item on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemSelectedBackground
		{
			get { return GetAppColor("FormItemSelectedBackground"); }
			set { _colors["FormItemSelectedBackground"] = value; }
		}

		uint IAppStyle.FormItemSelectedForeground
		{
			get { return FormItemSelectedForeground; }
			set { FormItemSelectedForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for selected form item on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemSelectedForeground
		{
			get { return GetAppColor("FormItemSelectedForeground"); }
			set { _colors["FormItemSelectedForeground"] = value; }
		}

		uint IAppStyle.FormItemBorder
		{
			get { return FormItemBorder; }
			set { FormItemBorder = value; }
		}

		/// <summary>
		/// Gets or sets the color for expose "Form View" form items borders.
		/// </summary>
		public AppColor<T> FormItemBorder
		{
			get { return GetAppColor("FormItemBorder"); }
			set { _colors["FormItemBorder"] = value; }
		}

		uint IAppStyle.FormItemSupportingTextForeground
		{
			get { return FormItemSupportingTextForeground; }
			set { FormItemSupportingTextForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for form item supporting text on expose "Form View" forms.
		/// </summary>
		public AppColor<T> FormItemSupportingTextForeground
		{
			get { return GetAppColor("FormItemSupportingTextForeground"); }
			set { _colors["FormItemSupportingTextForeground"] = value; }
		}
		
		uint IAppStyle.FormItemChipDeleteButton
		{
			get { return FormItemChipDeleteButton; }
			set { FormItemChipDeleteButton = value; }
		}

		/// <summary>
		/// Gets or sets the color for form item chip delete button.
		/// </summary>
		public AppColor<T> FormItemChipDeleteButton
		{
			get { return GetAppColor("FormItemChipDeleteButton"); }
			set { _colors["FormItemChipDeleteButton"] = value; }
		}
		#endregion

		#region Search

		uint IAppStyle.SearchBackground
		{
			get { return SearchBackground; }
			set { SearchBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color of the search bar on expose "Search" forms.
		/// </summary>
		public AppColor<T> SearchBackground
		{
			get { return GetAppColor("SearchBackground"); }
			set { _colors["SearchBackground"] = value; }
		}

		uint IAppStyle.SearchForeground
		{
			get { return SearchForeground; }
			set { SearchForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color of the search title on expose "Search" forms.
		/// </summary>
		public AppColor<T> SearchForeground
		{
			get { return GetAppColor("SearchForeground"); }
			set { _colors["SearchForeground"] = value; }
		}

		uint IAppStyle.SearchSelForeground
		{
			get { return SearchSelForeground; }
			set { SearchSelForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color of selected entity names on expose "Search" forms.
		/// </summary>
		public AppColor<T> SearchSelForeground
		{
			get { return GetAppColor("SearchSelForeground"); }
			set { _colors["SearchSelForeground"] = value; }
		}
		#endregion

		#region Tabs

		uint IAppStyle.TabBackground
		{
			get { return TabBackground; }
			set { TabBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for expose "Related Lists" forms.
		/// </summary>
		public AppColor<T> TabBackground
		{
			get { return GetAppColor("TabBackground"); }
			set { _colors["TabBackground"] = value; }
		}

		uint IAppStyle.TabForeground
		{
			get { return TabForeground; }
			set { TabForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for expose "Related Lists" forms.
		/// </summary>
		public AppColor<T> TabForeground
		{
			get { return GetAppColor("TabForeground"); }
			set { _colors["TabForeground"] = value; }
		}

		uint IAppStyle.TabSelForeground
		{
			get { return TabSelForeground; }
			set { TabSelForeground = value; }
		}

		/// <summary>
		/// Gets or sets the selected foreground color for expose "Related Lists" forms.
		/// </summary>
		public AppColor<T> TabSelForeground
		{
			get { return GetAppColor("TabSelForeground"); }
			set { _colors["TabSelForeground"] = value; }
		}
		#endregion

		#region Grid

		uint IAppStyle.GridBackground
		{
			get { return GridBackground; }
			set { GridBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for expose "Grid" forms.
		/// </summary>
		public AppColor<T> GridBackground
		{
			get { return GetAppColor("GridBackground"); }
			set { _colors["GridBackground"] = value; }
		}

		uint IAppStyle.GridBorder
		{
			get { return GridBorder; }
			set { GridBorder = value; }
		}

		/// <summary>
		/// Gets or sets the border color for expose "Grid" forms.
		/// </summary>
		public AppColor<T> GridBorder
		{
			get { return GetAppColor("GridBorder"); }
			set { _colors["GridBorder"] = value; }
		}
		#endregion

		#region HomeList

		uint IAppStyle.HomeListForeground
		{
			get { return HomeListForeground; }
			set { HomeListForeground = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color for item names within home lists.
		/// </summary>
		public AppColor<T> HomeListForeground
		{
			get { return GetAppColor("HomeListForeground"); }
			set { _colors["HomeListForeground"] = value; }
		}

		uint IAppStyle.HomeListBackground
		{
			get { return HomeListBackground; }
			set { HomeListBackground = value; }
		}

		/// <summary>
		/// Gets or sets the background color for item names within home lists.
		/// </summary>
		public AppColor<T> HomeListBackground
		{
			get { return GetAppColor("HomeListBackground"); }
			set { _colors["HomeListBackground"] = value; }
		}

		uint IAppStyle.HomeListSelForeground
		{
			get { return HomeListSelForeground; }
			set { HomeListSelForeground = value; }
		}

		/// <summary>
		/// Gets or sets the selected foreground color for item names within home lists.
		/// </summary>
		public AppColor<T> HomeListSelForeground
		{
			get { return GetAppColor("HomeListSelForeground"); }
			set { _colors["HomeListSelForeground"] = value; }
		}

		uint IAppStyle.HomeListSelBackground
		{
			get { return HomeListSelBackground; }
			set { HomeListSelBackground = value; }
		}

		/// <summary>
		/// Gets or sets the selected background color for item names within home lists.
		/// </summary>
		public AppColor<T> HomeListSelBackground
		{
			get { return GetAppColor("HomeListSelBackground"); }
			set { _colors["HomeListSelBackground"] = value; }
		}

		uint IAppStyle.HomeListSeparator
		{
			get { return HomeListSeparator; }
			set { HomeListSeparator = value; }
		}

		/// <summary>
		/// Gets or sets the separator color for expose "View Lists" forms, currently implemented only for Android and iOS.
		/// </summary>
		public AppColor<T> HomeListSeparator
		{
			get { return GetAppColor("HomeListSeparator"); }
			set { _colors["HomeListSeparator"] = value; }
		}
		#endregion

		#region Card
		uint IAppStyle.CardBackground
		{
			get { return CardBackground; }
			set { CardBackground = value; }
		}

		/// <summary>
		/// Gets or sets the Backgrodun color for card
		/// </summary>
		public AppColor<T> CardBackground
		{
			get { return GetAppColor("CardBackground"); }
			set { _colors["CardBackground"] = value; }
		}

		uint IAppStyle.CardBorder
		{
			get { return CardBorder; }
			set { CardBorder = value; }
		}

		/// <summary>
		/// Gets or sets the border color for expose "Card" forms.
		/// </summary>
		public AppColor<T> CardBorder
		{
			get { return GetAppColor("CardBorder"); }
			set { _colors["CardBorder"] = value; }
		}

		uint IAppStyle.CardForeground
		{
			get { return CardForeground; }
			set { CardForeground = value; }
		}

		/// <summary>
		/// Gets or sets the text color for card
		/// </summary>
		public AppColor<T> CardForeground
		{
			get { return GetAppColor("CardForeground"); }
			set { _colors["CardForeground"] = value; }
		}

		uint IAppStyle.CardInteractiveForeground
		{
			get { return CardInteractiveForeground; }
			set { CardInteractiveForeground = value; }
		}

		/// <summary>
		/// Gets or sets the color of interactive card element text
		/// </summary>
		public AppColor<T> CardInteractiveForeground
		{
			get { return GetAppColor("CardInteractiveForeground"); }
			set { _colors["CardInteractiveForeground"] = value; }
		}
		#endregion

		#region Material Theme

		uint IAppStyle.Primary
		{
			get { return Primary; }
			set { Primary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for key components, representing the most frequently-used colors across the UI
		/// </summary>
		public AppColor<T> Primary
		{
			get { return GetAppColor("primary"); }
			set { _colors["primary"] = value; }
		}

		uint IAppStyle.OnPrimary
		{
			get { return OnPrimary; }
			set { OnPrimary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on top of the primary color
		/// </summary>
		public AppColor<T> OnPrimary
		{
			get { return GetAppColor("onPrimary"); }
			set { _colors["onPrimary"] = value; }
		}

		uint IAppStyle.PrimaryContainer
		{
			get { return PrimaryContainer; }
			set { PrimaryContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for less prominent UI elements such as tinted surfaces, fills on larger components, and large iconography
		/// </summary>
		public AppColor<T> PrimaryContainer
		{
			get { return GetAppColor("primaryContainer"); }
			set { _colors["primaryContainer"] = value; }
		}

		uint IAppStyle.OnPrimaryContainer
		{
			get { return OnPrimaryContainer; }
			set { OnPrimaryContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on top of the primary container color
		/// </summary>
		public AppColor<T> OnPrimaryContainer
		{
			get { return GetAppColor("onPrimaryContainer"); }
			set { _colors["onPrimaryContainer"] = value; }
		}

		uint IAppStyle.InversePrimary
		{
			get { return InversePrimary; }
			set { InversePrimary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for elements that are placed on inverseSurface, representing the inverse of primary
		/// </summary>
		public AppColor<T> InversePrimary
		{
			get { return GetAppColor("inversePrimary"); }
			set { _colors["inversePrimary"] = value; }
		}

		uint IAppStyle.Secondary
		{
			get { return Secondary; }
			set { Secondary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for other less prominent UI elements that wish to use complementary or contrasting visual styling, including tinted surfaces or large iconography
		/// </summary>
		public AppColor<T> Secondary
		{
			get { return GetAppColor("secondary"); }
			set { _colors["secondary"] = value; }
		}

		uint IAppStyle.OnSecondary
		{
			get { return OnSecondary; }
			set { OnSecondary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on top of the secondary color
		/// </summary>
		public AppColor<T> OnSecondary
		{
			get { return GetAppColor("onSecondary"); }
			set { _colors["onSecondary"] = value; }
		}

		uint IAppStyle.SecondaryContainer
		{
			get { return SecondaryContainer; }
			set { SecondaryContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for accent colors used in various kinds of components, like FABs and chips, providing more ways to accent and distinguish UI elements
		/// </summary>
		public AppColor<T> SecondaryContainer
		{
			get { return GetAppColor("secondaryContainer"); }
			set { _colors["secondaryContainer"] = value; }
		}

		uint IAppStyle.OnSecondaryContainer
		{
			get { return OnSecondaryContainer; }
			set { OnSecondaryContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on top of the secondary container color
		/// </summary>
		public AppColor<T> OnSecondaryContainer
		{
			get { return GetAppColor("onSecondaryContainer"); }
			set { _colors["onSecondaryContainer"] = value; }
		}

		uint IAppStyle.Tertiary
		{
			get { return Tertiary; }
			set { Tertiary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for use in various kinds of components, like FABs and chips, providing more ways to accent and distinguish UI elements
		/// </summary>
		public AppColor<T> Tertiary
		{
			get { return GetAppColor("tertiary"); }
			set { _colors["tertiary"] = value; }
		}

		uint IAppStyle.OnTertiary
		{
			get { return OnTertiary; }
			set { OnTertiary = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on top of the tertiary color
		/// </summary>
		public AppColor<T> OnTertiary
		{
			get { return GetAppColor("onTertiary"); }
			set { _colors["onTertiary"] = value; }
		}

		uint IAppStyle.TertiaryContainer
		{
			get { return TertiaryContainer; }
			set { TertiaryContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for less prominent UI elements such as tinted surfaces, fills on larger components, and large iconography
		/// </summary>
		public AppColor<T> TertiaryContainer
		{
			get { return GetAppColor("tertiaryContainer"); }
			set { _colors["tertiaryContainer"] = value; }
		}

		uint IAppStyle.OnTertiaryContainer
		{
			get { return OnTertiaryContainer; }
			set { OnTertiaryContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on top of the tertiary container color
		/// </summary>
		public AppColor<T> OnTertiaryContainer
		{
			get { return GetAppColor("onTertiaryContainer"); }
			set { _colors["onTertiaryContainer"] = value; }
		}

		uint IAppStyle.Surface
		{
			get { return Surface; }
			set { Surface = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for card surfaces, sheets, and menus
		/// </summary>
		public AppColor<T> Surface
		{
			get { return GetAppColor("surface"); }
			set { _colors["surface"] = value; }
		}

		uint IAppStyle.OnSurface
		{
			get { return OnSurface; }
			set { OnSurface = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed view on surface color
		/// </summary>
		public AppColor<T> OnSurface
		{
			get { return GetAppColor("onSurface"); }
			set { _colors["onSurface"] = value; }
		}

		uint IAppStyle.SurfaceVariant
		{
			get { return SurfaceVariant; }
			set { SurfaceVariant = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for app bar or tray features, buttons, switches, and affordances
		/// </summary>
		public AppColor<T> SurfaceVariant
		{
			get { return GetAppColor("surfaceVariant"); }
			set { _colors["surfaceVariant"] = value; }
		}

		uint IAppStyle.OnSurfaceVariant
		{
			get { return OnSurfaceVariant; }
			set { OnSurfaceVariant = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on surfaceVariant
		/// </summary>
		public AppColor<T> OnSurfaceVariant
		{
			get { return GetAppColor("onSurfaceVariant"); }
			set { _colors["onSurfaceVariant"] = value; }
		}

		uint IAppStyle.InverseSurface
		{
			get { return InverseSurface; }
			set { InverseSurface = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for surfaces appearing opposite to surface, supporting text and choice chip backgrounds on rich colored surfaces
		/// </summary>
		public AppColor<T> InverseSurface
		{
			get { return GetAppColor("inverseSurface"); }
			set { _colors["inverseSurface"] = value; }
		}

		uint IAppStyle.InverseOnSurface
		{
			get { return InverseOnSurface; }
			set { InverseOnSurface = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on infverseSurface color
		/// </summary>
		public AppColor<T> InverseOnSurface
		{
			get { return GetAppColor("inverseOnSurface"); }
			set { _colors["inverseOnSurface"] = value; }
		}

		uint IAppStyle.Outline
		{
			get { return Outline; }
			set { Outline = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used key outlines or strokes
		/// </summary>
		public AppColor<T> Outline
		{
			get { return GetAppColor("outline"); }
			set { _colors["outline"] = value; }
		}

		uint IAppStyle.OutlineVariant
		{
			get { return OutlineVariant; }
			set { OutlineVariant = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for decorative elements like dividers
		/// </summary>
		public AppColor<T> OutlineVariant
		{
			get { return GetAppColor("outlineVariant"); }
			set { _colors["outlineVariant"] = value; }
		}

		uint IAppStyle.Background
		{
			get { return Background; }
			set { Background = value; }
		}

		/// <summary>
		/// Gets or sets the background color for screens
		/// </summary>
		public AppColor<T> Background
		{
			get { return GetAppColor("background"); }
			set { _colors["background"] = value; }
		}

		uint IAppStyle.OnBackground
		{
			get { return OnBackground; }
			set { OnBackground = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on background color
		/// </summary>
		public AppColor<T> OnBackground
		{
			get { return GetAppColor("onBackground"); }
			set { _colors["onBackground"] = value; }
		}

		uint IAppStyle.Shadow
		{
			get { return Shadow; }
			set { Shadow = value; }
		}

		/// <summary>
		/// Gets or sets the color which is used below dialogs and other components, casting light over the scene
		/// </summary>
		public AppColor<T> Shadow
		{
			get { return GetAppColor("shadow"); }
			// This setter is private, so outside the class the value changes only through the
			// IAppStyle setter or through deserialization.
			private set { _colors["shadow"] = value; }
		}

		uint IAppStyle.Scrim
		{
			get { return Scrim; }
			set { Scrim = value; }
		}

		/// <summary>
		/// Gets or sets the color used beneath some components, like dialogs, when they appear above other primary app screens
		/// </summary>
		public AppColor<T> Scrim
		{
			get { return GetAppColor("scrim"); }
			private set { _colors["scrim"] = value; }
		}

		uint IAppStyle.Error
		{
			get { return Error; }
			set { Error = value; }
		}
		
		/// <summary>
		/// Gets or sets the color to be used to indicate error within the app
		/// </summary>
		public AppColor<T> Error
		{
			get { return GetAppColor("error"); }
			private set { _colors["error"] = value; }
		}

		uint IAppStyle.OnError
		{
			get { return OnError; }
			set { OnError = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on error color
		/// </summary>
		public AppColor<T> OnError
		{
			get { return GetAppColor("onError"); }
			private set { _colors["onError"] = value; }
		}

		uint IAppStyle.ErrorContainer
		{
			get { return ErrorContainer; }
			set { ErrorContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for error container
		/// </summary>
		public AppColor<T> ErrorContainer
		{
			get { return GetAppColor("errorContainer"); }
			private set { _colors["errorContainer"] = value; }
		}

		uint IAppStyle.OnErrorContainer
		{
			get { return OnErrorContainer; }
			set { OnErrorContainer = value; }
		}

		/// <summary>
		/// Gets or sets the color to be used for text and icons displayed on error container color
		/// </summary>
		public AppColor<T> OnErrorContainer
		{
			get { return GetAppColor("onErrorContainer"); }
			private set { _colors["onErrorContainer"] = value; }
		}
		#endregion

		#region Map

		/// <summary>
		/// Gets or sets the color of routes visualized on the map view
		/// </summary>
		public AppColor<T> RouteStroke
		{
			get { return GetAppColor("RouteStroke"); }
			private set { _colors["RouteStroke"] = value; }
		}
		#endregion

		#region Calendar

		/// <summary>
		/// Not supported anymore
		/// </summary>
		public AppColor<T> CalendarBackground
		{
			// The calendar colours have no entries of their own. They always return the matching
			// list colour, so changing ListBackground also changes CalendarBackground.
			get { return ListBackground; }
		}
		/// <summary>
		/// Not supported anymore
		/// </summary>
		public AppColor<T> CalendarForeground
		{
			get { return ListForeground; }
		}
		/// <summary>
		/// Not supported anymore
		/// </summary>
		public AppColor<T> CalendarSelBackground
		{
			get { return ListSelBackground; }
		}
		/// <summary>
		/// Not supported anymore
		/// </summary>
		public AppColor<T> CalendarSelForeground
		{
			get { return ListSelForeground; }
		}
		
		#endregion

		#region Constants

		/// <summary>
		/// Gets or sets the transparent color (Void or 0X00000000).
		/// </summary>
		public AppColor<T> TransparentColor
		{
			get { return GetAppColor("TransparentColor"); }
			private set { _colors["TransparentColor"] = value; }
		}

		/// <summary>
		/// Gets or sets the black color (0XFF000000).
		/// </summary>
		public AppColor<T> BlackColor
		{
			get { return GetAppColor("BlackColor"); }
			private set { _colors["BlackColor"] = value; }
		}

		/// <summary>
		/// Gets or sets the white color (0XFFFFFFFF).
		/// </summary>
		public AppColor<T> WhiteColor
		{
			get { return GetAppColor("WhiteColor"); }
			private set { _colors["WhiteColor"] = value; }
		}

		/// <summary>
		/// Gets or sets the ink box title color.
		/// </summary>
		public AppColor<T> InkBoxTitleColor
		{
			get { return GetAppColor("InkBoxTitleColor"); }
			private set { _colors["InkBoxTitleColor"] = value; }
		}

		/// <summary>
		/// Gets or sets the pointer over background (0x40 = gray).
		/// </summary>
		public AppColor<T> PointerOverBackground
		{
			get { return GetAppColor("PointerOverBackground"); }
			private set { _colors["PointerOverBackground"] = value; }
		}

		/// <summary>
		/// Gets or sets the pressed background (0x40 = white).
		/// </summary>
		public AppColor<T> PressedBackground
		{
			get { return GetAppColor("PressedBackground"); }
			private set { _colors["PressedBackground"] = value; }
		}
		#endregion

		#region Messages

		/// <summary>
		/// Gets or sets the message box background color.
		/// </summary>
		public AppColor<T> AlertBackground
		{
			get { return GetAppColor("AlertBackground"); }
			private set { _colors["AlertBackground"] = value; }
		}

		/// <summary>
		/// Gets or sets the message box text color.
		/// </summary>
		public AppColor<T> AlertText
		{
			get { return GetAppColor("AlertText"); }
			private set { _colors["AlertText"] = value; }
		}

		/// <summary>
		/// Gets or sets the message box button text color.
		/// </summary>
		public AppColor<T> AlertButtonText
		{
			get { return GetAppColor("AlertButtonText"); }
			private set { _colors["AlertButtonText"] = value; }
		}

		/// <summary>
		/// Gets or sets the snackbar background color.
		/// </summary>
		public AppColor<T> SnackbarBackground
		{
			get { return GetAppColor("SnackbarBackground"); }
			private set { _colors["SnackbarBackground"] = value; }
		}
		
		/// <summary>
		/// Gets or sets the snackbar foreground color.
		/// </summary>
		public AppColor<T> SnackbarForeground
		{
			get { return GetAppColor("SnackbarForeground"); }
			private set { _colors["SnackbarForeground"] = value; }
		}
		#endregion

		/// <summary>
		/// Returns true, if the title bar is dark
		/// </summary>
		public bool IsTitleDark { get; set; }

		public uint AppColorStart { get; set; }

		public bool UseDefaults()
		{
			return AppColorStart == 0;
		}

		#region GenericAppStyle Methods

		/// <summary>
		/// Initializes the style after all settings are loaded.
		/// </summary>
		/// <param name="loadedVersion">The version number of the loaded application style, ie. the version of the appstyle file.</param>
		public void Initialize(int loadedVersion)
		{
			// Both SetDefault and the deserializers pass 2 unless a style file carries a "Version"
			// line of 3 or more. In every other case the list header colours are copied from the
			// title colours, replacing any header values that were loaded.
			if (loadedVersion < 3)
			{
				// Background color for the list header
				ListHeaderForeground = TitleForeground;
				ListHeaderBackground = TitleBackground;
			}
			// Each check below fills a colour only when it is still 0. A loaded value of 0,
			// including one from an unparsable line, is therefore replaced by the fallback.
			if (FormItemButton == (AppColor<T>)0) {
				FormItemButton = TabSelForeground;
			}
			if (FormError == (AppColor<T>)0) {
				FormError = (AppColor<T>)0xFFFF0000;
			}
			if (FormItemSelectedBackground == (AppColor<T>)0) {
				FormItemSelectedBackground = FormItemForeground;
			}
			if (FormItemSelectedForeground == (AppColor<T>)0) {
				FormItemSelectedForeground = FormItemBackground;
			}
			if (FormItemSupportingTextForeground == (AppColor<T>)0) {
				FormItemSupportingTextForeground = FormItemLabelForeground;
			}
			if (FormItemChipDeleteButton == (AppColor<T>)0) {
				// The onSurface entry is preferred over FormItemForeground. It is looked up by
				// key, so an unset one returns null and the fallback is used.
				FormItemChipDeleteButton = (AppColor<T>)(GetColor("onSurface") ?? FormItemForeground);
			}
			// card
			if (CardBackground == (AppColor<T>)0) {
				CardBackground = FormBackground;
			}
			if (CardForeground == (AppColor<T>)0) {
				CardForeground = TabSelForeground;
			}
			// This runs after CardForeground has been filled, so an unset interactive colour picks
			// up the derived card foreground and not 0.
			if (CardInteractiveForeground == (AppColor<T>)0) {
				CardInteractiveForeground = CardForeground;
			}
			if (SnackbarForeground == (AppColor<T>)0) {
				// If inverseOnSurface was never stored, the constant white set in the constructor
				// is used.
				SnackbarForeground = (AppColor<T>)(GetColor("inverseOnSurface") ?? WhiteColor);
			}
			if (SnackbarBackground == (AppColor<T>)0) {
				SnackbarBackground = (AppColor<T>)(GetColor("inverseSurface") ?? BlackColor);
			}
			// This is recomputed on every Initialize, so it always follows the final
			// TitleBackground.
			IsTitleDark = UintColor.IsColorDark(TitleBackground.ARGB);
			// The alert colours are always taken from the list colours. Any alert values loaded
			// from a file are replaced here.
			AlertBackground = ListBackground;
			AlertText = ListForeground;
			// Whichever title colour differs more in brightness from the alert background is
			// chosen for the button text. For example, with brightnesses of alert 1.0, title
			// background 0.4 and title foreground 0.9, dbg is 0.6 and dfg is 0.1, so
			// TitleBackground is used. On a tie, TitleForeground is chosen.
			var alertBg = UintColor.GetBrightness(AlertBackground.ARGB);
			var dbg = Math.Abs(UintColor.GetBrightness(TitleBackground.ARGB) - alertBg);
			var dfg = Math.Abs(UintColor.GetBrightness(TitleForeground.ARGB) - alertBg);
			AlertButtonText = (dbg > dfg) ? TitleBackground : TitleForeground;
		}

		/// <summary>
		/// Sets the approperiate colors to be the default theme.
		/// </summary>
		/// <param name="initialize">True to initialize style upon setting the default theme. False if you would like to do more changes before initializatino.</param>
		public void SetDefault(bool initialize)
		{
			// The same value is shared by the title background, the selected list foreground and
			// the selected tab foreground.
			const uint green = 0xFF0066CC;

			// Version 2 marks the default theme. It is also the loadedVersion passed to Initialize
			// below, so the list header colours get copied from the title colours.
			Version = 2;

			TitleBackground = (AppColor<T>) green;
			TitleForeground = (AppColor<T>) 0xFFFFFFFF;

			ListBackground = (AppColor<T>) 0xFFFFFFFF;
			ListForeground = (AppColor<T>) 0xFF000000;
			ListSelBackground = (AppColor<T>) 0xFFD3E9FF;
			ListSelForeground = (AppColor<T>) green;
			ListSeparator = (AppColor<T>) 0xFFC8C8C8;

			FormBackground = (AppColor<T>) 0xFFF0F0F0;
			FormItemBackground = (AppColor<T>) 0xffffffff;
			FormItemLabelForeground = (AppColor<T>) 0xFF000000;
			FormItemForeground = (AppColor<T>) 0xff000000;
			FormItemDisabled = (AppColor<T>) 0xFF808080;
			FormItemLink = (AppColor<T>) 0xFF4682B4;

			SearchBackground = (AppColor<T>) 0xFFE6E6E6;
			SearchForeground = (AppColor<T>) 0xFFB4B4B4;
			SearchSelForeground = (AppColor<T>) 0xFF000000;

			TabBackground = (AppColor<T>) 0xFFF3F3F3;
			TabForeground = (AppColor<T>) 0xFF929292;
			TabSelForeground = (AppColor<T>) green;

			#region Material 3 color scheme (light)
			// reference: https://m3.material.io/theme-builder#/custom
			Primary = (AppColor<T>)0xFF2259BFu;
			// The remaining colour-scheme entries are stored under their lower camel case keys,
			// which GetColor and Initialize look up by name.
			OnPrimary = (AppColor<T>)0xFFFFFFFFu;
			PrimaryContainer = (AppColor<T>)0xFFD9E2FFu;
			OnPrimaryContainer = (AppColor<T>)0xFF001946u;
			InversePrimary = (AppColor<T>)0xFFB1C5FFu;
			Secondary = (AppColor<T>)0xFF585E71u;
			OnSecondary = (AppColor<T>)0xFFFFFFFFu;
			SecondaryContainer = (AppColor<T>)0xFFDCE2F9u;
			OnSecondaryContainer = (AppColor<T>)0xFF151B2Cu;
			Tertiary = (AppColor<T>)0xFF725572u;
			OnTertiary = (AppColor<T>)0xFFFFFFFFu;
			TertiaryContainer = (AppColor<T>)0xFFFDD7FAu;
			OnTertiaryContainer = (AppColor<T>)0xFF2A122Cu;
			Surface = (AppColor<T>)0xFFFEFBFFu;
			OnSurface = (AppColor<T>)0xFF1B1B1Fu;
			SurfaceVariant = (AppColor<T>)0xFFE1E2ECu;
			OnSurfaceVariant = (AppColor<T>)0xFF44464Fu;
			InverseSurface = (AppColor<T>)0xFF303034u;
			InverseOnSurface = (AppColor<T>)0xFFF2F0F4u;
			Outline = (AppColor<T>)0xFF757780u;
			OutlineVariant = (AppColor<T>)0xFFC5C6D0u;
			Background = (AppColor<T>)0xFFFEFBFFu;
			OnBackground = (AppColor<T>)0xFF1B1B1Fu;
			Shadow = (AppColor<T>)0xFF000000u;
			Scrim = (AppColor<T>)0xFF000000u;
			Error = (AppColor<T>)0xFFBA1A1Au;
			OnError = (AppColor<T>)0xFFFFFFFFu;
			ErrorContainer = (AppColor<T>)0xFFFFDAD6u;
			OnErrorContainer = (AppColor<T>)0xFF410002u;
			#endregion

			// When this is false, derived colours such as the card, alert and snackbar colours and
			// IsTitleDark stay unset until the caller runs Initialize.
			if (initialize)
			{
				Initialize(2);
			}
			
		}

		/// <summary>
		/// Deserializes a style file.
		/// </summary>
		/// <param name="reader">Stream reader from the style file.</param>
		public void Deserialize(StreamReader reader)
		{
			// The first line must be exactly "V1". Any other header, or an empty file where
			// ReadLine returns null, throws before any colour is changed.
			if (reader.ReadLine () != "V1") {
				throw new InvalidOperationException("Invalid AppStyle file format");
			}

			// Version is always 2 after loading. The file's own "Version" line only steers which
			// upgrade steps Initialize runs.
			Version = 2;
			var loadedVersion = 2;

			string line;
			while ((line = reader.ReadLine()) != null)
			{
				// Each line has the form name=value, where the value is a signed decimal integer.
				var parts = line.Split('=');
				if (parts.Length < 2)
					continue;
				var colorName = parts[0];
				uint argb = 0;
				int intArgb;
				// Negative values wrap to the unsigned ARGB. For example, -16777216 becomes
				// 0xFF000000. A value that does not parse leaves argb at 0, which Initialize then
				// treats as unset.
				if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out intArgb))
					argb = (uint) intArgb;
				// A repeated name keeps the last value read. Entries that are not in the file keep
				// whatever they held before.
				if (colorName == "Version")
					loadedVersion = (int) argb;
				else
					_colors[colorName] = new AppColor<T>(argb);
			}
			// This runs once after all lines are read, so fallbacks see the full set of loaded
			// colours.
			Initialize(loadedVersion);
		}

		/// <summary>
		/// Deserializes a style file.
		/// </summary>
		/// <param name="dict">Dictionary containing the style colors.</param>
		public void Deserialize(IDictionary<string, object> dict)
		{
			Version = 2;
			foreach (var kvp in dict)
			{
				uint argb;
				// Every value must be a string. Any other type throws an InvalidCastException.
				var colorString = (string) kvp.Value;
				// A "#RRGGBB" value gets an opaque alpha. For example, "#3366CC" becomes
				// 0xFF3366CC. An 8-digit "#AARRGGBB" value is used as is.
				if (colorString.Length > 0 && colorString[0] == '#')
				{
					colorString = colorString.Substring(1);
					if (colorString.Length == 6) // alpha-less notation
						colorString = "FF" + colorString;
					argb = uint.Parse(colorString, NumberStyles.HexNumber);
				}
				else if (colorString.StartsWith("0x"))
				{
					// A "0x" value is taken literally, with no alpha added. This means "0x3366CC"
					// is stored fully transparent as 0x003366CC.
					argb = uint.Parse(colorString.Substring(2), NumberStyles.HexNumber);
				}
				else
				{
					// Plain values are unsigned decimal. A malformed value throws a
					// FormatException after earlier keys have already been stored, and Initialize
					// is not reached.
					argb = uint.Parse(colorString);
				}
				_colors[kvp.Key] = new AppColor<T>(argb);
			}
			// This always uses version 2, so the list header colours are copied from the title
			// colours after every dictionary load.
			Initialize(2);
		}

		/// <summary>
		/// Gets the color with the given name.
		/// </summary>
		/// <param name="colorName">Color name</param>
		/// <param name="keepAlpha">true to keep the alpha value; false to assume the color to be opaque</param>
		/// <returns>Color value with the given name, or null if not found.</returns>
		public uint? GetColor(string colorName, bool keepAlpha = false)
		{
			// A null or empty name returns null.
			if (!string.IsNullOrEmpty(colorName)) {
				var culture = CultureInfo.InvariantCulture;
				// Literal colours start with "#" or "0x". A one-character name skips this check
				// and is treated as a key or a decimal number.
				if (colorName.Length > 1 && (colorName[0] == '#' || colorName.Substring(0, 2) == "0x")) {
					uint val;
					int start = colorName[0] == '#' ? 1 : 2;
					// Unless keepAlpha is set, the alpha is forced opaque. For example,
					// "#80336699" gives 0xFF336699, while keepAlpha gives 0x80336699. Hex that
					// does not parse falls through to null without trying a key lookup.
					if (uint.TryParse(colorName.Substring(start), NumberStyles.HexNumber, culture, out val))
						return val | (keepAlpha ? 0 : 0xFF000000);
				} else {
					AppColor<T> color;
					// Stored colours win over numeric parsing and are returned with their own
					// alpha, whatever keepAlpha says. This lookup does not go through
					// Precalculate.
					if (_colors.TryGetValue(colorName, out color))
						return color.ARGB;

					int intVal;
					// The decimal form is signed. For example, "255" gives 0xFF0000FF when opaque,
					// and "-1" gives 0xFFFFFFFF.
					if (int.TryParse(colorName, NumberStyles.Integer, culture, out intVal))
						return (uint)intVal | (keepAlpha ? 0 : 0xFF000000);
				}
			}

			return null;
		}

		/// <summary>
		/// Every named getter reads through here. A missing name yields default(AppColor&lt;T&gt;)
		/// without adding an entry. Initialize treats a value equal to (AppColor&lt;T&gt;)0 as
		/// unset and fills it from another colour.
		/// </summary>
		AppColor<T> GetAppColor(string colorName)
		{
			AppColor<T> color;
			// When Precalculate reports true, the returned value is stored back under the same
			// name, so later reads get the value it produced.
			if (_colors.TryGetValue(colorName, out color) && color.Precalculate ())
				_colors [colorName] = color;
			return color;
		}
		#endregion
	}
}
