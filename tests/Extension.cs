using System;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tracking.Tests
{
    /// <summary>
    /// A WebSocket client in the place of a browser extension, connected to the program's listener.
    /// </summary>
    sealed class Extension : IDisposable
    {
        public static readonly Uri Endpoint = new Uri("ws://localhost:47811/");
        readonly ClientWebSocket _socket = new ClientWebSocket();

        /// <summary>
        /// Each test runs in a process of its own (tests/run.sh), with its own data folder and the
        /// stand-ins on PATH, set before the controller is first touched.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUpProcess()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static async Task<Extension> ConnectAsync()
        {
            TrackingController.StartListeningExtensions();
            var extension = new Extension();
            await extension._socket.ConnectAsync(Endpoint, new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
            // The server adds the socket's broadcast queue just after the handshake.
            await Task.Delay(300);
            return extension;
        }

        public Task SendAsync(string message)
        {
            return _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public async Task<string> ReceiveAsync()
        {
            var buffer = new byte[10240];
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                var result = await _socket.ReceiveAsync(buffer, timeout.Token);
                return Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
        }

        public Task CloseAsync()
        {
            return _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        public void Dispose()
        {
            _socket.Dispose();
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            var start = DateTime.Now;
            while (!condition())
            {
                if ((DateTime.Now - start).TotalSeconds > 15) throw new TimeoutException();
                await Task.Delay(50);
            }
        }
    }
}
