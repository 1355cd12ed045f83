/*
 * Keeps the URL whitelist in whitelist.json and reconciles it with the extensions. WhitelistHelper
 * subscribes to the controller's whitelist events. A plain whitelist is merged with the saved one
 * by URL, and the controller then broadcasts the result. A merged whitelist from an extension
 * overwrites the file. One static lock serializes every load, merge and save.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Setup;
using Tracking;
using Util.Browser;

namespace Util
{
    public static class UrlExclusionsWhiteList
    {
        static string FilePath => Path.Combine(Helper.DocumentsFolder, "whitelist.json");

        /// <summary>
        /// The saved whitelist, empty when there is none.
        /// </summary>
        public static List<UrlExt> Load()
        {
            if (!File.Exists(FilePath)) return new List<UrlExt>();
            // A file holding JSON null yields an empty list rather than null.
            return Serializer.DeserializeObject<WhitelistObject>(File.ReadAllText(FilePath))?.Whitelist ?? new List<UrlExt>();
        }

        public static void Save(List<UrlExt> whitelist)
        {
            File.WriteAllText(FilePath, Serializer.SerializeObject(new WhitelistObject { Whitelist = whitelist }));
        }
    }

    public class WhitelistHelper
    {
        static readonly object LockWhitelist = new object();
        bool _attached;

        /// <summary>
        /// Takes the extensions' whitelists: a WHITELIST is merged into the saved one and sent back
        /// to all extensions, a MERGEDWHITELIST replaces the saved one.
        /// </summary>
        public void GetRemoteWhitelist()
        {
            // The flag makes repeated calls subscribe only once per instance; a second instance
            // would subscribe again.
            if (_attached) return;
            _attached = true;
            TrackingController.OnWitelistReceived += WhitelistReceived;
            TrackingController.OnMergedWitelistReceived += MergedWhitelistReceived;
        }

        static void WhitelistReceived(List<UrlExt> list)
        {
            lock (LockWhitelist)
            {
                var whitelist = UrlExclusionsWhiteList.Load();
                foreach (var url in list)
                {
                    // Added entries join the whitelist at once, so duplicates inside the incoming
                    // list drop out too: incoming a, b, b against saved a gives a, b.
                    if (whitelist.All(saved => saved.Url != url.Url)) whitelist.Add(url);
                }
                UrlExclusionsWhiteList.Save(whitelist);
            }
            // Called after the lock is released and the file is written.
            TrackingController.SendMergedWhitelist();
        }

        static void MergedWhitelistReceived(List<UrlExt> list)
        {
            lock (LockWhitelist)
            {
                UrlExclusionsWhiteList.Save(list);
            }
        }
    }
}
