/*
 * Runs FormMain on the test thread by pumping its message loop in short slices (Pump) instead of
 * one blocking Application.Run, so a test can act, let the form react, then assert. Every access
 * to FormMain goes through reflection by member name, so a renamed field or handler there fails
 * only at run time, with a NullReferenceException. The answerer timer keeps ticking inside any
 * nested loop, including the one ShowDialog runs, and that is how a handler blocked on a dialog
 * gets released. Parallel runs are off because every test shares the files under Dir and the
 * process-wide proxy and environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainTimeTable.Tests
{
    /// <summary>
    /// Starts FormMain as Main does (its Load runs on Show), reaches its members by name, and
    /// answers every modal dialog from a Forms timer: message boxes are recorded and confirmed,
    /// other dialogs go to OnDialog.
    /// </summary>
    public sealed class App : IDisposable
    {
        /// <summary>
        /// Finds private and public instance members alike, which Get, Set, Call and Touch need to
        /// reach FormMain's private fields, its handlers and Control's protected methods.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        public static readonly string Dir = Path.GetDirectoryName(typeof(FormMain).Assembly.Location);
        public static readonly Encoding ShiftJis = Encoding.GetEncoding("shift_jis");
        public readonly FormMain Form;
        public readonly List<string> Messages = new List<string>();
        public Action<Form> OnDialog;
        private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 100 };

        public App(bool clean = true)
        {
            if (clean)
            {
                Clean();
            }
            // The answerer starts before the form is shown, so a modal dialog raised while Load
            // runs is answered too.
            answerer.Tick += Answer;
            answerer.Start();
            Form = new FormMain();
            Form.Show();
            // The 500 ms pump lets Load and the first layout and paint finish before the test
            // acts.
            Pump(500);
        }

        public static void Clean()
        {
            // File.Delete does nothing for a missing file, so the first run needs no check. The
            // data directory is tested first because Directory.Delete throws when it is absent.
            foreach (string name in new[] { "bookmark.txt", "config.xml", "Error_Log.txt" })
            {
                File.Delete(Path.Combine(Dir, name));
            }
            if (Directory.Exists(Path.Combine(Dir, "data")))
            {
                Directory.Delete(Path.Combine(Dir, "data"), true);
            }
        }

        public TouchList List { get { return Get<TouchList>("tlb_Main"); } }
        public UserControlPanel Board { get { return Get<UserControlPanel>("pnl_Header2"); } }
        public string Mode { get { return Get<string>("mode"); } }

        public T Get<T>(string name)
        {
            // An unknown name gives a null FieldInfo and so a NullReferenceException; a wrong T
            // gives an InvalidCastException.
            return (T)typeof(FormMain).GetField(name, Any).GetValue(Form);
        }

        public void Set(string name, object value)
        {
            typeof(FormMain).GetField(name, Any).SetValue(Form, value);
        }

        public void Call(string name, params object[] args)
        {
            typeof(FormMain).GetMethod(name, Any).Invoke(Form, args);
        }

        public void Click(string menuOrButton)
        {
            object item = typeof(FormMain).GetField(menuOrButton, Any).GetValue(Form);
            // Menu items and buttons are handled separately because MenuItem is not a Control and
            // has its own PerformClick.
            if (item is MenuItem)
            {
                ((MenuItem)item).PerformClick();
            }
            else
            {
                ((Button)item).PerformClick();
            }
            // Pumping afterwards lets the messages posted while the click handler ran be processed
            // before the test asserts.
            Pump();
        }

        public void Key(Keys key)
        {
            // The handler is called directly with the form as sender, so it runs whichever control
            // has focus; the key routing of a real key press is skipped.
            Call("FormMain_KeyDown", Form, new KeyEventArgs(key));
            Pump();
        }

        /// <summary>Types the name in the station box and presses 時刻表検索.</summary>
        public void Search(string station)
        {
            Get<TextBox>("txt_Station").Text = station;
            Click("btn_StationSearch");
        }

        /// <summary>Rows of the list as "FLAG NAME".</summary>
        public List<string> Rows()
        {
            return List.ItemData.Cast<System.Data.DataRowView>().Select(r => r["FLAG"] + " " + r["NAME"]).ToList();
        }

        /// <summary>Selects the row named name in the list and presses Enter on it.</summary>
        public void Open(string name)
        {
            List.Focus();
            Pump();
            // IndexOf looks only for selectable rows ("1 " + name); when none matches it gives -1.
            // FormMain's _selectIndex is set to the same index as key moves would leave it,
            // because Enter is handled by FormMain.
            List.SelectedIndex = Rows().IndexOf("1 " + name);
            Set("_selectIndex", List.SelectedIndex);
            Key(Keys.Enter);
        }

        /// <summary>Clicks the control with the X pointer, as a user does, so the window has the keyboard.</summary>
        public static void ClickWithPointer(Control control, int y = 5)
        {
            // Opens the display named by DISPLAY and moves the real pointer to 5 pixels in and y
            // down from the control's top-left corner, then presses and releases button 1. The
            // window system therefore gives focus and activation as it would for a user.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            Point at = control.PointToScreen(new Point(5, y));
            XTestFakeMotionEvent(display, -1, at.X, at.Y, 0);
            XTestFakeButtonEvent(display, 1, true, 0);
            XTestFakeButtonEvent(display, 1, false, 0);
            XCloseDisplay(display);
            Pump();
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, ulong delay);

        /// <summary>Raises a mouse event (OnMouseDown, OnMouseMove, OnMouseUp) on the list.</summary>
        public void Touch(string onMouse, int x, int y)
        {
            // The mouse methods are protected members of Control, so they are invoked by
            // reflection with a single left-button event at (x, y) in list coordinates.
            typeof(Control).GetMethod(onMouse, Any).Invoke(List, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        public static string Read(string path)
        {
            return File.ReadAllText(path, ShiftJis);
        }

        /// <summary>Runs the message loop, as Application.Run does, for ms milliseconds.</summary>
        public static void Pump(int ms = 300)
        {
            // Runs a nested loop on its own ApplicationContext that a one-shot timer ends through
            // ExitThread after about ms milliseconds. Forms timers such as answerer tick only
            // while a loop like this, or a dialog's own loop, is running.
            using (ApplicationContext loop = new ApplicationContext())
            using (System.Windows.Forms.Timer stop = new System.Windows.Forms.Timer { Interval = ms })
            {
                stop.Tick += (sender, e) => loop.ExitThread();
                stop.Start();
                Application.Run(loop);
            }
        }

        private void Answer(object sender, EventArgs e)
        {
            // ToList takes a snapshot because clicking or closing a dialog changes
            // Application.OpenForms during the loop. The main form and any hidden or modeless
            // forms are skipped.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && f.Modal).ToList())
            {
                // A dialog with a msgbox_text field is treated as a message box: its text is
                // recorded and its first button is clicked.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", Any);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(dialog));
                    dialog.Controls.OfType<Button>().First().PerformClick();
                }
                else if (OnDialog != null)
                {
                    OnDialog(dialog);
                }
                else
                {
                    // Closing a modal form with no OnDialog makes its ShowDialog return
                    // DialogResult.Cancel.
                    dialog.Close();
                }
            }
        }

        public void Dispose()
        {
            // The form closes before answerer is disposed, so a dialog raised while closing is
            // still answered. The final pump processes the close messages before the next test
            // builds a new App.
            Form.Close();
            Form.Dispose();
            answerer.Dispose();
            Pump(100);
        }
    }
}
