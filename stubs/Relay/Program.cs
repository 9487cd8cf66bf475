// Stand-in for the remote follow relay, which can't be had here. It listens on localhost at the
// port given as its argument. Followers connect by WebSocket at /autoplexfollow/{userId}; a POST
// there sends its body as one text message to every follower of that user id, and a DELETE closes
// their connections. Both answer how many followers they reached.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;

var followers = new ConcurrentDictionary<WebSocket, string>();
var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:" + args[0] + "/autoplexfollow/");
listener.Start();
Console.WriteLine("Relay: listening on port " + args[0]);

while (true)
{
    var context = await listener.GetContextAsync();
    string userId = context.Request.Url!.Segments.Last();
    if (context.Request.IsWebSocketRequest)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        followers[socket] = userId;
        Console.WriteLine("Relay: follower of " + userId);
        // Reads until the follower goes, so that its close is seen.
        _ = Task.Run(async () =>
        {
            try
            {
                while ((await socket.ReceiveAsync(new byte[1024], CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (WebSocketException) { }
            followers.TryRemove(socket, out _);
        });
        continue;
    }

    var stream = new MemoryStream();
    await context.Request.InputStream.CopyToAsync(stream);
    var body = stream.ToArray();
    int reached = 0;
    foreach (var (follower, id) in followers)
    {
        if (id != userId || follower.State != WebSocketState.Open)
            continue;
        if (context.Request.HttpMethod == "DELETE")
            await follower.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "relay closed", CancellationToken.None);
        else
            await follower.SendAsync(body, WebSocketMessageType.Text, true, CancellationToken.None);
        reached++;
    }
    using (var writer = new StreamWriter(context.Response.OutputStream))
        writer.WriteLine(reached);
}
