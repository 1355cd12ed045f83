/*
 * Detects the removal of the marked extension from Chrome or Edge by watching each profile's
 * Extensions folder. The constructor reads each browser's installed state once. After that, every
 * file created or deleted re-reads the state under one lock, and the browser's removed callback
 * runs only when the state goes from installed to not installed. The watchers live until
 * DisposeWatchers disposes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Setup;
using Tracking;

namespace Util
{
    public class InitializeFileWatchers
    {
        readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        readonly object _lockCheck = new object();

        /// <summary>
        /// Watches the Extensions folder of each browser profile, and reports the marked extension
        /// that was installed and is gone.
        /// </summary>
        public InitializeFileWatchers()
        {
            Watch(GetFoldersChrome(), () => Status.IsExtensionChromeInstalled, TrackingController.ChromeExtensionRemoved);
            Watch(GetFoldersEdge(), () => Status.IsExtensionEdgeInstalled, TrackingController.EdgeExtensionRemoved);
        }

        public static List<string> GetFoldersChrome()
        {
            return GetProfileFolders(Helper.ChromeUserData);
        }

        public static List<string> GetFoldersEdge()
        {
            return GetProfileFolders(Helper.EdgeUserData);
        }

        static List<string> GetProfileFolders(string userData)
        {
            if (!Directory.Exists(userData)) return new List<string>();
            // Only Default and folders starting with "Profile ", such as Profile 1, count; an
            // entry such as System Profile is skipped.
            return Directory.GetDirectories(userData)
                .Where(folder => Path.GetFileName(folder) == "Default" || Path.GetFileName(folder).StartsWith("Profile "))
                .ToList();
        }

        void Watch(List<string> profiles, Func<bool> isInstalled, Action removed)
        {
            // The state at setup lives in this local. The closure shares it across all watchers of
            // one browser, so events from any profile update the same value.
            var installed = isInstalled();
            FileSystemEventHandler changed = (sender, e) =>
            {
                // The lock keeps events from two watchers from both seeing installed true and
                // calling removed twice.
                lock (_lockCheck)
                {
                    var stillInstalled = isInstalled();
                    if (installed && !stillInstalled) removed();
                    installed = stillInstalled;
                }
            };

            // A profile without an Extensions folder gets no watcher, and profiles created later
            // are not watched.
            foreach (var extensions in profiles.Select(profile => Path.Combine(profile, "Extensions")).Where(Directory.Exists))
            {
                // IncludeSubdirectories makes events from the nested version folders and manifests
                // count too.
                var watcher = new FileSystemWatcher(extensions) { IncludeSubdirectories = true };
                watcher.Created += changed;
                watcher.Deleted += changed;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
        }

        public void DisposeWatchers()
        {
            foreach (var watcher in _watchers) watcher.Dispose();
            // Clearing the list makes a second call do nothing.
            _watchers.Clear();
        }
    }
}
