// Stand-in for the maker's environment and updater libraries (DLEnvironmentPathControl, DLUpdater): the
// user's Path in HKCU\Environment (Mono keeps it in its registry files) and the upgrade XML check.
// Not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace GalteZa.Common
{
    public class DLEnvironmentPathControl
    {
        private const string EnvironmentKey = "Environment";

        private List<string> _folders;

        public DLEnvironmentPathControl()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(EnvironmentKey))
            {
                _folders = ((key?.GetValue("Path") as string) ?? "").Split(';').ToList();
            }
        }

        public void AddFolderToPath(string folder)
        {
            _folders.Add(folder);
        }

        public void RemoveFolderFromPath(string folder)
        {
            _folders.RemoveAll(f => string.Equals(f.TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Drops empty and repeated entries.</summary>
        public void CleanupPath()
        {
            _folders = _folders.Where(f => f.Trim() != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void WritePath()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(EnvironmentKey))
            {
                key.SetValue("Path", string.Join(";", _folders));
            }
        }
    }

    /// <summary>
    /// The upgrade XML, read from a file or a URL: &lt;Upgrade&gt;&lt;Version&gt;1.2.0.0&lt;/Version&gt;&lt;/Upgrade&gt;
    /// </summary>
    public class DLUpdater
    {
        private readonly string _currentVersion;
        private string _availableVersion;

        public DLUpdater(string currentVersion)
        {
            _currentVersion = currentVersion;
        }

        public DLLogger MyLogger { get; set; }

        public string xmlHttpPath { get; set; }

        public bool LoadUpgradeXML()
        {
            try
            {
                _availableVersion = XDocument.Load(xmlHttpPath).Root.Element("Version").Value;
                return true;
            }
            catch (Exception e)
            {
                MyLogger?.Write("Could not load the upgrade XML " + xmlHttpPath + ": " + e.Message, "DLUpdater", DLLogger.LogSeverity_Enum.Warning);
                return false;
            }
        }

        public bool IsUpdateRequired()
        {
            return FullVersion(_availableVersion) > FullVersion(_currentVersion);
        }

        /// <summary>The version with all four parts; build metadata after '+' does not count.</summary>
        private static Version FullVersion(string text)
        {
            var version = new Version(text.Split('+')[0]);
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }
}
