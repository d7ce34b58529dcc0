/*
 * Tests drive the command-file monitor through real files in a fresh temporary folder, running its
 * Monitor loop on its own thread as the service does. Requests are written as files with Put. The
 * tests then poll with WaitFor, or sleep, until the monitor consumes a file or produces a target,
 * and check the targets and any leftover .download files. xUnit builds a new instance for each
 * test, so each test gets its own folder, and Dispose stops the monitor, joins its thread and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace DownloadMoveService.Tests
{
    /// <summary>
    /// CommandMonitor と DownloadUtil を、サービスと同じく別スレッドで動かす試験
    /// </summary>
    public class CommandMonitorTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly CommandFileInfo info;
        private readonly CommandMonitor monitor;
        private Thread thread;

        public CommandMonitorTests()
        {
            info = new CommandFileInfo { commandFile = P("command.txt"), cancelFile = P("cancel.txt"), secureContestsDir = P("dl") };
            Directory.CreateDirectory(info.secureContestsDir);
            monitor = new CommandMonitor { commandInfoList = new List<CommandFileInfo> { info } };
        }

        public void Dispose()
        {
            monitor.StopMonitor();
            monitor.EndMonitor();
            // thread is set by Start, which every test here calls.
            thread.Join();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CommandFileIsDownloaded()
        {
            string src = Source("src", 300000);
            Start();
            Put(info.commandFile, src);
            Thread.Sleep(1500);
            // A command file with only a source line is expected to stay untouched.
            Assert.Equal(new[] { src }, File.ReadAllLines(info.commandFile));

            // At 300000 bytes, the source spans several copy buffers.
            Request(src, P("dl/a"));
            WaitFor(() => File.Exists(P("dl/a")));
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(P("dl/a")));
            Assert.Empty(DataFiles());
        }

        [Fact]
        public void PauseContinueAndCancel()
        {
            Start();
            monitor.SuspendMonitor();
            Request(Source("a", 10), P("dl/a"));
            Request(Source("b", 10), P("dl/b"));
            Put(info.cancelFile);
            Thread.Sleep(1500);
            // An empty cancel file is expected to be left in place too.
            Assert.True(File.Exists(info.cancelFile));

            Put(info.cancelFile, P("dl/a"));
            WaitFor(() => !File.Exists(info.cancelFile));
            // The monitor is still paused, so b must not be copied yet.
            Assert.False(File.Exists(P("dl/b")));

            monitor.ResumeMonitor();
            WaitFor(() => File.Exists(P("dl/b")));
            // The extra wait gives the cancelled a time to appear if it were wrongly copied after
            // b.
            Thread.Sleep(500);
            Assert.False(File.Exists(P("dl/a")));
            Assert.Empty(DataFiles());
        }

        [Fact]
        public void StartCleansUpDataFiles()
        {
            File.WriteAllText(P("dl/old.download"), "old");
            File.WriteAllText(P("dl/keep"), "keep");
            // An entry whose folder does not exist is placed first, to check that cleanup still
            // reaches the real folder after it.
            monitor.commandInfoList.Insert(0, new CommandFileInfo { secureContestsDir = P("none") });
            Start();
            WaitFor(() => !File.Exists(P("dl/old.download")));
            Assert.True(File.Exists(P("dl/keep")));
        }

        [Fact]
        public void StopEndsHeldDownload()
        {
            Start();
            monitor.SuspendMonitor();
            Request(Source("a", 10), P("dl/a"));
            monitor.StopMonitor();
            // EndMonitor runs on its own thread, so a hang fails the Join(5000) assertion instead
            // of blocking the test run.
            Thread end = new Thread(() => monitor.EndMonitor());
            end.Start();
            Assert.True(end.Join(5000));
            Assert.True(thread.Join(5000));
            Assert.False(File.Exists(P("dl/a")));
            Assert.Empty(DataFiles());
        }

        [Fact]
        public void MissingSourceLeavesNothing()
        {
            Start();
            Request(P("missing"), P("dl/a"));
            Request(Source("b", 10), P("dl/b"));
            // b is queued after the failing a, so its arrival shows that a was already handled and
            // the failure did not stop later work.
            WaitFor(() => File.Exists(P("dl/b")));
            Assert.False(File.Exists(P("dl/a")));
            Assert.Empty(DataFiles());
        }

        /// <summary>
        /// 一時フォルダ内のパス
        /// </summary>
        private string P(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Init し、Monitor を別スレッドで開始する。
        /// </summary>
        private void Start()
        {
            Assert.True(monitor.Init());
            thread = new Thread(monitor.Monitor);
            thread.Start();
        }

        /// <summary>
        /// 乱数の元ファイルを作る。
        /// </summary>
        private string Source(string name, int size)
        {
            byte[] data = new byte[size];
            new Random().NextBytes(data);
            File.WriteAllBytes(P(name), data);
            return P(name);
        }

        /// <summary>
        /// ダウンロードを依頼し、操作依頼ファイルが消えるまで待つ。
        /// </summary>
        private void Request(string srcPath, string id)
        {
            Put(info.commandFile, srcPath, id);
            // A vanished command file is taken to mean that the monitor has read it.
            WaitFor(() => !File.Exists(info.commandFile));
        }

        /// <summary>
        /// 書きかけを読ませないよう、ファイルを移動で置く。
        /// </summary>
        private static void Put(string path, params string[] lines)
        {
            // Writing to .tmp and moving it into place keeps the monitor from reading a
            // half-written file. The old file is deleted first because File.Move fails when the
            // target exists, and with no lines this makes an empty file.
            File.WriteAllLines(path + ".tmp", lines);
            File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// 残っているデータファイル
        /// </summary>
        private string[] DataFiles()
        {
            return Directory.GetFiles(info.secureContestsDir, "*.download");
        }

        /// <summary>
        /// 条件が成り立つまで最大10秒待つ。
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                // Polls every 50 ms and fails the test once 10 seconds have passed.
                Assert.True(DateTime.Now < limit);
                Thread.Sleep(50);
            }
        }
    }
}
