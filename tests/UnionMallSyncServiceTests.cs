/*
 * Tests drive the sync service's private members through reflection against a python stub process
 * whose printed rows are queued for checking. xUnit starts the stub once for the class and waits
 * for its first row. Each test gets a fresh temporary folder holding photos/source and
 * photos/target, which becomes the current directory so relative photo paths resolve inside it.
 * Tests write photos with set UTC write times, fire the timer handler, and then check the copied
 * files and the rows the stub printed. Dispose stops the service, restores the directory and
 * deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace UnionMallService.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ on the port that App.config names.
    /// </summary>
    public class SqlServerStub : IDisposable
    {
        /// <summary>
        /// The output handler adds lines on another thread; the blocking collection lets Row wait
        /// for them with a timeout.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// The -u flag makes python unbuffered, so each row reaches the handler as soon as it is
        /// printed; the working directory is the test output folder.
        /// </summary>
        public readonly Process server = Process.Start(new ProcessStartInfo("python3", "-u sqlserver.py")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });

        public SqlServerStub()
        {
            server.OutputDataReceived += (sender, e) => lines.Add(e.Data);
            server.BeginOutputReadLine();
            // Blocks until the stub prints its first line, up to ten seconds, so no test runs
            // before it is ready; if nothing comes, the fixture fails.
            Assert.NotNull(Row());
        }

        /// <summary>
        /// The two values of the next row that it prints; null when none comes in time.
        /// </summary>
        public string[] Row(int milliseconds = 10000)
        {
            string line;
            // The first tab-separated field is dropped, so a line with three fields yields its
            // last two, as in the begin row checked below.
            return lines.TryTake(out line, milliseconds) ? line.Split('\t').Skip(1).ToArray() : null;
        }

        public void Dispose()
        {
            // Ends the stub once every test in the class has finished.
            server.Kill();
        }
    }

    /// <summary>
    /// Runs the jobs through the service in a new working folder with the photo folders.
    /// </summary>
    public class UnionMallSyncServiceTests : IClassFixture<SqlServerStub>, IDisposable
    {
        readonly SqlServerStub database;
        readonly UnionMallSyncService service = new UnionMallSyncService();
        readonly string home = Environment.CurrentDirectory;
        /// <summary>
        /// A random name keeps each test's folder apart from the others.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UnionMallSyncServiceTests(SqlServerStub database)
        {
            this.database = database;
            Directory.CreateDirectory(Path.Combine(folder, "photos/source"));
            Directory.CreateDirectory(Path.Combine(folder, "photos/target"));
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // OnStop disables the timer, as the first test checks, before the folder is removed.
            Call("OnStop");
            Environment.CurrentDirectory = home;
            Directory.Delete(folder, true);
        }

        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        object Call(string method, params object[] args)
        {
            return typeof(UnionMallSyncService).GetMethod(method, Hidden).Invoke(service, args);
        }

        FieldInfo Field(string name)
        {
            return typeof(UnionMallSyncService).GetField(name, Hidden);
        }

        /// <summary>
        /// Setting the UTC write time lets a test decide which copy of a photo counts as newer.
        /// </summary>
        static void Photo(string path, string text, DateTime written)
        {
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, written);
        }

        [Fact]
        public void StopSetsStopFlagThatEndsExecAndStartClearsIt()
        {
            UnionMallSync.Process process = (UnionMallSync.Process)Field("process").GetValue(service);
            System.Timers.Timer timer = (System.Timers.Timer)Field("timer1").GetValue(service);
            File.WriteAllText("photos/source/a.jpg", "a");
            Call("OnStop");
            Assert.True(process.StopFlag);
            Assert.False(timer.Enabled);
            // With StopFlag set, Exec copies nothing, so a.jpg stays only in the source folder.
            process.Exec();
            Assert.False(File.Exists("photos/target/a.jpg"));
            Call("OnStart", (object)new string[0]);
            Assert.False(process.StopFlag);
            Assert.True(timer.Enabled);
        }

        [Fact]
        public void TickWritesStartRowAndCopiesNewAndChangedPhotosUnlessARunIsGoing()
        {
            // new.jpg exists only in source, and changed.jpg has a newer source copy. current.jpg
            // has equal times but different text, so it must stay as it is.
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Photo("photos/source/new.jpg", "new", old);
            Photo("photos/source/changed.jpg", "changed", old.AddDays(1));
            Photo("photos/target/changed.jpg", "old", old);
            Photo("photos/source/current.jpg", "source", old);
            Photo("photos/target/current.jpg", "target", old);
            // A running value of 1 stands for a run in progress, so this tick copies nothing.
            Field("running").SetValue(service, 1);
            Call("timer1_Elapsed", null, null);
            Assert.False(File.Exists("photos/target/new.jpg"));
            Field("running").SetValue(service, 0);
            // SIGSTOP freezes the stub so the first tick blocks on its start row while the second
            // tick arrives; only one begin row may appear.
            Process.Start("kill", "-STOP " + database.server.Id).WaitForExit();
            Thread[] ticks = { new Thread(() => Call("timer1_Elapsed", null, null)), new Thread(() => Call("timer1_Elapsed", null, null)) };
            Array.ForEach(ticks, tick => tick.Start());
            Thread.Sleep(1000);
            Process.Start("kill", "-CONT " + database.server.Id).WaitForExit();
            Array.ForEach(ticks, tick => tick.Join());
            Assert.Equal(new[] { "begin", "UnionMallSync start" }, database.Row());
            // A half-second wait with no second row shows the concurrent tick was skipped.
            Assert.Null(database.Row(500));
            Assert.Equal("new", File.ReadAllText("photos/target/new.jpg"));
            Assert.Equal("changed", File.ReadAllText("photos/target/changed.jpg"));
            Assert.Equal("target", File.ReadAllText("photos/target/current.jpg"));
        }

        [Fact]
        public void TickWithoutSourceFolderWritesErrRowThatKeepsQuotes()
        {
            Directory.Delete("photos/source");
            // Captures the exact message the service will meet, which contains a quote character.
            string message = Assert.Throws<DirectoryNotFoundException>(() => Directory.GetFiles("photos/source")).Message;
            Call("timer1_Elapsed", null, null);
            Assert.Equal(new[] { "begin", "UnionMallSync start" }, database.Row());
            Assert.Equal(new[] { "UnionMallSync err ", message }, database.Row());
            Assert.Contains("'", message);
        }

        [Fact]
        public void WriteEntryWritesEventLogEntryAndRefusesUndefinedLogType()
        {
            // Mono's local event log keeps its entries inside the test folder, so they are deleted
            // with it.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "eventlog"));
            service.WriteEntry("UnionMallSyncTests", "photos synced", UnionMallSyncService.LogType.Warning, 7);
            EventLogEntry entry = new EventLog(UnionMallSyncService.LOG_NAME).Entries.Cast<EventLogEntry>().Single();
            Assert.Equal("photos synced", entry.Message);
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
            // LogType has no value 3, so WriteEntry refuses it with ApplicationException.
            Assert.Throws<ApplicationException>(() => service.WriteEntry("UnionMallSyncTests", "x", (UnionMallSyncService.LogType)3, 7));
        }
    }
}
