/*
 * Drives a QuariRiager directly and reads back its vmLog.itemsLogs list, its log file and its
 * custom handler to check level filtering, the thirty-record limit, the cleanup of line text and
 * the file output.
 */
using System;
using System.IO;
using System.Linq;
using JalsaTra;
using QuariRia;
using Xunit;

namespace MacroTrader.Tests
{
    public class LogTests
    {
        [Fact]
        public void RecordsBelowTheLevelAreDropped()
        {
            QuariRiager log = new QuariRiager("logs");
            // With the level at 100, a record is kept only at level 100 or more, for
            // WriteException as for WriteLine.
            log.SetLogLevel(100);

            log.WriteLine("dropped", 1);
            log.WriteException("dropped too", "", 99);
            log.WriteLine("kept", 100);

            Assert.Equal(new[] { "kept" }, log.vmLog.itemsLogs.Select(x => x.logMessage));
        }

        [Fact]
        public void OnlyTheLastThirtyRecordsAreKept()
        {
            QuariRiager log = new QuariRiager("logs");
            log.SetLogLevel(1);

            for (int i = 1; i <= 35; i++) log.WriteLine("line " + i);

            Assert.Equal(30, log.vmLog.itemsLogs.Count);
            Assert.Equal("line 6", log.vmLog.itemsLogs[0].logMessage);
            Assert.Equal("line 35", log.vmLog.itemsLogs[29].logMessage);
        }

        [Fact]
        public void LinesLoseEscapedBreaksAndBackslashesExceptionsKeepThem()
        {
            QuariRiager log = new QuariRiager("logs");
            log.SetLogLevel(1);

            // The verbatim text holds two backslashes and a literal backslash-r backslash-n;
            // WriteLine removes both, while WriteException keeps its path as given and stores its
            // second argument as the stack.
            log.WriteLine(@"{""path"":""C:\\MT4""}\r\n");
            log.WriteException(@"C:\MT4\terminal.exe", "at Run");

            Assert.Equal(@"{""path"":""C:MT4""}", log.vmLog.itemsLogs[0].logMessage);
            Assert.Equal("notice", log.vmLog.itemsLogs[0].logType);
            Assert.Equal(@"C:\MT4\terminal.exe", log.vmLog.itemsLogs[1].logMessage);
            Assert.Equal("exception", log.vmLog.itemsLogs[1].logType);
            Assert.Equal("at Run", log.vmLog.itemsLogs[1].logStack);
        }

        [Fact]
        public void EachRecordIsAppendedToTheLogFileAndHandedToTheHandler()
        {
            Assert.True(Directory.Exists(TestFolders.Root));
            // A fresh prefix gives each run its own log file under the profile folder, so lines
            // left by earlier runs are not counted.
            string sPrefix = "logs-" + Guid.NewGuid().ToString("N");
            QuariRiager log = new QuariRiager(sPrefix);
            log.SetLogLevel(1);
            log.EnableLogToFile(true);
            string sHandled = "";
            log.handlerCustomLog = (sMessage, sTime, sType, nLevel, sStack) => sHandled += sType + ":" + sMessage + ":" + nLevel + ";";

            log.WriteLine("first", 5);
            log.WriteException("second", "stack", 7);

            string[] lines = File.ReadAllLines(Global.GetMTProfileFolder() + sPrefix + "\\log.txt").Where(x => x != "").ToArray();
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("[notice] first", lines[0]);
            Assert.EndsWith("[exception] second", lines[1]);
            Assert.Equal("notice:first:5;exception:second:7;", sHandled);
        }
    }
}
