using System;
using System.Runtime.Serialization;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// A message id with up to three arguments, rendered later in the reader's language by
    /// TranslationDatabase.
    /// </summary>
    [Serializable]
    [RequiresBackwardCompatibility]
    public class TranslatableMessage
    {
        public string LogMessageDescriptorName { get; set; }
        public object M1 { get; set; }
        public object M2 { get; set; }
        public object M3 { get; set; }

        public TranslatableMessage() { }

        /// <summary>
        /// A null descriptor throws NullReferenceException here. The typed Create overloads tie the
        /// argument count and types to the descriptor at compile time, but the values are stored as
        /// object, so value types are boxed.
        /// </summary>
        TranslatableMessage(LogMessageDescriptor descriptor, object m1, object m2, object m3)
        {
            LogMessageDescriptorName = descriptor.Name;
            M1 = m1;
            M2 = m2;
            M3 = m3;
        }

        public static TranslatableMessage Create(LogMessageDescriptorNoArgs descriptor)
        {
            return new TranslatableMessage(descriptor, null, null, null);
        }

        public static TranslatableMessage Create<T>(LogMessageDescriptor<T> descriptor, T m1)
        {
            return new TranslatableMessage(descriptor, m1, null, null);
        }

        public static TranslatableMessage Create<T1, T2>(LogMessageDescriptor<T1, T2> descriptor, T1 m1, T2 m2)
        {
            return new TranslatableMessage(descriptor, m1, m2, null);
        }

        public static TranslatableMessage Create<T1, T2, T3>(LogMessageDescriptor<T1, T2, T3> descriptor, T1 m1, T2 m2, T3 m3)
        {
            return new TranslatableMessage(descriptor, m1, m2, m3);
        }

        /// <summary>
        /// Arguments go through object.Equals, so separately boxed values such as two 5s compare
        /// equal; the descriptor name is compared ordinally.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as TranslatableMessage;
            return other != null
                && other.LogMessageDescriptorName == LogMessageDescriptorName
                && Equals(other.M1, M1)
                && Equals(other.M2, M2)
                && Equals(other.M3, M3);
        }

        public override int GetHashCode()
        {
            // XOR ignores argument order, so messages that differ only by swapping M1 and M2 share
            // a hash, while Equals still tells them apart.
            return (LogMessageDescriptorName ?? "").GetHashCode()
                ^ (M1 == null ? 0 : M1.GetHashCode())
                ^ (M2 == null ? 0 : M2.GetHashCode())
                ^ (M3 == null ? 0 : M3.GetHashCode());
        }

        public override string ToString()
        {
            // Null arguments print as empty, e.g. "Files.NotFound(x, , )".
            return $"{LogMessageDescriptorName}({M1}, {M2}, {M3})";
        }
    }

    public interface ISupportsTranslatableMessage
    {
        TranslatableMessage TranslatableMessage { get; }
    }

    /// <summary>
    /// An exception whose text is a translatable message.
    /// </summary>
    [Serializable]
    public class TranslationException : ApplicationException, ISupportsTranslatableMessage
    {
        public TranslatableMessage TranslatableMessage { get; private set; }

        /// <summary>
        /// The exception text is this raw ToString form, not a rendered translation. A null message
        /// throws NullReferenceException before the body runs.
        /// </summary>
        public TranslationException(TranslatableMessage translatableMessage, Exception inner = null)
            : base(translatableMessage.ToString(), inner)
        {
            TranslatableMessage = translatableMessage;
        }

        protected TranslationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the name written in GetObjectData.
            TranslatableMessage = (TranslatableMessage)info.GetValue(nameof(TranslatableMessage), typeof(TranslatableMessage));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(TranslatableMessage), TranslatableMessage);
        }
    }

    /// <summary>
    /// A translatable exception that is rendered without its stack trace: an error of the user's,
    /// not of the program.
    /// </summary>
    [Serializable]
    public class ApplicationExceptionNoStack : TranslationException
    {
        public ApplicationExceptionNoStack(TranslatableMessage translatableMessage, Exception inner = null)
            : base(translatableMessage, inner)
        {
        }

        protected ApplicationExceptionNoStack(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// A plain-text exception that is rendered as its message alone.
    /// </summary>
    [Serializable]
    public class ApplicationExceptionNoTranslateNoStack : ApplicationException
    {
        public ApplicationExceptionNoTranslateNoStack(string message, Exception inner = null)
            : base(message, inner)
        {
        }

        protected ApplicationExceptionNoTranslateNoStack(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
