using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// SourceGenerator.TouchSocket.PackageMemberAttribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
    internal class PackageMemberAttribute : Attribute
    {
        /// <summary>
        /// 行为
        /// </summary>
        public PackageBehavior Behavior { get; set; }

        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 转换器
        /// </summary>
        public Type Converter { get; set; }
    }

    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
    internal enum PackageBehavior : byte
    {
        Ignore,
        Include
    }
}
