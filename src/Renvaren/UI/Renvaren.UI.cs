/*
 * Declares shared UI types: event arguments for a finished RFID scan, the kinds of detail
 * components, and spacing constants for detail items. It also declares geofence event and record
 * data with their flag enums, a contract for an app-wide colour style, and two extensions of the
 * detail item delegate interface. None of it holds behaviour; loading styles, looking up colours
 * and handling item values are left to implementers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;

namespace Renvaren.UI
{
	public class ZebraRfidScanningFinishEventArgs : EventArgs
	{

		/// <summary>
		/// Tags read by the scan; null unless whoever raises the event assigns an array.
		/// </summary>
		public string[] Tags { get; set; }
	}
	/// <summary>
	/// Generic through Spacer take 0 to 9 in order, and CheckBoxSegment and List are set apart at
	/// 100 and 101. SegmentedControl and SegmentControl share SegmentedButton's value, so a switch
	/// can list only one of the three, and turning that value into text yields just one of the
	/// names.
	/// </summary>
	public enum ComponentType { Generic, TextField, Lookup, DateTime, Dropdown, SegmentedButton, Switch, Button, Image, Spacer,
 // Names the callers use.
 CheckBoxSegment = 100,
 SegmentedControl = SegmentedButton,
 SegmentControl = SegmentedButton,
 List = 101,
 }
	/// <summary>
	/// Integer spacing values for detail items and editors; the Legacy pair gives 4 where ItemTop
	/// and ItemBottom give 8.
	/// </summary>
	public static class DetailItemPaddingsAndSpacing
	{

		public const int ItemLeft = 12;
		public const int ItemRight = 12;
		public const int ItemTop = 8;
		public const int ItemBottom = 8;
		public const int LegacyItemTop = 4;
		public const int LegacyItemBottom = 4;
		public const int EditorLeft = 16;
		public const int EditorRight = 16;
		public const int EditorTop = 10;
		public const int EditorBottom = 10;
		public const int BorderLabelOffset = 10;
		public const int BorderLabelHorizontalPadding = 6;
		public const int VerticalLabelEditorSpace = 4;
		public const int HorizontalLabelEditorSpace = 8;
		public const int SupportingTextVerticalPadding = 4;
		public const int SupportingTextHorizontalPadding = 6;
		public const int ImageTextSpace = 4;
	}
	/// <summary>
	/// Event time and location time are separate fields, so the moment of the event and the moment
	/// of the position fix can differ.
	/// </summary>
	public struct GeoFenceEvent
	{

		public GeoFenceEventType EventType;
		public DateTime EventTimestamp;
		public string GeofenceId;
		public DateTime LocationTimestamp;
		public double Latitude;
		public double Longitude;
		public string Description;
	}
	/// <summary>
	/// Each member is its own bit, so values combine, as EventTypeMask in GeoFenceRecord does.
	/// </summary>
	[Flags]
	public enum GeoFenceEventType
	{

		Enter = 1,
		Exit = 2,
		Dwell = 4
	}
	[Flags]
	public enum GeoFenceNotificationLevel
	{

		None = 0,
		WhenArrived = 1,
		WhenLeft = 2,
		/// <summary>
		/// Equal to WhenArrived | WhenLeft.
		/// </summary>
		Always = 3
	}
	public struct GeoFenceRecord
	{

		public string Id;
		public string Name;
		public double Latitude;
		public double Longitude;
		public float Radius;
		public int Expiration;
		/// <summary>
		/// May hold several GeoFenceEventType bits at once.
		/// </summary>
		public GeoFenceEventType EventTypeMask;
	}
	/// <summary>
	/// Colours are exposed as plain uint values. GetColor returns a nullable uint, so a name lookup
	/// can yield no colour.
	/// </summary>
	public interface IAppStyle
	{

		int Version { get; set; }
		void Initialize(int loadedVersion);
		void SetDefault(bool initialize);
		void Deserialize(StreamReader reader);
		void Deserialize(IDictionary<string, object> dict);
		uint? GetColor(string colorName, bool keepAlpha = false);
		/// <summary>
		/// Set to TitleBackground when a style file is loaded; 0 for the built-in default theme.
		/// </summary>
		uint AppColorStart { get; set; }
		/// <summary>
		/// True for a style that was not loaded from a file (AppColorStart never set), so lists keep
		/// their built-in colours.
		/// </summary>
		bool UseDefaults();
		uint TitleBackground { get; set; }
		uint TitleForeground { get; set; }
		uint ListBackground { get; set; }
		uint ListForeground { get; set; }
		uint ListSelBackground { get; set; }
		uint ListSelForeground { get; set; }
		uint ListSeparator { get; set; }
		uint ListHeaderForeground { get; set; }
		uint ListHeaderBackground { get; set; }
		uint FormBackground { get; set; }
		uint FormItemBackground { get; set; }
		uint FormItemForeground { get; set; }
		uint FormItemLabelForeground { get; set; }
		uint FormItemDisabled { get; set; }
		uint FormItemLink { get; set; }
		uint FormItemSeparator { get; set; }
		uint FormItemButton { get; set; }
		uint FormError { get; set; }
		uint FormItemEditorBackground { get; set; }
		uint FormItemSelectedBackground { get; set; }
		uint FormItemSelectedForeground { get; set; }
		uint FormItemBorder { get; set; }
		uint FormItemSupportingTextForeground { get; set; }
		uint FormItemChipDeleteButton { get; set; }
		uint SearchBackground { get; set; }
		uint SearchForeground { get; set; }
		uint SearchSelForeground { get; set; }
		uint TabBackground { get; set; }
		uint TabForeground { get; set; }
		uint TabSelForeground { get; set; }
		uint GridBackground { get; set; }
		uint GridBorder { get; set; }
		uint HomeListForeground { get; set; }
		uint HomeListBackground { get; set; }
		uint HomeListSelForeground { get; set; }
		uint HomeListSelBackground { get; set; }
		uint HomeListSeparator { get; set; }
		uint CardBackground { get; set; }
		uint CardBorder { get; set; }
		uint CardForeground { get; set; }
		uint CardInteractiveForeground { get; set; }
		uint Primary { get; set; }
		uint OnPrimary { get; set; }
		uint PrimaryContainer { get; set; }
		uint OnPrimaryContainer { get; set; }
		uint InversePrimary { get; set; }
		uint Secondary { get; set; }
		uint OnSecondary { get; set; }
		uint SecondaryContainer { get; set; }
		uint OnSecondaryContainer { get; set; }
		uint Tertiary { get; set; }
		uint OnTertiary { get; set; }
		uint TertiaryContainer { get; set; }
		uint OnTertiaryContainer { get; set; }
		uint Surface { get; set; }
		uint OnSurface { get; set; }
		uint SurfaceVariant { get; set; }
		uint OnSurfaceVariant { get; set; }
		uint InverseSurface { get; set; }
		uint InverseOnSurface { get; set; }
		uint Outline { get; set; }
		uint OutlineVariant { get; set; }
		uint Background { get; set; }
		uint OnBackground { get; set; }
		uint Shadow { get; set; }
		uint Scrim { get; set; }
		uint Error { get; set; }
		uint OnError { get; set; }
		uint ErrorContainer { get; set; }
		uint OnErrorContainer { get; set; }
	}
	public interface IDetailItemEditorHeight
    {

        /// <summary>
        /// Nullable, so an item can leave its editor height unset.
        /// </summary>
        int? EditorDesiredHeight { get; set; }
    }
    /// <summary>
    /// Adds key/value option pairs, the current list of values, and adding or removing a single
    /// string value; Remove also receives the list view involved.
    /// </summary>
    public interface IDetailViewItemDelegate3 : IDetailViewItemDelegate
    {

        KeyValuePair<string, string>[] GetOptions();
        List<string> GetItemValues();
        void Add(string value);
        void Remove(string value, IListView listView);
    }
    public interface IDetailViewItemDelegate4 : IDetailViewItemDelegate
    {

        /// <summary>
        /// Read-only flags reported by the implementer; nothing in these interfaces sets them.
        /// </summary>
        bool AllowLinkClick { get; }
        bool IsMultiselect { get; }
        bool IsReference { get; }
    }

}
