using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// 标记类型可一键快速序列化特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    internal class FastSerializableAttribute : Attribute
    {
        /// <summary>
        /// 标记类型可一键快速序列化特性
        /// </summary>
        /// <param name="type">转换类型</param>
        /// <param name="typeMode">类型模式。</param>
        public FastSerializableAttribute(Type type, TypeMode typeMode)
        {
            this.Type = type;
            this.TypeMode = typeMode;
        }

        /// <summary>
        /// 转换类型
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// 自身类型。
        /// </summary>
        /// <param name="type"></param>
        public FastSerializableAttribute(Type type) : this(type, TypeMode.Self)
        {

        }

        /// <summary>
        /// 模式
        /// </summary>
        public TypeMode TypeMode { get; }
    }

    /// <summary>
    /// 类型模式
    /// </summary>
    [Flags]
    internal enum TypeMode
    {
        /// <summary>
        /// 全部
        /// </summary>
        All = -1,
        /// <summary>
        /// 类型自身。
        /// </summary>
        Self = 0,
        /// <summary>
        /// 字段
        /// </summary>
        Field = 1,
        /// <summary>
        /// 属性
        /// </summary>
        Property = 2,
        /// <summary>
        /// 方法返回
        /// </summary>
        MethodReturn = 4,
        /// <summary>
        /// 方法参数
        /// </summary>
        MethodParameter = 8
    }

    /// <summary>
    /// GeneratorPackageAttribute
    /// </summary>
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    internal class GeneratorPackageAttribute : Attribute
    {
    }
}
