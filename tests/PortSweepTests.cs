/*
 * Tests the port sweep on 7890 in two cases. In the first, a separate node server from the output
 * folder holds the port; the sweep must end that process and log its PID. In the second, the test
 * process itself listens on the port. The sweep's netstat snapshot must list this process, yet the
 * log must show no kill, and the listener must still accept a connection.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static CyriFen.Tests.Launcher;

namespace CyriFen.Tests
{
    public class PortSweepTests
    {
        [Fact]
        public void KillPortPids_kills_another_process_listening_on_the_port() {
            var stray = Process.Start(new ProcessStartInfo("node", "server.js") { WorkingDirectory = Dir, UseShellExecute = false });
            try {
                // The sweep only has something to kill once the stray server actually answers.
                Assert.True((bool)Call("WaitReady", 10000));
                ClearLog();
                Call("KillPortPids", 7890);
                Assert.True(stray.WaitForExit(3000));
                Assert.Contains("killed pid=" + stray.Id, ReadLog());
            } finally {
                // If the sweep failed, the stray server is killed here so the port is free for
                // later tests.
                if (!stray.HasExited) stray.Kill();
            }
        }

        [Fact]
        public void KillPortPids_spares_the_launchers_own_process() {
            var own = new TcpListener(IPAddress.Loopback, 7890);
            own.Start();
            try {
                ClearLog();
                Call("KillPortPids", 7890);
                // The sweep saw this process's row and left it.
                string netstat = File.ReadAllText(Path.Combine(Path.GetTempPath(), "yt_netstat_7890.txt"));
                // The trailing \s keeps, for example, PID 123 from matching a row for PID 1234.
                Assert.Matches(@"TCP +127\.0\.0\.1:7890 +\S+ +LISTENING +" + Process.GetCurrentProcess().Id + @"\s", netstat);
                // The method's own name is removed first so that it does not count as a "kill".
                Assert.DoesNotContain("kill", ReadLog().Replace("KillPortPids", ""));
                // A successful connect shows the listener survived the sweep.
                using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, 7890);
            } finally {
                own.Stop();
            }
        }
    }
}
