/*
 * Checks the chart control's bookkeeping and drawing. Readings are kept per line under an object
 * tag, an average rate and the colours are derived from them, and lines can be cleared, removed
 * and destroyed. Two further tests paint the chart with DrawToBitmap and look for each line's
 * colour four pixels from the right edge, to see its vertical scale and how much history it keeps.
 * Every reading is a whole number of seconds after one fixed start, so the expected rates come out
 * exact.
 */
using System;
using System.Drawing;
using System.Linq;
using Valdano.Controls.Charting;
using Xunit;

namespace Valdano.Tests.Controls
{
    public class ValdanoChartTests
    {
        /// <summary>
        /// One fixed base time keeps readings exactly whole seconds apart, so the derived rates are
        /// exact numbers.
        /// </summary>
        static readonly DateTime Start = new DateTime(2020, 1, 1);

        [Fact]
        public void KeepsEachLinesReadingsUnderItsTag()
        {
            using (ValdanoChart chart = new ValdanoChart())
            {
                // Tags are boxed enums, a new box at every call, as the statistics form passes them.
                ValdanoChartingLine bulkIn = chart.AddChartMeasurement(DayOfWeek.Monday, "Bulk in", 2.5f, true, -1, Color.Black);
                // totals is added with false where bulkIn has true, and is then made visible
                // explicitly before LineVisible is asserted.
                ValdanoChartingLine totals = chart.AddChartMeasurement(DayOfWeek.Sunday, "Totals", 2.5f, false, 0, Color.White);
                chart.MeasurementUpdate(DayOfWeek.Monday, Start, 100);
                chart.MeasurementUpdate(DayOfWeek.Monday, Start.AddSeconds(4), 900);
                chart.MeasurementUpdate(DayOfWeek.Sunday, Start, 5);
                chart.ChartMeasurementVisible(DayOfWeek.Sunday, true);

                // GetLastValue gives the latest reading itself, 900 for bulkIn, not an average.
                Assert.Equal(900, bulkIn.GetLastValue());
                Assert.Equal(5, totals.GetLastValue());
                // The statistics' rate: 800 more in 4 s, the oldest reading within the span included.
                Assert.Equal(200, bulkIn.QueryMeasurementAverage(TimeSpan.FromSeconds(10)));
                Assert.True(totals.LineVisible);
                // A line in the background's colour would not show, so it gets one of its own.
                Assert.NotEqual(chart.BackColor.ToArgb(), bulkIn.LineColor.ToArgb());
                // White is kept as requested, so only a colour that equals the background is
                // replaced.
                Assert.Equal(Color.White.ToArgb(), totals.LineColor.ToArgb());

                // Clearing drops the readings but keeps the lines, which then report 0. Removing
                // by tag and destroying all lines are separate steps, and each one shrinks
                // ChartedLines.
                chart.ClearChartMeasurements();
                Assert.Equal(0, bulkIn.GetLastValue());
                chart.RemoveChartMeasurement(DayOfWeek.Monday);
                Assert.Equal(new[] { totals }, chart.ChartedLines.ToArray());
                chart.DestroyChartLines();
                Assert.Empty(chart.ChartedLines);
            }
        }

        [Fact]
        public void ScalesTheHighestVisibleLineToItsFullHeight()
        {
            using (ValdanoChart chart = new ValdanoChart())
            {
                // The chart is given a fixed 200 by 120 area, so TopRow samples column 196 and
                // rows 0 to 119.
                chart.Size = new Size(200, 120);
                chart.SetChartScaleModifier(125000);
                chart.UseInstantAverage = true;
                chart.AddChartMeasurement(1, "", 2.5f, true, -1, Color.Red);
                chart.AddChartMeasurement(2, "", 2.5f, true, -1, Color.Blue);
                // Steady rates: 2 Mbps and 1 Mbps.
                for (int second = 0; second < 12; second++)
                {
                    chart.MeasurementUpdate(1, Start.AddSeconds(second), second * 250000f);
                    chart.MeasurementUpdate(2, Start.AddSeconds(second), second * 125000f);
                }

                int redTop = TopRow(chart, Color.Red);
                int blueTop = TopRow(chart, Color.Blue);
                // The highest line must reach near the top, row 1 to 40 of 120. The half-rate line
                // must sit within 2 pixels of midway between that top and row 120: a red top of 20
                // puts blue at about 70.
                Assert.InRange(redTop, 1, 40);
                Assert.InRange(blueTop, (redTop + 120) / 2 - 2, (redTop + 120) / 2 + 2);

                // Hiding the red line rescales the chart. Blue becomes the highest visible line
                // and takes red's former top row, and red is no longer painted anywhere in the
                // sampled column.
                chart.ChartMeasurementVisible(1, false);
                Assert.Equal(-1, TopRow(chart, Color.Red));
                Assert.Equal(redTop, TopRow(chart, Color.Blue));
            }
        }

        [Fact]
        public void DropsReadingsOlderThanTheTimeItKeeps()
        {
            using (ValdanoChart chart = new ValdanoChart())
            {
                chart.Size = new Size(200, 120);
                // Ten seconds of readings are kept while 31 readings, one second apart, are fed
                // in.
                chart.SetMaxTimeToStoreMeasurements(TimeSpan.FromSeconds(10));
                chart.UseInstantAverage = true;
                ValdanoChartingLine line = chart.AddChartMeasurement(1, "", 2.5f, true, -1, Color.Red);
                for (int second = 0; second <= 30; second++)
                {
                    chart.MeasurementUpdate(1, Start.AddSeconds(second), second);
                }

                // The chart is painted once before GetLineRange is read, and the row that TopRow
                // finds is not used.
                TopRow(chart, Color.Red);
                float range;
                TimeSpan span;
                line.GetLineRange(out range, out span);
                // The stored span must be at least the 10 s kept but no more than 13 s, so most of
                // the 30 s fed has been dropped.
                Assert.InRange(span.TotalSeconds, 10, 13);
            }
        }

        /// <summary>
        /// The first row, 4 pixels from the right edge, that the line in this colour paints; -1
        /// if none.
        /// </summary>
        static int TopRow(ValdanoChart chart, Color color)
        {
            using (Bitmap bitmap = new Bitmap(chart.Width, chart.Height))
            {
                chart.DrawToBitmap(bitmap, new Rectangle(Point.Empty, chart.Size));
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Colours are compared as ARGB because Color equality also compares names, so
                    // a named colour never equals a pixel read back with the same value.
                    if (bitmap.GetPixel(chart.Width - 4, y).ToArgb() == color.ToArgb())
                    {
                        return y;
                    }
                }
            }
            // -1 is also the result for a hidden line, which the scaling test relies on after
            // hiding red.
            return -1;
        }
    }
}
