/*
 * Drives the controller through a WebSocket client that acts as an extension. It covers on/off
 * messages and their persistence, statistics merging and encrypted saving, counter restarts,
 * clearing periods by date, the whitelist exchange, and outgoing commands. Tests assert on the
 * exact JSON text sent back, spacing included, and use Extension.WaitUntil for effects that happen
 * on server threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Perpetuum;
using Setup;
using Util;
using Util.Browser;
using Xunit;

namespace Tracking.Tests
{
    public class ExtensionMessagesTests
    {
        static string Data(string browser, int count)
        {
            // Value is itself JSON text escaped inside the outer string; with count 3, every
            // period field is 3.
            return $"{{\"Browser\":\"{browser}\",\"Command\":\"DATA\",\"Value\":\"{{\\\"all_time\\\":{count},\\\"this_year\\\":{count},\\\"this_month\\\":{count},\\\"this_week\\\":{count},\\\"this_day\\\":{count}}}\"}}";
        }

        [Fact]
        public async Task OnOffFromExtensionsIsSavedOnDisconnectAndLoadedAgain()
        {
            var changes = new List<(Browser, bool, bool)>();
            // Records the sender and both resulting states, in the order the events fire.
            TrackingController.OnAdBlockStateChanged += (browser, fromExtension, chromeActive, edgeActive, runWizard) => changes.Add((browser, chromeActive, edgeActive));
            using (var extension = await Extension.ConnectAsync())
            {
                await extension.SendAsync("{\"Browser\":\"CHROME\",\"Command\":\"ADBLOCKONOFF\",\"Value\":\"ON\"}");
                // TRACKINGONOFF from Edge acts like ADBLOCKONOFF from Chrome: each turns on its
                // own browser's state, so the second change shows both on.
                await extension.SendAsync("{\"Browser\":\"EDGE\",\"Command\":\"TRACKINGONOFF\",\"Value\":\"ON\"}");
                await Extension.WaitUntil(() => changes.Count == 2);
                // Closing the socket saves the states. Afterwards, setting both to false and
                // loading with NotSpecified brings both back from locals.json.
                await extension.CloseAsync();
            }
            Assert.Equal(new[] { (Browser.Chrome, true, false), (Browser.Edge, true, true) }, changes);

            TrackingController.ChromeAdBlockActive = false;
            TrackingController.EdgeAdBlockActive = false;
            Locals.LoadExtensionStatus(Browser.NotSpecified);
            Assert.True(TrackingController.ChromeAdBlockActive);
            Assert.True(TrackingController.EdgeAdBlockActive);
        }

        [Fact]
        public async Task StatisticsFromExtensionsAreMergedAndSavedEncrypted()
        {
            using (var extension = await Extension.ConnectAsync())
            {
                await extension.SendAsync(Data("CHROME", 10));
                // 4 is below the stored 10, so it counts as a restarted counter and is added: 10 +
                // 4 = 14. The totals then go back to the sender as SYNCDATA.
                await extension.SendAsync(Data("CHROME", 4));
                Assert.Equal("{\"Browser\": \"CHROME\", \"Command\": \"SYNCDATA\", \"Value\": [14,14,14,14,14]}", await extension.ReceiveAsync());
                await extension.CloseAsync();
            }

            var file = Path.Combine(Helper.DocumentsFolder, "trackingStatData.xml");
            // Waits until the saved file has its full 18 lines.
            await Extension.WaitUntil(() => File.Exists(file) && File.ReadAllLines(file).Length == 18);
            // The word Chrome must not appear in plain text in the saved file.
            Assert.DoesNotContain("Chrome", File.ReadAllText(file));
            StatDataEntity.ChromeAllTime = 0;
            StatDataEntity.ChromeDay = 0;
            // Zeroing the values before loading shows that the 14s came from the file.
            TrackingStatData.LoadTrackingStatData();
            Assert.Equal(14, StatDataEntity.ChromeAllTime);
            Assert.Equal(14, StatDataEntity.ChromeDay);
        }

        [Fact]
        public async Task RestartedCounterAddsItsGrowthAndTakenValuesDropTheBaseline()
        {
            using (var extension = await Extension.ConnectAsync())
            {
                foreach (var browser in new[] { "CHROME", "EDGE" })
                {
                    Func<int> allTime = () => browser == "CHROME" ? StatDataEntity.ChromeAllTime : StatDataEntity.EdgeAllTime;
                    await extension.SendAsync(Data(browser, 100));
                    // The first value only sets the counter and gets no reply, so the test waits
                    // on the stored total instead of receiving.
                    await Extension.WaitUntil(() => allTime() == 100);
                    await extension.SendAsync(Data(browser, 30));
                    // 30 is below 100, so it counts as a restart: 100 becomes a baseline and 100 +
                    // 30 = 130 is sent back.
                    Assert.Contains("[130,130,", await extension.ReceiveAsync());
                    await extension.SendAsync(Data(browser, 35));
                    // 35 still adds to the same baseline: 100 + 35 = 135.
                    Assert.Contains("[135,135,", await extension.ReceiveAsync());
                    await extension.SendAsync(Data(browser, 200));
                    // 200 exceeds 135, so it is taken as the total, the baseline is dropped, and
                    // no reply is sent.
                    await Extension.WaitUntil(() => allTime() == 200);
                    await extension.SendAsync(Data(browser, 50));
                    // 50 is below 200, so this is a restart on the new baseline: 200 + 50 = 250.
                    // The loop repeats all of this for Edge against its own counters.
                    Assert.Contains("[250,250,", await extension.ReceiveAsync());
                }
            }
        }

        [Fact]
        public void CheckDatesClearsThePeriodsThatHavePassed()
        {
            // Chrome last synced a year ago, so every period except all-time is cleared; Edge
            // synced now and keeps all five.
            StatDataEntity.LastChromeDataSyncDate = DateTime.Now.AddYears(-1);
            StatDataEntity.ChromeAllTime = StatDataEntity.ChromeYear = StatDataEntity.ChromeMonth = StatDataEntity.ChromeWeek = StatDataEntity.ChromeDay = 5;
            StatDataEntity.LastEdgeDataSyncDate = DateTime.Now;
            StatDataEntity.EdgeAllTime = StatDataEntity.EdgeYear = StatDataEntity.EdgeMonth = StatDataEntity.EdgeWeek = StatDataEntity.EdgeDay = 5;
            // Monday of this week, which may lie in the month or year before.
            StatDataEntity.LastFirefoxDataSyncDate = DateTime.Now.Date.AddDays(-(((int)DateTime.Now.DayOfWeek + 6) % 7));
            // A week counter synced on this week's Monday must survive CheckDates.
            StatDataEntity.FirefoxWeek = 5;

            TrackingStatData.CheckDates();

            Assert.Equal(new[] { 5, 0, 0, 0, 0 }, new[] { StatDataEntity.ChromeAllTime, StatDataEntity.ChromeYear, StatDataEntity.ChromeMonth, StatDataEntity.ChromeWeek, StatDataEntity.ChromeDay });
            Assert.Equal(new[] { 5, 5, 5, 5, 5 }, new[] { StatDataEntity.EdgeAllTime, StatDataEntity.EdgeYear, StatDataEntity.EdgeMonth, StatDataEntity.EdgeWeek, StatDataEntity.EdgeDay });
            Assert.Equal(5, StatDataEntity.FirefoxWeek);
        }

        [Fact]
        public async Task WhitelistIsMergedSentBackAndReplaced()
        {
            // The saved list starts with a.example alone.
            UrlExclusionsWhiteList.Save(new List<UrlExt> { new UrlExt { Url = "a.example" } });
            using (var extension = await Extension.ConnectAsync())
            {
                // Incoming a, b, b merges with saved a into a, b, which is broadcast to every
                // browser as MERGEDWHITELIST.
                await extension.SendAsync("{\"Browser\":\"CHROME\",\"Command\":\"WHITELIST\",\"Value\":[{\"Url\":\"a.example\"},{\"Url\":\"b.example\"},{\"Url\":\"b.example\"}]}");
                Assert.Equal("{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"MERGEDWHITELIST\", \"Value\": [{\"Url\":\"a.example\"},{\"Url\":\"b.example\"}]}", await extension.ReceiveAsync());

                var sites = string.Join(",", Enumerable.Range(0, 600).Select(i => $"{{\"Url\":\"site{i}.example\"}}"));
                // 600 entries make a message of several kilobytes, and all of them must reach the
                // file.
                await extension.SendAsync("{\"Browser\":\"EDGE\",\"Command\":\"MERGEDWHITELIST\",\"Value\":[" + sites + "]}");
                await Extension.WaitUntil(() => UrlExclusionsWhiteList.Load().Count == 600);
                // A one-entry MERGEDWHITELIST replaces all 600 entries rather than merging with
                // them.
                await extension.SendAsync("{\"Browser\":\"EDGE\",\"Command\":\"MERGEDWHITELIST\",\"Value\":[{\"Url\":\"c.example\"}]}");
                await Extension.WaitUntil(() => UrlExclusionsWhiteList.Load().Select(url => url.Url).SequenceEqual(new[] { "c.example" }));
                // Broadcasts the saved list under the WHITELIST command.
                TrackingController.SendNewWhitelist();
                Assert.Equal("{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"WHITELIST\", \"Value\": [{\"Url\":\"c.example\"}]}", await extension.ReceiveAsync());
            }
        }

        [Fact]
        public async Task CommandsReachTheConnectedExtensions()
        {
            using (var extension = await Extension.ConnectAsync())
            {
                // Each call sends one message, and they arrive in call order, as the loop below
                // checks with one receive per expected text.
                TrackingController.SendChangeAllAdBlockState(true);
                TrackingController.SendChangeChromeAdBlockState(false);
                TrackingController.SendChangeEdgeAdBlockState(true);
                TrackingController.SetExtensionLanguage("de");
                TrackingController.Scramble();
                // The date passed in appears unchanged as Expire.
                TrackingController.SendRegistration("1900000000");

                foreach (var expected in new[]
                {
                    "{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"ADBLOCKERONOFF\", \"Value\": \"ON\"}",
                    "{\"Browser\": \"CHROME\", \"Command\": \"ADBLOCKERONOFF\", \"Value\": \"OFF\"}",
                    "{\"Browser\": \"EDGE\", \"Command\": \"ADBLOCKERONOFF\", \"Value\": \"ON\"}",
                    "{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"SETLANGUAGE\", \"Value\": \"de\"}",
                    "{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"SCRAMBLE\", \"Value\": \"\"}",
                    "{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"TRIALPRO\", \"Regged\": \"0xa\", \"Expire\": \"1900000000\"}"
                })
                {
                    // ReceiveAsync reads one frame with a 15-second timeout, so a missing message
                    // fails the test instead of hanging it.
                    Assert.Equal(expected, await extension.ReceiveAsync());
                }
            }
        }
    }
}
