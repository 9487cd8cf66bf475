/*
 * The local API service. It listens on a fixed localhost port for the companion program's
 * WebSocket connection and holds it in nWebSocket, where WClient forwards relay messages. The
 * connection request carries the companion's user id, which starts the relay connection. The
 * socket is read until it closes, so that the companion's close is answered.
 */
namespace AutoPlex10
{
    using System;
    using System.Net;
    using System.Net.WebSockets;
    using System.Threading;
    using System.Threading.Tasks;

    internal static class ApiLocalServer
    {
        public static WebSocket nWebSocket { get; set; }

        public static async Task Run()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:7010/");
            listener.Start();
            var buffer = new byte[1024];

            while (true)
            {
                var context = await listener.GetContextAsync();
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                nWebSocket = socket;
                WClient.userId = context.Request.QueryString["userId"];
                _ = Task.Run(() => WClient.initWebSock());

                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
    }
}
