using System;
using Lorsalia.Utilities.Generic;

namespace Greet
{
    /// <summary>
    /// The library's example: a console program whose options CommandLineParser binds to fields.
    /// </summary>
    public class Program : BasicConsoleProgram
    {
        string m_Name = "world";
        int m_Times = 1;
        bool m_Shout;

        public static void Main(string[] args)
        {
            ConsoleProgramUtils.Main<Program>(args);
        }

        public override void DoMain(string[] args)
        {
            var command = new CommandDescription
            {
                Name = null,
                Description = "[options]",
                Options = CommandLineParser.Options(
                    CommandLineOption.Create(this, () => m_Name, "Who to greet"),
                    CommandLineOption.Create(this, () => m_Times, "How many times"),
                    CommandLineOption.Create(this, () => m_Shout, "Greet in capitals")),
                CommandHandler = (desc, rest) =>
                {
                    // A zero or negative count prints nothing.
                    for (int n = 0; n < m_Times; n++)
                    {
                        string greeting = $"Hello, {m_Name}!";
                        // ToUpperInvariant keeps the capitals the same whatever the current
                        // culture.
                        Console.WriteLine(m_Shout ? greeting.ToUpperInvariant() : greeting);
                    }
                }
            };
            // A false result sets exit code 2 without throwing, so DoMain still returns normally.
            if (!CommandLineParser.Execute(command, args))
            {
                Environment.ExitCode = 2;
            }
        }
    }
}
