// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which cannot be referenced
// outside Windows. It has only what MacroTrader's Global calls. On Windows each call is handed on,
// late-bound, to the COM object WScript.Shell, so shortcuts are real .lnk files. Elsewhere a shortcut
// is a small text file of "TargetPath=" and "Description=" lines; opening an existing one reads its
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
        private readonly dynamic _shell = OperatingSystem.IsWindows() ? Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")) : null;

        public WshSpecialFolders SpecialFolders { get; }

        public WshShell()
        {
            SpecialFolders = new WshSpecialFolders(_shell);
        }

        public object CreateShortcut(string sPath)
        {
            object link = _shell == null ? null : _shell.CreateShortcut(sPath);
            return new WshShortcut(sPath, link);
        }
    }

    public class WshSpecialFolders
    {
        private readonly dynamic _shell;

        internal WshSpecialFolders(dynamic shell)
        {
            _shell = shell;
        }

        /// <summary>
        /// Names a folder the way Windows Script Host does ("Desktop", "Programs", ...).
        /// </summary>
        public object Item(object index)
        {
            if (_shell != null) return _shell.SpecialFolders.Item(index);
            return Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), index.ToString(), true));
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string _path;
        private readonly dynamic _link;
        private string _targetPath = "";
        private string _description = "";

        public string TargetPath
        {
            get { return _link != null ? (string)_link.TargetPath : _targetPath; }
            set { if (_link != null) _link.TargetPath = value; else _targetPath = value; }
        }

        public string Description
        {
            get { return _link != null ? (string)_link.Description : _description; }
            set { if (_link != null) _link.Description = value; else _description = value; }
        }

        internal WshShortcut(string sPath, dynamic link)
        {
            _path = sPath;
            _link = link;
            if (_link != null || !File.Exists(sPath)) return;
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                if (sLine.StartsWith("TargetPath=")) _targetPath = sLine.Substring("TargetPath=".Length);
                else if (sLine.StartsWith("Description=")) _description = sLine.Substring("Description=".Length);
            }
        }

        public void Save()
        {
            if (_link != null) _link.Save();
            else File.WriteAllLines(_path, new[] { "TargetPath=" + TargetPath, "Description=" + Description });
        }
    }
}
