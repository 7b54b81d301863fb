namespace Soltedex.IntelliBelt.Model
{
    /// <summary>
    /// 下发指令识别码
    /// </summary>
    public enum ReaderCommandidentCodeEnum
    {
        /// <summary>
        /// 参数设置，终端的设置应答也用此识别码
        /// </summary>
        参数设置 = 0x32,
    }
}
