// Stand-in for the TouchSocket library (namespace TouchSocket.Sockets), which no registry here serves.
// Own code written from this repo's callers, with only the members they use, over System.Net.Sockets.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TouchSocket.Core;

namespace TouchSocket.Sockets
{
    /// <summary>
    /// 监听地址，如 "0.0.0.0:7001"
    /// </summary>
    public class IPHost
    {
        public IPHost(string host)
        {
            EndPoint = IPEndPoint.Parse(host);
        }

        internal IPEndPoint EndPoint { get; }
    }

    public class ReceivedDataEventArgs : EventArgs
    {
        internal ReceivedDataEventArgs(IRequestInfo requestInfo)
        {
            RequestInfo = requestInfo;
        }

        public IRequestInfo RequestInfo { get; }
    }

    public interface ITcpSessionClient
    {
    }

    public interface IReceiverResult
    {
        IRequestInfo RequestInfo { get; }
    }

    public class WaitingOptions
    {
        /// <summary>
        /// 判断收到的请求是否为等待的响应
        /// </summary>
        public Func<IReceiverResult, bool> FilterFunc { get; set; }
    }

    public interface IWaitingClient<TClient, TResult>
    {
        /// <summary>
        /// 发送数据，返回之后第一个被 FilterFunc 接受的请求；超时则抛出 TimeoutException
        /// </summary>
        Task<TResult> SendThenResponseAsync(byte[] buffer, int millisecondsTimeout);
    }

    /// <summary>
    /// 按 Id 保存的在线连接
    /// </summary>
    public class TcpSessionClientCollection
    {
        private readonly Dictionary<string, TcpSessionClient> _clients = new Dictionary<string, TcpSessionClient>();
        private long _lastId;

        public bool TryGetClient(string id, out TcpSessionClient client)
        {
            lock (_clients)
            {
                return _clients.TryGetValue(id, out client);
            }
        }

        internal void Add(TcpSessionClient client)
        {
            lock (_clients)
            {
                do
                {
                    client.Id = (++_lastId).ToString();
                }
                while (!_clients.TryAdd(client.Id, client));
            }
        }

        internal void Remove(TcpSessionClient client)
        {
            lock (_clients)
            {
                if (_clients.TryGetValue(client.Id, out var current) && current == client)
                {
                    _clients.Remove(client.Id);
                }
            }
        }

        internal void Rename(TcpSessionClient client, string newId)
        {
            lock (_clients)
            {
                if (client.Id == newId)
                {
                    return;
                }
                if (_clients.ContainsKey(newId))
                {
                    throw new InvalidOperationException($"Id {newId} 已被其他连接占用");
                }
                _clients.Remove(client.Id);
                client.Id = newId;
                _clients.Add(newId, client);
            }
        }
    }

    public class TcpService
    {
        private TouchSocketConfig _config;

        public Func<TcpSessionClient, EventArgs, Task> Connecting { get; set; }
        public Func<TcpSessionClient, EventArgs, Task> Connected { get; set; }
        public Func<TcpSessionClient, EventArgs, Task> Closed { get; set; }
        public Func<TcpSessionClient, ReceivedDataEventArgs, Task> Received { get; set; }
        public TcpSessionClientCollection Clients { get; } = new TcpSessionClientCollection();

        /// <summary>
        /// Only stores the configuration and checks nothing: with no adapter factory set, the first
        /// accepted connection throws inside AcceptAsync and ends that listener's loop, while
        /// TouchSocket falls back to its normal adapter when none is set.
        /// </summary>
        public Task SetupAsync(TouchSocketConfig config)
        {
            _config = config;
            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            foreach (var host in _config.ListenIPHosts)
            {
                var listener = new TcpListener(host.EndPoint);
                listener.Start();
                _config.Container.Log(LogLevel.Info, $"开始监听 {host.EndPoint}");
                _ = AcceptAsync(listener);
            }
            return Task.CompletedTask;
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                var socket = await listener.AcceptSocketAsync();
                _ = RunAsync(new TcpSessionClient(this, socket, _config.AdapterFactory()));
            }
        }

        private async Task RunAsync(TcpSessionClient client)
        {
            // Connecting gets a plain EventArgs here, so a handler cannot refuse the connection or
            // pick its Id as TouchSocket's ConnectingEventArgs allows; the Id comes from the
            // counter in Clients.Add only afterwards.
            await (Connecting?.Invoke(client, EventArgs.Empty) ?? Task.CompletedTask);
            Clients.Add(client);
            await (Connected?.Invoke(client, EventArgs.Empty) ?? Task.CompletedTask);
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await client.Socket.ReceiveAsync(buffer, SocketFlags.None)) > 0)
                {
                    foreach (var request in client.Adapter.Input(buffer, count))
                    {
                        if (!client.TryCompleteWaiter(request))
                        {
                            await OnReceivedAsync(client, request);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _config.Container.Log(LogLevel.Debug, $"连接 {client.Id} 接收中断：{ex.Message}");
            }
            Clients.Remove(client);
            client.Socket.Dispose();
            await (Closed?.Invoke(client, EventArgs.Empty) ?? Task.CompletedTask);
        }

        private async Task OnReceivedAsync(TcpSessionClient client, IRequestInfo request)
        {
            try
            {
                await (Received?.Invoke(client, new ReceivedDataEventArgs(request)) ?? Task.CompletedTask);
            }
            catch (Exception ex)
            {
                _config.Container.Log(LogLevel.Error, $"连接 {client.Id} 处理接收数据异常：{ex}");
            }
        }
    }

    /// <summary>
    /// 服务端的一个连接
    /// </summary>
    public class TcpSessionClient : ITcpSessionClient
    {
        private readonly TcpService _service;
        private readonly List<(Func<IReceiverResult, bool> Filter, TaskCompletionSource<IReceiverResult> Result)> _waiters = new();

        internal TcpSessionClient(TcpService service, System.Net.Sockets.Socket socket, DataHandlingAdapter adapter)
        {
            _service = service;
            Socket = socket;
            Adapter = adapter;
            var remote = (IPEndPoint)socket.RemoteEndPoint;
            IP = remote.Address.ToString();
            Port = remote.Port;
        }

        internal System.Net.Sockets.Socket Socket { get; }
        internal DataHandlingAdapter Adapter { get; }

        public string Id { get; internal set; }
        public string IP { get; }
        public int Port { get; }

        public async Task SendAsync(byte[] buffer)
        {
            await Socket.SendAsync(buffer, SocketFlags.None);
        }

        /// <summary>
        /// 更换 Id；新 Id 已被其他连接占用时抛出异常
        /// </summary>
        public Task ResetIdAsync(string newId)
        {
            _service.Clients.Rename(this, newId);
            return Task.CompletedTask;
        }

        public IWaitingClient<ITcpSessionClient, IReceiverResult> CreateWaitingClient(WaitingOptions options)
        {
            return new WaitingClient(this, options);
        }

        /// <summary>
        /// 把请求交给第一个接受它的等待者
        /// </summary>
        internal bool TryCompleteWaiter(IRequestInfo request)
        {
            var result = new ReceiverResult(request);
            lock (_waiters)
            {
                int index = _waiters.FindIndex(w => w.Filter == null || w.Filter(result));
                if (index < 0)
                {
                    return false;
                }
                _waiters[index].Result.TrySetResult(result);
                _waiters.RemoveAt(index);
                return true;
            }
        }

        private class ReceiverResult : IReceiverResult
        {
            public ReceiverResult(IRequestInfo requestInfo)
            {
                RequestInfo = requestInfo;
            }

            public IRequestInfo RequestInfo { get; }
        }

        private class WaitingClient : IWaitingClient<ITcpSessionClient, IReceiverResult>
        {
            private readonly TcpSessionClient _client;
            private readonly WaitingOptions _options;

            public WaitingClient(TcpSessionClient client, WaitingOptions options)
            {
                _client = client;
                _options = options;
            }

            public async Task<IReceiverResult> SendThenResponseAsync(byte[] buffer, int millisecondsTimeout)
            {
                var waiter = (Filter: _options.FilterFunc, Result: new TaskCompletionSource<IReceiverResult>(TaskCreationOptions.RunContinuationsAsynchronously));
                lock (_client._waiters)
                {
                    _client._waiters.Add(waiter);
                }
                try
                {
                    await _client.SendAsync(buffer);
                    return await waiter.Result.Task.WaitAsync(TimeSpan.FromMilliseconds(millisecondsTimeout));
                }
                finally
                {
                    lock (_client._waiters)
                    {
                        _client._waiters.Remove(waiter);
                    }
                }
            }
        }
    }
}
