/*
 * Drives the user-facing jobs end to end through App: station search and its errors, opening a
 * direction and caching its day timetable, switching day types, refetching, export, bookmarks,
 * header modes, GPS search, keys and touch. Each test starts from a cleaned directory. It asserts
 * on list rows as "FLAG NAME", on FormMain's mode string, on files under App.Dir and on the
 * message texts the answerer recorded. The expected stations, rows, minutes and remark letters are
 * those the server reached through http_proxy returns. Several checks also follow the clock,
 * through TodaysPage and the board's hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using PublicHoliday;
using Xunit;

namespace TrainTimeTable.Tests
{
    /// <summary>The jobs against the stand-in site (tests/run.sh starts it and sets http_proxy).</summary>
    public class JobTests
    {
        private const string Title = "東京駅 JR中央線快速 高尾方面";

        /// <summary>The day type by the calendar rule, the service day starting at 03:00.</summary>
        private static string TodaysPage()
        {
            // Before 03:00 the previous day still applies. At 01:30 on a Saturday, day is the
            // Friday, and if that Friday is not a public holiday the page is 1001-1_DW0.
            DateTime day = DateTime.Now.Hour < 3 ? DateTime.Now.AddDays(-1) : DateTime.Now;
            // The holiday and Sunday check comes first, so a Saturday that is a public holiday
            // gives DW2, not DW1.
            if (new JapanPublicHoliday().IsPublicHoliday(day.Date) || day.DayOfWeek == DayOfWeek.Sunday)
            {
                return "1001-1_DW2";
            }
            return day.DayOfWeek == DayOfWeek.Saturday ? "1001-1_DW1" : "1001-1_DW0";
        }

        private static App OpenTimetable()
        {
            App app = new App();
            app.Search("東京");
            app.Open("高尾方面");
            return app;
        }

        [Fact]
        public void SearchShowsLinesCandidatesOrTheReason()
        {
            using (App app = new App())
            {
                TextBox box = app.Get<TextBox>("txt_Station");
                box.Focus();
                // Enter in the empty station box only moves focus to the search button; it does
                // not search.
                app.Key(Keys.Enter);
                Assert.True(app.Get<Button>("btn_StationSearch").Focused);

                app.Search("東京");
                // FLAG 0 marks heading rows and FLAG 1 selectable ones, so each line name is a
                // heading followed by its directions.
                Assert.Equal(new[] { "0 路線を選択してください。", "0 JR中央線快速", "1 高尾方面", "0 JR東海道線", "1 熱海方面" }, app.Rows());

                app.Search("新宿");
                // 新宿 matches more than one station, so the list offers candidate stations (mode
                // select_station) instead of lines, and opening one searches that station.
                Assert.Equal("select_station", app.Mode);
                Assert.Equal(new[] { "0 駅候補があります。", "1 新宿", "1 新宿三丁目" }, app.Rows());
                app.Open("新宿三丁目");
                Assert.Equal(new[] { "0 路線を選択してください。", "0 都営新宿線", "1 本八幡方面", "1 笹塚方面" }, app.Rows());

                // An unknown name, an empty name and a failed connection each end in one message
                // box, and the three are checked in order at the end.
                app.Search("大阪");
                app.Search("");
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                // The default proxy points at a local port so the request cannot connect. It is
                // restored in finally so that later searches reach the server again.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
                try
                {
                    app.Search("東京");
                }
                finally
                {
                    WebRequest.DefaultWebProxy = proxy;
                }
                Assert.Equal(new[] { "駅が見つかりませんでした", "駅名を入力してください。", "ネットワークの接続に失敗しました。" }, app.Messages);
            }
        }

        [Fact]
        public void OpeningADirectionCachesTheDaysTimetableAndShowsTheNextDepartures()
        {
            using (App app = OpenTimetable())
            {
                string page = TodaysPage();
                string tbl = Path.Combine(App.Dir, "data", page + ".tbl");
                // Hour heading rows carry the day type as their flag: 2 for DW0, 3 for DW1 and 4
                // for DW2.
                string hourFlag = page.EndsWith("0") ? "2" : page.EndsWith("1") ? "3" : "4";
                Assert.Equal("table", app.Mode);
                List<string> rows = app.Rows();
                Assert.Equal(hourFlag + " 5時", rows[0]);
                // Minute rows have FLAG 5, and the first departure at 5 o'clock is Aa02, meaning
                // type A, destination a, minute 02.
                Assert.StartsWith("5 Aa02 ", rows[1]);
                // The day's rows run past midnight, so a 0 o'clock heading is also present.
                Assert.Contains(hourFlag + " 0時", rows);

                Assert.True(app.Board.Visible);
                Assert.StartsWith(Title, app.Board.Title);
                // The board is checked only between 05:00 and 21:00, where the test expects two
                // more departures that day.
                if (DateTime.Now.Hour >= 5 && DateTime.Now.Hour < 21)
                {
                    Assert.Matches("^[0-9]{2}:[0-9]{2}$", app.Board.time1);
                    // Ordinal comparison of HH:mm strings orders times within one day: "07:02"
                    // sorts before "07:07".
                    Assert.True(string.CompareOrdinal(app.Board.time1, app.Board.time2) < 0);
                    Assert.Contains(app.Board.cate1, new[] { "快速", "特急" });
                    Assert.Contains(app.Board.dest2, new[] { "高尾", "青梅", "松本" });
                    // NextTime holds only the hour of the first departure, for example "07" for a
                    // time1 of "07:02".
                    Assert.Equal(app.Board.time1.Substring(0, 2), app.List.NextTime);
                }

                app.Set("_selectIndex", 4); // a timetable row, as the keys and the scroll to the next departure leave it
                // Emptying NowDay makes the tick take its day check again, which must land on
                // today's page and title once more.
                app.Set("NowDay", "");
                app.Call("Table_Timer_Tick", app.Form, EventArgs.Empty);
                // Backslashes in the program's path are turned into slashes so that it compares
                // with Path.Combine here.
                Assert.Equal(tbl, app.Get<string>("File_Path").Replace('\\', '/'));
                Assert.StartsWith(Title, app.Board.Title);

                // Going back and reopening the direction must reuse today's cached .tbl, so its
                // write time must not change.
                DateTime written = File.GetLastWriteTimeUtc(tbl);
                app.Key(Keys.Left);
                Assert.Equal("select_table", app.Mode);
                Assert.Contains("1 高尾方面", app.Rows());
                // The pause of more than a second makes a rewrite show in the write time even on a
                // file system that stores times to the second.
                Thread.Sleep(1100);
                app.Open("高尾方面");
                Assert.Equal(written, File.GetLastWriteTimeUtc(tbl));
                // From the timetable, menu_Back returns to the direction list (select_table) and
                // shows the search header again.
                app.Click("menu_Back");
                Assert.Equal("select_table", app.Mode);
                Assert.True(app.Get<UserControlPanel>("pnl_Header").Visible);
            }
        }

        [Fact]
        public void DayTypeSwitchesByMenuAndKeys()
        {
            using (App app = OpenTimetable())
            {
                // Each step is either a menu (with Keys.None) or a key (with an empty menu name),
                // followed by the file suffix it must load and the first row expected. The keys S,
                // D and A select Saturday, holiday and weekday, as the menus do, and each choice
                // must leave its .tbl on disk.
                var steps = new[] { Tuple.Create("menu_Saturday", Keys.None, "_DW1", "3 5時"), Tuple.Create("menu_Holiday", Keys.None, "_DW2", "4 5時"),
                    Tuple.Create("menu_Weekday", Keys.None, "_DW0", "2 5時"), Tuple.Create("", Keys.S, "_DW1", "3 5時"),
                    Tuple.Create("", Keys.D, "_DW2", "4 5時"), Tuple.Create("", Keys.A, "_DW0", "2 5時") };
                foreach (var step in steps)
                {
                    if (step.Item1 != "")
                    {
                        app.Click(step.Item1);
                    }
                    else
                    {
                        app.Key(step.Item2);
                    }
                    Assert.Equal(Path.Combine(App.Dir, "data", "1001-1" + step.Item3 + ".tbl"), app.Get<string>("File_Path").Replace('\\', '/'));
                    Assert.True(File.Exists(app.Get<string>("File_Path")));
                    Assert.Equal(step.Item4, app.Rows()[0]);
                }
                // After the loop the weekday page is shown, with a train every 10 minutes at 5
                // o'clock; the Saturday page has one every 15.
                Assert.Equal("5 Aa02 Aa12 Aa22 Aa32 Aa42 Aa52 ", app.Rows()[1]);
                app.Click("menu_Saturday");
                Assert.Equal("5 Aa02 Aa17 Aa32 Aa47 ", app.Rows()[1]);
            }
        }

        [Fact]
        public void RefetchReplacesTheCachedFile()
        {
            using (App app = OpenTimetable())
            {
                string tbl = app.Get<string>("File_Path");
                // The cached file is cut down to one hour with one plain minute. A refetch that
                // did not rewrite it would leave no remark line and no Aa02.
                File.WriteAllText(tbl, "5: 00\n", App.ShiftJis);
                app.Click("menu_ReGet");
                Assert.Contains("A:快速;[快速]", App.Read(tbl));
                Assert.StartsWith("5 Aa02 ", app.Rows()[1]);
            }
        }

        [Fact]
        public void NextTrainExportHoldsAllThreeDayTypesWithOneRemarkBlock()
        {
            string target = Path.Combine(App.Dir, "export.tbl");
            File.Delete(target);
            using (App app = OpenTimetable())
            {
                // The save dialog proposes station, line and direction joined by underscores. The
                // test finds the file-name box as the one combo box ending in .tbl, points it at
                // target and presses Save.
                app.OnDialog = dialog =>
                {
                    Assert.Equal("東京駅_JR中央線快速_高尾方面.tbl", dialog.Controls.OfType<ComboBox>().Single(c => c.Text.EndsWith(".tbl")).Text);
                    dialog.Controls.OfType<ComboBox>().Single(c => c.Text.EndsWith(".tbl")).Text = target;
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                };
                app.Click("menu_NextTrain");
                string[] lines = App.Read(target).Split('\n');
                // The export merges the three day pages: each day header appears once, and the
                // remark letter lines appear once in order rather than once per page.
                Assert.Equal(1, lines.Count(l => l == "[MON][TUE][WED][THU][FRI]"));
                Assert.Equal(1, lines.Count(l => l == "[SAT]"));
                Assert.Equal(1, lines.Count(l => l == "[SUN][HOL]"));
                Assert.Equal(new[] { "A:快速;[快速]", "B:特急;[特急]", "a:高尾;高尾行", "b:青梅;青梅行", "c:松本;松本行" }, lines.Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, "^[a-zA-Z]:")));
                // A refetch afterwards must leave the exported file in place.
                app.Click("menu_ReGet");
                Assert.True(File.Exists(target));

                // Cancelling the save ends in one message. Because Messages then holds only that
                // message, the successful export above showed none.
                app.OnDialog = dialog => dialog.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
                app.Click("menu_NextTrain");
                Assert.Equal(new[] { "キャンセルしました" }, app.Messages);
            }
        }

        [Fact]
        public void BookmarksAreAddedListedOpenedAndDeleted()
        {
            string file = Path.Combine(App.Dir, "bookmark.txt");
            using (App app = OpenTimetable())
            {
                // Adding twice keeps a single CRLF line of "file,title", and the second add only
                // reports that the entry exists. The file is stored without the _DW suffix, so
                // opening the bookmark later loads today's day type.
                app.Click("menu_AddBookmark");
                app.Click("menu_AddBookmark");
                Assert.Equal("1001-1.tbl," + Title + "\r\n", App.Read(file));

                // B lists the bookmarks under a FLAG 0 heading.
                app.Key(Keys.B);
                Assert.Equal(new[] { "0 ブックマーク", "1 " + Title }, app.Rows());
                app.Open(Title);
                Assert.Equal("table", app.Mode);
                Assert.EndsWith(TodaysPage() + ".tbl", app.Get<string>("File_Path"));

                // menu_Bookmark selects the first bookmark, at index 1 below the heading.
                app.Click("menu_Bookmark");
                Assert.Equal(1, app.List.SelectedIndex);
                app.Click("menu_DelBookmark");
                // Deleting the only bookmark leaves an empty file rather than removing it.
                Assert.Equal("", App.Read(file));
                Assert.Equal(new[] { "追加しました", "既に追加されています", "削除しました", "1件も登録されていません" }, app.Messages);
            }
        }

        [Fact]
        public void HeaderModesByMenuAndKeys()
        {
            using (App app = new App())
            {
                UserControlPanel search = app.Get<UserControlPanel>("pnl_Header");
                // Only menu_Led shows the board, only menu_Search shows pnl_Header in its search
                // mode, and menu_NoPanel shows neither.
                foreach (string menu in new[] { "menu_Led", "menu_NoPanel", "menu_Search" })
                {
                    app.Click(menu);
                    Assert.Equal(menu == "menu_Led", app.Board.Visible);
                    Assert.Equal(menu == "menu_Search", search.Visible && search.Mode);
                }
                // With the list focused, the keys W, E and Q act as menu_Led, menu_NoPanel and
                // menu_Search, and Q also moves focus to the station box.
                app.List.Focus();
                foreach (Keys key in new[] { Keys.W, Keys.E, Keys.Q })
                {
                    app.Key(key);
                    Assert.Equal(key == Keys.W, app.Board.Visible);
                    Assert.Equal(key == Keys.Q, search.Visible && search.Mode);
                }
                // Once the station box has focus, W no longer switches the header.
                Assert.True(app.Get<TextBox>("txt_Station").Focused);
                app.Key(Keys.W);
                Assert.True(search.Visible && search.Mode);
            }
        }

        [Fact]
        public void GpsSearchListsTheNearestStationsAndSearchesTheChosenOne()
        {
            // The GPS device reads its fix from GPS_POSITION, so the variable is set before any
            // search. It is cleared in finally so that other tests get no fix.
            Environment.SetEnvironmentVariable("GPS_POSITION", "35.6896,139.7006");
            try
            {
                using (App app = new App())
                {
                    app.Search("新宿");
                    app.Open("新宿三丁目");
                    // From this fix the search lists the nearest stations as selectable rows in
                    // mode select_gps.
                    app.Click("btn_GpsSearch");
                    Assert.Equal("select_gps", app.Mode);
                    Assert.Equal(new[] { "0 最寄駅を選択", "1 新宿", "1 新宿三丁目" }, app.Rows());
                    // Choosing a station only copies its name into the station box.
                    app.Open("新宿");
                    Assert.Equal("新宿", app.Get<TextBox>("txt_Station").Text);
                    app.Open("新宿"); // by name, 新宿 also matches 新宿三丁目: the candidates come first, as from the button
                    Assert.Contains("0 JR中央線快速", app.Rows());
                }
                // This second fix yields no nearest station, so the search ends in a single
                // message.
                Environment.SetEnvironmentVariable("GPS_POSITION", "34.7025,135.4959");
                using (App app = new App())
                {
                    app.Click("btn_GpsSearch");
                    Assert.Equal(new[] { "最寄駅が見つかりませんでした" }, app.Messages);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("GPS_POSITION", null);
            }
        }

        [Fact]
        public void KeysMoveBetweenSelectableRowsAndBackToTheHeader()
        {
            using (App app = new App())
            {
                app.Search("東京");
                // The pointer click selects row 2 (高尾方面) and focuses the list as a user would.
                App.ClickWithPointer(app.List, app.List.RowHeight * 2 + 5);
                Assert.Equal(2, app.List.SelectedIndex);
                // Down skips the heading at index 3 to reach 4. Up from 2 finds no selectable row
                // above, so it clears the selection and hands focus back to the search button.
                app.Key(Keys.Down);
                Assert.Equal(4, app.List.SelectedIndex);
                app.Key(Keys.Up);
                Assert.Equal(2, app.List.SelectedIndex);
                app.Key(Keys.Up);
                Assert.Equal(-1, app.List.SelectedIndex);
                Assert.True(app.Get<Button>("btn_StationSearch").Focused);
                app.Key(Keys.Down);
                Assert.True(app.List.Focused);
                App.ClickWithPointer(app.List, app.List.RowHeight * 4 + 5);
                Assert.Equal(4, app.List.SelectedIndex);
                // Enter on row 4 opens 熱海方面, as the board title shows.
                app.Key(Keys.Enter);
                Assert.StartsWith("東京駅 JR東海道線 熱海方面", app.Board.Title);
            }
        }

        [Fact]
        public void TouchSelectsScrollsFlicksDragsTheBarAndDoubleTapOpens()
        {
            using (App app = new App())
            {
                app.Search("東京");
                int row = app.List.RowHeight;
                // A press and release at the same point on row 2 select it, and a double click
                // then opens the direction.
                app.Touch("OnMouseDown", 20, row * 2 + 5);
                app.Touch("OnMouseUp", 20, row * 2 + 5);
                Assert.Equal(2, app.List.SelectedIndex);
                typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(app.List, new object[] { EventArgs.Empty });
                App.Pump();
                Assert.Equal("table", app.Mode);

                // While the finger is down, a 30-pixel drag upward scrolls the list by the same 30
                // pixels.
                app.List.ScrollTop = 0;
                app.Touch("OnMouseDown", 20, 150);
                app.Touch("OnMouseMove", 20, 120);
                Assert.Equal(30, app.List.ScrollTop);
                app.Touch("OnMouseMove", 20, 110);
                app.Touch("OnMouseMove", 20, 100);
                // Moving quickly at the end and releasing 80 ms later counts as a flick: the list
                // keeps scrolling during the pump to beyond the 50 pixels dragged, over 60.
                Thread.Sleep(80);
                app.Touch("OnMouseUp", 20, 100);
                App.Pump(500);
                Assert.True(app.List.ScrollTop > 60);

                // A tap near the right edge jumps to a position in proportion to the tap. With a
                // Height of 212, the tap at 106 on a 200-pixel track sets ScrollTop to RowsHeight
                // × 0.53.
                app.Touch("OnMouseDown", app.List.Width - 5, app.List.Height / 2);
                app.Touch("OnMouseUp", app.List.Width - 5, app.List.Height / 2);
                Assert.Equal((int)(app.List.RowsHeight * ((double)(app.List.Height / 2) / (app.List.Height - 12))), app.List.ScrollTop);
            }
        }
    }
}
