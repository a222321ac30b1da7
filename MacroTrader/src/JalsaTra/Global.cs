/*
 * Static helpers shared across the MacroTrader desktop app. They cover a table that maps status
 * codes to display colour, icon, text and tooltip; fixed forex symbol and period file lists;
 * timeframe code conversion; a processor-based machine ID and MD5 hex hashing; file and folder
 * copy, delete and existence wrappers; and start, count and kill of terminal and agent processes.
 * The copy, delete and existence helpers catch their own exceptions and pass the message to
 * PushException, so callers learn of failure only from a false result or from nothing at all.
 * Process helpers find instances by exact executable path through GetProcessByFilename, which both
 * CreateProcessCustom and TerminateProcessCustom rely on. The shared state is four static fields:
 * the status table, the two string lists and one Random.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalsaTra
{
    /// <summary>
    /// Every member is static, so the class works as a shared module and its fields are shared by
    /// every caller in the process.
    /// </summary>
    internal class Global
    {
        /// <summary>
        /// Lookup table for GetStatusDef, with one entry per code; colours are either names or
        /// eight-digit hex strings. Entries that set no icon or tooltip leave those properties
        /// null.
        /// </summary>
        private static List<UserStatusDefinition> oUserStatus = new List<UserStatusDefinition>()
        {
            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_STATUS_LOADED_YES,
                color = "Green",
                icon = "",
                text = "Loaded",
                tooltip = "Strategy is loaded"
            },
            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_STATUS_LOADED_NO,
                color = "#889e9e9e",
                icon = "",
                text = "Not Loaded",
                tooltip = "Strategy is not loaded"
            },
            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_STATUS_WAITING,
                color = "#ffd500f9",
                icon = "",
                text = "Waiting",
                tooltip = "Strategy is being loaded"
            },

            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_BTN_RUN_YES,
                color = "Red",
                icon = "StopCircle",
                text = "Unload",
                tooltip = "Unload Strategy"
            },
            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_BTN_RUN_NO,
                color = "Green",
                icon = "PlayCircle",
                text = "Load",
                tooltip = "Load Strategy"
            },
            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_BTN_RUN_CHECKING,
                color = "#ffd500f9",
                icon = "Sync",
                text = "Checking",
                tooltip = "Checking..."
            },

            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_STATUS_INSTALLED_NO,
                color = "#889e9e9e",
                icon = "",
                text = "Not Installed",
                tooltip = "MacroTrader is not installed"
            },
            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_STATUS_INSTALLED_YES,
                color = "Green",
                icon = "",
                text = "Installed",
                tooltip = "MacroTrader is installed"
            },
            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_STATUS_INSTALL_DOING,
                color = "Green",
                icon = "",
                text = "Installing",
                tooltip = "MacroTrader is being installed"
            },
            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_STATUS_INSTALL_FAILED,
                color = "deeporange",
                icon = "",
                text = "Failed",
                tooltip = "Failed to install"
            },
            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_STATUS_WAITING,
                color = "#ffd500f9",
                icon = "",
                text = "Waiting",
                tooltip = "Waiting"
            },

            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_MM_RUN_YES,
                color = "Green",
                text = "MM Loaded"
            },
            new UserStatusDefinition {
                code = UserStatusCode.TERMINAL_MM_RUN_NO,
                color = "#889e9e9e",
                text = "MM Unloaded"
            },

            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_RUN_YES,
                color = "Green",
                text = "Loaded"
            },
            new UserStatusDefinition {
                code = UserStatusCode.STRATEGY_RUN_NO,
                color = "#889e9e9e",
                text = "Unloaded"
            },

        };

        /// <summary>
        /// Resolves a status code to its display definition, and may first turn "not running" into
        /// "Scheduled". For example, (STRATEGY_RUN_NO, DateTime.MaxValue) returns the grey
        /// "Unloaded" entry, while (STRATEGY_RUN_NO, any other time) returns a new "Scheduled"
        /// object. dtScheduled is ignored for every other code.
        /// </summary>
        public static UserStatusDefinition GetStatusDef(UserStatusCode code, DateTime dtScheduled)
        {
            if(code == UserStatusCode.STRATEGY_RUN_NO)
            {
                // DateTime.MaxValue means no load is scheduled and falls through to the normal
                // "Unloaded" entry. Any other time produces "Scheduled".
                if(dtScheduled != DateTime.MaxValue)
                {
                    // The scheduled result is built fresh and tagged UNKNOWN, because no table
                    // entry carries that code.
                    return new UserStatusDefinition()
                    {
                        code = UserStatusCode.UNKNOWN,
                        color = "#ffd500f9",
                        text = $"Scheduled"
                    };
                }
            }
            // A linear scan where the first entry with a matching code wins. The table entry
            // itself is returned, not a copy, so a caller that changes its properties changes what
            // every later lookup sees.
            for(int i = 0; i < oUserStatus.Count; i++)
            {
                if (oUserStatus[i].code == code)
                    return oUserStatus[i];
            }
            
            // Codes missing from the table get a new red "Unknown" definition instead of null, so
            // callers can always read its fields.
            return new UserStatusDefinition()
            {
                code = UserStatusCode.UNKNOWN,
                color = "Red",
                icon = "EmoticonPoop",
                text = "Unknown",
                tooltip = "Unknown"
            };
        }
        // FOREX SYMBOLS
        private static List<string> sForexSymbols = new List<string> { "USDCHF", "EURJPY", "GBPJPY", "AUDCAD", "GBPUSD", "USDJPY", "EURUSD", "AUDUSD", "USDCAD", "EURCHF", "EURGBP", "EURCAD", "EURAUD", "GBPCHF", "CHFJPY", "NZDUSD", "AUDJPY", "CADJPY", "NZDJPY", "GBPCAD", "GBPNZD", "GBPAUD", "AUDNZD", "USDSEK", "EURSEK", "EURNOK", "USDNOK", "USDMXN", "AUDCHF", "EURNZD", "USDZAR", "USDHKD", "ZARJPY", "USDTRY", "EURTRY", "NZDCHF", "CADCHF", "NZDCAD", "EURHUF", "USDHUF", "TRYJPY", "USDCNH" };
        /// <summary>
        /// The setter replaces the whole shared list for every user of Global, not just for the
        /// caller.
        /// </summary>
        public static List<string> ForexSymbols { set { sForexSymbols = value; } get { return sForexSymbols; } }

        // MT PERIODS
        private static List<string> sMTPeriods = new List<string> { "15.hst", "1.hst", "5.hst", "30.hst", "60.hst", "240.hst", "1440.hst", "10080.hst", "43200.hst" };
        /// <summary>
        /// The names are the values GetTimeframeNumber4 produces, each followed by ".hst", in a
        /// different order. Setting the property replaces the shared list.
        /// </summary>
        public static List<string> MTPeriods { set { sMTPeriods = value; } get { return sMTPeriods; } }

        // Random Utils
        public static Random RND = new Random();
        /// <summary>
        /// Random.Next treats its upper bound as exclusive, so results run from 0 to 99998.
        /// </summary>
        public static int GetRandom()
        {
            return RND.Next(0, 99999);
        }

        /// <summary>
        /// Returns the machine's local clock from DateTime.Now, with no time zone conversion.
        /// </summary>
        public static DateTime GetEstTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Builds an identifier string from WMI processor data. Any failure in the query returns an
        /// empty string instead of throwing, so callers must be ready to receive "".
        /// </summary>
        public static string GetMachineID()
        {
            string sMachineID = "";
            try
            {
                // Win32_Processor has one instance per processor, so a machine with two processors
                // contributes two sets of values joined end to end.
                var mbs = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Processor");
                foreach (ManagementObject mo in mbs.Get())
                {
                    // Appending a null property value adds nothing, so a missing field shortens
                    // the ID rather than failing.
                    sMachineID += mo["Architecture"];
                    sMachineID += mo["Caption"];
                    sMachineID += mo["Family"];
                    sMachineID += mo["ProcessorId"];
                }
            }
            catch (Exception)
            {
                // Resets any partial text gathered before the exception, so a half-read ID is
                // never returned.
                sMachineID = "";
            }
            return sMachineID;
        }

        /// <summary>
        /// Returns the MD5 of the input as 32 uppercase hex characters, two for each of the 16 hash
        /// bytes.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // Encoding.Unicode hashes the UTF-16 little-endian bytes, so the result differs from
            // an MD5 of the same text taken over UTF-8 or ASCII bytes.
            byte[] inputBytes = System.Text.Encoding.Unicode.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            // "X2" pads each byte to two digits, so a byte of 0x0A becomes "0A", not "A", and the
            // length stays fixed at 32.
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a timeframe name (case-insensitive, via ToUpper) to its minute count as text, for
        /// example "h4" to "240". Any unrecognised name falls to the same value as "MN". A null
        /// argument throws from ToUpper.
        /// </summary>
        public static string GetTimeframeNumber4(string sTimeframe)
        {
            switch (sTimeframe.ToUpper())
            {
                case "M1":
                    return "1";
                case "M5":
                    return "5";
                case "M15":
                    return "15";
                case "M30":
                    return "30";
                case "H1":
                    return "60";
                case "H4":
                    return "240";
                case "D1":
                    return "1440";
                case "W1":
                    return "10080";
                case "MN":
                    return "43200";
                default:
                    return "43200";
            }
        }

        /// <summary>
        /// Same input names as GetTimeframeNumber4. The minute frames give the same numbers, but H1
        /// and above return different codes. The default branch returns the GetTimeframeNumber4
        /// monthly value, not this method's "MN" code.
        /// </summary>
        public static string GetTimeframeNumber5(string sTimeframe)
        {
            switch (sTimeframe.ToUpper())
            {
                case "M1":
                    return "1";
                case "M5":
                    return "5";
                case "M15":
                    return "15";
                case "M30":
                    return "30";
                case "H1":
                    return "16385";
                case "H4":
                    return "16388";
                case "D1":
                    return "16408";
                case "W1":
                    return "32769";
                case "MN":
                    return "49153";
                default:
                    return "43200";
            }
        }

        // Get ApplicationStartupPath
        public static string GetRootPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        //Get Profile folder of User
        public static string GetUserProfileFolder()
        {
            // On Windows, ApplicationData is the roaming folder inside the profile. One GetParent
            // climbs one level from it.
            string dir = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
            // From OS major version 6 the roaming folder sits two levels below the profile
            // (…\AppData\Roaming), so a second climb is needed to reach the profile root.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                dir = Directory.GetParent(dir).ToString();
            }
            return dir;
        }

        //Get Metatrader profile folder
        public static string GetMTProfileFolder()
        {
            string userdir = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                userdir = Directory.GetParent(userdir).ToString();
            }

            // The result ends with a backslash, so callers append names directly, as
            // CreateShortcut does with "mx4".
            return userdir + "\\AppData\\Roaming\\MacroTrader\\";
        }

        public static bool CheckIfDirExists(string sDir)
        {
            try
            {
                // Directory.Exists returns false rather than throwing for missing, null or
                // inaccessible paths, so false does not distinguish those cases.
                if (Directory.Exists(sDir))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A StackTrace built here has the current method as frame 0, so the file and line
                // passed on point into this helper rather than its caller.
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
            }
            return false;
        }

        public static bool CheckIfFileExists(string sDir)
        {
            try
            {
                if (File.Exists(sDir))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
            }
            return false;
        }

        /// <summary>
        /// Copies sourceDirName into destDirName while keeping the folder tree when copySubDirs is
        /// set. Returns false on the first failure. Files copied before the failure stay in place.
        /// </summary>
        public static bool CopyDirTo(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            try
            {
                // Get the subdirectories for the specified directory.
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                // If the source folder is missing, this call already throws and the catch below
                // returns false.
                DirectoryInfo[] dirs = dir.GetDirectories();

                if (!dir.Exists)
                {
                    return false;
                }

                // If the destination directory doesn't exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();
                if (files != null)
                {
                    foreach (FileInfo file in files)
                    {
                        string temppath = Path.Combine(destDirName, file.Name);
                        // With overwrite false, an existing target file makes CopyTo throw, which
                        // ends the whole copy with false.
                        file.CopyTo(temppath, overwrite);
                    }
                }

                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        // A failure inside a subfolder is logged there and fails this level too.
                        if (!CopyDirTo(subdir.FullName, temppath, copySubDirs, overwrite)) return false;
                    }
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like CopyDirTo, but it flattens the tree: files from every subfolder land directly in
        /// destDirName. Top-level files are copied first, then each subfolder in turn.
        /// </summary>
        public static bool CopyDirFilesTo(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite)
        {
            try
            {
                // Get the subdirectories for the specified directory.
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                DirectoryInfo[] dirs = dir.GetDirectories();

                if (!dir.Exists)
                {
                    return false;
                }

                // If the destination directory doesn't exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();
                if (files != null)
                {
                    foreach (FileInfo file in files)
                    {
                        string temppath = Path.Combine(destDirName, file.Name);
                        file.CopyTo(temppath, overwrite);
                    }
                }

                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        // destDirName is passed unchanged, which is what flattens the tree. If two
                        // subfolders hold a.txt, the second copy throws when overwrite is false,
                        // so the result is false. When overwrite is true, the later file silently
                        // replaces the earlier one.
                        if (!CopyDirFilesTo(subdir.FullName, destDirName, copySubDirs, overwrite)) return false;
                    }
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies one file. Exceptions become false after being passed to PushException.
        /// </summary>
        public static bool CopyFileTo(string sourceFileName, string destinationFileName, bool overwrite)
        {
            try
            {
                // Only an exact string match is treated as the same file. The same path spelled
                // differently reaches File.Copy.
                if (sourceFileName == destinationFileName)
                {
                    return true;
                }

                // With overwrite false, an existing destination throws and the method returns
                // false.
                File.Copy(sourceFileName, destinationFileName, overwrite);
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
                return false;
            }
            return true;
        }

        public static void DeleteDirRecursive(string path)
        {
            // Delete a directory. Must be writable.
            try
            {
                // A missing path is not an error and returns without doing anything.
                if (Directory.Exists(path))
                {
                    try
                    {
                        // One file that can't be deleted stops the rest of this loop, but the
                        // subfolders below are still attempted.
                        foreach (string file in Directory.GetFiles(path))
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        var st = new StackTrace(true);
                        PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
                    }

                    try
                    {
                        foreach (string folder in Directory.GetDirectories(path))
                        {
                            DeleteDirRecursive(folder);
                        }
                        // Directory.Delete here is non-recursive, so it fails, and the failure is
                        // logged, if any file or subfolder above survived.
                        Directory.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        var st = new StackTrace(true);
                        PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
                    }
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
            }
        }

        public static void DeleteFile(string file)
        {
            try
            {
                // File.Delete treats a missing file as no error. Other failures are passed to
                // PushException and not rethrown.
                File.Delete(file);
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                PushException(ex.Message, st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
            }
        }

        /// <summary>
        /// Reads the target of an existing .lnk through the Windows Script Host COM object. Errors
        /// are not caught and reach the caller.
        /// </summary>
        public static string GetShortcutTargetFile(string shortcutFilename)
        {
            var shell = new IWshRuntimeLibrary.WshShell();
            // CreateShortcut on an existing file loads that shortcut, so TargetPath holds the
            // stored target.
            var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutFilename);
            return link.TargetPath;
        }

        /// <summary>
        /// Kills the processes matching the exact executable path. If bBreak is set, only the first
        /// is killed. Then it blocks, polling every 50 ms, until those it killed have exited.
        /// </summary>
        public static void TerminateProcessCustom(string sFilename, bool bBreak, string sDescription)
        {
            // Matching is by exact full path and only for the three executable names
            // GetProcessByFilename knows. Any other path yields an empty list, and nothing is
            // killed or waited on.
            var processlist = GetProcessByFilename(sFilename);
            var killedlist = new List<Process>();
            foreach (var process in processlist)
            {
                // An exception from Kill leaves the method here, without the later notices or the
                // wait.
                process.Kill();
                killedlist.Add(process);
                // One notice is sent per killed process, so killing three instances shows three
                // messages.
                if(sDescription != "")
                    PushNotice("Terminating " + sDescription);
                if (bBreak)
                    break;
            }
            // Instances that bBreak left running are not waited for, and a process that survives
            // Kill is given up on after 10 seconds.
            for (int i = 0; i < 200 && killedlist.Exists(x => !x.HasExited); i++)
                Thread.Sleep(50);
        }
        /// <summary>
        /// Counts running instances with the same exact-path rules as GetProcessByFilename.
        /// </summary>
        public static int GetProcessCountCustom(string sFilename)
        {
            return GetProcessByFilename(sFilename).Count;
        }

        /// <summary>
        /// Returns running processes whose main module path equals filename exactly, using
        /// case-sensitive string equality. The executable name inside the path picks which process
        /// name to search for.
        /// </summary>
        public static List<Process> GetProcessByFilename(string filename)
        {
            var result = new List<Process>();
            // "terminal64.exe" does not contain "terminal.exe", so a 64-bit path such as
            // C:\MT\terminal64.exe falls through to the next branch and searches "terminal64".
            if (filename.IndexOf("terminal.exe") >= 0)
            {
                var processList = Process.GetProcessesByName("terminal");
                if (processList != null)
                {
                    foreach (var process in processList)
                    {
                        try
                        {
                            // MainModule throws for processes that can't be inspected. The path
                            // must be spelled exactly as Windows reports it, because a difference
                            // in case or form means no match.
                            if (process.MainModule.FileName == filename)
                            {
                                result.Add(process);
                            }
                        }
                        catch (Exception)
                        {
                            // A process that can't be inspected, for example because access is
                            // denied or it has already exited, is left out.
                        }
                    }
                }
            }
            else if(filename.IndexOf("terminal64.exe") >= 0)
            {
                var processList = Process.GetProcessesByName("terminal64");
                if (processList != null)
                {
                    foreach (var process in processList)
                    {
                        try
                        {
                            if (process.MainModule.FileName == filename)
                            {
                                result.Add(process);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            else if (filename.IndexOf("MacroTraderAgent.exe") >= 0)
            {
                var processList = Process.GetProcessesByName("MacroTraderAgent");
                if (processList != null)
                {
                    foreach (var process in processList)
                    {
                        try
                        {
                            if (process.MainModule.FileName == filename)
                            {
                                result.Add(process);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            
            // A filename naming none of the three executables returns an empty list.
            return result;
        }

        /// <summary>
        /// Launches the executable minimised unless an instance with the same path is already
        /// running.
        /// </summary>
        public static void CreateProcessCustom(string sFilename, string sDescription)
        {
            // This check only recognises the three names GetProcessByFilename handles. For any
            // other executable the count is 0, so a new instance starts every time.
            if (GetProcessCountCustom(sFilename) > 0)
                return;
            // Exceptions from Process.Start are not caught, so a failed launch skips the notice
            // below.
            Process.Start(new ProcessStartInfo(sFilename)
            {
                WindowStyle = ProcessWindowStyle.Minimized,
            });
            PushNotice("Running " + sDescription);
        }

        public static void PushException(string sMessage, string currentFile, int currentLine)
        {
        }

        public static void PushError(string sMessage)
        {
            // Relies on MacroTrader.App.mainWindow being set before any error is pushed.
            MacroTrader.App.mainWindow.AlertError(sMessage);
        }
        public static void PushNotice(string sMessage)
        {
            // Relies on MacroTrader.App.mainWindow being set, as PushError does.
            MacroTrader.App.mainWindow.AlertNotice(sMessage);
        }

        public static void SendEventFxBolt(MacroTrader.Domain.ViewModelStrategies strategy)
        {

            // The name is "AdminEvent_" plus the strategy ID as eight uppercase hex digits, for
            // example 255 gives "AdminEvent_000000FF". The other process must open the same name.
            string handleName = "AdminEvent_"+strategy.StrategyID.ToString("X8");
            // The constructor opens the named event if it already exists or creates it unsignalled
            // otherwise, so either process may start first.
            EventWaitHandle eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, handleName);
            // With AutoReset, Set releases one waiting thread. If nothing is waiting, the event
            // stays signalled until the next wait consumes it.
            eventHandle.Set();
            
        }
        //Create Shortcut of Strategies scanner in Desktop
        public static void CreateShortcut()
        {
            // Builds a Desktop shortcut named "MacroTrader Strategies.lnk".
            var shell = new IWshRuntimeLibrary.WshShell();
            string ShortcutPath = shell.SpecialFolders.Item("Desktop") + "\\MacroTrader Strategies.lnk";
            var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(ShortcutPath);
            link.Description = "Strategies for MacroTrader";
            // The target is the mx4 folder inside the profile folder from GetMTProfileFolder.
            link.TargetPath = GetMTProfileFolder() + "mx4";
            // Save writes to the same fixed path each time, so running this again rewrites the
            // existing shortcut rather than adding a second one.
            link.Save();
        }
    }
}
