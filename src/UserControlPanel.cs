/*
 * Paints a header panel itself in one of two ways, chosen by Mode. In the first, it draws a
 * top-to-bottom gradient from BackColor1 to BackColor2 with Title in bold Tahoma. In the second,
 * it draws a black board with Title on the first line and two departures (time, type, destination)
 * on the next two lines. The board is drawn once into bitmap, and later paints only copy that
 * image. It is redrawn only when bitmap is null or its size differs from the panel's, so new Title
 * or time, cate or dest values appear only after bitmap is cleared.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TrainTimeTable
{
    /// <summary>
    /// 上部パネル。Mode が true なら検索Box（グラデーションに Title）、false なら電光掲示板
    /// （Title と次の2本の時刻・種別・行先）を描画する。
    /// </summary>
    public class UserControlPanel : Panel
    {
        public Color BackColor1 { get; set; }
        public Color BackColor2 { get; set; }
        public bool Mode { get; set; }
        public ClassConfig Config { get; set; }

        //電光掲示板の描画済みイメージ（null にして Refresh すると描き直す）
        public Image bitmap { get; set; }

        public string time1 { get; set; }
        public string cate1 { get; set; }
        public string dest1 { get; set; }
        public string time2 { get; set; }
        public string cate2 { get; set; }
        public string dest2 { get; set; }

        public string Title { get; set; }

        public UserControlPanel()
        {
            Config = new ClassConfig();
            // The panel does all its painting in OnPaint with double buffering, and
            // OnPaintBackground is empty. Together these stop the window from erasing to its back
            // colour before each repaint.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Left empty because both modes cover the whole client area: the gradient fills
        /// ClientRectangle, and the bitmap always matches ClientSize.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Mode)
            {
                GradientFill.Fill(e.Graphics, ClientRectangle, BackColor1, BackColor2, GradientFill.FillDirection.TopToBottom);
                using (Font font = new Font("Tahoma", 10, FontStyle.Bold))
                {
                    e.Graphics.DrawString(Title, font, Brushes.Black, 4, 9);
                }
                return;
            }
            if (bitmap == null || bitmap.Size != ClientSize)
            {
                bitmap = DrawBoard();
            }
            e.Graphics.DrawImage(bitmap, 0, 0);
        }

        private Bitmap DrawBoard()
        {
            Bitmap board = new Bitmap(Width, Height);
            // The panel is split into three equal rows inside a 2-pixel margin. At a Height of 64,
            // row is 20, so the title starts at 2 and the departures start at 22 and 42.
            int row = (Height - 4) / 3;
            using (Graphics g = Graphics.FromImage(board))
            using (Font timeFont = new Font("Tahoma", 11, FontStyle.Bold))
            using (Font remarkFont = new Font(Config.RemarkFont ?? "Tahoma", 10, FontStyle.Regular))
            using (StringFormat oneLine = new StringFormat(StringFormatFlags.NoWrap))
            {
                g.Clear(Color.Black);
                g.DrawString(Title, remarkFont, Brushes.White, new RectangleF(2, 2, Width - 4, row), oneLine);
                DrawDeparture(g, 2 + row, row, time1, cate1, dest1, timeFont, remarkFont);
                DrawDeparture(g, 2 + row * 2, row, time2, cate2, dest2, timeFont, remarkFont);
            }
            return board;
        }

        private void DrawDeparture(Graphics g, int top, int height, string time, string cate, string dest, Font timeFont, Font remarkFont)
        {
            g.DrawString(time ?? "", timeFont, Brushes.Orange, new RectangleF(2, top, 56, height));
            g.DrawString(cate ?? "", remarkFont, Brushes.LimeGreen, new RectangleF(60, top, 60, height));
            g.DrawString(dest ?? "", remarkFont, Brushes.Orange, new RectangleF(122, top, Width - 124, height));
        }
    }
}
