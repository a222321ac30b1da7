/*
 * Checks static helpers of Global on fixed inputs: status texts, timeframe numbers, the data
 * folder hash, folder copies and the ending of terminal processes. The copy and process tests work
 * in fresh folders from TestFolders.NewFolder, and the process test runs /bin/sleep and /bin/bash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalsaTra;
using Xunit;

namespace MacroTrader.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void StatusDefinitionShowsScheduledOnlyForAnUnloadedStrategyWithATime()
        {
            DateTime dtScheduled = new DateTime(2026, 12, 14, 8, 20, 0);

            // DateTime.MaxValue means no time here: a strategy that is not running reads Unloaded
            // with it and Scheduled with a real time, while a running one reads Loaded either way.
            Assert.Equal("Unloaded", Global.GetStatusDef(UserStatusCode.STRATEGY_RUN_NO, DateTime.MaxValue).text);
            Assert.Equal("Scheduled", Global.GetStatusDef(UserStatusCode.STRATEGY_RUN_NO, dtScheduled).text);
            Assert.Equal("Loaded", Global.GetStatusDef(UserStatusCode.STRATEGY_RUN_YES, dtScheduled).text);
            Assert.Equal("MM Unloaded", Global.GetStatusDef(UserStatusCode.TERMINAL_MM_RUN_NO, DateTime.MaxValue).text);

            // A code with no text of its own comes back as a red Unknown definition whose code is
            // UNKNOWN, not the code passed in.
            UserStatusDefinition unknown = Global.GetStatusDef(UserStatusCode.TERMINAL_RUN_YES, DateTime.MaxValue);
            Assert.Equal("Unknown", unknown.text);
            Assert.Equal("Red", unknown.color);
            Assert.Equal(UserStatusCode.UNKNOWN, unknown.code);
        }

        [Fact]
        public void TimeframesDifferBetweenVersionsFromH1Up()
        {
            // Version 4 accepts lowercase names such as m15 and h4, and the two versions agree on
            // M15 and H2 but give different numbers for H4.
            Assert.Equal("15", Global.GetTimeframeNumber4("m15"));
            Assert.Equal("15", Global.GetTimeframeNumber5("M15"));
            Assert.Equal("240", Global.GetTimeframeNumber4("h4"));
            Assert.Equal("16388", Global.GetTimeframeNumber5("H4"));
            Assert.Equal("49153", Global.GetTimeframeNumber5("MN"));
            Assert.Equal("43200", Global.GetTimeframeNumber4("H2"));
            Assert.Equal("43200", Global.GetTimeframeNumber5("H2"));
        }

        [Fact]
        public void DataFolderHashIsMd5OfTheUtf16InstallFolder()
        {
            // Python: hashlib.md5('C:\\PROGRAM FILES\\METATRADER 4'.encode('utf-16-le')).hexdigest().upper()
            Assert.Equal("915566BA06ADA407569C544CC0D97611", Global.CalculateMD5Hash(@"C:\PROGRAM FILES\METATRADER 4"));
        }

        [Fact]
        public void CopyDirFilesToFlattensWhatCopyDirToMirrors()
        {
            string sRoot = TestFolders.NewFolder();
            string sSource = Path.Combine(sRoot, "mx4");
            Directory.CreateDirectory(Path.Combine(sSource, "news", "usd"));
            File.WriteAllText(Path.Combine(sSource, "a.mx4"), "a");
            File.WriteAllText(Path.Combine(sSource, "news", "b.mx4"), "b");
            File.WriteAllText(Path.Combine(sSource, "news", "usd", "c.mx4"), "c");

            // CopyDirTo rebuilds the news/usd tree under its target, while CopyDirFilesTo puts
            // every file straight into its target with no subfolders.
            Assert.True(Global.CopyDirTo(sSource, Path.Combine(sRoot, "mirror"), true, true));
            Assert.True(Global.CopyDirFilesTo(sSource, Path.Combine(sRoot, "flat"), true, true));

            Assert.True(File.Exists(Path.Combine(sRoot, "mirror", "news", "usd", "c.mx4")));
            Assert.Equal(new[] { "a.mx4", "b.mx4", "c.mx4" }, Directory.GetFiles(Path.Combine(sRoot, "flat")).Select(Path.GetFileName).OrderBy(x => x));
            Assert.Empty(Directory.GetDirectories(Path.Combine(sRoot, "flat")));
            // A missing source makes CopyDirTo return false before it creates the target folder.
            Assert.False(Global.CopyDirTo(Path.Combine(sRoot, "missing"), Path.Combine(sRoot, "none"), true, true));
            Assert.False(Directory.Exists(Path.Combine(sRoot, "none")));

            // A file of a subfolder that is already there, with no overwrite, fails the whole copy.
            Directory.CreateDirectory(Path.Combine(sRoot, "mirror2", "news"));
            File.WriteAllText(Path.Combine(sRoot, "mirror2", "news", "b.mx4"), "old");
            Directory.CreateDirectory(Path.Combine(sRoot, "flat2"));
            File.WriteAllText(Path.Combine(sRoot, "flat2", "c.mx4"), "old");
            Assert.False(Global.CopyDirTo(sSource, Path.Combine(sRoot, "mirror2"), true, false));
            Assert.False(Global.CopyDirFilesTo(sSource, Path.Combine(sRoot, "flat2"), true, false));
        }

        [Fact]
        public void CloseEndsTheFirstTerminalOfItsPathAndSkipsProcessesItCannotRead()
        {
            string sFolder = Path.Combine(TestFolders.NewFolder(), "terminal.exe");
            Directory.CreateDirectory(sFolder);
            string sTerminal = Path.Combine(sFolder, "terminal");
            // The program is a copy of sleep named terminal inside a folder named terminal.exe, so
            // each started terminal just waits the seconds it is given.
            File.Copy("/bin/sleep", sTerminal);
            // A "terminal" that has ended but was never reaped: its program can't be read.
            Process zombie = Process.Start("/bin/bash", new[] { "-c", "\"$0\" 0 & exec sleep 60", sTerminal });
            // bash starts the copy with 0 seconds in the background and then execs sleep 60, so
            // the ended child's parent is a sleep that never waits on it, and the zombie handle
            // points at a process running plain sleep.
            Process[] terminals = { Process.Start(sTerminal, "60"), Process.Start(sTerminal, "60"), zombie };
            try
            {
                Thread.Sleep(500);
                // After the pause the lingering child has ended, so only the two running copies
                // are counted.
                Assert.Equal(2, Global.GetProcessCountCustom(sTerminal));
                // Closing runs on a background thread joined with a ten-second limit, so a hang
                // fails the test instead of stalling the run.
                Thread close = new Thread(() => Global.TerminateProcessCustom(sTerminal, true, "")) { IsBackground = true };
                close.Start();
                Assert.True(close.Join(TimeSpan.FromSeconds(10)));
                Assert.Equal(1, Global.GetProcessCountCustom(sTerminal));
            }
            finally
            {
                // Killing the sleep that replaced bash lets the lingering child be reaped.
                foreach (Process process in terminals) process.Kill();
            }
        }
    }
}
