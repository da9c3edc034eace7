// Stand-in for BepInEx.Configuration.AcceptableValueBase: limits what value a setting may hold.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        // Brings a value inside the limits.
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        // The comment line written above the setting in the .cfg file.
        public abstract string ToDescriptionString();
    }
}
