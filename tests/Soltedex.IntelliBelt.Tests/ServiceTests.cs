/*
 * Drives the running service end to end: each test opens its own Terminal and Browser, sends
 * frames or JSON commands, and checks the frames, pushed JSON and log lines that come back. The
 * identCode a browser sees equals the frame's code byte (0x30 = 48, 0x31 = 49, 0x32 = 50), and hex
 * content strings are frame bodies.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Soltedex.IntelliBelt.Socket;

namespace Soltedex.IntelliBelt.Tests
{
    /// <summary>
    /// One test a job of the service, through the running service as a terminal and a browser see it.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// The acknowledgement expected for both status report bodies sent below: code 0x30,
        /// objType 0, body 01.
        /// </summary>
        private static readonly byte[] StatusAck = Terminal.Frame(0x30, 0x00, 0x01);
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        private string Command(int identCode, string clientId, string content = null)
        {
            // One antenna, number 3 with both powers 0; setting replies echo it back as
            // paramInfo.antPowers.
            var readerParam = new { antPowers = new[] { new { ant = 3, readPower = 0, writePower = 0 } } };
            // Property names are serialised as written, and an omitted content goes out as null.
            return JsonSerializer.Serialize(new { clientId, terminalAddr = "00FF", identCode, objType = 1, content, readerParam });
        }

        [Fact]
        public void Start_ListensOnBothPortsAndLogsToFile()
        {
            Assert.True(ServiceFixture.Listens(_service.TcpPort));
            Assert.True(ServiceFixture.Listens(_service.WebSocketPort));
            _service.WaitForLog("系统启动成功");
            _service.WaitForLog("TcpServer启动成功");
        }

        [Fact]
        public void StatusReport_IsAcknowledgedAndPushedToBrowser()
        {
            using var browser = new Browser(_service);
            using var terminal = new Terminal(_service);
            terminal.Send(Terminal.Frame(0x30, 0x00, 0x01, 0x00, 0x01));
            Assert.Equal(StatusAck, terminal.ReceiveFrame());
            // Content is the report body 01 00 01 as hex.
            JsonNode json = browser.Receive(48);
            Assert.Equal("00FF", (string)json["terminalAddr"]);
            Assert.Equal("010001", (string)json["content"]);
            _service.WaitForLog("2#读写器状态:离线");
        }

        [Fact]
        public void DataReport_IsPushedToBrowserWithoutAnswer()
        {
            using var browser = new Browser(_service);
            using var terminal = new Terminal(_service);
            terminal.Send(Terminal.Frame(0x31, 0x01, 0x11, 0x22));
            Assert.Equal("1122", (string)browser.Receive(49)["content"]);
            terminal.AssertNoAnswer();
        }

        [Fact]
        public void SettingReplyByItself_IsLogged()
        {
            using var terminal = new Terminal(_service);
            // A code 0x32 reply arriving with no command from a browser only gets logged.
            terminal.Send(Terminal.Frame(0x32, 0x01, 0x01));
            _service.WaitForLog("1#读写器设置：成功");
        }

        [Fact]
        public void Adapter_JoinsSplitFramesSplitsJoinedOnesAndDropsBadOnes()
        {
            byte[] status = Terminal.Frame(0x30, 0x00, 0x01);
            using (var terminal = new Terminal(_service))
            {
                // The 11-byte frame goes out as 5, 4 and 2 bytes with pauses between; exactly one
                // acknowledgement must come back.
                terminal.Send(status[..5]);
                Thread.Sleep(200);
                terminal.Send(status[5..9]);
                Thread.Sleep(200);
                terminal.Send(status[9..]);
                Assert.Equal(StatusAck, terminal.ReceiveFrame());
                // Two frames in one write must give two acknowledgements.
                terminal.Send([.. status, .. status]);
                Assert.Equal(StatusAck, terminal.ReceiveFrame());
                Assert.Equal(StatusAck, terminal.ReceiveFrame());
                // A code other than 48, 49 and 50 gets no answer, and the split frame was answered once.
                terminal.Send(Terminal.Frame(0x33, 0x00, 0x01));
                terminal.AssertNoAnswer();
            }
            using (var terminal = new Terminal(_service))
            {
                // Raises the checksum byte from EC to ED so the frame fails its check; status
                // changes in place, so the logged hex is of the changed frame.
                status[^2]++;
                terminal.Send(status);
                terminal.AssertNoAnswer();
                _service.WaitForLog("指令校验失败:" + Convert.ToHexString(status));
            }
        }

        [Fact]
        public void SettingCommand_ReachesTerminalAndReplyComesBack()
        {
            using var browser = new Browser(_service);
            using var terminal = new Terminal(_service);
            // Makes this connection known by TerminalCode, the clientId the commands below
            // address.
            terminal.Register();

            // Malformed JSON is dropped without closing the browser's connection.
            browser.Send("{");
            browser.Send(Command(50, _service.TerminalCode, "AA550142"));
            // The content hex becomes the frame body, sent with code 0x32 and the command's
            // objType 1.
            Assert.Equal(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x01, 0x42), terminal.ReceiveFrame());
            // The reply repeats the command body and adds a result byte, 00 here.
            terminal.Send(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x01, 0x42, 0x00));
            JsonNode json = browser.Receive(50);
            Assert.Equal("成功", (string)json["content"]);
            Assert.Equal(3, (int)json["paramInfo"]["antPowers"][0]["ant"]);

            // A non-zero result byte comes back as 失败.
            browser.Send(Command(50, _service.TerminalCode, "AA550142"));
            terminal.ReceiveFrame();
            terminal.Send(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x01, 0x42, 0x01));
            Assert.Equal("失败", (string)browser.Receive(50)["content"]);

            // A query reply comes back as hex with the parsed value.
            browser.Send(Command(50, _service.TerminalCode, "AA55009090"));
            terminal.ReceiveFrame();
            // 0x2D is 45, the readerTemp expected, while content carries the whole reply body as
            // hex.
            terminal.Send(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x01, 0x90, 0x00, 0x2D));
            json = browser.Receive(50);
            Assert.Equal("AA550190002D", (string)json["content"]);
            Assert.Equal(45, (int)json["paramInfo"]["readerTemp"]);

            // A clientId with no matching connection gets an error reply instead of a frame.
            browser.Send(Command(50, "absent", "AA550142"));
            Assert.StartsWith("下发异常:", (string)browser.Receive(50)["content"]);
        }

        [Fact]
        public void ParameterQuery_AsksVersionPowerAndTemperature()
        {
            using var browser = new Browser(_service);
            using var terminal = new Terminal(_service);
            terminal.Register();

            browser.Send(Command(112, _service.TerminalCode));
            // In each query the byte before 0D is the sum of the bytes after AA 55, e.g. 01 + 70 +
            // 02 = 73; queries are read one at a time, each after the reply to the one before.
            Assert.Equal(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x01, 0x70, 0x02, 0x73, 0x0D), terminal.ReceiveFrame());
            // The bytes after 70 00 are the ASCII text V1.2, expected as readerVersion.
            terminal.Send(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x04, 0x70, 0x00, (byte)'V', (byte)'1', (byte)'.', (byte)'2'));
            Assert.Equal(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x00, 0x72, 0x72, 0x0D), terminal.ReceiveFrame());
            // After 72 00 each antenna is its number and two two-byte values, high byte first: 01
            // 0B B8 0B B8 gives 3000 and 3000, expected as 30/30; 02 07 D0 0F A0 gives 2000 and
            // 4000, expected as 20/40.
            terminal.Send(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x0A, 0x72, 0x00, 0x01, 0x0B, 0xB8, 0x0B, 0xB8, 0x02, 0x07, 0xD0, 0x0F, 0xA0));
            Assert.Equal(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x00, 0x90, 0x90, 0x0D), terminal.ReceiveFrame());
            terminal.Send(Terminal.Frame(0x32, 0x01, 0xAA, 0x55, 0x01, 0x90, 0x00, 0x2D));

            JsonNode json = browser.Receive(112);
            Assert.Equal("获取设备参数成功", (string)json["content"]);
            JsonNode param = json["paramInfo"];
            Assert.Equal("V1.2", (string)param["readerVersion"]);
            Assert.Equal(45, (int)param["readerTemp"]);
            Assert.Equal(["1:30/30", "2:20/40"], param["antPowers"].AsArray().Select(a => $"{a["ant"]}:{a["readPower"]}/{a["writePower"]}"));
        }

        [Fact]
        public void PortHelper_FindsTheServiceOnItsPortAndFreePorts()
        {
            Assert.True(PortHelper.IsIntelLocalPort(_service.WebSocketPort));
            using var terminal = new Terminal(_service);
            Assert.True(PortHelper.IsIntelLocalPort(_service.TcpPort));
            Assert.Contains(PortHelper.GetProcessByPort(_service.TcpPort), p => p.Pid == _service.Process.Id);
            Assert.StartsWith("Soltedex.Intel", PortHelper.GetProcessNameByPort(_service.WebSocketPort));

            // Binding port 0 lets the OS pick a free port, released again before PrintPortInfo
            // examines it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var output = new StringWriter();
            // PrintPortInfo writes to the console, so output is captured here to check its
            // message.
            Console.SetOut(output);
            PortHelper.PrintPortInfo(freePort);
            Assert.Contains($"端口 {freePort} 没有被任何程序占用", output.ToString());
        }
    }
}
