// Stand-in for the framework's TypeIdentifierAttribute inside namespace Inventor.
// The C# compiler hides types marked with the framework attribute from other assemblies (it treats them as
// embedded interop types); these shadows (one for namespace Inventor, one for stdole) keep the host declarations visible to the modules, the host stand-in
// and the tests, which all share the one copy compiled into PropertyTools.dll.
using System;

namespace Inventor
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Delegate | AttributeTargets.Struct, Inherited = false)]
    public sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
            Scope = scope;
            Identifier = identifier;
        }

        public string Scope { get; }

        public string Identifier { get; }
    }
}

namespace stdole
{
    [AttributeUsage(AttributeTargets.Interface, Inherited = false)]
    public sealed class TypeIdentifierAttribute : Attribute
    {
    }
}
