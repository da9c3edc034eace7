// Attribute types the compiler and build look for, which the target framework
// does not ship.

using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Assembly-level and repeatable, so one instance can be applied for each assembly name given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The body stores nothing; the name is kept only as the attribute's recorded constructor
        /// argument.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }

    /// <summary>
    /// Applies once to a class or struct and is not inherited by derived types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class InterpolatedStringHandlerAttribute : Attribute
    {
        public InterpolatedStringHandlerAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    internal sealed class InterpolatedStringHandlerArgumentAttribute : Attribute
    {
        public InterpolatedStringHandlerArgumentAttribute(string argument)
        {
        }

        /// <summary>
        /// The params form lets several parameter names be given in a single attribute.
        /// </summary>
        public InterpolatedStringHandlerArgumentAttribute(params string[] arguments)
        {
        }
    }
}
