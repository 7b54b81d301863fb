using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// 插件触发多次组合特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
    internal sealed class PluginRaiseAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public PluginRaiseAttribute(Type pluginType)
        {
            PluginType = pluginType;
        }

        /// <summary>
        /// 插件类型
        /// </summary>
        public Type PluginType { get; }
    }
}
