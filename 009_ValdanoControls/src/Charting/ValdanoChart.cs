using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Valdano.Utility.Log;

namespace Valdano.Controls.Charting
{
	/// <summary>
	/// Plots ValdanoChartingLine series as rates over the time measurements are kept for, the
	/// newest reading at the right edge. A key of the visible lines' names runs along the top, and
	/// the vertical scale follows the highest visible line. Lines are found by the tag they were
	/// added with, compared with Equals so that separately boxed enum values match.
	/// </summary>
	public class ValdanoChart : UserControl
	{
		/// <summary>
		/// Given to lines whose own colour is the background's, in order of addition.
		/// </summary>
		private static readonly Color[] LineColors = { Color.Lime, Color.Yellow, Color.Cyan, Color.Magenta, Color.Orange, Color.Red };

		private List<ValdanoChartingLine> _lines = new List<ValdanoChartingLine>();
		private Dictionary<ValdanoChartingLine, int> _lineScaleModifiers = new Dictionary<ValdanoChartingLine, int>();
		private int _nextLineColor;
		private int _scaleModifier = 1;
		private string _numericModifierName = string.Empty;
		private string _noKeyLinesText = string.Empty;
		private TimeSpan _maxTimeStored = TimeSpan.FromSeconds(60);
		private bool _useInstantAverage;

		#region Construction and Destruction

		public ValdanoChart()
		{
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
			BackColor = Color.Black;
			ForeColor = Color.Silver;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				DestroyChartLines();
			}
			base.Dispose(disposing);
		}

		#endregion //Construction and Destruction

		#region Accessors

		/// <summary>
		/// A copy of the lines in order of addition, safe to walk while lines come and go.
		/// </summary>
		public IEnumerable<ValdanoChartingLine> ChartedLines
		{
			get { return GetLines(); }
		}

		/// <summary>
		/// True plots each line's rate from reading to reading; false plots the line's average rate
		/// over the time shown as a level line.
		/// </summary>
		public bool UseInstantAverage
		{
			get { return _useInstantAverage; }
			set
			{
				_useInstantAverage = value;
				Invalidate();
			}
		}

		#endregion //Accessors

		#region Methods

		/// <summary>
		/// Adds a line for the tag. A scaleModifier above zero divides this line's readings by it;
		/// otherwise the chart's scale modifier does.
		/// </summary>
		public ValdanoChartingLine AddChartMeasurement(object tag, string name, float lineSize, bool visible, int scaleModifier, Color color)
		{
			ValdanoChartingLine line;
			lock (_lines)
			{
				if (color.ToArgb() == BackColor.ToArgb())
				{
					color = LineColors[_nextLineColor++ % LineColors.Length];
				}
				line = new ValdanoChartingLine(tag, name, color, lineSize, visible, _maxTimeStored);
				line.MeasurementUpdateEvent += new EventHandler(Line_UpdateEvent);
				line.ChartingLineNameUpdateEvent += new EventHandler(Line_UpdateEvent);
				line.ChartingLineVisibleUpdateEvent += new EventHandler(Line_UpdateEvent);
				_lines.Add(line);
				_lineScaleModifiers[line] = scaleModifier;
			}
			Invalidate();
			return line;
		}

		public void RemoveChartMeasurement(object tag)
		{
			ValdanoChartingLine line = FindLine(tag);
			if (line != null)
			{
				RemoveLine(line);
			}
		}

		/// <summary>
		/// Removes and disposes every line; the colours start over.
		/// </summary>
		public void DestroyChartLines()
		{
			foreach (ValdanoChartingLine line in GetLines())
			{
				RemoveLine(line);
			}
			_nextLineColor = 0;
		}

		/// <summary>
		/// Drops every line's readings and keeps the lines.
		/// </summary>
		public void ClearChartMeasurements()
		{
			foreach (ValdanoChartingLine line in GetLines())
			{
				line.ClearChartMeasurements();
			}
			Invalidate();
		}

		public void ChartMeasurementVisible(object tag, bool visible)
		{
			ValdanoChartingLine line = FindLine(tag);
			if (line != null)
			{
				line.LineVisible = visible;
			}
		}

		/// <summary>
		/// Adds a reading to the tag's line; readings must come in time order.
		/// </summary>
		public void MeasurementUpdate(object tag, DateTime time, float value)
		{
			ValdanoChartingLine line = FindLine(tag);
			if (line != null)
			{
				line.AddMeasurement(new ValdanoMeasurementContainer(line, time, value));
			}
		}

		/// <summary>
		/// The number readings are divided by, e.g. 125000 bytes for megabits; zero or less leaves
		/// them undivided.
		/// </summary>
		public void SetChartScaleModifier(int scaleModifier)
		{
			_scaleModifier = scaleModifier > 0 ? scaleModifier : 1;
			Invalidate();
		}

		/// <summary>
		/// The unit written beside the scale, e.g. "Mbps".
		/// </summary>
		public void SetNumericModifierName(string name)
		{
			_numericModifierName = name ?? string.Empty;
			Invalidate();
		}

		/// <summary>
		/// Shown in the key when no line is visible.
		/// </summary>
		public void SetNoKeyLinesText(string text)
		{
			_noKeyLinesText = text ?? string.Empty;
			Invalidate();
		}

		/// <summary>
		/// How long lines keep readings, which is also the time the chart spans. Lines added
		/// before the call keep the time they were made with.
		/// </summary>
		public void SetMaxTimeToStoreMeasurements(TimeSpan maxTime)
		{
			_maxTimeStored = maxTime;
			Invalidate();
		}

		private ValdanoChartingLine[] GetLines()
		{
			lock (_lines)
			{
				return _lines.ToArray();
			}
		}

		private void RemoveLine(ValdanoChartingLine line)
		{
			lock (_lines)
			{
				_lines.Remove(line);
				_lineScaleModifiers.Remove(line);
			}
			line.Dispose();
			Invalidate();
		}

		private ValdanoChartingLine FindLine(object tag)
		{
			lock (_lines)
			{
				foreach (ValdanoChartingLine line in _lines)
				{
					if (Equals(line.Tag, tag))
					{
						return line;
					}
				}
			}
			return null;
		}

		private void Line_UpdateEvent(object sender, EventArgs e)
		{
			Invalidate();
		}

		/// <summary>
		/// The smallest of 1, 2 or 5 times a power of ten that is not below value.
		/// </summary>
		private static float NiceCeiling(float value)
		{
			float power = (float)Math.Pow(10, Math.Floor(Math.Log10(value)));
			foreach (float step in new float[] { 1, 2, 5, 10 })
			{
				if (step * power >= value)
				{
					return step * power;
				}
			}
			return 10 * power;
		}

		/// <summary>
		/// Paths are built twice: in the lines' units to find the highest visible line, and then in
		/// pixels of a scale whose top is that height rounded up by NiceCeiling.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			try
			{
				Graphics g = e.Graphics;
				ValdanoChartingLine[] lines = GetLines();
				int keyHeight = Font.Height;
				Rectangle plot = new Rectangle(0, keyHeight, ClientSize.Width, ClientSize.Height - keyHeight);
				if (plot.Width <= 0 || plot.Height <= 0)
				{
					return;
				}
				float widthPerSecond = (float)(plot.Width / _maxTimeStored.TotalSeconds);

				float highest = 0;
				foreach (ValdanoChartingLine line in lines)
				{
					CalculatePath(line, plot.Width, widthPerSecond, 1f);
					if (line.LineVisible)
					{
						highest = Math.Max(highest, line.MaxLineHeight);
					}
				}
				float scaleTop = highest > 0 ? NiceCeiling(highest) : 1f;
				foreach (ValdanoChartingLine line in lines)
				{
					CalculatePath(line, plot.Width, widthPerSecond, scaleTop / plot.Height);
				}

				using (Pen gridPen = new Pen(Color.FromArgb(60, ForeColor)))
				using (SolidBrush textBrush = new SolidBrush(ForeColor))
				{
					for (int quarter = 1; quarter < 4; quarter++)
					{
						int y = plot.Top + plot.Height * quarter / 4;
						g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
					}
					g.DrawString(string.Format("{0} {1}", scaleTop, _numericModifierName), Font, textBrush, plot.Left, plot.Top);

					// The key: visible lines' names in their colours, or the no-lines text.
					float keyX = 0;
					foreach (ValdanoChartingLine line in lines)
					{
						if (line.LineVisible && !string.IsNullOrEmpty(line.LineIdentifier))
						{
							using (SolidBrush lineBrush = new SolidBrush(line.LineColor))
							{
								g.DrawString(line.LineIdentifier, Font, lineBrush, keyX, 0);
							}
							keyX += g.MeasureString(line.LineIdentifier, Font).Width;
						}
					}
					if (keyX == 0)
					{
						g.DrawString(_noKeyLinesText, Font, textBrush, 0, 0);
					}
				}

				// Fills go first so that no fill tints another line.
				GraphicsState state = g.Save();
				g.SetClip(plot);
				g.TranslateTransform(plot.Left, plot.Bottom);
				foreach (ValdanoChartingLine line in lines)
				{
					if (line.LineVisible && line.CanFillLine)
					{
						line.DrawFillPath(g);
					}
				}
				foreach (ValdanoChartingLine line in lines)
				{
					if (line.LineVisible)
					{
						using (Pen pen = new Pen(line.LineColor, line.LineSize))
						{
							line.DrawChartLine(g, pen);
						}
					}
				}
				g.Restore(state);
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		/// <summary>
		/// unitsPerPixel is the rate (after the scale modifier) that one unit of path height stands
		/// for; 1 builds the path in the rate's own units.
		/// </summary>
		private void CalculatePath(ValdanoChartingLine line, int width, float widthPerSecond, float unitsPerPixel)
		{
			int scaleModifier;
			lock (_lines)
			{
				_lineScaleModifiers.TryGetValue(line, out scaleModifier);
			}
			float scale = (scaleModifier > 0 ? scaleModifier : _scaleModifier) * unitsPerPixel;
			if (_useInstantAverage)
			{
				line.CalculateGraphicsPath(width, widthPerSecond, scale);
			}
			else
			{
				line.CalculateTrendedAveragePath(width, widthPerSecond, scale, _maxTimeStored);
			}
		}

		#endregion //Methods
	}
}
