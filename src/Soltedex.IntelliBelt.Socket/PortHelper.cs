/*
 * Finds the processes that use a given port by running the operating system's own tools and
 * parsing their text output into PortProcessInfo records. GetProcessByPort picks lsof on macOS and
 * Linux, or netstat followed by tasklist on Windows, and throws PlatformNotSupportedException on
 * any other platform; the other public methods all start from that list. A failure while starting
 * or reading a tool is written to standard error, and the caller gets whatever list was built so
 * far, which on Windows is always empty because results are assembled only at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Soltedex.IntelliBelt.Socket
{
    public static class PortHelper
    {
        public static List<PortProcessInfo> GetProcessByPort(int port)
        {
            // macOS and Linux share the lsof path, so the column layout parsed below has to hold
            // for both.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetProcessByPortUnix(port);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetProcessByPortWindows(port);
            }
            else
            {
                throw new PlatformNotSupportedException("不支持当前操作系统");
            }
        }

        /// <summary>
        /// macOS / Linux 使用 lsof 获取端口占用
        /// </summary>
        private static List<PortProcessInfo> GetProcessByPortUnix(int port)
        {
            var result = new List<PortProcessInfo>();

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "lsof",
                    Arguments = $"+c 0 -i :{port} -n -P",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(psi);
                // Standard output is read to the end before WaitForExit, so the child cannot stall
                // on a full output pipe while this thread waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // With no matching socket, only the header row or nothing is printed, and the
                // method returns an empty list.
                foreach (var line in lines.Skip(1)) // 跳过表头
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Index 8 is the ninth column, the NAME column holding the address, so shorter
                    // rows cannot be parsed and are skipped.
                    if (parts.Length < 9) continue;

                    // 示例输出: rider  20543 <user>  143u  IPv6  0t0  TCP *:skysd-hjtp (LISTEN)
                    var processName = parts[0];
                    var pidStr = parts[1];
                    var localAddr = parts[8];

                    // A row whose second column is not numeric has no usable PID and is skipped.
                    if (!int.TryParse(pidStr, out var pid)) continue;

                    var info = new PortProcessInfo
                    {
                        Port = port,
                        ProcessName = processName,
                        Pid = pid
                    };

                    ParseUnixConnection(localAddr, info);

                    // 检查是否有状态字段，如 (LISTEN)
                    var statePart = parts[^1];
                    // A TCP row ends with a state such as "(LISTEN)"; a row without one, for
                    // example "... UDP *:5000", ends with the address itself and is labelled
                    // LISTEN.
                    if (statePart.StartsWith('(') && statePart.EndsWith(')'))
                    {
                        info.State = statePart.Trim('(', ')');
                    }
                    else
                    {
                        info.State = "LISTEN";
                    }

                    result.Add(info);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("执行 lsof 失败: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// 解析类似 *:5000->10.0.0.1:52562 或 127.0.0.1:5000->[::1]:52562 的地址
        /// </summary>
        private static void ParseUnixConnection(string namePart, PortProcessInfo info)
        {
            int arrowIndex = namePart.IndexOf("->");
            if (arrowIndex > 0)
            {
                info.LocalAddress = namePart.Substring(0, arrowIndex);
                info.RemoteAddress = namePart[(arrowIndex + 2)..];
            }
            else
            {
                info.LocalAddress = namePart;
                info.RemoteAddress = "-"; // LISTEN 状态无远程地址
            }
        }

        /// <summary>
        /// Windows 使用 netstat + tasklist 获取端口信息
        /// </summary>
        private static List<PortProcessInfo> GetProcessByPortWindows(int port)
        {
            var result = new List<PortProcessInfo>();

            try
            {
                var portEntries = new List<(string Local, string Remote, string State, int Pid)>();

                // 第一步：获取所有连接信息
                var psi = new ProcessStartInfo
                {
                    FileName = "netstat",
                    Arguments = "-ano",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // netstat -ano lists every connection with numeric addresses and the owning PID,
                // so the port filter is applied here rather than by the tool.
                using var process = Process.Start(psi)!;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // The first four lines ahead of the data rows are skipped; rows with fewer than
                // four columns cannot hold both addresses and a PID.
                foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(4))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 4) continue;

                    var localAddrPort = parts[1];
                    var remoteAddrPort = parts[2];
                    // UDP rows have no state column, so a 4-column row is labelled LISTEN.
                    var state = parts.Length == 4 ? "LISTEN" : parts[3];
                    var pidStr = parts[^1];

                    // The PID is the last column; the default integer parse tolerates the trailing
                    // carriage return left by splitting on '\n' alone.
                    if (!int.TryParse(pidStr, out var pid)) continue;

                    // Taking the text after the last colon also handles IPv6, for example
                    // "[::]:5000" gives "5000". Either end matching the port counts, so outbound
                    // connections to that port are returned too.
                    var localPort = localAddrPort.Split(':').Last();
                    var remotePort = remoteAddrPort.Split(':').Last();

                    if (localPort == port.ToString() || remotePort == port.ToString())
                    {
                        portEntries.Add((localAddrPort, remoteAddrPort, state, pid));
                    }
                }

                // 第二步：获取进程名
                var pidToName = new Dictionary<int, string>();
                // /FO CSV /NH makes tasklist print quoted comma-separated rows without a header
                // row, which the parser below relies on.
                psi = new ProcessStartInfo
                {
                    FileName = "tasklist",
                    Arguments = "/FO CSV /NH",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var taskProcess = Process.Start(psi)!)
                {
                    string tasklistOutput = taskProcess.StandardOutput.ReadToEnd();
                    taskProcess.WaitForExit();

                    foreach (var line in tasklistOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Trimming removes the carriage return and the outer quotes, and splitting
                        // on the quote-comma-quote separator turns "\"app.exe\",\"1234\",..." into
                        // "app.exe", "1234", and so on. Index 1 is the PID; a repeated PID keeps
                        // the last name seen.
                        var trimmed = line.Trim().Trim('"');
                        var parts = trimmed.Split("\",\"", StringSplitOptions.None);
                        if (parts.Length >= 2 && int.TryParse(parts[1], out var pid))
                        {
                            pidToName[pid] = parts[0]; // 进程名
                        }
                    }
                }

                // 组装最终结果
                foreach (var (local, remote, state, pid) in portEntries)
                {
                    // A PID that tasklist did not report, for example one that exited between the
                    // two commands, is given the name "(未知)".
                    var name = pidToName.TryGetValue(pid, out var n) ? n : "(未知)";
                    result.Add(new PortProcessInfo
                    {
                        Port = port,
                        ProcessName = name,
                        Pid = pid,
                        LocalAddress = local,
                        RemoteAddress = remote,
                        State = state
                    });
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("查询失败: " + ex.Message);
            }

            return result;
        }
        public static bool IsIntelLocalPort(int port)
        {
            var list = GetProcessByPort(port);
            return list.Any(info => info.ProcessName.Contains("Soltedex.Intel", StringComparison.OrdinalIgnoreCase) &&
                                    IsLocalAddress(info.LocalAddress) &&
                                    (info.RemoteAddress == "-" || IsLocalAddress(info.RemoteAddress)));
        }

        private static bool IsLocalAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return false;
            return address.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase) ||
                   address.StartsWith("127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
                   address.StartsWith("*:", StringComparison.OrdinalIgnoreCase) ||
                   address.StartsWith("[::1]:", StringComparison.OrdinalIgnoreCase) ||
                   address.StartsWith("0.0.0.0:", StringComparison.OrdinalIgnoreCase);
        }
        public static string GetProcessNameByPort(int port)
        {
            var list = GetProcessByPort(port);
            // Returns null when no process uses the port; otherwise it takes the name from the
            // first row in the tool's output order.
            return list.FirstOrDefault()?.ProcessName;
        }

        public static void PrintPortInfo(int port)
        {
            var list = GetProcessByPort(port);
            if (list.Count == 0)
            {
                Console.WriteLine($"端口 {port} 没有被任何程序占用");
                return;
            }

            foreach (var info in list)
            {
                // Each line is formatted by PortProcessInfo.ToString.
                Console.WriteLine(info);
            }
        }
    }
}
