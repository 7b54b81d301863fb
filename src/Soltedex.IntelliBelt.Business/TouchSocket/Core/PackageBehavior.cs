using System.CodeDom.Compiler;

namespace TouchSocket.Core;

/// <summary>
/// 数据包行为。
/// </summary>
[GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
internal enum PackageBehavior : byte
{
    Ignore = 0,
    Include = 1,
}
