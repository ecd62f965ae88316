using System;
using System.Diagnostics;
using System.IO;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Assertions that throw translatable exceptions, and debug output.
    /// </summary>
    public static class Debugging
    {
        /// <summary>
        /// Turns on VerboseDebugMessage output.
        /// </summary>
        public static bool VerboseDebugging { get; set; }

        public static void VerboseDebugMessage(string message)
        {
            if (VerboseDebugging)
            {
                DebugMessage(message);
            }
        }

        public static void VerboseDebugMessage(string format, params object[] args)
        {
            VerboseDebugMessage(string.Format(format, args));
        }

        public static void DebugMessage(string message)
        {
            DebuggingNoTranslate.OutputDebugString(message);
        }

        public static void AlwaysAssert(LogMessageDescriptorNoArgs descriptor, bool condition)
        {
            Check(condition, false, () => TranslatableMessage.Create(descriptor));
        }

        public static void AlwaysAssert<T>(LogMessageDescriptor<T> descriptor, bool condition, T m1)
        {
            Check(condition, false, () => TranslatableMessage.Create(descriptor, m1));
        }

        public static void AlwaysAssert<T1, T2>(LogMessageDescriptor<T1, T2> descriptor, bool condition, T1 m1, T2 m2)
        {
            Check(condition, false, () => TranslatableMessage.Create(descriptor, m1, m2));
        }

        public static void AlwaysAssert<T1, T2, T3>(LogMessageDescriptor<T1, T2, T3> descriptor, bool condition, T1 m1, T2 m2, T3 m3)
        {
            Check(condition, false, () => TranslatableMessage.Create(descriptor, m1, m2, m3));
        }

        public static void AlwaysAssertNoStack(LogMessageDescriptorNoArgs descriptor, bool condition)
        {
            Check(condition, true, () => TranslatableMessage.Create(descriptor));
        }

        public static void AlwaysAssertNoStack<T>(LogMessageDescriptor<T> descriptor, bool condition, T m1)
        {
            Check(condition, true, () => TranslatableMessage.Create(descriptor, m1));
        }

        public static void AlwaysAssertNoStack<T1, T2>(LogMessageDescriptor<T1, T2> descriptor, bool condition, T1 m1, T2 m2)
        {
            Check(condition, true, () => TranslatableMessage.Create(descriptor, m1, m2));
        }

        public static void AlwaysAssertNoStack<T1, T2, T3>(LogMessageDescriptor<T1, T2, T3> descriptor, bool condition, T1 m1, T2 m2, T3 m3)
        {
            Check(condition, true, () => TranslatableMessage.Create(descriptor, m1, m2, m3));
        }

        static void Check(bool condition, bool noStack, Func<TranslatableMessage> message)
        {
            if (!condition)
            {
                throw noStack ? new ApplicationExceptionNoStack(message()) : new TranslationException(message());
            }
        }
    }

    /// <summary>
    /// The same assertions and debug output with plain, untranslated text.
    /// </summary>
    public static class DebuggingNoTranslate
    {
        public static void AlwaysAssert(bool condition, string format = "Assertion failed", params object[] args)
        {
            if (!condition)
            {
                throw new ApplicationException(Format(format, args));
            }
        }

        public static void AlwaysAssertNoStack(bool condition, string format = "Assertion failed", params object[] args)
        {
            if (!condition)
            {
                throw new ApplicationExceptionNoTranslateNoStack(Format(format, args));
            }
        }

        public static void AlwaysAssertArgNotNull(object argument, string message)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(message);
            }
        }

        /// <summary>
        /// When enabled, writes the prefixed message to the writer, or to the debug output when
        /// there is no writer.
        /// </summary>
        public static void DebugMessage(bool enabled, TextWriter writer, string prefix, string format, params object[] args)
        {
            if (!enabled)
            {
                return;
            }
            string message = prefix + Format(format, args);
            if (writer != null)
            {
                writer.WriteLine(message);
            }
            else
            {
                OutputDebugString(message);
            }
        }

        /// <summary>
        /// Writes to the trace listeners, which on Windows pass it to the debugger's output.
        /// </summary>
        public static void OutputDebugString(string format, params object[] args)
        {
            Trace.WriteLine(Format(format, args));
        }

        /// <summary>
        /// Reads a yes/no setting from the environment: "1", "true", "yes" or "on" are true, "0",
        /// "false", "no" or "off" false; anything else, or no variable, gives the default.
        /// </summary>
        public static bool GetEnvironmentVariable(string name, bool defaultValue)
        {
            switch ((Environment.GetEnvironmentVariable(name) ?? "").Trim().ToLowerInvariant())
            {
                case "1": case "true": case "yes": case "on":
                    return true;
                case "0": case "false": case "no": case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }

        static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
