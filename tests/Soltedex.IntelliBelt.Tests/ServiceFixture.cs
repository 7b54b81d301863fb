/*
 * Gives the tests one running copy of the built service and helpers that act as its two kinds of
 * peers. ServiceFixture reads the ports, terminal code and log folder from the service's
 * appsettings.json, clears old logs, starts the executable and blocks until both ports accept
 * connections. Terminal speaks the framed TCP protocol and Browser the WebSocket JSON messages;
 * both keep in step with the service by polling its log files for the lines written on connect,
 * disconnect and rename.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace Soltedex.IntelliBelt.Tests
{
    /// <summary>
    /// Starts the built service once, by its own executable from its output folder, for all tests.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly string _logPath;

        public ServiceFixture()
        {
            // Single throws unless the test assembly carries exactly one AssemblyMetadata entry
            // with key ServiceFolder.
            string folder = typeof(ServiceFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ServiceFolder").Value;
            JsonNode config = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "appsettings.json")))["AppConfig"];
            TcpPort = (int)config["listernTcpPort"];
            WebSocketPort = (int)config["listernWebSocketPort"];
            TerminalCode = (string)config["terminalCode"];
            _logPath = Path.Combine(folder, (string)config["logPath"]);
            // Old log files are removed so WaitForLog can only match lines written by this run.
            if (Directory.Exists(_logPath))
            {
                Directory.Delete(_logPath, true);
            }
            Process = Process.Start(new ProcessStartInfo(Path.Combine(folder, "Soltedex.IntelliBelt"))
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            });
            // Output is read and discarded so the redirected pipe keeps draining and the service
            // does not stall on a full stdout buffer.
            Process.OutputDataReceived += (_, _) => { };
            Process.BeginOutputReadLine();
            // Each probe opens and closes a real connection, which the service also sees as a
            // client.
            WaitFor(() => Listens(TcpPort) && Listens(WebSocketPort));
        }

        public Process Process { get; }
        public int TcpPort { get; }
        public int WebSocketPort { get; }
        public string TerminalCode { get; }

        public static bool Listens(int port)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the clock, so polling every 50 ms fails the
            // assertion only once 10 seconds pass without it holding.
            while (!condition())
            {
                Assert.True(watch.Elapsed < Timeout, "timed out");
                Thread.Sleep(50);
            }
        }

        public string Log()
        {
            // Joins every file in the log folder, so files from different days are all searched;
            // the folder must already exist or GetFiles throws.
            return string.Concat(Directory.GetFiles(_logPath).Select(f =>
            {
                // FileShare.ReadWrite lets the file open while the service still holds it for
                // writing.
                using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }));
        }

        public void WaitForLog(string text)
        {
            WaitFor(() => Log().Contains(text));
        }

        public void Dispose()
        {
            Process.Kill(true);
            Process.WaitForExit();
        }
    }

    /// <summary>
    /// Test classes in this collection share one ServiceFixture, and xUnit runs them one after
    /// another against the same process.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Plays a terminal: sends frames and reads the service's answers.
    /// </summary>
    public class Terminal : IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly TcpClient _client;

        public Terminal(ServiceFixture service)
        {
            _service = service;
            _client = new TcpClient("127.0.0.1", service.TcpPort);
            // Reads in Receive and ReceiveFrame fail with IOException after 10 seconds without
            // data.
            _client.ReceiveTimeout = (int)ServiceFixture.Timeout.TotalMilliseconds;
            // Waits until the service logs this connection's local port, so sends begin only after
            // it has taken the client.
            _service.WaitForLog($"127.0.0.1:{LocalPort}接入服务成功");
        }

        public int LocalPort => ((System.Net.IPEndPoint)_client.Client.LocalEndPoint).Port;

        /// <summary>
        /// 68 52 00 FF 01 code objType len body checksum 16
        /// </summary>
        public static byte[] Frame(byte code, byte objType, params byte[] body)
        {
            byte[] head = [0x68, 0x52, 0x00, 0xFF, 0x01, code, objType, (byte)body.Length, .. body];
            // The checksum is the low byte of the sum of all bytes before it: Frame(0x30, 0x00,
            // 0x01) sums 68+52+00+FF+01+30+00+01+01 = 492 = 0x1EC, giving 68 52 00 FF 01 30 00 01
            // 01 EC 16.
            return [.. head, (byte)head.Sum(b => b), 0x16];
        }

        public void Send(byte[] bytes)
        {
            _client.GetStream().Write(bytes);
        }

        public byte[] Receive(int count)
        {
            var bytes = new byte[count];
            _client.GetStream().ReadExactly(bytes);
            return bytes;
        }

        /// <summary>
        /// Reads one frame sent by the service.
        /// </summary>
        public byte[] ReceiveFrame()
        {
            byte[] head = Receive(8);
            // Byte 7 is the body length, so the rest is body, checksum and end byte: a length of 1
            // reads 3 more, 11 bytes in all.
            return [.. head, .. Receive(head[7] + 2)];
        }

        public void AssertNoAnswer()
        {
            // The one-second timeout stays on the socket for later reads; a timed-out read
            // surfaces from NetworkStream as IOException.
            _client.Client.ReceiveTimeout = 1000;
            Assert.Throws<IOException>(() => _client.GetStream().ReadByte());
        }

        /// <summary>
        /// Sends a status report, so the service renames this connection to the terminal code.
        /// </summary>
        public void Register()
        {
            string renamed = "==>" + _service.TerminalCode;
            // Splitting on the marker gives one more piece than it has occurrences, so a higher
            // count means a new rename line.
            int before = _service.Log().Split(renamed).Length;
            Send(Frame(0x30, 0x00, 0x01));
            ReceiveFrame();
            ServiceFixture.WaitFor(() => _service.Log().Split(renamed).Length > before);
        }

        public void Dispose()
        {
            int port = LocalPort;
            _client.Dispose();
            // Waits for the service's disconnect line so the next test does not overlap with this
            // connection's teardown.
            _service.WaitForLog($"127.0.0.1:{port}断开连接");
        }
    }

    /// <summary>
    /// Plays a browser on the WebSocket port.
    /// </summary>
    public class Browser : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public Browser(ServiceFixture service)
        {
            _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{service.WebSocketPort}"), CancellationToken.None).Wait();
        }

        public void Send(string message)
        {
            _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// Skips pushed messages until one with the given identCode comes.
        /// </summary>
        public JsonNode Receive(int identCode)
        {
            // One ten-second budget covers all skipped messages together; when it runs out,
            // .Result throws.
            using var cancel = new CancellationTokenSource(ServiceFixture.Timeout);
            while (true)
            {
                var message = new MemoryStream();
                var buffer = new byte[4096];
                WebSocketReceiveResult result;
                do
                {
                    result = _socket.ReceiveAsync(buffer, cancel.Token).Result;
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                JsonNode json = JsonNode.Parse(message.ToArray());
                if ((int)json["identCode"] == identCode)
                {
                    return json;
                }
            }
        }

        public void Dispose()
        {
            _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
            _socket.Dispose();
        }
    }
}
