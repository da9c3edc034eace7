// Stand-in for UnityEngine.SerializeField, a type of the Unity engine: a private or protected field the engine copies
// with its object, as it copies public ones.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }
}
