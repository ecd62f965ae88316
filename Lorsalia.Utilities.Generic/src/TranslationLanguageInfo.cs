/*
 * Serializable description of one translation language: its ID, its English and native names, and
 * whether it is the default.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
    [Serializable]
    [RequiresBackwardCompatibility]
    public class TranslationLanguageInfo
    {
        public string LangId { get; set; }
        public string LanguageNameInEnglish { get; set; }
        public string LanguageNameInLanguage { get; set; }
        public bool IsDefaultLang { get; set; }
    }
}
