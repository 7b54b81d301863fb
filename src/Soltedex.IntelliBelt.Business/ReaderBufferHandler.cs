/*
 * Handles reader traffic on the TCP server. Unsolicited reports from a terminal are logged and
 * forwarded as JSON over the WebSocket. GetReaderParams queries a reader for its parameters: each
 * query is framed by the inherited GetMessagePack and sent through TcpServer.SendMsgToClient. The
 * reply body is then routed by its fourth byte to one of three parsers that fill
 * readerCommand.paramInfo. The parsers are public and ReaderSetHandler reuses them, so their
 * byte-offset rules apply to replies from both classes.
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
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Sockets;

namespace Soltedex.IntelliBelt.Business
{
    public class ReaderBufferHandler : BaseBusiness
    {
        readonly TcpServer _tcpServer;

        public ReaderBufferHandler(SerilogHelper logger, AppConfig appConfig, StringChange stringChange, WebSocketHelper webSocket, TcpServer tcpServer) : base(logger, appConfig, stringChange, webSocket)
        {
            _tcpServer = tcpServer;
        }

        /// <summary>
        /// The raw report is not parsed here; it is logged and pushed as the flat JSON built by
        /// GetJsonStr.
        /// </summary>
        public override void BufferAnalysis(TcpSessionClient client, BufferRequestInfo requestInfo, long bodyLength)
        {
            GetObjectTypeStr(requestInfo.objType, out var objTypeStr);
            _logger.Info($"{client.Id}链接收到终端{requestInfo.terminalAddr}上报的{objTypeStr}数据：{requestInfo.content}");

            GetJsonStr(client.Id, requestInfo, out var jsonStr);
            _webSocket.PushMsg(jsonStr);
        }

        /// <summary>
        /// No reply is sent for reports handled by this class.
        /// </summary>
        public override void ResponseHandle(TcpSessionClient client, BufferRequestInfo requestInfo)
        {
        }

        /// <summary>
        /// 获取读写器设备参数
        /// </summary>
        /// <returns></returns>
        public void GetReaderParams(ReaderCommand readerCommand)
        {
            try
            {
                byte[] terminalAddrBytes = _stringChange.HexStrTorbytes(readerCommand.terminalAddr);
                byte objType = Convert.ToByte(readerCommand.objType);
                // The three requests run in list order, one at a time. Each reply is matched by
                // body[3], not by its position, so reordering the list changes only the order of
                // the queries.
                List<byte[]> getParamsLists = new List<byte[]> {
                    new byte[] { 0xAA, 0x55, 0x01, 0x70, 0x02, 0x73, 0x0D },
                    new byte[] { 0xAA, 0x55, 0x00, 0x72, 0x72, 0x0D },
                    new byte[] { 0xAA, 0x55, 0x00, 0x90, 0x90, 0x0D }
                };
                getParamsLists.ForEach(x =>
                {
                    // .Result blocks this thread until the reply arrives. An exception there
                    // leaves the loop, skips the remaining requests and lands in the catch below.
                    var requestInfo = GetReaderParam(readerCommand.clientId, terminalAddrBytes, objType, x).Result;
                    // Replies whose body has three bytes or fewer have no type byte at index 3 and
                    // are ignored.
                    if (requestInfo.body.Length > 3)
                    {
                        if (requestInfo.body[3] == 0x70)
                        {
                            ReaderVersionAnalysis(requestInfo, ref readerCommand);
                        }
                        else if (requestInfo.body[3] == 0x72)
                        {
                            ReaderPowerAnalysis(requestInfo, ref readerCommand);
                        }
                        else if (requestInfo.body[3] == 0x90)
                        {
                            ReaderTempAnalysis(requestInfo, ref readerCommand);
                        }
                    }
                    // Waits one second after every request, including the last, so the whole call
                    // takes at least three seconds.
                    Thread.Sleep(1000);
                });

                readerCommand.content = "获取设备参数成功";
            }
            catch (Exception e)
            {
                _logger.Info("获取设备参数异常：" + e.Message);
                readerCommand.content = "获取设备参数异常:" + e.Message;
            }

            // Runs after both success and failure, so readerCommand is always pushed, with content
            // holding either the success text or the error message.
            _webSocket.PushMsg(JsonConvert.SerializeObject(readerCommand, Formatting.Indented));
        }


        /// <summary>
        /// 异步读取设备参数
        /// </summary>
        /// <returns></returns>
        public async Task<BufferRequestInfo> GetReaderParam(string clientId, byte[] terminalAddrBytes, byte objType, byte[] buffer)
        {
            try
            {
                //构建应答包
                var responsePack = new ResponsePack()
                {
                    terminalAddr = terminalAddrBytes,
                    identCode = (byte)ReaderCommandidentCodeEnum.参数设置,
                    objType = objType,
                    contentLen = (byte)buffer.Length,
                    content = buffer,
                };
                // contentLen is the (byte) cast of buffer.Length, so buffers must be at most 255
                // bytes. The three query frames used here are 6 or 7 bytes.
                var buff = GetMessagePack(ref responsePack);
                var requestInfo = await _tcpServer.SendMsgToClient(clientId, buff);

                if (requestInfo == null)
                {
                    throw new ArgumentNullException("requestInfo为空");
                }
                return requestInfo;
            }
            catch (Exception e)
            {
                // Every failure, including a null reply, reaches the caller as an
                // InvalidOperationException that carries only the inner message and not the inner
                // exception.
                throw new InvalidOperationException(e.Message ?? "");
            }
        }

        /// <summary>
        /// 处理功率读取
        /// </summary>
        /// <param name="requestInfo"></param>
        public void ReaderPowerAnalysis(BufferRequestInfo requestInfo, ref ReaderCommand readerCommand)
        {
            // body[2] is used as the byte count of the data starting at offset 5. That data is
            // read in 5-byte groups: antenna number, two-byte read power, two-byte write power.
            // For example, a count of 10 yields two antennas.
            int antPowerCount = requestInfo.body[2];
            byte[] countBytes = requestInfo.body.Skip(5).Take(antPowerCount).ToArray();
            // Replaces any earlier list, so only the antennas from this reply are kept.
            readerCommand.paramInfo.antPowers = new List<AntPowerInfo>();
            for (int i = 0; i < antPowerCount; i += 5)
            {
                AntPowerInfo antPowerInfo = new AntPowerInfo();
                var powerBytes = countBytes.Skip(i).Take(5).ToArray();
                antPowerInfo.ant = powerBytes[0];
                byte[] readPowerBytes = powerBytes.Skip(1).Take(2).ToArray();
                // The two bytes are turned into hex text and parsed in base 16, so the first byte
                // is the high byte. The result is divided by 100 with integer division: 0x0BB8 =
                // 3000 gives 30, and 3099 would also give 30.
                antPowerInfo.readPower = Convert.ToInt32(_stringChange.bytesToHexStr(readPowerBytes, readPowerBytes.Length), 16) / 100;
                byte[] writePowerBytes = powerBytes.Skip(3).Take(2).ToArray();
                antPowerInfo.writePower = Convert.ToInt32(_stringChange.bytesToHexStr(writePowerBytes, writePowerBytes.Length), 16) / 100;
                _logger.Info($"{antPowerInfo.ant}#天线,读取功率:{antPowerInfo.readPower};写入功率:{antPowerInfo.writePower}");
                readerCommand.paramInfo.antPowers.Add(antPowerInfo);
            }
        }

        /// <summary>
        /// 处理版本号读取
        /// </summary>
        /// <param name="requestInfo"></param>
        public void ReaderVersionAnalysis(BufferRequestInfo requestInfo, ref ReaderCommand readerCommand)
        {
            // Same length rule as the power parser: body[2] bytes starting at offset 5, decoded as
            // ASCII text.
            int versionCount = requestInfo.body[2];
            byte[] versionBytes = requestInfo.body.Skip(5).Take(versionCount).ToArray();
            readerCommand.paramInfo.readerVersion = _stringChange.ToAsciiString(versionBytes);
        }

        /// <summary>
        ///  处理温度读取
        /// </summary>
        /// <param name="requestInfo"></param>
        public void ReaderTempAnalysis(BufferRequestInfo requestInfo, ref ReaderCommand readerCommand)
        {
            // Only the single byte at offset 5 is read, so the stored value is a whole number from
            // 0 to 255.
            readerCommand.paramInfo.readerTemp = requestInfo.body[5];
            _logger.Info($"设备温度:{readerCommand.paramInfo.readerTemp}");
        }
    }
}
