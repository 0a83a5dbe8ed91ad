using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Renvaren.Controls.Charts
{
	/// <summary>
	/// The value or category labels along one axis. The axis measures them first (lines, rotation,
	/// restricted length) and then draws them; Reset starts a new measuring pass.
	/// </summary>
	public class AxisLabels
	{
		internal BaseChart _Chart;
		internal Font _Font = new Font( "Tahoma", 9 );
		internal bool _MayBeVisible = true;
		private bool _Visible = true;
		private bool _RotateLabels;
		private int _Padding = 4;
		private int _labelLines = 1;
		private int _maxLabelLen = int.MaxValue;
		private int _RestrictedLabelLen = int.MaxValue;
		private Color _TextColor = Color.Black;

		internal AxisLabels( BaseChart chart )
		{
			_Chart = chart;
		}

		internal void Dispose()
		{
			if ( _Font != null )
			{
				_Font.Dispose();
				_Font = null;
			}
		}

		/// <summary>
		/// False while the last measuring pass found no room for the labels.
		/// </summary>
		public bool Visible
		{
			get { return _Visible && _MayBeVisible; }
			set { _Visible = value; _Chart?.SetDirty(); }
		}

		public int Padding
		{
			get { return _Padding; }
			set { _Padding = value; _Chart?.SetDirty(); }
		}

		public Color TextColor
		{
			get { return _TextColor; }
			set { _TextColor = value; _Chart?.SetDirty(); }
		}

		public float TextSize
		{
			get { return _Font.Height; }
			set
			{
				_Font?.Dispose();
				_Font = new Font( "Tahoma", value );
				_Chart?.SetDirty();
			}
		}

		internal int LabelLines { get { return _labelLines; } set { _labelLines = value; } }

		/// <summary>
		/// The tighter of the two limits applies.
		/// </summary>
		internal int MaxLabelLen { get { return Math.Min( _maxLabelLen, _RestrictedLabelLen ); } set { _maxLabelLen = value; } }

		internal int RestrictedLabelLen
		{
			get { return _RestrictedLabelLen; }
			set { _RestrictedLabelLen = value; }
		}

		internal bool RotateLabels
		{
			get { return _RotateLabels; }
			set { _RotateLabels = value; }
		}

		internal void Reset()
		{
			_MayBeVisible = true;
			_RestrictedLabelLen = int.MaxValue;
			_RotateLabels = false;
			_labelLines = 1;
		}

		internal int GetMaxLength( string[] labels )
		{
			int maxLen = labels.Length == 0 ? 0 : labels.Max( s => s == null ? 0 : s.Length );
			return Math.Min( MaxLabelLen, maxLen );
		}

		/// <summary>
		/// Text longer than MaxLabelLen keeps its first MaxLabelLen characters plus "...".
		/// </summary>
		private string GetText( string text )
		{
			int len = MaxLabelLen;
			return string.IsNullOrEmpty( text ) ? string.Empty : text.Length > len ? text.Substring( 0, len ) + "..." : text;
		}

		internal float MeasureText( Graphics gr, string text )
		{
			return gr.MeasureString( GetText( text ), _Font ).Width;
		}

		internal float CalculateMaxWidth( Graphics gr, string[] labels )
		{
			float max = 0f;
			foreach ( var label in labels )
				max = Math.Max( max, gr.MeasureString( GetText( label ), _Font ).Width );
			return max;
		}

		/// <summary>
		/// Draws the labels centred on x positions starting at xStart, above the bottom edge. Stacked
		/// labels cycle through LabelLines rows; rotated ones are turned 45 degrees and end at their
		/// tick.
		/// </summary>
		internal void DrawHorizontalLabels( Graphics gr, string[] labels, float xStart, float xStep, float bottom )
		{
			float lineHeight = TextSize + _Padding;
			float height = _RotateLabels ? 0 : _labelLines * lineHeight - _Padding;
			float top = bottom - height;
			float x = xStart;
			int pos = 0;
			using ( var brush = new SolidBrush( _TextColor ) )
			{
				foreach ( var label in labels )
				{
					string text = GetText( label );
					SizeF size = gr.MeasureString( text, _Font );
					if ( !_RotateLabels )
					{
						gr.DrawString( text, _Font, brush, x - size.Width / 2, top + ( pos++ % Math.Max( 1, _labelLines ) ) * lineHeight );
					}
					else
					{
						GraphicsState state = gr.Save();
						gr.TranslateTransform( x, bottom - ( size.Width + size.Height ) / 1.4142135f + size.Height / 2 );
						gr.RotateTransform( -45f );
						gr.DrawString( text, _Font, brush, -size.Width, -size.Height / 2 );
						gr.Restore( state );
					}
					x += xStep;
				}
			}
		}

		/// <summary>
		/// Draws the labels centred on y positions starting at yStart; right-aligned labels end one
		/// padding left of x, others start at x.
		/// </summary>
		internal void DrawVerticalLabels( Graphics gr, string[] labels, float x, float yStart, float yStep, bool rightAlign )
		{
			float y = yStart;
			using ( var brush = new SolidBrush( _TextColor ) )
			{
				foreach ( var label in labels )
				{
					string text = GetText( label );
					SizeF size = gr.MeasureString( text, _Font );
					gr.DrawString( text, _Font, brush, rightAlign ? x - _Padding - size.Width : x, y - size.Height / 2 );
					y += yStep;
				}
			}
		}
	}
}
