/*
 * Writes messages to Serilog's static Log.Logger, which until UseSerilogExtensions replaces it
 * discards every event, so that setup must run first for messages to reach the console and files.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Soltedex.IntelliBelt.Config;

namespace Soltedex.IntelliBelt.Serilog
{
    /// <summary>
    /// 日志帮助类，写入 Serilog 的全局日志
    /// </summary>
    public class SerilogHelper
    {
        public void Info(string msg)
        {
            Log.Information(msg);
        }
    }

    public static class SerilogExtensions
    {
        /// <summary>
        /// 配置 Serilog：输出到控制台，并按天写入 AppConfig.logPath 下的日志文件
        /// </summary>
        public static void UseSerilogExtensions(this IServiceProvider serviceProvider)
        {
            AppConfig appConfig = serviceProvider.GetRequiredService<AppConfig>();
            // Daily rolling puts the date between "log-" and ".txt", so each day gets its own
            // file.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console()
                .WriteTo.File(Path.Combine(appConfig.logPath, "log-.txt"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
    }
}
