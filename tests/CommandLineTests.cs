using System.Collections.Generic;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class CommandLineTests
    {
        bool m_Verbose;
        int m_Count = 1;

        [Fact]
        public void OptionsAreBoundToFields()
        {
            var desc = new CommandDescription
            {
                Options = CommandLineParser.Options(
                    CommandLineOption.Create(this, () => m_Verbose, "verbose output"),
                    CommandLineOption.Create(this, () => m_Count, "how many"))
            };
            Assert.True(new CommandLineParser(null, desc).Execute(new[] { "/verb", "/count", "3" }));
            Assert.True(m_Verbose);
            Assert.Equal(3, m_Count);
        }
    }
}
