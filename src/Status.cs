/*
 * Reports whether Chrome, Edge and Firefox appear installed, whether a named process has a visible
 * window, and whether an extension whose manifest mentions "MyAdBlocker" sits under the Chrome or
 * Edge profile folders. Each browser property re-runs its detection on every get and overwrites
 * its backing field, so a value given to the setter lasts only until the next read. The extension
 * checks first require the matching browser getter to report true, then scan each folder's
 * Extensions tree and log matches and errors through LoggerIa.
 */
using Setup;
using System;
using System.IO;
using System.Linq;
using Util;

namespace Tracking
{
  public static class Status
  {
    private static bool _chromeInstalled;
    private static bool _edgeInstalled;
    private static bool _fireFoxInstalled;
    public static bool ChromeBrowserInstalled
    {
      get
      {
        // A null, empty or whitespace version string counts as not installed.
        _chromeInstalled = !string.IsNullOrWhiteSpace(Setup.Helper.GetChromeVersion());
        return _chromeInstalled;
      }
      set => _chromeInstalled = value;
    }
    public static bool EdgeBrowserInstalled
    {
      get
      {
        _edgeInstalled = !string.IsNullOrWhiteSpace(HelperAdBlocker.GetEdgeVersion());
        return _edgeInstalled;
      }
      set => _edgeInstalled = value;
    }
    public static bool FirefoxBrowserInstalled
    {
      get
      {
        // Only the second element of the returned tuple is tested.
        _fireFoxInstalled = !string.IsNullOrWhiteSpace(Setup.Helper.GetFirefoxPath().Item2);
        return _fireFoxInstalled;
      }
      set => _fireFoxInstalled = value;
    }

    /// <summary>
    /// Returns true only when some process with this name has not exited and has a nonzero main
    /// window handle, so windowless background instances do not count; a failed lookup returns
    /// false.
    /// </summary>
    public static bool IsProcessRunning(string processName)
    {
      System.Diagnostics.Process[] runningProcesses = null;
      try
      {
        runningProcesses = System.Diagnostics.Process
          .GetProcessesByName(processName);
      }
      catch (Exception)
      {
        return false;
      }

      if (runningProcesses.Length == 0) return false;

      foreach (var runningProcess in runningProcesses)
      {
        try
        {
          // HasExited or MainWindowHandle can throw for a process the caller cannot inspect; such
          // a process is skipped and the scan goes on.
          if (!runningProcess.HasExited && runningProcess.MainWindowHandle != System.IntPtr.Zero)
          {
            return true;
          }
        }
        catch (Exception)
        {
        }
      }

      return false;
    }
    public static bool IsExtensionEdgeInstalled
    {
      get
      {
        if (!EdgeBrowserInstalled) return false;
        var installed = false;
        var folders = InitializeFileWatchers.GetFoldersEdge();
        foreach (var folder in folders)
        {
          string pathExtensions = System.IO.Path.Combine(folder, "Extensions");
          if (!System.IO.Directory.Exists(pathExtensions)) continue;
          try
          {


            // The query is lazy, so I/O errors surface inside the foreach below and are caught
            // here for this folder only. For a match in Extensions/abc/1.0/manifest.json,
            // GetParent gives the 1.0 folder and Parent gives abc.
            var markedExtensions = System.IO.Directory
              .EnumerateFiles(pathExtensions, "*manifest.json", System.IO.SearchOption.AllDirectories)
              .SelectMany(file => System.IO.File.ReadLines(file), (file, line) => new { file, line })
              .Where(e => e.line.Contains("MyAdBlocker"))
              .Select(e => new { e, directoryInfo = System.IO.Directory.GetParent(e.file)?.Parent })
              .Where(e => e.directoryInfo != null)
              .Select(e => new { e.directoryInfo, Installed = true });
            foreach (var markedExtension in markedExtensions)
            {
              LoggerIa.Write("Edge file name: " + markedExtension.directoryInfo.FullName);
              if (!markedExtension.Installed) continue;
              installed = true;
              // Break ends this folder's file reading, but the outer loop still visits the
              // remaining folders and logs any further matches.
              break;

            }
          }
          catch (Exception e)
          {
            LoggerIa.Write(e.Message);
          }

        }

        return installed;
      }
    }
    public static bool IsExtensionChromeInstalled
    {
      get
      {
        if (!ChromeBrowserInstalled) return false;
        var installed = false;
        var folders = InitializeFileWatchers.GetFoldersChrome();
        foreach (var folder in folders)
        {
          string pathExtensions = System.IO.Path.Combine(folder, "Extensions");
          if (!System.IO.Directory.Exists(pathExtensions)) continue;
          try
          {
            var markedExtensions = System.IO.Directory.
              EnumerateFiles(pathExtensions, "*manifest.json", System.IO.SearchOption.AllDirectories)
              .SelectMany(file => System.IO.File.ReadLines(file), (file, line) => new { file, line })
              .Where(e => e.line.Contains("MyAdBlocker"))
              .Select(e => new { e, directoryInfo = System.IO.Directory.GetParent(e.file)?.Parent })
              .Where(e => e.directoryInfo != null)
              .Select(e => new { e.directoryInfo, Installed = true });
            foreach (var markedExtension in markedExtensions)
            {
              // Unlike the Edge check, only the directory's name is logged, not its full path.
              LoggerIa.Write("Chrome file name: " + markedExtension.directoryInfo.Name);
              if (!markedExtension.Installed) continue;
              installed = true;
              break;

            }
          }
          catch (Exception e)
          {
            LoggerIa.Write(e.Message);
          }

        }

        return installed;
      }
    }

    /// <summary>
    /// These start empty and can be reassigned by any caller.
    /// </summary>
    public static string ChromeExtName_ReadFromJson = "";
    public static string FirefoxExtName_ReadFromJson = "";
    public static string EdgeExtName_ReadFromJson = "";

  }
}
