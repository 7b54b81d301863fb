using System;
using System.Buffers;
using TouchSocket.Core;
using Soltedex.IntelliBelt.Common;
using Soltedex.IntelliBelt.Serilog;

namespace Soltedex.IntelliBelt.Socket.Adapter
{
    /// <summary>
    /// 自定义数据请求适配器 解析自定义协议的数据包 这也是粘包与断包处理器
    /// 将原有的数据处理类型修改为BufferRequestInfo
    /// </summary>
    public class CustomDataHandlingAdapter:CustomDataHandlingAdapter<BufferRequestInfo>
    {
        private readonly SerilogHelper _logger;
        private readonly StringChange _stringChange;
        public CustomDataHandlingAdapter(SerilogHelper logger,StringChange stringChange)
        {
            _logger = logger;
            _stringChange = stringChange;
        }
        protected override FilterResult Filter<TReader>(ref TReader reader, bool beCached, ref BufferRequestInfo request)
        {
            // Set on every call, so the 5000 ms cache timeout holds for every connection that uses
            // this adapter.
            this.CacheTimeoutEnable = true;
            this.CacheTimeout = TimeSpan.FromMilliseconds(5000);
            try
            {
                // A frame is the 8-byte header, contentLen body bytes (header byte 7), the check byte
                // and the tail; until all of it is here, BytesRead 0 leaves the whole buffer cached
                // until more data arrives or the 5000 ms cache timeout drops it.
                if (reader.BytesRemaining < 8 || reader.BytesRemaining < reader.GetSpan(8)[7] + 10)//不满足命令头与终端的解析大小
                {
                    reader.BytesRead = 0;
                    return FilterResult.Cache;
                }
                else
                {
                    // This copies the buffered sequence from this frame on, so the log can include
                    // bytes past this frame's tail; the stored buffer keeps this frame alone.
                    var _bufferData = reader.Sequence.Slice(reader.BytesRead).ToArray();
                    _logger.Info("收到终端指令:" + _stringChange.bytesToHexStr(_bufferData, _bufferData.Length));
                    var _header = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    var _terminalType = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    byte[] _terminalAddr= reader.GetSpan(2).ToArray();
                    reader.Advance(2);
                    var _tempTerminalAddr = _stringChange.ConverToString(_terminalAddr);
                    var _serialNumber = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    var _identCode = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    var _objType = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    var _contentLen = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    // contentLen is one byte, so a body is 0 to 255 bytes and a frame is
                    // contentLen + 10 bytes long.
                    var _body = reader.GetSpan(_contentLen).ToArray();
                    reader.Advance(_contentLen);
                    var _tempBody = _stringChange.ConverToString(_body);

                    var _tempCheckBit = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    var _tail = reader.GetSpan(1).ToArray()[0];
                    reader.Advance(1);

                    //根据检验位_tempCheckBit进行校验 
                    //校验数据长度
                    var _tempCheckData= new byte[_contentLen + 8];
                    // The checksum covers the first contentLen + 8 bytes, i.e. everything before
                    // the check byte; with contentLen 3 that is 11 bytes.
                    Array.Copy(_bufferData, 0, _tempCheckData, 0, _tempCheckData.Length);
                    var _checkSumByte = _stringChange.CalculateChecksum(_tempCheckData);
                    if(_checkSumByte != _tempCheckBit)
                    {
                        _logger.Info("指令校验失败:" + _stringChange.bytesToHexStr(_bufferData, _bufferData.Length));
                        // A failed checksum returns Cache with the frame read, so it is dropped and
                        // the bytes after it wait for the next call.
                        return FilterResult.Cache;
                    }
                    request = new BufferRequestInfo
                    {
                        header = _header,
                        terminalType = _terminalType,
                        terminalAddr = _tempTerminalAddr,
                        serialNumber = _serialNumber,
                        identCode = _identCode,
                        objType = _objType,
                        contentLen = _contentLen,
                        content = _tempBody,
                        body = _body,
                        checkBit = _tempCheckBit,
                        tail = _tail,
                        buffer = new ByteBlock(_bufferData[..(_contentLen + 10)])
                    };
                    return FilterResult.Success;
                }
            }
            catch(Exception)
            {
                return FilterResult.Cache;
            }
        }
    }
}
