/*
 * Logs messages and exceptions: each write is filtered by level, stamped with local time, kept in
 * a rolling list of the 30 newest records, optionally appended to a text file, and passed to an
 * optional handler. Writers go through one at a time via an auto-reset event that starts signaled,
 * so record creation, list trimming, file append and handler call do not interleave between
 * threads. The level threshold and file output are switched by setter methods, and the prefix
 * given at construction names the log folder.
 */
using System;
using System.Threading;
using System.Timers;
using System.Windows;
using JalsaTra;

namespace QuariRia
{
    public class QuariRiager
    {
        //===========================================================
        public delegate void onCustomLog(
            String sMessage,
            String sTime,
            String sType,
            int nLevel,
            String sStack);

        /// <summary>
        /// Optional; called with each record's fields after the record is stored and written, while
        /// the write event is still held.
        /// </summary>
        public onCustomLog handlerCustomLog;
        //===========================================================
        public ViewModelLog vmLog;
        /// <summary>
        /// Starts signaled so the first WaitOne passes; each WaitOne resets it, and the Set at the
        /// end of a write lets the next writer in.
        /// </summary>
        public AutoResetEvent mWriteLogEventWait;
        public String sLogPrefix;
        public bool bLogToFile;
        /// <summary>
        /// Minimum level a write needs in order to be kept; writes with a lower level are dropped.
        /// </summary>
        public int nLogLevel;

        public QuariRiager(String sPrefix)
        {
            handlerCustomLog = null;
            //-----------------------------------------------------------
            vmLog = new ViewModelLog();
            mWriteLogEventWait = new AutoResetEvent(true);
            //-----------------------------------------------------------
            bLogToFile = false;
            // With the threshold at 100 and writes defaulting to level 1, a call such as
            // WriteLine(msg) is dropped (1 < 100) until SetLogLevel lowers the threshold or a
            // level of 100 or more is passed.
            nLogLevel = 100;
            sLogPrefix = sPrefix;
        }

        private void CallbackCustomLog(
            string sMessage,
            string sTime,
            string sType,
            int nLevel,
            string sStack)
        {
            if (handlerCustomLog != null)
            {
                handlerCustomLog(
                    sMessage,
                    sTime,
                    sType,
                    nLevel,
                    sStack);
            }
        }

        public void WriteLine(String message, int level = 1)
        {
            try
            {
                // The filter runs before WaitOne, so returning here without the closing Set leaves
                // the event untouched.
                if (level < nLogLevel)
                {
                    return;
                }

                mWriteLogEventWait.WaitOne();

                // The replaces remove the four-character text backslash r backslash n and then
                // every remaining backslash, so text a\r\nb becomes ab; logStack stays null for
                // these records.
                ViewModelLogRecord record = new ViewModelLogRecord()
                {
                    logMessage = message.Replace("\\r\\n", "").Replace("\\", ""),
                    logTime = GetLocalTime().ToString("HH:mm:ss.fff"),
                    logType = "notice",
                    logLevel = level
                };

                vmLog.itemsLogs.Add(record);
                // Keeps only the 30 newest records: the add that makes 31 removes the oldest at
                // index 0.
                if (vmLog.itemsLogs.Count > 30)
                {
                    vmLog.itemsLogs.RemoveAt(0);
                }

                WriteToFile(
                    record.logMessage,
                    record.logTime,
                    record.logType,
                    record.logLevel,
                    record.logStack);

                CallbackCustomLog(
                    record.logMessage,
                    record.logTime,
                    record.logType,
                    record.logLevel,
                    record.logStack);
            }
            catch (Exception) { }
            // Reached after a normal write and after a swallowed exception alike, so an error
            // inside the write still releases the event.
            mWriteLogEventWait.Set();
        }

        public void WriteException(String message, String stacktrace = "", int level = 1)
        {
            try
            {
                if (level < nLogLevel)
                {
                    return;
                }

                mWriteLogEventWait.WaitOne();

                // Unlike WriteLine, the message is kept as given and the stack trace is stored.
                ViewModelLogRecord record = new ViewModelLogRecord()
                {
                    logMessage = message,
                    logTime = GetLocalTime().ToString("HH:mm:ss.fff"),
                    logType = "exception",
                    logLevel = level,
                    logStack = stacktrace
                };

                vmLog.itemsLogs.Add(record);
                if (vmLog.itemsLogs.Count > 30)
                {
                    vmLog.itemsLogs.RemoveAt(0);
                }

                WriteToFile(
                    record.logMessage,
                    record.logTime,
                    record.logType,
                    record.logLevel,
                    record.logStack);

                CallbackCustomLog(
                    record.logMessage,
                    record.logTime,
                    record.logType,
                    record.logLevel,
                    record.logStack);
            }
            catch (Exception) { }
            mWriteLogEventWait.Set();
        }



        /// <summary>
        /// Appends one entry to log.txt in the profile folder joined with the prefix, creating the
        /// folder and file when missing; the prefix is concatenated with no separator. Level and
        /// stack are not written, and any I/O error is swallowed.
        /// </summary>
        public void WriteToFile(
            string sMessage,
            string sTime,
            string sType,
            int nLevel,
            string sStack)
        {
            if (!bLogToFile)
            {
                return;
            }

            try
            {
                string sPath = Global.GetMTProfileFolder() + sLogPrefix;
                if (!System.IO.Directory.Exists(sPath))
                {
                    System.IO.Directory.CreateDirectory(sPath);
                }

                string sFilename = sPath + "\\log.txt";
                if (!System.IO.File.Exists(sFilename))
                {
                    using (System.IO.StreamWriter sw = System.IO.File.CreateText(sFilename))
                    {
                        sw.Write("");
                    }
                }

                using (System.IO.StreamWriter sw = System.IO.File.AppendText(sFilename))
                {
                    // Each entry is the time, the bracketed type and the message, plus an extra
                    // newline, so entries are separated by blank lines, e.g. 09:15:02.417 [notice]
                    // started.
                    sw.WriteLine(sTime + " [" + sType + "] " + sMessage + "\n");
                    sw.Close();
                }
            }
            catch (Exception) { }
        }

        //===========================================================
        public void EnableLogToFile(bool bEnable)
        {
            bLogToFile = bEnable;
        }

        public void SetLogLevel(int nLevel)
        {
            nLogLevel = nLevel;
        }

        public DateTime GetEstTime()
        {
            DateTime timeUTC = System.DateTime.UtcNow;
            // Converts the current UTC time to the Windows Eastern Standard Time zone, which
            // applies daylight saving; FindSystemTimeZoneById throws if that zone id is not
            // present.
            TimeZoneInfo estZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(timeUTC, estZone);
        }


        public DateTime GetLocalTime()
        {
            return System.DateTime.Now;
        }
    }

    /// <summary>
    /// Holds one log entry's fields; each setter skips the assignment when the value is unchanged
    /// and raises no change notification.
    /// </summary>
    public class ViewModelLogRecord
    {
        //-----------------------------------------------------------
        public string logTime
        {
            get { return _log_time; }
            set
            {
                if (_log_time == value)
                {
                    return;
                }

                _log_time = value;
            }
        }
        private string _log_time;
        //-----------------------------------------------------------
        public string logMessage
        {
            get { return _log_message; }
            set
            {
                if (_log_message == value)
                {
                    return;
                }

                _log_message = value;
            }
        }
        private string _log_message;
        //-----------------------------------------------------------
        public string logType
        {
            get { return _log_type; }
            set
            {
                if (_log_type == value)
                {
                    return;
                }

                _log_type = value;
            }
        }
        private string _log_type;
        //-----------------------------------------------------------
        public int logLevel
        {
            get { return _log_level; }
            set
            {
                if (_log_level == value)
                {
                    return;
                }

                _log_level = value;
            }
        }
        private int _log_level;
        //-----------------------------------------------------------
        public string logStack
        {
            get { return _log_stack; }
            set
            {
                if (_log_stack == value)
                {
                    return;
                }

                _log_stack = value;
            }
        }
        private string _log_stack;
        //-----------------------------------------------------------
    }
}
