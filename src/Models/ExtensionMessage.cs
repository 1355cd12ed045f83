/*
 * Plain data shapes for the JSON exchanged with the browser extensions: a general message with
 * browser, command and a text value, a whitelist message, and a per-browser statistics record. The
 * serializer fills them by property name; they hold no logic.
 */
using System.Collections.Generic;
using Util.Browser;

namespace Tracking.Models
{
    public class ExtensionMessage
    {
        public string Browser { get; set; }
        public string Command { get; set; }
        public string Value { get; set; }
    }

    public class ExtensionMessageWhitelist
    {
        public string Command { get; set; }
        /// <summary>
        /// Unlike ExtensionMessage, Value here is a JSON array of entries, so a WHITELIST or
        /// MERGEDWHITELIST message needs this shape to deserialize.
        /// </summary>
        public List<UrlExt> Value { get; set; }
    }

    public class ExtensionStats
    {
        public int AllTime { get; set; }
        public int ThisYear { get; set; }
        public int ThisMonth { get; set; }
        public int ThisWeek { get; set; }
        public int ThisDay { get; set; }
        public int Counter1 { get; set; }
        public int Counter2 { get; set; }
        public int Counter3 { get; set; }
        public int Counter4 { get; set; }
        public string Domain1 { get; set; }
        public string Domain2 { get; set; }
        public string Domain3 { get; set; }
        public string Domain4 { get; set; }
        public bool IsThisDay { get; set; }
        public bool IsThisWeek { get; set; }
        public bool IsThisMonth { get; set; }
        public bool IsThisYear { get; set; }
        public Dictionary<string, Preventer> PreventerData { get; set; }
        public List<string> BlockedDomains { get; set; }
    }

    public class Preventer
    {
        public string CurrentDomain { get; set; }
    }
}
