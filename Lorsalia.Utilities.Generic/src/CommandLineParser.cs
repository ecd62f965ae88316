/*
 * Parses command-line arguments against a set of command descriptions, fills in their typed
 * options, prints usage and help, and builds command lines back from option values. Execute first
 * expands an @file if one is given. It then picks a command by its first word, or a nameless
 * default, and hands the rest to ParseOptions, which reads switches, then the subcommand,
 * wildcards and positional arguments. Errors go to a handler that prints them and marks the run
 * failed. The static helpers work in the other direction: they turn options or strings into quoted
 * command-line text and split such text into tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Lorsalia.Utilities.Generic;

namespace Lorsalia.Utilities.Generic {
  public class CommandLineParser {
    /// <summary>
    /// Searched in order by Execute, Usage and CommandXML; the parameterless constructor leaves it
    /// null, so it must be set before any of these are called.
    /// </summary>
    public IEnumerable<CommandDescription> Commands;
    /// <summary>
    /// Filled lazily by the ProgramName getter, so passing null to a constructor falls back to the
    /// entry assembly's file name.
    /// </summary>
    string m_ProgramName;
    /// <summary>
    /// Convenience wrapper so callers can write CommandLineParser.Options(...) when building a
    /// command's option list; the arguments are passed straight to CommandLineOption.CreateList.
    /// </summary>
    public static IList<CommandLineOption> Options(params object[] OptsOrSet) {
      return CommandLineOption.CreateList(OptsOrSet);
    }
       
    public string ProgramName {
      get {
        if (m_ProgramName == null) {
          // GetEntryAssembly is null when there is no managed entry point, in which case the fixed
          // name is used. Otherwise "MyTool.exe" yields "MyTool".
          m_ProgramName = Assembly.GetEntryAssembly() == null ?"UnknownProgram" : Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        }
        return m_ProgramName;
      }
      set {
        m_ProgramName = value;
      }
    }

    /// <summary>
    /// Set only after a parse with no reported error; Execute clears it first, so it stays null
    /// after help output or a failure.
    /// </summary>
    public CommandDescription CurrentDescription { get; private set; }
    public IList<string> CurrentArguments { get; private set; }
    /// <summary>
    /// Runs after the switches are read but before the required and blank checks. Any value or
    /// Specified flag it sets is therefore seen by those checks.
    /// </summary>
    public Action<CommandDescription> PostProcessOptions { get; set; }

    /// <summary>
    /// All usage text and parse errors go here, so a caller can capture them by assigning another
    /// writer.
    /// </summary>
    public TextWriter Output = Console.Out;

    public CommandLineParser(string name, CommandDescription cmd) {
      ProgramName = name;
      Commands = new CommandDescription[] { cmd };
    }

    public CommandLineParser(string name, IEnumerable<CommandDescription> cmd) {
      ProgramName = name;
      Commands = cmd;
    }

    public CommandLineParser() {
    }

    /// <summary>
    /// Collects the names of options the user did not give and passes the "none missing" condition
    /// to AlwaysAssertNoStack with the names joined by ", /". For example, a and b missing gives
    /// "a, /b".
    /// </summary>
    public static void RequireOptions(string nm, params CommandLineOption[] opts) {
      IList<string> missing = (from opt in opts where !opt.Specified select opt.OptionName).ToList();
      Debugging.AlwaysAssertNoStack(UtilityError.Requires, !missing.Any(), nm, ListUtilities.ConcatenateToString(missing, ", /"));
    }

    /// <summary>
    /// Counts the options that were specified and asserts the count is exactly 1. The message lists
    /// every option in the group, not just the given ones.
    /// </summary>
    public static void RequireExactlyOneOfOptions(string nm, params CommandLineOption[] opts) {
      Int32 cnt = opts.Count(opt => opt.Specified);
      Debugging.AlwaysAssertNoStack(UtilityError.RequiresExactlyOneOf, cnt == 1, nm, ListUtilities.ConcatenateToString((from opt in opts select opt.OptionName), ", /"));
    }

    /// <summary>
    /// Same as the method above, except that giving none also passes (cnt &lt;= 1).
    /// </summary>
    public static void RequireAtMostOneOfOptions(string nm, params CommandLineOption[] opts) {
      Int32 cnt = opts.Count(opt => opt.Specified);
      Debugging.AlwaysAssertNoStack(UtilityError.RequiresAtMostOneOf, cnt <= 1, nm, ListUtilities.ConcatenateToString((from opt in opts select opt.OptionName), ", /"));
    }

    /// <summary>
    /// Used for CannotBeBlank options. Only null and empty strings count as missing, so 0 or false
    /// count as present values.
    /// </summary>
    bool MissingValue(CommandLineOption opt) {
      Object v = opt.Value;
      return v == null || (v is String && String.IsNullOrEmpty((String)v));
    }

    /// <summary>
    /// A leading slash or dash marks a switch, but "//" does not, so "//host/share" is kept as an
    /// argument. A positional such as "-5" is read as a switch.
    /// </summary>
    bool IsSwitch(String arg) {
      return (arg.StartsWith("/") || arg.StartsWith("-")) && !arg.StartsWith("//");
    }

    /// <summary>
    /// Returns the positional arguments left after the switches, or null after an error that stops
    /// parsing. Some errors (missing required, blank values, wildcard and count problems) only call
    /// errorHandler and still return the list. Switches must come before positionals: the loop
    /// stops at the first non-switch.
    /// </summary>
    IList<string> ParseOptions(IList<string> args, CommandDescription desc, Action<string> errorHandler) {
      // Resetting each option makes a description reusable: values from an earlier parse do not
      // leak into this one.
      foreach (var opt in desc.Options) {
        opt.Value = opt.DefaultValue;
        opt.Specified = false;
      }
      string subCmd = null;
      // When subcommands exist, a leading non-switch word is taken as the subcommand. It is
      // reinserted in front of the remaining arguments further down, so options may follow it.
      if (desc.SubCommands?.Any() ?? false) {
        if (args.Any() && !IsSwitch(args.First())) { // It is a command
          subCmd = args.First();
          args = args.Skip(1).ToList();
        }
      }
      int n = 0;
      for (n = 0; n < args.Count && IsSwitch(args[n]); n++) { // Read the options
        // Drops the single leading '/' or '-'; "/Out" becomes "Out".
        var cmd = args[n].Substring(1);
        bool TurnOn = true;
        String boolCmd = null;
        // The "no" prefix is checked case-insensitively. It is only used if the whole word matches
        // no option directly, so an option named "node" still wins over negating "de".
        if (cmd.StartsWith("no", true, System.Globalization.CultureInfo.InvariantCulture)) {
          boolCmd = cmd.Substring(2);
        }
        // The next argument is taken as the value even if it looks like a switch, so "/offset -5"
        // reads -5.
        bool hasValueToRead = (n < args.Count - 1);
        String nxt = hasValueToRead ? args[n + 1] : null;
        // Every option whose name begins with the typed text matches, ignoring case, so "/ou"
        // matches both "out" and "output".
        IList<CommandLineOption> matches = desc.Options.Where(op => op.OptionName != null && op.OptionName.ToLowerInvariant().StartsWith(cmd.ToLowerInvariant(), false, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // "/noverbose" matches no option starting with "noverbose", so it retries on "verbose"
        // among Boolean options only and sets the value to false.
        if (!matches.Any() && boolCmd != null) { // If they mean no<option> and we found the positive option we turn that off
          matches = desc.Options.Where(op => op.OptionType == typeof(Boolean) && op.OptionName.ToLowerInvariant().StartsWith(boolCmd.ToLowerInvariant(), false, System.Globalization.CultureInfo.InvariantCulture)).ToList();
          TurnOn = false;
        }
        // Several prefix matches are resolved only by an exact, case-insensitive name (without the
        // "no" of a negation), so /out beats /output when both exist; otherwise the abbreviation is
        // rejected as ambiguous.
        if (matches.Count() > 1) { // You are allowed to use unique abbreviations but you cant abbreviate and so it matches multiple things
          matches = matches.Where(op => StringUtilities.EqualsInvariantIgnoreCase(op.OptionName, TurnOn ? cmd : boolCmd)).ToList();
          if (!matches.Any()) { 
            errorHandler($"Ambiguous option: '{args[n]}'");
            return null;
          }
        }
        if (!matches.Any()) {
          var opts = ListUtilities.ConcatenateToString(desc.Options.Where(o1 => o1.OptionName != null).Select(o1 => "/" + o1.OptionName).OrderBy(a => a), ", ");
          errorHandler($"Unrecognized option: '{args[n]}'.  Valid options for '{desc.Name}':\r\n{StringUtilities.WordWrap(opts, 0, 4)}");
          return null;
        }
        // The user may have given the full name or a unique prefix; either way exactly one option
        // is left here.
        var opt = matches.First();
        // Boolean switches take no value; they are set to true, or to false through the "no" form.
        if (opt.OptionType == typeof(Boolean)) {
          opt.Value = TurnOn;
        } else {
          // Every non-Boolean type needs the next argument. The counter n is advanced only after a
          // successful parse, so the value is not re-read as a switch.
          if (!hasValueToRead) {
            errorHandler($"'{args[n]}' requires an argument");
            return null;
          }
          if (opt.OptionType == typeof(Int32)) {
            if (!Int32.TryParse(nxt, out Int32 r)) {
              errorHandler($"Cannot parse '{nxt}' as an integer");
              return null;
            }
            n++;
            opt.Value = r;
          }
          else if (opt.OptionType == typeof(Int64)) {
            if (!Int64.TryParse(nxt, out Int64 r)) {
              errorHandler($"Cannot parse '{nxt}' as a long");
              return null;
            }
            n++;
            opt.Value = r;
          }
          else if (opt.OptionType == typeof(Double)) {
            // Double.TryParse and DateTime.TryParse here use the current culture, so decimal
            // separators and date order follow the machine's settings.
            if (!Double.TryParse(nxt, out Double r)) {
              errorHandler($"Cannot parse '{nxt}' as a double");
              return null;
            }
            n++;
            opt.Value = r;
          }
          else if (opt.OptionType == typeof(TimeSpan)) {
            if (!TimeSpan.TryParse(nxt, out TimeSpan r)) {
              errorHandler($"Cannot parse '{nxt}' as a TimeSpan");
              return null;
            }
            n++;
            opt.Value = r;
          }
          else if (opt.OptionType == typeof(DateTime)) {
            if (!DateTime.TryParse(nxt, out DateTime r)) {
              errorHandler($"Cannot parse '{nxt}' as a DateTime");
              return null;
            }
            n++;
            opt.Value = r;
          }
          else if (opt.OptionType == typeof(String)) {
            opt.Value = nxt;
            n++;
          }
          else if (opt.OptionType == typeof(List<string>)) { // It a comma separated list of strings
            // "a,b,,c" becomes ["a","b","","c"]. Empty items are kept and no trimming is done.
            opt.Value = nxt.Split(',').ToList();
            n++;
          }
          else if (opt.OptionType == typeof(Guid)) {
            if (!Guid.TryParse(nxt, out Guid r)) {
              errorHandler($"Cannot parse '{nxt}' as a Guid");
              return null;
            }
            n++;
            opt.Value = r;
          }
          else if ((opt.OptionType).BaseType == typeof(System.Enum)) {
            try {
              opt.Value = Enum.Parse(opt.OptionType, nxt, true);
            } catch {
              errorHandler($"'{nxt}' is not a valid {opt.OptionType.Name}.  Members are {string.Join(", ", System.Enum.GetNames(opt.OptionType))}");
              return null;
            }
            n++;
          } else {
            // Unlike the other failures this throws rather than calling errorHandler, since the
            // option's declared type cannot be read at all.
            throw new TranslationException(TranslatableMessage.Create(UtilityException.UnsupportedOptionType, opt.OptionType.ToString()));
          }
        }
        opt.Specified = true;
      }
      if (PostProcessOptions != null) {
        PostProcessOptions(desc);
      }
      // Reported through errorHandler without returning null. In Execute that still marks the
      // parse as failed.
      var missingRequired = desc.Options.Where(o => !o.Specified && (o.Flags & CommandOptionFlag.Required) == CommandOptionFlag.Required);
      if (missingRequired.Any()) {
        errorHandler(String.Format("Missing required option(s): /{0}", String.Join(", /", missingRequired.Select(c => c.OptionName).ToArray())));
      }
      var missingValue = desc.Options.Where(o => o.Flags.HasFlag(CommandOptionFlag.CannotBeBlank) && MissingValue(o));
      if (missingValue.Any()) {
        errorHandler(String.Format("Missing values(s): /{0}", String.Join(", /", missingValue.Select(c => c.OptionName).ToArray())));
      }
      // Everything from the first non-switch onward is positional; the subcommand, if any, is put
      // back at the front so callers see it as the first argument.
      var unexpandedRemaining = args.Skip(n).ToList();
      if (subCmd != null) {
        unexpandedRemaining.Insert(0, subCmd);
      }
      if (desc.SubCommands?.Any() ?? false) {
        // The subcommand is compared ignoring case. With no remaining argument the command fails
        // with the list of valid subcommands.
        if (!unexpandedRemaining.Any() || !desc.SubCommands.Any(sc => StringUtilities.EqualsInvariantIgnoreCase(sc, unexpandedRemaining.First()))) {
          errorHandler($"'{desc.Name}' expects one of the following subcommands: {ListUtilities.CslString(desc.SubCommands)}");
          return null;
        }
      } 
      var remaining = new List<string>();
      foreach (String arg in unexpandedRemaining) {
        if (arg.Contains('*') && desc.ExpandWildcards) {
          string path = Path.GetDirectoryName(arg);
          string fileType = Path.GetFileName(arg);
          // A bare pattern such as "*.txt" has no directory part, so the current directory is
          // searched.
          if (String.IsNullOrEmpty(path)) {
            path = ".";
          }
          String[] matches = Directory.GetFiles(path, fileType, SearchOption.TopDirectoryOnly);
          if (matches.Length == 0) {
            errorHandler(String.Format("{0} does not match any files", arg));
          }
          remaining.AddRange(matches);
        }
        else {
          remaining.Add(arg);
        }
      }
      // Counts are checked after wildcard expansion and include a subcommand. For example, MinArgs
      // 1, MaxArgs 2 and three arguments give "Expect from 1 to 2 arguments but have 3."
      if (desc.MinArgs > remaining.Count || remaining.Count > desc.MaxArgs) {
        if (desc.MaxArgs == 0) {
          errorHandler(String.Format("No additional arguments allowed but have {0}.", remaining.Count));
        }
        else if (desc.MaxArgs == Int32.MaxValue) {
          errorHandler(String.Format("Expect at least {0} arguments but only have {1}.", desc.MinArgs, remaining.Count));
        }
        else if (desc.MaxArgs == desc.MinArgs) {
          errorHandler(String.Format("Expect to have {0} arguments but have {1}.", desc.MinArgs, remaining.Count));
        } else {
          errorHandler(String.Format("Expect from {0} to {1} arguments but have {2}.", desc.MinArgs, desc.MaxArgs, remaining.Count));
        }
      }
      return remaining;
    }


    /// <summary>
    /// With one command, prints its name and description as the heading; with several, prints
    /// generic usage lines and then one block per command. searchFilter is a case-insensitive
    /// regular expression tried on the name, description and long description. Non-matching
    /// commands are skipped.
    /// </summary>
    public void Usage(IEnumerable<CommandDescription> commands, bool includeOptions, string searchFilter) {
      int numCommands = commands.Count();
      if (commands.Count() == 1) {
        Output.WriteLine("Usage:  {0} {1} {2}", ProgramName, commands.First().Name, commands.First().Description);
      }
      else {
        Output.WriteLine("Usage:  {0} <command> [command opts]", ProgramName);
        Output.WriteLine("Usage:  {0} /? | /?? | /?search | /??search   -  for a list of commands.  ?? includes all details.", ProgramName);
        Output.WriteLine("        Use a 'search' term to look for commands with a name or description matching the search term.");
        Output.WriteLine("        Example 'ConnectCli /?host' to find all commands with 'host' as part of their name or description.");
      }
      if (!includeOptions) {
        Output.WriteLine("        {0} <command> /? -  for a list of options for a specific command\r\n", ProgramName);
      }
      // Tracks whether any command has been printed: it inserts blank lines only between blocks,
      // and afterwards tells whether the filter matched nothing.
      bool first = true;
      foreach (CommandDescription c in commands) {
        if (searchFilter != null) {
          if (!(Regex.IsMatch(c.Name, searchFilter, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(c.Description ?? "", searchFilter, RegexOptions.IgnoreCase) ||
                Regex.IsMatch(c.LongDescription ?? "", searchFilter, RegexOptions.IgnoreCase))) {
            continue;
          }
        }
        if (!first) {
          Output.WriteLine();
        }
        first = false;
        if (numCommands != 1) {
          Output.WriteLine("  {0} {1}", c.Name, c.Description);
        }
        if (c.SubCommands?.Any() ?? false) {
          Output.WriteLine("    Subcommands: {0}", ListUtilities.CslString(c.SubCommands));
        }
        if (!String.IsNullOrEmpty(c.LongDescription)) {
          // Each line of a multi-line long description is indented by four spaces, by putting
          // spaces after every newline.
          string mess = StringUtilities.Spaces(4) + c.LongDescription;
          mess = mess.Replace("\n", "\n" + StringUtilities.Spaces(4));
          Output.WriteLine(mess);
        }
        if (c.Options.Any(o => !o.Flags.HasFlag(CommandOptionFlag.HideInUsage)) && includeOptions) {
          // Width of the widest option column so default values line up. "[no]" adds 4, " <" plus
          // ">" adds 3 plus the type name, and " <string[,...]>" adds 15. For example, count of
          // type Int32 gives 5+3+5 = 13. The Any check above keeps Max off an empty sequence.
          int maxOptionNameWithType = c.Options.Where(o => !o.Flags.HasFlag(CommandOptionFlag.HideInUsage)).Max(opt => opt.OptionType == typeof(bool) ? (opt.OptionName.Length + 4)
            : opt.OptionType == typeof(void) ? 0 : (opt.OptionType == typeof(List<string>) ? opt.OptionName.Length + 15 : opt.OptionName.Length + 3 + opt.OptionType.Name.Length));
          foreach (CommandLineOption o in c.Options.Where(o => !o.Flags.HasFlag(CommandOptionFlag.HideInUsage))) {
            string nameWithArg;
            if (o.OptionType == typeof(bool)) {
              nameWithArg = String.Format("[no]{0}", o.OptionName);
            }
            else {
              string optArg = o.OptionType.Name.ToString();
              if (o.OptionType == typeof(List<string>)) {
                optArg = "string[,...]";
              }
              nameWithArg = String.Format("{0} <{1}>", o.OptionName, optArg);
            }
            // An option of type void is a description-only line in the listing; it has no name or
            // default printed.
            if (o.OptionType != typeof(void)) {
              Object defVal = o.DefaultValue;
              // List defaults are joined with commas so they print as the user would type them.
              if (defVal is List<string>) {
                defVal = ListUtilities.ConcatenateToString((List<string>)defVal, ",");
              }
              Output.WriteLine("    /{0}{1} [{2}]", nameWithArg, StringUtilities.Spaces(maxOptionNameWithType - nameWithArg.Length), defVal);
              if (!String.IsNullOrEmpty(o.Description)) {
                string mess = StringUtilities.Spaces(8) + o.Description;
                mess = mess.Replace("\n", "\n" + StringUtilities.Spaces(8));
                Output.WriteLine(mess);
              }
            } else {
              Output.WriteLine("    {0}", o.Description);
            }
          }
        }
      }
      if (first && !String.IsNullOrWhiteSpace(searchFilter)) {
        Console.WriteLine("No commands found that match: {0}", searchFilter);
      }
    }

    /// <summary>
    /// Writes an XML outline of the commands: an outer group named after the executable, and a
    /// nested group opened at each label command and closed at the next label or at the end. Each
    /// other command becomes a Command element whose command text is "&lt;exe&gt; &lt;name&gt;".
    /// </summary>
    void CommandXML(IEnumerable<CommandDescription> Commands) {
      string executableName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
      bool groupStarted = false;
      Output.WriteLine("<CommandGroup title=\"{0}\">", executableName);
      foreach (CommandDescription c in Commands) {
        if (c.IsLabel) {
          if (groupStarted) {
            Output.WriteLine("</CommandGroup>");
          }
          Output.WriteLine("<CommandGroup title=\"{0}\">", c.Name);
          groupStarted = true;
        }
        else {
          Output.WriteLine("<Command title=\"{0}\" command=\"{1} {0}\" enter=\"false\" />", c.Name, executableName);
        }
      }
      if (groupStarted) {
        Output.WriteLine("</CommandGroup>");
      }
      Output.WriteLine("</CommandGroup>");
    }

    bool CommandNameMatches(CommandDescription cmd, String nm) {
      return cmd.Name != null && StringUtilities.EqualsInvariantIgnoreCase(cmd.Name, nm);
    }
    /// <summary>
    /// Returns true only when a command was matched and its options parsed without error; the
    /// handler is then run unless parseOnly is set. Help, usage and errors are written to Output
    /// and give false.
    /// </summary>
    public bool Execute(IList<string> args, bool parseOnly = false) {
      CurrentDescription = null;
      CurrentArguments = null;
      CommandDescription match = null;
      // A single argument "@path" replaces the argument list with the file's lines. Lines are
      // trimmed, and blank lines and lines starting with '#' are dropped.
      if (args.Count == 1 && args[0].StartsWith("@")) {
        var cmdFile = args[0].Substring(1);
        Debugging.AlwaysAssertNoStack(UtilityError.CommandArgumentFileNotFound, File.Exists(cmdFile), cmdFile);
        args = File.ReadAllLines(cmdFile).Select(ln => ln.Trim()).Where(ln => ln.Length > 0 && !ln.StartsWith("#")).ToList();
        for (int n = 0; n < args.Count; n++) {
          // Option lines are split on spaces and tabs and the pieces inserted in place, so "/out
          // file.txt" on one line becomes two arguments. Other lines stay whole, so a path with
          // spaces on its own line remains one argument.
          if (args[n].StartsWith("-") || args[n].StartsWith("/")) {
            var normalizedOpts = args[n].Split(new char[] {' ','\t'});
            if (normalizedOpts.Length != 1) {
              args.RemoveAt(n);
              int k = 0;
              for (int i = 0; i < normalizedOpts.Length; i++) { string opt = normalizedOpts[i];
                if (opt.Length == 0) continue;
                args.Insert(n + k, opt);
                k++;
              }
            }
          }
        }
      }
      if (args.Count > 0) {
        // The first word selects a command by name, ignoring case. Label entries are only headings
        // and never match.
        match = Commands.FirstOrDefault(o => CommandNameMatches(o, args[0])  && !o.IsLabel);
      }
      if (match == null) {
        // A command with a null Name is the fallback that takes the whole argument list, including
        // the first word.
        match = Commands.FirstOrDefault(o => o.Name == null && !o.IsLabel);
      }
      if (match == null) {
        bool DoLongHelp = false;
        string help = null;
        // "/?" anywhere gives the command list; "/??" adds options. Any text after them becomes
        // the search filter, for example "/??host" gives long help filtered by "host".
        String helpCmd = args.FirstOrDefault(x => x.StartsWith("/?"));
        if (helpCmd != null) {
          if (helpCmd.StartsWith("/??")) {
            DoLongHelp = true;
            help = StringUtilities.EmptyAsNull(helpCmd.Substring(3));
          } else {
            help = StringUtilities.EmptyAsNull(helpCmd.Substring(2));
          }
        } else {
          if (args.Contains("/CommandXML")) {
            CommandXML(Commands);
            return false;
          }
          if (args.Any()) {
            Output.WriteLine("Unrecognized command: '{0}'", args[0]);
            // With a single command, an unknown word shows that command's full options rather than
            // a bare list.
            DoLongHelp = Commands.Count() == 1;
          }
        }
        Usage(Commands, DoLongHelp , help);
        return false;
      }
      // Named commands drop their own name; the nameless fallback keeps every argument.
      var actualArgs = match.Name != null ? args.Skip(1).ToList() : args.ToList();
      bool error = false;
      if (actualArgs.Any()) {
        // "/?" or "-?" right after the command name shows that command's options instead of
        // parsing.
        if (actualArgs[0] == "/?" || actualArgs[0] == "-?") {
          Usage(new CommandDescription[] {match}, true, null);
          return false;
        }
      }
      // Any reported message sets error, including ones after which ParseOptions still returns a
      // list. So missing required options or bad counts also make Execute return false.
      var options = ParseOptions(actualArgs, match, msg => { Output.WriteLine(msg); error = true; });
      if (error) return false;
      CurrentDescription = match;
      CurrentArguments = options;
      if (!parseOnly && match.CommandHandler != null) {
        match.CommandHandler(match, options);
      }
      return true;
    }

    /// <summary>
    /// Shortcut for a program with one command, using the static overload below.
    /// </summary>
    public static bool Execute(CommandDescription cmd, string[] args) {
      return CommandLineParser.Execute(new CommandDescription[] { cmd }, args, null);
    }

    public static bool Execute(IList<CommandDescription> cmds, string[] args, Action<CommandDescription> postProcess = null)
    {
      // Asserts that every command has a handler, because this overload always runs the matched
      // handler. The parser is built with a null name, so the program name comes from the entry
      // assembly.
      Debugging.AlwaysAssert(UtilityError.AllCommandsMustHaveACommandhander, cmds.All(c => c.CommandHandler != null));
      var parser = new CommandLineParser(null, cmds);
      if (postProcess != null) {
        parser.PostProcessOptions += postProcess;
      }
      return parser.Execute(args);
    }

    static List<string> PrepareCommandLine(IList<CommandLineOption> Options, bool onlySpecified = false) {
      List<string> args = new List<string>();
      foreach (var opt in Options.Where(opt => (!onlySpecified || opt.Specified))) {
        if (!String.IsNullOrEmpty(opt.OptionName)) {
          var boolOption = opt as CommandLineOption<bool>;
          if (boolOption != null) {
            if (boolOption.Value) {
              args.Add("/" + opt.OptionName);
            }
            else {
              args.Add("/no" + opt.OptionName);
            }
            continue;
          }
          var listOption = opt as CommandLineOption<List<string>>;
          if (listOption != null) {
            args.Add("/" + opt.OptionName);
            var lst = (List<string>)opt.Value;
            if (lst != null && lst.Any()) {
              args.Add(ListUtilities.ConcatenateToString(lst, ","));
            }
            else {
              args.Add("<none>");
            }
            continue;
          }
          args.Add("/" + opt.OptionName);
          args.Add(opt.Value?.ToString() ?? "");
        }
      }
      return args;
    }

    /// <summary>
    /// Joins the tokens with spaces, quoting any token that is empty, whitespace-only or contains a
    /// space. For example, the value "my file" is written as "my file" in quotes.
    /// </summary>
    public static String MakeCommandLine(IList<CommandLineOption> Options, bool onlySpecified = false) {
      List<string> args = PrepareCommandLine(Options, onlySpecified);
      String ret = String.Empty;
      foreach (string s in args) {
        if (ret.Length > 0) {
          ret += " ";
        }
        if (String.IsNullOrWhiteSpace(s) || s.Contains(' ')) {
          ret += "\"" + s + "\"";
        } else {
          ret += s;
        }
      }
      return ret;
    }

    public static string MakeCommandLine(IEnumerable<String> args) {
      return MakeCommandLineQuotable(null, args);
    }
    /// <summary>
    /// A null argument becomes an empty string and an empty one becomes a pair of quotes. An
    /// argument containing a space, ^, &amp;, &lt; or &gt; (or any extra character given) is
    /// wrapped in quotes, so "a&amp;b" is written quoted.
    /// </summary>
    public static string MakeCommandLineQuotable(string additionalQuotable, IEnumerable<String> args) {
      char[] charactersRequiringQuotes = new char[] { ' ', '^', '&', '<', '>' };
      if (additionalQuotable != null) {
        charactersRequiringQuotes = charactersRequiringQuotes.Concat(additionalQuotable.ToCharArray()).ToArray();
      }
      return ListUtilities.ConcatenateToString(args.Select(a => a == null ? "" : a == "" ? "\"\"" : a.IndexOfAny(charactersRequiringQuotes) != -1 ? "\"" + a + "\"" : a), " ");
    }

    public static string MakeCommandLine(params String[] args) {
      return MakeCommandLine((IEnumerable<String>)args);
    }

    /// <summary>
    /// Same tokens as MakeCommandLine, returned as an array, for starting a process with separate
    /// arguments.
    /// </summary>
    public static string[] MakeCommandLineArray(IList<CommandLineOption> Options, bool onlySpecified = false) {
      List<string> args = PrepareCommandLine(Options, onlySpecified);
      string[] ret = new string[args.Count];
      for (int n = 0; n < args.Count; n++) {
        ret[n] = args[n];
      }
      return ret;
    }

    public static void SetValuesFromDefaults(CommandDescription[] cmds) {
      foreach (CommandDescription c in cmds) {
        SetValuesFromDefaults(c.Options);
      }
    }
    /// <summary>
    /// Puts each option back to its default without touching Specified.
    /// </summary>
    public static void SetValuesFromDefaults(IEnumerable<CommandLineOption> options) { // enumerable rather than IList so it will work where we have a C++ enum list that implements IEnumerable but not IList
      foreach (CommandLineOption opt in options) {
        opt.Value = opt.DefaultValue;
      }
    }

    /// <summary>
    /// Splits off the program part of a command line. A quoted program runs to the next quote:
    /// "\"my tool.exe\" /a b" gives program "my tool.exe" and args "/a b". Without a closing quote,
    /// the rest of the line is the program. Otherwise the program ends at the first whitespace;
    /// null or blank input gives two empty strings.
    /// </summary>
    static void SplitCommandLine(String cmdLine, out string program, out string args) {
      cmdLine = cmdLine ?? "";
      cmdLine = cmdLine.Trim();
      if (String.IsNullOrEmpty(cmdLine)) {
        program = args = "";
        return;
      }
      if (cmdLine[0] == '"') {
        int end = cmdLine.IndexOf('"', 1);
        if (end == -1) {
          program = cmdLine.Substring(1).Trim();
          args = "";
          return;
        }
        else {
          program = cmdLine.Substring(1, end - 1).Trim();
          args = cmdLine.Substring(end + 1).Trim();
          return;
        }
      }
      else {
        int n = 0;
        for (; n < cmdLine.Length && !char.IsWhiteSpace(cmdLine[n]); n++) { }
        program = cmdLine.Substring(0, n);
        args = cmdLine.Substring(n).Trim();
      }
    }

    /// <summary>
    /// Keeps the arguments of an existing command line and swaps in a new program, quoting it if it
    /// contains a space. Variables are expanded only in the argument part, using the dollar-curly
    /// syntax with substs, and errorAction is passed on to ExpandVariables.
    /// </summary>
    public static string GenerateCommandLine(String originalCommandLine, String newProgramName, IDictionary<String, Object> substs, Func<string, object> errorAction)
    {
      string args = CommandLineArgs(originalCommandLine);
      newProgramName = newProgramName.Trim();
      if (newProgramName.Contains(" "))
      {
        newProgramName = "\"" + newProgramName + "\"";
      }
      if (!String.IsNullOrEmpty(args))
      {
        args = StringUtilities.ExpandVariables(args, StringUtilities.VARIABLE_DOLLAR_CURLY, substs, errorAction);
        return newProgramName + " " + args.Trim();
      }
      else
      {
        return newProgramName;
      }
    }

    public static string CommandLineProgram(String commandLine) {
      string program, args;
      SplitCommandLine(commandLine, out program, out args);
      return program;
    }

    public static string CommandLineArgs(String commandLine) {
      string program, args;
      SplitCommandLine(commandLine, out program, out args);
      return args;
    }

    /// <summary>
    /// Only checks that double quotes come in pairs; null counts as valid.
    /// </summary>
    public static bool IsValidCommandLine(string cmdLine) {
      return (cmdLine ?? "").Count(c => c == '"') % 2 == 0;
    }

    /// <summary>
    /// Splits on spaces and tabs; a token starting with a quote runs to the next quote, with the
    /// quotes removed. No escapes are handled, and text right after a closing quote starts a new
    /// token, so "\"a\"b" gives "a" and "b". An unclosed quote asserts when throwIfError is true,
    /// and otherwise returns null.
    /// </summary>
    public static List<string> ParseCommandLine(string cmdLine, bool throwIfError=true) {
      var args = new List<string>();
      for (int n = 0; n < cmdLine.Length;) {
        for (; n < cmdLine.Length && Char.IsWhiteSpace(cmdLine[n]); n++) { }
        if (n == cmdLine.Length) {
          break;
        }
        if (cmdLine[n] == '"') {
          int m = cmdLine.IndexOf('"', n + 1);
          if (m == -1) {
            Debugging.AlwaysAssertNoStack(UtilityError.MissingCloseQuoteIn, !throwIfError, cmdLine);
            return null;
          }
          args.Add(cmdLine.Substring(n + 1, m - n - 1));
          n = m + 1;
        }
        else {
          // The token ends at whichever of space or tab comes first. If only one is found, Max
          // picks it over the -1; if neither is found, the token runs to the end.
          int spaceIndex = cmdLine.IndexOf(' ', n + 1);
          int tabIndex = cmdLine.IndexOf('\t', n + 1);
          int argumentEnd;
          if (tabIndex == -1 && spaceIndex == -1)
            argumentEnd = cmdLine.Length;
          else if (tabIndex == -1 || spaceIndex == -1)
            argumentEnd = Math.Max(tabIndex, spaceIndex);
          else
            argumentEnd = Math.Min(spaceIndex, tabIndex);
          args.Add(cmdLine.Substring(n, argumentEnd - n));
          n = argumentEnd;
        }
      }
      return args;
    }
  }
}
