/*
 * Keeps a store of message texts and turns them into localized strings.
 * LoadAllTranslationsFromDirectory first reads "*Translatable.xml" definition files into the
 * default-language table and the message metadata. It then reads "*Translated.xml" files into
 * per-language tables, keyed by canonical language id and then by "group.id".
 * TranslateWithoutRender looks a key up in the requested language, then in the default language.
 * RenderEx adds formatting on top: up to three parameters are applied, and a "{n:T}" placeholder
 * causes the parameter itself to be translated first. The static Render(Exception) builds a
 * database from the assembly directory when none is passed and renders exceptions that carry a
 * translatable message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Collections;
using System.Xml.Serialization;
using System.Diagnostics;

namespace Lorsalia.Utilities.Generic
{
    [Serializable]
    [RequiresBackwardCompatibility]
    public class TranslationDatabase : IDeepComparable
    {
        /// <summary>
        /// Builds a new list on every call. TranslatableMessageTable instead hands out the live
        /// dictionary, which LoadTranslationDefinitions replaces wholesale, so a reference held
        /// across a reload still points at the old table.
        /// </summary>
        public List<LogMessageInfo> AllTranslatableMessages => m_Info.Values.ToList();
        public Dictionary<string, LogMessageInfo> TranslatableMessageTable => m_Info;

        /// <summary>
        /// Every loaded file, definition or translation, is validated against this schema. The path
        /// is resolved once, when the type is initialized.
        /// </summary>
        public static readonly string SchemaFile = FileUtilities.FindInCurrentAssemblyDirectory("TranslatableMessages.xsd", true);

        /// <summary>
        /// Used directly as a key into m_Translations, so it has to be in canonical form already:
        /// lower case and hyphenated. LoadTranslationDefinitions asserts exactly that.
        /// </summary>
        public const string DEFAULT_LANGUAGE = "en-us";

        /// <summary>
        /// Maps a canonical language id to a table of "group.id" to text. The default-language
        /// table holds the source texts and is the fallback for every lookup.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> m_Translations = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, LogMessageInfo> m_Info = new Dictionary<string, LogMessageInfo>();
        string m_CurrentLanguage = DEFAULT_LANGUAGE;

        /// <summary>
        /// With null, nothing is loaded and no default table exists yet, so lookups fail until some
        /// load creates it.
        /// </summary>
        public TranslationDatabase(string loadFromDirectory = null)
        {
            if (loadFromDirectory != null)
            {
                LoadAllTranslationsFromDirectory(loadFromDirectory);
            }
        }

        public IEnumerable<string> LanguageIds => m_Translations.Keys;

        public Dictionary<string, Dictionary<string, string>> Translations => m_Translations;


        /// <summary>
        /// Texts from these files accumulate in the default-language table across calls, and a
        /// repeated key overwrites the earlier text. m_Info, however, is replaced by this call's
        /// entries alone, and the duplicate check only spans the files passed to this call.
        /// </summary>
        public void LoadTranslationDefinitions(IEnumerable<string> files)
        {
            DebuggingNoTranslate.AlwaysAssert(DEFAULT_LANGUAGE == CanonicalizeLangId(DEFAULT_LANGUAGE));

            Dictionary<string, string> defaultlangtable;
            // Creating the default table even when files is empty means the fallback lookup in
            // TranslateWithoutRender finds a table.
            if (!m_Translations.TryGetValue(DEFAULT_LANGUAGE, out defaultlangtable))
            {
                defaultlangtable = new Dictionary<string, string>();
                m_Translations[DEFAULT_LANGUAGE] = defaultlangtable;
            }
            Dictionary<string, LogMessageInfo> messageInfos = new Dictionary<string, LogMessageInfo>();
            foreach (string file in files)
            {
                XElement descriptors = XDocumentUtilities.LoadWithValidation(file, SchemaFile).Element("TranslatableMessageGroups");
                foreach (XElement translatableMessageGroup in descriptors.Elements("TranslatableMessages"))
                {
                    // Parsed case-insensitively. A missing attribute yields an empty string, which
                    // Enum.Parse rejects with an exception.
                    LogMessageDescriptorType purpose = (LogMessageDescriptorType)Enum.Parse(typeof(LogMessageDescriptorType), XDocumentUtilities.AttributeValue(translatableMessageGroup, "purpose", ""), ignoreCase: true);
                    string groupName = XDocumentUtilities.AttributeValue(translatableMessageGroup, "groupName", "");
                    foreach (XElement translatableMessage in translatableMessageGroup.Elements())
                    {
                        // Keys are qualified by group: group "Files" with id "NotFound" becomes
                        // "Files.NotFound".
                        string id = groupName + "." + XDocumentUtilities.AttributeValue(translatableMessage, "id", "");
                        if (translatableMessage.Name == "TranslatableMessage")
                        {
                            defaultlangtable[id] = translatableMessage.Value.Trim();
                        }
                        else if (translatableMessage.Name == "TranslatableMessageXml")
                        {
                            // An XML message stores the serialized markup of its first child
                            // element as its text.
                            defaultlangtable[id] = translatableMessage.Elements().First().ToString();
                        }
                        else
                        {
                            DebuggingNoTranslate.AlwaysAssert(false, "should not get here");
                        }
                        LogMessageInfo msginfo = new LogMessageInfo()
                        {
                            DescriptorName = groupName + "." + XDocumentUtilities.AttributeValue(translatableMessage, "id", ""),
                            Purpose = purpose,
                            Parameters = XDocumentUtilities.AttributeValue(translatableMessage, "parameters", "")
                        };
                        // -1 stands in the duplicate report when the element carries no line
                        // information.
                        int lineNumber = ((System.Xml.IXmlLineInfo)translatableMessage).HasLineInfo() ? ((System.Xml.IXmlLineInfo)translatableMessage).LineNumber : -1;
                        Debugging.AlwaysAssertNoStack(UtilityError.DuplicateEntriesForAt, !messageInfos.ContainsKey(msginfo.DescriptorName), msginfo.DescriptorName, file + ":" + lineNumber);
                        messageInfos.Add(msginfo.DescriptorName, msginfo);
                    }
                }
            }
            m_Info = messageInfos;
        }

        /// <summary>
        /// Adds texts for each language, creating a table the first time a canonical langId
        /// appears. An entry from a later file replaces an earlier one with the same key. A group
        /// whose langId canonicalizes to "en-us" writes straight into the definition table.
        /// </summary>
        public void LoadTranslatedFiles(IEnumerable<string> files)
        {
            foreach (string file in files)
            {
                XElement descriptors = XDocumentUtilities.LoadWithValidation(file, SchemaFile).Element("TranslatableMessageGroups");
                foreach (XElement translatedMessages in descriptors.Elements("TranslatedMessages"))
                {
                    string langId = CanonicalizeLangId(XDocumentUtilities.AttributeValue(translatedMessages, "langId", null));
                    Debugging.AlwaysAssert(UtilityError.LangidNotFound, langId != null);
                    Dictionary<string, string> translationTable;
                    if (!m_Translations.TryGetValue(langId, out translationTable))
                    {
                        translationTable = new Dictionary<string, string>();
                        m_Translations[langId] = translationTable;
                    }
                    string groupName = XDocumentUtilities.AttributeValue(translatedMessages, "groupName", "");
                    foreach (XElement translatedMessage in translatedMessages.Elements())
                    {
                        string id = groupName + "." + XDocumentUtilities.AttributeValue(translatedMessage, "id", "");
                        if (translatedMessage.Name == "TranslatedMessage")
                        {
                            translationTable[id] = translatedMessage.Value.Trim();
                        }
                        else if (translatedMessage.Name == "TranslatableMessageXml")
                        {
                            translationTable[id] = translatedMessage.Elements().First().ToString();
                        }
                        else
                        {
                            DebuggingNoTranslate.AlwaysAssert(false, "should not get here");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Definitions load before translations, so the default table exists first and any "en-us"
        /// translated entries overwrite the source texts. The return value counts files found, for
        /// example 3 definition files plus 5 translated files gives 8.
        /// </summary>
        public int LoadAllTranslationsFromDirectory(string directoryName)
        {
            using (Timed.Block("LoadAllTranslationsFromDirectory"))
            {
                string[] translatableFiles = Directory.GetFiles(directoryName, "*Translatable.xml");
                string[] translatedFiles = Directory.GetFiles(directoryName, "*Translated.xml");
                LoadTranslationDefinitions(translatableFiles);
                LoadTranslatedFiles(translatedFiles);
                return translatableFiles.Length + translatedFiles.Length;
            }
        }

        public bool ReturnLabels { get; set; }
        public bool MarkText { get; set; }
        /// <summary>
        /// Looks the id up in the requested language's table first. That table is the default one
        /// when the language is unknown and throwIfLanguageNotFound is false. The next step is the
        /// default-language table. If the id is still missing, preserveNonTranslatable returns the
        /// id itself. Otherwise returnStringIdIfNotFound turns "A.B" into "??A.B??", and with
        /// neither flag set the call reaches the assertion.
        /// </summary>
        public string TranslateWithoutRender(string langId, string stringId, bool returnStringIdIfNotFound = false, bool throwIfLanguageNotFound = true, bool preserveNonTranslatable = false)
        {
            Dictionary<string, string> translationtable = GetTranslationTable(langId, throwIfLanguageNotFound);
            string text;
            if (!translationtable.TryGetValue(stringId, out text))
            {
                if (!m_Translations[DEFAULT_LANGUAGE].TryGetValue(stringId, out text))
                {
                    if (preserveNonTranslatable)
                    {
                        text = stringId;
                    }
                    else if (returnStringIdIfNotFound)
                    {
                        text = "??" + stringId + "??";
                    }
                    else
                    {
                        Debugging.AlwaysAssert(UtilityError.StringIdIsNotDefined, false, stringId);
                    }
                }
            }
            // Both flags apply only after the lookup, so a missing id still goes through the
            // handling above. When both are set, ReturnLabels wins.
            if (ReturnLabels)
            {
                return stringId;
            }
            if (MarkText)
            {
                return "--" + text + "--";
            }
            return text;
        }

        /// <summary>
        /// Keys match case-insensitively. CanonicalizeLangId lowers each value afterwards, so
        /// "French" and "fr-FR" both end up as "fr".
        /// </summary>
        static Dictionary<string, string> s_LanguageCanonicalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FR-FR", "FR" },
            { "DE-DE", "DE" },
            { "IT-IT", "IT" },
            { "RU-RU", "RU" },

            { "Chinese (Simplified)", "ZH-CN" },
            { "Chinese (Traditional)", "ZH-TW" },
            { "English", "EN-US" },
            { "French", "FR" },
            { "German", "DE" },
            { "Italian", "IT" },
            { "Japanese", "JA-JP" },
            { "Korean", "KO-KO" },
            { "Portuguese (Brazil)", "PT-BR" },
            { "Russian", "RU" },
            { "Spanish", "ES-AR" },
        };

        /// <summary>
        /// Known names are mapped first, then the result is lower-cased and underscores become
        /// hyphens. "German" becomes "DE" and then "de"; "pt_BR" is not in the table and becomes
        /// "pt-br".
        /// </summary>
        public string CanonicalizeLangId(string lang)
        {
            if (s_LanguageCanonicalNames.ContainsKey(lang))
            {
                lang = s_LanguageCanonicalNames[lang];
            }
            return lang.ToLower().Replace('_', '-');
        }


        /// <summary>
        /// An unknown language hits the assertion unless throwIfNotFound is false; in that case the
        /// default table is returned. The recursive call always passes true, so a missing default
        /// table still reaches the assertion.
        /// </summary>
        public Dictionary<string, string> GetTranslationTable(string langId, bool throwIfNotFound = true)
        {
            Dictionary<string, string> table;
            if (!m_Translations.TryGetValue(CanonicalizeLangId(langId), out table))
            {
                Debugging.AlwaysAssert(UtilityError.LanguageIsNotDefined, !throwIfNotFound, langId);
                return GetTranslationTable(DEFAULT_LANGUAGE, throwIfNotFound: true);
            }
            return table;
        }

        public bool ContainsLanguage(string langId)
        {
            // Null or empty ids return false before canonicalization, which would otherwise look
            // them up in s_LanguageCanonicalNames.
            return !string.IsNullOrEmpty(langId) && m_Translations.ContainsKey(CanonicalizeLangId(langId));
        }

        /// <summary>
        /// Equality covers only the translation tables. m_Info, CurrentLanguage, ReturnLabels and
        /// MarkText are ignored.
        /// </summary>
        public bool DeepCompare(object compareTo)
        {
            var other = compareTo as TranslationDatabase;
            return DeepCompareUtils.Result(other != null && (other == this || DeepCompareUtils.DeepCompare(m_Translations, other.m_Translations)));
        }

        public string CurrentLanguage
        {
            get
            {
                return m_CurrentLanguage;
            }
            set
            {
                // Validated with ContainsLanguage and then stored in canonical form, so setting
                // "French" makes the getter return "fr".
                Debugging.AlwaysAssert(UtilityError.IsNotASupportedLanguageLanguagesAre, ContainsLanguage(value), value, LanguageIds.CslString());
                m_CurrentLanguage = CanonicalizeLangId(value);
            }
        }
        /// <summary>
        /// Uses the default TranslateWithoutRender flags. An id missing from both the current and
        /// the default table therefore reaches the assertion rather than returning a placeholder.
        /// </summary>
        public string this[string key] => TranslateWithoutRender(CurrentLanguage, key);
        public string this[LogMessageDescriptor desc] => this[desc.Name];

        public string Render(string languageId, TranslatableMessage translatableMessage) => Render(languageId, translatableMessage.LogMessageDescriptorName, translatableMessage.M1, translatableMessage.M2, translatableMessage.M3);
        public string RenderEx(bool preserveNonTranslatable, string languageId, TranslatableMessage translatableMessage) => RenderEx(preserveNonTranslatable, languageId, translatableMessage.LogMessageDescriptorName, translatableMessage.M1, translatableMessage.M2, translatableMessage.M3);
        /// <summary>
        /// Once both null checks pass, any exception while rendering falls back to the descriptor
        /// name followed by the three raw parameters, untranslated.
        /// </summary>
        public string Render(string languageId, ISupportsTranslatableMessage message)
        {
            DebuggingNoTranslate.AlwaysAssertArgNotNull(message, "Message is null");
            DebuggingNoTranslate.AlwaysAssertArgNotNull(message.TranslatableMessage, "Message.TranslatableMessage is null");
            try
            {
                return Render(languageId, message.TranslatableMessage.LogMessageDescriptorName,
                              message.TranslatableMessage.M1, message.TranslatableMessage.M2, message.TranslatableMessage.M3);
            }
            catch
            {
                return string.Format("{0}: {1} {2} {3}", message.TranslatableMessage.LogMessageDescriptorName,
                                message.TranslatableMessage.M1, message.TranslatableMessage.M2, message.TranslatableMessage.M3);
            }
        }

        public string Render(string languageId, string messageId, object p1 = null, object p2 = null, object p3 = null) => RenderEx(false, languageId, messageId, p1, p2, p3);

        /// <summary>
        /// Unknown languages quietly fall back to the default, and unknown ids render as "??id??"
        /// (or as the id itself when preserveNonTranslatable is set). Example: the text "Cannot
        /// open {0:T} in {1}" with p1 "Files.Log" and p2 "C:" has p1 replaced by the translation of
        /// "Files.Log" before "{0}" is formatted.
        /// </summary>
        public string RenderEx(bool preserveNonTranslatable, string languageId, string messageId, object p1 = null, object p2 = null, object p3 = null)
        {
            string format = null;
            try
            {
                string result = TranslateWithoutRender(languageId, messageId, returnStringIdIfNotFound: true, throwIfLanguageNotFound: false, preserveNonTranslatable: preserveNonTranslatable);
                // Captured before the {n:T} rewrites, so the error message shows the text exactly
                // as it was looked up.
                format = result;
                if (result.Contains("{0:T}"))
                {
                    result = result.Replace("{0:T}", "{0}");
                    // Only non-blank string parameters are translated, as ids. Any other value,
                    // including null or a number, becomes an empty string.
                    p1 = p1 is string && !string.IsNullOrWhiteSpace((string)p1) ? TranslateWithoutRender(languageId, (string)p1, returnStringIdIfNotFound: true, throwIfLanguageNotFound: false, preserveNonTranslatable: preserveNonTranslatable) : "";
                }
                if (result.Contains("{1:T}"))
                {
                    result = result.Replace("{1:T}", "{1}");
                    p2 = p2 is string && !string.IsNullOrWhiteSpace((string)p2) ? TranslateWithoutRender(languageId, (string)p2, returnStringIdIfNotFound: true, throwIfLanguageNotFound: false, preserveNonTranslatable: preserveNonTranslatable) : "";
                }
                if (result.Contains("{2:T}"))
                {
                    result = result.Replace("{2:T}", "{2}");
                    p3 = p3 is string && !string.IsNullOrWhiteSpace((string)p3) ? TranslateWithoutRender(languageId, (string)p3, returnStringIdIfNotFound: true, throwIfLanguageNotFound: false, preserveNonTranslatable: preserveNonTranslatable) : "";
                }

                // Parameters the text does not reference are ignored. A placeholder such as {3},
                // or an unbalanced brace, makes string.Format throw, and the catch wraps that with
                // the ids and parameters.
                return string.Format(result, p1, p2, p3);
            }
            catch (Exception exc)
            {
                throw new ApplicationException($"Translation error: languageId={languageId}, messageId={messageId}, p1='{p1}', p2='{p2}', p3='{p3}': {format}", exc);
            }
        }

        /// <summary>
        /// Builds a database from the assembly directory only when tdb is null, and swallows any
        /// construction failure. tdb is assigned only on success, so the result reports whether a
        /// database is available.
        /// </summary>
        private static bool FindTranslationDatabase(ref TranslationDatabase tdb)
        {
            try
            {
                tdb = tdb ?? new TranslationDatabase(FileUtilities.CurrentAssemblyDirectory());
                return true;
            }
            catch { }
            return tdb != null;
        }

        /// <summary>
        /// The translated path is taken only when the exception carries a non-null
        /// TranslatableMessage and a database can be found or built. The stack trace is appended
        /// unless it is turned off or the exception is an ApplicationExceptionNoStack.
        /// </summary>
        public static string Render(Exception exception, TranslationDatabase translationDatabase = null, string languageId = DEFAULT_LANGUAGE, bool includeStackTrace = true)
        {
            {
                ISupportsTranslatableMessage translatable = exception as ISupportsTranslatableMessage;
                if (translatable != null && translatable.TranslatableMessage != null && FindTranslationDatabase(ref translationDatabase))
                {
                    string res = translationDatabase.Render(languageId, translatable.TranslatableMessage);
                    if (includeStackTrace && !(exception is ApplicationExceptionNoStack))
                    {
                        res += Environment.NewLine + exception.StackTrace;
                    }
                    return res;
                }
            }
            // Falls back to the plain message for the no-stack exception types, or when no trace
            // is wanted. Otherwise ToString gives the type, message and stack.
            if (exception is ApplicationExceptionNoTranslateNoStack || exception is ApplicationExceptionNoStack || !includeStackTrace)
            {
                return exception.Message;
            }
            return exception.ToString();
        }
        /// <summary>
        /// Translates into CurrentLanguage with the default flags, so an enum value without an
        /// entry reaches the assertion.
        /// </summary>
        public string TranslateEnumValue(object enumValue)
        {
            string enumId = TranslateEnumId(enumValue);
            return TranslateWithoutRender(CurrentLanguage, enumId);
        }
        public static string TranslateEnumId(object enumValue)
        {
            // Type.FullName plus the value name: value Red of type N.Color gives "N.Color.Red". A
            // nested enum gives "N.Outer+Color.Red".
            return enumValue.GetType().FullName + "." + enumValue.ToString();
        }
    }
}
