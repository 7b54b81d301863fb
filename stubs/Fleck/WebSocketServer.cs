// Stand-in for the Fleck library, which no registry here serves. Own code written from this repo's
// callers, with only the members they use; framing after the handshake is System.Net.WebSockets'.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Task Send(string message);
        /// <summary>
        /// 浏览器端的地址
        /// </summary>
        EndPoint ConnectionInfo { get; }
    }

    public class WebSocketServer
    {
        private readonly IPEndPoint _endPoint;
        private readonly bool _dualStack;

        /// <param name="location">如 "ws://0.0.0.0:7002"</param>
        /// <param name="supportDualStack">同时监听 IPv6 与 IPv4</param>
        public WebSocketServer(string location, bool supportDualStack)
        {
            var uri = new Uri(location);
            _dualStack = supportDualStack && System.Net.Sockets.Socket.OSSupportsIPv6;
            _endPoint = new IPEndPoint(_dualStack ? IPAddress.IPv6Any : IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            var listener = new TcpListener(_endPoint);
            if (_dualStack)
            {
                listener.Server.DualMode = true;
            }
            listener.Start();
            _ = AcceptAsync(listener, config);
        }

        private static async Task AcceptAsync(TcpListener listener, Action<IWebSocketConnection> config)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = new WebSocketConnection(client).RunAsync(config);
            }
        }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly TcpClient _client;
        // 握手完成前不可发送，握手后保证同一时刻只有一个发送
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(0, 1);
        private WebSocket _webSocket;

        public WebSocketConnection(TcpClient client)
        {
            _client = client;
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = _ => { };
        /// <summary>
        /// An EndPoint in this stub, unlike Fleck, whose ConnectionInfo is an
        /// IWebSocketConnectionInfo exposing the client's address and port as separate members.
        /// </summary>
        public EndPoint ConnectionInfo => _client.Client.RemoteEndPoint;

        public async Task Send(string message)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _webSocket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        internal async Task RunAsync(Action<IWebSocketConnection> config)
        {
            using (_client)
            {
                var stream = _client.GetStream();
                var key = Regex.Match(await ReadHeadersAsync(stream), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
                if (!key.Success)
                {
                    return;
                }
                config(this);
                // OnOpen runs here before the 101 reply is written, while Fleck raises it only
                // after the handshake has been sent to the browser.
                OnOpen();
                try
                {
                    var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                        $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));
                    _webSocket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                    _sendLock.Release();
                    await ReceiveAsync();
                }
                catch (Exception)
                {
                    // 浏览器断开
                }
                OnClose();
            }
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (true)
            {
                var result = await _webSocket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }
                // Binary messages are dropped in this stub; Fleck hands them to OnBinary, a member
                // left out here.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    try
                    {
                        OnMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("WebSocket OnMessage 处理异常: " + e.Message);
                    }
                }
                message.SetLength(0);
            }
        }

        /// <summary>
        /// 逐字节读取 HTTP 升级请求的头部，直到空行
        /// </summary>
        private static async Task<string> ReadHeadersAsync(Stream stream)
        {
            var headers = new StringBuilder();
            var one = new byte[1];
            while (!headers.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
            {
                headers.Append((char)one[0]);
            }
            return headers.ToString();
        }
    }
}
