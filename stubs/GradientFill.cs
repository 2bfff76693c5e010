// Stand-in for the Compact Framework gradient helper: fills a rectangle with a linear gradient.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TrainTimeTable
{
    public static class GradientFill
    {
        public enum FillDirection
        {
            TopToBottom
        }

        public static void Fill(Graphics gr, Rectangle rc, Color startColor, Color endColor, FillDirection fillDir)
        {
            using (LinearGradientBrush brush = new LinearGradientBrush(rc, startColor, endColor, LinearGradientMode.Vertical))
            {
                gr.FillRectangle(brush, rc);
            }
        }
    }
}
