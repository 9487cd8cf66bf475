/*
 * Connects to a remote WebSocket relay at a URL built from the static userId, then relays each
 * complete text message it receives to the local socket held by ApiLocalServer. initWebSock owns
 * the connection: it connects, starts ReceiveMessagesAsync on the thread pool with the same
 * client, and keeps running until the socket leaves the Open state and a received close is
 * answered, then closes and disposes it.
 * userId must be set before initWebSock is called, since it is read once to build the URL.
 */
using System;
using System.Collections.Generic;
using System.Linq; // Take 확장 메서드 사용
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.Json;


namespace AutoPlex10
{
    internal class WClient
    {
        /// <summary>
        /// Assigned by initWebSock and disposed when its using block ends, so afterwards it still
        /// refers to a disposed socket.
        /// </summary>
        public static ClientWebSocket client { get; set; }

        public static string userId { get; set; }

        public static async Task initWebSock()
        {
            string serverUrl = (Environment.GetEnvironmentVariable("AUTOPLEX_RELAY_URL") ?? "wss://api.relay-service.example/autoplexfollow/") + userId;
            using (client = new ClientWebSocket())
            {
                try
                {
                    Console.WriteLine("웹소켓 서버에 연결 중...");
                    await client.ConnectAsync(new Uri(serverUrl), CancellationToken.None);
                    Console.WriteLine("웹소켓 연결 성공!");


                    // 메시지 수신을 위한 비동기 작업 시작
                    _ = Task.Run(() => ReceiveMessagesAsync(client));

                    // Spins without awaiting until the state changes and the receive task has answered
                    // a close, which keeps the using block, and so the socket, alive while it runs.
                    while (client.State == WebSocketState.Open || client.State == WebSocketState.CloseReceived)
                    {

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("오류 발생: " + ex.Message);
                }
                finally
                {
                    // Closing is attempted only in states where a close message can still be sent.
                    if (client.State == WebSocketState.Open || client.State == WebSocketState.CloseReceived)
                        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "연결 종료", CancellationToken.None);
                    Console.WriteLine("웹소켓 연결이 종료되었습니다.");
                }
            }
        }
        public static async Task ReceiveMessagesAsync(ClientWebSocket client)
        {
            var buffer = new byte[8192];
            // Collects the fragments of one message; 20000 bytes can arrive as 8192, 8192 and
            // 3616.
            var messageBuffer = new List<byte>();

            while (client.State == WebSocketState.Open)
            {
                try
                {
                    messageBuffer.Clear();
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                        // 메시지 타입 체크
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            Console.WriteLine("서버에서 연결을 종료했습니다.");
                            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "닫기 요청", CancellationToken.None);
                            return;
                        }

                        // 수신 데이터를 messageBuffer에 추가
                        messageBuffer.AddRange(buffer.Take(result.Count));

                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Console.WriteLine("서버에서 연결을 종료했습니다.");
                        break;
                    }

                    // 올바른 UTF-8 문자열 변환
                    string receivedMessage = Encoding.UTF8.GetString(messageBuffer.ToArray());

                    // Invalid JSON throws here, the catch logs it, and the message is skipped.
                    JObject.Parse(receivedMessage);

                    // The original bytes are forwarded unchanged; with no open local connection
                    // the message is only logged.
                    if (ApiLocalServer.nWebSocket != null && ApiLocalServer.nWebSocket.State == WebSocketState.Open)
                        await ApiLocalServer.nWebSocket.SendAsync(new ArraySegment<byte>(messageBuffer.ToArray()), WebSocketMessageType.Text, true, CancellationToken.None);

                    Console.WriteLine("\n[수신] " + receivedMessage + "\n");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("메시지 수신 오류: " + ex.Message);
                    if (!(ex is JsonReaderException))
                        break;
                }
            }
        }
    }
}
