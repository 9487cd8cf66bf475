// Stand-in for TenPlay.exe, the companion program, which can't be had here. It connects to the
// local API service's WebSocket with the user id in TENPLAY_USER_ID, prints each message it
// receives and exits when its standard input ends.
using System.Net.WebSockets;
using System.Text;

var uri = new Uri("ws://localhost:7010/?userId=" + Uri.EscapeDataString(Environment.GetEnvironmentVariable("TENPLAY_USER_ID") ?? ""));
var socket = new ClientWebSocket();
// The service starts beside this program, so it may not listen yet.
for (int tries = 1; ; tries++)
{
    try
    {
        await socket.ConnectAsync(uri, CancellationToken.None);
        break;
    }
    catch when (tries < 50)
    {
        socket = new ClientWebSocket();
        await Task.Delay(100);
    }
}
Console.WriteLine("TenPlay: connected");

_ = Task.Run(async () =>
{
    var buffer = new byte[8192];
    var message = new MemoryStream();
    var stdout = Console.OpenStandardOutput();
    while (true)
    {
        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
            return;
        message.Write(buffer, 0, result.Count);
        if (result.EndOfMessage)
        {
            // One write, so that the program's output on the same pipe can't split the line.
            stdout.Write(Encoding.UTF8.GetBytes("TenPlay: " + Encoding.UTF8.GetString(message.ToArray()) + "\n"));
            message.SetLength(0);
        }
    }
});

await Console.In.ReadToEndAsync();
