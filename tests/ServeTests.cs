/*
 * Integration tests that drive the extension WebSocket server through the Extension client helper.
 * They send JSON commands and check the replies, the log file, the timer count and
 * TrackingController's static state.
 */
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Util;
using Xunit;

namespace Tracking.Tests
{
    public class ServeTests
    {
        [Fact]
        public async Task ConnectedExtensionGetsRegistrationWhitelistAndStateUntilStoppedAndStartedAgain()
        {
            using (var extension = await Extension.ConnectAsync())
            {
                // A CONNECTED message is answered with three messages, read in this order:
                // registration, an empty whitelist, then Chrome's ad-block state.
                await extension.SendAsync("{\"Browser\":\"CHROME\",\"Command\":\"CONNECTED\",\"Value\":\"\"}");

                var registration = JObject.Parse(await extension.ReceiveAsync());
                Assert.Equal("TRIALPRO", (string)registration["Command"]);
                Assert.Equal("0xa", (string)registration["Regged"]);
                Assert.NotNull(registration["Expire"]);
                Assert.Equal("{\"Browser\": \"NOTSPECIFIED\", \"Command\": \"WHITELIST\", \"Value\": []}", await extension.ReceiveAsync());
                Assert.Equal("{\"Browser\": \"CHROME\", \"Command\": \"ADBLOCKERONOFF\", \"Value\": \"OFF\"}", await extension.ReceiveAsync());
            }

            TrackingController.StopListeningExtensions();
            // Once the listener is stopped, a plain ClientWebSocket must fail to connect to the
            // same endpoint.
            await Assert.ThrowsAnyAsync<WebSocketException>(() => new ClientWebSocket().ConnectAsync(Extension.Endpoint, CancellationToken.None));
            // The test passes only if this later connection succeeds; disposing it closes it at
            // once.
            using (await Extension.ConnectAsync())
            {
            }
        }

        [Fact]
        public async Task BadMessagesChangeNothingAndTheServerGoesOn()
        {
            TrackingController.StartListeningExtensions();
            // The timer count is taken before any connection so that timers left behind by these
            // connections can be bounded at the end.
            var timers = Timer.ActiveCount;
            using (var broken = await Extension.ConnectAsync())
            {
                await broken.SendAsync("not json");
                // Polling the log for the parse exception replaces a fixed delay.
                await Extension.WaitUntil(() => File.ReadAllText(Path.Combine(Logger.LogFolder, "tracking.log")).Contains("JsonReaderException"));
            }

            using (var extension = await Extension.ConnectAsync())
            {
                // Lowercase "chrome" must leave the Chrome flag off, as asserted below. EDGE is
                // sent last, so once its flag is set the earlier messages are taken as handled.
                await extension.SendAsync("{\"Browser\":\"chrome\",\"Command\":\"ADBLOCKONOFF\",\"Value\":\"ON\"}");
                await extension.SendAsync("{\"Browser\":\"FIREFOX\",\"Command\":\"ADBLOCKONOFF\",\"Value\":\"ON\"}");
                await extension.SendAsync("{\"Browser\":\"EDGE\",\"Command\":\"ADBLOCKONOFF\",\"Value\":\"ON\"}");
                await Extension.WaitUntil(() => TrackingController.EdgeAdBlockActive);
                Assert.False(TrackingController.ChromeAdBlockActive);
            }
            // The broadcast loop of each closed connection ends with it. The listener keeps a timer
            // of each of the two HTTP connections for their keep-alive.
            await Task.Delay(1000);
            // Allows at most two timers beyond the starting count.
            Assert.InRange(Timer.ActiveCount, 0, timers + 2);
        }
    }
}
