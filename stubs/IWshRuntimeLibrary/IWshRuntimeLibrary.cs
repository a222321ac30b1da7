// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which cannot be referenced
// outside Windows. It has only what MacroTrader's Global calls. A shortcut here is a small text file
// of "TargetPath=" and "Description=" lines, not a Windows .lnk; opening an existing one reads its
// target back.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShell
    {
        public WshSpecialFolders SpecialFolders { get; } = new WshSpecialFolders();

        public object CreateShortcut(string sPath)
        {
            return new WshShortcut(sPath);
        }
    }

    public class WshSpecialFolders
    {
        /// <summary>
        /// Names a folder the way Windows Script Host does ("Desktop", "Programs", ...).
        /// </summary>
        public object Item(object index)
        {
            return Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), index.ToString(), true));
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string _path;

        public string TargetPath { get; set; } = "";
        public string Description { get; set; } = "";

        public WshShortcut(string sPath)
        {
            _path = sPath;
            if (!File.Exists(sPath)) return;
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                if (sLine.StartsWith("TargetPath=")) TargetPath = sLine.Substring("TargetPath=".Length);
                else if (sLine.StartsWith("Description=")) Description = sLine.Substring("Description=".Length);
            }
        }

        public void Save()
        {
            File.WriteAllLines(_path, new[] { "TargetPath=" + TargetPath, "Description=" + Description });
        }
    }
}
