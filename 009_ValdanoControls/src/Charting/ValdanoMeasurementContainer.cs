/*
 * Holds one timestamped reading for a charting line. The time and value are fixed at construction,
 * while LinePoint is rewritten by ValdanoChartingLine whenever it rebuilds its path. Disposing
 * only drops the reference to the parent line, and the finalizer path does nothing.
 */
using System;
using System.Drawing;

namespace Valdano.Controls.Charting
{
	public class ValdanoMeasurementContainer : IDisposable
	{
		private DateTime _measurementTime;
		private float _measurementValue;
		private PointF _linePoint;
		private ValdanoChartingLine _parentLine;

		#region Accessors

		public DateTime MeasurementTime
		{
			get { return this._measurementTime; }
		}

		public float MeasurementValue
		{
			get { return this._measurementValue; }
		}

		/// <summary>
		/// Stays PointF.Empty until a path calculation places this entry.
		/// </summary>
		public PointF LinePoint
		{
			get { return this._linePoint; }
			set { this._linePoint = value; }
		}

		public ValdanoChartingLine ParentLine
		{
			get { return this._parentLine; }
		}

		#endregion //Accessors

		#region Construction and Destruction

		public ValdanoMeasurementContainer(ValdanoChartingLine parentLine, DateTime time, float value)
		{
			this._measurementTime = time;
			this._measurementValue = value;
			this._parentLine = parentLine;
		}

		#endregion //Construction and Destruction

		#region IDisposable Members

		~ValdanoMeasurementContainer()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				this._parentLine = null;
			}
		}

		#endregion
	}
}
