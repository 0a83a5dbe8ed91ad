/*
 * Draws a horizontal bar chart: category labels run down AxisY, values run along AxisX, and each
 * category band holds one bar per series. DrawChart removes old bar controls and reserves room for
 * a multi-series legend. It then lets MeasureChartArea size and arrange both axes, and draws
 * labels, value legend, grid lines and gradient bars with value texts. With AllowSelection on,
 * each bar gets a transparent child control that reports clicks and shows a selection frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Renvaren.UIElements;

namespace Renvaren.Controls.Charts
{
	public class BarChart : BaseChart
	{
		private float _BarPadding = 2f;
		private float _SeriesPadding = 4f;
		private bool _ShowValues = true;



		public BarChart()
		{
			this.AxisX = new Axis();
			this.AxisY = new Axis();
			this.Legend = new Legend();
		}


		public float BarPadding
		{
			get
			{
				return _BarPadding;
			}
			set
			{
				_BarPadding = value;
				SetDirty();
			}
		}


		public float SeriesPadding
		{
			get
			{
				return _SeriesPadding;
			}
			set
			{
				_SeriesPadding = value;
				SetDirty();
			}
		}


		public bool ShowValues
		{
			get
			{
				return _ShowValues;
			}
			set
			{
				_ShowValues = value;
				SetDirty();
			}
		}
		

		/// <summary>
		/// Shrinks paddings until bar padding plus one series padding per series fits: series
		/// padding goes to 1, then bar padding to 1, then series padding to 0. E.g. max 5, 3
		/// series, 2 and 4 give 14, while 2 + 3 = 5 fits.
		/// </summary>
		private void CalcPadding( float maxPadding, int nSeries, out float barPadding, out float seriesPadding )
		{
			barPadding = _BarPadding;
			seriesPadding = _SeriesPadding;

			if ( barPadding + nSeries * seriesPadding > maxPadding )
			{
				seriesPadding = 1;
				if ( barPadding + nSeries * seriesPadding > maxPadding )
				{
					barPadding = 1;
					if ( barPadding + nSeries * seriesPadding > maxPadding )
					{
						seriesPadding = 0;
					}
				}
			}
		}


		/// <summary>
		/// Y labels take width first, the value legend is measured on the narrowed area, and only
		/// then are both axes arranged; Y runs bottom to top.
		/// </summary>
		private Rectangle MeasureChartArea( Graphics gr, Rectangle chartRect )
		{
			Rectangle r = chartRect;

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			if ( axisY != null )
			{
				int width = (int)axisY.MeasureLabelsLegend( gr, ChartLabels, r.Width, r.Height );
				r.X += width;
				r.Width -= width;
			}

			if ( axisX != null )
			{
				r.Height -= (int)axisX.MeasureValueLegend( gr, r );
			}

			if ( axisY != null )
			{
				axisY.Arrange( r.Bottom, r.Top );
			}

			if ( axisX != null )
			{
				axisX.Arrange( r.Left, r.Right );
			}

			return r;
		}


		protected override void DrawChart( Graphics gr, Rectangle chartRect )
		{
			base.DrawChart( gr, chartRect );
			var oldBars = this.Controls.OfType<ChartBar>().ToArray();
			// Clear removes every child control, but only the ChartBar ones are disposed.
			this.Controls.Clear();
			foreach ( var oldBar in oldBars )
				oldBar.Dispose();

			int nSeries = this.DataSeriesCollection.Count;
			int nValues = this.SeriesLength;

			if ( nValues == 0 || nSeries == 0 )
				return;

			Axis axisX = AxisX;
			Axis axisY = AxisY;

			// A lone series lends its title to an untitled X axis; the legend is drawn only for
			// several series.
			if ( nSeries == 1 && this.Legend != null && this.Legend.Visible )
			{
				if ( string.IsNullOrEmpty( axisX.Title ) )
					axisX.Title = this.DataSeriesCollection[0].Title;
			}

			if ( nSeries > 1 )
			{
				var legendHeight = DrawLegend( gr, chartRect );
				chartRect.Y += (int)legendHeight;
				chartRect.Height -= (int)legendHeight;
			}

			Rectangle chartArea = MeasureChartArea( gr, chartRect );

			// Pixel x of value 0; bars grow right from here, or left when negative.
			double offset = axisX.ValueToPos(0);
			// Bands are whole pixels aligned to the bottom: height 103 with 5 values gives 20 px
			// bands starting 100 px above it.
			int barHeight = chartArea.Height / nValues;
			int firstBarY = chartArea.Bottom - nValues * barHeight;

			if ( chartArea.Width < 1 || barHeight - ( _BarPadding + nSeries * _SeriesPadding ) < 1 )
				return;

			Font valueFont = axisX.DataLabels._Font;
			// Bands taller than three value-text heights per series plus paddings are cut to that
			// and centred.
			float minHeight = gr.MeasureString( "88", valueFont ).Height * 3 * nSeries + _SeriesPadding * (nSeries - 1) + _BarPadding;
			if ( barHeight > minHeight )
			{
				barHeight = (int)minHeight;
				firstBarY = chartArea.Top + (chartArea.Height - nValues * barHeight) / 2;
			}
			CalcPadding( barHeight / 2, nSeries, out var barPadding, out var seriesPadding );

			// Labels shift half a band to sit mid-band, with the axis line drawn at value 0.
			if (axisY != null)
				axisY.DrawVerticalLabels( gr, ChartLabels, firstBarY, barHeight, (float)offset, chartRect.Left, barHeight / 2f );

			if (axisY != null)
			{
				axisX.DrawValueLegend( gr, RectangleF.FromLTRB( chartArea.Left, chartArea.Bottom, chartRect.Right, chartRect.Bottom ) );
				axisX.DrawGridLines( gr, RectangleF.FromLTRB( chartArea.Left, chartRect.Top, chartRect.Right, chartArea.Bottom ) );
			}

			// Pixels per value unit, or 1 when the range is empty.
			double valueMultiplier = ValuesDifference == 0 ? 1 : axisX.Size / ValuesDifference;

			int iValues = 0;
			double[][] seriesValues = new double[nSeries][];

			foreach ( DataSeries ds in this.DataSeriesCollection )
			{
				double[] series = ds.Values.ToArray();
				seriesValues[iValues++] = series;
			}
			using ( SolidBrush brush = new SolidBrush( axisX.DataLabels.TextColor ) )
			{
				int padding = axisX.DataLabels.Padding;
				int y = firstBarY;
				// Band 30, bar padding 2 and 2 series give 14 px slices; series padding 4 leaves
				// 10 px bars, starting 3 px into the band.
				float curBarHeight = (barHeight - barPadding) / nSeries;

				for ( int i = 0; i < nValues; ++i )
				{
					float rectY = y + (barPadding + seriesPadding) / 2;

					for ( int j = 0; j < nSeries; ++j )
					{
						// Shorter series read NaN and are skipped, yet rectY still advances so the
						// other series keep their slots.
						var val = i < seriesValues[j].Length ? seriesValues[j][i] : double.NaN;
						if ( !double.IsNaN( val ) )
						{
							DataSeries ds = this.DataSeriesCollection[j];
							if ( ds.Color.IsEmpty )
							{
								// The default colour is stored on the series, so later draws reuse
								// it.
								ds.Color = GetDefaultColor( j );
							}
							Rectangle r;
							double len = val * valueMultiplier;

							if ( len >= 0 )
							{
								// Positive bars start 1 px right of the zero line.
								r = Rectangle.FromLTRB( (int)offset + 1, (int)rectY, (int)offset + 1 + (int)len, (int)(rectY + curBarHeight - seriesPadding) );
							}
							else
							{
								r = Rectangle.FromLTRB( (int)offset + (int)len, (int)rectY, (int)offset, (int)(rectY + curBarHeight - seriesPadding) );
							}

							DrawBar( gr, r, ds.Color );

							// Text is drawn only when the font fits the slice. It goes right of
							// the bar, or inside its end if it would pass the area, but never left
							// of the area.
							if ( _ShowValues && valueFont.Height <= curBarHeight )
							{
								string txt = GetValueText(ds, val);
								float txtLen = gr.MeasureString( txt, valueFont ).Width;
								if ( txtLen <= chartArea.Width )
								{
									int offsetY = r.Top + (r.Height - valueFont.Height) / 2;
									float offsetX = r.Right + padding;
									if ( offsetX + txtLen > chartArea.Right )
									{
										offsetX = r.Right - txtLen - padding;
										if ( offsetX < chartArea.Left )
										{
											offsetX = chartArea.Left;
										}
									}
									gr.DrawString( txt, valueFont, brush, offsetX, offsetY );
								}
							}
							if ( AllowSelection )
							{
								var chartBar = new ChartBar();
								chartBar.ItemArgs = new ChartItemEventArgs( j, ds, i );
								chartBar.Bounds = r;
								this.Controls.Add( chartBar );
							}
						}
						rectY += curBarHeight;
					}
					y += barHeight;
				}
			}
		}


		private void DrawBar( Graphics gr, Rectangle rect, Color color )
		{
			if ( rect.Width > 0 && rect.Height > 0 )
			{
				Color gradientStart = color;
				// Halves each channel, e.g. (200, 100, 50) to (100, 50, 25); this colour also
				// outlines the bar.
				Color gradientEnd = Color.FromArgb( 255, ( (color.R >> 1) & 255 ), ( (color.G >> 1) & 255 ), ( (color.B >> 1) & 255 ) );

				using ( Brush br = new LinearGradientBrush( rect, gradientStart, gradientEnd, LinearGradientMode.Horizontal ) )
				{
					gr.FillRectangle( br, rect );
				}
				using ( Pen pen = new Pen( gradientEnd ) )
				{
					gr.DrawRectangle( pen, rect );
				}
			}
		}

		/// <summary>
		/// A press converts the point to chart coordinates and raises the chart's item click with
		/// this bar's series and value index.
		/// </summary>
		private class ChartBar : Control
		{
			public ChartBar()
			{
				SetStyle( ControlStyles.SupportsTransparentBackColor, true );
				SetStyle( ControlStyles.Selectable, true );
				BackColor = Color.Transparent;
			}

			public ChartItemEventArgs ItemArgs
			{
				get;
				set;
			}

			protected override void OnPaint( PaintEventArgs e )
			{
				if ( Focused )
				{
					BaseChart parent = Parent as BaseChart;
					using ( Pen selPen = new Pen( parent != null ? parent.SelectionColor : Color.Blue, 3 ) )
					{
						e.Graphics.DrawRectangle( selPen, this.ClientRectangle );
					}
				}
			}
			protected override void OnMouseDown( MouseEventArgs e )
			{
				BaseChart parent = Parent as BaseChart;
				if ( parent != null )
				{
					ChartItemEventArgs itemArg = ItemArgs;
					itemArg.MousePosition = parent.PointToClient( this.PointToScreen( new Point( e.X, e.Y ) ) );
					parent.OnItemClick( this, itemArg );
				}
				base.OnMouseDown( e );
			}
			protected override void OnLostFocus( EventArgs e )
			{
				base.OnLostFocus( e );
				// Repaints so the focus frame disappears.
				this.Invalidate();
			}
		}
	}
}
