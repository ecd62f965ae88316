/*
 * Hosts console programs: Main builds the program type, runs DoMain, and turns any exception into
 * rendered output and exit code 1. CommandLoop prompts, joins continuation lines, strips comment
 * lines and dispatches each command through CommandLineParser until AllDone or end of input. Both
 * route errors through Render, whose program hooks choose custom handling, translations and stack
 * traces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Lorsalia.Utilities.Generic
{
    public abstract class BasicConsoleProgram : IConsoleProgram
    {
        public abstract void DoMain(String[] args);

        public virtual TranslationDatabase Translations
        {
            get { return null; }
        }

        public virtual bool CustomErrorHandler(System.Exception ex)
        {
            return false;
        }

        public virtual bool IncludeStackTrace(System.Exception ex)
        {
            return true;
        }

        public virtual bool AllDone
        {
            get { return false; }
        }
    }

    public class ConsoleProgramUtils
    {
        public static void Main<T>(String[] args)
            where T : IConsoleProgram, new()
        {
            // Interactive stdin is rewrapped in a reader with an 8192-byte buffer and the
            // console's input encoding.
            if (!Console.IsInputRedirected)
                Console.SetIn(new StreamReader(Console.OpenStandardInput(), Console.InputEncoding, false, 8192));

            // Stays default when the constructor throws, so for a class T, Render gets null and
            // prints untranslated output with a stack trace.
            T program = default(T);

            try
            {
                program = new T();
                program.DoMain(args);
            }
            catch (Exception ex)
            {
                Render(program, ex);
                Environment.ExitCode = 1;
            }
        }

        public static void CommandLoop<T>(T pgm, string prompt, CommandDescription[] commands)
            where T : IConsoleProgram, new()
        {
            while (!pgm.AllDone)
            {
                Console.Write(prompt);
                String command = "";

                // A line ending in ^ loses the caret and is joined directly to the next, so "dir^"
                // then " a" gives "dir a"; end of input discards a partial command.
                while (true)
                {
                    String rest = Console.ReadLine();
                    if (rest == null)
                        return; // End of input

                    if (!rest.EndsWith("^"))
                    {
                        command += rest;
                        break;
                    }

                    command += rest.Substring(0, rest.Length-1);
                    Console.Write("^ ");
                }

                // Echoes the command so redirected-input transcripts show it after the prompt.
                if ( Console.IsInputRedirected )
                    Console.WriteLine(command);
                // Blanks the command when its first non-space character is #; a later # is kept.
                command = Regex.Replace(command, @"^\s*#.*$", "");

                if (!String.IsNullOrWhiteSpace(command))
                {
                    try
                    {
                        List<string> args = CommandLineParser.ParseCommandLine(command, true);
                        CommandLineParser.Execute(commands, args.ToArray());
                    }
                    catch (Exception ex)
                    {
                        // Errors are shown and the loop continues; only Main sets exit code 1.
                        Render(pgm, ex);
                    }
                }
            }
        }

        public static void Render<T>(T prog, Exception ex)
            where T : IConsoleProgram, new()
        {
            if (prog == null || !prog.CustomErrorHandler(ex))
                Console.WriteLine(TranslationDatabase.Render(ex, prog == null ? null : prog.Translations, "en-us", prog == null || prog.IncludeStackTrace(ex)));
        }
    }
}
