using System;
using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    [GeneratedCode("TouchSocket.SourceGenerator", "4.2.11.0")]
    internal sealed class PluginRaiseAttribute : Attribute
    {
        public Type PluginType { get; }

        public PluginRaiseAttribute(Type pluginType)
        {
            PluginType = pluginType;
        }
    }
}
