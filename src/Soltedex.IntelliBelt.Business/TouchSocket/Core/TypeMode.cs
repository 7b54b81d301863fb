/*
 * All is -1, setting every bit; Self is zero, the default.
 */
using System;

namespace TouchSocket.Core;

/// <summary>
/// 类型成员模式。
/// </summary>
[Flags]
internal enum TypeMode : int
{
    All = -1,
    Self = 0,
    Field = 1,
    Property = 2,
    MethodReturn = 4,
    MethodParameter = 8,
}
