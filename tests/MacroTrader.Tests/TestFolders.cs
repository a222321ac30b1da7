using System;
using System.IO;

namespace MacroTrader.Tests
{
    /// <summary>
    /// Global builds the profile folder from the user's AppData folder, which on Linux follows
    /// XDG_CONFIG_HOME; pointing it into a temporary folder keeps every file the tests write there.
    /// </summary>
    internal static class TestFolders
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "macrotrader-tests-" + Guid.NewGuid().ToString("N"));

        static TestFolders()
        {
            string sConfig = Path.Combine(Root, "user", "home", "config");
            Directory.CreateDirectory(sConfig);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sConfig);
        }

        public static string NewFolder()
        {
            string sPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sPath);
            return sPath;
        }
    }
}
