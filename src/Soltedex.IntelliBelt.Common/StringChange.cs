using System;
using System.Text;

namespace Soltedex.IntelliBelt.Common
{
    /// <summary>
    /// 报文字节与字符串之间的转换
    /// </summary>
    public class StringChange
    {
        /// <summary>
        /// 十六进制字符串转字节数组，如 "00FF" 转为 00 FF
        /// </summary>
        public byte[] HexStrTorbytes(string hexStr)
        {
            return Convert.FromHexString(hexStr);
        }

        /// <summary>
        /// 取前 length 个字节转为十六进制字符串，不带分隔符
        /// </summary>
        public string bytesToHexStr(byte[] bytes, int length)
        {
            return Convert.ToHexString(bytes, 0, length);
        }

        /// <summary>
        /// 整个字节数组转为十六进制字符串
        /// </summary>
        public string ConverToString(byte[] bytes)
        {
            return bytesToHexStr(bytes, bytes.Length);
        }

        /// <summary>
        /// 字节数组转为 ASCII 字符串
        /// </summary>
        public string ToAsciiString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// 校验和：所有字节相加后删除进位
        /// </summary>
        public byte CalculateChecksum(byte[] bytes)
        {
            byte sum = 0;
            foreach (var b in bytes)
            {
                sum += b;
            }
            return sum;
        }
    }
}
