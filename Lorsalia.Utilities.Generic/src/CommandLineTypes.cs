using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// A description of a single command
    /// </summary>
    public class CommandDescription
    {
        /// <summary>
        /// First word on the command line which must match given text (case insensitive match)
        /// </summary>
        public string Name;

        /// <summary>
        /// Delegate to be called to perform command
        /// </summary>
        public Action<CommandDescription, IList<string>> CommandHandler;

        /// <summary>
        /// Minimum number of parameters
        /// </summary>
        public int MinArgs;

        /// <summary>
        /// Maximum number of parameters
        /// </summary>
        public int MaxArgs;

        public string[] SubCommands;

        /// <summary>
        /// Find command line option with given name
        /// </summary>
        public CommandLineOption Lookup(string name)
        {
            var option = Options.FirstOrDefault(opt => opt.OptionName == name);
            Debugging.AlwaysAssert( UtilityError.NoOptionNamed, option != null, name);

            return option;
        }

        /// <summary>
        /// Find command line option with given name
        /// </summary>
        public CommandLineOption<T> Lookup<T>(string name)
        {
            var option = Options.FirstOrDefault(opt => opt.OptionName == name);
            Debugging.AlwaysAssert(UtilityError.NoOptionNamed, option != null, name);

            return (CommandLineOption<T>)option;
        }

        /// <summary>
        /// Return value of options with given name
        /// </summary>
        public T GetOptionValue<T>(string name)
        {
            return (T)Lookup(name).Value;
        }

        /// <summary>
        /// Set value of options with given name
        /// </summary>
        public void SetOptionValue<T>(string name, T value)
        {
            var opt = Lookup<T>(name);
            opt.Value = value;
            opt.Specified = true;
        }

        /// <summary>
        /// if true, this item is a "label", i.e. a heading for a section of the table
        /// </summary>
        public bool IsLabel { get; set; }

        /// <summary>
        /// The list of options and their descriptions
        /// </summary>
        public IList<CommandLineOption> Options = new List<CommandLineOption>();

        /// <summary>
        /// A short description of the command
        /// </summary>
        public string Description = "[options] <parameters> ...";

        /// <summary>
        /// More detailed description of the command
        /// </summary>
        public string LongDescription = "";

        /// <summary>
        /// Set to true (default) to automatically expand wildcards on the parameters.
        /// For example "f*.txt" would be expanded to "f.txt;files.txt;ferocious.txt;".  This is particularly useful in
        /// windows, since the windows shell does not provide shell expansion like Unix does.
        /// </summary>
        public bool ExpandWildcards = true;

        public CommandDescription()
        {
            IsLabel = false;
        }

        /// <summary>
        /// User data
        /// </summary>
        public object Data { get; set; }
    }

    /// <summary>
    /// A label heading a section of the command table
    /// </summary>
    public class CommandDescriptionLabel : CommandDescription
    {
        public CommandDescriptionLabel(string label)
        {
            IsLabel = true;
            Name = label;
            Description = "";
        }
    }

    /// <summary>
    /// A command line option name and value.
    /// </summary>
    public class CommandLineOption
    {
        protected Func<object> m_GetValue;
        protected Action<object> m_SetValue;
        object m_Value;

        /// <summary>
        /// Name (e.g. "filename")
        /// </summary>
        public string OptionName { get; set; }

        /// <summary>
        /// Value type
        /// </summary>
        public Type OptionType { get; set; }

        /// <summary>
        /// Default value
        /// </summary>
        public object DefaultValue { get; set; }

        public static CommandLineOption<T> Create<T>(string name, T defaultValue, string description, CommandOptionFlag flags = CommandOptionFlag.None)
        {
            return new CommandLineOption<T>(name, defaultValue, description, flags);
        }

        public static CommandLineOption<T> Create<T>(
            object container,
            System.Linq.Expressions.Expression<Func<T>> expression,
            string description = "",
            string optionName = null,
            CommandOptionFlag flags = CommandOptionFlag.None)
        {

            MemberInfo member = ((System.Linq.Expressions.MemberExpression)expression.Body).Member;
            optionName = optionName ?? member.Name;
            if (optionName.StartsWith("m_"))
            {
                optionName = optionName.Substring(2);
            }

            if (member is PropertyInfo)
            {
                PropertyInfo prop = member as PropertyInfo;
                prop.GetValue(container);

                return new CommandLineOption<T>(
                    optionName,
                    (T)prop.GetValue(container),
                    description,
                    flags)
                {
                    m_GetValue = () => (T)prop.GetValue(container),
                    m_SetValue = (val) => prop.SetValue(container, val)
                };
            }

            if (member is FieldInfo)
            {
                FieldInfo field = member as FieldInfo;
                return new CommandLineOption<T>(
                    optionName,
                    (T)field.GetValue(container),
                    description,
                    flags)
                {
                    m_GetValue = () => (T)field.GetValue(container),
                    m_SetValue = (val) => field.SetValue(container, val)
                };
            }

            Debugging.AlwaysAssertNoStack(UtilityError.MustBeAMemberOrAField, false, member.Name);
            return null;
        }

        /// <summary>
        /// Option value
        /// </summary>
        public object Value
        {
            get
            {
                if (m_GetValue != null)
                    return m_GetValue();
                return m_Value;
            }
            set 
            {
                if (m_SetValue == null)
                    m_Value = value;
                else
                    m_SetValue(value);
            }
        }

        /// <summary>
        /// True if this option is specified on the command line
        /// </summary>
        public Boolean Specified { get; set; }
        
        /// <summary>
        /// A description of the option 
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Flags of the option
        /// </summary>
        public CommandOptionFlag Flags { get; set; }

        protected CommandLineOption()
        {}

        internal static IList<CommandLineOption> CreateList(params object[] commandLineOptionOrList)
        {
            var result = new List<CommandLineOption>();
            foreach (object o in commandLineOptionOrList)
            {
                if (o is CommandLineOption)
                {
                    result.Add(o as CommandLineOption);
                    continue;

                }

                if (o is IEnumerable<CommandLineOption>)
                {
                    result.AddRange(o as IEnumerable<CommandLineOption>);
                    continue;
                }

                throw new TranslationException( TranslatableMessage.Create(UtilityException.UnexpectedOptionValue, o) );
            }

            return result;
        }

        public override string ToString()
        {
            return string.Format("<CommandLineOption '{0}' '{1}'>", OptionName, Value);
        }
    }

    /// <summary>
    /// A command line option name and value.
    /// </summary>
    public class CommandLineOption<T> : CommandLineOption
    {
        /// <summary>
        /// Option value
        /// </summary>
        new public T Value
        {
            get
            {
                try
                {
                    return (T)base.Value;
                }
                catch (Exception )
                {
                    DebuggingNoTranslate.AlwaysAssert(base.Value != null,
                        "Cannot get value for {0}.  Probably because it was not include in the list of Options",
                        OptionName);

                    throw;
                }
            }
            set { base.Value = value; }
        }

        public static implicit operator T(CommandLineOption<T> option)
        {
            return option.Value;
        }

        internal CommandLineOption(string name, T defaultValue, string description, CommandOptionFlag flags = CommandOptionFlag.None)
        {
            Flags = flags;
            OptionName = name;
            OptionType = typeof(T);
            DefaultValue = defaultValue;
            Description = description;
            Specified = false;
        }

        /// <summary>
        /// Sets the value and marks it as "specified"
        /// </summary>
        public void Set(T value)
        {
            Value = value;
            Specified = true;
        }
    }

    /// <summary>
    /// A label heading a section of the option list
    /// </summary>
    public class CommandLineOptionLabel : CommandLineOption
    {
        public CommandLineOptionLabel(string text)
        {
            OptionName = null;
            OptionType = typeof(void);
            Description = text;
        }
    }
}
