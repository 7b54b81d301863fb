using System;

namespace TouchSocket.Core
{
    /// <summary>
    /// GeneratorPropertyAttribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal class GeneratorPropertyAttribute : Attribute
    {
        /// <summary>
        /// 目标类型
        /// </summary>
        public Type TargetType { get; set; }


        /// <summary>
        /// 动作模式
        /// </summary>
        public bool ActionMode { get; set; }

        /// <summary>
        /// 生成选项
        /// </summary>
        public PropertyGenerationOptions GenerationOptions { get; set; } = PropertyGenerationOptions.All;
    }

    /// <summary>
    /// 属性生成器选项
    /// </summary>
    [Flags]
    internal enum PropertyGenerationOptions
    {
        /// <summary>
        /// 所有的属性
        /// </summary>
        All = 0,

        /// <summary>
        /// 包含直接方法读取器
        /// </summary>
        IncludeMethodGetter = 1 << 0,

        /// <summary>
        /// 包含直接方法设置器
        /// </summary>
        IncludeMethodSetter = 1 << 1,

        /// <summary>
        /// 包含直接属性读取器
        /// </summary>
        IncludePropertyGetter = 1 << 2,

        /// <summary>
        /// 包含直接属性设置器
        /// </summary>
        IncludePropertySetter = 1 << 3
    }
}
