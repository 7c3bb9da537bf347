/*
 * Builds GDI+ outlines of rectangles whose corners are rounded, either all four or only the bottom
 * two, for use as clipping regions or borders. Each corner arc sits in a bounding square of side 2
 * * radius set inside that corner, and straight lines join the arc ends. Inside one open figure
 * GraphicsPath links each new segment to the end of the last one, and CloseFigure joins the final
 * point back to the first.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valdano.WusbLite
{
    public static class GraphicsHelper
    {
        /// <summary>
        /// Clips to the same all-corners outline that GetGraphicsPath returns.
        /// </summary>
        public static Region GetRegion(int x, int y, int width, int height, int radius)
        {
            return new Region(GetGraphicsPath(x, y, width, height, radius));
        }

        /// <summary>
        ///  Returns the rectangular outline with rounded corners on non-top (bottom left/bottom right) corners.
        /// </summary>
        public static GraphicsPath GetNonTopRoundGraphicsPath(int x, int y, int width, int height, int radius)
        {
            // render the border around the shape.

            int right = x + width;
            int bottom = y + height;
            int rightMinusRadius = right - radius;
            int bottomMinusRadius = bottom - radius;
            int doublePlusRadius = radius * 2;
            // Left edge of the right corner arcs' bounding square; doubleBottomCorrection is the
            // top edge of the bottom arcs' square.
            int doubleRadiusCorrection = right - doublePlusRadius;
            int doubleBottomCorrection = bottom - doublePlusRadius;

            // Optimization for drawing borders.
            GraphicsPath pathBorder = new GraphicsPath();
            pathBorder.StartFigure();
            pathBorder.AddLine(x, y, width, y);
            pathBorder.AddLine(right, y, right, bottomMinusRadius);
            // only round the bottom right clock wise of the bottom.
            pathBorder.AddArc(doubleRadiusCorrection, doubleBottomCorrection, doublePlusRadius, doublePlusRadius, 0, 90);
            // Runs from where the bottom-right arc ends to where the bottom-left arc begins, both
            // radius in from the sides.
            pathBorder.AddLine(rightMinusRadius, bottom, x + radius, bottom);
            // round the bottom left clock wise of the bottom.
            pathBorder.AddArc(x, doubleBottomCorrection, doublePlusRadius, doublePlusRadius, 90, 90);
            // Ends at the top-left point without a corner arc, so that corner stays square.
            pathBorder.AddLine(x, bottomMinusRadius, x, y);
            pathBorder.CloseFigure();

            return pathBorder;
        }

        public static GraphicsPath GetGraphicsPath(int x, int y, int width, int height, int radius)
        {
            int right = x + width;
            int bottom = y + height;
            int rightMinusRadius = right - radius;
            int bottomMinusRadius = bottom - radius;
            int xPlusRadius = x + radius;
            int yPlusRadius = y + radius;
            int doublePlusRadius = radius * 2;
            int doubleRadiusCorrection = right - doublePlusRadius;
            // For x=0, y=0, width=100, height=40, radius=5: right=100, bottom=40, and the arc
            // squares are 10 wide at (0,0), (90,0), (90,30) and (0,30).
            int doubleBottomCorrection = bottom - doublePlusRadius;

            // Optimization for drawing borders.
            GraphicsPath pathBorder = new GraphicsPath();
            pathBorder.StartFigure();
            // GDI+ measures angles clockwise from the positive x axis with y pointing down, so 180
            // to 270 is the top-left corner, 270 the top-right, 0 the bottom-right and 90 the
            // bottom-left, and the outline is traced clockwise.
            pathBorder.AddArc(x, y, doublePlusRadius, doublePlusRadius, 180, 90);
            // With the example numbers the top edge runs from 5 to 95, between the two top arcs.
            pathBorder.AddLine(xPlusRadius, y, rightMinusRadius, y);
            pathBorder.AddArc(doubleRadiusCorrection, y, doublePlusRadius, doublePlusRadius, 270, 90);
            pathBorder.AddLine(right, yPlusRadius, right, bottomMinusRadius);
            pathBorder.AddArc(doubleRadiusCorrection, doubleBottomCorrection, doublePlusRadius, doublePlusRadius, 0, 90);
            pathBorder.AddLine(rightMinusRadius, bottom, xPlusRadius, bottom);
            pathBorder.AddArc(x, doubleBottomCorrection, doublePlusRadius, doublePlusRadius, 90, 90);
            pathBorder.AddLine(x, bottomMinusRadius, x, yPlusRadius);
            pathBorder.CloseFigure();

            return pathBorder;
        }
    }
}
