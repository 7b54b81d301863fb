using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core;

/// <summary>
/// 打包生成器属性，用于指示合理类带有打包功能。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
[GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
internal class GeneratorPackageAttribute : Attribute
{
}
