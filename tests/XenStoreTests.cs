using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace XenTools.Tests
{
    /// <summary>
    /// Runs xenstore.exe as a process on a stand-in device in a temporary directory.
    /// </summary>
    public class XenStoreTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        Process Start(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xenstore.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["XENIFACE_STUB_DIR"] = dir;
            return Process.Start(info);
        }

        string Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Replace("\r\n", "\n");
            }
        }

        [Fact]
        public void WriteIsReadByAnotherRun()
        {
            Run("write", "data/a", "hello world");
            Assert.Equal("hello world\n", Run("read", "~/data/a"));
        }

        [Fact]
        public void ReadOfAMissingKeyPrintsAnEmptyLine()
        {
            Assert.Equal("\n", Run("read", "data/missing"));
        }

        [Fact]
        public void RemoveAndRmTakeTheSubtree()
        {
            Run("write", "data/b/c", "1", "write", "data/d", "2", "write", "data/e", "3");
            Run("remove", "data/b", "rm", "data/d");
            Assert.Equal("data/e\n", Run("ls", "data"));
        }

        [Fact]
        public void ListAndLsPrintTheChildren()
        {
            Run("write", "data/b/c", "1", "write", "data/d", "2");
            Assert.Equal(new[] { "data/b", "data/d" }, Lines(Run("list", "data")));
            Assert.Equal(new[] { "data/b/c" }, Lines(Run("ls", "data/b")));
        }

        [Fact]
        public void DirAndDirectoryPrintTheSubtreeWithValues()
        {
            Run("write", "data/b/c", "1", "write", "data/d", "2");
            Assert.Equal(new[] { "data/b = ", "data/b/c = 1", "data/d = 2" }, Lines(Run("dir", "data")));
            Assert.Equal(new[] { "data/b/c = 1" }, Lines(Run("directory", "data/b")));
        }

        [Fact]
        public void WatchPrintsEachChangeMadeByAnotherProcess()
        {
            Run("write", "data/b", "0");
            using (Process watch = Start("watch", "data/b"))
            {
                Assert.Equal("data/b:0", watch.StandardOutput.ReadLine());
                Run("write", "data/b", "1");
                Assert.Equal("data/b:1", watch.StandardOutput.ReadLine());
                watch.Kill();
            }
        }

        [Fact]
        public void SeveralCommandsRunInArgumentOrder()
        {
            Assert.Equal("1\n2\n\n", Run("write", "data/a", "1", "read", "data/a", "write", "data/a", "2", "read", "data/a", "rm", "data/a", "read", "data/a"));
        }

        [Fact]
        public void WithNoDeviceItSaysSoAndExitsWithOne()
        {
            Directory.Delete(dir, true);
            using (Process process = Start("read", "data/a"))
            {
                Assert.Equal("XenIface not found\n", process.StandardOutput.ReadToEnd().Replace("\r\n", "\n"));
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
                Directory.CreateDirectory(dir);
            }
        }

        static string[] Lines(string output)
        {
            string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }
    }
}
