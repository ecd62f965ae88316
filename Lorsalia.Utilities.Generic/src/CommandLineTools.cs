/*
 * Extension lookups that return the first option whose name matches exactly and case-sensitively;
 * First throws InvalidOperationException when none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lorsalia.Utilities.Generic
{
    public static class CommandLineTools
    {
        public static T GetOptionValue<T>(this IEnumerable<CommandLineOption> options, string name)
        {
            // The cast throws InvalidCastException when the stored value is not a T.
            return (T)options.First(opt => opt.OptionName == name).Value;
        }

        public static CommandLineOption GetOption(this IEnumerable<CommandLineOption> options, string name)
        {
            return options.First(opt => opt.OptionName == name);
        }
    }
}
