/*
 * Checks the launcher's window handling against real X windows. A separate STA thread runs a
 * message loop with two forms: one titled with the system title and one unrelated. Once the app
 * form is shown, ResizeAppWindowLoop is called. xwininfo must report 1440x960 centred on the
 * primary screen, and the log must agree. Cleanup must then close exactly that window and leave
 * the other form visible with unchanged bounds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static CyriFen.Tests.Launcher;

namespace CyriFen.Tests
{
    public class WindowTests
    {
        [Fact]
        public void The_app_window_is_resized_centred_and_closed_and_other_windows_are_left_alone() {
            Form app = null, other = null;
            bool appClosed = false;
            var shown = new ManualResetEventSlim();
            // The forms live on their own thread with Application.Run, so they keep handling
            // messages while the test thread calls into the launcher.
            var ui = new Thread(() => {
                other = new Form { Text = "其他窗口", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(5, 5, 200, 150) };
                app = new Form { Text = Title, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(20, 20, 300, 200) };
                app.FormClosed += (s, e) => appClosed = true;
                app.Shown += (s, e) => shown.Set();
                other.Show();
                app.Show();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try {
                // The resize is only attempted after the app form is on screen.
                Assert.True(shown.Wait(10000));
                ClearLog();
                Call("ResizeAppWindowLoop");

                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // For example, a 1920x1080 screen gives (240, 60); a screen smaller than 1440x960
                // clamps that side to 0.
                var expected = new Point(Math.Max(0, (screen.Width - 1440) / 2), Math.Max(0, (screen.Height - 960) / 2));
                // The X window's own geometry; Mono adds frame sizes of its own to Form.Bounds.
                var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-name " + Title) { UseShellExecute = false, RedirectStandardOutput = true });
                // Collapsing whitespace lets a single Contains match across xwininfo's line
                // breaks.
                string geometry = Regex.Replace(xwininfo.StandardOutput.ReadToEnd(), @"\s+", " ");
                Assert.Contains("Absolute upper-left X: " + expected.X + " Absolute upper-left Y: " + expected.Y + " ", geometry);
                Assert.Contains("Width: 1440 Height: 960 ", geometry);
                Assert.Contains("resize app window -> 1440x960 at(" + expected.X + "," + expected.Y + ") ok=True", ReadLog());

                Call("Cleanup");
                Assert.True(WaitFor(() => appClosed, 5000));
                Assert.Contains("closed app windows=1", ReadLog());
                // The other form is read through Invoke because its properties belong to the UI
                // thread.
                Assert.True((bool)other.Invoke(new Func<bool>(() => other.Visible && other.Bounds == new Rectangle(5, 5, 200, 150))));
            } finally {
                // ExitThread ends Application.Run on the UI thread; Join is bounded so a hung loop
                // does not stall the run.
                other.BeginInvoke(new Action(Application.ExitThread));
                ui.Join(5000);
            }
        }
    }
}
