/*
 * Runs a TouchSocket TCP listener whose connection adapter turns incoming bytes into
 * BufferRequestInfo frames, and passes connection changes and parsed frames to subscribers through
 * events. Init must run before anything else, because it wires the callbacks and then configures
 * and starts the shared TcpService. SendMsgToClient sends bytes to one connected client and waits
 * for that client's next frame.
 */
using Soltedex.IntelliBelt.Common;
using Soltedex.IntelliBelt.Serilog;
using Soltedex.IntelliBelt.Socket.Adapter;
using System;
using System.Threading.Tasks;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace Soltedex.IntelliBelt.Socket
{
    public class TcpServer
    {
        private readonly SerilogHelper _logger;
        private readonly TcpService _service;
        private readonly StringChange _stringChange;
        public TcpServer(SerilogHelper logger,TcpService service,StringChange stringChange)
        {
            _logger = logger;
            _service = service;
            _stringChange = stringChange;
        }
        public delegate void ReceivedClientBuffer(byte[] buffer);
        /// <summary>
        /// Raised with the whole service on every connect and disconnect, so subscribers can
        /// re-read its client list.
        /// </summary>
        public delegate void RefreshClientInfo(TcpService tcpService);
        public delegate void ReceivedBufferRequestInfo(TcpSessionClient client,BufferRequestInfo requestInfo);
        public event ReceivedClientBuffer ReceivedClientBufferEvent;
        public event ReceivedBufferRequestInfo ReceivedBufferRequestInfoEvent;
        public event RefreshClientInfo RefreshClientInfoEvent;
        /// <summary>
        /// 初始化参数 其中SetTcpDataHandlingAdapter是数据类型解析器，解析客户端发送的数据
        /// </summary>
        /// <param name="serverPort"></param>
        public void Init(int serverPort)
        {
            try
            {
                //连接时事件
                _service.Connecting = (client, e) => { return EasyTask.CompletedTask; };

                //成功连接到服务器时
                _service.Connected = (client, e) => {
                    _logger.Info($"客户端{client.IP}:{client.Port}接入服务成功,Id:{client.Id}");
                    //绑定客户端
                    RefreshClientInfoEvent?.Invoke(_service);
                    return EasyTask.CompletedTask;
                };

                //断开连接
                _service.Closed = (client, e) => {
                    _logger.Info($"客户端{client.IP}:{client.Port}断开连接");
                    RefreshClientInfoEvent?.Invoke(_service);
                    return EasyTask.CompletedTask;
                };
                _service.Received = (client, e) =>
                {
                    // Only data that the adapter parsed into a BufferRequestInfo reaches
                    // subscribers; anything else is dropped here.
                    if (e.RequestInfo is BufferRequestInfo buffer)
                    {
                        _logger.Info($"{client.Id}链接收到终端:{buffer.terminalAddr}指令====>>>>ContentLen:{buffer.contentLen};Content:{buffer.content};");
                        ReceivedBufferRequestInfoEvent?.Invoke(client,buffer);
                    }
                    return EasyTask.CompletedTask;
                };
                // The async setup and start calls are blocked on, so Init returns only once the
                // listener is running or has failed. The adapter factory builds a new adapter for
                // each connection, so each client keeps its own cache of partial frames.
                _service.SetupAsync(new TouchSocketConfig()//载入配置
                   .SetListenIPHosts(new IPHost($"0.0.0.0:{serverPort}"))//监听所有地址上的指定端口
                   .SetTcpDataHandlingAdapter(() => new CustomDataHandlingAdapter(_logger,_stringChange))//设置适配器，此处使用自定义数据处理适配器
                   .ConfigureContainer(a =>
                   {
                       a.AddConsoleLogger(LogLevel.Debug);
                   })
                   .ConfigurePlugins(a =>
                   {
                   })).ConfigureAwait(false).GetAwaiter().GetResult();
                _service.StartAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                _logger.Info($"TcpServer启动成功，监听端口：{serverPort}");
            }
            catch (Exception err)
            {
                // A startup failure is only logged; Init does not rethrow, so callers are not told
                // that the port is not listening.
                _logger.Info($"TcpServer启动异常："+err.Message);
            }
        }

        /// <summary>
        /// 向指定客户端发送数据并等待其响应
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public async Task<BufferRequestInfo> SendMsgToClient(string clientId,byte [] buffer)
        {
            // An unknown client ID returns an empty BufferRequestInfo with default fields, such as
            // a null terminalAddr and a contentLen of 0, instead of throwing; callers must check
            // for this.
            if (_service.Clients.TryGetClient(clientId, out var client))
            {
                IWaitingClient<ITcpSessionClient, IReceiverResult> _waitClinet = client.CreateWaitingClient(new WaitingOptions
                {
                    FilterFunc = response =>
                    {
                        // Accepting every response means the first frame the client sends after
                        // this call is taken as the reply, whether or not it answers this command.
                        return true;
                    }
                });
                // Awaits the reply; if none arrives within 5000 ms the failure surfaces here as an
                // exception. Direct cast; a response whose RequestInfo is not BufferRequestInfo
                // throws InvalidCastException.
                return (BufferRequestInfo)(await _waitClinet.SendThenResponseAsync(buffer, 5000)).RequestInfo;
            }
            return new BufferRequestInfo();

        }
    }
}
