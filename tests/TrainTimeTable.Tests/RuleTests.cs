/*
 * Checks the private steps that the jobs rest on: GetTimetable writing a .tbl, ReadTimetable
 * turning one into rows, GetRemark, and the board picking the next two departures. Most tests
 * write their own rule_DW0.tbl through WriteTbl, in Shift_JIS, in the layout the reader expects.
 * That layout is a stamp line, an empty line, the remark lines and then the given body.
 * ReadTimetable and Weekday are called directly, and their results are read from FormMain's fields
 * and the board.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TrainTimeTable.Tests
{
    /// <summary>The rules the timetable jobs rest on: the .tbl format, its reading, remarks and the next departures.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Each remark line is letter:name;label. Upper-case letters name a train type and
        /// lower-case ones a destination, so Aa02 is type A, destination a, minute 02.
        /// </summary>
        private const string Remarks = "A:快速;[快速]\nB:特急;[特急]\na:高尾;高尾行\nb:青梅;青梅行\n";

        private static string WriteTbl(string body)
        {
            string path = Path.Combine(App.Dir, "data", "rule_DW0.tbl");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ";作成日時\n\n" + Remarks + body, App.ShiftJis);
            return path;
        }

        [Fact]
        public void FetchedPagesAreWrittenWithOneLetterPerTypeAndDestination()
        {
            using (App app = new App())
            {
                foreach (string page in new[] { "1001-1_DW0", "1001-1_DW1", "1001-1_DW2" })
                {
                    app.Call("GetTimetable", "http://timetable.ekitan.com/train/TimeStation/", page + ".shtml", false);
                    string[] lines = App.Read(Path.Combine(App.Dir, "data", page + ".tbl")).Split('\n');
                    Assert.StartsWith(";作成日時：", lines[0]);
                    // After the remark lines come the day header and a # title line naming
                    // station, line, direction and day. Hour lines run from 5 to 0 and keep the
                    // page's order within an hour, as in "7: Bc00 Aa02 Ab07".
                    Assert.Equal(new[] { "A:快速;[快速]", "B:特急;[特急]", "a:高尾;高尾行", "b:青梅;青梅行", "c:松本;松本行" }, lines.Skip(2).Take(5));
                    string day = page.EndsWith("0") ? "[MON][TUE][WED][THU][FRI]\n# " + "東京駅 JR中央線快速 高尾方面  平日" : page.EndsWith("1") ? "[SAT]\n# 東京駅 JR中央線快速 高尾方面  土曜" : "[SUN][HOL]\n# 東京駅 JR中央線快速 高尾方面  休日";
                    Assert.Equal(day, lines[8] + "\n" + lines[9]);
                    Assert.Equal("5:", lines[10].Substring(0, 2));
                    Assert.Contains(lines, line => line.StartsWith("7: Bc00 Aa02 Ab07 "));
                    Assert.Equal("0:", lines.Last().Substring(0, 2));
                }
            }
        }

        [Fact]
        public void ReadTimetableMakesHourRowsByDayTypeAndWrapsMinutes()
        {
            using (App app = new App())
            {
                app.Call("ReadTimetable", WriteTbl("[MON][TUE][WED][THU][FRI]\n# 駅 線 平日\n5: Aa01 02 03 04 05 06 07 08 09 10 11\n[SAT]\n6: A12\n[SUN][HOL]\n7: 13\n[SAT][SUN][HOL]\n8: Bb14\n"));
                // Minutes wrap into rows of int_width / 30 entries. With an int_width of 240 that
                // is 8 per row, so the 11 entries for hour 5 make rows of 8 and 3.
                int perRow = app.Get<int>("int_width") / 30;
                string[] minutes = "Aa01 02 03 04 05 06 07 08 09 10 11".Split(' ');
                // Hour rows carry the day-type flag and the bare hour as VALUE, while minute rows
                // carry flag 5 and the two-digit hour. A [SAT][SUN][HOL] block gives flag 4.
                var expected = new[] { "2 5時 5" }
                    .Concat(Enumerable.Range(0, (minutes.Length + perRow - 1) / perRow).Select(i => "5 " + string.Join(" ", minutes.Skip(i * perRow).Take(perRow)) + "  05"))
                    .Concat(new[] { "3 6時 6", "5 A12  06", "4 7時 7", "5 13  07", "4 8時 8", "5 Bb14  08" });
                Assert.Equal(expected, app.Get<DataTable>("dt_Data").Rows.Cast<DataRow>().Select(r => r["FLAG"] + " " + r["NAME"] + " " + r["VALUE"]));
                // The # line becomes str_title without the #, keeping its leading space.
                Assert.Equal(" 駅 線 平日", app.Get<string>("str_title"));
                // hash_remark is keyed by the letter and keeps name;label as its value.
                Assert.Equal("高尾;高尾行", app.Get<Hashtable>("hash_remark")["a"]);
            }
        }

        [Fact]
        public void GetRemarkShowsTypeAndDestinationByEntryLength()
        {
            using (App app = new App())
            {
                app.Call("ReadTimetable", WriteTbl(""));
                // The first argument is the board slot (1 or 2). A four-character entry sets both
                // type and destination, while a three-character one sets the type and leaves the
                // destination empty.
                app.Call("GetRemark", 1, "Ba05");
                app.Call("GetRemark", 2, "A07");
                Assert.Equal(new[] { "特急", "高尾", "快速", "" }, new[] { app.Board.cate1, app.Board.dest1, app.Board.cate2, app.Board.dest2 });
                app.Board.cate1 = "";
                app.Board.dest1 = "";
                // A bare minute leaves slot 1's type and destination empty.
                app.Call("GetRemark", 1, "09");
                Assert.Equal("", app.Board.cate1 + app.Board.dest1);
            }
        }

        [Fact]
        public void TheBoardTakesTheNextTwoDeparturesAcrossAnHourBoundary()
        {
            // Waits until more than two minutes remain in the hour, so that the departures later
            // this hour are still ahead when Weekday runs.
            while (DateTime.Now.Minute >= 58 || DateTime.Now.Second >= 50)
            {
                Thread.Sleep(1000);
            }
            DateTime now = DateTime.Now;
            DateTime next = now.AddHours(1);
            using (App app = new App())
            {
                // The departure in the current minute is not taken, so the board must show :59 and
                // then the next hour's :00. For example, at 14:20 the board shows 14:59 (快速, 高尾)
                // and 15:00 (特急, 青梅).
                app.Set("File_Path", WriteTbl(string.Format("[MON][TUE][WED][THU][FRI]\n# 駅 線 平日\n{0}: Aa{1:00} Aa59\n{2}: Bb00 Aa30\n", now.Hour, now.Minute, next.Hour)));
                app.Call("Weekday");
                // When the current hour is 2 or 3, the board stays empty for this file and the
                // test ends there.
                if (now.Hour == 2 || now.Hour == 3)
                {
                    Assert.Equal("", app.Board.time1 + app.Board.time2);
                    return;
                }
                Assert.Equal(new[] { now.ToString("HH") + ":59", "快速", "高尾", next.ToString("HH") + ":00", "特急", "青梅" },
                    new[] { app.Board.time1, app.Board.cate1, app.Board.dest1, app.Board.time2, app.Board.cate2, app.Board.dest2 });
                Assert.Equal(now.ToString("HH"), app.List.NextTime);
            }
        }
    }
}
