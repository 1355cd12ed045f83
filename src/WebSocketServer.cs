/*
 * Runs a local WebSocket endpoint on top of HttpListener at the LabelSetup.ExtensionEndpoint
 * prefix. Start launches an accept loop that hands each upgrade request to ProcessRequest under a
 * new numeric id. ProcessRequest registers a per-connection queue in the static _broadcastQueues,
 * starts WatchForBroadcasts to drain it, then reads incoming text messages and raises
 * OnTextMsgRecvd for each complete one. Broadcast pushes a message into every registered queue,
 * and Stop cancels the shared token so the loops wind down before the listener stops. Progress and
 * errors are reported through OnWriteLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ApiSup.Models;

namespace Tracking
{


    public class WebSocketServer
    {

        /// <summary>
        /// Replaced by Start once cancelled, because a CancellationTokenSource cannot be reset; the
        /// token taken from it is shared by the accept loop, every receive loop and every broadcast
        /// watcher.
        /// </summary>
        private CancellationTokenSource _cancelationSource = new CancellationTokenSource();
        private readonly HttpListener _listener = new HttpListener();
        private CancellationToken _webSocketCancelation;
        /// <summary>
        /// Incremented with Interlocked for every accepted HTTP context, including rejected
        /// non-WebSocket ones, so connection ids are unique per instance but not contiguous.
        /// </summary>
        private int _socketId;

        public delegate void WriteLog(string msg);
        public delegate void TextRecvd(string msg);
        public delegate void ClientClosed();
        public delegate void ClientOpened();

        public event WriteLog OnWriteLog;
        public event TextRecvd OnTextMsgRecvd;
        public event ClientClosed OnClientClosed;
        public event ClientOpened OnClientOpened;


        /// <summary>
        /// Contains no await, so despite being async void it runs to completion synchronously;
        /// exceptions from adding the prefix or starting the listener are caught and only their
        /// stack trace is logged.
        /// </summary>
        public async void Start()
        {
            // After Stop the old source is cancelled; without a new one the restarted accept loop
            // would exit at once.
            if (_cancelationSource.IsCancellationRequested) _cancelationSource = new CancellationTokenSource();
            _webSocketCancelation = _cancelationSource.Token;
            try
            {
                if (!_listener.IsListening)
                {
                        _listener.Prefixes.Add(LabelSetup.ExtensionEndpoint);
                        _listener.Start();
                        if (_listener.IsListening)
                        {
                            foreach (string prefix in _listener.Prefixes.ToList())
                            {
                                OnWriteLog?.Invoke($"Server started listening on {prefix}");
                            }
                            // The accept loop runs on the thread pool and Start returns without
                            // waiting for it; the token only keeps the task from starting if
                            // cancellation has already happened.
                            Task.Run(() => Listen().ConfigureAwait(false), _webSocketCancelation);
                        }
                }
                else
                {
                    foreach (string prefix in _listener.Prefixes.ToList())
                    {
                        OnWriteLog?.Invoke($"Server already listening on {prefix}");
                    }
                }
            }
            catch (Exception ex)
            {
                OnWriteLog?.Invoke("Unable to start listener: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Loops until cancellation; Stop cancels before stopping the listener, so when the pending
        /// GetContextAsync then throws, the exception is logged once and the while condition ends
        /// the loop.
        /// </summary>
        private async Task Listen()
        {
            while (!_webSocketCancelation.IsCancellationRequested)
            {
                try
                {
                    var listenerContext = await _listener.GetContextAsync();
                    var id = Interlocked.Increment(ref _socketId);
                    if (listenerContext.Request.IsWebSocketRequest)
                    {
                        // Each connection is handled on its own task and not awaited, so one slow
                        // client does not hold up accepting the next.
                        Task.Run(() => ProcessRequest(listenerContext, id, _webSocketCancelation), _webSocketCancelation).ConfigureAwait(false);
                    }
                    else
                    {
                        // Plain HTTP requests are answered with status 500 and closed.
                        listenerContext.Response.StatusCode = 500;
                        listenerContext.Response.Close();
                    }
                }
                catch (Exception ex)
                {
                    OnWriteLog?.Invoke($"Context crash: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Enqueues the message for every connection registered at this moment across all
        /// instances, since _broadcastQueues is static; a connection opened afterwards does not get
        /// it. The actual send happens later in each connection's WatchForBroadcasts.
        /// </summary>
        public void Broadcast(string message)
        {
            foreach (var kvp in _broadcastQueues)
            {
                kvp.Value.Add(message);
            }
        }

        /// <summary>
        /// Cancels first so the loops see the request before the listener stops and their pending
        /// calls fail; the listener object is kept and Start can run it again.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cancelationSource?.Cancel();
                if (_listener == null) return;
                if (_listener.IsListening)
                {
                    _listener.Stop();
                    Console.WriteLine("Listener stopped");
                    OnWriteLog?.Invoke("Zatvaram socket...");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("StopListen: " + e.Message);
                OnWriteLog?.Invoke("StopListen: " + e.Message);
            }
        }

        private async void ProcessRequest(HttpListenerContext listenerContext, int socketId, CancellationToken token)
        {
            HttpListenerWebSocketContext webSocketContext;
            try
            {
                // A null subprotocol accepts the upgrade without negotiating one; a failed
                // handshake gets status 500 and ends this connection before any queue is
                // registered.
                webSocketContext = await listenerContext.AcceptWebSocketAsync(null);
                OnWriteLog?.Invoke("Client connected: " + webSocketContext.Origin);
                OnClientOpened?.Invoke();
            }
            catch (Exception e)
            {
                listenerContext.Response.StatusCode = 500;
                listenerContext.Response.Close();
                OnWriteLog?.Invoke($"Exception: {e}");
                return;
            }

            if (token.IsCancellationRequested) return;

            var webSocket = webSocketContext.WebSocket;
            // The queue is registered before the watcher starts, because WatchForBroadcasts exits
            // as soon as its id is missing from _broadcastQueues.
            _broadcastQueues.TryAdd(socketId, new BlockingCollection<string>());
            Task.Run(() => WatchForBroadcasts(socketId, webSocket, token));

            try
            {
                // Messages larger than the 10240-byte buffer arrive over several receives and are
                // gathered in message until EndOfMessage; a 25000-byte text message needs at least
                // three receives (10240 + 10240 + 4520) before OnTextMsgRecvd fires once with the
                // whole string.
                var receiveBuffer = new byte[10240];
                var message = new List<byte>();
                while (webSocket.State == WebSocketState.Open)
                {
                    if (token.IsCancellationRequested) break;
                    var receiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), token);
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        // Answering the client's close frame completes the closing handshake,
                        // which moves the state to Closed and ends the while loop.
                        if (webSocket.State != WebSocketState.Closed)
                        {
                            OnClientClosed?.Invoke();
                            OnWriteLog?.Invoke("Client is closing socket.");
                            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        }
                    }
                    else if (receiveResult.MessageType == WebSocketMessageType.Text)
                    {
                        message.AddRange(new ArraySegment<byte>(receiveBuffer, 0, receiveResult.Count));
                        if (!receiveResult.EndOfMessage) continue;
                        // Decoding only the joined bytes keeps a multi-byte UTF-8 character that
                        // straddles two receives intact.
                        var data = Encoding.UTF8.GetString(message.ToArray());
                        message.Clear();
                        OnTextMsgRecvd?.Invoke(data);
                    }
                    else
                    {
                        // Binary frames, including their continuation fragments, are dropped and
                        // nothing is added to message.
                        OnWriteLog?.Invoke("Binary is not supported.");
                    }
                }
            }catch (OperationCanceledException)
            {
                OnWriteLog?.Invoke("Client is closing socket exc.");
            }
            catch (Exception e)
            {
                OnWriteLog?.Invoke($"Exception: {e}");
            }
            finally
            {
                // Removing the queue is what stops this connection's WatchForBroadcasts, whose
                // loop checks for the id, within about one 250 ms tick; messages still queued are
                // discarded.
                _broadcastQueues?.TryRemove(socketId, out var _);
                webSocket?.Dispose();
            }
        }

        /// <summary>
        /// Static, so every WebSocketServer instance shares one set of per-connection queues keyed
        /// by socket id.
        /// </summary>
        private static readonly ConcurrentDictionary<int, BlockingCollection<string>> _broadcastQueues = new ConcurrentDictionary<int, BlockingCollection<string>>();
        /// <summary>
        /// Sends at most one queued message per 250 ms tick, so a client receives no more than four
        /// messages a second and a burst of Broadcast calls is delivered gradually, in queue order.
        /// </summary>
        private async Task WatchForBroadcasts(int socketId, WebSocket socket, CancellationToken socketToken)
        {
            while (!socketToken.IsCancellationRequested && _broadcastQueues.ContainsKey(socketId))
            {
                var doClose = false;
                try
                {
                    await Task.Delay(250, socketToken);
                    // The id is checked again after the delay because ProcessRequest may have
                    // removed the queue while this task was waiting.
                    if (!socketToken.IsCancellationRequested && _broadcastQueues.ContainsKey(socketId))
                        if (_broadcastQueues[socketId].TryTake(out var localMessageToSend))
                        {
                            OnWriteLog?.Invoke($"Socket {socketId}: Sending from queue.");
                            var broadcastBuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(localMessageToSend));
                            OnWriteLog?.Invoke("Sending from queue. " + localMessageToSend);
                            await socket.SendAsync(broadcastBuffer, WebSocketMessageType.Text, true, socketToken);
                        }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Stop interrupts the delay or the send; the output side is
                    // then closed if the socket is still open, and the loop condition ends the
                    // task.
                    doClose = true;
                }
                catch (Exception e)
                {
                    // Other failures, such as a send on a socket that is no longer open, are
                    // logged and polling continues until the queue is removed or the token is
                    // cancelled.
                    OnWriteLog?.Invoke($"\nSocket {socketId} broadcast task:" +
                                                      $"\n  Exception {e.GetType().Name}: {e.Message}, Stack trace: {e.StackTrace} ");
                    if (e.InnerException != null)
                        OnWriteLog?.Invoke("  Inner Exception " + e.InnerException.GetType().Name + ": " +
                                                          e.InnerException.Message);
                }

                if (doClose && socket.State == WebSocketState.Open)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
        }

    }
}
