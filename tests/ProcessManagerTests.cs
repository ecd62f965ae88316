using System;
using System.IO;
using System.Runtime.InteropServices;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    /// <summary>
    /// The job objects are kernel32's, so only starting a process and the structures' layout run
    /// here.
    /// </summary>
    public class ProcessManagerTests
    {
        [Fact]
        public void StartProcessReadsOutputAndErrors()
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            // "sh" is not a file here, so it is found on PATH.
            using (var process = ProcessManager.StartProcess("sh", "-c \"echo one; echo '#two'; echo three; echo bad >&2; exit 3\"",
                stdout, stderr, ioFilter: line => line.StartsWith("#") ? null : line.ToUpperInvariant()))
            {
                process.WaitForExit();
                Assert.Equal(3, process.ExitCode);
            }
            Assert.Equal("ONE" + Environment.NewLine + "THREE" + Environment.NewLine, stdout.ToString());
            Assert.Equal("BAD" + Environment.NewLine, stderr.ToString());
        }

        [Fact]
        public void StartProcessRefusesAProgramThatIsNowhere()
        {
            Assert.Throws<TranslationException>(() => ProcessManager.StartProcess("no-such-program-here"));
        }

        [Fact]
        public void JobStructuresHaveTheWin32Sizes()
        {
            // The sizes ProcessJob asserts before it passes them to SetInformationJobObject.
            Assert.Equal(IntPtr.Size == 4 ? 48 : 64, Marshal.SizeOf(typeof(JOBOBJECT_BASIC_LIMIT_INFORMATION)));
            Assert.Equal(IntPtr.Size == 4 ? 112 : 144, Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION)));
            Assert.Equal(48, Marshal.SizeOf(typeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION)));
        }
    }
}
