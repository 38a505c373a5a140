// Stand-in for the maker's JetBrains.Annotations: the two markers that the agent's code uses.
using System;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
