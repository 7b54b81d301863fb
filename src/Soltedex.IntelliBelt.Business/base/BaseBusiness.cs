/*
 * Shared base for the terminal message handlers. It holds the logger, configuration, byte/string
 * converter and WebSocket pusher, and it builds outgoing frames. A handler fills a ResponsePack,
 * passes it to GetMessagePack to get the wire bytes, and sends them. Inbound frames go to the
 * abstract BufferAnalysis and ResponseHandle overrides. GetJsonStr and GetObjectTypeStr format
 * inbound data for the WebSocket and the log.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Soltedex.IntelliBelt.Common;
using Soltedex.IntelliBelt.Config;
using Soltedex.IntelliBelt.Serilog;
using Soltedex.IntelliBelt.Socket;
using Soltedex.IntelliBelt.Socket.Adapter;
using Soltedex.IntelliBelt.WebSocket;
using System;
using TouchSocket.Sockets;

namespace Soltedex.IntelliBelt.Business.@base
{
    /// <summary>
    /// Fields with initializers keep their defaults unless the caller sets them, but terminalAddr,
    /// identCode, contentLen and content must be set before GetMessagePack. checkBit is not read
    /// there, because the checksum is computed when the frame is built.
    /// </summary>
    public class ResponsePack
    {
        /// <summary>
        /// 包头 0x68
        /// </summary>
        public byte header = 0x68;
        /// <summary>
        /// 终端地址类型 0x52 本地址，0x41 组播地址，0x42 广播地址
        /// </summary>
        public byte terminalType = 0x52;
        /// <summary>
        /// 终端地址
        /// </summary>
        public byte[] terminalAddr { get; set; }
        /// <summary>
        /// 序列号，统一指定 0x01
        /// </summary>
        public byte serialNumber = 0x01;
        /// <summary>
        /// 应答指令识别码
        /// </summary>
        public byte identCode { get; set; }
        /// <summary>
        /// 对象类型 0x00 终端，0x01 #1 读写器，0x02 #2 读写器，0x03 #3 读写器
        /// </summary>
        public byte objType = 0x00;
        /// <summary>
        /// 数据域长度
        /// </summary>
        public byte contentLen { get; set; }
        /// <summary>
        /// 数据域
        /// </summary>
        public byte[] content { get; set; }
        /// <summary>
        /// 校验位
        /// </summary>
        public byte checkBit { get; set; }
        /// <summary>
        /// 包尾 0x16;
        /// </summary>
        public byte tail = 0x16;
    }

    public abstract class BaseBusiness
    {
        public SerilogHelper _logger;
        public AppConfig _appConfig;
        public StringChange _stringChange;
        public WebSocketHelper _webSocket;
        public BaseBusiness(SerilogHelper logger, AppConfig appConfig, StringChange stringChange, WebSocketHelper webSocket)
        {
            _logger = logger;
            _appConfig = appConfig;
            _stringChange = stringChange;
            _webSocket = webSocket;
        }

        /// <summary>
        /// 创建应答报文
        /// </summary>
        /// <param name="packInfo"></param>
        /// <returns></returns>
        public byte[] GetMessagePack(ref ResponsePack packInfo)
        {
            /* 
                包头: 1byte
                终端地址类型 : 1byte // 0x52 本地址，0x41 组播地址，0x42 广播地址
                终端地址:  2byte // 终端默认地址是 00FFH
                序列号 : 1byte // 统一指定 0x01
                应答指令识别码: 1byte // 9个指令
                对象类型: 1byte // 一般默认为0x00 终端
                数据域长度: 1byte
                数据域: dynamic  // 有多少个读写器，这个数据域就是多少个字节
                校验位: 1byte // 1 字节数据，取从包头到校验和为止的所有内容进行加和运算后才删除进位的结果
                包尾: 1byte 
             */
            var length = packInfo.contentLen + 10;
            int index = 0;
            byte[] responsePack = new byte[length];
            responsePack[index++] = packInfo.header;
            responsePack[index++] = packInfo.terminalType;
            // Exactly two address bytes are copied; a shorter terminalAddr makes Array.Copy throw.
            Array.Copy(packInfo.terminalAddr, 0, responsePack, index, 2);
            index += 2;
            responsePack[index++] = packInfo.serialNumber;
            responsePack[index++] = packInfo.identCode;
            responsePack[index++] = packInfo.objType;
            responsePack[index++] = packInfo.contentLen;
            // contentLen, not content.Length, decides how many bytes are copied, so content must
            // hold at least that many.
            Array.Copy(packInfo.content, 0, responsePack, index, packInfo.contentLen);
            index += packInfo.contentLen;

            //校验数据
            byte[] messages = new byte[length - 2];
            Array.Copy(responsePack, 0, messages, 0, messages.Length);
            responsePack[index++] = this._stringChange.CalculateChecksum(messages);
            responsePack[index++] = packInfo.tail;
            return responsePack;
        }

        public abstract void BufferAnalysis(TcpSessionClient client, BufferRequestInfo requestInfo, long bodyLength);

        public abstract void ResponseHandle(TcpSessionClient client, BufferRequestInfo requestInfo);

        #region
        /// <summary>
        /// Copies the request fields unchanged into a flat JSON object together with the session
        /// id. The body bytes are not included.
        /// </summary>
        public void GetJsonStr(string clientId, BufferRequestInfo requestInfo, out string jsonStr)
        {
            /*组装json */
            var jsonObj = new JObject();
            jsonObj["clientId"] = clientId;
            jsonObj["terminalAddr"] = requestInfo.terminalAddr;
            jsonObj["identCode"] = requestInfo.identCode;
            jsonObj["objType"] = requestInfo.objType;
            jsonObj["contentLen"] = requestInfo.contentLen;
            jsonObj["content"] = requestInfo.content;
            jsonStr = jsonObj.ToString();
        }

        /// <summary>
        /// 0 maps to the terminal label. Any other value is written in decimal before the reader
        /// label, so 2 gives "2#读写器".
        /// </summary>
        public void GetObjectTypeStr(int objTypeByte, out string objTypeStr)
        {
            if (objTypeByte == 0x00)
            {
                objTypeStr = "终端设备";
            }
            else
            {
                objTypeStr = "" + objTypeByte + "#读写器";
            }
        }


        #endregion
    }
}
