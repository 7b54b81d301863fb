using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core;

/// <summary>
/// 数据包成员特性。
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
[GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
internal class PackageMemberAttribute : Attribute
{
    /// <summary>
    /// 获取或设置数据包行为。
    /// </summary>
    public PackageBehavior Behavior { get; set; }

    /// <summary>
    /// 获取或设置索引值。
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// 转换器名称。如果属性类型不被下述转换器支持，可以显示声明转换器。
    /// </summary>
    public Type Converter { get; set; }
}
