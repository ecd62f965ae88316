using System;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class TranslationTests
    {
        /// <summary>
        /// The name is the file's group name, a dot and the message id. The two type arguments are
        /// the types Create takes for the message's two parameters.
        /// </summary>
        static readonly LogMessageDescriptor<string, int> Greeting = new LogMessageDescriptor<string, int>("Test.Greeting");

        static TranslationDatabase Load(string translatable, string translated)
        {
            // A fresh directory for each call keeps one test's files apart from another's.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "TestTranslatable.xml"), translatable);
            File.WriteAllText(Path.Combine(dir, "TestTranslated.xml"), translated);
            return new TranslationDatabase(dir);
        }

        /// <summary>
        /// This file holds the English text and the parameter count. The translated file gives
        /// French for Greeting only.
        /// </summary>
        const string Translatable = @"<TranslatableMessageGroups>
  <TranslatableMessages purpose='Message' groupName='Test'>
    <TranslatableMessage id='Greeting' parameters='2'>Hello {0}, you have {1} messages</TranslatableMessage>
    <TranslatableMessage id='Wrapped' parameters='1'>[{0:T}]</TranslatableMessage>
  </TranslatableMessages>
</TranslatableMessageGroups>";

        const string Translated = @"<TranslatableMessageGroups>
  <TranslatedMessages langId='French' groupName='Test'>
    <TranslatedMessage id='Greeting'>Bonjour {0}, vous avez {1} messages</TranslatedMessage>
  </TranslatedMessages>
</TranslatableMessageGroups>";

        [Fact]
        public void MessagesRenderInEachLanguage()
        {
            var db = Load(Translatable, Translated);
            var message = TranslatableMessage.Create(Greeting, "Ann", 3);
            // "en-us" is English and "fr" is the French group.
            Assert.Equal("Hello Ann, you have 3 messages", db.Render("en-us", message));
            Assert.Equal("Bonjour Ann, vous avez 3 messages", db.Render("fr", message));
            // A language without the message falls back to English, an unknown id is marked.
            Assert.Equal("[Hello {0}, you have {1} messages]", db.Render("de", "Test.Wrapped", "Test.Greeting"));
            // An id found in no file is rendered wrapped in "??".
            Assert.Equal("??Test.Nothing??", db.Render("fr", "Test.Nothing"));
            // Both messages of the Test group are listed.
            Assert.Equal(2, db.AllTranslatableMessages.Count);

            var ex = new TranslationException(message);
            Assert.StartsWith("Bonjour Ann", TranslationDatabase.Render(ex, db, "fr", includeStackTrace: false));
            // Without a language, English is rendered.
            Assert.Equal("Hello Ann, you have 3 messages", TranslationDatabase.Render(new ApplicationExceptionNoStack(message), db));
            // A no-translate exception renders its own text and needs no database.
            Assert.Equal("plain", TranslationDatabase.Render(new ApplicationExceptionNoTranslateNoStack("plain")));

            // Setting an unsupported language throws. The message lists the supported languages.
            var unknown = Assert.Throws<TranslationException>(() => db.CurrentLanguage = "it");
            Assert.Equal("'it' is not a supported language. Languages are: en-us, fr", TranslationDatabase.Render(unknown, includeStackTrace: false));
        }

        [Fact]
        public void EnumValuesWithoutTranslationFallBackToEnglish()
        {
            // Adds a DayOfWeek group that has English text only.
            var db = Load(Translatable.Replace("</TranslatableMessageGroups>", @"  <TranslatableMessages purpose='Message' groupName='System.DayOfWeek'>
    <TranslatableMessage id='Monday'>Monday</TranslatableMessage>
  </TranslatableMessages>
</TranslatableMessageGroups>"), Translated);
            db.CurrentLanguage = "fr";
            // French has no entry for Monday, so the English text is used.
            Assert.Equal("Monday", db.TranslateEnumValue(DayOfWeek.Monday));
        }

        [Fact]
        public void FilesAreCheckedAgainstTheSchema()
        {
            // A missing groupName fails schema validation while loading.
            Assert.Throws<XmlSchemaValidationException>(() => Load(Translatable.Replace("groupName='Test'", ""), Translated));
            var duplicate = Translatable.Replace("id='Wrapped'", "id='Greeting'");
            // Two messages with one id in the same group are refused, and the message names the
            // full id.
            var ex = Assert.Throws<ApplicationExceptionNoStack>(() => Load(duplicate, Translated));
            Assert.StartsWith("Duplicate entries for 'Test.Greeting' at ", TranslationDatabase.Render(ex));
        }

        [Fact]
        public void EveryLibraryDescriptorHasEnglishText()
        {
            // Reads the translation files next to the library assembly.
            var db = new TranslationDatabase(FileUtilities.CurrentAssemblyDirectory());
            // Every public field of a marked class is taken to be a static LogMessageDescriptor.
            var types = typeof(UtilityError).Assembly.GetTypes().Where(t => t.IsDefined(typeof(LogMessageDescriptorsAttribute), false)).ToList();
            Assert.NotEmpty(types);
            foreach (var type in types)
            {
                foreach (var field in type.GetFields())
                {
                    var name = ((LogMessageDescriptor)field.GetValue(null)).Name;
                    // The name is passed as the message, so a failure shows which descriptor has
                    // no English text.
                    Assert.True(db.TranslatableMessageTable.ContainsKey(name), name);
                }
            }
        }
    }
}
