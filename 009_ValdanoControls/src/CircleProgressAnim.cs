/*
 * Draws a small spinning busy indicator of nine round-capped spokes around the centre of a
 * rectangle. A WinForms timer ticks every 80 ms, advances the spoke offset modulo nine and raises
 * AnimUpdate. PaintThis then draws each colour slot at the angle shifted by that offset, so the
 * fully opaque spoke moves 40 degrees per tick. Enabled starts or stops the timer and, on start,
 * rebuilds the palette with a fading alpha trail. After Dispose, painting and ticking return at
 * once.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using Valdano.Utility.Log;

namespace Valdano.Controls
{
	public class CircleProgressAnim : IDisposable
	{
		private const double cNumberOfDegreesInCircle = 360;
		private const double cNumberOfDegreesInHalfCircle = 180;
		private const int cNumberOfSpoke = 9;
		private const int cInnerCircleRadius = 6;
		private const int cSpokeThickness = 4;
		private const int cOuterCircleRadius = 7;

		public event EventHandler AnimUpdate;

		/// <summary>
		/// Set only by an explicit Dispose; PaintThis and the tick handler check it before doing
		/// anything.
		/// </summary>
		private bool _alreadyDisposed = false;

		private System.Windows.Forms.Timer _animTimer;
		private int _progressValue;
		private Color _color = Color.LightGreen;
		private Color[] _colors;
		private double[] _angles;

		public CircleProgressAnim(Color color)
		{
			this._color = color;
			this._animTimer = new Timer();
			// 80 ms per step, so nine steps make a full turn in 720 ms.
			this._animTimer.Interval = 80;
			this._animTimer.Tick += new EventHandler(_animTimer_Tick);
			// Built while the timer is still stopped, so the first palette has every spoke in the
			// solid colour.
			GenerateColorsPallet();
			GetSpokesAngles();
		}

		#region IDisposable Members

		~CircleProgressAnim()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing)
		{
			if (this._alreadyDisposed)
				return;

			if (isDisposing)
			{
				// The flag is set only on the explicit path; a finalizer call leaves it false and
				// frees nothing.
				this._alreadyDisposed = true;
				if (_animTimer != null)
				{
					this._animTimer.Stop();
					this._animTimer.Dispose();
				}
				AnimUpdate = null;
				this._animTimer = null;
				this._colors = null;
				this._angles = null;
			}
		}

		#endregion

		public bool Enabled
		{
			get { return this._animTimer != null && this._animTimer.Enabled; }
			set
			{
				if (value)
				{
					if (this._animTimer != null)
						this._animTimer.Start();
					// Restarting resets the rotation and regenerates the palette after Start, so
					// the shaded trail is used; stopping keeps the current palette.
					this._progressValue = 0;
					this.GenerateColorsPallet();
				}
				else
				{
					if (this._animTimer != null)
						this._animTimer.Stop();
				}
			}
		}

		public void PaintThis(Graphics g, Rectangle bounds)
		{
			if (this._alreadyDisposed)
				return;
			try
			{
				// Uses integer halves of the width and height, with the centre raised one pixel.
				PointF objCenter = new PointF(bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2) - 1);

				g.SmoothingMode = SmoothingMode.HighQuality;

				int angleOffset = this._progressValue;
				for (int index = 0; index < cNumberOfSpoke; index++)
				{
					// Colour slot index is drawn at angle slot (progress + index) mod 9; for
					// example, progress 3 draws colour 0 at _angles[3], which is 160 degrees.
					angleOffset = angleOffset % cNumberOfSpoke;
					DrawLine(g, GetCoordinate(objCenter, cInnerCircleRadius, this._angles[angleOffset]), GetCoordinate(objCenter, cOuterCircleRadius, this._angles[angleOffset]), this._colors[index], cSpokeThickness);
					angleOffset++;
				}
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		/// <summary>
		/// Converts degrees to radians and returns the point at that radius; with radii 6 and 7
		/// each spoke is a one-pixel stroke that the 4-wide pen and round caps widen.
		/// </summary>
		private PointF GetCoordinate(PointF objCircleCenter, int intRadius, double _dblAngle)
		{
			double dblAngle = Math.PI * _dblAngle / cNumberOfDegreesInHalfCircle;
			return new PointF(objCircleCenter.X + intRadius * (float)Math.Cos(dblAngle), objCircleCenter.Y + intRadius * (float)Math.Sin(dblAngle));
		}

		private void GetSpokesAngles()
		{
			this._angles = GetSpokesAngles(cNumberOfSpoke);
		}

		/// <summary>
		/// Angles step by 360 / count, starting at one step rather than 0; for nine spokes they run
		/// 40, 80, ..., 360.
		/// </summary>
		private double[] GetSpokesAngles(int _intNumberSpoke)
		{
			//Array Initialization
			double[] dblAngles = new double[_intNumberSpoke];
			double dblNumberSpokeDegrees = cNumberOfDegreesInCircle / _intNumberSpoke;

			//Saving angles in the array
			for (int i = 0; i < _intNumberSpoke; i++)
				dblAngles[i] = i == 0 ? dblNumberSpokeDegrees : dblAngles[i - 1] + dblNumberSpokeDegrees;

			//Return results
			return dblAngles;
		}

		private void DrawLine(Graphics _objGraphics, PointF _objPointOne, PointF _objPointTwo, Color _objColor, int _intLineThickness)
		{
			//Using statement to ensure that unused resource are freed
			using (Pen objLinePen = new Pen(new SolidBrush(_objColor), _intLineThickness))
			{
				//Set pen style
				objLinePen.StartCap = LineCap.Round;
				objLinePen.EndCap = LineCap.Round;

				//Draw the line on a Graphics Object with the pen define upper
				_objGraphics.DrawLine(objLinePen, _objPointOne, _objPointTwo);
			}
		}

		/// <summary>
		/// Returns the same RGB channels with _intPercent as the alpha value.
		/// </summary>
		private Color Darken(Color _objColor, int _intPercent)
		{
			int _iRed = _objColor.R;
			int _iGreen = _objColor.G;
			int _iBlue = _objColor.B;

			return Color.FromArgb(_intPercent, Math.Min(_iRed, 255), Math.Min(_iGreen, 255), Math.Min(_iBlue, 255));
		}

		private void GenerateColorsPallet()
		{
			this._colors = GenerateColorsPallet(this._color, this._animTimer.Enabled, cNumberOfSpoke);
		}

		/// <summary>
		/// With shading on and _intNbSpoke equal to nine, only slot 0 keeps the full colour, and
		/// slots 1 to 8 get alpha 28, 56, and so on up to 224. With shading off, every slot uses
		/// the plain colour.
		/// </summary>
		private Color[] GenerateColorsPallet(Color _objColor, bool _blnShadeColor, int _intNbSpoke)
		{
			//Variables initialization
			Color[] objColors = new Color[cNumberOfSpoke];
			byte _bytColorStep = 28;

			//Shade color to ensure that there is a nice color effect around the clock
			byte bytColorStep = 0;
			for (int i = 0; i < cNumberOfSpoke; i++)
			{
				if (_blnShadeColor)
				{
					if ((i == 0) || (i < cNumberOfSpoke - _intNbSpoke))
					{
						//Use normal color
						objColors[i] = _objColor;
					}
					else
					{
						//Shade color
						bytColorStep += _bytColorStep;
						if (bytColorStep > 255) bytColorStep = 255;
						objColors[i] = this.Darken(_objColor, bytColorStep);
					}
				}
				else
				{
					//Use normal color
					objColors[i] = _objColor;
				}
			}

			//Return results
			return objColors;
		}

		/// <summary>
		/// Runs on the UI thread, as WinForms timers do; it wraps the offset modulo nine and
		/// notifies AnimUpdate subscribers.
		/// </summary>
		private void _animTimer_Tick(object sender, EventArgs e)
		{
			if (this._alreadyDisposed)
				return;
			this._progressValue++;
			this._progressValue %= cNumberOfSpoke;

			if (this.AnimUpdate != null)
				this.AnimUpdate(this, EventArgs.Empty);
		}
	}
}
