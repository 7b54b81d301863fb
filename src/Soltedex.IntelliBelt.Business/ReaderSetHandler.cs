/*
 * Sends a parameter-setting frame built from a hex string to one reader and reports the reply to
 * the WebSocket. SendSetBuffer frames readerCommand's hex content with the inherited
 * GetMessagePack and awaits the reply from TcpServer. For acknowledgement replies it records a
 * success or failure flag. Otherwise it keeps the body as hex and hands it to
 * ReaderBufferHandler's parsers. BufferAnalysis handles setting replies that arrive as ordinary
 * reports and only logs them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Soltedex.IntelliBelt.Business.@base;
using Soltedex.IntelliBelt.Common;
using Soltedex.IntelliBelt.Config;
using Soltedex.IntelliBelt.Model;
using Soltedex.IntelliBelt.Serilog;
using Soltedex.IntelliBelt.Socket;
using Soltedex.IntelliBelt.Socket.Adapter;
using Soltedex.IntelliBelt.WebSocket;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using TouchSocket.Sockets;

namespace Soltedex.IntelliBelt.Business
{
    public class ReaderSetHandler : BaseBusiness
    {
        readonly TcpServer _tcpServer;
        readonly ReaderBufferHandler _readerBufferHandler;

        public ReaderSetHandler(SerilogHelper logger, AppConfig appConfig, StringChange stringChange, WebSocketHelper webSocket, TcpServer tcpServer, ReaderBufferHandler readerBufferHandler) : base(logger, appConfig, stringChange, webSocket)
        {
            _tcpServer = tcpServer;
            _readerBufferHandler = readerBufferHandler;
        }


        /// <summary>
        /// Catches its own exceptions and always ends by pushing readerCommand, so callers learn
        /// the outcome from the WebSocket message rather than from the call.
        /// </summary>
        public async void SendSetBuffer(ReaderCommand readerCommand)
        {
            try
            {
                byte[] terminalAddrBytes = _stringChange.HexStrTorbytes(readerCommand.terminalAddr);
                byte objType = Convert.ToByte(readerCommand.objType);
                // readerCommand.content must be a hex string. Convert.ToByte below throws
                // OverflowException if it decodes to more than 255 bytes, and that lands in the
                // catch.
                byte[] contentBytes = _stringChange.HexStrTorbytes(readerCommand.content);
                //构建应答包
                var responsePack = new ResponsePack()
                {
                    terminalAddr = terminalAddrBytes,
                    identCode = (byte)ReaderCommandidentCodeEnum.参数设置,
                    objType = objType,
                    contentLen = Convert.ToByte(contentBytes.Length),
                    content = contentBytes,
                };
                var buff = GetMessagePack(ref responsePack);
                var requestInfo = await _tcpServer.SendMsgToClient(readerCommand.clientId, buff);

                #region 写入参数处理
                this.GetObjectTypeStr(requestInfo.objType, out var objTypeStr);
                List<byte> setByteLists = new List<byte> {
                0x42,
                0x53,
                0xBF,
                0x5F,
             };
                // Replies whose body[3] is one of these four bytes are acknowledgements: body[4]
                // of 0x00 means success, and any other value means failure.
                if (setByteLists.Contains(requestInfo.body[3]))
                {
                    _logger.Info(objTypeStr + "设置：" + (requestInfo.body[4] == 0x00 ? "成功" : "失败"));
                    readerCommand.content = (requestInfo.body[4] == 0x00 ? "成功" : "失败");
                }
                else
                {
                    // Other replies keep the whole body as hex text in content, and the parsers
                    // below add to paramInfo. A body[3] matching none of the three leaves only the
                    // hex dump.
                    readerCommand.content = _stringChange.bytesToHexStr(requestInfo.body, requestInfo.body.Length);
                    if (requestInfo.body[3] == 0x72)
                    {
                        _readerBufferHandler.ReaderPowerAnalysis(requestInfo, ref readerCommand);
                    }
                    else if (requestInfo.body[3] == 0x70)
                    {
                        _readerBufferHandler.ReaderVersionAnalysis(requestInfo, ref readerCommand);
                    }
                    else if (requestInfo.body[3] == 0x90)
                    {
                        _readerBufferHandler.ReaderTempAnalysis(requestInfo, ref readerCommand);
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                _logger.Info("设置指令下发异常：" + e.Message);
                readerCommand.content = "下发异常:" + e.Message;
            }
            _webSocket.PushMsg(JsonConvert.SerializeObject(readerCommand, Formatting.Indented));
        }

        public override void BufferAnalysis(TcpSessionClient client, BufferRequestInfo requestInfo, long bodyLength)
        {
            try
            {
                _logger.Info($"{client.Id}链接收到终端{requestInfo.terminalAddr}返回的设置信息：{requestInfo.content}");
                // Only bodies starting with 0x01 are reported, as success when content is exactly
                // "01". Any failure is rethrown as an InvalidOperationException with the inner
                // message.
                if (requestInfo.body[0] == 0x01)
                {
                    this.GetObjectTypeStr(requestInfo.objType, out var objTypeStr);
                    _logger.Info(objTypeStr + "设置：" + (requestInfo.content == "01" ? "成功" : "失败"));
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("终端设置返回信息处理异常:" + e.Message);
            }
        }

        public override void ResponseHandle(TcpSessionClient client, BufferRequestInfo requestInfo)
        {

        }
    }
}
