// Stand-in for the Compact Framework gradient helper: fills a rectangle with a linear gradient.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TrainTimeTable
{
    public static class GradientFill
    {
        public enum FillDirection
        {
            LeftToRight,
            TopToBottom
        }

        public static void Fill(Graphics gr, Rectangle rc, Color startColor, Color endColor, FillDirection fillDir)
        {
            LinearGradientMode mode = fillDir == FillDirection.TopToBottom ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal;
            using (LinearGradientBrush brush = new LinearGradientBrush(rc, startColor, endColor, mode))
            {
                gr.FillRectangle(brush, rc);
            }
        }
    }
}
