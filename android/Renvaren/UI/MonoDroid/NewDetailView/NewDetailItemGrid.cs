/*
 * Lays out child detail items in a grid built from column and row length definitions. SetGrid
 * copies the definitions and drops the cached column widths. MeasureEditor resolves column widths,
 * measures visible items from the bottom row up, grows rows to fit single-row items, spreads the
 * extra height of multi-row items over their rows, and stores each row's top. LayoutEditor then
 * places each item at its cell origin, so it needs a prior measure. One pixel between cells is
 * reserved for separators, and the row of an open inline picker gains the picker's extra height
 * beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailItemGrid : NewDetailItemContainer, IDetailItemGrid
	{

		private DetailGridLength[] _columns;
		private DetailGridLength[] _rows;
		/// <summary>
		/// _colWidths and _colLefts are cached for _lastWidth and are recomputed only when the
		/// measured width changes or SetGrid resets them.
		/// </summary>
		private int _lastWidth = 0;
		private int[] _colWidths = null;
		private int[] _colLefts;
		private int[] _rowTops;
		/// <summary>
		/// -1 means no inline picker row. _pickerHeight is the height a picker adds beyond its
		/// collapsed row.
		/// </summary>
		private int _rowWithPicker = -1;
		private int _pickerHeight = 0;
		private bool _dispatchTouchToPicker = false;
		/// <summary>
		/// Reused for each hit test so touch handling does not allocate.
		/// </summary>
		private float[] _tempPoint;



		public NewDetailItemGrid(Context context) : base(context)
		{
			SetPadding(0, 0, 0, 0);
		}

		protected NewDetailItemGrid(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_columns = null;
				_rows = null;
			}
			base.Dispose(disposing);
		}


		public DetailGridLength[] Columns
		{
			get { return _columns; }
		}

		public DetailGridLength[] Rows
		{
			get { return _rows; }
		}

		/// <summary>
		/// The arrays are copied, so later changes by the caller do not affect the grid. Clearing
		/// _colWidths forces the next measure to resolve the new columns.
		/// </summary>
		public void SetGrid(DetailGridLength[] columns, DetailGridLength[] rows)
		{
			_lastWidth = 0;
			_colWidths = null;

			_columns = new DetailGridLength[columns.Length];
			Array.Copy(columns, _columns, columns.Length);

			_rows = new DetailGridLength[rows.Length];
			Array.Copy(rows, _rows, rows.Length);
		}

		internal override Rectangle GetItemRect(NewDetailItem item)
		{
			if (_colLefts != null && _colWidths != null)
			{
				return new Rectangle(0, 0, item.MeasuredWidth, item.MeasuredHeight) { Location = GetItemLocation(item) };
			}
			// Before the first measure, an item is given the whole grid's rectangle.
			return new Rectangle(0, 0, MeasuredWidth, MeasuredHeight);
		}

		internal override Point GetItemLocation(NewDetailItem item)
		{
			if (_colLefts != null && _colWidths != null)
			{
				Point p = Point.Empty;
				// Walks up from a nested item, adding each intermediate container's offset, until
				// it reaches a direct child of this grid, then adds that child's cell origin.
				// Example: an item at (10,5) in a nested grid placed at column 1, row 2, with
				// _colLefts[1]=100 and _rowTops[2]=40, ends at (110,45).
				while (item.ParentItem != this)
				{
					var pi = item.ParentItem;
					if (pi != null)
						p.Offset(pi.GetItemLocation(item));
					item = pi;
				}
				if (item.Column >= 0 && item.Column < _colLefts.Length
					&& item.Row >= 0 && item.Row < _rowTops.Length)
				{
					p.Offset(_colLefts[item.Column], _rowTops[item.Row]);
					return p;
				}
			}

			return Point.Empty;
		}

		/// <summary>
		/// Picks the nearest eligible item after the given one in row-major order; with null, every
		/// item qualifies and the first one wins. Example: from (row 1, col 0), candidates (1,2),
		/// (2,0) and (1,1) give (1,1). If that item has no keyboard input, no further item is tried
		/// and the current edit finishes.
		/// </summary>
		internal override bool SelectNextItemIfHasTextInput(NewDetailItem item)
		{
			NewDetailItem nsi = null;
			foreach (NewDetailItem ci in Items)
			{
				if (ci == item || !ci.IsVisible || !ci.IsEnabled || ci is NewDetailItemSeparator)
					continue;
				int r = (item != null) ? ci.Row - item.Row : 1;
				if (r > 0 || (r == 0 && ci.Column - item.Column > 0))
				{
					if (nsi == null)
						nsi = ci;
					else
					{
						r = ci.Row - nsi.Row;
						if (r < 0 || (r == 0 && ci.Column - nsi.Column < 0))
							nsi = ci;
					}
				}
			}
			if (nsi != null && nsi.HasKeyboardInput)
			{
				// A detached root item is put back into the detail view before editing starts on
				// it.
				if (nsi.RootItem.Parent == null && DetailView != null)
				{
					DetailView.AddView(nsi.RootItem);
				}
				nsi.StartEdit();
				return true;
			}
			if (item != null)
				item.FinishEdit();
			return false;
		}

		internal override bool CanEditInline
		{
			get
			{
				return true;
			}
		}

		protected override Size MeasureEditor(Size size)
		{
			// Picker state is rebuilt on every measure; if no picker is measured, it stays
			// cleared.
			_rowWithPicker = -1;
			_pickerHeight = 0;

			if (_colWidths == null || _lastWidth != size.Width)
			{
				_lastWidth = size.Width;
				_colWidths = ResolveColWidths(_lastWidth);
				if (_colWidths != null)
				{
					// Prefix sums of the widths. For example, widths [100,50,150] give lefts
					// [0,100,150].
					int left = 0;
					_colLefts = new int[_colWidths.Length];
					for (int i = 0; i < _colWidths.Length; i++)
					{
						_colLefts[i] = left;
						left += _colWidths[i];
					}
				}
			}

			bool allEmpty = true;
			if (_colWidths != null && _rows != null && _rows.Length > 0)
			{
				var items = GetVisibleItems();
				if (items.Count > 0)
				{
					// Sorts by row descending, then by column ascending, so ici walks the items
					// from the bottom row upward.
					items.Sort((a, b) => { int v = b.Row - a.Row; if (v == 0) v = a.Column - b.Column; return v; });
					var rowHeight = new int[_rows.Length];
					int ici = 0;
					List<NewDetailItem> spanned = new List<NewDetailItem>();
					// Because rows are processed bottom-up, every row below ri already has its
					// final height when the spans that start at ri are resolved.
					for (int ri = _rows.Length - 1; ri >= 0; ri--)
					{
						// Reading one past the end makes ElementAtOrDefault return null, which
						// triggers the span step for the last group of items.
						while (ici <= items.Count)
						{
							var item = items.ElementAtOrDefault(ici);
							if (item == null || item.Row != ri)
							{
								//resize spanned
								int maxHeight = 0;
								foreach (var si in spanned)
								{
									int hi = si.MeasuredHeight;
									if (si.Row + si.RowSpan < _rows.Length) hi++;                                           //add separator space
									// Clamps the span to the rows that remain. For example, with 5
									// rows, ri=3 and RowSpan=4, rspan is 2.
									int rspan = Math.Min(si.RowSpan, _rows.Length - ri);
									if (rspan > 1)
									{
										// maxHeight holds the largest number of rows spanned, not
										// a pixel height.
										maxHeight = Math.Max(rspan, maxHeight);
										int spanRow = GetSpanSize(rowHeight, ri, rspan);
										if (hi > spanRow)
										{
											// Extra height is shared among spanned rows that
											// already have height, plus the first row, which also
											// takes the rounding remainder. Example: a shortfall of
											// 100 over 3 rows gives 33, 33 and 34.
											int autoRows = 1;
											for (int i = 1; i < rspan; i++)
											{
												if (rowHeight[ri + i] > 0)
													autoRows++;
											}
											int sizeToAdd = hi - spanRow;
											int sizePerRow = sizeToAdd / autoRows;
											for (int i = rspan - 1; i > 0; i--)
											{
												if (rowHeight[ri + i] > 0)
												{
													rowHeight[ri + i] += sizePerRow;
													sizeToAdd -= sizePerRow;
												}
											}
											rowHeight[ri] += sizeToAdd;
										}

									}
								}
								// Rows grown by a span may leave earlier items shorter than their
								// cells. Items already consumed in the affected rows are
								// re-measured at their exact spanned height, except pickers, which
								// stay bounded by the available height.
								if (maxHeight > 1)
								{
									for (int i = ici - 1; i >= 0; i--)
									{
										item = items[i];
										if (item.Row >= ri + maxHeight) break;
										int is_height = GetSpanSize(rowHeight, item.Row, Math.Max(item.RowSpan, 1));
										if (item.Row + item.RowSpan < _rows.Length) is_height--;             //remove separator space
										if (is_height != item.MeasuredHeight)
										{
											// An item that reaches the last column keeps its full
											// width; any other item loses one pixel for the
											// separator. With widths [100,200], column 0 gets 99
											// and column 1 gets 200.
											bool lcFlag = item.Column + Math.Max(item.ColSpan, 1) >= _colWidths.Length;
											int is_width = GetSpanSize(_colWidths, item.Column, Math.Max(item.ColSpan, 1)) - (lcFlag ? 0 : 1);
											var pickerItem = item as NewDetailItemPicker;
											if (pickerItem != null && pickerItem.Picker != null && this.CanEditInline)
											{
												pickerItem.Measure(MeasureSpec.MakeMeasureSpec(is_width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.AtMost), size.Width);
											}
											else
											{
												item.Measure(MeasureSpec.MakeMeasureSpec(is_width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(is_height, MeasureSpecMode.Exactly));
											}
										}
									}
								}
								spanned.Clear();
								break;
							}

							//standard height
							bool lcFlag2 = item.Column + Math.Max(item.ColSpan, 1) >= _colWidths.Length;
							int iw = GetSpanSize(_colWidths, item.Column, Math.Max(item.ColSpan, 1)) - (lcFlag2 ? 0 : 1);       //remove separator space
							int ih = 0;
							var pi = item as NewDetailItemPicker;
							// The row keeps only the collapsed picker height, and the rest is
							// recorded for _rowTops. If several pickers are measured, the one in
							// the topmost row wins, because it is assigned last.
							if (pi != null && pi.Picker != null && this.CanEditInline)
							{
								pi.Measure(MeasureSpec.MakeMeasureSpec(iw, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.AtMost), size.Width);
								ih = pi.HeightWithoutPicker;
								_rowWithPicker = ri;
								_pickerHeight = pi.MeasuredHeight - pi.HeightWithoutPicker;
							}
							else
							{
								// Nested containers are bounded by the available height, and leaf
								// items by NewDetailItem.MAX_SIZE.
								if (item is NewDetailItemContainer)
								{
									item.Measure(MeasureSpec.MakeMeasureSpec(iw, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(size.Height, MeasureSpecMode.AtMost));
								}
								else
								{
									item.Measure(MeasureSpec.MakeMeasureSpec(iw, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(NewDetailItem.MAX_SIZE, MeasureSpecMode.AtMost));
								}
								ih = item.MeasuredHeight;
							}

							int rs = Math.Min(item.RowSpan, _rows.Length - ri);
							if (item.Row + Math.Max(item.RowSpan, 1) < _rows.Length) ih++;              //add separator space
							// Only items that span zero or one row raise a row's height directly;
							// taller spans are handled in the span step.
							if (rs <= 1 && ih > rowHeight[ri])
								rowHeight[ri] = ih;                 //only 1 row
							spanned.Add(item);
							ici++;
						}
					}
					// Row tops are prefix sums, with the picker's extra height inserted after its
					// row. Heights [40,30,50] with a 200-pixel picker in row 0 give tops
					// [0,240,270] and a total of 320.
					int top = 0;
					_rowTops = new int[rowHeight.Length];
					for (int i = 0; i < rowHeight.Length; i++)
					{
						_rowTops[i] = top;
						top += rowHeight[i] + (_rowWithPicker == i ? _pickerHeight : 0);
					}
					size.Height = top;
					allEmpty = false;
				}
			}
			// The height is 0 without columns, rows or visible items; otherwise AddBottomEmptyLine
			// adds one pixel.
			if (allEmpty)
				size.Height = 0;
			else if (AddBottomEmptyLine)
				size.Height += 1;                                                       //add bottom empty line
			return size;
		}

		protected override void LayoutEditor(Rectangle frame)
		{
			foreach (var item in GetVisibleItems())
			{
				int width = item.MeasuredWidth;
				int height = item.MeasuredHeight;
				if (item.Parent == null)
				{
					AddViewInLayout(item, -1, new ViewGroup.LayoutParams(width, height));
				}
				// Relies on _colLefts and _rowTops filled by MeasureEditor for the item's Column
				// and Row.
				int left = _colLefts[item.Column];
				int top = _rowTops[item.Row];

				item.Layout(left, top, left + width, top + height);

			}
		}
		/// <summary>
		/// Calls View's hidden hasIdentityMatrix through JNI. If the call fails, the child is
		/// treated as untransformed.
		/// </summary>
		private unsafe bool ChildHasIdentityMatrix(View child)
        {
			try
			{
				return child.JniPeerMembers.InstanceMethods.InvokeNonvirtualBooleanMethod("hasIdentityMatrix.()Z", child, null);
			}
			catch {  }
			return true;
		}

		/// <summary>
		/// Calls View's hidden getInverseMatrix through JNI and returns null on failure, in which
		/// case the caller skips mapping.
		/// </summary>
		private unsafe Android.Graphics.Matrix ChildGetInverseMatrix(View child)
        {
			try
			{
				var matrixReference = child.JniPeerMembers.InstanceMethods.InvokeNonvirtualObjectMethod("getInverseMatrix.()Landroid/graphics/Matrix;", child, null);
				return Java.Lang.Object.GetObject<Android.Graphics.Matrix>(matrixReference.Handle, JniHandleOwnership.TransferLocalRef);
			}
			catch { }
			return null;
		}

		private bool ChildPointInView(View child, float x, float y)
        {
			// Pickers decide their own hit area with a zero slop; other children use a plain
			// bounds test in local coordinates.
			var picker = child as NewDetailItemPicker;
			if (picker != null && picker.Picker != null)
            {
				return picker.PointInView(x, y, 0);
            }
			return x >= 0 && y >= 0 && x < child.Width && y < child.Height;
		}

		/// <summary>
		/// Exported under the name of ViewGroup's own hit-test method, so Java touch dispatch calls
		/// this version. Parent coordinates become child-local by adding the scroll offset,
		/// subtracting the child's position and applying any inverse transform. For example, x=150
		/// with ScrollX=0 and child.Left=100 gives 50.
		/// </summary>
		[Java.Interop.Export("isTransformedTouchPointInView")]
		protected bool IsTransformedTouchPointInView(float x, float y, View child, PointF outLocalPoint)
		{
			if (_tempPoint == null)
				_tempPoint = new float[2];

			_tempPoint[0] = x + ScrollX - child.Left;
			_tempPoint[1] = y + ScrollY - child.Top;
			if (!ChildHasIdentityMatrix(child))
			{
				var m = ChildGetInverseMatrix(child);
				if (m != null)
					m.MapPoints(_tempPoint);
			}
			bool inLocalPaddingBounds = ChildPointInView(child, _tempPoint[0], _tempPoint[1]);
			if (inLocalPaddingBounds && outLocalPoint != null)
				outLocalPoint.Set(_tempPoint[0], _tempPoint[1]);
			return inLocalPaddingBounds;
		}

		/// <summary>
		/// Pixel columns keep their value. The other columns share the rest in proportion to Value,
		/// where 0 counts as 1, and the last of them takes the remainder so no rounding pixels are
		/// lost. Example: 320 wide with [Pixel 100, 1, 2] gives 100, 73 and 147. With no remaining
		/// width, those columns stay 0.
		/// </summary>
		protected int[] ResolveColWidths(int maxWidth)
		{
			if (_columns == null || _columns.Length == 0)
				return null;

			var columns = _columns;
			int cn = columns.Length;
			int[] ncw = new int[cn];
			int cnAuto = 0, autowSum = 0;
			int wNonStar = 0;

			for (int i = 0; i < cn; i++)
			{
				var col = columns[i];
				var unit = col.GridUnitType;
				int v = col.Value;

				if (unit == DetailGridUnitType.Pixel)
				{
					wNonStar += v;
					ncw[i] = v;
				}
				else
				{
					autowSum += (v == 0) ? 1 : v;
					cnAuto++;
				}
			}

			int width = maxWidth - wNonStar;
			int wStar = width;

			if (cnAuto > 0 && wStar > 0)
			{
				for (int i = 0; i < cn; i++)
				{
					var col = columns[i];
					if (col.GridUnitType != DetailGridUnitType.Pixel)
					{
						int v = col.Value;
						int ww;
						if (--cnAuto == 0)
							ww = wStar;
						else
							ww = ((v == 0) ? 1 : v) * width / autowSum;
						ncw[i] = ww;
						wStar -= ww;
					}
				}
			}

			return ncw;
		}

		/// <summary>
		/// Sums count entries starting at index, stopping at the array end. For [100,50,150], index
		/// 1 and count 5, the sum is 200.
		/// </summary>
		private int GetSpanSize(int[] arr, int index, int count)
		{
			int ret = 0;
			for (int i = 0, j = index; i < count && j < arr.Length; i++, j++)
				ret += arr[j];
			return ret;
		}
	}
}
