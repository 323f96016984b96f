/*
 * Runs xenstore.exe under mono as a child process and checks its output and exit codes. Each test
 * gets a new temporary directory, which is passed to the child through XENIFACE_STUB_DIR, so a
 * later run in the same test sees what an earlier run wrote. Dispose deletes that directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using XenIfaceLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XenTools.Tests
{
    static class Wait
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string StubPrograms = Path.GetFullPath(Path.Combine(Bin, "../stubs/bin"));

        /// <summary>
        /// Polls every 100 ms for up to about 10 seconds. The condition is then checked once more,
        /// so the result shows the final state, not just whether time ran out.
        /// </summary>
        public static bool For(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(100);
            return condition();
        }

        public static string NewDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public static XenIfaceDevice OpenDevice(string dir)
        {
            // This sets the variable for the whole current process, not just for one child.
            Environment.SetEnvironmentVariable("XENIFACE_STUB_DIR", dir);
            XenIfaceDeviceList devices = new XenIfaceDeviceList { OpenDevice = true };
            devices.Enumerate();
            return (XenIfaceDevice)devices.First;
        }

        public static Process Start(string dir, string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["XENIFACE_STUB_DIR"] = dir;
            // Puts the stub programs first on PATH so they are found before any others of the same
            // name. The ':' separator is the Unix style.
            info.EnvironmentVariables["PATH"] = StubPrograms + ":" + info.EnvironmentVariables["PATH"];
            return Process.Start(info);
        }
    }

    public class XenStoreTests : IDisposable
    {
        readonly string dir = Wait.NewDirectory();

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each argument is wrapped in double quotes so a value with spaces, such as "hello world",
        /// stays one argument. Quotes inside an argument are not escaped.
        /// </summary>
        Process Start(params string[] args) => Wait.Start(dir, "mono", Path.Combine(Wait.Bin, "xenstore.exe") + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")));

        string Run(int exitCode, params string[] args)
        {
            using (Process process = Start(args))
            {
                // Output is read to the end before waiting, so a full stdout pipe cannot stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(exitCode, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Empty lines are dropped and the rest are sorted ordinally, so the assertions do not
        /// depend on output order.
        /// </summary>
        string[] Lines(params string[] args) => Run(0, args).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l, StringComparer.Ordinal).ToArray();

        [Fact]
        public void WriteIsReadByAnotherRun()
        {
            Run(0, "write", "data/a", "hello world");
            Assert.Equal("hello world\n", Run(0, "read", "~/data/a"));
        }

        [Fact]
        public void RemoveAndRmTakeTheSubtree()
        {
            // One invocation can carry several commands one after another.
            Run(0, "write", "data/b/c", "1", "write", "data/d", "2", "write", "data/e", "3");
            Run(0, "remove", "data/b", "rm", "data/d");
            Assert.Equal(new[] { "data/e" }, Lines("ls", "data"));
        }

        [Fact]
        public void ListAndLsPrintTheChildrenDirAndDirectoryTheSubtreeWithValues()
        {
            Run(0, "write", "data/b/c", "1", "write", "data/d", "2");
            Assert.Equal(new[] { "data/b", "data/b/c", "data/d" }, Lines("list", "data", "ls", "data/b"));
            // "data/b/c = 1" appears twice because both dir data and directory data/b print it.
            // data/b itself has an empty value.
            Assert.Equal(new[] { "data/b = ", "data/b/c = 1", "data/b/c = 1", "data/d = 2" }, Lines("dir", "data", "directory", "data/b"));
        }

        [Fact]
        public void WatchPrintsEachChangeMadeByAnotherProcess()
        {
            Run(0, "write", "data/b", "0");
            using (Process watch = Start("watch", "data/b"))
            {
                // The first line shows the current value before any change is made.
                Assert.Equal("data/b:0", watch.StandardOutput.ReadLine());
                Run(0, "write", "data/b", "1");
                Assert.Equal("data/b:1", watch.StandardOutput.ReadLine());
                watch.Kill();
            }
        }

        [Fact]
        public void WithNoDeviceItSaysSoAndExitsWithOne()
        {
            // With the stub directory gone, no device is found. Dispose checks Exists first, so
            // cleanup still works.
            Directory.Delete(dir);
            Assert.Equal("XenIface not found\n", Run(1, "read", "data/a"));
        }
    }
}
