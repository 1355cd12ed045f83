/*
 * Tests detection of the browsers and the marked extension, the combined ad-block state, the
 * reaction to extension removal, and the uninstall path. Each test builds a Chrome or Edge
 * user-data folder with MakeBrowser inside the per-process data folder that Extension's module
 * initializer sets up, so the paths under Helper point at test folders.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Setup;
using Util;
using Xunit;

namespace Tracking.Tests
{
    public class BrowserTests
    {
        /// <summary>
        /// Makes a browser's user-data folder with a Default profile that holds one extension, and
        /// returns the extension's folder.
        /// </summary>
        static string MakeBrowser(string userData, bool lastVersion, bool marked)
        {
            // The Default profile matches the profile filter the watchers use. The extension
            // folder holds a 1.0 version folder with its manifest.
            var extension = Path.Combine(userData, "Default", "Extensions", "abcdefghijklmnop");
            Directory.CreateDirectory(Path.Combine(extension, "1.0"));
            // Only the manifest name tells the marked extension apart from another one.
            File.WriteAllText(Path.Combine(extension, "1.0", "manifest.json"), marked ? "{\"name\": \"MyAdBlocker\"}" : "{\"name\": \"Other\"}");
            // In these tests, Last Version is what makes a browser count as installed.
            if (lastVersion) File.WriteAllText(Path.Combine(userData, "Last Version"), "120.0.6099.71");
            return extension;
        }

        [Fact]
        public void DetectsInstalledBrowsersAndTheMarkedExtension()
        {
            MakeBrowser(Helper.ChromeUserData, lastVersion: true, marked: true);
            var bin = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(bin, "firefox"), "");
            // An empty file named firefox in a PATH folder is enough for FirefoxBrowserInstalled.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            Assert.True(Status.ChromeBrowserInstalled);
            Assert.True(Status.IsExtensionChromeInstalled);
            Assert.True(Status.FirefoxBrowserInstalled);
            Assert.False(Status.EdgeBrowserInstalled);
            Assert.False(Status.IsProcessRunning(Process.GetCurrentProcess().ProcessName));

            TrackingController.EdgeAdBlockActive = true;
            // GlobalAdBlock needs both states on: Edge alone gives false, and adding Chrome gives
            // true.
            Assert.False(TrackingController.GlobalAdBlock);
            TrackingController.ChromeAdBlockActive = true;
            Assert.True(TrackingController.GlobalAdBlock);
        }

        [Fact]
        public void NoExtensionWithoutTheMarkerOrWithoutLastVersion()
        {
            MakeBrowser(Helper.ChromeUserData, lastVersion: true, marked: false);
            // Edge has the marked extension but no Last Version, so it is reported neither as
            // installed nor as having the extension.
            MakeBrowser(Helper.EdgeUserData, lastVersion: false, marked: true);

            Assert.True(Status.ChromeBrowserInstalled);
            Assert.False(Status.IsExtensionChromeInstalled);
            Assert.False(Status.EdgeBrowserInstalled);
            Assert.False(Status.IsExtensionEdgeInstalled);
        }

        [Fact]
        public void RemovingTheMarkedExtensionTurnsItsStateOffAndRunsTheWizard()
        {
            var extension = MakeBrowser(Helper.ChromeUserData, lastVersion: true, marked: true);
            var changes = new BlockingCollection<(Browser, bool, bool, bool, bool)>();
            // Events arrive on a watcher thread, so a BlockingCollection hands them to the test
            // thread.
            TrackingController.OnAdBlockStateChanged += (browser, fromExtension, chromeActive, edgeActive, runWizard) => changes.Add((browser, fromExtension, chromeActive, edgeActive, runWizard));
            TrackingController.ChromeAdBlockActive = true;
            TrackingController.EdgeAdBlockActive = true;

            // Deleting the folder raises Deleted events. The watcher then sees installed turn
            // false and calls ChromeExtensionRemoved.
            Directory.Delete(extension, true);

            Assert.True(changes.TryTake(out var change, TimeSpan.FromSeconds(10)));
            // The expected tuple is Chrome, not from the extension, Chrome off, Edge still on, and
            // the wizard requested.
            Assert.Equal((Browser.Chrome, false, false, true, true), change);
            Assert.False(TrackingController.ChromeAdBlockActive);
        }

        [Fact]
        public void UninstallStartsTheBrowserAndItsExtensionGetsUninstall()
        {
            MakeBrowser(Helper.ChromeUserData, lastVersion: true, marked: true);
            var connected = 0;
            TrackingController.OnChromeConnectedEx += () => connected++;

            // Going by the assertions, this starts Chrome, whose extension connects once, and
            // queues an UNINSTALL for every browser, which shows up in tracking.log.
            TrackingController.TryRemoveChromeAndEdgeExtensions();

            Assert.Equal(1, connected);
            Assert.Contains("Sending from queue. {\"Browser\": \"NOTSPECIFIED\", \"Command\": \"UNINSTALL\"", File.ReadAllText(Path.Combine(Logger.LogFolder, "tracking.log")));
        }
    }
}
