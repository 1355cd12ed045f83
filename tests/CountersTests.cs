/*
 * Tests how per-browser statistics files combine into one set of counters, how the saved
 * expiration date reaches the extensions, the fallback expiry when there is no date, and opening
 * the log folder. WriteStats writes a stats file at the path DatabaseName gives and sets its
 * modified time, so a test can make one browser's stats look old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ApiSup.Models;
using ApiSup.Responses;
using Newtonsoft.Json.Linq;
using Setup;
using Tracking.Models;
using Util;
using Xunit;

namespace Tracking.Tests
{
    public class CountersTests
    {
        static void WriteStats(Browser browser, int counter1, string domain, DateTime writtenUtc)
        {
            var stats = new ExtensionStats
            {
                AllTime = 10, ThisYear = 10, ThisMonth = 10, ThisWeek = 10, ThisDay = 10,
                Counter1 = counter1, Domain1 = domain,
                PreventerData = new Dictionary<string, Preventer> { [domain] = new Preventer { CurrentDomain = domain } }
            };
            var file = TrackingController.DatabaseName(browser);
            File.WriteAllText(file, Serializer.SerializeObject(stats));
            // The modified time, not a field in the JSON, is what ages the stats.
            File.SetLastWriteTimeUtc(file, writtenUtc);
        }

        [Fact]
        public void CountersSumBothBrowsersByPeriod()
        {
            WriteStats(Browser.Chrome, 5, "chrome.example", DateTime.UtcNow);
            WriteStats(Browser.Edge, 9, "edge.example", DateTime.UtcNow.AddYears(-1));

            var counters = TrackingController.LoadCounters();

            // Both files add 10 to AllTime, giving 20. The Edge file is a year old, so each period
            // holds only Chrome's 10.
            Assert.Equal(20, counters.AllTime);
            Assert.Equal(new[] { 10, 10, 10, 10 }, new[] { counters.ThisYear, counters.ThisMonth, counters.ThisWeek, counters.ThisDay });
            // Counter1 adds both browsers whatever the file age: 5 + 9 = 14.
            Assert.Equal(14, counters.Counter1);
            Assert.Equal("edge.example", counters.Domain1);
            // BlockedDomains lists both domains, Chrome's first.
            Assert.Equal(new[] { "chrome.example", "edge.example" }, counters.BlockedDomains);
        }

        [Fact]
        public async Task RegistrationCarriesTheSavedExpirationDate()
        {
            File.WriteAllText(Path.Combine(Helper.DocumentsFolder, "reviverConfig.json"), "{\"ExpirationDate\":\"1900000000\"}");
            // With reviverConfig.json present and Target unset, the expiry comes from the file
            // unchanged.
            Assert.Equal("{\"Regged\":\"0xa\",\"Expire\":\"1900000000\"}", TrackingController.ExpSerializedInfo);

            using (var extension = await Extension.ConnectAsync())
            {
                // ExpirationDate is passed back in, so the TRIALPRO message carries the file's
                // value as Expire.
                TrackingController.SendRegistration(TrackingController.ExpirationDate);
                Assert.Equal("{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"TRIALPRO\", \"Regged\": \"0xa\", \"Expire\": \"1900000000\"}", await extension.ReceiveAsync());
            }
        }

        [Fact]
        public void ExpiryWithoutADateFallsBackToNowPlusWillExpireInDays()
        {
            TrackingController.WillExpireInDays = 7;
            var expected = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();

            // With no file and no configuration on Target, ExpirationDate is empty.
            // ExpSerializedInfo still carries now plus WillExpireInDays as Unix seconds, checked
            // within five seconds.
            Assert.Equal("", TrackingController.ExpirationDate);
            Assert.InRange(long.Parse((string)JObject.Parse(TrackingController.ExpSerializedInfo)["Expire"]), expected - 5, expected + 5);

            // Once Target holds a configuration, even one with no date, ExpirationDate also falls
            // back to now plus 7 days.
            Target.ReviverConfiguration = new ReviverConfiguration();
            Assert.InRange(long.Parse(TrackingController.ExpirationDate), expected - 5, expected + 5);
        }

        [Fact]
        public async Task OpenHelperLoggingOpensTheLogFolder()
        {
            var bin = Directory.CreateTempSubdirectory().FullName;
            var opened = Path.Combine(bin, "opened");
            var xdgOpen = Path.Combine(bin, "xdg-open");
            // The script writes its first argument to a temporary file and then renames it, so the
            // test never reads a half-written file.
            File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" > {opened}.tmp && mv {opened}.tmp {opened}\n");
            // Without the execute bit the script cannot be run through PATH.
            File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            TrackingController.OpenHelperLogging();

            await Extension.WaitUntil(() => File.Exists(opened));
            // Trim removes the newline that echo adds.
            Assert.Equal(Logger.LogFolder, File.ReadAllText(opened).Trim());
        }
    }
}
