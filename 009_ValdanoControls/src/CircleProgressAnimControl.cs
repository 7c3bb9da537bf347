/*
 * Draws a spinner of nine short, round-capped spokes set 40° apart around the centre of its
 * bounds, and animates it with a WinForms timer. Each 80 ms tick moves _progressValue through 0–8
 * and invalidates. OnPaint then hands the client area to PaintThis, which pairs palette entry i
 * with angle index (_progressValue + i) % 9, so the colours rotate over fixed angles. The palette
 * is faded only if it is built while the timer runs. After Dispose(true), painting and ticks
 * return at once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Valdano.Utility.Log;

namespace Valdano.Controls
{
	public class CircleProgressAnimControl : Control, IDisposable
	{
		public event EventHandler AnimUpdate;

		private const double cNumberOfDegreesInCircle = 360.0;
		private const double cNumberOfDegreesInHalfCircle = 180.0;
		private const int cNumberOfSpoke = 9;
		private const int cInnerCircleRadius = 6;
		private const int cSpokeThickness = 4;
		private const int cOuterCircleRadius = 7;

		private bool _alreadyDisposed = false;
		private Timer _animTimer = null;
		private int _progressValue = 0;
		private Color _color = Color.LightGreen;
		private Color[] _colors;
		private double[] _angles;

		public CircleProgressAnimControl() : base()
		{
			_animTimer = new Timer();
			_animTimer.Interval = 80;
			_animTimer.Tick += new EventHandler(_animTimer_Tick);

			// Built while the timer is still stopped, so every spoke starts with the plain colour
			// and no fade.
			GenerateColorsPallet();
			GetSpokesAngles();
		}

		~CircleProgressAnimControl()
		{
			this.Dispose(false);
		}

		public new void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected override void Dispose(bool isDisposing)
		{
			if (_alreadyDisposed) { return; }

			if (isDisposing)
			{
				// Only set on the disposing path, so a call from the finalizer leaves the object
				// unmarked and releases no managed resources.
				_alreadyDisposed = true;

				// Release managed resources.
				if (_animTimer != null)
				{
					_animTimer.Stop();
					_animTimer.Dispose();
				}
				AnimUpdate = null;
				_animTimer = null;
				_colors = null;
				_angles = null;
			}
			base.Dispose(isDisposing);
		}

		/// <summary>
		/// Hides Control.Enabled: it reads and drives the animation timer, not the control's input
		/// state. Turning it on restarts at spoke 0 and starts the timer before rebuilding the
		/// palette, because the fade is only generated while the timer is enabled. Turning it off
		/// stops the timer and keeps the current palette.
		/// </summary>
		public new bool Enabled
		{
			get { return _animTimer != null && _animTimer.Enabled; }
			set
			{
				if (value)
				{
					if (_animTimer != null) { _animTimer.Start(); }
					_progressValue = 0;
					GenerateColorsPallet();
				}
				else
				{
					if (_animTimer != null) { _animTimer.Stop(); }
				}
			}
		}

		#region "Methods"
		protected override void OnPaint(PaintEventArgs e)
		{
			PaintThis(e.Graphics, this.ClientRectangle);
			base.OnPaint(e);
		}

		public void PaintThis(Graphics g, Rectangle bounds)
		{
			if (_alreadyDisposed) { return; }

			try
			{
				PointF objCircleCenter = new PointF((bounds.X + (bounds.Width / 2)), (bounds.Y + (bounds.Height / 2) - 1));
				g.SmoothingMode = SmoothingMode.HighQuality;

				int intColorIndex = _progressValue;
				// Example with _progressValue 3: spoke 0 takes angle index 3 (160°) and the full
				// colour, spoke 1 takes index 4 (200°), and spoke 6 wraps to index 0 (40°).
				for (int i = 0; i < cNumberOfSpoke; i++)
				{
					// Reset index if it reached the maximum value
					intColorIndex = intColorIndex % cNumberOfSpoke;

					// Each spoke runs from radius 6 to radius 7 and is 4 px thick with round caps,
					// so it shows as a short rounded dash.
					DrawLine(g, GetCoordinate(objCircleCenter, cInnerCircleRadius, _angles[intColorIndex]), GetCoordinate(objCircleCenter, cOuterCircleRadius, _angles[intColorIndex]), _colors[i], cSpokeThickness);

					intColorIndex += 1;
				}
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		private PointF GetCoordinate(PointF objCircleCenter, int intRadius, double _dblAngle)
		{
			// Convert Degree to Radian
			double dblRadianAngle = Math.PI * _dblAngle / cNumberOfDegreesInHalfCircle;

			// GDI+ y grows downward, so 90° lands below the centre and rising angles turn
			// clockwise on screen.
			return new PointF(objCircleCenter.X + (intRadius * (float)(Math.Cos(dblRadianAngle))), objCircleCenter.Y + (intRadius * (float)(Math.Sin(dblRadianAngle))));
		}

		private void GetSpokesAngles()
		{
			_angles = GetSpokesAngles(cNumberOfSpoke);
		}

		/// <summary>
		/// Cumulative steps that start at one step, not at zero: for 9 spokes this yields 40, 80, …
		/// 360 degrees.
		/// </summary>
		private double[] GetSpokesAngles(int _intNumberSpoke)
		{
			double[] _arrAngle = new double[_intNumberSpoke];

			double dblAngle = cNumberOfDegreesInCircle / _intNumberSpoke;

			for (int i = 0; i < _intNumberSpoke; i++)
			{
				_arrAngle[i] = (i == 0 ? dblAngle : _arrAngle[i - 1] + dblAngle);
			}

			return _arrAngle;
		}

		private void DrawLine(Graphics _objGraphics, PointF _objPointOne, PointF _objPointTwo, Color _objColor, int _intLineThickness)
		{
			// Draw line to screen
			using (Pen objPen = new Pen(new SolidBrush(_objColor), _intLineThickness))
			{
				objPen.StartCap = LineCap.Round;
				objPen.EndCap = LineCap.Round;
				_objGraphics.DrawLine(objPen, _objPointOne, _objPointTwo);
			}
		}

		/// <summary>
		/// Keeps RGB unchanged and puts _intPercent into the alpha channel, so lower values give a
		/// more transparent spoke.
		/// </summary>
		private Color Darken(Color _objColor, int _intPercent)
		{
			int R = _objColor.R;
			int G = _objColor.G;
			int B = _objColor.B;

			return Color.FromArgb(_intPercent, Math.Min(R, 255), Math.Min(G, 255), Math.Min(B, 255));
		}

		private void GenerateColorsPallet()
		{
			_colors = GenerateColorsPallet(_color, _animTimer.Enabled, cNumberOfSpoke);
		}

		/// <summary>
		/// When shading with 9 spokes, the range check leaves only entry 0 at full colour. Entries
		/// 1–8 get alpha 28, 56, … 224 in steps of 255/9 = 28, so the faintest spoke sits just
		/// ahead of the solid one and the most opaque just behind it.
		/// </summary>
		private Color[] GenerateColorsPallet(Color _objColor, bool _blnShadeColor, int _intNbSpoke)
		{
			Color[] _objColors = new Color[cNumberOfSpoke];

			byte bytGap = (byte)(255 / 9);
			byte bytGradientValue = 0;

			for (int i = 0; i < cNumberOfSpoke; i++)
			{
				if (_blnShadeColor)
				{
					if (i == 0 || i < (cNumberOfSpoke - _intNbSpoke))
					{
						_objColors[i] = _objColor;
					}
					else
					{
						bytGradientValue += bytGap;
						if (bytGradientValue > (byte)255) { bytGradientValue = 255; }
						_objColors[i] = Darken(_objColor, bytGradientValue);
					}
				}
				else
				{
					_objColors[i] = _objColor;
				}
			}
			return _objColors;
		}
		#endregion

		#region "EventHandlers"
		private void _animTimer_Tick(object sender, EventArgs e)
		{
			if (_alreadyDisposed) { return; }

			// Cycles 0–8; each step moves the solid spoke on by one 40° position.
			_progressValue = ++_progressValue % cNumberOfSpoke;
			Invalidate();
		}
		#endregion
	}
}
