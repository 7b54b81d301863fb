// Stand-in for the TouchSocket library (namespace TouchSocket.Core), which no registry here serves.
// Own code written from this repo's callers, with only the members they use.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading.Tasks;
using TouchSocket.Sockets;

namespace TouchSocket.Core
{
    /// <summary>
    /// 适配器解析出的一个请求
    /// </summary>
    public interface IRequestInfo
    {
    }

    /// <summary>
    /// 一段字节数据
    /// </summary>
    public class ByteBlock
    {
        private readonly byte[] _buffer;

        public ByteBlock(byte[] buffer)
        {
            _buffer = buffer;
        }

        /// <summary>
        /// Length is the whole wrapped array here, while TouchSocket's ByteBlock reports the bytes
        /// written so far, which can be less than its capacity.
        /// </summary>
        public int Length => _buffer.Length;
    }

    /// <summary>
    /// Filter 的结果：Cache 保留读取器 BytesRead 起的字节等待后续数据，Success 交出一个请求
    /// </summary>
    public enum FilterResult
    {
        Cache,
        Success
    }

    public static class EasyTask
    {
        public static Task CompletedTask => Task.CompletedTask;
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    /// <summary>
    /// ConfigureContainer 交给回调的容器，这里只登记控制台日志
    /// </summary>
    public class Container
    {
        private LogLevel? _consoleLevel;

        public void AddConsoleLogger(LogLevel level)
        {
            _consoleLevel = level;
        }

        internal void Log(LogLevel level, string msg)
        {
            if (_consoleLevel is LogLevel min && level >= min)
            {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [TouchSocket] {level}: {msg}");
            }
        }
    }

    /// <summary>
    /// ConfigurePlugins 交给回调的插件管理器，本项目不使用插件
    /// </summary>
    public class PluginManager
    {
    }

    public class TouchSocketConfig
    {
        internal IPHost[] ListenIPHosts { get; private set; } = Array.Empty<IPHost>();
        internal Func<DataHandlingAdapter> AdapterFactory { get; private set; }
        internal Container Container { get; } = new Container();

        public TouchSocketConfig SetListenIPHosts(params IPHost[] hosts)
        {
            ListenIPHosts = hosts;
            return this;
        }

        public TouchSocketConfig SetTcpDataHandlingAdapter(Func<DataHandlingAdapter> adapterFactory)
        {
            AdapterFactory = adapterFactory;
            return this;
        }

        public TouchSocketConfig ConfigureContainer(Action<Container> action)
        {
            action(Container);
            return this;
        }

        public TouchSocketConfig ConfigurePlugins(Action<PluginManager> action)
        {
            // The callback gets a throwaway manager with no members, so nothing it does is kept;
            // TouchSocket's plugin manager keeps the plugins registered there.
            action(new PluginManager());
            return this;
        }
    }

    /// <summary>
    /// Filter 读取未处理字节的读取器
    /// </summary>
    public interface IBytesReader
    {
        long BytesRead { get; set; }
        long BytesRemaining { get; }
        ReadOnlySequence<byte> Sequence { get; }
        ReadOnlySpan<byte> GetSpan(int count);
        void Advance(int count);
    }

    internal struct BytesReader : IBytesReader
    {
        private readonly byte[] _data;

        public BytesReader(byte[] data)
        {
            _data = data;
            BytesRead = 0;
        }

        public long BytesRead { get; set; }
        public long BytesRemaining => _data.Length - BytesRead;
        public ReadOnlySequence<byte> Sequence => new ReadOnlySequence<byte>(_data);

        public ReadOnlySpan<byte> GetSpan(int count)
        {
            if (count > BytesRemaining)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "剩余字节不足");
            }
            return _data.AsSpan((int)BytesRead, count);
        }

        public void Advance(int count)
        {
            BytesRead += count;
        }
    }

    /// <summary>
    /// 每个连接一个的数据处理适配器
    /// </summary>
    public abstract class DataHandlingAdapter
    {
        internal abstract List<IRequestInfo> Input(byte[] data, int count);
    }

    /// <summary>
    /// 自定义数据处理适配器：缓存断包，拆分粘包
    /// </summary>
    public abstract class CustomDataHandlingAdapter<TRequest> : DataHandlingAdapter where TRequest : IRequestInfo
    {
        private byte[] _cache = Array.Empty<byte>();
        private DateTime _cacheTime;

        public bool CacheTimeoutEnable { get; set; }
        public TimeSpan CacheTimeout { get; set; }

        internal override List<IRequestInfo> Input(byte[] data, int count)
        {
            var requests = new List<IRequestInfo>();
            bool beCached = _cache.Length > 0;
            if (beCached && CacheTimeoutEnable && DateTime.UtcNow - _cacheTime > CacheTimeout)
            {
                _cache = Array.Empty<byte>();
                beCached = false;
            }
            byte[] unread = [.. _cache, .. data.AsSpan(0, count)];
            while (unread.Length > 0)
            {
                var reader = new BytesReader(unread);
                TRequest request = default;
                var result = Filter(ref reader, beCached, ref request);
                unread = unread[(int)reader.BytesRead..];
                beCached &= reader.BytesRead == 0;
                if (result != FilterResult.Success)
                {
                    break;
                }
                requests.Add(request);
            }
            // 缓存时间取缓存中最早字节到达的时间
            if (unread.Length > 0 && !beCached)
            {
                _cacheTime = DateTime.UtcNow;
            }
            _cache = unread;
            return requests;
        }

        protected abstract FilterResult Filter<TReader>(ref TReader reader, bool beCached, ref TRequest request) where TReader : IBytesReader;
    }
}
