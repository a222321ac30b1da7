/*
 * Fills a new ViewModelLog with one notice and one exception record, then prints each record's
 * time, type, level and message, followed by its stack when it has one.
 */
using System;
using QuariRia;

namespace QuariRiaExample
{
    /// <summary>
    /// Fills a ViewModelLog the way a log writer does and prints the records it holds.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            ViewModelLog vmLog = new ViewModelLog();
            vmLog.itemsLogs.Add(new ViewModelLogRecord { logTime = DateTime.Now.ToString("HH:mm:ss.fff"), logType = "notice", logLevel = 100, logMessage = "Terminal added" });
            vmLog.itemsLogs.Add(new ViewModelLogRecord { logTime = DateTime.Now.ToString("HH:mm:ss.fff"), logType = "exception", logLevel = 100, logMessage = "DataDirectory Not Found", logStack = "at SheetTerminals.AddTerminal" });

            foreach (ViewModelLogRecord record in vmLog.itemsLogs)
            {
                // The first record has a null logStack, so nothing follows its message; the second
                // record ends with " | at SheetTerminals.AddTerminal".
                Console.WriteLine(record.logTime + " [" + record.logType + "] (" + record.logLevel + ") " + record.logMessage + (record.logStack == null ? "" : " | " + record.logStack));
            }
        }
    }
}
