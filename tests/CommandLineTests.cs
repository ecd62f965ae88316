using System;
using System.Collections.Generic;
using System.IO;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// The non-default starting values let the test show that the parser overwrote them.
        /// </summary>
        bool m_Verbose = true;
        int m_Count = 1;
        string m_Name;
        Guid m_Id;

        /// <summary>
        /// nameFlags applies only to the name option, so a test can make that one option Required
        /// or Hidden.
        /// </summary>
        CommandDescription Description(CommandOptionFlag nameFlags = CommandOptionFlag.None)
        {
            return new CommandDescription
            {
                Options = CommandLineParser.Options(
                    CommandLineOption.Create(this, () => m_Verbose, "verbose output"),
                    CommandLineOption.Create(this, () => m_Count, "how many"),
                    CommandLineOption.Create(this, () => m_Name, "a name", "name", nameFlags),
                    CommandLineOption.Create(this, () => m_Id, "an id")),
                MaxArgs = 1
            };
        }

        /// <summary>
        /// Gives null when Execute succeeds, or else what the parser wrote. A StringWriter keeps
        /// that text off the console.
        /// </summary>
        string Run(CommandDescription desc, params string[] args)
        {
            var parser = new CommandLineParser(null, desc) { Output = new StringWriter() };
            return parser.Execute(args) ? null : parser.Output.ToString();
        }

        [Fact]
        public void OptionsAreBoundToFieldsByAbbreviationAndNegation()
        {
            // "/nov" is "no" plus an abbreviation of "verbose", so it sets false. "/co"
            // abbreviates count. "file" is the one positional argument MaxArgs allows.
            Assert.Null(Run(Description(), "/nov", "/co", "3", "/name", "x", "file"));
            Assert.False(m_Verbose);
            Assert.Equal(3, m_Count);
            Assert.Equal("x", m_Name);
        }

        [Fact]
        public void ResponseFileLinesAreArguments()
        {
            string file = Path.GetTempFileName();
            // The "#" line is skipped. The double space in "/name  y" still yields "y".
            File.WriteAllLines(file, new[] { "# options", "/count 7", "/name  y" });
            Assert.Null(Run(Description(), "@" + file));
            Assert.Equal(7, m_Count);
            Assert.Equal("y", m_Name);
            File.Delete(file);
            // Once the file is gone, the parser throws instead of writing an error to Output.
            var ex = Assert.Throws<ApplicationExceptionNoStack>(() => Run(Description(), "@" + file));
            Assert.Equal("Command argument file '" + file + "' not found.", TranslationDatabase.Render(ex));
        }

        [Theory]
        [InlineData("Missing required option(s): /name", "/count", "2")]
        [InlineData("Cannot parse 'two' as an integer", "/count", "two")]
        [InlineData("'/count' requires an argument", "/count")]
        [InlineData("Unrecognized option: '/bogus'", "/bogus")]
        [InlineData("Cannot parse 'nope' as a Guid", "/id", "nope")]
        public void ParserErrorsAreReported(string message, params string[] args)
        {
            // Every case marks /name Required. Only the start of the output is compared.
            Assert.StartsWith(message, Run(Description(CommandOptionFlag.Required), args));
        }

        [Fact]
        public void AmbiguousAbbreviationIsRefusedUnlessExact()
        {
            var desc = new CommandDescription
            {
                Options = CommandLineParser.Options(
                    CommandLineOption.Create("out", "", "one"),
                    CommandLineOption.Create("output", "", "two"))
            };
            // "/ou" is a prefix of both names, so it is refused. "/out" is taken because it
            // matches one name exactly, even though it is also a prefix of "output".
            Assert.StartsWith("Ambiguous option: '/ou'", Run(desc, "/ou", "a"));
            Assert.Null(Run(desc, "/out", "a"));
            Assert.Equal("a", desc.Options.GetOptionValue<string>("out"));
        }

        [Fact]
        public void NegationIsTakenOnlyWhenTheNameItselfMatchesNothing()
        {
            var desc = new CommandDescription
            {
                Options = CommandLineParser.Options(
                    CommandLineOption.Create("noLogo", false, "one"),
                    CommandLineOption.Create("shout", true, "two"),
                    CommandLineOption.Create("shoutLoud", true, "three"))
            };
            // "/nologo" matches the option noLogo itself, so it sets it true rather than negating
            // anything. "/noshout" matches no name, so it negates shout only, leaving shoutLoud
            // alone.
            Assert.Null(Run(desc, "/nologo", "/noshout"));
            Assert.True(desc.Options.GetOptionValue<bool>("noLogo"));
            Assert.False(desc.Options.GetOptionValue<bool>("shout"));
            Assert.True(desc.Options.GetOptionValue<bool>("shoutLoud"));
        }

        [Fact]
        public void HiddenOptionsStayOutOfUsage()
        {
            var desc = Description(CommandOptionFlag.Hidden);
            desc.Name = "cmd";
            var parser = new CommandLineParser(null, desc) { Output = new StringWriter() };
            parser.Usage(new[] { desc }, true, null);
            string usage = parser.Output.ToString();
            // Usage spells an option derived from a field with a capital letter and shows its
            // type.
            Assert.Contains("/Count <Int32>", usage);
            Assert.DoesNotContain("/name", usage);
        }

        [Fact]
        public void CommandLinesAreSplitAndQuoted()
        {
            Assert.Equal(new List<string> { "a b", "c" }, CommandLineParser.ParseCommandLine("\"a b\" c"));
            Assert.Throws<ApplicationExceptionNoStack>(() => CommandLineParser.ParseCommandLine("\"a b"));
            // Arguments with spaces or &, and the empty argument, are quoted.
            Assert.Equal("x \"a b\" \"\" \"c&d\"", CommandLineParser.MakeCommandLine("x", "a b", "", "c&d"));
            // A true bool is written as the bare switch, a null string as "", and a default Guid
            // as its zero form.
            Assert.Equal("/Verbose /Count 1 /name \"\" /Id " + Guid.Empty, CommandLineParser.MakeCommandLine(Description().Options));
        }
    }
}
