/*
 * Connects the desktop app to its Chrome and Edge browser extensions through a WebSocket server.
 * Incoming JSON messages are parsed and routed by browser and command. They become ad-block state
 * changes, merged stat counters and whitelist events, and outgoing commands are broadcast as JSON
 * built by hand. When an extension reports CONNECTED, the app pushes registration, whitelist and
 * ad-block state, then raises connection events. The uninstall flow reuses those events: it
 * attaches extra handlers, starts the listener and the browsers, waits for each extension to
 * connect, broadcasts UNINSTALL and coordinates through three AutoResetEvents with fixed timeouts.
 */
using ApiSup.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Perpetuum;
using Setup;
using Tracking.Models;
using Util;
using Util.Browser;

using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;

namespace Tracking
{
    public static class TrackingController
    {
        /// <summary>
        /// Per-user local application data folder, used as the root of the per-browser stats files
        /// built by DatabaseName.
        /// </summary>
        public static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Used only to fetch the remote whitelist just before the listener starts.
        /// </summary>
        static WhitelistHelper _whitelistHelper = new WhitelistHelper();

        #region Websocket related
        /// <summary>
        /// Created once in the static constructor. Every send path broadcasts through it to all
        /// connected clients, and the target browser travels only as the Browser field inside the
        /// JSON.
        /// </summary>
        static WebSocketServer _server;
        #endregion

        #region Extensions startup and close
        /// <summary>
        /// Set by the Chrome start step of the uninstall flow. The Edge start step waits on it, so
        /// Edge is launched only after Chrome has a window, after Chrome's wait times out, or after
        /// the 11111 ms wait expires.
        /// </summary>
        static readonly AutoResetEvent AutoResetEventProcess;
        /// <summary>
        /// Set by TrackingController_ChromeConnected after UNINSTALL has been broadcast;
        /// TryRemoveChromeAndEdgeExtensions blocks on it.
        /// </summary>
        static readonly AutoResetEvent AutoResetEventChromeFinished;
        /// <summary>
        /// Edge counterpart of AutoResetEventChromeFinished, set by
        /// TrackingController_EdgeConnected.
        /// </summary>
        static readonly AutoResetEvent AutoResetEventEdgeFinished;
        public static InitializeFileWatchers InitWatchers;
        /// <summary>
        /// Raw counters from the previous Chrome report that was merged as a delta. Null means the
        /// next lower report is added in full rather than as a difference.
        /// </summary>
        static List<int> _lastChromeDataSync; //all_time, this_year, this_month, this_week, this_day
        static List<int> _lastEdgeDataSync; //all_time, this_year, this_month, this_week, this_day
        #endregion

        #region Messages, events, delegates, datamembers and properties

        /// <summary>
        /// Runs once before first use of the class, so the events, watchers and server exist before
        /// any send or listen call. Extension status is loaded before the ad-block flags are read
        /// below.
        /// </summary>
        static TrackingController()
        {
            AutoResetEventProcess = new AutoResetEvent(false);
            AutoResetEventChromeFinished = new AutoResetEvent(false);
            AutoResetEventEdgeFinished = new AutoResetEvent(false);
            InitWatchers = new InitializeFileWatchers();
            Locals.LoadExtensionStatus(Browser.NotSpecified);

            _server = new WebSocketServer();
            // The message handler and the open and close handlers are attached before any Start
            // call, so no early message is lost to a missing subscription.
            _server.OnTextMsgRecvd += OnTextMsgRecvd;
            _server.OnWriteLog += msg => LoggerTracking.Write(@"WEBSOCKET: " + msg);
            // Each client disconnect persists the Locals state.
            _server.OnClientClosed += _server_OnClientClosed;
            _server.OnClientOpened += _server_OnClientOpened;

            // After these two lines, a flag can be true only if Status reports that browser's
            // extension as installed. The Chrome setter raises its change notification if this
            // changes the value.
            ChromeAdBlockActive = ChromeAdBlockActive && Status.IsExtensionChromeInstalled;
            EdgeAdBlockActive = EdgeAdBlockActive && Status.IsExtensionEdgeInstalled;
            TrackingStatData.LoadTrackingStatData();
        }

        private static void _server_OnClientOpened()
        {
            LoggerTracking.Write(@"Client: available");
        }

        private static void _server_OnClientClosed()
        {
            Locals.Save();
        }

        public static event ChromeConnected OnChromeConnected;
        public static event ChromeConnected OnChromeConnectedEx;
        public static event EdgeConnected OnEdgeConnected;

        public static event ExtensionDataReceived OnExtensionDataReceived;
        public static event ChromeAdBlockChangedTriggerNotify OnChromeAdBlockChangedTriggerNotify;
        public static event AdBlockStateChanged OnAdBlockStateChanged;

        public static event MergedWitelistReceived OnMergedWitelistReceived;
        public static event WhitelistReceived OnWitelistReceived;

        /// <summary>
        /// Day offset for the fallback expiry when no expiration date is configured. With 0, the
        /// fallback is the current moment in Unix seconds.
        /// </summary>
        public static int WillExpireInDays { get; set; }

        public static void OpenHelperLogging()
        {
            new HelperLogging();
        }

        /// <summary>
        /// For Browser.Chrome this yields LocalAppData\&lt;LabelNameNoSpace&gt;\Chromestats, a file
        /// with no extension.
        /// </summary>
        public static string DatabaseName(Browser browser)
        {
            return Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace, browser.ToString() + @"stats");
        }

        static bool _chromeAdBlockActive;
        public static bool ChromeAdBlockActive
        {
            get => _chromeAdBlockActive;
            set
            {
                // The notification fires only on a real change and before the field is updated, so
                // handlers that read ChromeAdBlockActive still see the old value.
                if (value == _chromeAdBlockActive) return;
                OnChromeAdBlockChangedTriggerNotify?.Invoke();
                _chromeAdBlockActive = value;
            }
        }

        static bool _edgeAdBlockActive;
        public static bool EdgeAdBlockActive
        {
            get => _edgeAdBlockActive;
            // Unlike the Chrome flag, setting this raises no change notification.
            set => _edgeAdBlockActive = value;
        }

        #endregion

        #region Message processor
        /// <summary>
        /// Handles each text frame from the server: peeks at the JSON, tries the typed browser
        /// message first, then the whitelist message, and dispatches by Browser or Command.
        /// </summary>
        static void OnTextMsgRecvd(string msg)
        {
            //PEEK TYPE
            JObject obj = JObject.Parse(msg);
            // This parse sits outside the try. Malformed JSON or a missing Command key throws to
            // the server's event invoker and is not logged here.
            string command = obj["Command"].ToString();

            try
            {
                ExtensionMessage messageExt = null;
                ExtensionMessageWhitelist messageWhitelist = null;

                try
                {
                    // The whitelist form is tried only when this deserialization throws, so at
                    // most one of the two messages is non-null.
                    messageExt = Serializer.DeserializeObject<ExtensionMessage>(msg);
                }
                catch (Exception)
                {
                    try
                    {
                        messageWhitelist =
                            Serializer.DeserializeObject<ExtensionMessageWhitelist>(msg);
                    }
                    catch (Exception)
                    {
                        LoggerTracking.Write(@"UNKNOWN message");
                    }
                }

                if (messageExt != null)
                {
                    // Browser must be exactly "CHROME" or "EDGE", the upper-cased enum names that
                    // SendMessage writes. Any other value is ignored without logging.
                    switch (messageExt.Browser)
                    {
                        case @"CHROME":
                            HandleChromeMessage(messageExt.Command, messageExt.Value);
                            break;
                        case @"EDGE":
                            HandleEdgeMessage(messageExt.Command, messageExt.Value);
                            break;
                    }
                }

                if (messageWhitelist != null)
                {
                    switch (messageWhitelist.Command)
                    {
                        case @"WHITELIST" :
                            // Value is passed to subscribers unchanged; a null delegate list means
                            // the list is dropped.
                            OnWitelistReceived?.Invoke(messageWhitelist.Value);
                            break;
                        case @"MERGEDWHITELIST":
                            OnMergedWitelistReceived?.Invoke(messageWhitelist.Value);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions thrown by the handlers, including those from event subscribers or the
                // connect sequence, also land here and are logged as a bad format.
                LoggerTracking.Write(@"Bad extension message format: " + msg);
            }
        }

        /// <summary>
        /// Applies one Chrome command. CONNECTED runs the full connect sequence, both on/off
        /// commands set the ad-block flag, and DATA merges stats and then notifies listeners.
        /// </summary>
        private static void HandleChromeMessage(string command, string value)
        {
            switch (command)
            {
                case @"CONNECTED":
                    LoggerTracking.Write("CHROME connected");
                    ConnectedChrome();
                    break;
                case @"TRACKINGONOFF": //fallthrough
                case @"ADBLOCKONOFF":
                    // Only the exact, case-sensitive string "ON" turns blocking on; any other
                    // value, null included, turns it off. The event reports changeFromExtension as
                    // true.
                    ChromeAdBlockActive = value == "ON";
                    OnAdBlockStateChanged?.Invoke(Browser.Chrome, true, ChromeAdBlockActive, 
                        EdgeAdBlockActive);
                    break;
                case @"DATA":
                    // Stats are merged before OnExtensionDataReceived fires, so subscribers read
                    // the updated StatDataEntity values.
                    FullStatsReceived(Browser.Chrome, value);
                    OnExtensionDataReceived?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Same dispatch as HandleChromeMessage, applied to the Edge flag and Edge stats.
        /// </summary>
        private static void HandleEdgeMessage(string command, string value)
        {
            switch (command)
            {
                case @"CONNECTED":
                    LoggerTracking.Write("EDGE connected");
                    ConnectedEdge();
                    break;
                case @"TRACKINGONOFF": //fallthrough
                case @"ADBLOCKONOFF":
                    EdgeAdBlockActive = value == "ON";
                    OnAdBlockStateChanged?.Invoke(Browser.Edge, true, ChromeAdBlockActive,
                        EdgeAdBlockActive);
                    break;
                case @"DATA":
                    FullStatsReceived(Browser.Edge, value);
                    OnExtensionDataReceived?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Merges an extension's counter report into StatDataEntity. A report whose all_time is
        /// lower than the stored total is merged additively, then the merged totals are sent back
        /// with SYNCDATA. Any other report replaces the stored values outright. Every exception,
        /// such as a missing key, is swallowed, which can leave the values partly updated.
        /// </summary>
        private static void FullStatsReceived(Browser browser, string data)
        {
            try
            {
                var responseObj = Newtonsoft.Json.Linq.JObject.Parse(data);

                int res_all_time = 0;
                int res_y = 0;
                int res_m = 0;
                int res_w = 0;
                int res_d = 0;


                switch (browser)
                {
                    case Browser.Chrome:
                        // Set before any key is read, so the timestamp advances even when the
                        // report later fails to parse.
                        StatDataEntity.LastChromeDataSyncDate = DateTime.Now;

                        // Example: stored ChromeAllTime is 100 and the extension reports 30. Since
                        // 30 < 100 and there is no baseline, the total becomes 130 and the
                        // baseline becomes 30. A later report of 40 is still below 130, so the
                        // total becomes 130 + (40 - 30) = 140.
                        if (int.TryParse(responseObj["all_time"].ToString(), out res_all_time) && res_all_time < StatDataEntity.ChromeAllTime)
                        {
                            if (_lastChromeDataSync != null)
                            {
                                // Only the growth since the previous lower report is added, so the
                                // same counts are not added twice. A period key that fails to
                                // parse adds 0 and records 0 in the baseline.
                                StatDataEntity.ChromeAllTime += res_all_time - _lastChromeDataSync[0];
                                StatDataEntity.ChromeYear += int.TryParse(responseObj["this_year"].ToString(), out res_y) ? res_y - _lastChromeDataSync[1] : 0;
                                StatDataEntity.ChromeMonth += int.TryParse(responseObj["this_month"].ToString(), out res_m) ? res_m - _lastChromeDataSync[2] : 0;
                                StatDataEntity.ChromeWeek += int.TryParse(responseObj["this_week"].ToString(), out res_w) ? res_w - _lastChromeDataSync[3] : 0;
                                StatDataEntity.ChromeDay += int.TryParse(responseObj["this_day"].ToString(), out res_d) ? res_d - _lastChromeDataSync[4] : 0;
                            }
                            else
                            {
                                // First lower report since the baseline was cleared: the whole
                                // reported values are added on top of the stored ones.
                                StatDataEntity.ChromeAllTime += res_all_time;
                                StatDataEntity.ChromeYear += int.TryParse(responseObj["this_year"].ToString(), out res_y) ? res_y : 0;
                                StatDataEntity.ChromeMonth += int.TryParse(responseObj["this_month"].ToString(), out res_m) ? res_m : 0;
                                StatDataEntity.ChromeWeek += int.TryParse(responseObj["this_week"].ToString(), out res_w) ? res_w : 0;
                                StatDataEntity.ChromeDay += int.TryParse(responseObj["this_day"].ToString(), out res_d) ? res_d : 0;
                            }

                            // Raw reported values, not the merged totals, become the baseline for
                            // the next delta.
                            _lastChromeDataSync = new List<int> { res_all_time, res_y, res_m, res_w, res_d };

                            string value = Serializer.SerializeObject(
                                new List<int>
                                {
                                    StatDataEntity.ChromeAllTime,
                                    StatDataEntity.ChromeYear,
                                    StatDataEntity.ChromeMonth,
                                    StatDataEntity.ChromeWeek,
                                    StatDataEntity.ChromeDay
                                }
                            );

                            // The totals are serialized as a JSON array, so valueIsJson is true
                            // and the array is embedded unquoted.
                            SendMessage(browser, Messages.SYNCDATA, value, true);
                        }
                        else
                        {
                            // Covers a report that is equal or higher, or whose all_time fails to
                            // parse. Each field that parses overwrites its stored value, fields
                            // that fail keep their old value, and the delta baseline is cleared.
                            _lastChromeDataSync = null;
                            if (int.TryParse(responseObj["all_time"].ToString(), out res_all_time)) StatDataEntity.ChromeAllTime = res_all_time;
                            if (int.TryParse(responseObj["this_year"].ToString(), out res_y)) StatDataEntity.ChromeYear = res_y;
                            if (int.TryParse(responseObj["this_month"].ToString(), out res_m)) StatDataEntity.ChromeMonth = res_m;
                            if (int.TryParse(responseObj["this_week"].ToString(), out res_w)) StatDataEntity.ChromeWeek = res_w;
                            if (int.TryParse(responseObj["this_day"].ToString(), out res_d)) StatDataEntity.ChromeDay = res_d;
                        }

                        break;
                    // Same merge rules as the Chrome case, using the Edge fields of StatDataEntity
                    // and _lastEdgeDataSync.
                    case Browser.Edge:
                        StatDataEntity.LastEdgeDataSyncDate = DateTime.Now;

                        if (int.TryParse(responseObj["all_time"].ToString(), out res_all_time) && res_all_time < StatDataEntity.EdgeAllTime)
                        {
                            if (_lastEdgeDataSync != null)
                            {
                                StatDataEntity.EdgeAllTime += res_all_time - _lastEdgeDataSync[0];
                                StatDataEntity.EdgeYear += int.TryParse(responseObj["this_year"].ToString(), out res_y) ? res_y - _lastEdgeDataSync[1] : 0;
                                StatDataEntity.EdgeMonth += int.TryParse(responseObj["this_month"].ToString(), out res_m) ? res_m - _lastEdgeDataSync[2] : 0;
                                StatDataEntity.EdgeWeek += int.TryParse(responseObj["this_week"].ToString(), out res_w) ? res_w - _lastEdgeDataSync[3] : 0;
                                StatDataEntity.EdgeDay += int.TryParse(responseObj["this_day"].ToString(), out res_d) ? res_d - _lastEdgeDataSync[4] : 0;
                            }
                            else
                            {
                                StatDataEntity.EdgeAllTime += res_all_time;
                                StatDataEntity.EdgeYear += int.TryParse(responseObj["this_year"].ToString(), out res_y) ? res_y : 0;
                                StatDataEntity.EdgeMonth += int.TryParse(responseObj["this_month"].ToString(), out res_m) ? res_m : 0;
                                StatDataEntity.EdgeWeek += int.TryParse(responseObj["this_week"].ToString(), out res_w) ? res_w : 0;
                                StatDataEntity.EdgeDay += int.TryParse(responseObj["this_day"].ToString(), out res_d) ? res_d : 0;
                            }

                            _lastEdgeDataSync = new List<int> { res_all_time, res_y, res_m, res_w, res_d };

                            string value = Serializer.SerializeObject(
                                new List<int>
                                {
                                    StatDataEntity.EdgeAllTime,
                                    StatDataEntity.EdgeYear,
                                    StatDataEntity.EdgeMonth,
                                    StatDataEntity.EdgeWeek,
                                    StatDataEntity.EdgeDay
                                }
                            );

                            SendMessage(browser, Messages.SYNCDATA, value, true);
                        }
                        else
                        {
                            _lastEdgeDataSync = null;
                            if (int.TryParse(responseObj["all_time"].ToString(), out res_all_time)) StatDataEntity.EdgeAllTime = res_all_time;
                            if (int.TryParse(responseObj["this_year"].ToString(), out res_y)) StatDataEntity.EdgeYear = res_y;
                            if (int.TryParse(responseObj["this_month"].ToString(), out res_m)) StatDataEntity.EdgeMonth = res_m;
                            if (int.TryParse(responseObj["this_week"].ToString(), out res_w)) StatDataEntity.EdgeWeek = res_w;
                            if (int.TryParse(responseObj["this_day"].ToString(), out res_d)) StatDataEntity.EdgeDay = res_d;
                        }

                        break;

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each member name is sent verbatim as the Command text through Enum.GetName, so renaming
        /// one changes what goes over the wire. The outgoing ADBLOCKERONOFF text differs from the
        /// ADBLOCKONOFF string matched on incoming messages.
        /// </summary>
        public enum Messages
        {
            SCRAMBLE,
            TRACKINGONOFF,
            ADBLOCKERONOFF,
            SETLANGUAGE,
            TRIALPRO,
            WHITELIST,
            MERGEDWHITELIST,
            UNINSTALL,
            SYNCDATA
        }

        //is decoupled from the timer
        public static void Scramble()
        {
            // Sent with an empty quoted Value and Browser "NOTSPECIFIED".
            SendMessage(Browser.NotSpecified, Messages.SCRAMBLE, "", false);
        }

        public static void SendChangeAllAdBlockState(bool value)
        {
            // Broadcast with Browser "NOTSPECIFIED", while the two methods below name a single
            // browser.
            SendMessage(Browser.NotSpecified, Messages.ADBLOCKERONOFF, value ? "ON" : "OFF", false);
        } 

        public static void SendChangeChromeAdBlockState(bool value)
        {
            SendMessage(Browser.Chrome, Messages.ADBLOCKERONOFF, value ? "ON" : "OFF", false);
        }

        public static void SendChangeEdgeAdBlockState(bool value)
        {
            SendMessage(Browser.Edge, Messages.ADBLOCKERONOFF, value ? "ON" : "OFF", false);
        }

        public static void UninstallExtension()
        {
            SendMessage(Browser.NotSpecified, Messages.UNINSTALL, "", false);
        }

        /// <summary>
        /// Builds its own JSON with Regged and Expire fields instead of Value. Regged is one of two
        /// fixed literals chosen by Helper.IsRegistered, and expiration is inserted inside quotes
        /// without escaping.
        /// </summary>
        public static void SendRegistration(string expiration)
        {
            if (_server == null) return;

            string msg =
                $"{{\"Browser\": \"{Enum.GetName(typeof(Browser), Browser.NotSpecified).ToUpper()}\", \"Command\": \"{Enum.GetName(typeof(Messages), Messages.TRIALPRO)}\", \"Regged\": \"{(Helper.IsRegistered ? "0x1" : "0xa")}\", \"Expire\": \"{expiration}\"}}";
            _server.Broadcast(msg);
        }

        public static void SendNewWhitelist()
        {
            SendWhitelist(false);
        }

        public static void SendMergedWhitelist()
        {
            SendWhitelist(true);
        }

        static void SendWhitelist(bool isMergedWhitelist)
        {
            // Whatever UrlExclusionsWhiteList.Load returns is serialized and embedded as raw JSON.
            // Only the Command text differs between the merged and plain variants.
            string value = Serializer.SerializeObject(UrlExclusionsWhiteList.Load());
            SendMessage(Browser.NotSpecified, isMergedWhitelist ? Messages.MERGEDWHITELIST : Messages.WHITELIST, value, true);
        }

        public static void SetExtensionLanguage(string lang)
        {
            SendMessage(Browser.NotSpecified, Messages.SETLANGUAGE, lang, false);
        }

        /// <summary>
        /// Builds the message JSON by interpolation: Browser is the upper-cased enum name, for
        /// example Browser.Edge becomes "EDGE", and Command is the Messages name. UNINSTALL alone
        /// blocks the caller for about five more seconds.
        /// </summary>
        public static void SendMessage(Browser browserType, Messages message, string value, bool valueIsJson)
        {
            if (_server == null) return;

            string msg;

            if (valueIsJson)
            {
                // Value is inserted as is, so the caller must pass valid JSON such as a serialized
                // list.
                msg = $"{{\"Browser\": \"{Enum.GetName(typeof(Browser), browserType).ToUpper()}\", \"Command\": \"{Enum.GetName(typeof(Messages), message)}\", \"Value\": {value}}}";
            }
            else
            {
                // Value is wrapped in quotes with no escaping, so it is meant for plain tokens
                // like "ON", "OFF" or a language code.
                msg = $"{{\"Browser\": \"{Enum.GetName(typeof(Browser), browserType).ToUpper()}\", \"Command\": \"{Enum.GetName(typeof(Messages), message)}\", \"Value\": \"{value}\"}}";
            }

            _server.Broadcast(msg);

            // UNINSTALL is broadcast once above and five more times, one second apart, for six
            // sends in total, so an extension that connects shortly afterwards still receives one.
            if (message == Messages.UNINSTALL)
            {
                for (int i = 0; i < 5; i++)
                {
                    msg = $"{{\"Browser\": \"{Enum.GetName(typeof(Browser), browserType).ToUpper()}\", \"Command\": \"{Enum.GetName(typeof(Messages), message)}\", \"Value\": \"{value}\"}}";
                    _server.Broadcast(msg);
                    Task.Delay(1000).Wait();
                }
            }
        }

        #endregion
        
        #region Extension listeners
        /// <summary>
        /// Starts or stops the shared server. Start runs on a pool thread, but the caller still
        /// blocks until Start returns.
        /// </summary>
        private static void StartStopListener(bool start)
        {
            LoggerTracking.Write((start ? "Starting" : "Stopping") + "  extension listener");
            if (start)
            {
                Task.Run(() =>
                {
                    // Wait rethrows any failure from Start wrapped in an AggregateException.
                    _server.Start();   
                }).Wait();
            }
            else
            {
                _server.Stop();
            }
        }


        public static void StartListeningExtensions()
        {
            // The remote whitelist is requested before listening starts.
            _whitelistHelper?.GetRemoteWhitelist();
            StartStopListener(true);
        }

        public static void StopListeningExtensions()
        {
            try
            {
                // Any failure while stopping is discarded, so shutdown callers never see it.
                StartStopListener(false);
            }
            catch (Exception)
            {
            }
        }

        public static void ChromeExtensionRemoved()
        {
            // Setting the Chrome property here can fire OnChromeAdBlockChangedTriggerNotify. The
            // state event then reports changeFromExtension as false and runWizard as true.
            ChromeAdBlockActive = false;
            OnAdBlockStateChanged?.Invoke(Browser.Chrome, false, ChromeAdBlockActive, EdgeAdBlockActive, true);
        }

        public static void EdgeExtensionRemoved()
        {
            // Edge counterpart of ChromeExtensionRemoved; setting the Edge flag raises no separate
            // notification.
            EdgeAdBlockActive = false;
            OnAdBlockStateChanged?.Invoke(Browser.Edge, false, ChromeAdBlockActive, EdgeAdBlockActive, true);
        }

        /// <summary>
        /// True when at least one browser has its extension installed and blocking on.
        /// </summary>
        public static bool GlobalAdBlock => (Status.IsExtensionChromeInstalled && ChromeAdBlockActive) || (Status.IsExtensionEdgeInstalled && EdgeAdBlockActive);

        #endregion

        #region On application start / shutdown
        //app close
        public static void DisposeWatchers()
        {
            if (InitWatchers != null)
            {
                // Releases the file watchers created in the static constructor.
                InitWatchers.DisposeWatchers();
            }
        }
        #endregion

        #region helpers

        /// <summary>
        /// Computes a WebSocket handshake accept value: the Sec-WebSocket-Key header value plus the
        /// protocol's fixed GUID, hashed with SHA-1 and Base64-encoded. If the header is absent,
        /// the key is empty and only the GUID is hashed.
        /// </summary>
        private static string GetUpgradeHash(string data)
        {
            var magicKey = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            var regexKey = new Regex("Sec-WebSocket-Key: (.*)");

            // The capture runs to the end of the line, so Trim strips a trailing carriage return
            // that would otherwise change the hash.
            var key = regexKey.Match(data).Groups[1].Value.Trim();
            var fullKey = key + magicKey;
            var hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(fullKey));
            return Convert.ToBase64String(hash);
        }
        #endregion

        #region On Extension connected
        /// <summary>
        /// Reports true unless the per-browser marker value exists under
        /// HKCU\SOFTWARE\&lt;LabelNameNoSpace&gt;Validity. Only the value's presence is checked,
        /// not its content.
        /// </summary>
        static bool CheckIfFirstInstall(Browser browser)
        {
            try
            {
                string fqKey = $"SOFTWARE\\{LabelSetup.LabelNameNoSpace}Validity";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(fqKey))
                {
                    string value;
                    switch (browser)
                    {
                        case Browser.Chrome:
                            value = @"Chrome1stRun";
                            break;
                        case Browser.Edge:
                            value = @"Edge1stRun";
                            break;
                        default:
                            throw new Exception("Unknown browser in check first install.");
                    }

                    if (key?.GetValue(value) != null)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
            }
            // Reached after any exception, including the one thrown for an unsupported browser, so
            // errors count as a first install.
            return true;
        }

        /// <summary>
        /// Connect sequence for Chrome: registration, whitelist, a 2-second pause, then the
        /// ad-block state. That state is forced off on first install and taken from
        /// ChromeAdBlockActive otherwise. The calling thread is blocked for the whole sequence.
        /// </summary>
        public static void ConnectedChrome()
        {
            Status.ChromeExtName_ReadFromJson = LabelExtensions.ChromeFileName;
            
            // 1. on startup send registration
            SendRegistration(ExpirationDate);

            // 2. Just send whitelist for Chrome
            SendNewWhitelist();

            Task.Delay(2000).Wait();
            // 3. check if first install, webbrowser.cs
            if (CheckIfFirstInstall(Browser.Chrome))
            {
                // On first install, blocking is switched off instead of sending the stored flag.
                SendChangeChromeAdBlockState(false);

                // 4. next time wizard won't start
                try
                {
                    string fqKey = $"SOFTWARE\\{LabelSetup.LabelNameNoSpace}Validity";
                    // The key is opened writable. If it does not exist, key is null and no marker
                    // is written, so the next connection again counts as a first install.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(fqKey, true))
                    {
                        key?.SetValue("Chrome1stRun", "True", RegistryValueKind.String);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // 5. send adblocking state - read from STR file
                SendChangeChromeAdBlockState(ChromeAdBlockActive);
            }


            // OnChromeConnectedEx fires before OnChromeConnected. The uninstall handler is
            // attached to OnChromeConnected, so it runs after the Ex subscribers.
            OnChromeConnectedEx?.Invoke();
            OnChromeConnected?.Invoke();
        }

        /// <summary>
        /// Same sequence as ConnectedChrome for Edge, with a single connection event and no Ex
        /// variant.
        /// </summary>
        public static void ConnectedEdge()
        {
            Status.EdgeExtName_ReadFromJson = LabelExtensions.EdgeFileName;

            // 1. on startup send registration
            SendRegistration(ExpirationDate);

            // 2. Just send whitelist for Edge
            SendNewWhitelist();

            Task.Delay(2000).Wait();
            // 3. check if first install, webbrowser.cs
            if (CheckIfFirstInstall(Browser.Edge))
            {
                SendChangeEdgeAdBlockState(false);

                // 4. next time wizard won't start
                try
                {
                    string fqKey = $"SOFTWARE\\{LabelSetup.LabelNameNoSpace}Validity";
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(fqKey, true))
                    {
                        key?.SetValue("Edge1stRun", "True", RegistryValueKind.String);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // 5. send adblocking state - read from STR file
                SendChangeEdgeAdBlockState(EdgeAdBlockActive);
            }

            OnEdgeConnected?.Invoke();
        }
        #endregion

        #region On uninstall
        #region proc
        /// <summary>
        /// Uninstall helper: makes sure a Chrome window exists so the extension can connect. It
        /// always signals AutoResetEventProcess on the normal path so the Edge step can proceed; an
        /// exception skips the Set, and Edge then waits out its own timeout.
        /// </summary>
        public static void StartChromeOnUninstall(bool extensionChromeInstalled)
        {
            if (!extensionChromeInstalled)
            {
                LoggerIa.Write("StartChromeOnUninstall: Chrome installed: " + Status.ChromeBrowserInstalled + " Extension installed: " + Status.IsExtensionChromeInstalled);
                // Signalled even when nothing is started, so the Edge step does not wait out its
                // timeout.
                AutoResetEventProcess.Set();
                return;
            }

            try
            {
                var chromeRunning = Status.IsProcessRunning("chrome");
                LoggerIa.Write($"Chrome is running: {chromeRunning}");
                if (chromeRunning == false)
                {
                    ChromeHelpers.StartChrome();
                }

                var isRunning = false;
                var start = DateTime.Now;
                // Polls continuously, with no sleep, until a chrome process has a main window or
                // Helper.TimeoutNotExpired reports that the limit of 9 has passed.
                while (!isRunning && Helper.TimeoutNotExpired(start, 9))   //wait till window is initialized
                {
                    foreach (var process in Process.GetProcessesByName("chrome"))
                    {
                        if (process.MainWindowHandle == IntPtr.Zero) continue;
                        isRunning = true;
                        break;
                    }
                }
                // Signalled whether the window appeared or the wait timed out.
                AutoResetEventProcess.Set(); 
                chromeRunning = Status.IsProcessRunning("chrome");
                LoggerIa.Write($"Chrome is running: {chromeRunning}");
            }
            catch (Exception ex)
            {
                LoggerIa.Write("SendUninstallChrome Exception: " + ex);
            }
        }

        /// <summary>
        /// Edge counterpart of StartChromeOnUninstall. It reads the install flag from Status
        /// instead of taking a parameter and never signals any event.
        /// </summary>
        public static void StartEdgeOnUninstall()
        {
            if (!Status.IsExtensionEdgeInstalled)
            {
                LoggerIa.Write("StartEdgeOnUninstall: Edge installed: " + Status.EdgeBrowserInstalled + " Extension installed: " + Status.IsExtensionEdgeInstalled);
                return;
            }

            try
            { 
                bool edgeRunning = Status.IsProcessRunning("msedge");
                LoggerIa.Write("Edge Chromium is running: " + edgeRunning);

                if (edgeRunning == false)
                {
                    // Waits up to 11111 ms for the Chrome step's signal, and only when Edge is not
                    // already running, so a needed Edge launch follows Chrome's.
                    AutoResetEventProcess.WaitOne(11111);
                    EdgeHelpers.StartEdge();
                }

                bool isRunning = false;
                DateTime start = DateTime.Now;
                // Same window poll as for Chrome, with a limit of 11.
                while (isRunning == false && Helper.TimeoutNotExpired(start, 11))   //wait till window is initialized
                {
                    Process[] processes = Process.GetProcessesByName("msedge");
                    foreach (var process in processes)
                    {
                        if (process.MainWindowHandle == IntPtr.Zero) continue;
                        isRunning = true;
                        break;
                    }
                }

                edgeRunning = Status.IsProcessRunning("msedge");
                LoggerIa.Write("Edgium is running: " + edgeRunning + " has window: " + isRunning);
            }
            catch (Exception ex)
            {
                LoggerIa.Write("SendUninstallEdgeChromium Exception2: " + ex);
            }
        }
        #endregion

        #region main
        /// <summary>
        /// Removes both extensions: it listens, starts the browsers in parallel, and waits for each
        /// extension to connect and receive UNINSTALL. Returns at once when neither extension is
        /// installed.
        /// </summary>
        public static void TryRemoveChromeAndEdgeExtensions()
        {
            if (Status.IsExtensionChromeInstalled == false && Status.IsExtensionEdgeInstalled == false) return;

            // These handlers run inside the connect sequence, after the registration, whitelist
            // and state messages have been sent.
            OnChromeConnected += TrackingController_ChromeConnected;
            OnEdgeConnected += TrackingController_EdgeConnected;
            // The listener is started before the browsers are launched, so their extensions can
            // connect as soon as they load.
            StartStopListener(true);
            Task chromeUninstall = Task.Factory.StartNew(() =>
            {
                StartChromeOnUninstall(Status.IsExtensionChromeInstalled);
            }).ContinueWith(task => { LoggerIa.Write("TryRemoveChromeAndEdgeExtensions: Uninstall Chrome ex is finished"); });
            
            Task edgeUninstall = Task.Factory.StartNew(() =>
            {
                StartEdgeOnUninstall();
            }).ContinueWith(task => { LoggerIa.Write("TryRemoveChromeAndEdgeExtensions: Uninstall Edge ex is finished"); });

            List<Task> taskList = new List<Task> { chromeUninstall, edgeUninstall };
            try
            {
                // On timeout WaitAll returns false instead of throwing, so the loop below logs
                // which tasks finished within 55555 ms.
                Task.WaitAll(taskList.ToArray(), 55555);
                if (taskList.Count > 0)
                {
                    for (int i = 0; i < taskList.Count; i++)
                    {
                        bool completed = taskList[i].IsCompleted;
                        LoggerIa.Write(string.Format("TryRemoveChromeAndEdgeExtensions: Task status result: {0} is completed: {1}", i, completed));
                    }
                }
                LoggerIa.Write("TryRemoveChromeAndEdgeExtensions: Tasks are completed or timeout occured");
            }
            catch (Exception e)
            {
                LoggerIa.Write("TryRemoveChromeAndEdgeExtensions: ", 2182, e.StackTrace, e.Message);
            }

            // Waits only for browsers whose extension is installed, each for up to 66666 ms, so in
            // the worst case the two waits add up.
            if (Status.IsExtensionChromeInstalled)
                AutoResetEventChromeFinished.WaitOne(66666);

            if (Status.IsExtensionEdgeInstalled)
                AutoResetEventEdgeFinished.WaitOne(66666);

            LoggerIa.Write("Finished");
        }

        /// <summary>
        /// Pauses 5 seconds after connection, then broadcasts UNINSTALL to all clients. That
        /// broadcast blocks about 5 seconds more before the finished event is set.
        /// </summary>
        private static void TrackingController_ChromeConnected()
        {
            Task.Delay(5000).Wait();
            UninstallExtension();
            AutoResetEventChromeFinished.Set();
        }

        private static void TrackingController_EdgeConnected()
        {
            Task.Delay(5000).Wait();
            UninstallExtension();
            AutoResetEventEdgeFinished.Set();
        }
        #endregion
        #endregion

        #region Registration stuff

        /// <summary>
        /// Expiration date of the whole PRODUCT
        /// </summary>
        public static string ExpirationDate
        {
            get
            {
                // Priority order: a non-blank date from the loaded configuration, then the
                // fallback computed when the loaded configuration's date is blank, then the date
                // in the configuration file. If the configuration is not loaded and the file read
                // returns null, the result is an empty string.
                string expiration = string.Empty;
                if (ApiSup.Responses.Target.ReviverConfiguration != null)
                {
                    if (string.IsNullOrWhiteSpace(ApiSup.Responses.Target.ReviverConfiguration.ExpirationDate))
                    {
                        DateTime Jan1st1970 = new DateTime(1970, 1, 1);
                        // Unix seconds of now plus WillExpireInDays. With 30, this is the
                        // epoch-second value of the moment 30 days ahead, truncated to a whole
                        // second.
                        expiration = ((long)(DateTime.UtcNow.AddDays(WillExpireInDays) - Jan1st1970).TotalSeconds).ToString();
                    }
                    else
                    {
                        expiration = ApiSup.Responses.Target.ReviverConfiguration.ExpirationDate;
                    }
                }
                else
                {
                    // Used only when no configuration is loaded in memory. Its date is returned as
                    // is, which may be blank.
                    ReviverConfiguration reviverConfigFile = ApiSup.Responses.Target.ReadReviverConfigFile();
                    if (reviverConfigFile != null)
                    {
                        expiration = reviverConfigFile.ExpirationDate;
                    }
                }

                return expiration;
            }
        }


        public static string ExpSerializedInfo
        {
            get
            {
                string expiration;
                // The ExpirationDate getter is evaluated twice here, so the configuration file may
                // be read twice.
                if (string.IsNullOrWhiteSpace(ExpirationDate))
                {
                    DateTime Jan1st1970 = new DateTime(1970, 1, 1);
                    expiration = ((long)(DateTime.UtcNow.AddDays(WillExpireInDays) - Jan1st1970).TotalSeconds).ToString();
                }
                else
                {
                    expiration = ExpirationDate;
                }

                // Regged is always the literal "0xa" here, whatever Helper.IsRegistered reports,
                // unlike SendRegistration.
                FirstRunInfo firstRunInfo = new FirstRunInfo()
                {
                    Regged = "0xa",
                    Expire = expiration
                };

                return Serializer.SerializeObject(firstRunInfo);
            }
        }

        #endregion

        #region status edge and chrome

        public delegate void ChromeConnected();

        public delegate void EdgeConnected();

        public delegate void MergedWitelistReceived(List<UrlExt> list);
        public delegate void WhitelistReceived(List<UrlExt> list);

        public delegate void ExtensionDataReceived();

        public delegate void ChromeAdBlockChangedTriggerNotify();

        /// <summary>
        /// changeFromExtension is true for extension messages and false for removals. runWizard is
        /// passed as true only by the two removal methods.
        /// </summary>
        public delegate void AdBlockStateChanged(Browser browser, bool changeFromExtension,
            bool chromeActive, bool edgeActive, bool runWizard = false);
        #endregion

        #region global counters

        /// <summary>
        /// Combines the Chrome and Edge stats files into one ExtensionStats. Totals and counters
        /// are summed; period counts are summed only from files whose last write falls in the
        /// current period. Each domain comes from the browser with the higher matching counter. A
        /// missing, unreadable or null-deserializing file contributes an empty ExtensionStats.
        /// </summary>
        public static ExtensionStats LoadCounters()
        {
            ExtensionStats chr_stats = new ExtensionStats();

            try
            {
                var chromePath = DatabaseName(Browser.Chrome);
                if (File.Exists(chromePath))
                {
                    chr_stats = Serializer.DeserializeObject<ExtensionStats>(File.ReadAllText(chromePath));
                    var timeCheckResult = IsFromThePastTime(chromePath);
                    // If deserialization returns null, this line throws, the catch keeps the
                    // variable null, and the null check below replaces it.
                    chr_stats.IsThisDay = timeCheckResult.ThisDay;
                    chr_stats.IsThisWeek = timeCheckResult.ThisWeek;
                    chr_stats.IsThisMonth = timeCheckResult.ThisMonth;
                    chr_stats.IsThisYear = timeCheckResult.ThisYear;
                }
            }
            catch (Exception)
            {
            }

            ExtensionStats edg_stats = new ExtensionStats();

            try
            {
                var edgePath = DatabaseName(Browser.Edge);
                if (File.Exists(edgePath))
                {
                    edg_stats = Serializer.DeserializeObject<ExtensionStats>(File.ReadAllText(edgePath));
                    // all actions are equal here as the file is updated just from the synchro with extension
                    var timeCheckResult = IsFromThePastTime(edgePath);
                    edg_stats.IsThisDay = timeCheckResult.ThisDay;
                    edg_stats.IsThisWeek = timeCheckResult.ThisWeek;
                    edg_stats.IsThisMonth = timeCheckResult.ThisMonth;
                    edg_stats.IsThisYear = timeCheckResult.ThisYear;
                }
            }
            catch
            {
            }

            if (chr_stats == null)
            {
                chr_stats = new ExtensionStats();
            }

            if (edg_stats == null)
            {
                edg_stats = new ExtensionStats();
            }

            var outStats = new ExtensionStats();
            
            outStats.AllTime = chr_stats.AllTime + edg_stats.AllTime;
            // The period flags come from the file's write time. A file last written in a previous
            // year contributes 0 here even if its stored ThisYear is large.
            outStats.ThisYear = (chr_stats.IsThisYear ? chr_stats.ThisYear : 0) + (edg_stats.IsThisYear ? edg_stats.ThisYear : 0);
            outStats.ThisMonth = (chr_stats.IsThisMonth ? chr_stats.ThisMonth : 0) + (edg_stats.IsThisMonth ? edg_stats.ThisMonth : 0);
            outStats.ThisWeek = (chr_stats.IsThisWeek ? chr_stats.ThisWeek : 0) + (edg_stats.IsThisWeek ? edg_stats.ThisWeek : 0);
            outStats.ThisDay = (chr_stats.IsThisDay ? chr_stats.ThisDay : 0) + (edg_stats.IsThisDay ? edg_stats.ThisDay : 0);

            outStats.Counter1 = chr_stats.Counter1 + edg_stats.Counter1;
            outStats.Counter2 = chr_stats.Counter2 + edg_stats.Counter2;
            outStats.Counter3 = chr_stats.Counter3 + edg_stats.Counter3;
            outStats.Counter4 = chr_stats.Counter4 + edg_stats.Counter4;

            List<ExtensionStats> listStats = new List<ExtensionStats>() { chr_stats, edg_stats };

            // On equal counts, FirstOrDefault picks Chrome because it is first in the list. For
            // example, Chrome Counter1 5 and Edge Counter1 8 takes Domain1 from Edge.
            var cnt1Max = listStats.Max(x => x.Counter1);
            outStats.Domain1 = listStats
                .FirstOrDefault(x => x.Counter1 == cnt1Max)
                ?.Domain1;
            var cnt2Max = listStats.Max(x => x.Counter2);
            outStats.Domain2 = listStats
                .FirstOrDefault(x => x.Counter2 == cnt2Max)
                ?.Domain2;
            var cnt3Max = listStats.Max(x => x.Counter3);
            outStats.Domain3 = listStats
                .FirstOrDefault(x => x.Counter3 == cnt3Max)
                ?.Domain3;
            var cnt4Max = listStats.Max(x => x.Counter4);
            outStats.Domain4 = listStats
                .FirstOrDefault(x => x.Counter4 == cnt4Max)
                ?.Domain4;

            // These flags are true if either browser's file was written in that period.
            outStats.IsThisDay = listStats.Any(stats => stats.IsThisDay);

            outStats.IsThisWeek = listStats.Any(stats => stats.IsThisWeek);

            outStats.IsThisMonth = listStats.Any(stats => stats.IsThisMonth);

            outStats.IsThisYear = listStats.Any(stats => stats.IsThisYear);
            outStats.BlockedDomains = new List<string>();

            // Blocked domains are gathered from the values of each browser's PreventerData, Chrome
            // first. Duplicates are kept.
            List<Preventer> preventers = new List<Preventer>();
            if (listStats[0].PreventerData != null && listStats[0].PreventerData.Count > 0)
            {
                preventers.AddRange(listStats[0].PreventerData.Select(x => x.Value).ToList());
            }
            if (listStats[1].PreventerData != null && listStats[1].PreventerData.Count > 0)
            {
                preventers.AddRange(listStats[1].PreventerData.Select(x => x.Value).ToList());
            }

            if (preventers != null && preventers.Count > 0)
            {
                outStats.BlockedDomains.AddRange(preventers.Select(x => x.CurrentDomain).ToList());
            }


            return outStats;
        }

        /// <summary>
        /// Classifies a file's last write time, in UTC, against the current UTC time. A missing
        /// file or any exception leaves the result in its default state.
        /// </summary>
        static TimeCheckResultFromFileForStats IsFromThePastTime(string fileName)
        {
            TimeCheckResultFromFileForStats ret = new TimeCheckResultFromFileForStats();

            if (string.IsNullOrWhiteSpace(fileName) || File.Exists(fileName) == false) return ret;

            try
            {
                FileInfo fileInfo = new FileInfo(fileName);
                var fileDateUtc = fileInfo.LastWriteTimeUtc;
                var todayDateUtc = DateTime.UtcNow;

                var dateFromFile = fileDateUtc.Date;
                var dateOfToday = todayDateUtc.Date;
                // Compares dates only, so any write today or on a later date counts as today.
                ret.ThisDay = dateFromFile.CompareTo(dateOfToday) >= 0;

                Calendar cal = System.Globalization.CultureInfo.InvariantCulture.Calendar;
                // Week 1 starts on 1 January and weeks begin on Sunday. Week and month numbers
                // count only within the same year.
                int weekOfFile = cal.GetWeekOfYear(fileDateUtc, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                int weekOfToday = cal.GetWeekOfYear(todayDateUtc, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);

                int monthOfFile = cal.GetMonth(fileDateUtc);
                int monthOfToday = cal.GetMonth(todayDateUtc);
                int yearOfFile = cal.GetYear(fileDateUtc);
                int yearOfToday = cal.GetYear(todayDateUtc);

                // Every check needs the same year, and years are never compared across a boundary,
                // so a write in an earlier year clears all four flags.
                if (weekOfFile == weekOfToday && yearOfFile == yearOfToday) ret.ThisWeek = true;
                if (monthOfFile == monthOfToday && yearOfFile == yearOfToday) ret.ThisMonth = true;
                if (yearOfFile == yearOfToday) ret.ThisYear = true;
            }
            catch (Exception error)
            {
                // Only the stack trace is logged; flags already set before the failure stay set.
                LoggerTracking.Write(@"IsFromThePastTime " + error.StackTrace);
            }

            return ret;
        }

        #endregion
    }
}
