/*
 * Keeps the timed measurements of one chart series and turns them into GDI+ paths for drawing.
 * Producers call AddMeasurement, optionally between BeginUpdate and EndUpdate so that only one
 * MeasurementUpdateEvent fires. A consumer then rebuilds the outline and fill paths with
 * CalculateGraphicsPath (per-interval rise rates) or CalculateTrendedAveragePath (one flat line at
 * the windowed rate), and draws them with DrawChartLine and DrawFillPath. The measurement list,
 * the line path and the fill path are each guarded by locking on the object itself, and no method
 * holds two of these locks at once. Plotted Y values are scaled and negated, with 0 as the
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;

using Valdano.Utility.Log;

namespace Valdano.Controls.Charting
{
	public class ValdanoChartingLine : IDisposable
	{
		#region Events
		public event EventHandler MeasurementUpdateEvent;
		public event EventHandler ChartingLineNameUpdateEvent;
		public event EventHandler ChartingLineVisibleUpdateEvent;
		#endregion //Events

		private string _lineIdentifier = null;
		private Color _lineColor = Color.Black;
		/// <summary>
		/// Line colour at alpha 100, set in the constructor; the fill brush _transParentSb is built
		/// from it.
		/// </summary>
		private Color _transLineColor = Color.Black;
		private float _lineSize = 1.0f;
		private object _lineId;
		private bool _lineVisible = true;
		/// <summary>
		/// Largest absolute Y in the last built path, exposed through MaxLineHeight;
		/// CalculateGraphicsPath resets it to 0 before recomputing.
		/// </summary>
		private float _maxLineHeight = 0;
		/// <summary>
		/// True only after a fill path was built; CalculateGraphicsPath clears it and sets it again
		/// only when two or more points were produced.
		/// </summary>
		private bool _canFillLine;

		private GraphicsPath _linePath = new GraphicsPath();
		private GraphicsPath _lineFillPath = new GraphicsPath();
		private List<ValdanoMeasurementContainer> _measurements = new List<ValdanoMeasurementContainer>();
		private SolidBrush _transParentSb;
		private MenuItem _menuItem;

		/// <summary>
		/// Last Y from CalculateTrendedAveragePath; starting at float.MinValue makes the first call
		/// rebuild the paths, and GetClosestMeasurement uses it as the Y in average mode.
		/// </summary>
		private float _lastAverage = float.MinValue;
		/// <summary>
		/// Age limit for pruning in CalculateGraphicsPath; the default of -1 ms, like any
		/// non-positive span, turns pruning off.
		/// </summary>
		private TimeSpan _maxTimeStored = TimeSpan.FromMilliseconds(-1);
		/// <summary>
		/// Counts AddMeasurement calls made between BeginUpdate and EndUpdate; EndUpdate only tests
		/// it against zero.
		/// </summary>
		private int _updatesWhileUpdating;
		private bool _updating;

		#region Construction and Destruction

		public ValdanoChartingLine(
			object lineId,
			string lineIdentifer,
			Color lineColor,
			float lineSize,
			bool lineVisible,
			TimeSpan maxTimeStored)
		{
			_lineId = lineId;
			_lineIdentifier = lineIdentifer;
			_lineColor = lineColor;
			_lineSize = lineSize;
			_lineVisible = lineVisible;
			_maxTimeStored = maxTimeStored;
			_transLineColor = Color.FromArgb(100, lineColor.R, lineColor.G, lineColor.B);
			_transParentSb = new SolidBrush(_transLineColor);
		}

		#endregion //Construction and Destruction

		#region Accessors

		public object Tag
		{
			get { return _lineId; }
		}

		public float MaxLineHeight
		{
			get { return _maxLineHeight; }
		}

		public bool CanFillLine
		{
			get { return _canFillLine; }
		}

		public bool LinePathHasPoints
		{
			get
			{
				// Monitor.Enter with ref lockTaken lets the finally block release only a lock that
				// was actually taken; the same pattern guards each of the three shared objects
				// throughout.
				bool lockTaken = false;
				bool returnValue = false;
				try
				{
					Monitor.Enter(this._linePath, ref lockTaken);		//Save, no deadlock.  I think!
					returnValue = _linePath.PointCount > 0;
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(this._linePath);
				}
				return returnValue;
			}
		}

		public bool LineVisible
		{
			get { return _lineVisible; }
			set
			{
				// The event fires only on an actual change, so assigning the current value is
				// silent.
				if (_lineVisible != value)
				{
					this._lineVisible = value;
					if (ChartingLineVisibleUpdateEvent != null)
						ChartingLineVisibleUpdateEvent(this, EventArgs.Empty);
				}
			}
		}

		public string LineIdentifier
		{
			get { return _lineIdentifier; }
			set
			{
				// Only a real rename raises ChartingLineNameUpdateEvent; the comparison is ordinal
				// string equality.
				if (_lineIdentifier != value)
				{
					this._lineIdentifier = value;
					if (ChartingLineNameUpdateEvent != null)
						ChartingLineNameUpdateEvent(this, EventArgs.Empty);
				}
			}
		}

		public Color LineColor
		{
			get { return this._lineColor; }
		}

		public Color TransparentLineColor
		{
			get { return this._transLineColor; }
		}

		public float LineSize
		{
			get { return this._lineSize; }
		}

		public SolidBrush TransparentBrush
		{
			get { return this._transParentSb; }
		}

		public MenuItem LineMenuItem
		{
			get { return _menuItem; }
			set
			{
				_menuItem = value;
				// The menu item's Tag points back to this line, and its check mark copies the
				// visibility at assignment time.
				if (_menuItem != null)
				{
					_menuItem.Tag = this;
					_menuItem.Checked = this.LineVisible;
				}
			}
		}

		#endregion //Accessors

		#region Methods

		/// <summary>
		/// Builds a new container, not added to the list, for the point nearest column x. In
		/// average mode the point is (x, _lastAverage); otherwise the line path's points are
		/// scanned for the smallest horizontal distance, and the first of equally close points
		/// wins. With an empty path the point stays (0, 0). The container's value is that point's Y
		/// in chart units (scaled and negated) and its time is now; any exception is logged and
		/// null is returned.
		/// </summary>
		public ValdanoMeasurementContainer GetClosestMeasurement(int x, bool useAverage)
		{
			ValdanoMeasurementContainer returnContainer = null;
			float minDistance = float.MaxValue;
			PointF minPoint = PointF.Empty;

			try
			{
				 //Grab the last average point if necessary
				if (useAverage)
				{
					minPoint = new PointF(x, this._lastAverage);
				}
				else //Otherwise do nasty calcing
				{
					bool lockTaken = false;
					try
					{
						Monitor.Enter(this._linePath, ref lockTaken);		//Save, no deadlock with Lock Pair Only Once
						foreach(PointF p in this._linePath.PathPoints)
						{
							float distance = Math.Abs(p.X - x);
							if (distance < minDistance)
							{
								minDistance = distance;
								minPoint = p;
							}
						}
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(this._linePath);
					}
				}
				
				returnContainer = new ValdanoMeasurementContainer(this, DateTime.Now, minPoint.Y);
				returnContainer.LinePoint = minPoint;
			}
			catch (Exception ex) { Logging.Add(ex); }

			return returnContainer;
		}

		/// <summary>
		/// Replaces both paths with a flat line at the windowed rise rate from
		/// QueryMeasurementAverage, divided by scaleMeasurement and negated. Example: a rate of 10
		/// per second with scale 2 gives Y = -5, a line from (0,-5) to (maxWidth,-5), MaxLineHeight
		/// 5, and a fill rectangle between Y 0 and -5. When Y equals the previous result, nothing
		/// is rebuilt.
		/// </summary>
		public void CalculateTrendedAveragePath(int maxWidth, float widthperSecond, float scaleMeasurement, TimeSpan timeSpan)
		{
			float averageY = 0;

			try
			{
				averageY = QueryMeasurementAverage(timeSpan) / scaleMeasurement * -1;																				//Get Values

				if (averageY != _lastAverage)
				{
					this._lastAverage = averageY;
					this._maxLineHeight = Math.Abs(this._lastAverage);

					bool lockTaken = false;
					try
					{
						Monitor.Enter(this._linePath, ref lockTaken);														//No Deadlock
						this._linePath.Reset();
						_linePath.AddLine(new PointF(0, averageY), new PointF(maxWidth, averageY));		//Add A simple line
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(this._linePath);
					}

					lockTaken = false;
					try
					{
						Monitor.Enter(this._lineFillPath, ref lockTaken);													//No Deadlock
						this._lineFillPath.Reset();
						// The four sides trace a closed rectangle from the baseline up to the
						// average line.
						this._lineFillPath.AddLine(new PointF(0, 0), new PointF(0, averageY));
						this._lineFillPath.AddLine(new PointF(0, averageY), new PointF(maxWidth, averageY));
						this._lineFillPath.AddLine(new PointF(maxWidth, averageY), new PointF(maxWidth, 0));
						this._lineFillPath.AddLine(new PointF(maxWidth, 0), new PointF(0, 0));
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(this._lineFillPath);
					}
					this._canFillLine = true;
				}
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		/// <summary>
		/// Rebuilds the outline and fill paths from the measurement list. The newest entry goes at
		/// x = maxWidth and each older one sits widthperSecond pixels further left per second of
		/// age. Each plotted Y is the rate of change since the previously kept entry: the value
		/// difference over scaleMeasurement, divided by the seconds between the two, then negated,
		/// with falling stretches clamped to 0. Kept containers get their LinePoint updated as a
		/// side effect, and expired entries off the left edge are removed and disposed.
		/// </summary>
		public void CalculateGraphicsPath(int maxWidth, float widthperSecond, float scaleMeasurement)
		{
			ValdanoMeasurementContainer previous = null;
			ValdanoMeasurementContainer curent = null;
			float lastYPoint = 0;
			List<PointF> pointsProduced = new List<PointF>();
			DateTime latestTime = DateTime.MinValue;
			float lastXPoint = 0f;
			double diffPrevious = 0.0;
			double diffPreviousOrigin = 0.0;
			int slopeDepth = -1;
			float xPosition = 0.0f;

			try
			{
				bool lockTaken = false;
				try
				{
					Monitor.Enter(this._measurements, ref lockTaken);		//Save no deadlock

					this._maxLineHeight = 0;
					this._canFillLine = false;

					int measurementCount = this._measurements.Count;

					if(measurementCount > 0)
					{
						latestTime = this._measurements[measurementCount - 1].MeasurementTime;
						previous = this._measurements[0];
					}

					// Entries landing within half a pixel of the last kept x are skipped, as are
					// entries at the same time as the previous kept one. The first entry always
					// meets the second test, because previous starts as it, unless it is also the
					// last.
					float minimumIntraPointDistance = 0.5f;

					for (int index = 0; index < measurementCount; index++)
					{
						curent = this._measurements[index];
						diffPrevious = latestTime.Subtract(curent.MeasurementTime).TotalSeconds;
						diffPreviousOrigin = Math.Abs(previous.MeasurementTime.Subtract(curent.MeasurementTime).TotalSeconds);
						// Example: with maxWidth 600, 10 pixels per second and an entry 12.5 s
						// older than the newest, x = 600 - 125 = 475.
						xPosition = (float)(maxWidth - diffPrevious * widthperSecond);

						//Hack way to fix the End Of line not plotting the last point properly.
						if (index == measurementCount - 1)
						{
							// The newest entry is pinned to the right edge and bypasses the skip
							// test.
							xPosition = maxWidth;
						}
						else if (Math.Abs(xPosition - lastXPoint) <= minimumIntraPointDistance || diffPreviousOrigin <= 0.0)			//Don't calc times that are closer than 0.5 pixels
						{
							continue;
						}

						// Entries more than two seconds' width left of the origin are not plotted;
						// with pruning on, slopeDepth keeps the highest such index that is also
						// older than _maxTimeStored.
						if (xPosition < (-2 * widthperSecond))
						{
							if (_maxTimeStored.TotalMilliseconds > 0 && diffPrevious > this._maxTimeStored.TotalSeconds)
							{
								slopeDepth = index;
							}
						}
						else
						{
							// Example: previous value 100, current 130, three seconds apart, scale
							// 2: 30 / 2 = 15, 15 / 3 = 5, negated to -5. A falling value gives a
							// positive result, which is clamped to the baseline 0.
							lastYPoint = (curent.MeasurementValue - previous.MeasurementValue) / scaleMeasurement;
							lastYPoint = (float)(-lastYPoint / diffPreviousOrigin);
							if (lastYPoint > 0)
							{
								lastYPoint = 0;
							}

							this._maxLineHeight = Math.Max(Math.Abs(lastYPoint), this._maxLineHeight);
							curent.LinePoint = new PointF(xPosition, lastYPoint);

							// Before the first plotted point, the list entry just before it gets
							// the last kept x with the same Y and is prepended, giving a flat
							// lead-in from further left.
							if (pointsProduced.Count == 0 && index > 1)
							{
								this._measurements[index - 1].LinePoint = new PointF(lastXPoint, lastYPoint);
								pointsProduced.Add(this._measurements[index - 1].LinePoint);
							}
							pointsProduced.Add(curent.LinePoint);
						}
						// Skipped entries leave lastXPoint and previous unchanged, so the next
						// rate spans the whole gap.
						lastXPoint = xPosition;
						previous = curent;
					}
					
					// Removes every entry from index slopeDepth down to 0, that is, all entries up
					// to the newest expired one. Walking downward keeps the lower indices valid,
					// and nothing is removed while slopeDepth is -1.
					for ( ; slopeDepth >= 0; slopeDepth--)
					{
						ValdanoMeasurementContainer remover = this._measurements[slopeDepth];
						this._measurements.Remove(remover);
						remover.Dispose();
					}
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(this._measurements);
				}

				// The measurement lock is released before the path lock is taken, so the two are
				// never held together.
				lockTaken = false;
				try
				{
					Monitor.Enter(this._linePath, ref lockTaken);		//Save no deadlock
					this._linePath.Reset();
					// With no points the outline stays empty after Reset, which LinePathHasPoints
					// then reports.
					if (pointsProduced.Count > 0)
					{
						this._linePath.AddLines(pointsProduced.ToArray());
					}
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(this._linePath);
				}

				// A fill needs at least two points; otherwise the old fill path is left as it is
				// and _canFillLine stays false.
				if (pointsProduced.Count > 1)
				{
					PointF first = pointsProduced[0];
					PointF last = pointsProduced[pointsProduced.Count - 1];

					lockTaken = false;
					try
					{
						Monitor.Enter(this._lineFillPath, ref lockTaken);		//Save no deadlock
						this._lineFillPath.Reset();
						// Vertical edges drop each end to the baseline Y 0 and are skipped when
						// that end already sits on it; the final AddLine closes the shape along
						// the baseline.
						if (first.Y != 0)
						{
							this._lineFillPath.AddLine(new PointF(first.X, 0), first);
						}
						this._lineFillPath.AddLines(pointsProduced.ToArray());
						if (last.Y != 0)
						{
							this._lineFillPath.AddLine(new PointF(last.X, 0), last);
						}

						this._lineFillPath.AddLine(new PointF(last.X, 0), new PointF(first.X, 0));
						this._canFillLine = true;
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(this._lineFillPath);
					}
				}
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		/// <summary>
		/// Draws under the path lock so that a concurrent rebuild cannot reset the path mid-draw;
		/// exceptions are logged, not thrown.
		/// </summary>
		internal void DrawChartLine(Graphics g, Pen pen)
		{
			try
			{
				bool lockTaken = false;
				try
				{
					Monitor.Enter(this._linePath, ref lockTaken);
					g.DrawPath(pen, _linePath);
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(this._linePath);
				}
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		/// <summary>
		/// Fills under the fill-path lock with the alpha-100 brush; CanFillLine is not checked
		/// here.
		/// </summary>
		internal void DrawFillPath(Graphics g)
		{
			try
			{
				bool lockTaken = false;
				try
				{
					Monitor.Enter(this._lineFillPath, ref lockTaken);
					g.FillPath(_transParentSb, this._lineFillPath);
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(this._lineFillPath);
				}
			}
			catch (Exception ex) { Logging.Add(ex); }
		}

		/// <summary>
		/// Appends to the end of the list; other methods treat the first entry as oldest and the
		/// last as newest, so entries are expected in time order. Outside BeginUpdate/EndUpdate
		/// each add raises MeasurementUpdateEvent on the calling thread; inside, the add is only
		/// counted.
		/// </summary>
		public void AddMeasurement(ValdanoMeasurementContainer container)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this._measurements, ref lockTaken);		//Save No Deadlock
				this._measurements.Add(container);
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(this._measurements);
			}

			if (!this._updating)
			{
				if (MeasurementUpdateEvent != null)
					MeasurementUpdateEvent(this, EventArgs.Empty);
			}
			else
			{
				Interlocked.Increment(ref this._updatesWhileUpdating);
			}
		}

		/// <summary>
		/// Starts batching; calls do not nest, and a second BeginUpdate zeroes the pending count.
		/// </summary>
		public void BeginUpdate()
		{
			this._updatesWhileUpdating = 0;
			this._updating = true;
		}

		/// <summary>
		/// Ends batching and raises MeasurementUpdateEvent once if any measurement arrived
		/// meanwhile; without a prior BeginUpdate it does nothing.
		/// </summary>
		public void EndUpdate()
		{
			if (this._updating)
			{
				this._updating = false;
				if (this._updatesWhileUpdating > 0)
				{
					if (MeasurementUpdateEvent != null)
						MeasurementUpdateEvent(this, EventArgs.Empty);
				}
				this._updatesWhileUpdating = 0;
			}
		}

		/// <summary>
		/// Disposes and removes all containers; the paths keep their last shape until a Calculate
		/// method runs again.
		/// </summary>
		public void ClearChartMeasurements()
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this._measurements, ref lockTaken);		//Save No Deadlock
				foreach (ValdanoMeasurementContainer container in this._measurements)
				{
					container.Dispose();
				}
				this._measurements.Clear();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(this._measurements);
			}
		}

		/// <summary>
		/// Returns the newest value, or 0 for an empty list, which is indistinguishable from a real
		/// 0 reading.
		/// </summary>
		public float GetLastValue()
		{
			float returnValue = 0;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(this._measurements, ref lockTaken);		//Save No Deadlock
				if (_measurements.Count > 0)
					returnValue = this._measurements[this._measurements.Count - 1].MeasurementValue;
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(this._measurements);
			}
			return returnValue;
		}

		/// <summary>
		/// Reports the change in value and in time from the oldest to the newest entry; an empty or
		/// single-entry list gives 0 and TimeSpan.Zero.
		/// </summary>
		public void GetLineRange(out float lineValueRange, out TimeSpan lineRangeSpan)
		{
			float index0Value = 0;
			float lastValue = 0;

			DateTime index0Time = DateTime.MinValue;
			DateTime lastTime = DateTime.MinValue;

			bool lockTaken = false;
			try
			{
				Monitor.Enter(this._measurements, ref lockTaken);		//Save No Deadlock
				if (_measurements.Count > 0)
				{
					index0Value = this._measurements[0].MeasurementValue;
					lastValue = this._measurements[this._measurements.Count - 1].MeasurementValue;
					index0Time = this._measurements[0].MeasurementTime;
					lastTime = this._measurements[this._measurements.Count - 1].MeasurementTime;
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(this._measurements);
			}

			lineRangeSpan = lastTime.Subtract(index0Time);
			lineValueRange = lastValue - index0Value;
		}

		/// <summary>
		/// Returns the average rise per second over a window ending at the newest entry, with falls
		/// clamped to 0. Example: window 10 s, entries (t 0, 50), (5, 70), (12, 90), (20, 100).
		/// Walking back from t 20, t 12 is 8 s old and kept, while t 5 is 15 s old, so the walk
		/// stops with it as the start, giving (100 - 70) / 15 = 2.
		/// </summary>
		public float QueryMeasurementAverage(TimeSpan timeSpan)
		{
			float endValue = 0;
			float startValue = float.MaxValue;
			ValdanoMeasurementContainer container = null;
			float returnValue = 0;

			DateTime endTime = DateTime.MinValue;
			DateTime startTime = DateTime.MinValue;
			double timeDiff = 0.0;

			bool lockTaken = false;
			try
			{
				Monitor.Enter(this._measurements, ref lockTaken);		//Save No Deadlock
				// A span whose milliseconds part is -1, such as TimeSpan.FromMilliseconds(-1),
				// uses the first and last entries of the whole list instead.
				if (timeSpan.Milliseconds == -1)
				{
					if (_measurements.Count > 0)
					{
						startTime = this._measurements[0].MeasurementTime;
						startValue = this._measurements[0].MeasurementValue;

						endTime = this._measurements[this._measurements.Count - 1].MeasurementTime;
						endValue = this._measurements[this._measurements.Count - 1].MeasurementValue;
					}
				}
				else
				{
					for (int index = this._measurements.Count - 1; index >= 0; index--)
					{
						container = this._measurements[index];
						if (endTime == DateTime.MinValue)
						{
							endTime = container.MeasurementTime;
							endValue = container.MeasurementValue;
						}
						startTime = container.MeasurementTime;
						startValue = container.MeasurementValue;

						// The first entry past the window is still kept as the start, so the
						// measured span can exceed timeSpan.
						if (endTime.Subtract(startTime).TotalSeconds > timeSpan.TotalSeconds)
							break;
					}
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(this._measurements);
			}

			timeDiff = (float)endTime.Subtract(startTime).TotalSeconds;
			// Fewer than two distinct times leave timeDiff at 0 and the result at 0, which also
			// covers the empty list.
			if (timeDiff > 0)
			{
				returnValue = (float)((endValue - startValue) / timeDiff);
				if (returnValue < 0f)
					returnValue = 0.0f;
			}

			return returnValue;
		}

		#endregion //Methods

		#region IDisposable Members

		~ValdanoChartingLine()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the explicit Dispose path frees anything; the finalizer's false call releases
		/// nothing. Events are cleared, the menu item is untagged and disposed, the paths and brush
		/// are disposed, and every container is disposed under the list lock before the fields are
		/// nulled.
		/// </summary>
		private void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				this._lineIdentifier = null;
				this._lineId = null;

				MeasurementUpdateEvent = null;
				ChartingLineNameUpdateEvent = null;
				ChartingLineVisibleUpdateEvent = null;

				if (this._menuItem != null)
				{
					this._menuItem.Tag = null;
					this._menuItem.Dispose();
					this._menuItem = null;
				}

				if (this._linePath != null)
					this._linePath.Dispose();
				this._linePath = null;
				if (this._lineFillPath != null)
					this._lineFillPath.Dispose();
				this._lineFillPath = null;
				if (this._transParentSb != null)
					this._transParentSb.Dispose();
				this._transParentSb = null;
				if (this._measurements != null)
				{
					bool lockTaken = false;
					try
					{
						Monitor.Enter(this._measurements, ref lockTaken);		//Save No Deadlock
						foreach (ValdanoMeasurementContainer container in this._measurements)
						{
							container.Dispose();
						}
						this._measurements.Clear();
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(this._measurements);
					}
				}
				this._measurements = null;
			}
		}

		#endregion
	}
}
