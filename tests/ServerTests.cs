/*
 * Exercises the launcher's server handling and logging. It calls StartServer and WaitReady
 * directly, reading the started process from the nodeProc field. It checks that WaitReady waits
 * out its whole timeout when nothing answers. It checks that Log writes timestamped lines and does
 * not throw when the data folder is missing. The last fact runs the built CyriFen.exe under mono
 * and follows its log through ready, message loop and the node server being killed from outside.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static CyriFen.Tests.Launcher;

namespace CyriFen.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartServer_starts_the_bundled_server_and_WaitReady_sees_it() {
            ClearLog();
            Call("StartServer");
            var node = (Process)Get("nodeProc");
            try {
                Assert.True((bool)Call("WaitReady", 10000));
                // The log must name node.exe in the runtime folder under the output folder.
                Assert.Contains("nodePath=" + Path.Combine(Dir, "runtime", "node.exe"), ReadLog());
                Assert.Contains("node PID=" + node.Id, ReadLog());
            } finally {
                // The server is killed in any case so port 7890 is free for the next test.
                node.Kill();
                node.WaitForExit(3000);
            }
        }

        [Fact]
        public void WaitReady_is_false_when_nothing_answers() {
            var watch = Stopwatch.StartNew();
            Assert.False((bool)Call("WaitReady", 1000));
            // The lower bound shows the full timeout was waited; the upper bound leaves room for
            // scheduling delay.
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
        }

        [Fact]
        public void Log_appends_timed_lines_and_a_missing_data_folder_throws_nothing() {
            ClearLog();
            Call("Log", "first");
            Call("Log", "second");
            // Each line is an HH:mm:ss.fff time, a space, the message and CRLF; the anchors
            // require the file to hold exactly these two lines.
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d\.\d{3} first\r\n\d\d:\d\d:\d\d\.\d{3} second\r\n$"), ReadLog());

            // A random folder that does not exist: the fact fails if Log throws, since Call would
            // pass the exception on.
            Set("BaseDir", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            try {
                Call("Log", "no data folder");
            } finally {
                // Restoring BaseDir keeps later tests logging into the real data folder.
                Set("BaseDir", Dir);
            }
        }

        // The built exe, started as the start command starts it: it reaches "ready", and a server
        // that dies on its own is reported.
        [Fact]
        public void The_launcher_reports_ready_and_a_server_that_exits_on_its_own() {
            ClearLog();
            var psi = new ProcessStartInfo("mono", "CyriFen.exe") { WorkingDirectory = Dir, UseShellExecute = false };
            // With XDG_DATA_HOME set to stubs/, the launcher finds the stub Chrome, as
            // FindAppBrowser does in BrowserTests.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Stubs;
            var launcher = Process.Start(psi);
            try {
                // Passing the log as the message shows it in the failure output.
                Assert.True(WaitFor(() => ReadLog().Contains("ready -> open system"), 40000), ReadLog());
                // The launcher watches the server from when it enters its message loop.
                Assert.True(WaitFor(() => ReadLog().Contains("enter message loop"), 10000), ReadLog());
                // Takes the server's PID from the launcher's own log line.
                int pid = int.Parse(Regex.Match(ReadLog(), @"node PID=(\d+)").Groups[1].Value);
                Process.GetProcessById(pid).Kill();
                Assert.True(WaitFor(() => ReadLog().Contains("node exited unexpectedly"), 10000), ReadLog());
                // The app window is closed once the launcher has found it, so no browser outlives the test.
                WaitFor(() => ReadLog().Contains("resize app window"), 15000);
                // The result of the previous wait is ignored; CloseAppWindows is then called from
                // this test process.
                Call("CloseAppWindows");
            } finally {
                // The launcher is killed whatever happened, so it does not hold the port or the
                // mutex.
                launcher.Kill();
                launcher.WaitForExit(3000);
            }
        }
    }
}
