/*
 * Tests how the launcher finds a Chrome executable under LocalApplicationData and how it handles a
 * second launch. Each test instance creates an empty temporary folder and points XDG_DATA_HOME at
 * it. Dispose restores the earlier value and deletes the folder. The second-launch test places a
 * shell script named chrome.exe in that folder and holds the launcher's named mutex. It then runs
 * Main and checks the log and the arguments the script recorded.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using static CyriFen.Tests.Launcher;

namespace CyriFen.Tests
{
    public class BrowserTests : IDisposable
    {
        // Under Mono, LocalApplicationData is $XDG_DATA_HOME.
        readonly string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own fresh, empty
        /// folder.
        /// </summary>
        readonly string local = Path.Combine(Path.GetTempPath(), "cyrifen-local-" + Guid.NewGuid());

        public BrowserTests() {
            Directory.CreateDirectory(local);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        }

        public void Dispose() {
            // If XDG_DATA_HOME was unset before, saved is null, and setting null removes the
            // variable again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(local, true);
        }

        [Fact]
        public void FindAppBrowser_finds_chrome_under_LocalApplicationData_and_null_without() {
            // The fresh folder has no Google/Chrome/Application tree, so nothing is found.
            Assert.Null(Call("FindAppBrowser"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Stubs);
            Assert.Equal(Path.Combine(Stubs, "Google", "Chrome", "Application", "chrome.exe"), Call("FindAppBrowser"));
        }

        // A second launch only opens the system in an app window; the browser here records its arguments.
        [Fact]
        public void A_second_launch_opens_the_system_without_starting_the_server() {
            string browserDir = Path.Combine(local, "Google", "Chrome", "Application");
            string args = Path.Combine(local, "args.txt");
            Directory.CreateDirectory(browserDir);
            // The script writes all its arguments into args.txt, and echo ends them with a
            // newline; the wait below relies on that newline to know the write is complete.
            File.WriteAllText(Path.Combine(browserDir, "chrome.exe"), "#!/bin/sh\necho \"$@\" > \"" + args + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(browserDir, "chrome.exe") + "\"").WaitForExit();
            ClearLog();
            // Owning a mutex of this name makes Main find it already taken, which the
            // "createdNew=False" assertion checks.
            using (new Mutex(true, "Belrito_FilesManager_Launcher")) {
                Call("Main");
            }
            string log = ReadLog();
            Assert.Contains("mutex createdNew=False", log);
            Assert.Contains("second instance -> open system only", log);
            Assert.DoesNotContain("node PID", log);
            // The browser script runs on its own, so the test polls for up to ten seconds until
            // args.txt holds a finished line.
            Assert.True(WaitFor(() => File.Exists(args) && File.ReadAllText(args).EndsWith("\n"), 10000));
            Assert.Equal("--app=http://127.0.0.1:7890/ --window-size=1440,960\n", File.ReadAllText(args));
        }
    }
}
