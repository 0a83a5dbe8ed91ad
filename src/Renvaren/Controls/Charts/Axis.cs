/*
 * Maps data values to pixel positions along one chart edge, and measures and draws that edge: its
 * line, ticks, title and labels. The chart first calls Initialize. It then calls a Measure method,
 * which finds the room the strip needs, resets and sets label layout flags on AxisLabels, and
 * clears the cached automatic step. Next comes Arrange with the final pixel bounds. Only after
 * that can the Draw methods run, because they rely on ValueToPos and _Min/_Max. Value axes take a
 * round step from the chart's value range unless Step is set, while label axes lay out one text
 * per category. Every appearance setter marks the chart dirty.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Renvaren.Controls.Charts
{
	public class Axis
	{
		internal BaseChart _Chart;
		private AxisLabels _DataLabels;
		private bool _Horizontal;
		/// <summary>
		/// Pixel bounds set by Arrange, ordered so _Min is the smaller.
		/// </summary>
		private double _Min, _Max;
		/// <summary>
		/// NaN means automatic, so Step falls back to CalculateValueStep.
		/// </summary>
		private double _Step = double.NaN;
		/// <summary>
		/// Cache for the automatic step. Both Measure methods reset it to NaN, and
		/// MeasureValueLegend may double it so labels do not crowd.
		/// </summary>
		private double _CalculatedStep = double.NaN;
		/// <summary>
		/// Used to size labels turned 45 degrees, whose extent across the axis is (width + height)
		/// / √2.
		/// </summary>
		private const float _Sqrt2 = 1.4142135f;
		private string _Title;
		private Color _TitleColor = Color.Black;
		internal Font _TitleFont = new Font( "Tahoma", 12 );
		private Color _StrokeColor = Color.Black;
		private float _StrokeWidth = 1f;
		private float _TickSize = 2f;
		private bool _Visible = true;
		/// <summary>
		/// Set by Arrange to the forward, backward or constant mapping; it is null until Arrange
		/// runs.
		/// </summary>
		internal Func<double, double> ValueToPos;


		public Axis() { }


		internal void Dispose()
		{
			if ( _DataLabels != null )
			{
				_DataLabels.Dispose();
				_DataLabels = null;
			}

			if ( _TitleFont != null )
			{
				_TitleFont.Dispose();
				_TitleFont = null;
			}
		}


		/// <summary>
		/// Labels created through DataLabels before this call got a null chart, so the chart is
		/// handed on to them here.
		/// </summary>
		internal void Initialize( BaseChart chart, bool horizontal )
		{
			_Chart = chart;
			_Horizontal = horizontal;

			if ( _DataLabels != null )
			{
				_DataLabels._Chart = _Chart;
			}
		}


		public AxisLabels DataLabels
		{
			get
			{
				if ( _DataLabels == null )
				{
					_DataLabels = new AxisLabels( _Chart );
				}

				return _DataLabels;
			}
		}


		public string Title
		{
			get
			{
				return _Title;
			}

			set 
			{ 
				_Title = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		public Color TitleColor
		{
			get
			{
				return _TitleColor;
			}

			set
			{
				_TitleColor = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		public float TitleTextSize
		{
			get
			{
				return _TitleFont.Size;
			}

			set
			{
				if ( _TitleFont != null )
				{
					_TitleFont.Dispose();
				}

				// The new font is always Tahoma; only its size comes from the value.
				_TitleFont = new Font( "Tahoma", value );
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		public Color LineStrokeColor
		{
			get
			{
				return _StrokeColor;
			}
			set
			{
				_StrokeColor = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		public float LineStrokeWidth
		{
			get
			{
				return _StrokeWidth;
			}
			set
			{
				_StrokeWidth = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		public float TickSize
		{
			get
			{
				return _TickSize;
			}
			set
			{
				_TickSize = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		public bool Visible
		{
			get
			{
				return _Visible;
			}
			set 
			{ 
				_Visible = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		/// <summary>
		/// Pixel length of the axis, zero until Arrange.
		/// </summary>
		internal double Size
		{
			get 
			{
				return _Max - _Min;
			}
		}


		/// <summary>
		/// Data units between labels, ticks and grid lines: the set value, or else the cached
		/// automatic one.
		/// </summary>
		public double Step
		{
			get
			{
				if ( !double.IsNaN( _Step ) )
				{
					return _Step;
				}

				return CalculateValueStep();
			}
			set 
			{ 
				_Step = value;
				if ( _Chart != null )
					_Chart.SetDirty();
			}
		}


		/// <summary>
		/// Maps pixel bounds onto the axis; when minValuePos &gt; maxValuePos values run backward,
		/// so the Y axis given (Bottom, Top) grows upward. With no value range every value maps to
		/// the midpoint, since the forward and backward maps would divide by zero.
		/// </summary>
		internal void Arrange( double minValuePos, double maxValuePos )
		{
			if ( minValuePos < maxValuePos )
			{
				_Min = minValuePos;
				_Max = maxValuePos;
				ValueToPos = ValueToPosForward;
			}
			else
			{
				_Min = maxValuePos;
				_Max = minValuePos;
				ValueToPos = ValueToPosBackward;
			}
			if ( _Chart.ValuesDifference == 0 )
				ValueToPos = delegate( double v ) { return (_Min + _Max) / 2; };
		}


		/// <summary>
		/// Returns the pixels the value strip needs across the axis: stroke width, plus title
		/// height and padding, plus label room. The label room depends on how the widest end label
		/// compares with the pixel distance between steps. Labels that cannot fit get _MayBeVisible
		/// false.
		/// </summary>
		internal float MeasureValueLegend( Graphics gr, RectangleF chartArea )
		{
			float labelLen = 0f;
			float size = 0f;
			DataLabels.Reset();

			if ( Visible )
			{
				int padding = _DataLabels.Padding;
				float textSize = _DataLabels.TextSize;

				_CalculatedStep = double.NaN;
				float legendSize = _Horizontal ? chartArea.Width : chartArea.Height;
				double stepSize = 0;

				if ( _Chart.ValuesDifference > 0 )
				{
					// Pixel distance between labels, e.g. Step 10 over a range of 100 on 200 px
					// gives 20 px.
					stepSize = Step * legendSize / _Chart.ValuesDifference;
					// While labels would sit closer than 1.5 text heights, the step doubles: with
					// text size 16, the 20 px above becomes 40 px at step 20. If fewer than 3
					// steps would remain, the labels are hidden instead.
					if ( stepSize < textSize * 1.5f && _DataLabels.Visible )
					{
						// CalculateValueStep returns this cache, so an automatic Step reads the
						// doubled value from here on; a set Step is unaffected.
						_CalculatedStep = Step;

						do
						{
							if ( _Chart.ValuesDifference / _CalculatedStep < 3 )
							{
								_DataLabels._MayBeVisible = false;
								break;
							}
							_CalculatedStep *= 2;
							stepSize *= 2;
						}
						while ( stepSize < textSize * 1.5f );
					}
				}


				size = LineStrokeWidth;

				if ( !string.IsNullOrEmpty( _Title ) )
				{
					size += padding + _TitleFont.Height;
				}

				if ( _DataLabels.Visible )
				{
					float maxValueLen = GetMaxValueTextLen( gr );
					_DataLabels.LabelLines = 1;
					// A label uses one line if the widest fits in a step and two lines if it fits
					// in two steps. Otherwise it is turned 45 degrees, up to a third of the chart
					// height.
					if ( _Horizontal )
					{
						if ( maxValueLen <= stepSize )
						{
							labelLen += textSize + padding;
						}
						else if ( maxValueLen <= 2 * stepSize )
						{
							_DataLabels.LabelLines++;
							labelLen += 2*(textSize + padding);
						}
						else
						{
							float potentialLen = maxValueLen / _Sqrt2 + textSize / _Sqrt2;
							float maxLen = chartArea.Height / 3;
							if ( potentialLen > maxLen )
							{
								_DataLabels._MayBeVisible = false;
							}
							else
							{
								_DataLabels.RotateLabels = true;
								labelLen += potentialLen + padding;
							}
						}
					}
					else
					{
						labelLen += maxValueLen + padding;
					}

					// If the strip would exceed the whole axis length, labels are dropped and only
					// the line and title count.
					if ( size + labelLen > legendSize )
					{
						_DataLabels._MayBeVisible = false;
						labelLen = 0;
					}
				}
			}

			return size + labelLen;
		}


		/// <summary>
		/// Works like MeasureValueLegend for category labels, one per slot of chartWidth / count.
		/// Instead of hiding long labels, it can cap their character count through
		/// RestrictedLabelLen and remeasure.
		/// </summary>
		internal float MeasureLabelsLegend( Graphics gr, string[] labels, float chartWidth, float chartHeight )
		{
			float labelLen = 0f;
			float size = 0f;
			DataLabels.Reset();

			if ( Visible )
			{
				size = LineStrokeWidth;
				int padding = _DataLabels.Padding;
				
				_CalculatedStep = double.NaN;
				if ( !string.IsNullOrEmpty( _Title ) )
				{
					size += padding + _TitleFont.Height;
				}

				if ( labels != null && labels.Length > 0 )
				{
					float textSize = _DataLabels.TextSize;
					float legendSize = _Horizontal ? chartWidth : chartHeight;
					// Each label needs at least one text height along the axis, so 30 labels of 12
					// px on 300 px are hidden.
					if ( labels.Length * textSize >= legendSize )
						_DataLabels._MayBeVisible = false;
					if ( _DataLabels.Visible )
					{
						float maxTextLen = _DataLabels.CalculateMaxWidth( gr, labels );
						if ( _Horizontal )
						{
							float stepSize = (float)chartWidth / labels.Length;
							_DataLabels.LabelLines = 1;

							if ( maxTextLen <= stepSize )
							{
								labelLen += textSize + padding;
							}
							else if ( maxTextLen <= 2 * stepSize )
							{
								_DataLabels.LabelLines++;
								labelLen += 2*(textSize + padding);
							}
							else
							{
								float potLen = maxTextLen / _Sqrt2 + textSize / _Sqrt2;

								stepSize = Math.Min( stepSize, chartHeight / 3 );

								if ( potLen > stepSize )
								{
									// This is the widest text that fits rotated, from solving (w +
									// textSize) / √2 = stepSize, and characters are cut in the
									// same ratio less 3. With stepSize 40 and textSize 10 it gives
									// 46.6 px; 20 chars measuring 120 px give 7, then 4, which is
									// kept.
									float maxLen = stepSize * _Sqrt2 - textSize;
									int labelLen2 = (int)( _DataLabels.GetMaxLength( labels ) * maxLen / maxTextLen );
									labelLen2 -= 3;
									if ( labelLen2 < 3 )
									{
										_DataLabels._MayBeVisible = false;
									}
									else
									{
										_DataLabels.RestrictedLabelLen = labelLen2;
										maxTextLen = _DataLabels.CalculateMaxWidth( gr, labels );
										potLen = maxTextLen / _Sqrt2 + textSize / _Sqrt2;

										_DataLabels.RotateLabels = true;
										labelLen += potLen + padding;
									}
								}
								else
								{
									_DataLabels.RotateLabels = true;
									labelLen += potLen + padding;
								}
							}
						}
						else
						{
							// Vertical labels may take at most a quarter of the chart width;
							// longer ones are cut by character count in proportion.
							float maxLen = chartWidth / 4;
							if ( maxTextLen > maxLen )
							{
								int maxChars = _DataLabels.GetMaxLength( labels );
								_DataLabels.RestrictedLabelLen = (int)( maxChars * maxLen / maxTextLen );
								maxTextLen = _DataLabels.CalculateMaxWidth( gr, labels );
							}
							labelLen += maxTextLen + padding;
						}

						if ( size + labelLen > legendSize )
						{
							_DataLabels._MayBeVisible = false;
							labelLen = 0;
						}
					}
				}
			}

			return size + labelLen;
		}


		/// <summary>
		/// Draws a category axis along y0. Ticks run every xStep from xStart, the title sits at the
		/// bottom, and labels go above it, shifted by labelsShift.
		/// </summary>
		internal void DrawHorizontalLabels( Graphics gr, string[] labels, float xStart, float xStep, float y0, float bottom, float labelsShift )
		{
			if ( !Visible )
				return;

			DrawAxisLine( gr, (float)_Min, y0, (float)_Max, y0 );

			if ( _TickSize > 0 )
			{
				DrawTicks( gr, y0, xStep, xStart );
			}

			bottom -= DrawTitle( gr, RectangleF.FromLTRB( (float)_Min, y0, (float)_Max, bottom ) );

			AxisLabels dataLabels = DataLabels;

			if ( dataLabels.Visible && labels != null && labels.Length > 0 )
			{
				dataLabels.DrawHorizontalLabels( gr, labels, xStart + labelsShift, xStep, bottom );
			}
		}


		internal void DrawVerticalLabels( Graphics gr, string[] labels, float yStart, float yStep, float x0, float left, float labelsShift )
		{
			if ( !Visible )
				return;

			DrawAxisLine( gr, x0, (float)_Min, x0, (float)_Max );
			if ( _TickSize > 0 )
			{
				DrawTicks( gr, x0, yStep, yStart );
			}

			// The vertical title takes the left edge, and labels start to its right.
			left += DrawTitle( gr, RectangleF.FromLTRB( left, (float)_Min, x0, (float)_Max ) );

			AxisLabels dataLabels = DataLabels;

			if ( dataLabels.Visible && labels != null && labels.Length > 0 )
			{
				dataLabels.DrawVerticalLabels( gr, labels, left, yStart + labelsShift, yStep, false );
			}
		}


		/// <summary>
		/// Draws the value axis on the top edge (horizontal) or right edge (vertical) of r. Ticks
		/// are anchored at value 0, with one label per step from currValue up to MaxValue.
		/// </summary>
		internal void DrawValueLegend( Graphics gr, RectangleF r )
		{
			if ( !Visible )
				return;

			double min = _Chart.MinValue, max = _Chart.MaxValue;

			AxisLabels dataLabels = DataLabels;
			double Step = this.Step;
			// C# % keeps the sign of min, so this rounds toward zero: -23 with Step 10 gives -20.
			// For 3 it gives 0, hence the extra step to 10 for positive min; an exact 20 also
			// moves to 30.
			double currValue = min - ( min % Step );

			if ( min > 0 )
			{
				currValue += Step;
			}

			// Pixels per step, or 0 when the chart has no value range.
			float step = _Chart.ValuesDifference == 0 ? 0 : (float)(Step * Size / _Chart.ValuesDifference);
			float zeroPos = (float)ValueToPos(0);
			float bottom = DrawTitle( gr, r );

			if ( _Horizontal )
			{
				float top = (float)r.Top;
				DrawAxisLine( gr, (float)_Min, top, (float)_Max, top );
				if ( _TickSize > 0 )
				{
					DrawTicks( gr, top, step, zeroPos );
				}

				if ( dataLabels.Visible )
				{
					var labels = new System.Collections.Generic.List<string>();

					double value = currValue;
					while ( value <= max )
					{
						string label = _Chart.GetValueText(null, value);
						labels.Add(label);
						value += Step;
					}
					dataLabels.DrawHorizontalLabels( gr, labels.ToArray(), (float)ValueToPos(currValue), step, r.Bottom - bottom );
				}
			}
			else
			{
				float right = r.Right;
				DrawAxisLine( gr, right, (float)_Min, right, (float)_Max );

				if ( _TickSize > 0 )
				{
					DrawTicks( gr, right, step, zeroPos );
				}
				if ( dataLabels.Visible )
				{
					var labels = new System.Collections.Generic.List<string>();
					double value = currValue;
					while ( value <= max )
					{
						string label = _Chart.GetValueText(null, value);
						labels.Add(label);
						value += Step;
					}

					// The step is negated so rising values move upward, matching an axis arranged
					// bottom to top.
					dataLabels.DrawVerticalLabels( gr, labels.ToArray(), (float)(r.Right), (float)ValueToPos(currValue), -step, true );
				}
			}
		}


		/// <summary>
		/// Draws a line across r at each step value, starting as DrawValueLegend does. Nothing is
		/// drawn when the grid width is not positive or the colour is empty.
		/// </summary>
		internal void DrawGridLines( Graphics gr, RectangleF r )
		{
			float lineStrokeWidth = _Chart.GridStrokeWidth;
			Color lineStrokeColor = _Chart.GridStrokeColor;

			if ( lineStrokeWidth > 0 && !lineStrokeColor.IsEmpty )
			{
				double Step = this.Step;
				double min = _Chart.MinValue, max = _Chart.MaxValue;
				double currValue = min - (min % Step);
				if ( min > 0 )
				{
					currValue += Step;
				}

				using ( Pen pen = new Pen( lineStrokeColor, lineStrokeWidth ) )
				{
					if ( _Horizontal )
					{
						for ( ; currValue <= max; currValue += Step )
						{
							var pos = (float)ValueToPos(currValue);
							gr.DrawLine( pen, pos, r.Top, pos, r.Bottom );
						}
					}
					else
					{
						for ( ; currValue <= max; currValue += Step )
						{
							var pos = (float)ValueToPos(currValue);
							gr.DrawLine( pen, r.Left, pos, r.Right, pos );
						}
					}
				}
			}
		}


		/// <summary>
		/// Pixels 50..250, MinValue 0 and ValuesDifference 100 map value 25 to 50 + 25 * 200 / 100
		/// = 100.
		/// </summary>
		private double ValueToPosForward(double value)
		{
			return _Min + (value - (double)_Chart.MinValue) * Size / _Chart.ValuesDifference;
		}


		/// <summary>
		/// In the same example, value 25 maps to 250 - 50 = 200.
		/// </summary>
		private double ValueToPosBackward(double value)
		{
			return _Max - (value - (double)_Chart.MinValue) * Size / _Chart.ValuesDifference;
		}


		private void DrawTicks( Graphics gr, float axisPos, float step, float zeroPos )
		{
			using ( Pen pen = new Pen( _StrokeColor, _StrokeWidth ) )
			{
				// The first tick is the first zeroPos + k * step at or after _Min: _Min 50,
				// zeroPos 125 and step 40 give 85, while zeroPos 30 gives 30, then 70. With step 0
				// the remainder is NaN, so no tick is drawn.
				var min = (float)(_Min + (zeroPos - _Min ) % step);
				if ( min < _Min )
					min += step;

				if ( _Horizontal )
				{
					for ( float i = min; i <= _Max; i += step )
					{
						gr.DrawLine( pen, i, axisPos - _TickSize, i, axisPos + _TickSize );
					}
				}
				else
				{
					for ( float i = min; i <= _Max; i += step )
					{
						gr.DrawLine( pen, axisPos - _TickSize, i, axisPos + _TickSize, i );
					}
				}
			}
		}


		/// <summary>
		/// Returns the room the title takes (font height plus label padding), or 0 without a title.
		/// </summary>
		private float DrawTitle( Graphics gr, RectangleF legendRect )
		{
			float size;
			if ( !string.IsNullOrEmpty( _Title ) )
			{
				using ( SolidBrush brush = new SolidBrush( _TitleColor ) )
				{
					int padding = _DataLabels.Padding;
					if ( _Horizontal )
					{
						var titleSize = gr.MeasureString( _Title, _TitleFont );
						var titleLen = titleSize.Width;
						gr.DrawString( _Title, _TitleFont, brush, legendRect.Left + (legendRect.Width - titleLen) / 2, legendRect.Bottom - _TitleFont.Height );
					}
					else
					{
						var titleSize = gr.MeasureString( _Title, _TitleFont );
						var titleLen = titleSize.Width;

						// Turned -90 degrees, point (x, y) lands at screen (y, -x), so this x
						// centres the upward text within the rect's height.
						gr.RotateTransform( -90 );

						gr.DrawString( _Title, _TitleFont, brush, -titleLen - legendRect.Top - (legendRect.Height - titleLen) / 2, legendRect.Left );
						// Resets to the identity transform, not to whatever was set before.
						gr.Transform = new Matrix( 1, 0, 0, 1, 0, 0 );
					}

					size = _TitleFont.Height + padding;
				}
			}
			else
			{
				return 0;
			}

			return size;
		}


		/// <summary>
		/// Starts from the power of ten not above the range and divides it when that leaves 3 or
		/// fewer steps. Range 100 gives step 10, 150 gives 20, 250 gives 50, and 400 keeps 100.
		/// </summary>
		private double CalculateValueStep()
		{
			if ( double.IsNaN( _CalculatedStep ) )
			{
				double dif = _Chart.MaxValue - _Chart.MinValue;
				_CalculatedStep = Math.Pow( 10, Math.Floor( Math.Log10( dif ) ) );

				double numSteps = dif / _CalculatedStep;
				if ( numSteps <= 3 )
				{
					if ( numSteps <= 1 )
					{
						_CalculatedStep /= 10;
					}
					else if ( numSteps <= 2 )
					{
						_CalculatedStep /= 5;
					}
					else
					{
						_CalculatedStep /= 2;
					}
				}
				else if ( numSteps > 20 )
				{
					_CalculatedStep *= 2;
				}
			}

			return _CalculatedStep;
		}


		/// <summary>
		/// Measures only the MinValue and MaxValue texts, each rounded toward zero to a Step
		/// multiple, and returns the wider.
		/// </summary>
		private float GetMaxValueTextLen( Graphics gr )
		{
			double minValue = _Chart.MinValue;
			double maxValue = _Chart.MaxValue;

			minValue -= (minValue % Step);
			maxValue -= (maxValue % Step);

			AxisLabels dataLabels = DataLabels;

			double val = minValue;
			string txt = _Chart.GetValueText(null, val);
			float minLen = dataLabels.MeasureText( gr, txt );

			val = maxValue;
			txt = _Chart.GetValueText(null, val);
			float maxLen = dataLabels.MeasureText( gr, txt );

			return Math.Max( minLen, maxLen );
		}


		private void DrawAxisLine( Graphics gr, float x0, float y0, float x1, float y1 )
		{
			using ( Pen pen = new Pen( _StrokeColor, _StrokeWidth ) )
				gr.DrawLine( pen, x0, y0, x1, y1 );
		}
	}
}
