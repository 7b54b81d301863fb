/*
 * All has value zero, so it means no flags set and is the default.
 */
using System;

namespace TouchSocket.Core;

/// <summary>
/// 属性生成选项。
/// </summary>
[Flags]
internal enum PropertyGenerationOptions : int
{
    All = 0,
    IncludeMethodGetter = 1,
    IncludeMethodSetter = 2,
    IncludePropertyGetter = 4,
    IncludePropertySetter = 8,
}
