using System;

namespace TouchSocket.Core;

/// <summary>
/// 快速序列化特性，用于指定一个类型是否可以被快速序列化。
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
internal class FastSerializableAttribute : Attribute
{
    /// <summary>
    /// 初始化<see cref="FastSerializableAttribute"/>类的新实例。
    /// </summary>
    /// <param name="type">表示要序列化的类型。</param>
    /// <param name="typeMode">表示类型的成员模式。</param>
    public FastSerializableAttribute(Type type, TypeMode typeMode)
    {
        // The single-argument constructor passes TypeMode.Self, which is 0, so it adds no member
        // flags.
        this.Type = type;
        this.TypeMode = typeMode;
    }

    /// <summary>
    /// 获取要序列化的类型。
    /// </summary>
    public Type Type { get; }

    /// <inheritdoc cref="FastSerializableAttribute(Type, TypeMode)"/>
    public FastSerializableAttribute(Type type) : this(type, TypeMode.Self)
    {
    }

    /// <summary>
    /// 获取类型成员模式。
    /// </summary>
    public TypeMode TypeMode { get; }
}
