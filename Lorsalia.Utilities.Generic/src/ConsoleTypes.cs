using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// How a command-line option is checked and shown; Hidden is HideInUsage under the name that
    /// programs use.
    /// </summary>
    [Flags]
    public enum CommandOptionFlag
    {
        None = 0,
        Required = 1,
        CannotBeBlank = 2,
        HideInUsage = 4,
        Hidden = HideInUsage
    }

    /// <summary>
    /// A console program that ConsoleProgramUtils runs.
    /// </summary>
    public interface IConsoleProgram
    {
        void DoMain(string[] args);

        TranslationDatabase Translations { get; }

        bool CustomErrorHandler(Exception ex);

        bool IncludeStackTrace(Exception ex);

        bool AllDone { get; }
    }
}
