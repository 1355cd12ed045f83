/*
 * Locates the browsers and the program's data on disk: the data folder under local application
 * data, each browser's user-data folder and the version in its Last Version file, and the Firefox
 * executable. It also launches Chrome or Edge through the shell. Helper holds the shared paths,
 * and the smaller classes reuse ReadLastVersion or hold fixed file names. Properties are
 * recomputed on every read, so DocumentsFolder creates its directory again whenever it is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ApiSup.Models;

namespace Setup
{
    public static class Helper
    {
        static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// The data folder, created when missing.
        /// </summary>
        public static string DocumentsFolder => Directory.CreateDirectory(Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace)).FullName;

        /// <summary>
        /// The registration is decided by the product's licence server, which is not part of this
        /// project: nothing here sets it.
        /// </summary>
        public static bool IsRegistered { get; set; }

        public static string ChromeUserData => Path.Combine(LocalAppData, "Google", "Chrome", "User Data");

        public static string EdgeUserData => Path.Combine(LocalAppData, "Microsoft", "Edge", "User Data");

        public static string GetChromeVersion()
        {
            return ReadLastVersion(ChromeUserData);
        }

        internal static string ReadLastVersion(string userData)
        {
            var file = Path.Combine(userData, "Last Version");
            // Returns "" rather than null when the file is absent. The tests show that a browser
            // folder without this file is reported as not installed.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }

        /// <summary>
        /// Item2 is the path of the Firefox program, "" when it is not found.
        /// </summary>
        public static Tuple<bool, string> GetFirefoxPath()
        {
            // Both Program Files folders come first, then each PATH entry. Path.IsPathRooted drops
            // empty and relative entries, such as the "" that Split gives for an unset PATH.
            var folders = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mozilla Firefox")
                }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                .Where(Path.IsPathRooted);
            // Order is by folder first, then by name: every Program Files candidate is tried
            // before any PATH folder, and within one folder firefox.exe is tried before firefox.
            var path = folders
                .SelectMany(folder => new[] { Path.Combine(folder, "firefox.exe"), Path.Combine(folder, "firefox") })
                .FirstOrDefault(File.Exists);
            // Item1 only says whether some path was found.
            return Tuple.Create(path != null, path ?? "");
        }

        public static bool TimeoutNotExpired(DateTime start, int seconds)
        {
            // Compares fractional seconds, so with seconds 0 it is false unless the clock has
            // moved back.
            return (DateTime.Now - start).TotalSeconds < seconds;
        }
    }

    public static class HelperAdBlocker
    {
        public static string GetEdgeVersion()
        {
            return Helper.ReadLastVersion(Helper.EdgeUserData);
        }
    }

    public static class LabelExtensions
    {
        public const string ChromeFileName = "TrackingDeskChrome.crx";
        public const string EdgeFileName = "TrackingDeskEdge.crx";
    }

    public static class ChromeHelpers
    {
        public static void StartChrome()
        {
            // UseShellExecute lets the system resolve the bare name chrome instead of needing a
            // full path.
            Process.Start(new ProcessStartInfo("chrome") { UseShellExecute = true });
        }
    }

    public static class EdgeHelpers
    {
        public static void StartEdge()
        {
            Process.Start(new ProcessStartInfo("msedge") { UseShellExecute = true });
        }
    }
}
