// Stand-in : remplace la bibliothèque obs-websocket-dotnet (non servie par NuGet ici).
// Petit client du protocole obs-websocket v5 sur ClientWebSocket, limité aux membres
// appelés par le programme : Connected, Disconnected, Connect, Disconnect, SendRequest.
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OBSWebsocketDotNet
{
    public class OBSWebsocket
    {
        private ClientWebSocket socket;
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> pending =
            new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public void Connect(string url, string password)
        {
            var ws = new ClientWebSocket();
            ws.Options.AddSubProtocol("obswebsocket.json");
            try
            {
                ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(TimeSpan.FromSeconds(10));
                if (ws.State != WebSocketState.Open)
                    throw new Exception("OBS ne répond pas sur " + url);

                var hello = ReceiveAsync(ws).Result;
                if (hello?["op"]?.Value<int>() != 0)
                    throw new Exception("message Hello attendu");

                var identify = new JObject { ["rpcVersion"] = 1, ["eventSubscriptions"] = 0 };
                var auth = hello["d"]?["authentication"];
                if (auth != null)
                {
                    string secret = Sha256Base64(password + auth["salt"]);
                    identify["authentication"] = Sha256Base64(secret + auth["challenge"]);
                }
                SendRaw(ws, new JObject { ["op"] = 1, ["d"] = identify });

                var identified = ReceiveAsync(ws).Result;
                if (identified?["op"]?.Value<int>() != 2)
                    throw new Exception("authentification OBS refusée");
            }
            catch
            {
                ws.Dispose();
                throw;
            }

            socket = ws;
            Task.Run(() => ReceiveLoop(ws));
            Connected?.Invoke(this, EventArgs.Empty);
        }

        public void Disconnect()
        {
            var ws = socket;
            if (ws == null) return;
            try
            {
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch { }
            Close(ws);
        }

        public JObject SendRequest(string requestType, JObject requestData = null)
        {
            var ws = socket;
            if (ws == null || ws.State != WebSocketState.Open)
                throw new InvalidOperationException("OBS n'est pas connecté");

            string id = Guid.NewGuid().ToString();
            var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = tcs;
            var d = new JObject { ["requestType"] = requestType, ["requestId"] = id };
            if (requestData != null) d["requestData"] = requestData;
            SendRaw(ws, new JObject { ["op"] = 6, ["d"] = d });

            if (!tcs.Task.Wait(TimeSpan.FromSeconds(10)))
            {
                pending.TryRemove(id, out _);
                throw new TimeoutException("OBS n'a pas répondu à " + requestType);
            }
            var response = tcs.Task.Result;
            var status = response["requestStatus"];
            if (status?["result"]?.Value<bool>() != true)
                throw new Exception($"{requestType} : {status?["comment"] ?? status?["code"]}");
            return response["responseData"] as JObject;
        }

        private void SendRaw(ClientWebSocket ws, JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            sendLock.Wait();
            try
            {
                ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            finally
            {
                sendLock.Release();
            }
        }

        private static async Task<JObject> ReceiveAsync(ClientWebSocket ws)
        {
            var buffer = new byte[8192];
            using (var ms = new System.IO.MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                return JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        private async Task ReceiveLoop(ClientWebSocket ws)
        {
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var message = await ReceiveAsync(ws).ConfigureAwait(false);
                    if (message == null) break;
                    // Only request responses (op 7) are handled here and every event message is
                    // dropped, and the Identify sent in Connect asks for no event subscriptions.
                    // The library subscribes to all events and raises them as .NET events.
                    if (message["op"]?.Value<int>() != 7) continue;
                    string id = message["d"]?["requestId"]?.ToString();
                    if (id != null && pending.TryRemove(id, out var tcs))
                        tcs.TrySetResult((JObject)message["d"]);
                }
            }
            catch { }
            Close(ws);
        }

        private void Close(ClientWebSocket ws)
        {
            if (Interlocked.CompareExchange(ref socket, null, ws) != ws) return;
            foreach (var id in pending.Keys)
                if (pending.TryRemove(id, out var tcs))
                    tcs.TrySetException(new Exception("liaison OBS rompue"));
            ws.Dispose();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private static string Sha256Base64(string text)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }
}
