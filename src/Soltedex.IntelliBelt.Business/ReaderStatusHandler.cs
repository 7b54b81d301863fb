/*
 * Processes status reports from a terminal. It logs each reader's online state and forwards the
 * report as JSON to the WebSocket. It then renames the TCP session to the configured terminal
 * code. ResponseHandle acknowledges the report with a one-byte frame.
 */
using Soltedex.IntelliBelt.Business.@base;
using Soltedex.IntelliBelt.Common;
using Soltedex.IntelliBelt.Config;
using Soltedex.IntelliBelt.Serilog;
using Soltedex.IntelliBelt.Socket.Adapter;
using Soltedex.IntelliBelt.WebSocket;
using System;
using TouchSocket.Sockets;

namespace Soltedex.IntelliBelt.Business
{
    public class ReaderStatusHandler : BaseBusiness
    {
        public ReaderStatusHandler(SerilogHelper logger, AppConfig appConfig, StringChange stringChange, WebSocketHelper webSocket) : base(logger, appConfig, stringChange, webSocket)
        {
        }

        public override void BufferAnalysis(TcpSessionClient client, BufferRequestInfo requestInfo, long bodyLength)
        {
            _logger.Info($"{client.Id}链接收到终端{requestInfo.terminalAddr}上报的状态信息：{requestInfo.content}");
            try
            {
                // Each of the first contentLen body bytes is one reader's status, numbered from 1.
                // A value of 0x01 is logged as online and any other value as offline.
                for (int i = 0; i < requestInfo.contentLen; i++)
                {
                    int status = requestInfo.body[i];
                    _logger.Info($"{i + 1}#读写器状态:{(status == 0x01 ? "在线" : "离线")}");
                }

                GetJsonStr(client.Id, requestInfo, out var jsonStr);
                _webSocket.PushMsg(jsonStr);

                //挂载终端编码
                if (client.Id != _appConfig.terminalCode)
                {
                    _logger.Info("更新连接 Id:" + client.Id + "==>" + _appConfig.terminalCode);
                    // Blocks until the id change completes. Any exception here or above is logged
                    // without its details and is not rethrown.
                    client.ResetIdAsync(_appConfig.terminalCode).Wait();
                }
            }
            catch (Exception)
            {
                _logger.Info("终端状态信息处理异常");
            }
        }

        public override void ResponseHandle(TcpSessionClient client, BufferRequestInfo requestInfo)
        {
            //返回应答
            ResponsePack responsePack = new ResponsePack()
            {
                terminalAddr = _stringChange.HexStrTorbytes(requestInfo.terminalAddr),
                identCode = Convert.ToByte(requestInfo.identCode),
                contentLen = 1,
                content = new byte[1] { 0x01 }
            };
            var buff = GetMessagePack(ref responsePack);
            _logger.Info("返回终端状态信息:" + _stringChange.bytesToHexStr(buff, buff.Length));
            client.SendAsync(buff);
        }
    }
}
