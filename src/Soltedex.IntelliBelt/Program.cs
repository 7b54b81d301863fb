/*
 * Starts a reader gateway: it builds a dependency-injection container, then starts a TCP server
 * and a WebSocket server on ports taken from AppConfig. Text messages from the WebSocket side are
 * parsed as JSON into ReaderCommand objects and passed to a reader handler. Binary requests from
 * the TCP side go to a BaseBusiness handler chosen by identCode. Handlers are resolved from the
 * static ServiceProvider inside the event callbacks, so registration must finish before either
 * server raises events.
 */
using Fleck;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Soltedex.IntelliBelt.Business;
using Soltedex.IntelliBelt.Business.@base;
using Soltedex.IntelliBelt.Config;
using Soltedex.IntelliBelt.Model;
using Soltedex.IntelliBelt.Serilog;
using Soltedex.IntelliBelt.Socket;
using Soltedex.IntelliBelt.Socket.Adapter;
using Soltedex.IntelliBelt.WebSocket;
using System.Reflection;
using System.Text.Json;
using TouchSocket.Sockets;

namespace Soltedex.IntelliBelt
{
    class Program
    {
        /// <summary>
        /// Static so the event lambdas in Main can resolve handlers when a message arrives rather
        /// than at startup.
        /// </summary>
        public static IServiceProvider ServiceProvider;

        static async Task Main(string[] args)
        {
            // Setup DI container
            var services = new ServiceCollection();
            ConfigureServices(services);

            // Build service provider
            ServiceProvider = services.BuildServiceProvider();
            // Called on the built provider, so it must follow BuildServiceProvider and precede
            // resolving SerilogHelper for logging.
            ServiceProvider.UseSerilogExtensions();
            AppConfig appConfig = ServiceProvider.GetService<AppConfig>();
            SerilogHelper log = ServiceProvider.GetService<SerilogHelper>();

            log.Info($"系统启动成功,日志存放位置:" + appConfig.logPath);
            TcpServer _server = ServiceProvider.GetService<TcpServer>();
            _server.Init(appConfig.listernTcpPort);

            WebSocketHelper _websocket = ServiceProvider.GetService<WebSocketHelper>();
            _websocket.Init(appConfig.listernWebSocketPort);
            // Dispatches on identCode: 参数设置 sends settings through ReaderSetHandler, 112 calls
            // ReaderBufferHandler.GetReaderParams, and any other code is logged but otherwise
            // ignored.
            _websocket.ReceivedMessageRequestInfoEvent += (msg) =>
            {
                log.Info($"收到服务端下发的设置信息：{msg}");
                ReaderCommand? readerCommand = JsonSerializer.Deserialize<ReaderCommand>(msg);//json转换
                if (readerCommand.identCode == (int)ReaderCommandidentCodeEnum.参数设置)
                {
                    ReaderSetHandler readerSetHandler = ServiceProvider.GetService<ReaderSetHandler>();
                    //向读卡器发送设置信息
                    readerSetHandler.SendSetBuffer(readerCommand);
                }
                else if (readerCommand.identCode == 112)
                {
                    ReaderBufferHandler readerBufferHandler = ServiceProvider.GetService<ReaderBufferHandler>();
                    readerBufferHandler.GetReaderParams(readerCommand);
                }
            };
            // Codes outside 参数设置, 48 and 49 leave _business null, so those requests are dropped
            // without a reply.
            _server.ReceivedBufferRequestInfoEvent += (client, requestInfo) =>
             {
                 BaseBusiness _business = null;
                 switch (requestInfo.identCode)
                 {
                     case (int)ReaderCommandidentCodeEnum.参数设置:
                         _business = ServiceProvider.GetService<ReaderSetHandler>();
                         break;
                     case 48:
                         _business = ServiceProvider.GetService<ReaderStatusHandler>();
                         break;
                     case 49:
                         _business = ServiceProvider.GetService<ReaderBufferHandler>();
                         break;
                 }
                 if (_business != null)
                 {
                     // Runs the reply and the buffer analysis concurrently on the same singleton
                     // handler; Parallel.Invoke returns only after both finish, so this callback
                     // waits for both.
                     Parallel.Invoke(
                            () => _business.ResponseHandle(client, requestInfo),
                             () => _business.BufferAnalysis(client, requestInfo, requestInfo.buffer.Length)
                        );
                 }
             };

            // Prevents the application from exiting immediately.
            Task.Delay(-1).Wait();
        }
        private static void ConfigureServices(IServiceCollection services)
        {
            // The factory runs once, on first resolution, so reloadOnChange does not update an
            // AppConfig object that has already been bound.
            services.AddSingleton<AppConfig>(provider =>
            {
                IConfigurationBuilder builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                var config = builder.Build();
                var appConfig = config.GetSection("AppConfig").Get<AppConfig>();
                return appConfig;
            });
            // One shared connection list for the whole process, since it is registered as a
            // singleton.
            services.AddSingleton<List<IWebSocketConnection>>();

            Assembly[] assemblies = new[]
                {
                    Assembly.LoadFrom("Soltedex.IntelliBelt.Business.dll"),
                    Assembly.LoadFrom("Soltedex.IntelliBelt.Socket.dll"),
                    Assembly.LoadFrom("Soltedex.IntelliBelt.Common.dll"),
                };

            // Registers every class in the three loaded assemblies as a singleton, both under its
            // own type and under each interface it implements.
            services.Scan(scan => scan
            .FromAssemblies(assemblies)
            .AddClasses()
            .AsImplementedInterfaces()
            .AsSelf()
            .WithSingletonLifetime()
            );
            services.AddSingleton<TcpService>();
            services.AddSingleton<SerilogHelper>();
            services.AddSingleton<WebSocketHelper>();

        }
    }
}
