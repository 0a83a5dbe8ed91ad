/*
 * Builds row templates for list views and supplies the base search and filter buttons for entity
 * lists. Template text is parsed line by line into RowInfo objects that hold CellInfo cells.
 * Design coordinates are scaled to the target row size and mirrored for right-to-left layouts.
 * SetTemplate then registers a normal and a selected template on an IListView, with styles looked
 * up by name and an optional button panel. Selection colours live in static fields that ApplyStyle
 * sets and that GetStyle and AddSelectedTemplate read, so ApplyStyle should run before templates
 * are built.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.UI;
using Renvaren.Controls.CommonControls;

namespace MobileCrm.UI
{
	/// <summary>
	/// Holds a Filter of its own. Reset empties it, and CustomizeFetch merges it into a fetch only
	/// while it has content.
	/// </summary>
	public class BaseListFilterButton : BaseListSearchButton
	{
		#region ListSearchButton Members

		public BaseListFilterButton()
		{
			Filter = new Filter();
		}

		/// <summary>
		/// Drops the conditions and nested filters but keeps the same Filter object, which
		/// subclasses fill in place.
		/// </summary>
		public override void Reset()
		{
			Filter.Conditions = null;
			Filter.Filters = null;
		}

		public override void CustomizeFetch(Fetch fetch)
		{
			if (HasValue)
			{
				// Makes the existing entity filter and this button's filter the two children of a
				// new filter, so the original conditions stay and the button's are added
				// alongside. The wrapper's Operator is not set here, so Filter's default decides
				// how the two combine.
				fetch.Entity.Filter = new Filter
				{
					Filters = new List<Filter>
					{
						fetch.Entity.Filter,
						Filter
					}
				};
			}
		}

		public override bool HasValue
		{
			get { return !Filter.IsEmpty; }
		}
		
		public Filter Filter { get; private set; }
		#endregion
	}

	public class BaseListSearchButton
	{
		/// <summary>
		/// Setting AllowedFields to this marker hides the button. Any other value, including null,
		/// leaves it visible.
		/// </summary>
		public const string DisabledMarker = "!";

		public virtual void OnClick(BaseEntityList controller)
		{
		}

		public virtual void Reset()
		{
		}

		public virtual void CustomizeFetch(Fetch fetch)
		{
		}

		public virtual bool IsVisible
		{
			get { return AllowedFields != DisabledMarker; }
		}
		
		public event EventHandler Changed;

		public void OnChanged()
		{
			// The delegate is copied to a local first, so a handler removed between the null check
			// and the call cannot cause a null invocation.
			var changed = Changed;
			if (changed != null)
				changed(this, EventArgs.Empty);
		}

		public virtual bool AutoWidth
		{
			get { return false; }
		}

		public virtual bool HasValue
		{
			get { return true; }
		}

		/// <summary>
		/// Returns the highlighted search foreground when the button has a value and the normal one
		/// otherwise.
		/// </summary>
		public virtual int Color
		{
			get
			{
				var appStyle = Platform.Instance.AppStyle;
				if (!HasValue)
					return (int)appStyle.SearchForeground;
				return (int)appStyle.SearchSelForeground;
			}
		}

		/// <summary>
		/// Generic form of Color. The cast throws InvalidCastException if the platform style is not
		/// an AppStyle&lt;T&gt;.
		/// </summary>
		public virtual AppColor<T> GetColor<T>()
		{
			var appStyle = (AppStyle<T>)Platform.Instance.AppStyle;
			return HasValue ? appStyle.SearchSelForeground : appStyle.SearchForeground;
		}

		public string AllowedFields { get; set; }
	}

	public static class ListTemplateManager
	{
        /// <summary>
        /// Target row width that design coordinates are scaled to and that right-to-left mirroring
        /// measures from. It is a writable static, so changing it affects every later Deserialize,
        /// AddButtons and ScaleListCoordidate call.
        /// </summary>
        public static int RowDesiredWidth = 320;
		
		private static ListCellStyle imgStyle = new ListCellStyle { VerticalAlignment = ContentAlignment.MiddleCenter, HorizontalAlignment = ContentAlignment.MiddleCenter };
		/// <summary>
		/// Splits button commands such as Create.x or Open.x.y into their parts.
		/// </summary>
		static char[] ButtonCommandSeparator = new char[] { '.' };

		/// <summary>
		/// One cell of a row template. Bounds is {x, y, width, height} in scaled row coordinates.
		/// </summary>
		public class CellInfo
		{
			public ListCellKind Kind;
			public int[] Bounds;
			public String DataMember;
			public string Name;
			/// <summary>
			/// When true, DataMember holds literal text to show instead of a field name, and
			/// ParseCell keeps the raw text in Name.
			/// </summary>
			public bool Constant;
			public string Style;
			public ListCellAnchor Anchor;

			public ListCellStyle GetStyle(Dictionary<string, ListCellStyle> styles, bool selected)
			{
				return ListTemplateManager.CellInfo.GetStyle(Style, styles, selected);
			}

			/// <summary>
			/// Returns null when there is no style name, and throws KeyNotFoundException for an
			/// unknown name. For a selected row it prefers an explicit "&lt;name&gt;Selected"
			/// style. Failing that, if a selection foreground is set, it clones the base style with
			/// that colour and caches the clone under the Selected name, so later calls take the
			/// TryGetValue branch. When ListSelForeground is zero, the plain style is returned.
			/// </summary>
			public static ListCellStyle GetStyle(string styleName, Dictionary<string, ListCellStyle> styles, bool selected)
			{
				if (string.IsNullOrEmpty(styleName))
					return null;

				ListCellStyle style = styles[styleName];
				if (selected)
				{
					string selStyle = styleName + "Selected";
					ListCellStyle selCellStyle;
					if (styles.TryGetValue(selStyle, out selCellStyle))
						return selCellStyle;
					else if (Colors.ListSelForeground != 0)
					{
						style = style.Clone();
						style.ForeColor = Colors.ListSelForeground;
						styles[selStyle] = style;
					}
				}
				return style;
			}

			/// <summary>
			/// MemberwiseClone copies only the Bounds reference, so the array is copied separately.
			/// Without this, mirroring or rescaling the clone would also move the original cell.
			/// </summary>
			public CellInfo Clone()
			{
				var clone = (CellInfo)MemberwiseClone();
				clone.Bounds = Bounds.ToArray();
				return clone;
			}
		}

		/// <summary>
		/// A row template: its cells, its size, optional backgrounds (zero means use the list
		/// colour), an optional map cell and button command names.
		/// </summary>
		public class RowInfo
		{
			public IList<CellInfo> CellTemplates;
			public string Name;
			public int Width;
			public int Height;
			public int Background;
			public int SelectedBackground;
			public int Next;

			public CellInfo MapCell;

			public List<string> Buttons;

			/// <summary>
			/// Deep-copies the cells, the button list and the map cell, so the clone can be changed
			/// without touching this row.
			/// </summary>
			public RowInfo Clone()
			{
				RowInfo clone = (RowInfo)MemberwiseClone();
				clone.CellTemplates = CellTemplates.Select(c => c.Clone()).ToList();
				if (Buttons != null)
					clone.Buttons = Buttons.ToList();
				if (MapCell != null)
					clone.MapCell = MapCell.Clone();
				return clone;
			}
		}

		/// <summary>
		/// The params array itself becomes CellTemplates. Because an array has a fixed size, no
		/// cells can be added to such a row later.
		/// </summary>
		public static RowInfo Create(string name, int width, int height, params CellInfo[] cells)
		{
			return new RowInfo
			{
				Name = name,
				Width = width,
				Height = height,
				CellTemplates = cells
			};
		}

		/// <summary>
		/// These statics are shared by all lists. ApplyStyle overwrites the selection and
		/// foreground values but leaves ListBackground alone.
		/// </summary>
		public static class Colors
		{
			public const int ListGrid1 = ListGrid2;
			public const int ListGrid2 = unchecked((int)0xFFE5E5E5);

			public static int ListBackground = 0;
			public static int ListForeground = DefaultListForeground;
			public static int ListSelBackground = DefaultListSelBackground;
			public static int ListSelForeground = DefaultListSelForeground;

			public const int DefaultListForeground = unchecked((int)0xFF000000);
			public const int DefaultListSelForeground = unchecked((int)0xFFFFFFFF);
			public const int DefaultListSelBackground = unchecked((int)0xFFD9D9D9);
		}

		/// <summary>
		/// A null style, or one that asks for defaults, resets the three colours to the Default
		/// constants. Otherwise each colour comes from the app style.
		/// </summary>
		public static void ApplyStyle(IAppStyle appStyle)
		{
			if (appStyle == null || appStyle.UseDefaults())
			{
				Colors.ListSelBackground = Colors.DefaultListSelBackground;
				Colors.ListSelForeground = Colors.DefaultListSelForeground;
				Colors.ListForeground = Colors.DefaultListForeground;
				return;
			}

			Colors.ListSelBackground = (int)appStyle.ListSelBackground;
			Colors.ListForeground = (int)appStyle.ListForeground;
			Colors.ListSelForeground = (int)appStyle.ListSelForeground;
		}

		/// <summary>
		/// Design row size that template coordinates are written against. Deserialize scales from
		/// these values to RowDesiredWidth by RowDesiredHeight when a T line gives no design size.
		/// DefaultHeight/2 is the single-line row height.
		/// </summary>
		const int RowDesignWidth = 240;
		const int RowDesignHeight = 40;
		const int DefaultWidth = 320;
		const int DefaultHeight = 48;

		const int RowDesiredHeight = 48;
		
		public static void SetTemplate(IListView listView, Dictionary<string, ListCellStyle> styles, RowInfo template, IList<string> buttons = null)
		{
			// The normal template is added first because AddSelectedTemplate may build the
			// selected one on top of its index.
			int index = AddTemplate(listView, styles, template, buttons);

			listView.TemplateIndex = index;
			listView.SelectedTemplateIndex = AddSelectedTemplate(listView, styles, template, index, buttons);
		}

		public static int AddTemplate(IListView listView, Dictionary<string, ListCellStyle> styles, RowInfo t, IList<string> buttons = null)
		{
			int bgr = t.Background;
			// A zero row background falls back to the list-wide colour.
			if (bgr == 0)
				bgr = Colors.ListBackground;

			int index = listView.AddTemplate(t.Name, -1, t.Width, t.Height, bgr);
			AddRow(listView, styles, index, t, false);

			// In inline mode the normal row also gets the buttons, starting from all-zero bounds,
			// so the step between buttons is zero. In other modes only the selected row shows
			// buttons.
			if (ListController.UseInlineButtons && buttons != null && buttons.Count > 0)
			{
				AddButtons(listView, index, new int[4], buttons);
			}
			return index;
		}

		static void AddRow(IListView listView, Dictionary<string, ListCellStyle> styles, int rowIndex, RowInfo t, bool selected)
		{
			foreach (var c in t.CellTemplates)
			{
				// Styles are resolved per cell, so a selected row gets the Selected variants.
				var style = c.GetStyle(styles, selected);
				listView.AddCell(rowIndex, c.Kind, c.DataMember, c.Constant, c.DataMember, c.Bounds, c.Anchor, style);
			}
		}

		public static int AddSelectedTemplate(IListView listView, Dictionary<string, ListCellStyle> styles, RowInfo t, int index, IList<string> buttons = null)
		{
			int height = t.Height;
			int[] buttonBounds = null;
			// With buttons that are not inline, the selected row grows by 50 so the button strip
			// sits below the content. The strip starts at x=8, y=the old height, with buttons 96
			// wide and 44 high; a 48-high row becomes 98 high.
			bool hasButtons = buttons != null && buttons.Count > 0;
			if (hasButtons)
			{
				const int buttonHeight = 50;
				buttonBounds = new int[4] { 8, height, 96, 44 };
				if (!ListController.UseInlineButtons)
					height += buttonHeight;
			}

			// When a selection foreground or a selected list style exists, the selected template
			// cannot reuse the normal cells. The base index is then dropped and the cells are
			// added again with selected styles. Otherwise the selected template builds on the
			// normal one and gets no cells of its own.
			if (Colors.ListSelForeground != 0 || ControllerFactory.Instance.HasSelectedListStyle)
				index = -1;
			int bgr = t.SelectedBackground;
			if (bgr == 0)
				bgr = Colors.ListSelBackground;
			int selectedIndex = listView.AddTemplate(t.Name + "Selected", index, t.Width, height, bgr);
			if (index < 0)
			{
				AddRow(listView, styles, selectedIndex, t, true);
			}

			if (hasButtons)
			{
				AddButtons(listView, selectedIndex, buttonBounds, buttons);
			}

			return selectedIndex;
		}

		/// <summary>
		/// Lays buttons out side by side, moving x by width plus left margin after each one. With
		/// bounds {8,h,96,44} the step is 104, so buttons sit at x=8, 112 and 216. In right-to-left
		/// layouts the first button starts at RowDesiredWidth-8-96=216 and the step is negative.
		/// The caller's bounds array is changed in place.
		/// </summary>
		static void AddButtons(IListView listView, int index, int[] bounds, IList<string> buttons)
		{
			var kind = ListController.UseInlineButtons ? ListCellKind.Panel : ListCellKind.ButtonPanel;
			var anchor = ListCellAnchor.Bottom | ListCellAnchor.Left;
			int dirFactor = bounds[2] + bounds[0];
			if (Platform.IsRightToLeft)
			{
				anchor = ListCellAnchor.Bottom | ListCellAnchor.Right;
				dirFactor = -dirFactor;
				bounds[0] = RowDesiredWidth - bounds[0] - bounds[2];
			}

			// Collects pairs of command and caption. The command becomes the cell's data member
			// and the caption its text.
			List<KeyValuePair<string, string>> newButtons = new List<KeyValuePair<string, string>>();
			foreach (var e in buttons)
			{
				const DeviceCapability mobileCaps = DeviceCapability.MakePhoneCalls;
				// Call buttons are dropped on platforms that cannot make phone calls.
				if ((Platform.Instance.Capabilities & mobileCaps) == 0 && e == "Call")
					continue;
				bool customImage = true;
				string label = e;
				// Create.<name> gets "+" followed by the localized name as its label and uses no
				// custom image.
				if (e.StartsWith("Create.", StringComparison.Ordinal))
				{
					var cmdStr = e.Split(ButtonCommandSeparator);
					if (cmdStr.Length > 1)
						label = "+" + Localization.Get(cmdStr[1]);
					customImage = false;
				}
				else if (e.StartsWith("Open.", StringComparison.Ordinal))
				{
					// Open.<a>.<b> is labelled with the localized pair. With fewer parts, the
					// whole command stays as the label.
					var cmdStr = e.Split(ButtonCommandSeparator);
					if (cmdStr.Length > 2)
						label = Localization.Get(cmdStr[1], cmdStr[2]);
					customImage = false;
				}
                else if (e.StartsWith("ChangeStatus.", StringComparison.Ordinal) || e.StartsWith("ChangeState.", StringComparison.Ordinal))
				{
					// Expands into one button for each command that AddStatusCommands produces,
					// each keyed ChangeStatus.<param> even for state changes. The entry itself is
					// not added. The code indexes the third part, so a command with fewer than
					// three parts throws IndexOutOfRangeException.
					var cmdStr = e.Split(ButtonCommandSeparator);
                    var isState = e.StartsWith("ChangeState.", StringComparison.Ordinal);
                    var cmds = new List<FormCommand>();
                    FormCommand.AddStatusCommands(cmds, cmdStr[1], cmdStr[2], isState);
                    foreach(var cmd in cmds)
                        newButtons.Add(new KeyValuePair<string, string>("ChangeStatus." + cmd.Param, cmd.Label));
					continue;
				}

				string ch = null;
				// For other commands with a dot after the first character, the localized second
				// part becomes the caption. For example, Custom.Report gets
				// Localization.Get("Report").
				if (customImage && e.IndexOf('.') > 0)
				{
					ch = e.Split(ButtonCommandSeparator)[1];
					if (!string.IsNullOrEmpty(ch))
						ch = Localization.Get(ch);
				}

				// If no caption was found, the string table is tried under Buttons.<cmd>, then
				// Cmd.<cmd>. The last fallback is the label from above, with a leading "custom_"
				// (7 characters) removed.
				if (string.IsNullOrEmpty(ch))
				{
					if (!Localization.StringTable.TryGetValue("Buttons." + e, out ch)
						&& !Localization.StringTable.TryGetValue("Cmd." + e, out ch))
					{
						ch = label;
						if (ch.StartsWith("custom_", StringComparison.Ordinal))
							ch = ch.Substring(7);
					}
				}

				newButtons.Add(new KeyValuePair<string, string>(e, ch));
			}
			if (newButtons.Count > 0)
			{
				// Only the button panel is capped: three buttons, or two plus a trailing More.
				// Surplus commands, from the last free slot onward, are packed into one
				// "Menu;cmd;label;…" entry placed in that slot. For example, A,B,C,D,E becomes A,
				// B, Menu;C;..;D;..;E;... Likewise A,B,C,D,More becomes A, Menu(B,C,D), More.
				if (kind == ListCellKind.ButtonPanel)
				{
					int maxButtonCount = 3;
					int removeCount = newButtons.Count;
					if (newButtons.Last().Key == "More")
					{
						maxButtonCount--;
						removeCount--;
					}
					if (removeCount > maxButtonCount)
					{
						var another = new StringBuilder("Menu");
						int moreIndex = maxButtonCount - 1;
						for (; moreIndex < removeCount; removeCount--)
						{
							var cmd = newButtons[moreIndex];
							another.Append(';').Append(cmd.Key).Append(';').Append(cmd.Value);
							newButtons.RemoveAt(moreIndex);
						}
						var img = "Cmd.Action";
						if (kind == ListCellKind.Panel)
						{
							img = "Buttons.More";
							moreIndex = 0;
						}
						newButtons.Insert(moreIndex, new KeyValuePair<string, string>(another.ToString(), Localization.Get(img)));
					}
				}

				foreach (var newButton in newButtons)
				{
					// Every button reuses the same bounds array, which moves by dirFactor after
					// each add.
					listView.AddCell(index, kind, newButton.Key, true, newButton.Value, bounds, anchor, null);
					bounds[0] += dirFactor;
				}
			}
		}

		/// <summary>
		/// Flattens a template into one row half the default height (24), with cells placed left to
		/// right in reading order (by y, then by x). Each cell's width is its share of the summed
		/// source widths, with the primary cell counted as 20, scaled to minWidth minus a margin of
		/// 3. For example, with minWidth 323, a 100-wide cell and the primary: the total is 120, so
		/// the widths are 320*100/120=266 and 320*20/120=53.
		/// </summary>
		public static RowInfo ConvertToSingleLine(RowInfo src, int minWidth)
		{
			const int MarginInX = 3;
			
			bool isRtl = Platform.IsRightToLeft;
			var styles = ControllerFactory.Instance.ListStyles;
			var grid = new RowInfo
			{
				Background = src.Background,
				SelectedBackground = src.SelectedBackground,
				Height = DefaultHeight/2,
				Width = minWidth - MarginInX,
				Buttons = src.Buttons,
				CellTemplates = new List<CellInfo>()
			};

			var primary = src.CellTemplates.FirstOrDefault(f => f.Style == "primary" || f.Style == "Primary");
			if (primary == null)
			{
				// if not found by style, find by anchor
				primary = src.CellTemplates.FirstOrDefault(f => (f.Anchor & (ListCellAnchor.Left | ListCellAnchor.Right)) == (ListCellAnchor.Left | ListCellAnchor.Right));
			}
			
			bool primaryDone = false;
			const int primaryWidth = 20;
			int WholeWidth = src.CellTemplates.Sum(c => c == primary ? primaryWidth : c.Bounds[2]);
			int xLeft = MarginInX;
			var orderedSrc = src.CellTemplates.ToList();
			orderedSrc.Sort((a, b) => a.Bounds[1] == b.Bounds[1] ? (a.Bounds[0] - b.Bounds[0]) : (a.Bounds[1] - b.Bounds[1]));
			foreach (var f in orderedSrc)
			{
				var d = new CellInfo();
				d.DataMember = f.DataMember;
				d.Constant = f.Constant;
				d.Kind = f.Kind;
				int w = f.Bounds[2];
				var anchor = ListCellAnchor.Right;
				// The primary stretches on both sides, and cells after it stick to the right.
				if (!primaryDone)
				{
					if (f == primary)
					{
						anchor = ListCellAnchor.Left | ListCellAnchor.Right;
						primaryDone = true;
						w = primaryWidth;
					}
					else // all cells before primary are anchored left
						anchor = ListCellAnchor.Left;
				}

				d.Anchor = anchor;
				var wd = grid.Width * w / WholeWidth;
				d.Bounds = new int[] { xLeft, 0, wd, grid.Height };
				xLeft += wd;

				// Each source style gets a derived "<style>Grid" variant once, cached in the
				// shared list styles. The variant is vertically centred, uses an 8-point platform
				// font and normal weight, and is aligned to the reading direction. A source style
				// that is missing from the dictionary throws KeyNotFoundException.
				string styleName = f.Style + "Grid";
				if (!styles.ContainsKey(styleName))
				{
					// create new cellstyle
					var newStyle = styles[f.Style].Clone();
					newStyle.Name = styleName;
					newStyle.HorizontalAlignment = isRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
					newStyle.VerticalAlignment = ContentAlignment.MiddleCenter;
					newStyle.AutoHeight = false;
					newStyle.FontSize = ControllerFactory.CalculatePlatformFontSize(8f);
					newStyle.FontWeight = FontWeight.Normal;
					styles[styleName] = newStyle;
				}
				d.Style = styleName;
				grid.CellTemplates.Add(d);
			}

			return grid;
		}

		/// <summary>
		/// Without versionCheck, the text must start directly with a template line.
		/// </summary>
		public static List<RowInfo> Deserialize(string templates, bool versionCheck = false)
		{
			var list = new List<RowInfo>();
			using (var sr = new StringReader(templates))
			{
				Deserialize(list, sr, versionCheck);
			}
			return list;

		}

		/// <summary>
		/// Reads a line-based format with fields split by ';', where the first character picks the
		/// record type. T starts a row (name, width, height, optional design size, optional
		/// backgrounds). S, I, E, L and D add a cell to the current row, M sets its map cell and B
		/// lists its button commands; other letters are ignored. Reading stops at the end of the
		/// text or at the first empty line. A cell line before any T line throws
		/// NullReferenceException.
		/// </summary>
		public static void Deserialize(IList<RowInfo> list, TextReader reader, bool versionCheck)
		{
			if(versionCheck)
			{
				var header = reader.ReadLine();
				if (header != "V1")
					throw new InvalidOperationException("Invalid list templates file format");
			}

			RowInfo t = null;
			// The design size carries over from the last T line to the cells below it.
			int numDesignWidth = RowDesignWidth, numDesignHeight = RowDesignHeight;
			for (;;)
			{
				var line = reader.ReadLine();
				if (string.IsNullOrEmpty(line))
					break;

				var chunks = line.Split(';');
				char kind = chunks[0][0];
				if (kind == 'T')
				{
					numDesignWidth = RowDesignWidth;
					numDesignHeight = RowDesignHeight;	// old version of designed row doesn't have design width and height
					if (chunks.Length > 5)
					{
						numDesignWidth = ControllerFactory.ParseInt(chunks[4], 0);
						numDesignHeight = ControllerFactory.ParseInt(chunks[5], 0);
					}
					t = new RowInfo { Name = chunks[1] };
					// For example, width 240 with design width 240 gives 240*320/240=320, and
					// height 40 with design height 40 gives 48. Integer division truncates the
					// results.
					t.Width = ControllerFactory.ParseInt(chunks[2], 0) * RowDesiredWidth / numDesignWidth;
					t.Height = ControllerFactory.ParseInt(chunks[3], 0) * RowDesiredHeight / numDesignHeight;
					if (chunks.Length > 7)
					{
						t.Background = ControllerFactory.ParseInt(chunks[6], 0);
						t.SelectedBackground = ControllerFactory.ParseInt(chunks[7], 0);
					}
					t.CellTemplates = new List<CellInfo>(5);
					list.Add(t);
					if (chunks[0].Length > 1)
						t.Next = ControllerFactory.ParseInt(chunks[0], 1);
				}
				else if (kind == 'S' || kind == 'I' || kind == 'E' || kind == 'L' || kind == 'D')
				{
					var cell = ParseCell(chunks);
					if (kind == 'S')
						cell.Kind = ListCellKind.String;
					else if (kind == 'I')
						cell.Kind = ListCellKind.Image;
					else
						cell.Kind = ParseCellOptions(kind);

					// A second character adds an emboss, lowered or outline flag. Any other letter
					// yields ListCellKind.String.
					if (chunks[0].Length > 1)
						cell.Kind |= ParseCellOptions(chunks[0][1]);
					// Fields 4 to 7 are x, y, width and height, each scaled by the current design
					// size.
					cell.Bounds = new int[] { 
						ControllerFactory.ParseInt(chunks[4], 0) * RowDesiredWidth / numDesignWidth, ControllerFactory.ParseInt(chunks[5], 0) * RowDesiredHeight / numDesignHeight, 
						ControllerFactory.ParseInt(chunks[6], 0) * RowDesiredWidth / numDesignWidth, ControllerFactory.ParseInt(chunks[7], 0) * RowDesiredHeight / numDesignHeight};
					t.CellTemplates.Add(cell);
				}
				else if (kind == 'M')
				{
					var cell = ParseCell(chunks);
					cell.Kind = ListCellKind.Image;
					// The map cell always has zero bounds; no position is read from the line.
					cell.Bounds = new int[4];
					t.MapCell = cell;
				}
				else if (kind == 'B')
				{
					// Empty fields, such as the one after a trailing ';', are dropped.
					t.Buttons = chunks.Skip(1).Where(ch => !string.IsNullOrEmpty(ch)).ToList();
				}
			}

            // Mirroring runs after all rows are parsed. Left and right anchors swap, while a cell
            // anchored to both sides or to neither keeps its anchors. x becomes
            // RowDesiredWidth-x-width, so a cell at x=10 that is 100 wide moves to 210.
            if (Platform.IsRightToLeft)
            {
                foreach(var row in list)
				{
					foreach(var cell in row.CellTemplates)
					{
						var anch = cell.Anchor & (ListCellAnchor.Left | ListCellAnchor.Right);
						var anchOther = cell.Anchor & ~(ListCellAnchor.Left | ListCellAnchor.Right);
						if (anch == ListCellAnchor.Left)
							anch = ListCellAnchor.Right;
						else if (anch == ListCellAnchor.Right)
							anch = ListCellAnchor.Left;
						cell.Anchor = anch | anchOther;
						cell.Bounds[0] = RowDesiredWidth - cell.Bounds[0] - cell.Bounds[2];
					}
				}
            }
		}
	
		private static ListCellKind ParseCellOptions(char x)
		{
			if (x == 'E')
				return ListCellKind.Emboss;
			else if (x == 'L')
				return ListCellKind.Lowered;
			else if (x == 'D')
				return ListCellKind.Outline;
			return ListCellKind.String;
		}

		/// <summary>
		/// A zero design size falls back to the default design size. For example, horizontal value
		/// 120 with design 240 gives 120*320/240=160. When the sizes are equal, the value is
		/// returned unchanged.
		/// </summary>
		public static int ScaleListCoordidate(int value, int rowDesignSize, bool horizontal)
		{
			var scaleTo = horizontal ? RowDesiredWidth : RowDesiredHeight;
			if (rowDesignSize == 0)
				rowDesignSize = horizontal ? RowDesignWidth : RowDesignHeight;
			if (scaleTo == rowDesignSize)
				return value;
			return value * scaleTo / rowDesignSize;
		}

		/// <summary>
		/// Field 1 is the data member or text, field 2 the constant flag ('1' means constant),
		/// field 3 the style name and field 8 the anchor as an integer. Constant text that starts
		/// with '@' is replaced by the localized string for the rest of it. In other constant text,
		/// literal \n sequences become line breaks.
		/// </summary>
		private static CellInfo ParseCell(string[] chunks)
		{
			var result = new CellInfo();
			result.DataMember = chunks[1];
			result.Constant = chunks[2][0] == '1';
			if (result.Constant)
			{
				result.Name = result.DataMember;
				var value = result.DataMember;
				if (!string.IsNullOrEmpty(value) && value[0] == '@')
					value = Localization.Get(value.Substring(1));
				else
					value = value.Replace("\\n", "\n");
				result.DataMember = value;
			}
			result.Style = chunks[3];
			result.Anchor = (ListCellAnchor)ControllerFactory.ParseInt(chunks[8], 0);

			return result;
		}

		public static IList<RowInfo> LoadTemplates(Type type)
		{
			return LoadTemplates(type, null);
		}

		/// <summary>
		/// Config streams must start with the V1 header. The reader is disposed once parsing ends.
		/// </summary>
		public static IList<RowInfo> LoadTemplates(Type type, string configName)
		{
			using (var sr = Configuration.Instance.OpenUIConfig(type, configName))
			{
				var list = new List<RowInfo>();
				Deserialize(list, sr, true);
				return list;
			}
		}

		/// <summary>
		/// When the app style has a home list background, replaces all row templates with a fixed
		/// row of icon, title and separator. The HomeListTitle, HomeListTitleSelected and
		/// HomeListSeparator styles are created once in the shared styles. The list's own
		/// separators are turned off because the row draws its own. Without that background, only
		/// the separator colour is applied.
		/// </summary>
		static public void SetupHomeList(IFilterListView listView, IList<RowInfo> rowTemplates)
		{
			var appStyle = Platform.Instance.AppStyle;
			if (appStyle.HomeListBackground != 0)
			{
				if (!ControllerFactory.Instance.ListStyles.ContainsKey("HomeListTitle"))
				{
					var primaryStyle = ControllerFactory.Instance.ListStyles["primary"];
					var homeStyle = new ListCellStyle
					{
						Name = "HomeListTitle",
						FontSize = ControllerFactory.CalculatePlatformFontSize(12f),
						FontName = primaryStyle.FontName,
						ForeColor = (int)appStyle.HomeListForeground,
						HorizontalAlignment = ContentAlignment.MiddleLeft,
						VerticalAlignment = ContentAlignment.MiddleCenter
					};

					ControllerFactory.Instance.ListStyles[homeStyle.Name] = homeStyle;
					// The Selected and Separator styles are clones, so they keep the title font.
					// The separator also keeps the selected fore colour.
					homeStyle = homeStyle.Clone();
					homeStyle.Name += "Selected";
					homeStyle.ForeColor = (int)appStyle.HomeListSelForeground;
					ControllerFactory.Instance.ListStyles[homeStyle.Name] = homeStyle;

					homeStyle = homeStyle.Clone();
					homeStyle.Name = "HomeListSeparator";
					homeStyle.BackColor = (int)appStyle.HomeListSeparator;
					ControllerFactory.Instance.ListStyles[homeStyle.Name] = homeStyle;
				}

				// the values are related to device resolution, do not later change (all 0.5 is from DefaultHeight/2)
				const string views =
					  "T;;320;58;320;48\r\n" +
					  "I;Icon;0;ImageCellStyle;20;11;36;36;5\r\n" +
					  "S;Title;0;HomeListTitle;80;3;220;50;13\r\n" +
					  "S;;1;HomeListSeparator;80;57;240;1;13";
				// The row declares a design size equal to the target size, so coordinates are not
				// rescaled and a 58-high row stays 58 high.
				rowTemplates.Clear();
				using (var sr = new StringReader(views))
				{
					Deserialize(rowTemplates, sr, false);
				}
				// Backgrounds are set after parsing because the fixed text has no colour fields.
				rowTemplates[0].Background = (int)appStyle.HomeListBackground;
				rowTemplates[0].SelectedBackground = (int)appStyle.HomeListSelBackground;

				listView.SetSeparatorColors(0, 0);
			}
			else
				listView.SetSeparatorColors((int)appStyle.ListSeparator, 0);
		}
	}
}
