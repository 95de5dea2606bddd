/*
 * Gives every test class reflective access to CyriFen.Program's private static methods and fields.
 * It also gives them the shared log file and a polling wait. Its static constructor runs before
 * any of these helpers is used. It puts stubs/ ahead of PATH and sets Program's BaseDir to the
 * test output folder, so the launcher's log lands in data/launcher.log there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// All tests share port 7890, the log and the X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriFen.Tests
{
    // Reaches CyriFen.Program's private members. The tests' output folder is laid out as the start
    // command lays out the launcher's folder, and stubs/ comes first on PATH as there.
    static class Launcher
    {
        public const string Title = "示例工程资料管理系统";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Resolves to the stubs folder four directory levels above the output folder.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Dir, "..", "..", "..", "..", "stubs"));
        public static readonly string LogPath = Path.Combine(Dir, "data", "launcher.log");
        /// <summary>
        /// The throwOnError argument makes a missing CyriFen assembly fail at type initialisation,
        /// not as a null later.
        /// </summary>
        static readonly Type Program = Type.GetType("CyriFen.Program, CyriFen", true);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        static Launcher() {
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Set("BaseDir", Dir);
        }

        /// <summary>
        /// The name must match exactly one private static method; an unknown name yields a null
        /// MethodInfo, and any exception thrown by the method arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public static object Call(string name, params object[] args) {
            return Program.GetMethod(name, Private).Invoke(null, args);
        }

        public static object Get(string name) {
            return Program.GetField(name, Private).GetValue(null);
        }

        public static void Set(string name, object value) {
            Program.GetField(name, Private).SetValue(null, value);
        }

        public static void ClearLog() {
            // Deleting a log that does not exist is not an error.
            File.Delete(LogPath);
        }

        public static string ReadLog() {
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        /// <summary>
        /// The condition is checked before the clock, so it can still succeed at the very end; with
        /// 10000 ms it is polled about every 100 ms, roughly a hundred times, before false is
        /// returned.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs) {
            var watch = Stopwatch.StartNew();
            while (!condition()) {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
