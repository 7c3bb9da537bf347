/*
 * Builds rounded-rectangle outlines for drawing and window clipping. GetGraphicsPath traces a
 * rectangle with all four corners rounded, GetRegion wraps that path in a Region, and
 * GetNonTopRoundGraphicsPath rounds only the two bottom corners. Each arc sits in a bounding
 * square of side 2 * radius, so radius needs to be at most half the width and height for the
 * corners not to overlap.
 */
using System.Drawing;

namespace Valdano.WusbLite
{
    public static class GraphicsHelper
    {
        public static Region GetRegion(int x, int y, int width, int height, int radius)
        {
            return new Region(GetGraphicsPath(x, y, width, height, radius));
        }

        public static System.Drawing.Drawing2D.GraphicsPath GetNonTopRoundGraphicsPath(int x, int y, int width, int height, int radius)
        {
            
            // For x=0, y=0, width=100, height=40, radius=8: x_=100, y_=40, arcX0=92, arcY0=32,
            // arcX1=8, arcXHeight=16, arcOX=84, arcOY=24.
            int x_ = x + width;
            int y_ = y + height;
            int arcX0 = x_ - radius;
            int arcY0 = y_ - radius;
            int arcX1 = x + radius;
            int arcXHeight = radius * 2;
            int arcOX = x_ - arcXHeight;
            int arcOY = y_ - arcXHeight;

            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            gp.StartFigure();
 	        gp.AddLine(x, y, width, y);
            gp.AddLine(x_, y, x_, arcY0);
            gp.AddArc(arcOX, arcOY, arcXHeight, arcXHeight, 0, 90);
            gp.AddLine(arcX0, y_, arcX1, y_);
            // The bottom-left arc ends at the left edge, and the next line runs straight up to a
            // square top-left corner.
            gp.AddArc(x, arcOY, arcXHeight, arcXHeight, 90, 90);
            gp.AddLine(x, arcY0, x, y);
            gp.CloseFigure();
            return gp;
        }

        public static System.Drawing.Drawing2D.GraphicsPath GetGraphicsPath(int x, int y, int width, int height, int radius)
        {
            int x_ = x + width;
            int y_ = y + height;
            int arcX0 = x_ - radius;
            int arcY0 = y_ - radius;
            int arcX1 = x + radius;
            int arcY1 = y + radius;
            int arcXHeight = radius * 2;
            int arcOX = x_ - arcXHeight;
            int arcOY = y_ - arcXHeight;

            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            gp.StartFigure();
            // Corners run clockwise from top left with start angles 180, 270, 0 and 90, each
            // sweeping 90 degrees; the lines join one arc's end to the next arc's start.
            gp.AddArc(x, y, arcXHeight, arcXHeight, 180, 90);
            gp.AddLine(arcX1, y, arcX0, y);
            gp.AddArc(arcOX, y, arcXHeight, arcXHeight, 270, 90);
            gp.AddLine(x_, arcY1, x_, arcY0);
            gp.AddArc(arcOX, arcOY, arcXHeight, arcXHeight, 0, 90);
            gp.AddLine(arcX0, y_, arcX1, y_);
            gp.AddArc(x, arcOY, arcXHeight, arcXHeight, 90, 90);
            gp.AddLine(x, arcY0, x, arcY1);
            gp.CloseFigure();
            return gp;
        }
    }
}
