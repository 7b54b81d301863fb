using System;

namespace TouchSocket.Core;

/// <summary>
/// 属性生成器特性，用于标记需要生成属性的字段或属性
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
internal class GeneratorPropertyAttribute : Attribute
{
    /// <summary>
    /// 获取或设置目标类型的类型对象。
    /// </summary>
    public Type TargetType { get; set; }

    /// <summary>
    /// 是否为动作模式。如果设置为<c>true</c>，则生成修改原始值的属性；如果设置为<c>false</c>，则生成不会修改源值的新实例返回，而非引用赋值。
    /// <para>如果源是标量类型，请设置为<c>true</c>。</para>
    /// </summary>
    public bool ActionMode { get; set;}

    /// <summary>
    /// 获取或设置属性生成选项。
    /// </summary>
    public PropertyGenerationOptions GenerationOptions { get; set; } = PropertyGenerationOptions.All;
}
