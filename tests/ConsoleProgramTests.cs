using System;
using System.Collections.Generic;
using System.IO;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class ConsoleProgramTests
    {
        class Program : BasicConsoleProgram
        {
            public override void DoMain(string[] args)
            {
            }

            public override bool IncludeStackTrace(Exception ex)
            {
                return false;
            }
        }

        [Fact]
        public void CommandLoopRunsCommandsFromTheReader()
        {
            var received = new List<string>();
            var add = new CommandDescription
            {
                Name = "add",
                MaxArgs = 3,
                Options = CommandLineParser.Options(),
                CommandHandler = (desc, args) => received.Add(string.Join("+", args))
            };
            // Console.In and Console.Out are process-wide, so they are restored in the finally
            // block for later tests.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            try
            {
                // A trailing ^ joins the next line, giving "add 1 2". The line with an open quote
                // is reported, and the loop goes on to "add 3".
                Console.SetIn(new StringReader("# a comment\nadd 1 ^\n2\nadd \"x\nadd 3\n"));
                Console.SetOut(output);
                ConsoleProgramUtils.CommandLoop(new Program(), "> ", new[] { add });
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            Assert.Equal(new[] { "1+2", "3" }, received);
            Assert.Contains("Missing close quote in: add \"x", output.ToString());
        }
    }
}
