/*
 * Runs a Fleck WebSocket server that keeps open browser connections in a caller-supplied list,
 * raises an event for each incoming text message, and broadcasts strings to every listed
 * connection. Init must be called before any connection is tracked; Fleck callbacks and PushMsg
 * may run on different threads, so every use of the list locks on the list itself.
 */
using System;
using System.Collections.Generic;
using Fleck;
using Soltedex.IntelliBelt.Serilog;
namespace Soltedex.IntelliBelt.WebSocket
{
    public class WebSocketHelper
    {
        /// <summary>
        /// The list belongs to the caller and is shared, so other code touching it should also lock
        /// on this same instance.
        /// </summary>
        private List<IWebSocketConnection> _sockets;
        private readonly SerilogHelper _logger;

        public delegate void ReceivedMessageRequestInfo(string msg);

        public event ReceivedMessageRequestInfo ReceivedMessageRequestInfoEvent;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serilogHelper">日志</param>
        /// <param name="sockets">websocket连接集合</param>
        public WebSocketHelper(SerilogHelper serilogHelper, List<IWebSocketConnection> sockets)
        {
            _logger = serilogHelper;
            _sockets = sockets;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="port">开放端口号</param>
        public void Init(int port)
        {
            var server = new WebSocketServer($"ws://0.0.0.0:{port}", true);
            server.Start(socket =>
            {
                socket.OnOpen = () =>   //当浏览器与服务端建立连接后
                {
                    var ip = socket.ConnectionInfo;
                    _logger.Info("WebSocket Open!");
                    lock (_sockets) _sockets.Add(socket);
                };
                socket.OnClose = () =>  //当浏览器与服务端 断开连接后
                {
                    _logger.Info("WebSocket Close!");
                    lock (_sockets) _sockets.Remove(socket);
                };
                socket.OnMessage = message =>  //接收浏览器消息
                {
                    // Messages are dropped when no handler is subscribed.
                    ReceivedMessageRequestInfoEvent?.Invoke(message);
                };
            });
        }

        /// <summary>
        /// 推送信息
        /// </summary>
        /// <param name="msg">前端可以识别的json数据</param>
        public void PushMsg(string msg)
        {
            try
            {
                // 浏览器的接入与断开在别的线程上，推送遍历连接集合的快照
                IWebSocketConnection[] sockets;
                lock (_sockets) sockets = _sockets.ToArray();
                // With three open connections, msg is sent and logged three times; with none,
                // nothing is sent or logged.
                foreach (var socket in sockets)
                {
                    socket.Send(msg);
                    _logger.Info("WebSocket推送信息:" + msg);
                }
            }
            catch (Exception e)
            {
                // Failures are logged at Info level and not rethrown.
                _logger.Info("WebSocket推送信息异常:" + e.Message);
            }
        }
    }
}
