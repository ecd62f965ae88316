/*
 * Traces named code sections: Block returns a disposable scope for a using statement, and Message
 * writes the caller's name indented by two spaces per level of the calling thread's trace level.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// 
/// simple usage:
/// 
/// public void Foo()
/// {
///     using (Traced.Block())
///     {
///     }
/// }
/// 
/// </summary>
/// 
namespace Lorsalia.Utilities.Generic
{
    public static class Traced
    {
        [ThreadStatic]
        internal static int tls_TraceLevel = 0;

        public static IDisposable Block([CallerMemberName] string name = null)
        {
            return new TracedSectionHelper(name);
        }

        public static IDisposable Block(bool trace, [CallerMemberName] string name = null)
        {
            if (!trace)
            {
                // A using statement accepts null and skips Dispose, so tracing can be switched off
                // per call.
                return null;
            }
            return Traced.Block(name);
        }

        public static void Message([CallerMemberName] string name = null)
        {
            Debugging.VerboseDebugMessage(StringUtilities.Spaces(tls_TraceLevel * 2) + name);
        }
    }
}
