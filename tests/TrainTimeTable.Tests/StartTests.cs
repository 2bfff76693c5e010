using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TrainTimeTable.Tests
{
    /// <summary>
    /// xUnit tests that start the program through the App helper and check the start screen, saved
    /// settings, the GPS button, keyboard focus, menus and the error log.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartShowsTheSearchHeaderAndDrawsTheBookmarkListWithoutAnErrorLog()
        {
            App.Clean();
            // One bookmark line in "file,label" form is written in App.ShiftJis with CRLF, so
            // Rows() must show the header row "0 ブックマーク" followed by "1" and that label.
            File.WriteAllText(Path.Combine(App.Dir, "bookmark.txt"), "1001-1.tbl,東京駅 JR中央線快速 高尾方面\r\n", App.ShiftJis);
            using (App app = new App(false))
            {
                UserControlPanel header = app.Get<UserControlPanel>("pnl_Header");
                Assert.True(header.Visible && header.Mode);
                Assert.Equal("駅名", header.Title);
                Assert.Equal(new[] { "メニュー", "アクション" }, app.Form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
                Assert.Equal(new[] { "0 ブックマーク", "1 東京駅 JR中央線快速 高尾方面" }, app.Rows());

                // The list is rendered off-screen, and the pixel at its horizontal centre, two
                // pixels above the bottom edge, must be white.
                using (Bitmap shot = new Bitmap(app.List.Width, app.List.Height))
                {
                    app.List.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                    Assert.Equal(Color.White.ToArgb(), shot.GetPixel(shot.Width / 2, shot.Height - 2).ToArgb());
                }
                // No Error_Log.txt may exist after the start and the list drawing.
                Assert.False(File.Exists(Path.Combine(App.Dir, "Error_Log.txt")));
            }
        }

        [Fact]
        public void SettingsAreSavedToConfigXmlAndReadAtTheNextStart()
        {
            // The callback stores the chosen font name here so the second start can compare it
            // against ClassConfig.RemarkFont.
            string font = null;
            using (App app = new App())
            {
                Assert.True(app.Get<Button>("btn_GpsSearch").Visible);
                // The handler is set before menu_Config is clicked, so it is ready when the dialog
                // opens; it clears both check boxes, picks the last font entry and accepts through
                // the dialog's AcceptButton.
                app.OnDialog = dialog =>
                {
                    FormConfig config = (FormConfig)dialog;
                    config.chk_Remark.Checked = false;
                    config.chk_UseGps.Checked = false;
                    config.cmb_RemarkFont.SelectedIndex = config.cmb_RemarkFont.Items.Count - 1;
                    font = (string)config.cmb_RemarkFont.SelectedItem;
                    ((Button)config.AcceptButton).PerformClick();
                };
                app.Click("menu_Config");
                Assert.Equal(new[] { "正常に保存されました。" }, app.Messages);
            }
            // A fresh App must read the saved values back, and with UseGps off the GPS search
            // button is hidden.
            using (App app = new App(false))
            {
                ClassConfig config = app.Get<ClassConfig>("cls");
                Assert.False(config.Remark);
                Assert.False(config.UseGps);
                Assert.Equal(font, config.RemarkFont);
                Assert.False(app.Get<Button>("btn_GpsSearch").Visible);
            }
        }

        [Fact]
        public void GpsButtonFollowsTheDeviceFix()
        {
            // With GPS_POSITION unset there is no fix: the button reads "GPS(0/0)" and is
            // disabled. With a comma-separated pair it reads "最寄駅検索" and is enabled.
            Environment.SetEnvironmentVariable("GPS_POSITION", null);
            using (App app = new App())
            {
                Button gps = app.Get<Button>("btn_GpsSearch");
                Assert.Equal("GPS(0/0)", gps.Text);
                Assert.False(gps.Enabled);
            }
            Environment.SetEnvironmentVariable("GPS_POSITION", "35.6896,139.7006");
            try
            {
                using (App app = new App())
                {
                    Button gps = app.Get<Button>("btn_GpsSearch");
                    Assert.Equal("最寄駅検索", gps.Text);
                    Assert.True(gps.Enabled);
                }
            }
            finally
            {
                // Resetting in finally keeps later tests free of a fix even when an assertion
                // fails.
                Environment.SetEnvironmentVariable("GPS_POSITION", null);
            }
        }

        [Fact]
        public void DownInTheStationBoxMovesFocusToTheNextControl()
        {
            using (App app = new App())
            {
                TextBox box = app.Get<TextBox>("txt_Station");
                App.ClickWithPointer(box);
                Assert.True(box.Focused);
                app.Key(Keys.Down);
                // Pumping for 500 ms lets the Down key be handled before focus is checked.
                App.Pump(500);
                Assert.True(app.Get<Button>("btn_StationSearch").Focused);
            }
        }

        [Fact]
        public void VersionIsShownAndCloseEndsTheProgram()
        {
            using (App app = new App())
            {
                app.Click("menu_Version");
                Assert.StartsWith("TrainTimeTable ver.", app.Messages.Single());
                app.Click("menu_Close");
                // The form counts as closed if it is either disposed or hidden.
                Assert.True(app.Form.IsDisposed || !app.Form.Visible);
            }
        }

        [Fact]
        public void CaughtErrorsAreAppendedToTheErrorLog()
        {
            using (App app = new App())
            {
                // Clicking menu_Back at start must end in a caught error whose log line holds the
                // handler name between commas.
                app.Click("menu_Back");
                Assert.Contains(",menu_Back_Click,", App.Read(Path.Combine(App.Dir, "Error_Log.txt")));
            }
        }
    }
}
