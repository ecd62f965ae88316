using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Marks a type whose serialized form is stored or exchanged, so that changing its shape
    /// breaks readers of older data; false marks one that is exempt.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class RequiresBackwardCompatibilityAttribute : Attribute
    {
        public bool Required { get; private set; }

        public RequiresBackwardCompatibilityAttribute() : this(true) { }

        public RequiresBackwardCompatibilityAttribute(bool required)
        {
            Required = required;
        }
    }

    /// <summary>
    /// Marks a type that is also exchanged as JSON with the C++/Qt side, so its member names and
    /// types are part of that format.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class CppJsonQtAttribute : Attribute
    {
    }
}
