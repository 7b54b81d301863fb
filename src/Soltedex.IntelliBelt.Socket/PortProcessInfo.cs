/*
 * Holds one row of port usage built by PortHelper: the queried port, the owning process name and
 * PID, both connection ends, and the state.
 */
namespace Soltedex.IntelliBelt.Socket
{
    public class PortProcessInfo
    {
        public int Port { get; set; }
        public string ProcessName { get; set; }
        public int Pid { get; set; }
        public string LocalAddress { get; set; }
        public string RemoteAddress { get; set; }
        public string State { get; set; }

        public override string ToString()
        {
            return $"端口:{Port} | 程序:{ProcessName} | PID:{Pid} | {LocalAddress}->{RemoteAddress} | 状态:{State}";
        }
    }
}
