using System;
using System.Collections.Generic;
using System.IO;
using Setup;
using Tracking;
using Util;

namespace Perpetuum
{
    public static class Locals
    {
        static string FilePath => Path.Combine(Helper.DocumentsFolder, "locals.json");

        /// <summary>
        /// Loads the saved on/off state of the browser, of both for NotSpecified. Without a file
        /// the states stay as they are.
        /// </summary>
        public static void LoadExtensionStatus(Browser browser)
        {
            if (!File.Exists(FilePath)) return;
            try
            {
                var states = Serializer.DeserializeObject<Dictionary<Browser, bool>>(File.ReadAllText(FilePath));
                if (browser != Browser.Edge && states.TryGetValue(Browser.Chrome, out var chrome)) TrackingController.ChromeAdBlockActive = chrome;
                if (browser != Browser.Chrome && states.TryGetValue(Browser.Edge, out var edge)) TrackingController.EdgeAdBlockActive = edge;
            }
            catch (Exception e)
            {
                LoggerTracking.Write("Locals.LoadExtensionStatus: " + e.Message);
            }
        }

        /// <summary>
        /// Saves both on/off states and the statistics.
        /// </summary>
        public static void Save()
        {
            File.WriteAllText(FilePath, Serializer.SerializeObject(new Dictionary<Browser, bool>
            {
                [Browser.Chrome] = TrackingController.ChromeAdBlockActive,
                [Browser.Edge] = TrackingController.EdgeAdBlockActive
            }));
            TrackingStatData.SaveTrackingStatData();
        }
    }
}
