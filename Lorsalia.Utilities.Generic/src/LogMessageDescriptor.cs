using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// What a group of messages is for; the purpose attribute of a TranslatableMessages group.
    /// </summary>
    public enum LogMessageDescriptorType
    {
        Error,
        Exception,
        Message
    }

    /// <summary>
    /// Marks a static class whose fields are message descriptors.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LogMessageDescriptorsAttribute : Attribute
    {
    }

    /// <summary>
    /// Typed id of a translatable message; descriptors are compared by reference, the Name is the
    /// id in the translation files ("Group.Id").
    /// </summary>
    public abstract class LogMessageDescriptor
    {
        public string Name { get; private set; }

        protected LogMessageDescriptor(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class LogMessageDescriptorNoArgs : LogMessageDescriptor
    {
        public LogMessageDescriptorNoArgs(string name) : base(name) { }
    }

    public class LogMessageDescriptor<T> : LogMessageDescriptor
    {
        public LogMessageDescriptor(string name) : base(name) { }
    }

    public class LogMessageDescriptor<T1, T2> : LogMessageDescriptor
    {
        public LogMessageDescriptor(string name) : base(name) { }
    }

    public class LogMessageDescriptor<T1, T2, T3> : LogMessageDescriptor
    {
        public LogMessageDescriptor(string name) : base(name) { }
    }
}
