using TouchSocket.Core;

namespace Soltedex.IntelliBelt.Socket.Adapter
{
    /// <summary>
    /// 数据内容
    /// </summary>
    public class BufferRequestInfo : IRequestInfo
    {
        /// <summary>
        /// 命令头
        /// </summary>
        public byte header { get; internal set; }
        /// <summary>
        /// 终端类型  0：IDU  1：ODU
        /// </summary>
        public byte terminalType { get; internal set; }
        /// <summary>
        /// 终端地址
        /// </summary>
        public string terminalAddr { get; internal set; }
        /// <summary>
        /// 命令流水号,默认0不可变
        /// </summary>
        public int serialNumber { get; internal set; }
        /// <summary>
        /// 识别码：0x01：主机,0x02：网关,0x09:WiFi模块,0x11-0x1F：设备
        /// </summary>
        public int identCode { get; internal set; }
        /// <summary>
        /// 目标类型：0x00，0x01：主机,0x02：网关,0x09:WiFi模块,0x11-0x1F：设备
        /// </summary>
        public int objType { get; internal set; }
        /// <summary>
        /// 数据内容长度
        /// </summary>
        public int contentLen { get; internal set; }
        /// <summary>
        /// 指令内容
        /// </summary>
        public string content { get; internal set; }
        /// <summary>
        /// 包体
        /// </summary>
        public byte[] body { get; internal set; }
        /// <summary>
        /// 校验位
        /// </summary>
        public byte checkBit { get; internal set; }
        /// <summary>
        /// 尾部
        /// </summary>
        public byte tail { get; internal set; }
        /// <summary>
        /// 内容
        /// </summary>
        public ByteBlock buffer { get; internal set; }
    }
}
