/*
 * Implements the single window of a Windows Mobile train timetable viewer. A station name typed
 * in, or a nearby station found from a GPS fix, is searched on a timetable web site, and the
 * returned HTML is scraped into a route list. A chosen route's departures for weekdays, Saturdays
 * or holidays are downloaded, reduced to a small text format and cached under a data folder beside
 * the executable. Every list is a DataView over one of three tables with FLAG, NAME and VALUE
 * columns, shown in the TouchList, and the string field mode records which list is on screen so
 * key presses and double taps know what to open. A ten-second timer re-reads the cached table and
 * fills the LED-style header with the next two departures, switching to the next day's table after
 * 03:00. Bookmarks in bookmark.txt and settings in config.xml are loaded at start and rewritten
 * whole on every change, and most handlers catch exceptions and append them to Error_Log.txt.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;

using Microsoft.WindowsMobile.gps;

namespace TrainTimeTable
{
    public class FormMain : System.Windows.Forms.Form
    {
        #region 変数初期化

        #region GPS用

        /// <summary>
        /// GPS device wrapper, opened in FormMain_Load only when the UseGps setting is on; its two
        /// events store device and position, which UpdateData then reads on the UI thread.
        /// </summary>
        private Microsoft.WindowsMobile.gps.Location.Gps gps = new Microsoft.WindowsMobile.gps.Location.Gps();
        /// <summary>
        /// Last device state reported by gps_DeviceStateChanged; null until the first report
        /// arrives.
        /// </summary>
        private Microsoft.WindowsMobile.gps.Location.GpsDeviceState device;
        /// <summary>
        /// Last fix from gps_LocationChanged. btn_GpsSearch_Click reads its longitude and latitude,
        /// and UpdateData enables that button only once both are valid, so the click never runs
        /// without a usable fix.
        /// </summary>
        private Microsoft.WindowsMobile.gps.Location.GpsPosition position;

        #endregion

        #region 駅探解析用

        /// <summary>
        /// Shift_JIS is used to percent-encode the station name in search_click and to decode the
        /// timetable site's responses; the cache, bookmark and log files are written in the same
        /// encoding.
        /// </summary>
        Encoding enc = Encoding.GetEncoding("shift_jis");            //エンコード対象文字列
        private System.Windows.Forms.MainMenu mainMenu1;

        #endregion

        #region 時刻表・表示関係

        /// <summary>
        /// Table behind the station candidates, the GPS results and the timetable rows; each of
        /// those paths clears and refills it, so only one of them can be on screen at a time.
        /// </summary>
        DataTable dt_Data = new DataTable();
        /// <summary>
        /// Table of route group headings (FLAG 0) and routes (FLAG 1) scraped by SelectTimetable.
        /// </summary>
        DataTable dt_DataStation = new DataTable();
        /// <summary>
        /// Bookmark list rebuilt from hash_Bookmark by Bookmark_Click, with a heading row whose
        /// NAME marks the list as the bookmark list.
        /// </summary>
        DataTable dt_Bookmark = new DataTable();
        /// <summary>
        /// Which list or view is showing: empty, select_gps, select_station, select_table or table.
        /// tm_DoubleClick and the key handlers branch on it, and ReadNextTrain does nothing unless
        /// it is table.
        /// </summary>
        string mode = "";
        /// <summary>
        /// Station code chosen from the candidate list; when non-empty, search_click adds it to the
        /// query as SFCODE so the site returns the route page for that exact station.
        /// </summary>
        string sfcode = "";
        /// <summary>
        /// Full path of the cached .tbl file shown now, named after the download page plus a _DW0,
        /// _DW1 or _DW2 day suffix.
        /// </summary>
        string File_Path = "";
        /// <summary>
        /// Text after the # on the heading line of the last timetable read; the day-type methods
        /// show it as the LED panel title.
        /// </summary>
        string str_title = "";
        /// <summary>
        /// Hour, as written in the file, mapped to the rest of that hour's line of departure
        /// tokens; filled by ReadTimetable and searched by ReadNextTrain.
        /// </summary>
        Hashtable hash_TimeTable = new Hashtable();
        /// <summary>
        /// Code letter mapped to the remark text from the file's legend lines, two parts joined by
        /// a semicolon; GetRemark splits these, and the list also receives the table as HashData.
        /// </summary>
        Hashtable hash_remark = new Hashtable();
        /// <summary>
        /// Enabled in InitializeComponent with a 10 second interval, so it ticks from start-up;
        /// each tick calls ReadNextTrain, which returns early outside table mode.
        /// </summary>
        internal System.Windows.Forms.Timer Table_Timer;

        #endregion

        #region テーブル生成用

        string value = "";
        string str = "";
        string url = "";
        string html = "";
        string Down_Url = "";
        /// <summary>
        /// Destination pair (stnm attribute and shown text, joined by a semicolon) mapped to its
        /// lower-case code letter; cleared per download unless GetTimetable is called with flag
        /// true.
        /// </summary>
        Hashtable hash_dist = new Hashtable();
        /// <summary>
        /// Same as hash_dist for train types, using upper-case code letters.
        /// </summary>
        Hashtable hash_cate = new Hashtable();
        /// <summary>
        /// Cache file name without day suffix mapped to the title shown for it; loaded from and
        /// saved to bookmark.txt.
        /// </summary>
        Hashtable hash_Bookmark = new Hashtable();

        /// <summary>
        /// Collects the hour lines of one timetable while GetTimetable walks the HTML; it is
        /// replaced at the start of each download.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        string title = "";
        string temp_hour = "";
        string dist = "";
        string cate = "";
        string dist_s = "";
        string cate_s = "";
        string minutes = "";
        string temp_dist = "";
        string temp_cate = "";
        /// <summary>
        /// Scratch indexes shared by GetTimetable, ReadTimetable and GetRemark; each sets them
        /// before use, so no value carries over between calls.
        /// </summary>
        int int_Start = -1;
        int int_End = -1;
        string temp_Station = "";
        string tbl_title = "";
        string tbl_remark = "";
        string tbl_time = "";
        private string[] sp_Html;
        private int count;

        #endregion

        #region NextTrain用

        /// <summary>
        /// Result of the holiday lookup in Reget_Table; its holiday and week members decide the day
        /// suffix.
        /// </summary>
        private HolidayChecker.HolidayInfo hi;
        string time = "";
        string BookmarkFileName = "bookmark.txt";
        string key = "";
        string temp_week = "";
        string Line = "";
        string temp = "";
        string remark1 = "";
        string remark2 = "";
        string min = "";
        string min2 = "";
        #endregion

        #region メニュー関係

        /// <summary>
        /// Day label matching flag_week, set together with it by every method that picks a day
        /// type.
        /// </summary>
        string str_Title_Week = "";
        /// <summary>
        /// These constants are passed to keybd_event to inject Tab and Shift+Tab presses, which
        /// move focus between the search box, the search button and the list.
        /// </summary>
        public const int KEYEVENTF_KEYUP = 0x0002;
        public const byte VK_TAB = 0x09;
        public const byte VK_SHIFT = 0x10;
        private System.Windows.Forms.MenuItem menu_Main;
        private System.Windows.Forms.MenuItem menu_Close;
        private System.Windows.Forms.MenuItem menu_Bookmark;
        private System.Windows.Forms.MenuItem menu_Version;
        private System.Windows.Forms.MenuItem menu_Config;
        private System.Windows.Forms.MenuItem menu_Action;
        private System.Windows.Forms.MenuItem menu_Action2;
        private System.Windows.Forms.MenuItem menu_Back;
        private System.Windows.Forms.MenuItem menu_Header;
        private System.Windows.Forms.MenuItem menu_Search;
        private System.Windows.Forms.MenuItem menu_Led;
        private System.Windows.Forms.MenuItem menu_NoPanel;
        private System.Windows.Forms.MenuItem menu_AddBookmark;
        private System.Windows.Forms.MenuItem menu_DelBookmark;
        private System.Windows.Forms.MenuItem menu_NextTrain;
        private System.Windows.Forms.MenuItem menu_ReGet;
        private System.Windows.Forms.MenuItem menu_WeekSelect;
        private System.Windows.Forms.MenuItem menu_Weekday;
        private System.Windows.Forms.MenuItem menu_Saturday;
        private System.Windows.Forms.MenuItem menu_Holiday;
        #endregion

        #region コントロール変数

        /// <summary>
        /// Form width when the rows were last packed; ReadTimetable divides it by the scaled token
        /// width to get departures per row, and FormMain_Resize compares against it to decide on a
        /// rebuild.
        /// </summary>
        private int int_width;
        private System.Windows.Forms.Button btn_GpsSearch;
        private System.Windows.Forms.Button btn_StationSearch;
        private System.Windows.Forms.TextBox txt_Station;
        /// <summary>
        /// Delegate that runs UpdateData; the GPS handlers pass it to Invoke so the button is
        /// changed on the UI thread.
        /// </summary>
        private System.EventHandler updateDataHandler;
        /// <summary>
        /// Header holding the search box and both buttons (Mode true); hidden while a timetable is
        /// shown unless the search header layout is picked.
        /// </summary>
        private UserControlPanel pnl_Header;
        private System.Windows.Forms.Panel pnl_Main;
        private TouchList tlb_Main;
        private int int_DirectionStart;
        private System.Data.DataRow dr_Data;
        private System.Data.DataView dv_Data;
        private System.Data.DataRow dr_DataStation;
        /// <summary>
        /// View of the route list or the bookmark list that Back and the cancel keys return to;
        /// Bookmark_Click points it at dv_Bookmark, and the NAME of row 0 tells the two apart.
        /// </summary>
        private System.Data.DataView dv_DataStation;
        private System.Data.DataRow dr_Bookmark;
        private System.Data.DataView dv_Bookmark;
        /// <summary>
        /// LED-style header showing the timetable title and the next two departures, filled by
        /// ReadNextTrain and GetRemark; its height is set from the display resolution at load.
        /// </summary>
        private UserControlPanel pnl_Header2;
        /// <summary>
        /// Logical pixels per inch from CheckResolution; 96 means no scaling. It scales the LED
        /// header height and the width of one departure token.
        /// </summary>
        private int _Resolution;
        private Regex r;
        private Match m;
        /// <summary>
        /// Index of the row tm_DoubleClick opens; the key handlers keep it in step with
        /// SelectedIndex, and a double tap overwrites it from the tap position.
        /// </summary>
        private int _selectIndex;
        /// <summary>
        /// VALUE of the route or bookmark row last opened; Reget_Table derives the cache path and
        /// download name from it.
        /// </summary>
        private string _tableValue;
        private string[] sp_Time;
        private int Count;
        private int int_width_count;
        #endregion

        #region 表示関係

        /// <summary>
        /// Y of the last MouseDown in the list, used by tlb_Main_DoubleClick to work out which row
        /// was tapped.
        /// </summary>
        private int Mouse_y;
        /// <summary>
        /// Time of the first upcoming departure shown. ReadNextTrain recomputes both departures
        /// only once this has been reached, so setting it to 2000-01-01 forces a recompute.
        /// </summary>
        private DateTime date_table1;
        /// <summary>
        /// Time of the second upcoming departure shown.
        /// </summary>
        private DateTime date_table2;

        private string[] sp_Min;
        /// <summary>
        /// Service day as a date string, taken three hours behind the clock so times up to 02:59
        /// still belong to the previous day; ReadNextTrain reloads the table when it changes.
        /// </summary>
        private string NowDay = DateAndTime.Now.AddHours(-3).ToString("yyyy/MM/dd");
        private int addhours;
        private string[] sp_Min2;

        #endregion

        #region おまけ機能

        /// <summary>
        /// Settings loaded from config.xml, or set to defaults in FormMain_Load, and shared by
        /// reference with the list and the LED header.
        /// </summary>
        private ClassConfig cls = new ClassConfig();
        private string ConfigFileName;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuItem menuItem1;
        /// <summary>
        /// Day suffix: _DW0 for weekdays, _DW1 for Saturdays, _DW2 for holidays; it is appended to
        /// both the page name and the cache file name.
        /// </summary>
        private string flag_week;
        private static XmlSerializer serializer;
        #endregion

        #region XCrawl
        /// <summary>
        /// Key value sent by a scroll device; while it is held, m_scrollFlag makes releases of the
        /// arrow keys move the selection too.
        /// </summary>
        private const int XCRAWL_KEYCODE = 0x83; // 131
        /// <summary>
        /// keybd_event from coredll, the Windows CE system library, injects key presses into the
        /// input queue as if typed.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "keybd_event", SetLastError = true)]
        public static extern void keybd_event(
          byte bVk,			// 仮想キーコード
          byte bScan,		// ハードウエアスキャンコード
          int dwFlags,		// キーを押したか離したかフラグ   
          int dwExtraInfo	// 使わない（必ず0）
         );
        /// <summary>
        /// True between the scroll key's KeyDown and KeyUp.
        /// </summary>
        private bool m_scrollFlag;
        #endregion

        #endregion
        /// <summary>
        /// Only builds the controls; menus, tables, bookmarks, settings and the GPS are set up in
        /// FormMain_Load.
        /// </summary>
        public FormMain()
        {
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();
        }

        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
		protected override void Dispose(bool disposing)
		{
		    // Only the base class cleans up here; the GPS device is closed in FormMain_Closed
		    // instead.
		    base.Dispose(disposing);
		}

	    #region Windows フォーム デザイナで生成されたコード 

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menu_Main = new System.Windows.Forms.MenuItem();
            this.menu_Close = new System.Windows.Forms.MenuItem();
            this.menu_Version = new System.Windows.Forms.MenuItem();
            this.menu_Config = new System.Windows.Forms.MenuItem();
            this.menu_Bookmark = new System.Windows.Forms.MenuItem();
            this.menu_Action = new System.Windows.Forms.MenuItem();
            this.menu_Action2 = new System.Windows.Forms.MenuItem();
            this.menu_Back = new System.Windows.Forms.MenuItem();
            this.menu_Header = new System.Windows.Forms.MenuItem();
            this.menu_Search = new System.Windows.Forms.MenuItem();
            this.menu_Led = new System.Windows.Forms.MenuItem();
            this.menu_NoPanel = new System.Windows.Forms.MenuItem();
            this.menu_WeekSelect = new System.Windows.Forms.MenuItem();
            this.menu_Weekday = new System.Windows.Forms.MenuItem();
            this.menu_Saturday = new System.Windows.Forms.MenuItem();
            this.menu_Holiday = new System.Windows.Forms.MenuItem();
            this.menu_AddBookmark = new System.Windows.Forms.MenuItem();
            this.menu_DelBookmark = new System.Windows.Forms.MenuItem();
            this.menu_NextTrain = new System.Windows.Forms.MenuItem();
            this.menu_ReGet = new System.Windows.Forms.MenuItem();
            this.pnl_Main = new System.Windows.Forms.Panel();
            this.tlb_Main = new TrainTimeTable.TouchList();
            this.Table_Timer = new System.Windows.Forms.Timer();
            this.pnl_Header = new TrainTimeTable.UserControlPanel();
            this.txt_Station = new System.Windows.Forms.TextBox();
            this.btn_GpsSearch = new System.Windows.Forms.Button();
            this.btn_StationSearch = new System.Windows.Forms.Button();
            this.pnl_Header2 = new TrainTimeTable.UserControlPanel();
            this.pnl_Main.SuspendLayout();
            this.pnl_Header.SuspendLayout();
            this.SuspendLayout();
            // 
            // menu_Main
            // 
            this.menu_Main.Text = "";
            // 
            // menu_Close
            // 
            this.menu_Close.Text = "";
            // 
            // menu_Version
            // 
            this.menu_Version.Text = "";
            // 
            // menu_Config
            // 
            this.menu_Config.Text = "";
            // 
            // menu_Bookmark
            // 
            this.menu_Bookmark.Text = "";
            // 
            // menu_Action
            // 
            this.menu_Action.Text = "";
            // 
            // menu_Action2
            // 
            this.menu_Action2.Text = "";
            // 
            // menu_Back
            // 
            this.menu_Back.Text = "";
            // 
            // menu_Header
            // 
            this.menu_Header.Text = "";
            // 
            // menu_Search
            // 
            this.menu_Search.Text = "";
            // 
            // menu_Led
            // 
            this.menu_Led.Text = "";
            // 
            // menu_NoPanel
            // 
            this.menu_NoPanel.Text = "";
            // 
            // menu_WeekSelect
            // 
            this.menu_WeekSelect.Text = "";
            // 
            // menu_Weekday
            // 
            this.menu_Weekday.Text = "";
            // 
            // menu_Saturday
            // 
            this.menu_Saturday.Text = "";
            // 
            // menu_Holiday
            // 
            this.menu_Holiday.Text = "";
            // 
            // menu_AddBookmark
            // 
            this.menu_AddBookmark.Text = "";
            // 
            // menu_DelBookmark
            // 
            this.menu_DelBookmark.Text = "";
            // 
            // menu_NextTrain
            // 
            this.menu_NextTrain.Text = "";
            // 
            // menu_ReGet
            // 
            this.menu_ReGet.Text = "";
            // 
            // pnl_Main
            // 
            this.pnl_Main.Controls.Add(this.tlb_Main);
            this.pnl_Main.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnl_Main.Location = new System.Drawing.Point(0, 140);
            this.pnl_Main.Name = "pnl_Main";
            this.pnl_Main.Size = new System.Drawing.Size(240, 128);
            // 
            // tlb_Main
            // 
            this.tlb_Main.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlb_Main.HashData = null;
            this.tlb_Main.InertiaScroll = true;
            this.tlb_Main.Location = new System.Drawing.Point(0, 0);
            this.tlb_Main.Name = "tlb_Main";
            this.tlb_Main.RowHeight = 30;
            this.tlb_Main.ScrollTop = 0;
            this.tlb_Main.SelectedIndex = -1;
            this.tlb_Main.Size = new System.Drawing.Size(240, 128);
            this.tlb_Main.TabIndex = 7;
            this.tlb_Main.Text = "touchList1";
            this.tlb_Main.GotFocus += new System.EventHandler(this.tlb_Main_GotFocus);
            this.tlb_Main.LostFocus += new System.EventHandler(this.tlb_Main_LostFocus);
            this.tlb_Main.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tlb_Main_MouseDown);
            this.tlb_Main.DoubleClick += new System.EventHandler(this.tlb_Main_DoubleClick);
            // 
            // Table_Timer
            // 
            this.Table_Timer.Enabled = true;
            this.Table_Timer.Interval = 10000;
            this.Table_Timer.Tick += new System.EventHandler(this.Table_Timer_Tick);
            // 
            // pnl_Header
            // 
            this.pnl_Header.BackColor1 = System.Drawing.Color.LightGray;
            this.pnl_Header.BackColor2 = System.Drawing.Color.Gray;
            this.pnl_Header.bitmap = ((System.Drawing.Image)(resources.GetObject("pnl_Header.bitmap")));
            this.pnl_Header.cate1 = "";
            this.pnl_Header.cate2 = "";
            this.pnl_Header.Controls.Add(this.txt_Station);
            this.pnl_Header.Controls.Add(this.btn_GpsSearch);
            this.pnl_Header.Controls.Add(this.btn_StationSearch);
            this.pnl_Header.dest1 = "";
            this.pnl_Header.dest2 = "";
            this.pnl_Header.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnl_Header.Location = new System.Drawing.Point(0, 80);
            this.pnl_Header.Mode = true;
            this.pnl_Header.Name = "pnl_Header";
            this.pnl_Header.Size = new System.Drawing.Size(240, 60);
            this.pnl_Header.time1 = "";
            this.pnl_Header.time2 = "";
            this.pnl_Header.Title = "駅名";
            // 
            // txt_Station
            // 
            this.txt_Station.Location = new System.Drawing.Point(50, 7);
            this.txt_Station.Name = "txt_Station";
            this.txt_Station.Size = new System.Drawing.Size(182, 21);
            this.txt_Station.TabIndex = 1;
            // 
            // btn_GpsSearch
            // 
            this.btn_GpsSearch.Enabled = false;
            this.btn_GpsSearch.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.btn_GpsSearch.Location = new System.Drawing.Point(50, 34);
            this.btn_GpsSearch.Name = "btn_GpsSearch";
            this.btn_GpsSearch.Size = new System.Drawing.Size(88, 24);
            this.btn_GpsSearch.TabIndex = 2;
            this.btn_GpsSearch.Text = "GPS未検出";
            this.btn_GpsSearch.Click += new System.EventHandler(this.btn_GpsSearch_Click);
            // 
            // btn_StationSearch
            // 
            this.btn_StationSearch.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.btn_StationSearch.Location = new System.Drawing.Point(144, 34);
            this.btn_StationSearch.Name = "btn_StationSearch";
            this.btn_StationSearch.Size = new System.Drawing.Size(88, 24);
            this.btn_StationSearch.TabIndex = 3;
            this.btn_StationSearch.Text = "時刻表検索";
            this.btn_StationSearch.Click += new System.EventHandler(this.btn_StationSearch_Click);
            // 
            // pnl_Header2
            // 
            this.pnl_Header2.BackColor1 = System.Drawing.Color.LightGray;
            this.pnl_Header2.BackColor2 = System.Drawing.Color.Gray;
            this.pnl_Header2.bitmap = ((System.Drawing.Image)(resources.GetObject("pnl_Header2.bitmap")));
            this.pnl_Header2.cate1 = "";
            this.pnl_Header2.cate2 = "";
            this.pnl_Header2.dest1 = "";
            this.pnl_Header2.dest2 = "";
            this.pnl_Header2.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnl_Header2.Location = new System.Drawing.Point(0, 0);
            this.pnl_Header2.Mode = false;
            this.pnl_Header2.Name = "pnl_Header2";
            this.pnl_Header2.Size = new System.Drawing.Size(240, 80);
            this.pnl_Header2.time1 = "";
            this.pnl_Header2.time2 = "";
            this.pnl_Header2.Title = "";
            this.pnl_Header2.Visible = false;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.pnl_Main);
            this.Controls.Add(this.pnl_Header);
            this.Controls.Add(this.pnl_Header2);
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.Name = "FormMain";
            this.Text = "TrainTimeTable";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.Closed += new System.EventHandler(this.FormMain_Closed);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyUp);
            this.Resize += new System.EventHandler(this.FormMain_Resize);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
            this.pnl_Main.ResumeLayout(false);
            this.pnl_Header.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        #region フォームロード、終了
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            // Runs the message loop until the form closes.
            Application.Run(new FormMain());
        }

        /// <summary>
        /// Wires the menus, defines the three list tables, loads bookmarks and settings, opens the
        /// GPS and, when bookmarks exist, shows them as the first list. Any failure is logged and
        /// leaves the form set up only up to that point.
        /// </summary>
        private void FormMain_Load(object sender, System.EventArgs e)
        {
            try
            {
                #region コントロール定義

                // メニューの構成割り当て

                mainMenu1.MenuItems.Add(menu_Main);
                // Menu items get their captions and handlers here rather than in
                // InitializeComponent, where their text is left empty.
                mainMenu1.MenuItems.Add(menu_Action);

                menu_Main.MenuItems.Add(menu_Config);
                menu_Main.MenuItems.Add(menu_Header);
                menu_Main.MenuItems.Add(menu_Bookmark);
                menu_Main.MenuItems.Add(menu_Version);
                menu_Main.MenuItems.Add(menu_Close);

                menu_Main.Text = "メニュー";
                menu_Close.Text = "終了";
                menu_Close.Click +=new EventHandler(menu_Close_Click);
                menu_Version.Text = "バージョン";
                menu_Version.Click +=new EventHandler(menu_Version_Click);
                menu_Bookmark.Text = "ブックマーク";
                menu_Bookmark.Click += new EventHandler(menu_Bookmark_Click);

                menu_Header.MenuItems.Add(menu_Search);
                menu_Header.MenuItems.Add(menu_Led);
                menu_Header.MenuItems.Add(menu_NoPanel);

                menu_Header.Text = "上部表示";
                menu_Search.Text = "検索Box";
                menu_Search.Click += new EventHandler(menu_Search_Click);
                menu_Led.Text = "電光";
                menu_Led.Click += new EventHandler(menu_Led_Click);
                menu_NoPanel.Text = "無し";
                menu_NoPanel.Click += new EventHandler(menu_NoPanel_Click);

                menu_Config.Text = "設定";
                menu_Config.Click += new EventHandler(menu_Config_Click);

                // menu_Action holds the commands for an open timetable and stays disabled until
                // one is shown; menu_Action2 takes its place on the bookmark list and only offers
                // deletion.
                menu_Action.MenuItems.Add(menu_ReGet);
                menu_Action.MenuItems.Add(menu_NextTrain);
                menu_Action.MenuItems.Add(menu_AddBookmark);
                menu_Action.MenuItems.Add(menu_WeekSelect);
                menu_Action.MenuItems.Add(menu_Back);
                menu_Action.Text = "アクション";
                menu_Action2.MenuItems.Add(menu_DelBookmark);
                menu_Action2.Text = "アクション";
                menu_Back.Text = "路線選択へ戻る";
                menu_Back.Click += new EventHandler(menu_Back_Click);

                menu_WeekSelect.MenuItems.Add(menu_Weekday);
                menu_WeekSelect.MenuItems.Add(menu_Saturday);
                menu_WeekSelect.MenuItems.Add(menu_Holiday);

                menu_WeekSelect.Text = "曜日";
                menu_Weekday.Text = "平日";
                menu_Weekday.Click += new EventHandler(menu_Weekday_Click);
                menu_Saturday.Text = "土曜";
                menu_Saturday.Click += new EventHandler(menu_Saturday_Click);
                menu_Holiday.Text = "休日";
                menu_Holiday.Click += new EventHandler(menu_Holiday_Click);

                menu_AddBookmark.Text = "ブックマークに追加";
                menu_AddBookmark.Click += new EventHandler(menu_AddBookmark_Click);
                menu_DelBookmark.Text = "ブックマーク削除";
                menu_DelBookmark.Click += new EventHandler(menu_DelBookmark_Click);
                menu_NextTrain.Text = "NextTrain形式出力";
                menu_NextTrain.Click += new EventHandler(menu_NextTrain_Click);
                menu_ReGet.Text = "時刻表再取得";
                menu_ReGet.Click += new EventHandler(menu_ReGet_Click);


                menu_Action.Enabled = false;
                menu_Action2.Enabled = true;

                // Starting width for the row packing in ReadTimetable.
                int_width = this.Width;

                //時刻表のテーブルを定義
                dt_Data.Columns.Add("FLAG", System.Type.GetType("System.String"));
                // Every list uses these three string columns. FLAG gives the row kind: 0 heading,
                // 1 selectable item, 2 to 4 an hour of a weekday, Saturday or holiday table, 5 a
                // row of departures. NAME is the row's text and VALUE the data opened from it.
                dt_Data.Columns.Add("NAME", System.Type.GetType("System.String"));
                dt_Data.Columns.Add("VALUE", System.Type.GetType("System.String"));
                //時刻表検索結果のテーブル定義
                dt_DataStation.Columns.Add("FLAG", System.Type.GetType("System.String"));
                dt_DataStation.Columns.Add("NAME", System.Type.GetType("System.String"));
                dt_DataStation.Columns.Add("VALUE", System.Type.GetType("System.String"));
                //ブックマークのテーブル定義
                dt_Bookmark.Columns.Add("FLAG", System.Type.GetType("System.String"));
                dt_Bookmark.Columns.Add("NAME", System.Type.GetType("System.String"));
                dt_Bookmark.Columns.Add("VALUE", System.Type.GetType("System.String"));

                // bookmark.txt holds one key,value line per bookmark in Shift_JIS, as written by
                // menu_AddBookmark and menu_DelBookmark.
                string path = GetAssemblyDirectory() + "\\bookmark.txt";
                if (File.Exists(path))
                {
                    string Line="";
                    string value = "";
                    string key = "";
                    Encoding enc = Encoding.GetEncoding("shift_jis");
                    using (StreamReader sr = new StreamReader(path, enc))
                    {
                        while (sr.Peek() > -1)
                        {
                            Line = sr.ReadLine();
                            key = "";
                            value = "";
                            // IndexOf greater than zero skips lines without a comma and lines that
                            // start with one.
                            if (Line.IndexOf(",") > 0)
                            {
                                // Strings.Mid counts from 1, so Mid(Line, 1, i) is the text before
                                // the comma at zero-based i and Mid(Line, i + 2) is the text after
                                // it; "abc.tbl,Title" gives abc.tbl and Title.
                                key = Strings.Mid(Line, 1, Line.IndexOf(","));
                                value = Strings.Mid(Line, Line.IndexOf(",") + 2);
                                // Blank keys or values are dropped, and the first line wins when a
                                // key repeats.
                                if(key.Trim()!="" & value.Trim()!="")
                                {
                                    if (!hash_Bookmark.ContainsKey(key))
                                    {
                                        hash_Bookmark.Add(key.Trim(),value.Trim());
                                    }
                                }
                            }
                        }
                    }
                }

                // Built once so the GPS handlers can Invoke UpdateData onto the UI thread.
                updateDataHandler = new System.EventHandler(this.UpdateData);
                pnl_Header.Title = "駅名";
                this._Resolution = CheckResolution();
                // The LED header grows with the display: 10 + 60 × dpi / 96 gives 70 pixels at 96
                // dpi and 130 at 192 dpi.
                pnl_Header2.Height = 10 + (int)(60 * (_Resolution / 96.0));

                // Settings are deserialized from config.xml when it exists; otherwise the defaults
                // below apply in memory only, and the file is first written when the settings
                // dialog is confirmed.
                ConfigFileName = GetAssemblyDirectory() + "\\config.xml";
                if (File.Exists(ConfigFileName))
                {
                    // 読み込むデシリアライズ
                    using (FileStream fs = new FileStream(ConfigFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                    {
                        serializer = new XmlSerializer(typeof(ClassConfig));
                        cls = (ClassConfig)serializer.Deserialize(fs);
                    }
                }
                else
                {
                    cls.Remark = true;
                    cls.UseGps = true;
                    cls.RemarkFont = "Tahoma";
                }

                // The list and the LED header receive the same settings object; menu_Config_Click
                // assigns it again after changing the settings.
                tlb_Main.Config = cls;
                pnl_Header2.Config = cls;

                // The GPS is opened only here, so turning UseGps on or off in the settings takes
                // effect at the next start.
                if (cls.UseGps)
                {
                    if (gps != null && gps.Opened)
                    {
                        gps.Close();
                    }
                    // Both events hand their data to UpdateData, which drives the GPS button's
                    // text and enabled state.
                    gps.DeviceStateChanged += new Microsoft.WindowsMobile.gps.Location.DeviceStateChangedEventHandler(this.gps_DeviceStateChanged);
                    gps.LocationChanged += new Microsoft.WindowsMobile.gps.Location.LocationChangedEventHandler(this.gps_LocationChanged);
                    gps.Open();

                    btn_GpsSearch.Visible = true;
                }
                else
                {
                    btn_GpsSearch.Visible = false;
                }

                #endregion

                #region お気に入り組織完成後の元処理
                // With at least one bookmark the app starts on the bookmark list; otherwise it
                // starts on an empty list with focus in the search box.
                if (hash_Bookmark.Count > 0)
                {
                    Bookmark_Click();

                }
                #endregion
                txt_Station.Focus();

            }
            catch (Exception ex)
            {
                // Errors go to Error_Log.txt beside the executable; no message is shown to the
                // user.
                Error_Log("FormMain_Load", ex.Message);
            }

        }

        /// <summary>
        /// Closes the GPS device on exit; errors while closing are ignored.
        /// </summary>
        private void FormMain_Closed(object sender, System.EventArgs e)
        {
            try
            {
                if (gps != null && gps.Opened)
                {
                    gps.Close();
                }
            }
            catch(Exception ex)
            {
            }
        }
        #endregion
        
        #region フォームリサイズ時の処理
        /// <summary>
        /// In table mode a width change re-reads the cached timetable, because the number of
        /// departures per row is derived from int_width; in other modes the width is only recorded
        /// for the next read.
        /// </summary>
        private void FormMain_Resize(object sender, System.EventArgs e)
        {
            try
            {
                if (mode == "table")
                {
                    if (int_width != this.Width)
                    {
                        int_width = this.Width;
                        ReadTimetable(File_Path);
                    }
                }
                else
                {
                    int_width = this.Width;
                }
            }
            catch (Exception ex)
            {
                Error_Log("FormMain_Resize", ex.Message);
            }
        }
        #endregion

        #region 電光掲示板生成用
        
        /// <summary>
        /// Keyboard handling for the whole form, since KeyPreview is on: arrows move within the
        /// list or between controls, Enter and Right open the selected row, Clear, Delete, Back and
        /// Left return to the route list, Q, W and E switch the header, A, S and D pick the day
        /// type, and B shows bookmarks.
        /// </summary>
        private void FormMain_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            try
            {
                //　スクロールキー判定
                if (e.KeyValue == XCRAWL_KEYCODE)
                {
                    // フラグをオンにする
                    m_scrollFlag = true;
                    // Marks the scroll key as held; FormMain_KeyUp clears it.
                    e.Handled = true;

                }
                //上
                if (e.KeyCode == System.Windows.Forms.Keys.Up || e.KeyCode == System.Windows.Forms.Keys.PageUp)
                {
                    Key_Up(e);
                }

                //下
                if (e.KeyCode == System.Windows.Forms.Keys.Down || e.KeyCode == System.Windows.Forms.Keys.PageDown)
                {
                    Key_Down(e);
                }
                // Right arrow in the list opens the selected row, the same as Enter there.
                if (e.KeyCode == System.Windows.Forms.Keys.Right && tlb_Main.Focused)
                {

                    tm_DoubleClick();
                }
                //エンター
                if (e.KeyCode == System.Windows.Forms.Keys.Enter)
                {
                    // Enter on the search button is not handled here; Enter in the search box is
                    // swallowed and moves focus to the button.
                    if (btn_StationSearch.Focused)
                    {
                    }
                    else if (txt_Station.Focused)
                    {
                        e.Handled = true;
                        btn_StationSearch.Focus();
                    }
                    else
                    {
                        //その他
                        if (tlb_Main.Focused)
                        {
                            tm_DoubleClick();
                        }
                    }
                }
                //キャンセル

                if ((e.KeyCode == System.Windows.Forms.Keys.Clear
                    || e.KeyCode == System.Windows.Forms.Keys.Delete
                    || e.KeyCode == System.Windows.Forms.Keys.Back
                    || e.KeyCode == System.Windows.Forms.Keys.Left)
                    && (mode == "table" || tlb_Main.Focused))
                {
                    // Returns to the route or bookmark list held in dv_DataStation with the menu
                    // that fits it: the bookmark list gets menu_Action2 and an 8-point font, a
                    // route list gets menu_Action and a 12-point font.
                    mode = "select_table";
                    tlb_Main.ItemData = dv_DataStation;

                    if (dv_DataStation.Count > 0)
                    {
                        if ((string)dv_DataStation[0]["NAME"] == "ブックマーク")
                        {
                            mainMenu1.MenuItems.Clear();
                            mainMenu1.MenuItems.Add(menu_Main);
                            mainMenu1.MenuItems.Add(menu_Action2);
                            tlb_Main.ListFontSize = 8;

                        }
                        else
                        {
                            mainMenu1.MenuItems.Clear();
                            mainMenu1.MenuItems.Add(menu_Main);
                            mainMenu1.MenuItems.Add(menu_Action);
                            tlb_Main.ListFontSize = 12;
                        }
                    }
                    // The timetable commands are disabled, the LED header hidden and the search
                    // header brought back with focus in the box.
                    this.menu_Action.Enabled = false;
                    pnl_Header2.Mode = false;
                    pnl_Header2.Visible = false;
                    pnl_Header.Mode = true;
                    pnl_Header.Visible = true;
                    pnl_Header.Refresh();
                    txt_Station.Focus();
                    tlb_Main.ReLoad();
                }
                // Letters typed into the station box are its text, not the shortcuts below.
                if (txt_Station.Focused)
                {
                    return;
                }
                // Q, W and E show the search header, the LED header or neither; each call is
                // wrapped so a failure is only logged.
                if (e.KeyCode == System.Windows.Forms.Keys.Q)
                {
                    try
                    {
                        Search_Click();
                    }
                    catch (Exception ex)
                    {
                        Error_Log("Keys.a", ex.Message);
                    }
                }
                if (e.KeyCode == System.Windows.Forms.Keys.W)
                {
                    try
                    {
                        Led_Click();
                    }
                    catch (Exception ex)
                    {
                        Error_Log("Keys.s", ex.Message);
                    }
                }
                if (e.KeyCode == System.Windows.Forms.Keys.E)
                {
                    try
                    {
                        NoPanel_Click();
                    }
                    catch (Exception ex)
                    {
                        Error_Log("Keys.D", ex.Message);
                    }
                }


                // A, S and D load the weekday, Saturday or holiday table of the route now open;
                // they act only in table mode or with the list focused.
                if (e.KeyCode == System.Windows.Forms.Keys.A && (mode == "table" || tlb_Main.Focused))
                {
                        Weekday();
                }
                if (e.KeyCode == System.Windows.Forms.Keys.S && (mode == "table" || tlb_Main.Focused))
                {
                    Saturday();
                }
                if (e.KeyCode == System.Windows.Forms.Keys.D && (mode == "table" || tlb_Main.Focused))
                {
                    Holiday();
                }

                // B shows the bookmark list from anywhere except the search box.
                if (e.KeyCode == System.Windows.Forms.Keys.B)
                {
                    try
                    {
                        Bookmark_Click();
                    }
                    catch (Exception ex)
                    {
                        Error_Log("Keys.D", ex.Message);
                    }
                }

            }
            catch (Exception ex)
            {
                Error_Log("FormMain_KeyDown", ex.Message);
            }
        }


        /// <summary>
        /// Down arrow: from the search box an injected Tab moves to the search button; from the
        /// button Tab moves into the list only when it has rows, otherwise focus goes back to the
        /// box; in the list the selection moves to the next row with FLAG 1 or 5 and the view
        /// scrolls.
        /// </summary>
        private void Key_Down(KeyEventArgs e)
        {
            if (txt_Station.Focused)
            {
                e.Handled = true;

                // TABキーを押す
                keybd_event(VK_TAB, 0, 0, 0);
                keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, 0);

            }
            else if (btn_StationSearch.Focused)
            {
                if (tlb_Main.ItemData != null && tlb_Main.ItemData.Count > 0)
                {
                    e.Handled = true;

                    // TABキーを押す
                    keybd_event(VK_TAB, 0, 0, 0);
                    keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, 0);

                }
                else
                {
                    txt_Station.Focus();
                }

            }
            else
            {
                if (tlb_Main.Focused && tlb_Main.ItemData != null)
                {
                    if (tlb_Main.SelectedIndex <= tlb_Main.ItemData.Count - 1)
                    {
                        if (tlb_Main.ItemData.Count > 0)
                        {
                            // Steps one row at a time, at most once per row, stopping on the first
                            // FLAG 1 or 5 row or on the last row; from the heading at index 0 of a
                            // bookmark list the first step lands on row 1.
                            for (int i = 1; i <= tlb_Main.ItemData.Count; i++)
                            {
                                if (tlb_Main.SelectedIndex + 1 <= tlb_Main.ItemData.Count - 1)
                                {
                                    tlb_Main.SelectedIndex = tlb_Main.SelectedIndex + 1;
                                    this._selectIndex = tlb_Main.SelectedIndex;
                                }
                                else
                                {
                                    break;
                                }
                                // Rows are read from the view's Table, which matches the view's
                                // indexes only while the view has no sort or filter; none of the
                                // views here sets one.
                                if ((string)tlb_Main.ItemData.Table.Rows[tlb_Main.SelectedIndex]["FLAG"] == "1" || (string)tlb_Main.ItemData.Table.Rows[tlb_Main.SelectedIndex]["FLAG"] == "5")
                                {
                                    break;
                                }
                            }
                            // Scrolls so one row stays visible above the selection: ScrollTop =
                            // RowHeight × (index − 1), clamped to the largest scroll RowsHeight −
                            // Height, or 0 when all rows fit. With RowHeight 30 and index 5 the
                            // top becomes 120 if that much scrolling is possible.
                            if (tlb_Main.RowsHeight - tlb_Main.Height >= tlb_Main.RowHeight * tlb_Main.SelectedIndex - tlb_Main.RowHeight)
                            {
                                tlb_Main.ScrollTop = tlb_Main.RowHeight * tlb_Main.SelectedIndex - tlb_Main.RowHeight;
                            }
                            else if (tlb_Main.RowsHeight - tlb_Main.Height < 0)
                            {
                                tlb_Main.ScrollTop = 0;
                            }
                            else
                            {
                                tlb_Main.ScrollTop = tlb_Main.RowsHeight - tlb_Main.Height;
                            }
                            tlb_Main.Refresh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While the scroll key is held, releases of Up and Down move the selection again, in
        /// addition to the move FormMain_KeyDown made on the press; without the flag, key releases
        /// do nothing here.
        /// </summary>
        private void FormMain_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // スクロールキー判定
            if (e.KeyValue == XCRAWL_KEYCODE)
            {
                // フラグをオフにする
                m_scrollFlag = false;
                e.Handled = true;
            }
            else
            {
                switch (e.KeyCode)
                {
                    //上
                    case System.Windows.Forms.Keys.Up:
                        if(m_scrollFlag)
                            {Key_Up(e);}
                        break;

                    //下
                    case System.Windows.Forms.Keys.Down:
                        if (m_scrollFlag)
                        { Key_Down(e); }
                        break;

                    //右
                    case System.Windows.Forms.Keys.Right:
                        break;
                }
            }
        }

        /// <summary>
        /// Up arrow in the list: moves to the previous FLAG 1 or 5 row but never above index 1,
        /// since row 0 of every list is a heading or hour row. At index 1 with the search header
        /// showing, it clears the selection and injects Shift+Tab to send focus back to the header
        /// controls.
        /// </summary>
        private void Key_Up(KeyEventArgs e)
        {
            if (tlb_Main.Focused)
            {
                if (tlb_Main.SelectedIndex >= 1)
                {
                    if (tlb_Main.ItemData != null)
                    {
                        for (int i = 1; i <= tlb_Main.ItemData.Count; i++)
                        {
                            if (tlb_Main.SelectedIndex > 1)
                            {
                                tlb_Main.SelectedIndex = tlb_Main.SelectedIndex - 1;
                                this._selectIndex = tlb_Main.SelectedIndex;
                            }
                            else
                            {

                                //タブ上部
                                if (pnl_Header.Visible && pnl_Header.Mode)
                                {

                                    tlb_Main.SelectedIndex = -1;
                                    this._selectIndex = -1;


                                    e.Handled = true;
                                    //タブ上部
                                    // シフトキーを押す
                                    keybd_event(VK_SHIFT, 0, 0, 0);

                                    // TABキーを押す
                                    keybd_event(VK_TAB, 0, 0, 0);
                                    keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, 0);

                                    // シフトキーを離す
                                    keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, 0);

                                }

                                break;
                            }

                            if ((string)tlb_Main.ItemData.Table.Rows[tlb_Main.SelectedIndex]["FLAG"] == "1" || (string)tlb_Main.ItemData.Table.Rows[tlb_Main.SelectedIndex]["FLAG"] == "5")
                            {
                                break;
                            }
                        }
                    }
                    // Same scroll rule as Key_Down; Math.Max keeps the top at 0 when index 1 is
                    // selected or the selection was cleared to −1, where the formula gives −60
                    // with 30-pixel rows.
                    if (tlb_Main.RowsHeight - tlb_Main.Height >= tlb_Main.RowHeight * tlb_Main.SelectedIndex - tlb_Main.RowHeight)
                    {
                        tlb_Main.ScrollTop = Math.Max(0, tlb_Main.RowHeight * tlb_Main.SelectedIndex - tlb_Main.RowHeight);
                    }
                    else if (tlb_Main.RowsHeight - tlb_Main.Height < 0)
                    {
                        tlb_Main.ScrollTop = 0;
                    }
                    else
                    {
                        tlb_Main.ScrollTop = tlb_Main.RowsHeight - tlb_Main.Height;
                    }
                    tlb_Main.Refresh();
                }
            }
        }

        /// <summary>
        /// When the list gains focus with nothing selected, the first selectable row is picked so
        /// arrows and Enter have a target.
        /// </summary>
        private void tlb_Main_GotFocus(object sender, System.EventArgs e)
        {
            try
            {
                if (tlb_Main.SelectedIndex < 0)
                {
                    DefaultSelect();
                }
            }
            catch (Exception ex)
            {
                Error_Log("tlb_Main_GotFocus", ex.Message);
            }
        }

        private void tlb_Main_LostFocus(object sender, System.EventArgs e)
        {
        }

        #endregion

        #region デスクトップ機能

        private void menu_Bookmark_Click(object sender, System.EventArgs e)
        {
            Bookmark_Click();
        }
        /// <summary>
        /// Shows the bookmarks as the route list: a heading row, then one FLAG 1 row per bookmark
        /// with the title as NAME and the cache file name as VALUE, sorted by title. With no
        /// bookmarks it shows a message and empties the list.
        /// </summary>
        private void Bookmark_Click()
        {
            try
            {
                if (hash_Bookmark.Count > 0)
                {
                    mode = "select_table";
                    // The bookmark list uses menu_Action2, whose only command is deletion, and the
                    // timetable commands are disabled.
                    mainMenu1.MenuItems.Clear();
                    mainMenu1.MenuItems.Add(menu_Main);
                    mainMenu1.MenuItems.Add(menu_Action2);
                    this.menu_Action.Enabled = false;
                    this.menu_Action2.Enabled = true;

                    string value = "";
                    string key = "";

                    //ブックマークのテーブルを作成
                    dt_Bookmark.Clear();
                    dr_Bookmark = dt_Bookmark.NewRow();
                    dr_Bookmark["FLAG"] = "0";
                    dr_Bookmark["NAME"] = "ブックマーク";
                    dr_Bookmark["VALUE"] = "";
                    dt_Bookmark.Rows.Add(dr_Bookmark);

                    // Each entry becomes "title,file" so the sort orders by title; the split below
                    // recovers the title before the first comma and the file name after it.
                    ArrayList al = new ArrayList();
                    foreach (DictionaryEntry de in hash_Bookmark)
                    {
                        al.Add(de.Value+","+ de.Key);
                    }

                    al.Sort();

                    for (int i = 0; i < al.Count; i++)
                    {
                        key = Strings.Mid(al[i].ToString(), 1, al[i].ToString().IndexOf(","));
                        value = Strings.Mid(al[i].ToString(), al[i].ToString().IndexOf(",") + 2);
                        dr_Bookmark = dt_Bookmark.NewRow();
                        dr_Bookmark["FLAG"] = "1";
                        dr_Bookmark["NAME"] = key;
                        dr_Bookmark["VALUE"] = value;
                        dt_Bookmark.Rows.Add(dr_Bookmark);
                    }
                    dv_Bookmark = dt_Bookmark.DefaultView;
                    // dv_DataStation is pointed at the bookmark view so Back and the cancel keys
                    // return here and tm_DoubleClick opens the chosen file through Reget_Table.
                    dv_DataStation = dv_Bookmark;
                    tlb_Main.ItemData = dv_DataStation;
                    tlb_Main.ListFontSize = 8;
                    pnl_Header2.Mode = false;
                    pnl_Header2.Visible = false;
                    pnl_Header.Mode = true;
                    pnl_Header.Visible = true;
                    pnl_Header.Refresh();
                    tlb_Main.ScrollTop = 0;
                    // Selection is reset to −1 before focusing, so DefaultSelect starts from the
                    // top and lands on the first bookmark.
                    tlb_Main.SelectedIndex = -1;
                    tlb_Main.RefreshTrue();
                    tlb_Main.Focus();

                    if (tlb_Main.SelectedIndex < 0)
                    {
                        DefaultSelect();
                    }
                }
                else
                {
                    MessageBox.Show("1件も登録されていません", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    tlb_Main.ItemData = null;
                    tlb_Main.ScrollTop = 0;
                    tlb_Main.SelectedIndex = -1;
                    tlb_Main.RefreshTrue();
                }
            }
            catch (Exception ex)
            {
                Error_Log("menu_Bookmark_Click", ex.Message);
            }
        }

        private void menu_Close_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shows the four parts of the assembly version in a message box.
        /// </summary>
        private void menu_Version_Click(object sender, System.EventArgs e)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName myAssemblyName = myAssembly.GetName();

            string message = "TrainTimeTable ver." + myAssemblyName.Version.Major + "." +
                                myAssemblyName.Version.Minor + "." + myAssemblyName.Version.Build + "." + myAssemblyName.Version.Revision +
                                "\r\n\r\nCopyright(c)Drarodex 2010\r\n　　All rights Reserved.";
            MessageBox.Show(message, "TrainTimeTable", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);

        }

        /// <summary>
        /// 設定画面の表示（GPS使用有無、RemarkのFont)
        /// </summary>
        private void menu_Config_Click(object sender, System.EventArgs e)
        {
            try
            {
                // int_Index stays 0 when no installed font matches the saved name, so the first
                // font in the list is preselected.
                int int_selectIndex = 0;
                int int_Index = 0;
                int _i;

                FormConfig FormConfig = new FormConfig();

                //各コントロールに設定読み込み
                FormConfig.chk_Remark.Checked = cls.Remark;
                // The dialog's check boxes are filled from the current settings before it opens.
                FormConfig.chk_UseGps.Checked = cls.UseGps;
                //Fontをコンボボックスに追加し、現在の設定を初期値に選択
                FormConfig.cmb_RemarkFont.Text = "";
                FormConfig.cmb_RemarkFont.Items.Clear();
                FormConfig.cmb_RemarkFont.BeginUpdate();
                System.Drawing.Text.InstalledFontCollection fc = new System.Drawing.Text.InstalledFontCollection();
                System.Drawing.FontFamily[] ffs = fc.Families;

                // Every installed font family is listed by name; the saved one, if present,
                // becomes the selection.
                for (_i = 0; _i < ffs.Length; _i++)
                {
                    FormConfig.cmb_RemarkFont.Items.Add(ffs[_i].Name);
                    if (ffs[_i].Name == cls.RemarkFont)
                    {
                        int_Index = int_selectIndex;
                    }
                    int_selectIndex = int_selectIndex + 1;
                }
                FormConfig.cmb_RemarkFont.EndUpdate();
                FormConfig.cmb_RemarkFont.SelectedIndex = int_Index;

                //時刻用Fontのコンボボックスを初期化
                FormConfig.cmb_TimeFont.Text = "";
                FormConfig.cmb_TimeFont.Items.Clear();
                FormConfig.cmb_TimeFont.BeginUpdate();
                FormConfig.cmb_TimeFont.EndUpdate();


                //コンフィグ
                if (FormConfig.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    cls.Remark = FormConfig.chk_Remark.Checked;
                    cls.UseGps = FormConfig.chk_UseGps.Checked;
                    // The selected font is stored by its family name.
                    cls.RemarkFont = FormConfig.cmb_RemarkFont.SelectedItem.ToString();

                    XmlSerializer serializer = new XmlSerializer(typeof(ClassConfig));
                    if (File.Exists(ConfigFileName))
                    {
                        File.Delete(ConfigFileName);
                    }

                    using (System.IO.FileStream fs = new System.IO.FileStream(ConfigFileName, System.IO.FileMode.Create))
                    {
                        serializer.Serialize(fs, cls);
                    }

                    MessageBox.Show("正常に保存されました。", "設定完了", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                }
                // Whichever way the dialog closed, the settings object is assigned again to the
                // list and the LED header.
                FormConfig.Dispose();
                tlb_Main.Config = cls;
                pnl_Header2.Config = cls;
            }
            catch (Exception ex)
            {
                Error_Log("menu_Config_Click", ex.Message);
            }
        }


        #endregion

        #region メニューボタン
        /// <summary>
        /// Returns from an open timetable to the route or bookmark list in dv_DataStation, restores
        /// the search header and selects the first selectable row when none is selected.
        /// </summary>
        private void menu_Back_Click(object sender, System.EventArgs e)
        {
            try
            {
                mode = "select_table";
                tlb_Main.ItemData = dv_DataStation;
                if (dv_DataStation.Count > 0)
                {
                    if ((string)dv_DataStation[0]["NAME"] == "ブックマーク")
                    {
                        mainMenu1.MenuItems.Clear();
                        mainMenu1.MenuItems.Add(menu_Main);
                        mainMenu1.MenuItems.Add(menu_Action2);
                        tlb_Main.ListFontSize = 8;

                    }
                    else
                    {
                        mainMenu1.MenuItems.Clear();
                        mainMenu1.MenuItems.Add(menu_Main);
                        mainMenu1.MenuItems.Add(menu_Action);
                        tlb_Main.ListFontSize = 12;
                    }

                }
                menu_Action.Enabled = false;
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = false;
                pnl_Header.Mode = true;
                pnl_Header.Visible = true;
                pnl_Header.Refresh();
                tlb_Main.ReLoad();
                tlb_Main.Focus();
                if (tlb_Main.SelectedIndex < 0)
                {
                    DefaultSelect();
                }
            }
            catch (Exception ex)
            {
                Error_Log("menu_Back_Click", ex.Message);
            }
        }

        #region 表示形態のメニューボタン
        private void menu_Search_Click(object sender, System.EventArgs e)
        {
            Search_Click();
        }
        /// <summary>
        /// Search header layout: shows the search box header, hides the LED header, rebuilds the
        /// rows in table mode and focuses the box.
        /// </summary>
        private void Search_Click()
        {
            try
            {
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = false;
                pnl_Header.Mode = true;
                pnl_Header.Visible = true;
                pnl_Header.Refresh();
                this.tlb_Main.ReLoad();

                if (mode == "table")
                {
                    this.ReadTimetable(File_Path);
                }
                txt_Station.Focus();
            }
            catch (Exception ex)
            {
                Error_Log("menu_Search_Click", ex.Message);
            }
        }
        private void menu_Led_Click(object sender, System.EventArgs e)
        {
            Led_Click();
        }
        /// <summary>
        /// LED layout: hides the search header and shows the LED header above the timetable; its
        /// content comes from ReadNextTrain.
        /// </summary>
        private void Led_Click()
        {
            try
            {
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = true;
                pnl_Header.Mode = false;
                pnl_Header.Visible = false;
                pnl_Header.Refresh();
                this.tlb_Main.ReLoad();

                if (mode == "table")
                {
                    this.ReadTimetable(File_Path);
                }
            }
            catch (Exception ex)
            {
                Error_Log("menu_Led_Click", ex.Message);
            }
        }
        private void menu_NoPanel_Click(object sender, System.EventArgs e)
        {
            NoPanel_Click();
        }
        /// <summary>
        /// Hides both headers so the list fills the window, then focuses the list and selects its
        /// first selectable row if none is selected.
        /// </summary>
        private void NoPanel_Click()
        {
            try
            {
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = false;
                pnl_Header.Mode = false;
                pnl_Header.Visible = false;

                this.tlb_Main.ReLoad();

                if (mode == "table")
                {
                    this.ReadTimetable(File_Path);
                }
                tlb_Main.Focus();
                if (tlb_Main.SelectedIndex < 0)
                {
                    DefaultSelect();
                }
            }
            catch (Exception ex)
            {
                Error_Log("menu_NoPanel_Click", ex.Message);
            }
        }
        #endregion

        #region 曜日切り替えメニューボタン
        private void menu_Weekday_Click(object sender, System.EventArgs e)
        {
            Weekday();
        }
        /// <summary>
        /// Switches the open route to its weekday table: the day suffix of File_Path and Down_Url
        /// is replaced, so data\abc_DW1.tbl becomes data\abc_DW0.tbl and abc_DW1.shtml becomes
        /// abc_DW0.shtml, and the page is downloaded only when that cache file is missing.
        /// </summary>
        private void Weekday()
        {
            try
            {
                flag_week = "_DW0";
                str_Title_Week = " 平日";
                this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this.File_Path).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
                // Down_Url is a page name relative to the timetable base address; .shtml and any
                // day suffix are stripped before the new suffix and extension are added.
                Down_Url = Down_Url.Replace(".shtml", "").Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".shtml";

                if (!File.Exists(File_Path))
                {
                    GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, false);
                }
                pnl_Header2.bitmap = null;
                // The rows are rebuilt from the file first, because ReadTimetable sets str_title
                // from its # line, which the next lines use as the LED title.
                ReadTimetable(File_Path);
                pnl_Header.Visible = false;
                pnl_Header2.Title = str_title.Trim();
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = true;
                // Resetting both times to 2000-01-01 makes ReadNextTrain's date_table1 check pass,
                // so the next departures are recomputed for the new table.
                date_table1 = DateTime.Parse("2000/01/01 00:00");
                date_table2 = DateTime.Parse("2000/01/01 00:00");

                // mode must be table before ReadNextTrain runs, since it does nothing in any other
                // mode.
                mode = "table";
                menu_Action.Enabled = true;
                tlb_Main.ReLoad();
                ReadNextTrain();
            }
            catch (Exception ex)
            {
                Error_Log("menu_Weekday_Click", ex.Message);
            }
        }

        private void menu_Saturday_Click(object sender, System.EventArgs e)
        {
            Saturday();
        }
        /// <summary>
        /// Saturday version of Weekday using _DW1; the list is emptied first.
        /// </summary>
        private void Saturday()
        {
            try
            {
                tlb_Main.ItemData = null;
                flag_week = "_DW1";
                str_Title_Week = " 土曜";
                this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this.File_Path).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
                Down_Url = Down_Url.Replace(".shtml", "").Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".shtml";

                if (!File.Exists(File_Path))
                {
                    GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, false);
                }
                pnl_Header2.bitmap = null;
                ReadTimetable(File_Path);
                pnl_Header.Visible = false;
                pnl_Header2.Title = str_title.Trim();
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = true;
                date_table1 = DateTime.Parse("2000/01/01 00:00");
                date_table2 = DateTime.Parse("2000/01/01 00:00");

                mode = "table";
                menu_Action.Enabled = true;
                tlb_Main.ReLoad();
                ReadNextTrain();
            }
            catch (Exception ex)
            {
                Error_Log("menu_Saturday_Click", ex.Message);
            }
        }

        private void menu_Holiday_Click(object sender, System.EventArgs e)
        {
            Holiday();
        }
        /// <summary>
        /// Holiday version of Weekday using _DW2; Reget_Table also picks this table for Sundays.
        /// </summary>
        private void Holiday()
        {
            try
            {
                tlb_Main.ItemData = null;
                flag_week = "_DW2";
                str_Title_Week = " 休日";
                this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this.File_Path).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
                Down_Url = Down_Url.Replace(".shtml", "").Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".shtml";

                if (!File.Exists(File_Path))
                {
                    GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, false);
                }
                pnl_Header2.bitmap = null;
                ReadTimetable(File_Path);
                pnl_Header.Visible = false;
                pnl_Header2.Title = str_title.Trim();
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = true;
                date_table1 = DateTime.Parse("2000/01/01 00:00");
                date_table2 = DateTime.Parse("2000/01/01 00:00");

                mode = "table";
                menu_Action.Enabled = true;
                tlb_Main.ReLoad();
                ReadNextTrain();
            }
            catch (Exception ex)
            {
                Error_Log("menu_Holiday_Click", ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Bookmarks the open route. The key is the cache file name without day suffix, so
        /// abc_DW1.tbl gives abc.tbl; the value is the LED title with the day words removed.
        /// bookmark.txt is then rewritten from every entry, in the Hashtable's own order.
        /// </summary>
        private void menu_AddBookmark_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (mode == "table")
                {
                    string key = Path.GetFileName(File_Path.Trim()).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "").Trim();

                    // A key that is already present is reported and left unchanged.
                    if (!hash_Bookmark.ContainsKey(key))
                    {
                        hash_Bookmark.Add(key,pnl_Header2.Title.Replace("平日","").Replace("土曜","").Replace("休日","").Trim());

                        string path = GetAssemblyDirectory() + "\\bookmark.txt";
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        using (StreamWriter sw = new StreamWriter(path, false, Encoding.GetEncoding("shift_jis")))
                        {
                            foreach (DictionaryEntry de in hash_Bookmark)
                            {
                                sw.Write(de.Key + "," + de.Value + "\r\n");
                            }
                        }
                        MessageBox.Show("追加しました", "完了", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        MessageBox.Show("既に追加されています", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                }
            }
            catch (Exception ex)
            {
                Error_Log("menu_AddBookmark_Click", ex.Message);
            }
        }

        /// <summary>
        /// Deletes the selected bookmark when the list shown is the bookmark list, recognised by
        /// its row 0 heading. bookmark.txt is rewritten from what remains and the list is rebuilt,
        /// which shows a message if no bookmarks are left.
        /// </summary>
        private void menu_DelBookmark_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (tlb_Main.ItemData.Count > 0 & tlb_Main.SelectedIndex >= 0 & tlb_Main.SelectedIndex <= tlb_Main.ItemData.Count - 1)
                {
                    if ((string)tlb_Main.ItemData[0]["NAME"] == "ブックマーク")
                    {
                        // hash_Bookmark is keyed by file name, which is the VALUE of a bookmark
                        // row.
                        if (hash_Bookmark.ContainsKey((string)tlb_Main.ItemData[tlb_Main.SelectedIndex]["VALUE"]))
                        {
                            hash_Bookmark.Remove((string)tlb_Main.ItemData[tlb_Main.SelectedIndex]["VALUE"]);
                        }

                        string path = GetAssemblyDirectory() + "\\bookmark.txt";
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        using (StreamWriter sw = new StreamWriter(path, false, Encoding.GetEncoding("shift_jis")))
                        {
                            foreach (DictionaryEntry de in hash_Bookmark)
                            {
                                sw.Write(de.Key + "," + de.Value + "\r\n");
                            }
                        }
                        MessageBox.Show("削除しました", "完了", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                        this.Bookmark_Click();
                    }
                }
            }
            catch (Exception ex)
            {
                Error_Log("menu_DelBookmark_Click", ex.Message);
            }
        }

        /// <summary>
        /// Builds one file holding all three day types of the open route. Each is downloaded with
        /// flag true, so the destination and train type code letters are shared across the three
        /// sections and tbl_time collects one section after another; the legend is built once at
        /// the end and the result is saved where the user picks.
        /// </summary>
        private void menu_NextTrain_Click(object sender, System.EventArgs e)
        {
            //テーブルは初期化させないため、フラグをtrueに設定して実行
            try
            {
                // Clearing here, and not inside GetTimetable, lets the three downloads keep adding
                // to one legend.
                hash_dist.Clear();
                hash_cate.Clear();

                tbl_title = "";
                tbl_remark = "";
                tbl_time = "";

                flag_week = "_DW0";
                str_Title_Week = " 平日";
                this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this.File_Path).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
                Down_Url = Down_Url.Replace(".shtml", "").Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".shtml";
                GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, true);

                flag_week = "_DW1";
                str_Title_Week = " 土曜";
                this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this.File_Path).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
                Down_Url = Down_Url.Replace(".shtml", "").Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".shtml";
                GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, true);

                flag_week = "_DW2";
                str_Title_Week = " 休日";
                this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this.File_Path).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
                Down_Url = Down_Url.Replace(".shtml", "").Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".shtml";
                // After the third call File_Path and Down_Url point at the holiday variant; no
                // cache file is written, since GetTimetable writes only with flag false.
                GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, true);

                // Legend lines have the form code:key; train types (A, B, ...) are listed first in
                // code order, then destinations (a, b, ...).
                ArrayList al = new ArrayList();

                foreach (DictionaryEntry de in hash_cate)
                {
                    al.Add(de.Value + ":" + de.Key);
                }
                al.Sort();

                for (int i = 0; i < al.Count; i++)
                {
                    tbl_remark = tbl_remark + al[i] + "\n";
                }

                al = new ArrayList();
                foreach (DictionaryEntry de in hash_dist)
                {
                    al.Add(de.Value + ":" + de.Key);
                }
                al.Sort();

                for (int i = 0; i < al.Count; i++)
                {
                    tbl_remark = tbl_remark + al[i] + "\n";
                }

                if (!System.IO.Directory.Exists(GetAssemblyDirectory() + "\\data\\")) { System.IO.Directory.CreateDirectory(GetAssemblyDirectory() + "\\data\\"); }

                SaveFileDialog sfd = new SaveFileDialog();
                // The proposed file name is the page title with spaces turned into underscores.
                sfd.FileName = title.Trim().Replace(" ", "_") + ".tbl";
                sfd.InitialDirectory = GetAssemblyDirectory();
                sfd.Filter = "tblファイル(*.tbl)|*.tbl|すべてのファイル(*.*)|*.*";
                sfd.FilterIndex = 1;
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    using (StreamWriter sw = new StreamWriter(sfd.FileName, false, Encoding.GetEncoding("shift_jis")))
                    {
                        sw.Write(tbl_title + tbl_remark + tbl_time);
                    }
                }
                else
                {
                    // Cancelling the save dialog discards the built text.
                    MessageBox.Show("キャンセルしました", "キャンセル", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                }

            }
            catch (Exception ex)
            {
                Error_Log("menu_NextTrain_Click", ex.Message);
            }
        }


        /// <summary>
        /// Deletes the cached file for the current day type and downloads it again, then reloads
        /// the list, the LED header and the next departures.
        /// </summary>
        private void menu_ReGet_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (File.Exists(File_Path))
                {
                    File.Delete(File_Path);
                }
                GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, false);
                pnl_Header2.bitmap = null;
                ReadTimetable(File_Path);
                pnl_Header.Visible = false;
                pnl_Header2.Title = str_title.Trim();
                pnl_Header2.Mode = false;
                pnl_Header2.Visible = true;
                date_table1 = DateTime.Parse("2000/01/01 00:00");
                date_table2 = DateTime.Parse("2000/01/01 00:00");
               
                mode = "table";
                menu_Action.Enabled = true;

                ReadNextTrain();
            }
            catch (Exception ex)
            {
                Error_Log("menu_ReGet_Click", ex.Message);
            }
        }
        #endregion

        #region gps
        /// <summary>
        /// Asks the station lookup service for stations near the current fix, sending longitude as
        /// x and latitude as y, and lists the name of each returned station as a FLAG 1 row under a
        /// heading; a double tap then searches that name.
        /// </summary>
        private void btn_GpsSearch_Click(object sender, System.EventArgs e)
        {
            try
            {
                System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

                // The GPS results share dt_Data with the candidate and timetable lists and replace
                // whatever was there.
                dt_Data.Rows.Clear();

                mode = "";
                menu_Action.Enabled = false;
                dr_Data = dt_Data.NewRow();
                dr_Data["FLAG"] = "0";
                dr_Data["NAME"] = "最寄駅を選択";
                dr_Data["VALUE"] = "";
                dt_Data.Rows.Add(dr_Data);
                dv_Data = dt_Data.DefaultView;
                // XmlDocument.Load fetches and parses the reply in one blocking call while the
                // wait cursor is shown.
                System.Xml.XmlDocument _xmlDocument = new System.Xml.XmlDocument();
                _xmlDocument.Load("http://map.simpleapi.net/stationapi?x=" + position.Longitude + "&y=" + position.Latitude);
                System.Xml.XmlNode _node = _xmlDocument.DocumentElement;
                // Each station element contributes only its first name child; mode becomes
                // select_gps once a station element with children is seen, and a root without
                // children shows a not-found message.
                if (_node != null)
                {
                    if (_node.HasChildNodes)
                    {
                        _node = _node.FirstChild;
                        while (_node != null)
                        {
                            if (_node != null && _node.Name == "station" && _node.HasChildNodes)
                            {
                                System.Xml.XmlNode childNode = _node.FirstChild;
                                while (childNode != null)
                                {
                                    if (_node != null && childNode.Name == "name")
                                    {
                                        dr_Data = dt_Data.NewRow();
                                        dr_Data["FLAG"] = "1";
                                        dr_Data["NAME"] = childNode.InnerXml;
                                        dr_Data["VALUE"] = childNode.InnerXml;
                                        dt_Data.Rows.Add(dr_Data);
                                        dv_Data = dt_Data.DefaultView;
                                        mainMenu1.MenuItems.Clear();
                                        mainMenu1.MenuItems.Add(menu_Main);
                                        mainMenu1.MenuItems.Add(menu_Action);
                                        tlb_Main.ItemData = dv_Data;
                                        tlb_Main.ListFontSize = 12;
                                        break;
                                    }
                                    childNode = childNode.NextSibling;
                                }
                                mode = "select_gps";
                                menu_Action.Enabled = false;
                            }
                            _node = _node.NextSibling;
                        }
                        System.Windows.Forms.Cursor.Current = Cursors.Default;
                    }
                    else
                    {
                        System.Windows.Forms.Cursor.Current = Cursors.Default;
                        MessageBox.Show("最寄駅が見つかりませんでした", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                }
                this.tlb_Main.ReLoad();
                System.Windows.Forms.Cursor.Current = Cursors.Default;
            }
            catch (Exception ex)
            {
                Error_Log("btn_GpsSearch_Click", ex.Message);
            }
        }

        #endregion

        #region 駅探データ取得・解析
        /// <summary>
        /// A new search by name drops any station code picked before and clears the list.
        /// </summary>
        private void btn_StationSearch_Click(object sender, System.EventArgs e)
        {
            this.sfcode = "";
            tlb_Main.ItemData = null;
            tlb_Main.ScrollTop = 0;
            tlb_Main.SelectedIndex = -1;
            tlb_Main.ListFontSize = 12;
            search_click();
        }

        /// <summary>
        /// Fetches the search page for the typed station and picks the next list by its content: an
        /// empty reply is a network error, a page containing the error marker means no match, the
        /// candidates marker leads to SelectStation, and anything else is parsed as the route list
        /// by SelectTimetable.
        /// </summary>
        private void search_click()
        {
            mode = ""; url = "";
            menu_Action.Enabled = false;
            dt_Data.Rows.Clear();

            //駅名入力チェック
            if (txt_Station.Text != "")
            {
                // The name is sent as Shift_JIS bytes percent-encoded by UrlEncode.
                string station = UrlEncode(txt_Station.Text, enc);
                if (sfcode != "")
                {
                    url = "http://timetable.ekitan.com/train/TimeSearch?SFNAME=" + station + "&SFCODE=" + sfcode;
                }
                else
                {
                    url = "http://timetable.ekitan.com/train/TimeSearch?SFNAME=" + station;
                }
                System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                html = "";
                // Any request or read failure is swallowed and leaves html empty, which the next
                // step reports as a connection error.
                try
                {
                    // Requests send no-cache headers, close the connection after the reply, and
                    // present a desktop browser user agent with the site's top page as referrer.
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                    req.KeepAlive = false; // 永続的な接続を使用しない 
                    req.Headers.Add("Pragma", "no-cache");
                    req.Headers.Add("Cache-Control", "no-cache");
                    req.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.0; Trident/4.0)";
                    req.Referer = "http://timetable.ekitan.com/";
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (Stream st = res.GetResponseStream())
                    using (StreamReader sr = new StreamReader(st, enc))
                    {
                        //文字を取得
                        html = sr.ReadToEnd();
                    }
                }
                catch
                {
                }
                System.Windows.Forms.Cursor.Current = Cursors.Default;
                //データが取れなかった場合
                if (html == "")
                {
                    MessageBox.Show("ネットワークの接続に失敗しました。", "接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    mode = ""; menu_Action.Enabled = false;
                    tlb_Main.ReLoad();
                    txt_Station.Focus();
                }
                else
                {
                    //エラー画面
                    if (html.IndexOf("エラー画面") > 0)
                    {
                        MessageBox.Show("駅が見つかりませんでした", "検索エラー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        mode = ""; menu_Action.Enabled = false;
                        tlb_Main.ReLoad();
                        txt_Station.Focus();
                    }
                    else
                    {
                        //駅候補画面
                        if (html.IndexOf("駅候補があります") > 0)
                        {
                            SelectStation(html);
                            this.mode = "select_station";
                            menu_Action.Enabled = false;
                            tlb_Main.ItemData = dv_Data;
                            tlb_Main.ListFontSize = 12;
                            mainMenu1.MenuItems.Clear();
                            mainMenu1.MenuItems.Add(menu_Main);
                            mainMenu1.MenuItems.Add(menu_Action);
                            this.tlb_Main.ReLoad();

                            // If focus is still on the search button, a Tab moves it into the list
                            // before the first selectable row is picked.
                            if (btn_StationSearch.Focused)
                            {
                                // TABキーを押す
                                keybd_event(VK_TAB, 0, 0, 0);
                                keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, 0);
                            }
                            
                            this.DefaultSelect();
                        }
                        else //路線一括表示画面
                        {
                            SelectTimetable(html);
                            mode = "select_table";
                            mainMenu1.MenuItems.Clear();
                            mainMenu1.MenuItems.Add(menu_Main);
                            mainMenu1.MenuItems.Add(menu_Action);
                            tlb_Main.ItemData = dv_DataStation;
                            tlb_Main.ListFontSize = 12;
                            this.menu_Action.Enabled = false;
                            this.tlb_Main.ReLoad();

                            if (btn_StationSearch.Focused)
                            {
                                // TABキーを押す
                                keybd_event(VK_TAB, 0, 0, 0);
                                keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, 0);
                            }
                            this.DefaultSelect();
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("駅名を入力してください。", "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                mode = ""; menu_Action.Enabled = false;
                tlb_Main.ReLoad();
                txt_Station.Focus();
            }
        }

        /// <summary>
        /// Lists station candidates: the page is cut from the candidates marker to the first
        /// &lt;/table&gt; in it, and each line with &lt;option value="code"&gt;name&lt;/option&gt;
        /// becomes a FLAG 1 row with the code as VALUE, which tm_DoubleClick later sends as SFCODE.
        /// </summary>
        private void SelectStation(string html)
        {
            try
            {
                html = Strings.Mid(html, html.IndexOf("駅候補があります"), html.IndexOf("</table>") - html.IndexOf("駅候補があります"));
                this.sp_Html = html.Split('\n');
                count = 0;
                dr_Data = dt_Data.NewRow();
                dr_Data["FLAG"] = "0";
                dr_Data["NAME"] = "駅候補があります。";
                dr_Data["VALUE"] = "";
                dt_Data.Rows.Add(dr_Data);
                dv_Data = dt_Data.DefaultView;
                mainMenu1.MenuItems.Clear();
                mainMenu1.MenuItems.Add(menu_Main);
                mainMenu1.MenuItems.Add(menu_Action);
                tlb_Main.ItemData = dv_Data;
                tlb_Main.ListFontSize = 12;

                foreach (String Line in sp_Html)
                {
                    if (!(String.IsNullOrEmpty(Line.Trim())))
                    {
                        int_DirectionStart = Line.IndexOf("<option");
                        if (int_DirectionStart >= 0)
                        {
                            // Example: <option value="1234">Name</option> yields VALUE 1234 and
                            // NAME Name; lines that do not match are skipped.
                            r = new Regex(".*value=\"(?<value>[^\"]*)\">(?<str>[^<]*)</option>.*", RegexOptions.IgnoreCase);
                            value = ""; str = "";
                            m = r.Match(Line);
                            if (m.Success)
                            {
                                value = m.Groups["value"].Value;
                                str = m.Groups["str"].Value;
                                dr_Data = dt_Data.NewRow();
                                dr_Data["FLAG"] = "1";
                                dr_Data["NAME"] = str;
                                dr_Data["VALUE"] = value;
                                dt_Data.Rows.Add(dr_Data);
                                dv_Data = dt_Data.DefaultView;
                                mainMenu1.MenuItems.Clear();
                                mainMenu1.MenuItems.Add(menu_Main);
                                mainMenu1.MenuItems.Add(menu_Action);
                                tlb_Main.ItemData = dv_Data;
                                tlb_Main.ListFontSize = 12;
                                count = count + 1;
                                // At most 20 candidates are listed.
                                if (count == 20)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error_Log("SelectStation", ex.Message);
            }
        }

        /// <summary>
        /// Parses the route page: after cutting from detail_list to the banner div, each line with
        /// a &lt;span&gt; becomes a FLAG 0 group heading and each TimeStation link becomes a FLAG 1
        /// route whose VALUE is the link's page name, later opened by Reget_Table.
        /// </summary>
        private void SelectTimetable(string html)
        {
            try
            {
                //ヘッダーに駅名と探索をするようにデータを定義
                dt_DataStation.Rows.Clear();
                //タイトルを表示
                dr_DataStation = dt_DataStation.NewRow();
                dr_DataStation["FLAG"] = "0";
                dr_DataStation["NAME"] = "路線を選択してください。";
                dr_DataStation["VALUE"] = "";
                dt_DataStation.Rows.Add(dr_DataStation);
                dv_DataStation = dt_DataStation.DefaultView;
                mainMenu1.MenuItems.Clear();
                mainMenu1.MenuItems.Add(menu_Main);
                mainMenu1.MenuItems.Add(menu_Action);
                tlb_Main.ItemData = dv_DataStation;
                tlb_Main.ListFontSize = 12;

                //時刻表を必要な部分をだけを分割して取得
                html = Strings.Mid(html, html.IndexOf("detail_list"), html.IndexOf("<div class=\"banner\">") - html.IndexOf("detail_list"));
                // The cut page is split into lines; each line is checked for both a heading span
                // and a route link.
                this.sp_Html = html.Split('\n');
                int int_Start;
                int int_End;
                temp_Station = "";
                foreach (String Line in sp_Html)
                {
                    if (!(String.IsNullOrEmpty(Line.Trim())))
                    {
                        int_Start = Line.IndexOf("<span>");
                        int_End = Line.IndexOf("</span>");
                        if (int_Start >= 0 & int_End >= 0)
                        {
                            // Strings.Mid is 1-based: with <span> at zero-based i and </span> at
                            // j, start i + 7 and length j − i − 6 give the text between the tags;
                            // for "<span>Line</span>" i is 0 and j is 10, so Mid(Line, 7, 4) is
                            // Line.
                            temp_Station = Strings.Mid(Line, int_Start + 7, int_End - int_Start - 6);
                            dr_DataStation = dt_DataStation.NewRow();
                            dr_DataStation["FLAG"] = "0";
                            dr_DataStation["NAME"] = temp_Station;
                            dr_DataStation["VALUE"] = temp_Station;
                            dt_DataStation.Rows.Add(dr_DataStation);
                            dv_DataStation = dt_DataStation.DefaultView;
                            mainMenu1.MenuItems.Clear();
                            mainMenu1.MenuItems.Add(menu_Main);
                            mainMenu1.MenuItems.Add(menu_Action);
                            tlb_Main.ItemData = dv_DataStation;
                            tlb_Main.ListFontSize = 12;
                        }

                        int_Start = Line.IndexOf("TimeStation");
                        if (int_Start >= 0)
                        {
                            // Captures the text after TimeStation/ up to the closing quote as url
                            // and the link text as str; for
                            // href=".../TimeStation/abc.shtml">Route</a> that is abc.shtml and
                            // Route.
                            r = new Regex(".*TimeStation/(?<url>[^\"]*)\">(?<str>[^<]*)</a>.*", RegexOptions.IgnoreCase);
                            url = ""; str = "";
                            m = r.Match(Line);
                            if (m.Success)
                            {
                                url = m.Groups["url"].Value;
                                str = m.Groups["str"].Value;
                                dr_DataStation = dt_DataStation.NewRow();
                                dr_DataStation["FLAG"] = "1";
                                dr_DataStation["NAME"] = str;
                                dr_DataStation["VALUE"] = url;
                                dt_DataStation.Rows.Add(dr_DataStation);
                                dv_DataStation = dt_DataStation.DefaultView;
                                mainMenu1.MenuItems.Clear();
                                mainMenu1.MenuItems.Add(menu_Main);
                                mainMenu1.MenuItems.Add(menu_Action);
                                tlb_Main.ItemData = dv_DataStation;
                                tlb_Main.ListFontSize = 12;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Error_Log("SelectTimetable", ex.Message);
            }
        }



        private void GetTimetable(string url,string file, bool flag)
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            html = "";
            try
            {
                // Same request settings as search_click.
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url + file);
                req.KeepAlive = false; // 永続的な接続を使用しない 
                req.Headers.Add("Pragma", "no-cache");
                req.Headers.Add("Cache-Control", "no-cache");
                req.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.0; Trident/4.0)";
                req.Referer = "http://timetable.ekitan.com/";
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (Stream st = res.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, enc))
                {
                    //文字を取得
                    html = sr.ReadToEnd();
                }
            }
            catch
            {
            }
            System.Windows.Forms.Cursor.Current = Cursors.Default;
            //データが取れなかった場合
            if (html == "")
            {
                // On a failed download the list returns to the empty search state; the callers
                // then read File_Path, and ReadTimetable leaves the list empty when that file does
                // not exist.
                MessageBox.Show("ネットワークの接続に失敗しました。", "接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                mode = ""; menu_Action.Enabled = false;
                tlb_Main.ReLoad();
                txt_Station.Focus();
            }
            else
            {
                int_Start = -1;
                int_End = -1;

                try
                {
                    title = "";

                    // The page title minus site and day words becomes the section heading; with
                    // <title> at zero-based i and </title> at j, Mid start i + 8 and length j − i
                    // − 7 select the text between the tags.
                    title = Strings.Mid(html, html.IndexOf("<title>") + 8, html.IndexOf("</title>") - html.IndexOf("<title>") - 7);
                    title = title.Replace("電車", "").Replace("時刻表", "").Replace("駅探", "").Replace("｜", "").Replace("平日", "").Replace("土曜", "").Replace("休日", "");
                    // Only the part from the timetable table to its end comment is parsed, one
                    // line at a time.
                    html = Strings.Mid(html, html.IndexOf("<table summary=\"電車時刻表\">"), html.IndexOf("<!-- /[timetable] -->") - html.IndexOf("<table summary=\"電車時刻表\">"));
                    this.sp_Html = html.Split('\n');

                    // temp_hour is shared with ReadNextTrain_TimeTable, which uses it to remember
                    // the highlighted hour; after a download it holds the last hour heading parsed
                    // instead.
                    temp_hour = "";
                    dist = "";
                    cate = "";
                    dist_s = "";
                    cate_s = "";
                    minutes = "";
                    temp_dist = "";
                    temp_cate = "";
                    int_Start = -1;
                    int_End = -1;

                    // With flag false every call starts a fresh legend and section; with flag true
                    // both carry over from the previous call.
                    if (flag == false)
                    {
                        hash_dist.Clear();
                        hash_cate.Clear();

                        tbl_title = "";
                        tbl_remark = "";
                        tbl_time = "";
                    }


                    // sb is recreated for each download, so only tbl_time accumulates across
                    // calls.
                    sb = new StringBuilder();
                    //時刻表を情報を取得して整形処理
                    foreach (String Line in sp_Html)
                    {
                        if (!(String.IsNullOrEmpty(Line.Trim())))
                        {
                            //テーブルの時刻を取得
                            int_Start = Line.IndexOf("<th>");
                            int_End = Line.IndexOf("</th>");
                            // A <th> cell starts a new hour line "\nH:" in sb; the heading cell of
                            // the time column is skipped.
                            if (int_Start >= 0 & int_End >= 0)
                            {
                                // Mid start i + 5 and length j − i − 4 give the text between <th>
                                // and </th>, so <th>8</th> yields 8.
                                temp_hour = Strings.Mid(Line, int_Start + 5, int_End - int_Start - 4);
                                int_Start = -1;
                                if (temp_hour != "時刻")
                                {
                                    sb.Append("\n" + temp_hour + ":");
                                }
                            }
                            else
                            {
                                // A line with kncr carries the destination (stnm) and train type
                                // (lgkd) attributes of the next departure; they stay set until
                                // another such line replaces them.
                                int_Start = Line.IndexOf("kncr");
                                if (int_Start >= 0)
                                {
                                    r = new Regex(".*stnm=\"(?<dist>[^\"]*)\".*", RegexOptions.IgnoreCase);
                                    m = r.Match(Line);
                                    if (m.Success)
                                    {
                                        //終着駅マーク
                                        dist = m.Groups["dist"].Value;
                                    }
                                    r = new Regex(".*lgkd=\"(?<cate>[^\"]*)\".*", RegexOptions.IgnoreCase);
                                    m = r.Match(Line);
                                    if (m.Success)
                                    {
                                        //種別マーク
                                        cate = m.Groups["cate"].Value;

                                    }
                                    int_Start = -1;
                                }
                                else
                                {
                                    // The legend line of a departure: its two spans give the shown
                                    // train type and destination, which are paired with the
                                    // attributes above to look up or assign code letters.
                                    int_Start = Line.IndexOf("<li><span>");
                                    if (int_Start >= 0)
                                    {
                                        r = new Regex(".*<li><span>(?<cate>[^<]*)</span><span>(?<dist>[^<]*)</span></li>.*", RegexOptions.IgnoreCase);
                                        m = r.Match(Line);
                                        if (m.Success)
                                        {

                                            dist_s = m.Groups["dist"].Value;
                                            cate_s = m.Groups["cate"].Value;

                                            //終着駅テーブル用HASH
                                            if (hash_dist != null)
                                            {

                                                if (dist.Trim() != "" && dist_s.Trim() != "")
                                                {

                                                    // Codes are given in order of first appearance: the
                                                    // first new destination pair gets a, the second b,
                                                    // up to u for the 21st; a pair seen again reuses its
                                                    // letter, and beyond 21 pairs no letter is added to
                                                    // the token.
                                                    if (!hash_dist.ContainsKey(dist + ";" + dist_s))
                                                    {
                                                        switch (hash_dist.Count)
                                                        {
                                                            case 0:
                                                                hash_dist.Add(dist + ";" + dist_s, "a");
                                                                temp_dist = "a";
                                                                break;
                                                            case 1:
                                                                hash_dist.Add(dist + ";" + dist_s, "b");
                                                                temp_dist = "b";
                                                                break;
                                                            case 2:
                                                                hash_dist.Add(dist + ";" + dist_s, "c");
                                                                temp_dist = "c";
                                                                break;
                                                            case 3:
                                                                hash_dist.Add(dist + ";" + dist_s, "d");
                                                                temp_dist = "d";
                                                                break;
                                                            case 4:
                                                                hash_dist.Add(dist + ";" + dist_s, "e");
                                                                temp_dist = "e";
                                                                break;
                                                            case 5:
                                                                hash_dist.Add(dist + ";" + dist_s, "f");
                                                                temp_dist = "f";
                                                                break;
                                                            case 6:
                                                                hash_dist.Add(dist + ";" + dist_s, "g");
                                                                temp_dist = "g";
                                                                break;
                                                            case 7:
                                                                hash_dist.Add(dist + ";" + dist_s, "h");
                                                                temp_dist = "h";
                                                                break;
                                                            case 8:
                                                                hash_dist.Add(dist + ";" + dist_s, "i");
                                                                temp_dist = "i";
                                                                break;
                                                            case 9:
                                                                hash_dist.Add(dist + ";" + dist_s, "j");
                                                                temp_dist = "j";
                                                                break;
                                                            case 10:
                                                                hash_dist.Add(dist + ";" + dist_s, "k");
                                                                temp_dist = "k";
                                                                break;
                                                            case 11:
                                                                hash_dist.Add(dist + ";" + dist_s, "l");
                                                                temp_dist = "l";
                                                                break;
                                                            case 12:
                                                                hash_dist.Add(dist + ";" + dist_s, "m");
                                                                temp_dist = "m";
                                                                break;
                                                            case 13:
                                                                hash_dist.Add(dist + ";" + dist_s, "n");
                                                                temp_dist = "n";
                                                                break;
                                                            case 14:
                                                                hash_dist.Add(dist + ";" + dist_s, "o");
                                                                temp_dist = "o";
                                                                break;
                                                            case 15:
                                                                hash_dist.Add(dist + ";" + dist_s, "p");
                                                                temp_dist = "p";
                                                                break;
                                                            case 16:
                                                                hash_dist.Add(dist + ";" + dist_s, "q");
                                                                temp_dist = "q";
                                                                break;
                                                            case 17:
                                                                hash_dist.Add(dist + ";" + dist_s, "r");
                                                                temp_dist = "r";
                                                                break;
                                                            case 18:
                                                                hash_dist.Add(dist + ";" + dist_s, "s");
                                                                temp_dist = "s";
                                                                break;
                                                            case 19:
                                                                hash_dist.Add(dist + ";" + dist_s, "t");
                                                                temp_dist = "t";
                                                                break;
                                                            case 20:
                                                                hash_dist.Add(dist + ";" + dist_s, "u");
                                                                temp_dist = "u";
                                                                break;
                                                        }


                                                    }
                                                    temp_dist = (string)hash_dist[dist + ";" + dist_s];

                                                }
                                            }
                                            else if (dist.Trim() != "" && dist_s.Trim() != "")
                                            {
                                                hash_dist.Add(dist + ";" + dist_s, "a");
                                            }

                                            //種別テーブル用HASH
                                            if (hash_cate != null)
                                            {
                                                if (cate.Trim() != "" && cate_s.Trim() != "")
                                                {

                                                    // Train types follow the same rule with A to U.
                                                    if (!hash_cate.ContainsKey(cate + ";" + cate_s))
                                                    {
                                                        switch (hash_cate.Count)
                                                        {
                                                            case 0:
                                                                hash_cate.Add(cate + ";" + cate_s, "A");
                                                                temp_cate = "A";
                                                                break;
                                                            case 1:
                                                                hash_cate.Add(cate + ";" + cate_s, "B");
                                                                temp_cate = "B";
                                                                break;
                                                            case 2:
                                                                hash_cate.Add(cate + ";" + cate_s, "C");
                                                                temp_cate = "C";
                                                                break;
                                                            case 3:
                                                                hash_cate.Add(cate + ";" + cate_s, "D");
                                                                temp_cate = "D";
                                                                break;
                                                            case 4:
                                                                hash_cate.Add(cate + ";" + cate_s, "E");
                                                                temp_cate = "E";
                                                                break;
                                                            case 5:
                                                                hash_cate.Add(cate + ";" + cate_s, "F");
                                                                temp_cate = "F";
                                                                break;
                                                            case 6:
                                                                hash_cate.Add(cate + ";" + cate_s, "G");
                                                                temp_cate = "G";
                                                                break;
                                                            case 7:
                                                                hash_cate.Add(cate + ";" + cate_s, "H");
                                                                temp_cate = "H";
                                                                break;
                                                            case 8:
                                                                hash_cate.Add(cate + ";" + cate_s, "I");
                                                                temp_cate = "I";
                                                                break;
                                                            case 9:
                                                                hash_cate.Add(cate + ";" + cate_s, "J");
                                                                temp_cate = "J";
                                                                break;
                                                            case 10:
                                                                hash_cate.Add(cate + ";" + cate_s, "K");
                                                                temp_cate = "K";
                                                                break;
                                                            case 11:
                                                                hash_cate.Add(cate + ";" + cate_s, "L");
                                                                temp_cate = "L";
                                                                break;
                                                            case 12:
                                                                hash_cate.Add(cate + ";" + cate_s, "M");
                                                                temp_cate = "M";
                                                                break;
                                                            case 13:
                                                                hash_cate.Add(cate + ";" + cate_s, "N");
                                                                temp_cate = "N";
                                                                break;
                                                            case 14:
                                                                hash_cate.Add(cate + ";" + cate_s, "O");
                                                                temp_cate = "O";
                                                                break;
                                                            case 15:
                                                                hash_cate.Add(cate + ";" + cate_s, "P");
                                                                temp_cate = "P";
                                                                break;
                                                            case 16:
                                                                hash_cate.Add(cate + ";" + cate_s, "Q");
                                                                temp_cate = "Q";
                                                                break;
                                                            case 17:
                                                                hash_cate.Add(cate + ";" + cate_s, "R");
                                                                temp_cate = "R";
                                                                break;
                                                            case 18:
                                                                hash_cate.Add(cate + ";" + cate_s, "S");
                                                                temp_cate = "S";
                                                                break;
                                                            case 19:
                                                                hash_cate.Add(cate + ";" + cate_s, "T");
                                                                temp_cate = "T";
                                                                break;
                                                            case 20:
                                                                hash_cate.Add(cate + ";" + cate_s, "U");
                                                                temp_cate = "U";
                                                                break;
                                                        }
                                                    }
                                                    temp_cate = (string)hash_cate[cate + ";" + cate_s];
                                                }
                                            }
                                            else if (cate.Trim() != "" && cate_s.Trim() != "")
                                            {
                                                hash_cate.Add(cate + ";" + cate_s, "A");
                                            }

                                            // Appends " <type><destination>" before the minute, so
                                            // a departure at minute 12 with type A and destination
                                            // a becomes the token Aa12; a letter is left out when
                                            // its pair had no code, giving a12, A12 or plain 12.
                                            sb.Append(" " + temp_cate + temp_dist);
                                            // Codes are cleared after each token so they are never
                                            // reused for the next departure without a new lookup.
                                            temp_cate = "";
                                            temp_dist = "";
                                        }
                                        int_Start = -1;
                                    }
                                    else
                                    {
                                        int_Start = Line.IndexOf("</em></li>");
                                        if (int_Start >= 0)
                                        {
                                            // The minute is the run of digits inside <em> at the
                                            // end of the line and is appended right after the
                                            // codes.
                                            r = new Regex(".*<li.*><em.*>(?<minute>[0-9]*)</em></li>.*", RegexOptions.IgnoreCase);
                                            m = r.Match(Line);
                                            if (m.Success)
                                            {
                                                minutes = m.Groups["minute"].Value;
                                                sb.Append(minutes);

                                            }
                                            int_Start = -1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The first line starts with a semicolon, which ReadTimetable skips as a
                    // comment, and records when the file was made.
                    tbl_title = ";作成日時：" + DateAndTime.Now + "\n\n";

                    if (flag == false)
                    {

                        // Legend lines have the form code:attribute;shown text and are sorted by
                        // code within types and within destinations; ReadTimetable reads them back
                        // into hash_remark.
                        ArrayList al = new ArrayList();

                        foreach (DictionaryEntry de in hash_cate)
                        {
                            al.Add(de.Value + ":" + de.Key);
                        }
                        al.Sort();
                        for (int i = 0; i <= al.Count - 1; i++)
                        {
                            tbl_remark = tbl_remark + al[i] + "\n";
                        }

                        al = new ArrayList();
                        foreach (DictionaryEntry de in hash_dist)
                        {
                            al.Add(de.Value + ":" + de.Key);
                        }
                        al.Sort();

                        for (int i = 0; i <= al.Count - 1; i++)
                        {
                            tbl_remark = tbl_remark + al[i] + "\n";
                        }
                    }
                    //ファイルに書き出し
                    int_Start = file.IndexOf("DW1");

                    // The section header follows the day suffix in the file name: DW1 gives [SAT],
                    // DW2 gives [SUN][HOL] and anything else the weekday header; each is followed
                    // by a # title line and then the hour lines from sb.
                    if (int_Start >= 0)
                    {
                        tbl_time = tbl_time + "\n[SAT]\n# ";
                        tbl_time = tbl_time + title + "土曜" + sb.ToString();
                    }
                    else
                    {
                        int_Start = file.IndexOf("DW2");
                        if (int_Start >= 0)
                        {
                            tbl_time = tbl_time + "\n[SUN][HOL]\n# ";
                            tbl_time = tbl_time + title + "休日" + sb.ToString();
                        }
                        else
                        {
                            tbl_time = tbl_time + "\n[MON][TUE][WED][THU][FRI]\n# ";
                            tbl_time = tbl_time + title + "平日" + sb.ToString();
                        }
                    }

                    // The data folder is created on first use.
                    if (!System.IO.Directory.Exists(GetAssemblyDirectory() + "\\data\\")) { System.IO.Directory.CreateDirectory(GetAssemblyDirectory() + "\\data\\"); }

                    if (flag == false)
                    {
                        // Cache path: a download named abc_DW0.shtml is written to
                        // data\abc_DW0.tbl next to the executable.
                        this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(file) + ".tbl";
                        using (StreamWriter sw = new StreamWriter(File_Path, false, Encoding.GetEncoding("shift_jis")))
                        {
                            sw.Write(tbl_title + tbl_remark + tbl_time);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Error_Log("GetTimetable", ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads a cached .tbl file into the timetable list: lines starting with ; are skipped, #
        /// sets the title, a bracket line sets the day type, letter:text lines fill hash_remark,
        /// and each number:tokens line adds an hour row plus one or more FLAG 5 rows of departure
        /// tokens, while hash_TimeTable keeps the raw line for ReadNextTrain. A missing file leaves
        /// the list empty.
        /// </summary>
        private void ReadTimetable(string path)
        {
            try
            {
                // Clear empties the rows but keeps the columns defined in FormMain_Load.
                dt_Data.Clear();
                hash_TimeTable.Clear();
                hash_remark.Clear();

                // A file without a day header leaves temp_week empty, so its hours get FLAG 2.
                key = ""; value = ""; temp_week = "";
                int_Start = -1;

                if (File.Exists(path))
                {
                    using (StreamReader sr = new StreamReader(path, System.Text.Encoding.GetEncoding("shift_jis")))
                    {
                        while (sr.Peek() > -1)
                        {
                            Line = sr.ReadLine();
                            // Blank lines and lines starting with ; are skipped.
                            if (!String.IsNullOrEmpty(Line.Trim()) && Strings.Left(Line.Trim(), 1) != ";")
                            {
                                //見出し部分の取得
                                if (Strings.Left(Line.Trim(), 1) == "#")
                                {
                                    // Mid from position 2 drops the # itself.
                                    str_title = Strings.Mid(Line.Trim(), 2);
                                }
                                //曜日部分場合判断
                                if (Strings.Left(Line.Trim(), 1) == "[")
                                {
                                    // The weekday header maps to usual, [SAT] to saturday, and
                                    // [SUN], [SUN][HOL] or [SAT][SUN][HOL] to holiday; temp_week
                                    // decides the FLAG of the hour rows that follow, and other
                                    // bracket lines leave it unchanged.
                                    int_Start = Line.Trim().IndexOf("[MON][TUE][WED][THU][FRI]");
                                    if (int_Start >= 0)
                                    {
                                        temp_week = "usual";
                                    }
                                    else
                                    {
                                        if (Line.Trim() == "[SAT]")
                                        {
                                            temp_week = "saturday";
                                        }
                                        else
                                        {

                                            if (Line.Trim() == "[SUN]")
                                            {
                                                temp_week = "holiday";
                                            }

                                            if (Line.Trim() == "[SUN][HOL]")
                                            {
                                                temp_week = "holiday";
                                            }
                                            if (Line.Trim() == "[SAT][SUN][HOL]")
                                            {
                                                temp_week = "holiday";
                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    //解説用(アルファベット）
                                    Regex r = new Regex(@"^(?<key>[a-zA-Z]):(?<value>.*)", RegexOptions.IgnoreCase);
                                    // A single letter before the colon makes a legend line; the
                                    // first definition of a letter is kept.
                                    Match m = r.Match(Line);
                                    if (m.Success)
                                    {
                                        key = m.Groups["key"].Value;
                                        value = m.Groups["value"].Value;

                                        //解説テーブル用HASH
                                        if (hash_remark != null)
                                        {
                                            if (!hash_remark.ContainsKey(key))
                                            {
                                                hash_remark.Add(key, value);
                                            }
                                        }
                                        key = ""; value = "";
                                    }
                                    else
                                    {
                                        //時刻テーブル用（数字）
                                        r = new Regex(@"^(?<key>[0-9]+):(?<value>.*)", RegexOptions.IgnoreCase);
                                        // An hour line: the digits before the colon are the hour,
                                        // as in "8: 05 Aa12".
                                        m = r.Match(Line);
                                        if (m.Success)
                                        {
                                            key = m.Groups["key"].Value;
                                            tlb_Main.HashData = hash_remark;

                                            //まずはテーブルに時刻を登録
                                            dr_Data = dt_Data.NewRow();

                                            // FLAG 3 marks a Saturday hour, 4 a holiday hour and 2
                                            // any other.
                                            switch (temp_week)
                                            {
                                                case "saturday":
                                                    dr_Data["FLAG"] = "3";
                                                    break;

                                                case "holiday":
                                                    dr_Data["FLAG"] = "4";
                                                    break;

                                                default:
                                                    dr_Data["FLAG"] = "2";
                                                    break;
                                            }
                                            dr_Data["NAME"] = key + "時";
                                            dr_Data["VALUE"] = key;
                                            dt_Data.Rows.Add(dr_Data);
                                            dv_Data = dt_Data.DefaultView;
                                            mainMenu1.MenuItems.Clear();
                                            mainMenu1.MenuItems.Add(menu_Main);
                                            mainMenu1.MenuItems.Add(menu_Action);
                                            // ItemData and the menu are set on every hour line, so
                                            // after the read the timetable view is shown with
                                            // menu_Action.
                                            tlb_Main.ItemData = dv_Data;
                                            tlb_Main.ListFontSize = 12;

                                            value = m.Groups["value"].Value;
                                            if (hash_TimeTable != null)
                                            {
                                                if (!hash_TimeTable.ContainsKey(key))
                                                {
                                                    // hash_TimeTable keeps the first line for an hour;
                                                    // ReadNextTrain looks hours up by the text of
                                                    // DateTime.Hour, which has no leading zero, so the
                                                    // keys must be written the same way.
                                                    hash_TimeTable.Add(key, value);
                                                }
                                            }

                                            sp_Time = value.Trim().Split(' ');
                                            Count = 0;
                                            temp = "";
                                            // Tokens per row are the form width over a token width
                                            // of 30 pixels at 96 dpi, scaled by the display: 240 /
                                            // 30 gives 8, so an hour with 10 departures gets a row
                                            // of 8 and a row of 2.
                                            int_width_count = int_width / (int)(30 * (_Resolution / 96.0));

                                            foreach (String min in sp_Time)
                                            {
                                                if (!String.IsNullOrEmpty(min.Trim()))
                                                {
                                                    // With n tokens per row, Count % n == 1 opens a row
                                                    // at tokens 1, n + 1, and so on, and Count % n == 0
                                                    // adds it after tokens n, 2n, and so on.
                                                    Count = Count + 1;
                                                    //1行目
                                                    if (Count % int_width_count == 1)
                                                    {
                                                        temp = "";
                                                        dr_Data = dt_Data.NewRow();
                                                        dr_Data["FLAG"] = "5";
                                                    }
                                                    // Each token is followed by one space in the row
                                                    // text.
                                                    temp = temp + min.Trim() + " ";
                                                    //行末
                                                    if (Count % int_width_count == 0)
                                                    {
                                                        dr_Data["NAME"] = temp;
                                                        // VALUE of departure rows is the hour padded to two
                                                        // digits, so 8 becomes 08, while the hour row keeps
                                                        // the hour as written.
                                                        dr_Data["VALUE"] = Strings.Right("0" + key, 2);
                                                        dt_Data.Rows.Add(dr_Data);
                                                        dv_Data = dt_Data.DefaultView;
                                                    }
                                                }
                                            }
                                            // A partly filled last row is added here; when the
                                            // count is a multiple of n the last row was already
                                            // added inside the loop.
                                            if (Count % int_width_count != 0)
                                            {
                                                dr_Data["NAME"] = temp;
                                                dr_Data["VALUE"] = Strings.Right("0" + key, 2);
                                                dt_Data.Rows.Add(dr_Data);
                                                dv_Data = dt_Data.DefaultView;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                tlb_Main.Refresh();
            }

            catch (Exception ex)
            {
                Error_Log("ReadTimetable", ex.Message);
            }

        }
        #endregion

        #region ネクストトレイン

        /// <summary>
        /// Fills the LED header with the next two departures from hash_TimeTable. It first reloads
        /// the table when the service day has changed, then, only once the shown first departure
        /// has been reached, searches up to 10 hours ahead, stopping at 03:00, for the first two
        /// minutes after now.
        /// </summary>
        private void ReadNextTrain()
        {
            try
            {
                if (mode == "table")
                {
                    // NowDay is updated before Reget_Table, which calls back into this method; the
                    // dates then match, so the reload is not repeated.
                    if (NowDay != DateAndTime.Now.AddHours(-3).ToString("yyyy/MM/dd"))
                    {
                        NowDay = DateAndTime.Now.AddHours(-3).ToString("yyyy/MM/dd");
                        Reget_Table();
                    }

                    // The shown first departure is compared at minute precision: with a first
                    // departure of 08:20 the search reruns from 08:20 on, and since only minutes
                    // after 20 then qualify, that train drops off the header.
                    if (date_table1 <= DateTime.Parse(DateAndTime.Now.Year + "/" + DateAndTime.Now.Month + "/" + DateAndTime.Now.Day + " " + DateAndTime.Now.Hour + ":" + DateAndTime.Now.Minute))
                    {

                        // All six fields are cleared so a departure without codes never shows a
                        // type or destination left from an earlier one.
                        pnl_Header2.time1 = "";
                        pnl_Header2.time2 = "";
                        pnl_Header2.cate1 = "";
                        pnl_Header2.cate2 = "";
                        pnl_Header2.dest1 = "";
                        pnl_Header2.dest2 = "";

                        // From 02:00 to 03:59 the header is left empty.
                        if (DateAndTime.Now.Hour <= 3)
                        {
                            if (DateAndTime.Now.Hour >= 2)
                            {
                                pnl_Header2.bitmap = null;
                                pnl_Header2.Refresh();
                                return;
                            }
                        }

                        int addhours = 0;
                        int int_Start = DateAndTime.Now.Minute;

                        // Hour 0 is the current hour, where only minutes after the current minute
                        // count; later hours accept every minute, because int_Start becomes −1.
                        for (int i = 0; i <= 10; i++)
                        {
                            // Reaching 03:00 ends the search, so departures are never taken from
                            // the next service day.
                            if (DateAndTime.Now.AddHours(i).Hour.ToString() == "3")
                            {
                                return;
                            }

                            if (i > 0)
                            {
                                int_Start = -1;
                            }


                            // Hours missing from the table, such as hours without departures, are
                            // skipped.
                            if (hash_TimeTable.ContainsKey(DateAndTime.Now.AddHours(i).Hour.ToString()))
                            {
                                min = (string)hash_TimeTable[DateAndTime.Now.AddHours(i).Hour.ToString()];
                                this.sp_Min = min.Trim().Split(' ');



                                for (int j = 0; j <= sp_Min.Length - 1; j++)
                                {

                                    if (!String.IsNullOrEmpty(sp_Min[j]) && int.Parse(Strings.Right(sp_Min[j].Trim(), 2)) > int_Start)
                                    {

                                        if (addhours == 0)
                                        {
                                            // The time is built from today's date, the hour of now
                                            // + i and the token's minute.
                                            date_table1 = DateTime.Parse(DateAndTime.Now.Year.ToString() + "/" + DateAndTime.Now.Month.ToString() + "/" + DateAndTime.Now.Day + " " + DateAndTime.Now.AddHours(i).Hour.ToString() + ":" + Strings.Right(sp_Min[j].Trim(), 2));
                                            pnl_Header2.time1 = Strings.Format(date_table1, "HH:mm");
                                            GetRemark(1, sp_Min[j]);
                                            addhours = addhours + 1;
                                            // The second departure must then be later than the
                                            // first within the same hour; in later hours the −1
                                            // reset lets any minute qualify.
                                            int_Start = int.Parse(Strings.Right(sp_Min[j].Trim(), 2));
                                        }
                                        else
                                        {
                                            date_table2 = DateTime.Parse(DateAndTime.Now.Year.ToString() + "/" + DateAndTime.Now.Month.ToString() + "/" + DateAndTime.Now.Day + " " + DateAndTime.Now.AddHours(i).Hour.ToString() + ":" + Strings.Right(sp_Min[j].Trim(), 2));
                                            pnl_Header2.time2 = Strings.Format(date_table2, "HH:mm");
                                            GetRemark(2, sp_Min[j]);
                                            pnl_Header2.bitmap = null;
                                            pnl_Header2.Refresh();
                                            // With both departures found the header is drawn, the
                                            // list's next-hour mark is updated and the search
                                            // ends.
                                            ReadNextTrain_TimeTable();
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        // When ten hours pass with fewer than two departures found, whatever was
                        // found is drawn.
                        pnl_Header2.bitmap = null;
                        pnl_Header2.Refresh();
                        ReadNextTrain_TimeTable();
                    }
                }
            }
            catch (Exception ex)
            {
                Error_Log("ReadNextTrain", ex.Message);
            }
        }
        /// <summary>
        /// Points the list's NextTime at the hour of the first departure, 08 for 08:20, and reloads
        /// the list only when that hour differs from temp_hour, so the list is not rebuilt on every
        /// timer tick.
        /// </summary>
        private void ReadNextTrain_TimeTable()
        {
            try
            {
                if (pnl_Header2.time1 != "")
                {
                    if (temp_hour == "")
                    {
                        tlb_Main.NextTime = Strings.Left(pnl_Header2.time1, 2);
                        tlb_Main.ReLoad();
                        temp_hour = Strings.Left(pnl_Header2.time1, 2);
                    }
                    else
                    {
                        if (Strings.Format(date_table1, "HH") != temp_hour)
                        {
                            tlb_Main.NextTime = Strings.Left(pnl_Header2.time1, 2);
                            tlb_Main.ReLoad();
                            temp_hour = Strings.Left(pnl_Header2.time1, 2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error_Log("ReadNextTrain_TimeTable", ex.Message);
            }
        }

        /// <summary>
        /// Fills the train type and destination of departure no, 1 or 2, from the token's code
        /// letters. A four-character token such as Aa12 takes the type from A's remark after its
        /// semicolon, with brackets removed, and the destination from a's remark before its
        /// semicolon; a three-character token such as A12 sets only the type. Other lengths, such
        /// as 12, leave the fields as ReadNextTrain cleared them.
        /// </summary>
        private void GetRemark(int no, string min)
        {
            try
            {
                if (min.Trim().Length == 4)
                {
                    // Letters are looked up in hash_remark exactly as read from the legend lines.
                    this.remark1 = (string)hash_remark[Strings.Mid(min.Trim(), 1, 1)];
                    this.remark2 = (string)hash_remark[Strings.Mid(min.Trim(), 2, 1)];

                    int_Start = this.remark1.IndexOf(";");
                    if (int_Start >= 0)
                    {
                        // Mid is 1-based, so start int_Start + 2 is the first character after the
                        // semicolon: "x;[Rapid]" becomes Rapid.
                        remark1 = Strings.Mid(this.remark1, int_Start + 2).Replace("[", "").Replace("]", "");
                    }

                    int int_Index = this.remark2.IndexOf(";");
                    if (int_Index >= 0)
                    {
                        // Mid(text, 1, i) is everything before the semicolon at zero-based i.
                        remark2 = Strings.Mid(this.remark2, 1, int_Index);
                    }

                    if (no == 2)
                    {
                        pnl_Header2.cate2 = remark1;
                        pnl_Header2.dest2 = remark2;
                    }
                    else
                    {
                        pnl_Header2.cate1 = remark1;
                        pnl_Header2.dest1 = remark2;
                    }
                }
                else if (min.Trim().Length == 3)
                {
                    this.remark1 = (string)hash_remark[Strings.Mid(min.Trim(), 1, 1)];
                    int_Start = this.remark1.IndexOf(";");
                    if (int_Start >= 0)
                    {
                        remark1 = Strings.Mid(this.remark1, int_Start + 2).Replace("[", "").Replace("]", "");
                    }

                    if (no == 2)
                    {
                        pnl_Header2.cate2 = remark1;
                    }
                    else
                    {
                        pnl_Header2.cate1 = remark1;
                    }

                }
            }
            catch (Exception ex)
            {
                Error_Log("GetRemark", ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Moves the selection forward from its current index, usually −1, to the first row with
        /// FLAG 1 or 5, or to the last row when there is none.
        /// </summary>
        private void DefaultSelect()
        {
            try
            {
                if (tlb_Main.ItemData != null)
                {
                    for (int i = 1; i <= tlb_Main.ItemData.Count; i++)
                    {
                        if (tlb_Main.SelectedIndex + 1 <= tlb_Main.ItemData.Count - 1)
                        {
                            tlb_Main.SelectedIndex = tlb_Main.SelectedIndex + 1;
                            this._selectIndex = tlb_Main.SelectedIndex;
                        }
                        else
                        {
                            break;
                        }
                        if ((string)tlb_Main.ItemData.Table.Rows[tlb_Main.SelectedIndex]["FLAG"] == "1" || (string)tlb_Main.ItemData.Table.Rows[tlb_Main.SelectedIndex]["FLAG"] == "5")
                        {
                            break;
                        }
                    }
                    tlb_Main.Refresh();
                }
            }
            catch (Exception ex)
            {
                Error_Log("DefaultSelect", ex.Message);
            }
        }

        private void tlb_Main_DoubleClick(object sender, System.EventArgs e)
        {

            // Row under the tap, from the scroll offset plus the Y saved at MouseDown: ScrollTop
            // 60, Y 45 and RowHeight 30 give (60 + 45) / 30 = 3.
            this._selectIndex = (tlb_Main.ScrollTop + this.Mouse_y) / tlb_Main.RowHeight;
            tm_DoubleClick();

        }
        //ダブルクリック動作
        private void tm_DoubleClick()
        {
            // Opens the row at _selectIndex: in select_table a FLAG 1 route or bookmark loads its
            // timetable through Reget_Table; in select_gps a station name is copied to the search
            // box and searched; in select_station the candidate's code is searched. Other rows and
            // modes, including departure rows in table mode, do nothing.
            try
            {
                this.tlb_Main.ScrollTop = 0;

                if (this.mode == "select_table")
                {

                    if (this.dv_DataStation != null)
                    {

                        // _selectIndex must lie inside the view; the FLAG check below then rules
                        // out heading rows.
                        if (this.dv_DataStation.Count > 0 && this.dv_DataStation.Count > this._selectIndex)
                        {
                            if ((string)dv_DataStation[this._selectIndex]["FLAG"] == "1")
                            {
                                this._tableValue = (string)dv_DataStation[this._selectIndex]["VALUE"];
                                Reget_Table();
                            }
                        }
                    }
                }
                else
                {

                    if (this.dv_Data != null)
                    {

                        if (this.dv_Data.Count > 0 && this.dv_Data.Count > this._selectIndex)
                        {
                            if ((string)dv_Data[this._selectIndex]["FLAG"] == "1")
                            {
                                switch (this.mode)
                                {
                                    case "select_gps":
                                        this.txt_Station.Text = (string)dv_Data[this._selectIndex]["VALUE"];
                                        this.sfcode = "";
                                        search_click();

                                        break;

                                    case "select_station":
                                        this.sfcode = (string)dv_Data[this._selectIndex]["VALUE"];
                                        search_click();
                                        break;

                                }
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                Error_Log("tlb_Main_DoubleClick", ex.Message);
            }
        }
        //更新処理
        private void Reget_Table()
        {
            // Opens the timetable named by _tableValue for today's day type, downloading it when
            // not cached, fills the LED header and scrolls the list to the hour of the next
            // departure.
            int cnt;
            flag_week = "";
            str_Title_Week = "";

            // Before 03:00 the previous date decides the day type, matching the three-hour shift
            // used for NowDay.
            if (DateAndTime.Now.Hour >= 0 && DateAndTime.Now.Hour <= 2)
            {
                hi = HolidayChecker.Holiday(DateAndTime.Now.AddDays(-1));
            }
            else
            {
                hi = HolidayChecker.Holiday(DateAndTime.Now);
            }

            // A holiday from HolidayChecker, or a Sunday, gives _DW2, a Saturday gives _DW1 and
            // any other day _DW0.
            if (hi.holiday != HolidayChecker.Holidays.平日)
            {
                flag_week = "_DW2";
                str_Title_Week = " 休日";
            }
            else
            {
                if (hi.week == System.DayOfWeek.Saturday)
                {
                    flag_week = "_DW1";
                    str_Title_Week = " 土曜";
                }
                else
                {
                    if (hi.week == System.DayOfWeek.Sunday)
                    {
                        flag_week = "_DW2";
                        str_Title_Week = " 休日";
                    }
                    else
                    {
                        flag_week = "_DW0";
                        str_Title_Week = " 平日";
                    }
                }
            }
            // The opened row's VALUE is a page name taken from the TimeStation link. Both the
            // cache path and the download name are derived from it, also on the reload at 03:00.
            this.File_Path = GetAssemblyDirectory() + "\\data\\" + Path.GetFileNameWithoutExtension(this._tableValue).Replace("_DW0", "").Replace("_DW1", "").Replace("_DW2", "") + flag_week + ".tbl";
            Down_Url = this._tableValue.Replace(".tbl", "").Replace(".shtml", "") + flag_week + ".shtml";

            if (!File.Exists(this.File_Path))
            {
                GetTimetable("http://timetable.ekitan.com/train/TimeStation/", Down_Url, false);
            }
            pnl_Header2.bitmap = null;
            ReadTimetable(File_Path);
            pnl_Header.Visible = false;
            pnl_Header2.Title = str_title.Trim();
            pnl_Header2.Mode = false;
            pnl_Header2.Visible = true;
            date_table1 = DateTime.Parse("2000/01/01 00:00");
            date_table2 = DateTime.Parse("2000/01/01 00:00");
            // mode is set before ReadNextTrain, which needs table mode.
            this.mode = "table";
            this.menu_Action.Enabled = true;

            ReadNextTrain();
            // Finds the hour row of the first departure: time1 08:20 gives 08, then 8, matching
            // the row named 8 plus the hour suffix; the list scrolls so that row is on top and the
            // row before it is selected, or to the end when it cannot scroll that far. The last
            // row is not checked, and nothing moves when no departure was found.
            for (cnt = 0; cnt < dv_Data.Count - 1; cnt++)
            {
                time = Strings.Left(pnl_Header2.time1, 2);
                if (Strings.Left(time, 1) == "0")
                {
                    // The leading zero is dropped to match hour rows whose NAME uses the hour
                    // without one.
                    time = Strings.Mid(time, 2);
                }

                if ((string)dv_Data[cnt]["NAME"] == time + "時")
                {
                    if (tlb_Main.RowsHeight - tlb_Main.Height >= tlb_Main.RowHeight * cnt)
                    {
                        tlb_Main.ScrollTop = tlb_Main.RowHeight * cnt;
                        tlb_Main.SelectedIndex = cnt - 1;
                        this._selectIndex = cnt - 1;
                    }
                    else if (tlb_Main.RowsHeight - tlb_Main.Height < 0)
                    {
                        tlb_Main.ScrollTop = 0;
                    }
                    else
                    {
                        tlb_Main.ScrollTop = tlb_Main.RowsHeight - tlb_Main.Height;
                        // At the end of the list the selection comes from the maximum scroll: with
                        // 600 pixels of scroll and 30-pixel rows it is 600 / 30 − 1 = 19.
                        tlb_Main.SelectedIndex = (tlb_Main.RowsHeight - tlb_Main.Height) / tlb_Main.RowHeight - 1;
                        this._selectIndex = (tlb_Main.RowsHeight - tlb_Main.Height) / tlb_Main.RowHeight - 1;
                    }
                    break;
                }
            }
        }
        #region 更新系
        /// <summary>
        /// Records the tap position and the current selection for a following double tap.
        /// </summary>
        private void tlb_Main_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            tlb_Main.Focus();
            this.Mouse_y = e.Y;
            this._selectIndex = tlb_Main.SelectedIndex;
        }
        /// <summary>
        /// Each tick only re-evaluates the next departures; ReadNextTrain returns at once outside
        /// table mode.
        /// </summary>
        private void Table_Timer_Tick(object sender, System.EventArgs e)
        {
            ReadNextTrain();
        }

        #endregion

        #region コンバータ系

        /// <summary>
        /// Percent-encodes the bytes of s in the given encoding: space becomes +, ASCII digits and
        /// letters stay, and every other byte becomes %XX in upper-case hex, so "a b-1" gives
        /// a+b%2D1 and each byte of a multibyte character is escaped separately.
        /// </summary>
        private string UrlEncode(string s, Encoding enc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in enc.GetBytes(s))
            {
                if (b == ' ')
                {
                    sb.Append('+');
                }
                else if (
                    (b >= '0' && b <= '9') ||    // 数字
                    (b >= 'A' && b <= 'Z') ||    // 英大文字
                    (b >= 'a' && b <= 'z'))      // 英小文字
                {
                    sb.Append((char)b);
                }
                else
                {
                    sb.Append("%" + b.ToString("X2"));
                }
            }
            return sb.ToString();
        }
        #endregion

        #region 共通処理

        /// <summary>
        /// Folder of the running executable; bookmark.txt, config.xml, Error_Log.txt and the data
        /// cache folder all live there.
        /// </summary>
        private static string GetAssemblyDirectory()
        {
            Assembly myAssm = Assembly.GetExecutingAssembly();
            return Path.GetDirectoryName(myAssm.Location);
        }

        /// <summary>
        /// Reads LogicalPixelsY from the display key in the registry and defaults to 96 when the
        /// key is missing; a missing or non-integer value makes the cast throw, and the exception
        /// is passed on to the caller.
        /// </summary>
        private static int CheckResolution()
        {
            int val = 96;
            Microsoft.Win32.RegistryKey rk = null;
            try
            {
                rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System\GWE\Display", false);
                if (rk == null)
                {
                    val = 96;
                }
                else
                {
                    val = (int)rk.GetValue("LogicalPixelsY");
                    rk.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return val;
        }
        /// <summary>
        /// Appends "time,place,message" to Error_Log.txt, replacing commas in the message with
        /// full-width commas and newlines with full-width spaces so each entry stays one
        /// comma-separated line; a write failure is rethrown to the caller.
        /// </summary>
        private void Error_Log(string place, string message)
        {
            string path_Folder = GetAssemblyDirectory();
            string str = "";
            try
            {

                str = DateAndTime.Now + "," + place + "," + message.Replace(",", "，").Replace("\n", "　") + "\n";
                using (StreamWriter sw = new StreamWriter(path_Folder + "\\Error_Log.txt", true, Encoding.GetEncoding("shift_jis")))
                {
                    sw.Write(str);
                }
            }
            catch (Exception ex1)
            {
                throw ex1;
            }
        }

        #endregion

        //非同期のGPSデータから最寄り駅を検索
        protected void gps_LocationChanged(object sender, Microsoft.WindowsMobile.gps.Location.LocationChangedEventArgs args)
        {
            // Stores the fix and runs UpdateData through Invoke so the button is changed on the UI
            // thread; errors are ignored.
            try
            {
                position = args.Position;
                this.Invoke(updateDataHandler);
            }
            catch (Exception ex)
            {
            }
        }

        //デバイスの接続状況を取得
        private void gps_DeviceStateChanged(object sender, Microsoft.WindowsMobile.gps.Location.DeviceStateChangedEventArgs args)
        {
            // Same pattern for device state changes; null states are ignored.
            try
            {
                if (args.DeviceState != null)
                {
                    device = args.DeviceState;
                    this.Invoke(updateDataHandler);
                }
            }
            catch (Exception ex)
            {
            }
        }

        //GPSのデバイスの状況により最寄り駅ボタンの動作を変化
        private void UpdateData(object sender, System.EventArgs args)
        {
            // Nothing changes while the GPS is closed. Otherwise the final state follows position:
            // a fix with valid latitude and longitude enables the nearby-station search, an
            // invalid fix shows satellites used over satellites in view, such as GPS(2/7), and no
            // fix at all shows the not-detected text.
            try
            {
                if (gps.Opened)
                {
                    if (device != null)
                    {
                        btn_GpsSearch.Text = "GPS未検出";
                        btn_GpsSearch.Enabled = false;
                    }

                    if (position != null)
                    {
                        if (position.LatitudeValid && position.LongitudeValid)
                        {
                            btn_GpsSearch.Text = "最寄駅検索";
                            btn_GpsSearch.Enabled = true;
                        }
                        else
                        {
                            btn_GpsSearch.Text = "GPS(" + position.SatelliteCount.ToString() + "/" + position.SatellitesInViewCount.ToString() + ")";
                            btn_GpsSearch.Enabled = false;
                        }
                    }
                    else
                    {
                        btn_GpsSearch.Text = "GPS未検出";
                        btn_GpsSearch.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Error_Log("UpdateData", ex.Message);
            }
        }

    }
}
