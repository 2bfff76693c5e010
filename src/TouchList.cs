/*
 * Draws a vertically scrolling list whose rows come from a DataView. Each row is rendered once
 * into its own cached bitmap, then copied to the screen at the current scroll offset. OnPaint
 * rebuilds the cache when the row count, width or refresh flag changes, keeps bitmaps only for a
 * window of rows around the visible ones, and draws a scrollbar thumb on the right. Draw chooses
 * each row's look from its FLAG column. The mouse handlers move the scroll position and selection,
 * and MouseUp may start Flick_Timer, whose ticks continue the motion with decaying speed until it
 * stops or meets an edge.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Reflection;

namespace TrainTimeTable
{
    /// <summary>
    /// Inherits Control directly and paints every pixel itself. Callers set ItemData, HashData and
    /// Config before the first paint, and the rows need string FLAG and NAME columns, plus VALUE
    /// for FLAG 5 rows.
    /// </summary>
    public class TouchList : Control
    {

        /// <summary>
        /// Smallest thumb body length in pixels. A shorter computed thumb is stretched to this, and
        /// the stretch is taken off the track so the thumb can still reach the bottom.
        /// </summary>
        private const int MinScrollBarHeight = 30;

        /// <summary>
        /// Thumb width and end-cap diameter in pixels. The strip that starts bar dragging is twice
        /// this plus 4 pixels wide, measured from the right edge.
        /// </summary>
        private const int const_barwidth = 8;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Drives inertia after a flick. MouseUp sets a 10 ms interval, and each Tick advances the
        /// scroll position.
        /// </summary>
        internal System.Windows.Forms.Timer Flick_Timer;

        /// <summary>
        /// Source rows, indexed by position in OnPaint, so cached bitmaps follow the view's order.
        /// A sort or filter change that keeps the same count only shows after RefreshTrue or
        /// ReLoad.
        /// </summary>
        private DataView _items;

        /// <summary>
        /// Maps one-character type codes from FLAG 5 tokens to type names, which Draw uses for text
        /// color and small remarks.
        /// </summary>
        private Hashtable _hashTable;

        /// <summary>
        /// Index of the selected row, or -1. MouseDown sets it from the pointer position without
        /// limiting it to the row count.
        /// </summary>
        private int _selectIndex;

        private int _height;

        /// <summary>
        /// Pixel offset of the list top above the control top. Drag and inertia keep it within 0 to
        /// RowsHeight minus Height.
        /// </summary>
        private int _scrollTop;

        private bool _dragBar;

        private bool _inertiaScroll;

        /// <summary>
        /// Pointer Y at the last accepted move; each move scrolls by the difference from it.
        /// </summary>
        private int mouse_y;

        private bool bln_MouseDown;

        /// <summary>
        /// Signed pixel step between the two older history samples, taken at release.
        /// </summary>
        private int Velo;

        /// <summary>
        /// Current inertia speed in pixels per tick, reduced by one fourteenth after each applied
        /// move.
        /// </summary>
        private double Axel;

        /// <summary>
        /// Fractional movement gathered across ticks until it reaches at least one whole pixel.
        /// </summary>
        private double Axel_Sum;

        /// <summary>
        /// Performance counter ticks per second; with count1 and count2 it measures how long the
        /// press lasted.
        /// </summary>
        private long freq;

        private long count1;

        private long count2;

        private long time_ms;

        /// <summary>
        /// Set once a move has changed the scroll position during the current press; release needs
        /// it to start inertia.
        /// </summary>
        private bool bln_Scrolling;

        /// <summary>
        /// Running Y position where the next cached row bitmap is drawn during a paint.
        /// </summary>
        private int ScreenMax;

        private int barwidth = const_barwidth;

        private int Diff;

        /// <summary>
        /// High-resolution counter from the CoreDll.dll platform library, returned through the ref
        /// argument.
        /// </summary>
        [DllImport("CoreDll.dll")]
        private static extern int QueryPerformanceCounter(ref long value);

        [DllImport("CoreDll.dll")]
        private static extern int QueryPerformanceFrequency(ref long value);

        private int _ListFontSize = 12;

        /// <summary>
        /// Cached rendering of each row, indexed like ItemData. Null entries are rows outside the
        /// kept window and are redrawn when they come back into it.
        /// </summary>
        private Bitmap[] bmp_Array;

        /// <summary>
        /// Graphics objects paired with bmp_Array entries, used to redraw a cached row in place
        /// when the selection changes.
        /// </summary>
        private Graphics[] grf_Array;

        /// <summary>
        /// Row count the cache was last built for; a different ItemData count triggers a rebuild.
        /// </summary>
        private int int_Count;

        private int int_Start;

        /// <summary>
        /// Rows that fit in the height, plus one for a partly shown row.
        /// </summary>
        private int int_Column;

        /// <summary>
        /// Half the fully fitting rows. The cache keeps this many rows above the first visible one.
        /// </summary>
        private int int_HalfColumn;

        private int Center;

        /// <summary>
        /// Managed heap size after the last forced collection. Together with DiffMemory it sets the
        /// threshold for the next GC.Collect.
        /// </summary>
        private Double TotalMemory;

        private bool Selected;

        SolidBrush brush = new SolidBrush(Color.Gray);

        ArrayList _selectIndexs = new ArrayList();

        int x;

        int y;

        int d;

        int d2;

        /// <summary>
        /// Heap growth measured while the initial row bitmaps were built during the last rebuild.
        /// </summary>
        Double DiffMemory;

        /// <summary>
        /// Width the cache was built at. Row bitmaps are full width, so a width change forces a
        /// rebuild.
        /// </summary>
        int ControlWidth;

        /// <summary>
        /// Total list height, row count times row height, recomputed on each rebuild. The initial
        /// 1000 applies only before the first rebuild.
        /// </summary>
        private int _rowsHeight = 1000;

        /// <summary>
        /// Row height in device pixels, already scaled by the DPI ratio.
        /// </summary>
        private int _rowHeight = 40;

        /// <summary>
        /// Last three scroll positions from accepted moves, newest first. MouseUp derives the flick
        /// speed from the two older ones.
        /// </summary>
        private int[] _y = new int[3];

        /// <summary>
        /// Inertia sign: 1 makes ScrollTop grow, -1 makes it shrink, and 0 leaves the timer's Tick
        /// doing nothing.
        /// </summary>
        private int Direction = 1;

        /// <summary>
        /// Vertical DPI. The constructor replaces this default with CheckResolution's value, and 96
        /// means a scale of 1.
        /// </summary>
        public int _Resolution = 96;

        private Bitmap bmp_;

        private Graphics grf_;

        private RectangleF rectF;

        private RectangleF rectF2;

        private RectangleF rectF3;

        private Size fsize;

        /// <summary>
        /// Small font for the one-character type remarks drawn under times.
        /// </summary>
        private Font fnt_From = new Font("Tahoma", 6, FontStyle.Regular);

        private Font fnt_Main = new Font("Tahoma", 12, FontStyle.Regular);

        /// <summary>
        /// Recreated at ListFontSize every time a FLAG 1 row is drawn.
        /// </summary>
        private Font fnt_ListMain = new Font("Tahoma", 12, FontStyle.Regular);

        private Font fnt_Bold = new Font("Tahoma", 12, FontStyle.Bold);

        private Pen pen_Line = new Pen(Color.Gray);



        private string[] sp_Time;


        private Int32 Count;

        /// <summary>
        /// Scratch arrays that hold the freshly sized arrays inside the two resize helpers.
        /// </summary>
        private Bitmap[] b_value;

        private Graphics[] g_value;

        private int minSize;

        /// <summary>
        /// Forces the next OnPaint to discard and rebuild every cached row.
        /// </summary>
        private bool flag_Refresh;

        /// <summary>
        /// Selection before the most recent change; paint redraws it unselected.
        /// </summary>
        private int PreSelectedIndex = -1;

        /// <summary>
        /// Selection the cached bitmaps currently show. OnPaint compares it with SelectedIndex so
        /// only the two affected rows are redrawn.
        /// </summary>
        private int PreSelect = -1;

        private int n;

        private Double StartMemory;

        /// <summary>
        /// First row of the kept cache window.
        /// </summary>
        private int int_OffStart;

        /// <summary>
        /// Settings object; Draw reads Remark to decide whether type letters appear under times.
        /// </summary>
        private ClassConfig cls = new ClassConfig();

        private string str_Name = "";

        private string remark1 = "";

        private string remark2 = "";

        private Color color_font = Color.Black;

        private string _NextTime = "";

        /// <summary>
        /// Disposes the component container only when called through Dispose, then lets Control
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (((disposing) && (components != null)))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }


        /// <summary>
        /// Halts inertia at once but keeps the scroll position and selection; nothing is repainted.
        /// </summary>
        public void StopScroll()
        {
            Flick_Timer.Enabled = false;
            bln_Scrolling = false;
            Velo = 0;
            Axel = 0;
            Axel_Sum = 0;
        }


        /// <summary>
        /// Marks the cache stale and schedules a paint, so every row is redrawn with current data,
        /// NextTime, ListFontSize and RowHeight.
        /// </summary>
        public void RefreshTrue()
        {
            flag_Refresh = true;
            Invalidate();
        }


        /// <summary>
        /// Returns to the top with no selection and no motion, and forces a full rebuild; use this
        /// after replacing ItemData. PreSelect is reset along with SelectedIndex so OnPaint does
        /// not redraw an old selection into the rebuilt rows.
        /// </summary>
        public void ReLoad()
        {
            flag_Refresh = true;
            Flick_Timer.Enabled = false;
            bln_Scrolling = false;
            Velo = 0;
            Axel = 0;
            Axel_Sum = 0;
            _scrollTop = 0;
            PreSelect = -1;
            SelectedIndex = -1;
            PreSelectedIndex = -1;
            _selectIndex = -1;
            Invalidate();
        }

        /// <summary>
        /// VALUE that marks a FLAG 5 row as highlighted. Rows already cached keep their old look
        /// until the next rebuild.
        /// </summary>
        public string NextTime
        {
            get { return _NextTime; }
            set { _NextTime = value; }
        }

        /// <summary>
        /// When false, a flick stops at release instead of starting Flick_Timer.
        /// </summary>
        public bool InertiaScroll
        {
            get { return _inertiaScroll; }
            set { _inertiaScroll = value; }
        }

        /// <summary>
        /// The setter takes a height at 96 DPI and stores it scaled, so 40 at 192 DPI becomes 80,
        /// and 0 or less means 40. The getter returns the scaled value, so reading and writing it
        /// back scales it again. Cached rows keep the old height until a rebuild.
        /// </summary>
        public int RowHeight
        {
            get { return _rowHeight; }
            set
            {
                if (value <= 0)
                {
                    value = 40;
                }

                _rowHeight = (int)(value * (_Resolution / 96.0));
            }
        }

        /// <summary>
        /// Value from the last cache rebuild, not computed live from ItemData.
        /// </summary>
        public int RowsHeight
        {
            get { return _rowsHeight; }
        }

        /// <summary>
        /// Not clamped here. A value outside 0 to RowsHeight minus Height is painted as given, and
        /// dragging accepts only moves that land inside that range.
        /// </summary>
        public int ScrollTop
        {
            get { return _scrollTop; }
            set { _scrollTop = value; }
        }

        public int Resolution
        {
            get { return _Resolution; }
        }

        /// <summary>
        /// Takes effect on the next paint, which redraws the old and new rows if they are cached;
        /// setting it does not call Invalidate.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectIndex; }
            set { _selectIndex = value; }
        }

        /// <summary>
        /// Must hold a string for every type character used in FLAG 5 tokens of length 3 or 4.
        /// </summary>
        public Hashtable HashData
        {
            get { return _hashTable; }
            set { _hashTable = value; }
        }

        public DataView ItemData
        {
            get { return _items; }
            set { _items = value; }
        }

        public ClassConfig Config
        {
            get { return cls; }
            set { cls = value; }
        }

        /// <summary>
        /// Point size used for FLAG 1 rows the next time they are drawn.
        /// </summary>
        public int ListFontSize
        {
            get { return _ListFontSize; }
            set { _ListFontSize = value; }
        }

        /// <summary>
        /// Reads the DPI first, so a RowHeight set afterwards scales correctly; the default
        /// 40-pixel row height itself is not scaled. TotalMemory gets an initial baseline for the
        /// collection threshold.
        /// </summary>
        public TouchList()
        {
            try
            {

                _items = new DataView();
                Flick_Timer = new System.Windows.Forms.Timer();
                _scrollTop = 0;
                _selectIndex = -1;
                _Resolution = CheckResolution();
                this.InitializeComponent();
                this.MouseDown += new System.Windows.Forms.MouseEventHandler(TouchList_MouseDown);
                this.MouseMove += new System.Windows.Forms.MouseEventHandler(TouchList_MouseMove);
                this.MouseUp += new System.Windows.Forms.MouseEventHandler(TouchList_MouseUp);
                Flick_Timer.Tick += new System.EventHandler(Flick_Timer_Tick);
                this.Resize += new System.EventHandler(TouchList_Resize);

                TotalMemory = GC.GetTotalMemory(false);

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// Any exception raised here, including one thrown from Draw, is appended to the error log
        /// instead of propagating.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {

            try
            {

                if (_items != null)
                {
                    if (_items.Count > 0)
                    {
                        // Rebuilds when the row count, width or refresh flag changes. Old bitmaps
                        // are disposed against the previous int_Count before int_Count is updated.
                        if (_items.Count != int_Count | ControlWidth != Width | flag_Refresh)
                        {
                            flag_Refresh = false;

                            for (int i = 0; i <= int_Count - 1; i++)
                            {
                                if (bmp_Array[i] != null)
                                {
                                    bmp_Array[i].Dispose();
                                    bmp_Array[i] = null;
                                    grf_Array[i].Dispose();
                                }
                            }

                            ControlWidth = Width;
                            int_Count = _items.Count;

                            if (bmp_Array == null)
                            {
                                bmp_Array = new Bitmap[0];
                            }
                            // Arrays get exactly int_Count entries, keeping existing references in
                            // the overlapping part.
                            ResizeBitmapArray(ref bmp_Array, (int_Count - 1));

                            if (grf_Array == null)
                            {
                                grf_Array = new Graphics[0];
                            }
                            ResizeGraphicsArray(ref grf_Array, (int_Count - 1));

                            _rowsHeight = int_Count * _rowHeight;
                            // Example: Height 320 and row height 40 give int_Column 9 and
                            // int_HalfColumn 4.
                            int_Column = (Height / _rowHeight) + 1;
                            int_HalfColumn = Height / _rowHeight / 2;

                            ScreenMax = 0;
                            n = 0;

                            StartMemory = GC.GetTotalMemory(false);

                            // Draws rows from the top straight to the screen until the height is
                            // filled, then int_HalfColumn more; with 320/40 that is rows 0 to 11.
                            // They are drawn at offset zero whatever ScrollTop is, and the
                            // scrolled blit below paints over them.
                            for (int i = 0; i <= int_Count - 1; i++)
                            {

                                if (bmp_Array[i] == null)
                                {
                                    bmp_Array[i] = new Bitmap(Width, _rowHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                                    grf_Array[i] = Graphics.FromImage(bmp_Array[i]);
                                }

                                if (i == _selectIndex)
                                {
                                    Selected = true;
                                }
                                else
                                {
                                    Selected = false;
                                }

                                Draw(_items[i], ref grf_Array[i], 0, 0, Selected, false, i % 2);
                                e.Graphics.DrawImage(bmp_Array[i], 0, ScreenMax);
                                ScreenMax += _rowHeight;

                                if (ScreenMax >= Height)
                                {
                                    if (n == int_HalfColumn)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        n += 1;
                                    }
                                }

                            }

                            // The growth these bitmaps caused becomes the allowance. Later paints
                            // collect only when the heap exceeds the post-collection size by more
                            // than this.
                            DiffMemory = GC.GetTotalMemory(false) - StartMemory;
                            GC.Collect();
                            TotalMemory = GC.GetTotalMemory(false);

                        }


                        // Diff is the part of the first visible row hidden above the top.
                        // ScrollTop 1015 with 40-pixel rows gives int_Start 25 and Diff 15.
                        Diff = ScrollTop % _rowHeight;
                        int_Start = _scrollTop / _rowHeight;
                        int_OffStart = 0;

                        // Keeps int_HalfColumn rows above the first visible one. With int_Start 25
                        // and a half of 4, the window starts at 21 and rows 0 to 20 are released.
                        if (int_Start - int_HalfColumn < 0)
                        {
                            int_OffStart = 0;
                        }
                        else
                        {
                            int_OffStart = int_Start - int_HalfColumn;

                            for (int i = 0; i <= int_OffStart - 1; i++)
                            {
                                if (bmp_Array[i] != null)
                                {
                                    bmp_Array[i].Dispose();
                                    bmp_Array[i] = null;
                                    grf_Array[i].Dispose();
                                }
                            }

                            if (TotalMemory + DiffMemory < GC.GetTotalMemory(false))
                            {
                                GC.Collect();
                                TotalMemory = GC.GetTotalMemory(false);
                            }

                        }


                        // Releases every row past the window end, int_OffStart plus 2 times
                        // int_Column; with 21 and 9, rows above 39 go.
                        for (int i = (int_OffStart + (int_Column * 2)) + 1; i <= int_Count - 1; i++)
                        {
                            if (bmp_Array[i] != null)
                            {
                                bmp_Array[i].Dispose();
                                bmp_Array[i] = null;
                                grf_Array[i].Dispose();
                            }

                            if (TotalMemory + DiffMemory < GC.GetTotalMemory(false))
                            {
                                GC.Collect();
                                TotalMemory = GC.GetTotalMemory(false);
                            }

                        }


                        // Renders any missing row inside the window, so rows are ready before they
                        // scroll into view.
                        for (int i = int_OffStart; i <= (int_OffStart + (int_Column * 2)); i++)
                        {
                            if (i <= int_Count - 1)
                            {
                                if (bmp_Array[i] == null)
                                {

                                    if (TotalMemory + DiffMemory < GC.GetTotalMemory(false))
                                    {
                                        GC.Collect();
                                        TotalMemory = GC.GetTotalMemory(false);
                                    }

                                    bmp_Array[i] = new Bitmap(Width, _rowHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                                    grf_Array[i] = Graphics.FromImage(bmp_Array[i]);
                                    if (i == _selectIndex)
                                    {
                                        Selected = true;
                                    }
                                    else
                                    {
                                        Selected = false;
                                    }

                                    Draw(_items[i], ref grf_Array[i], 0, 0, Selected, false, i % 2);
                                }
                            }
                        }

                        ScreenMax = 0;

                        // The selection changed since the cached bitmaps were drawn. Only the old
                        // and new rows are redrawn, and only if cached; uncached rows get the
                        // right state when created.
                        if (PreSelect != SelectedIndex)
                        {
                            PreSelectedIndex = PreSelect;
                            PreSelect = SelectedIndex;

                            // Bounds are checked against the array length because SelectedIndex
                            // can point past the last row.
                            if (PreSelectedIndex >= 0 & PreSelectedIndex <= (bmp_Array.Length - 1))
                            {
                                if (bmp_Array[PreSelectedIndex] != null)
                                {
                                    Draw(_items[PreSelectedIndex], ref grf_Array[PreSelectedIndex], 0, 0, false, false, PreSelectedIndex % 2);
                                }
                            }

                            if (SelectedIndex >= 0 & SelectedIndex <= (bmp_Array.Length - 1))
                            {
                                if (bmp_Array[SelectedIndex] != null)
                                {
                                    Draw(_items[SelectedIndex], ref grf_Array[SelectedIndex], 0, 0, true, false, SelectedIndex % 2);
                                }
                            }

                        }

                        // Blits the visible rows shifted up by Diff. int_Column plus 1 rows cover
                        // a partial row at both top and bottom.
                        for (int i = int_Start; i <= (int_Start + int_Column); i++)
                        {
                            if (i <= int_Count - 1 & i >= 0)
                            {
                                if (bmp_Array[i] != null)
                                {
                                    e.Graphics.DrawImage(bmp_Array[i], 0, ScreenMax - Diff);
                                }

                                ScreenMax += _rowHeight;

                            }
                        }

                        d2 = 0;

                        // Thumb body length is the track length times the visible fraction, minus
                        // the end caps. Example: Height 320 and RowsHeight 4000 give 318*320/4000
                        // = 25.44, rounded to 25, minus 8 = 17, which is raised to 30 with d2 =
                        // 13.
                        if (_rowsHeight > Height)
                        {
                            d = Convert.ToInt32((Convert.ToSingle(Height - 2) * Convert.ToSingle(Height)) / Convert.ToSingle(_rowsHeight)) - barwidth;
                            if (d < MinScrollBarHeight)
                            {
                                d2 = MinScrollBarHeight - d;
                                d = MinScrollBarHeight;
                            }
                        }
                        else
                        {
                            d = Height - barwidth;
                        }


                        if (_rowsHeight > 0)
                        {
                            // Thumb top follows ScrollTop over a track shortened by d2. At the
                            // maximum ScrollTop of 3680 in the example, 305*0.92 = 280.6 rounds to
                            // 281, plus 1 gives 282, and the lower cap ends at 282+30+8 = 320.
                            y = Convert.ToInt32(Convert.ToSingle(Height - d2 - 2) * (Convert.ToSingle(_scrollTop) / Convert.ToSingle(_rowsHeight))) + 1;
                        }

                        // Drawn as a rectangle between two round caps, and only when the list is
                        // taller than the control.
                        if (_rowsHeight > Height)
                        {
                            x = Width - barwidth - 4;
                            e.Graphics.FillEllipse(brush, x, y, barwidth, barwidth);
                            e.Graphics.FillEllipse(brush, x, y + d, barwidth, barwidth);
                            e.Graphics.FillRectangle(brush, x, y + (barwidth / 2), barwidth + 1, d);
                        }

                        // Paints the unused area under a short list white, since OnPaintBackground
                        // does not clear it.
                        if (_rowsHeight > 0 & _rowsHeight < Height)
                        {
                            bmp_ = new Bitmap(Width, Height - _rowsHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                            grf_ = Graphics.FromImage(bmp_);
                            grf_.Clear(Color.White);
                            grf_.Dispose();
                            e.Graphics.DrawImage(bmp_, 0, _rowsHeight);
                            bmp_.Dispose();

                        }

                        if (TotalMemory + DiffMemory < GC.GetTotalMemory(false))
                        {
                            GC.Collect();
                            TotalMemory = GC.GetTotalMemory(false);
                        }

                    }
                    else
                    {

                        // Empty list: the whole control is painted white.
                        bmp_ = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                        grf_ = Graphics.FromImage(bmp_);
                        grf_.Clear(Color.White);
                        grf_.Dispose();
                        e.Graphics.DrawImage(bmp_, 0, 0);
                        bmp_.Dispose();

                    }
                }
                else
                {
                    // No data view: the whole control is painted white.
                    bmp_ = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    grf_ = Graphics.FromImage(bmp_);
                    grf_.Clear(Color.White);
                    grf_.Dispose();
                    e.Graphics.DrawImage(bmp_, 0, 0);
                    bmp_.Dispose();

                }

            }
            catch (System.Exception ex)
            {
                // Appends one record per failure to Error_Log.txt beside the assembly, in
                // Shift_JIS. Commas and newlines in the message become full-width characters so
                // each record stays one comma-separated line.
                string dir = GetAssemblyDirectory();
                string data = DateTime.Now.ToString() + "," + "OnPaint" + "," + ex.Message.Replace(",", "，").Replace("\n", "　") + "\n";

                StreamWriter sw = new StreamWriter(dir + "\\" + "Error_Log.txt", true, System.Text.Encoding.GetEncoding("shift_jis"));
                using (sw)
                {
                    sw.Write(data);
                }
            }

        }


        /// <summary>
        /// Left empty so the control is not erased before painting; OnPaint covers the client area
        /// itself, blank space included.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }


        /// <summary>
        /// Renders one row into g at row height, styled by the row's FLAG string; selected only
        /// matters for FLAG 1 rows. A FLAG or NAME value that is not a string, such as DBNull,
        /// fails the cast and the exception reaches the caller.
        /// </summary>
        public void Draw(DataRowView _row_data, ref Graphics g, int x, int y, bool selected, bool selected2, int col)
        {

            fsize = g.MeasureString((string)_row_data.Row["FLAG"], fnt_Main).ToSize();
            _height = _rowHeight;

            try
            {

                if (Width > 0)
                {
                    Center = (_height - (fsize.Height * ((fsize.Width / Width) + 1))) / 2;
                }
                else
                {
                    Center = (_height - fsize.Height) / 2;
                }

                if (Center <= 0)
                {
                    Center = 1;
                }

                // FLAG 0, 2, 3 and 4 get a fixed top-to-bottom gradient with text at (5, 5). FLAG
                // 1 and unknown values get a flat fill with text indented 15 pixels. FLAG 5 is a
                // row of times.
                switch ((string)_row_data.Row["FLAG"])
                {
                    case "0": 																	//普通

                        GradientFill.Fill(g, new Rectangle(0, 0, Width, _height), Color.FromArgb(int.Parse("DD", System.Globalization.NumberStyles.HexNumber), int.Parse("DD", System.Globalization.NumberStyles.HexNumber), int.Parse("DD", System.Globalization.NumberStyles.HexNumber)), Color.FromArgb(int.Parse("AA", System.Globalization.NumberStyles.HexNumber), int.Parse("AA", System.Globalization.NumberStyles.HexNumber), int.Parse("AA", System.Globalization.NumberStyles.HexNumber)), GradientFill.FillDirection.TopToBottom);
                        rectF = new RectangleF(5, 5, Width - 5, _height - 5);
                        g.DrawString((string)_row_data["NAME"], fnt_Main, new SolidBrush(Color.Black), rectF);

                        break;

                    case "1": 																	//選択

                        if (selected)
                        {
                            g.FillRectangle(new SolidBrush(Color.FromArgb(255, 255, 153)), 0, y, Width, _height);
                        }
                        else
                        {
                            g.FillRectangle(new SolidBrush(Color.White), 0, y, Width, _height);
                        }

                        // Rebuilt each time so a ListFontSize change applies; the previous font is
                        // disposed first.
                        fnt_ListMain.Dispose();
                        fnt_ListMain = new Font("Tahoma", _ListFontSize, FontStyle.Regular);
                        rectF = new RectangleF(15, 5, Width - 15, _height - 5);
                        g.DrawString((string)_row_data["NAME"], fnt_ListMain, new SolidBrush(Color.Black), rectF);

                        break;

                    case "2": 																	//系統始発

                        GradientFill.Fill(g, new Rectangle(0, 0, Width, _height), Color.FromArgb(int.Parse("DD", System.Globalization.NumberStyles.HexNumber), int.Parse("DD", System.Globalization.NumberStyles.HexNumber), int.Parse("DD", System.Globalization.NumberStyles.HexNumber)), Color.FromArgb(int.Parse("AA", System.Globalization.NumberStyles.HexNumber), int.Parse("AA", System.Globalization.NumberStyles.HexNumber), int.Parse("AA", System.Globalization.NumberStyles.HexNumber)), GradientFill.FillDirection.TopToBottom);
                        rectF = new RectangleF(5, 5, Width - 5, _height - 5);
                        g.DrawString((string)_row_data["NAME"], fnt_Main, new SolidBrush(Color.Black), rectF);

                        break;

                    case "3": 																	//系統終車

                        GradientFill.Fill(g, new Rectangle(0, 0, Width, _height), Color.FromArgb(int.Parse("CC", System.Globalization.NumberStyles.HexNumber), int.Parse("FF", System.Globalization.NumberStyles.HexNumber), int.Parse("FF", System.Globalization.NumberStyles.HexNumber)), Color.FromArgb(int.Parse("66", System.Globalization.NumberStyles.HexNumber), int.Parse("99", System.Globalization.NumberStyles.HexNumber), int.Parse("FF", System.Globalization.NumberStyles.HexNumber)), GradientFill.FillDirection.TopToBottom);
                        rectF = new RectangleF(5, 5, Width - 5, _height - 5);
                        g.DrawString((string)_row_data["NAME"], fnt_Main, new SolidBrush(Color.Black), rectF);

                        break;

                    case "4": 																	//365日を超えた

                        GradientFill.Fill(g, new Rectangle(0, 0, Width, _height), Color.FromArgb(int.Parse("FF", System.Globalization.NumberStyles.HexNumber), int.Parse("CC", System.Globalization.NumberStyles.HexNumber), int.Parse("CC", System.Globalization.NumberStyles.HexNumber)), Color.FromArgb(int.Parse("FF", System.Globalization.NumberStyles.HexNumber), int.Parse("00", System.Globalization.NumberStyles.HexNumber), int.Parse("66", System.Globalization.NumberStyles.HexNumber)), GradientFill.FillDirection.TopToBottom);
                        rectF = new RectangleF(5, 5, Width - 5, _height - 5);
                        g.DrawString((string)_row_data["NAME"], fnt_Main, new SolidBrush(Color.Black), rectF);

                        break;

                    case "5": 																	//次に拾うのは


                        // Highlights the row whose VALUE equals NextTime.
                        if ((string)_row_data["VALUE"] == _NextTime)
                        {
                            g.FillRectangle(new SolidBrush(Color.FromArgb(255, 204, 255)), 0, y, Width, _height);
                        }
                        else
                        {
                            g.FillRectangle(new SolidBrush(Color.White), 0, y, Width, _height);
                        }

                        str_Name = (string)_row_data["NAME"];
                        // Each space-separated token is one time. Empty tokens from repeated
                        // spaces are skipped without taking a column.
                        sp_Time = str_Name.Split(' ');
                        Count = 0;

                        foreach (string str_Value in sp_Time)
                        {

                            color_font = Color.Black;

                            if (!string.IsNullOrEmpty(str_Value.Trim()))
                            {
                                // Count only advances for non-blank tokens, so the k-th token sits
                                // at k*24 pixels scaled by DPI; at 192 DPI the third is at x 144.
                                // Tokens of other lengths still take a column but draw nothing.
                                Count += 1;

                                rectF = new RectangleF((int)(Count * 24 * (_Resolution / 96.0)), 5, Width, _height - 5);
                                rectF2 = new RectangleF((int)(Count * 24 * (_Resolution / 96.0)), (int)(20 * (_Resolution / 96.0)), Width, _height - 5);
                                rectF3 = new RectangleF(((int)(Count * 24 * (_Resolution / 96.0))) + ((int)(8 * (_Resolution / 96.0))), (int)(20 * (_Resolution / 96.0)), Width, _height - 5);

                                // Four characters: a type key, a second key, then two characters
                                // of time. Both keys are looked up in HashData; a missing key
                                // gives null and the IndexOf call throws.
                                if (str_Value.Length == 4)  															//種別＋時刻＋分刻線
                                {
                                    remark1 = (string)_hashTable[Strings.Mid(str_Value, 1, 1)];
                                    remark2 = (string)_hashTable[Strings.Mid(str_Value, 2, 1)];

                                    // Tested in this order, so a type name containing several
                                    // markers takes the first matching color; with no match the
                                    // text stays black.
                                    if (remark1.IndexOf("特") >= 0)
                                    {
                                        color_font = Color.Red;                                     //特急、特快、特別快速
                                    }
                                    else if (remark1.IndexOf("準") >= 0)
                                    {
                                        color_font = Color.Green;                                   //準特急、準急
                                    }
                                    else if (remark1.IndexOf("急") >= 0 | remark1.IndexOf("快") >= 0)      //急行、快速
                                    {
                                        color_font = Color.Blue;
                                    }

                                    // Strings.Mid is 1-based, so characters 3 and 4 are the time
                                    // text.
                                    g.DrawString(Strings.Mid(str_Value, 3, 2), fnt_Main, new SolidBrush(color_font), rectF);

                                    // With Config.Remark, the first letter of each type name is
                                    // drawn small under the time, the second one 8 scaled pixels
                                    // to the right.
                                    if (cls.Remark)
                                    {
                                        g.DrawString(Strings.Mid(remark1, 1, 1), fnt_From, new SolidBrush(color_font), rectF2);
                                        g.DrawString(Strings.Mid(remark2, 1, 1), fnt_From, new SolidBrush(color_font), rectF3);
                                    }

                                }
                                else if (str_Value.Length == 3)     																//種別＋時刻
                                {
                                    // Three characters: one type key, then two characters of time
                                    // at positions 2 and 3.
                                    remark1 = (string)_hashTable[Strings.Mid(str_Value, 1, 1)];

                                    if (remark1.IndexOf("特") >= 0)
                                    {
                                        color_font = Color.Red;												//特急、特快、特別快速
                                    }
                                    else if (remark1.IndexOf("準") >= 0)
                                    {
                                        color_font = Color.Green;											//準特急、準急
                                    }
                                    else if (remark1.IndexOf("急") >= 0 | remark1.IndexOf("快") >= 0)  //急行、快速
                                    {
                                        color_font = Color.Blue;
                                    }

                                    g.DrawString(Strings.Mid(str_Value, 2, 2), fnt_Main, new SolidBrush(color_font), rectF);

                                    if (cls.Remark)
                                    {
                                        g.DrawString(Strings.Mid(remark1, 1, 1), fnt_From, new SolidBrush(color_font), rectF2);
                                    }

                                }
                                else if (str_Value.Length == 2)                                                         //時刻
                                {
                                    // A plain two-character time is drawn in black with no lookup.
                                    g.DrawString(str_Value, fnt_Main, new SolidBrush(Color.Black), rectF);
                                }

                            }

                        }


                        break;

                    default:

                        g.FillRectangle(new SolidBrush(Color.White), 0, y, Width, _height);
                        rectF = new RectangleF(15, 5, Width - 15, _height - 5);
                        g.DrawString((string)_row_data["NAME"], fnt_Main, new SolidBrush(Color.Black), rectF);

                        break;

                }

                // Separator along the bottom pixel row of every row bitmap.
                g.DrawLine(pen_Line, 0, _height - 1, Width, _height - 1);

            }
            catch (System.Exception ex)
            {

                throw ex;

            }

        }

        /// <summary>
        /// Stops any inertia, clears the flick history and starts timing the press. The row under
        /// the pointer becomes selected: ScrollTop 1000, Y 65 and 40-pixel rows give row 26, with
        /// no check against the row count.
        /// </summary>
        private void TouchList_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {

                Flick_Timer.Enabled = false;
                bln_Scrolling = false;
                Velo = 0;
                Axel = 0;
                Axel_Sum = 0;
                _y[2] = 0;
                _y[1] = 0;
                _y[0] = 0;
                Direction = 0;
                time_ms = 0;
                bln_MouseDown = true;
                mouse_y = e.Y;

                QueryPerformanceFrequency(ref freq);
                QueryPerformanceCounter(ref count1);

                PreSelectedIndex = SelectedIndex;
                _selectIndex = (_scrollTop + e.Y) / _rowHeight;

                // A press in the right strip jumps the list. The position is proportional to Y
                // over Height minus 12, so RowsHeight 4000, Height 320 and Y 154 give 2000, which
                // is then clamped to 0 through RowsHeight minus Height.
                if (e.X >= Width - 4 - barwidth * 2)
                {
                    _dragBar = true;

                    if (_rowsHeight > Height)
                    {
                        _scrollTop = (int)(_rowsHeight * ((double)e.Y / (Height - 12)));
                        if (_scrollTop > (_rowsHeight - Height) & _rowsHeight > Height)
                        {
                            _scrollTop = _rowsHeight - Height;
                        }

                        if (_scrollTop < 0)
                        {
                            _scrollTop = 0;
                        }
                    }

                }
                else
                {
                    _dragBar = false;
                }

                // Repaints so the new selection and any jump show at once.
                Invalidate();

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// Only acts while pressed, and only if the drag delta keeps ScrollTop in range; this test
        /// also applies while dragging the bar. A move that would overshoot is dropped whole,
        /// mouse_y stays, and the next move measures from the last accepted point.
        /// </summary>
        private void TouchList_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if ((bln_MouseDown) & ((_scrollTop + (mouse_y - e.Y)) >= 0) & ((_scrollTop + (mouse_y - e.Y)) <= (_rowsHeight - Height)))
                {
                    if (_dragBar)
                    {
                        if (_rowsHeight > Height)
                        {
                            _scrollTop = (int)(_rowsHeight * ((double)e.Y / (Height - 12)));
                            if (_scrollTop > (_rowsHeight - Height) & _rowsHeight > Height)
                            {
                                _scrollTop = _rowsHeight - Height;
                            }

                            if (_scrollTop < 0)
                            {
                                _scrollTop = 0;
                            }
                        }

                    }
                    else
                    {
                        // A pointer moving up, to a smaller Y, scrolls forward by the same number
                        // of pixels.
                        _scrollTop = _scrollTop + (mouse_y - e.Y);
                    }

                    // Shifts the history so _y[2] holds the oldest of the last three positions.
                    _y[2] = _y[1];
                    _y[1] = _y[0];
                    _y[0] = _scrollTop;
                    mouse_y = e.Y;
                    Invalidate();
                    bln_Scrolling = true;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// Inertia starts only if the press lasted more than 50 ms, the list moved, and at least
        /// three moves were recorded with the oldest at a positive position.
        /// </summary>
        private void TouchList_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {

                _dragBar = false;
                QueryPerformanceCounter(ref count2);

                if (count1 > 0 & count2 > 0 & freq > 0)
                {
                    // Counter difference converted to milliseconds, or 0 if any counter value is
                    // missing.
                    time_ms = ((count2 - count1) * 1000) / freq;
                }
                else
                {
                    time_ms = 0;
                }

                if (time_ms > 50 & bln_Scrolling & _y[2] > 0)
                {
                    // Speed is the older of the last two steps. With _y[2] 500 and _y[1] 480, Velo
                    // is 20, so ScrollTop was falling and Direction becomes -1 with Axel 20.
                    Velo = _y[2] - _y[1];

                    if (Velo > 0)
                    {
                        Direction = -1;
                        Axel = Math.Abs(Velo);
                    }
                    else if (Velo < 0)
                    {
                        Direction = 1;
                        Axel = Math.Abs(Velo);
                    }
                    else if (Velo == 0)
                    {
                        // Zero step: Direction stays 0 from MouseDown, so a started timer does
                        // nothing.
                        Flick_Timer.Enabled = false;
                        Axel = 0;
                    }

                    if (_inertiaScroll == true)
                    {
                        Flick_Timer.Interval = 10;
                        Flick_Timer.Enabled = true;
                    }
                }

                bln_MouseDown = false;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// Does nothing while pressed or without a direction. Motion runs only while ScrollTop is
        /// strictly between 0 and the maximum, so it stops at an edge, and a flick released exactly
        /// at an edge never moves.
        /// </summary>
        private void Flick_Timer_Tick(object sender, EventArgs e)
        {
            try
            {

                if (bln_MouseDown == false & Direction != 0)
                {
                    if (_scrollTop > 0 & _scrollTop < _rowsHeight - Height)
                    {
                        if (Axel < 0.05)
                        {
                            Flick_Timer.Enabled = false;
                            bln_Scrolling = false;
                            Velo = 0;
                            Axel = 0;
                            Axel_Sum = 0;

                            if (_scrollTop < 0)
                            {
                                _scrollTop = 0;
                            }
                            Invalidate();
                            return;
                        }

                        if (Flick_Timer.Enabled == true)
                        {
                            // Sub-pixel speeds accumulate over ticks: at Axel 0.5 the list moves 1
                            // pixel every second tick.
                            Axel_Sum = Axel_Sum + Axel;
                        }

                        if (Axel_Sum >= 1)
                        {
                            if (Flick_Timer.Enabled == true)
                            {
                                _scrollTop = _scrollTop + (int)(Axel_Sum * Direction);
                            }
                            // Decay applies per applied move, not per tick: Axel 14 becomes 13,
                            // then about 12.07.
                            Axel = Axel - (Axel / 14);
                            Axel_Sum = 0;

                            if (_scrollTop < 0)
                            {
                                _scrollTop = 0;
                            }

                            if (_scrollTop > _rowsHeight - Height)
                            {
                                _scrollTop = _rowsHeight - Height;
                            }

                            Invalidate();
                        }
                    }
                    else
                    {
                        Flick_Timer.Enabled = false;
                        bln_Scrolling = false;
                        Velo = 0;
                        Axel = 0;
                        Axel_Sum = 0;

                        if (_scrollTop < 0)
                        {
                            _scrollTop = 0;
                        }

                        Invalidate();
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Accepts exactly six hex digits without a leading #, so FF8000 gives 255, 128, 0. Null,
        /// empty or other lengths return Default_Color, while non-hex characters make int.Parse
        /// throw.
        /// </summary>
        public static Color Get_Color(string RRGGBB, Color Default_Color)
        {
            Color clr;

            string str_red = "";
            string str_green = "";
            string str_blue = "";
            clr = Default_Color;

            try
            {
                if (!string.IsNullOrEmpty(RRGGBB) && RRGGBB.Length == 6)
                {
                    str_red = Strings.Mid(RRGGBB, 1, 2);
                    str_green = Strings.Mid(RRGGBB, 3, 2);
                    str_blue = Strings.Mid(RRGGBB, 5, 2);
                    clr = Color.FromArgb(int.Parse(str_red, System.Globalization.NumberStyles.HexNumber), int.Parse(str_green, System.Globalization.NumberStyles.HexNumber), int.Parse(str_blue, System.Globalization.NumberStyles.HexNumber));
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return clr;
        }


        /// <summary>
        /// This accepts ASCII digits 0-9, or a 0x-prefixed hex number such as Check_Color builds,
        /// and needs at least one digit.
        /// </summary>
        public static bool IsNumeric(string stTarget)
        {
            bool ret;

            ret = false;
            if (System.Text.RegularExpressions.Regex.IsMatch(stTarget, @"^([0-9]+|0x[0-9A-Fa-f]+)$"))
            {
                ret = true;
            }

            return ret;
        }


        /// <summary>
        /// Removes every # and then requires six characters. Each pair gets a 0x prefix so
        /// IsNumeric's hex form checks it: #1A2b3C gives true, 12345G gives false. A null argument
        /// throws.
        /// </summary>
        public static bool Check_Color(string RRGGBB)
        {
            bool ret;
            ret = false;

            string str_red = "";
            string str_green = "";
            string str_blue = "";


            try
            {
                RRGGBB = RRGGBB.Replace("#", "");

                if (!string.IsNullOrEmpty(RRGGBB) && RRGGBB.Length == 6)
                {

                    str_red = "0x" + Strings.Mid(RRGGBB, 1, 2);
                    str_green = "0x" + Strings.Mid(RRGGBB, 3, 2);
                    str_blue = "0x" + Strings.Mid(RRGGBB, 5, 2);

                    if (IsNumeric(str_red) & IsNumeric(str_green) & IsNumeric(str_blue))
                    {
                        ret = true;
                    }

                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return ret;
        }


        public static string Get_ColorStr(Color obj_Color)
        {

            string ret;
            ret = "";

            string temps;
            temps = "";

            if (temps.Length == 6)
            {
                ret = Strings.Mid(temps, 5, 2) + Strings.Mid(temps, 3, 2) + Strings.Mid(temps, 1, 2);
            }
            return ret;
        }


        /// <summary>
        /// Reads LogicalPixelsY under HKLM System\GWE\Display and gives 96 when the key is absent.
        /// If the key exists but the value is missing or not an integer, the cast throws.
        /// </summary>
        public static int CheckResolution()
        {
            int ret;

            ret = 96;
            RegistryKey reg;
            reg = null;

            try
            {
                reg = Registry.LocalMachine.OpenSubKey("System\\GWE\\Display", false);
                if (reg == null)
                {
                    ret = 96;
                }
                else
                {
                    ret = (int)reg.GetValue("LogicalPixelsY");
                    reg.Close();
                }

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return ret;
        }


        /// <summary>
        /// Replaces array with a new one of length newSize plus 1, copying references from the
        /// start up to the shorter length; entries beyond the old length are null. Shrinking drops
        /// tail references without disposing them, so OnPaint disposes them first.
        /// </summary>
        private void ResizeBitmapArray(ref Bitmap[] array, int newSize)
        {
            try
            {
                //一旦小さくすると大きくしても戻らないみたいなので新しい配列に入れ替える
                b_value = new Bitmap[newSize + 1];
                minSize = Math.Min(array.Length, newSize + 1);
                if (0 < minSize)
                {
                    Array.Copy(array, b_value, minSize);
                }
                array = b_value;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// Same resize for the Graphics array, kept in step with the bitmap array.
        /// </summary>
        private void ResizeGraphicsArray(ref Graphics[] array, int newSize)
        {

            try
            {
                //一旦小さくすると大きくしても戻らないみたいなので新しい配列に入れ替える
                g_value = new Graphics[newSize + 1];
                minSize = Math.Min(array.Length, newSize + 1);
                if (0 < minSize)
                {
                    Array.Copy(array, g_value, minSize);
                }

                array = g_value;

            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }


        /// <summary>
        /// A resize only repaints. OnPaint notices a width change and rebuilds, but a height-only
        /// change keeps int_Column and int_HalfColumn from the last rebuild.
        /// </summary>
        private void TouchList_Resize(object sender, EventArgs e)
        {
            Invalidate();
        }


        /// <summary>
        /// Folder of the executing assembly, where OnPaint writes its error log.
        /// </summary>
        private static string GetAssemblyDirectory()
        {
            //アセンブリ情報セット
            System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();

            //アセンブリの存在するディレクトリを返す
            return System.IO.Path.GetDirectoryName(assm.Location);
        }

    }

}
