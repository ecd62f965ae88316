using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Descriptors of the library's errors; the generic arguments give the count and types of values each message takes.
    /// </summary>
    [LogMessageDescriptors]
    public static class UtilityError
    {
        // Command lines
        public static LogMessageDescriptorNoArgs AllCommandsMustHaveACommandhander = new LogMessageDescriptorNoArgs("UtilityError.AllCommandsMustHaveACommandhander");
        /// <summary>
        /// Each identifier is the class name, a dot and the field name. New entries should keep
        /// that pattern so identifiers stay unique.
        /// </summary>
        public static LogMessageDescriptor<String> CommandArgumentFileNotFound = new LogMessageDescriptor<String>("UtilityError.CommandArgumentFileNotFound");
        public static LogMessageDescriptor<String> MissingCloseQuoteIn = new LogMessageDescriptor<String>("UtilityError.MissingCloseQuoteIn");
        public static LogMessageDescriptor<String> MustBeAMemberOrAField = new LogMessageDescriptor<String>("UtilityError.MustBeAMemberOrAField");
        public static LogMessageDescriptor<String> NoOptionNamed = new LogMessageDescriptor<String>("UtilityError.NoOptionNamed");
        /// <summary>
        /// The two String values are filled in the order they are passed. Requires,
        /// RequiresAtMostOneOf and RequiresExactlyOneOf share this shape.
        /// </summary>
        public static LogMessageDescriptor<String, String> Requires = new LogMessageDescriptor<String, String>("UtilityError.Requires");
        public static LogMessageDescriptor<String, String> RequiresAtMostOneOf = new LogMessageDescriptor<String, String>("UtilityError.RequiresAtMostOneOf");
        public static LogMessageDescriptor<String, String> RequiresExactlyOneOf = new LogMessageDescriptor<String, String>("UtilityError.RequiresExactlyOneOf");

        // Translations
        public static LogMessageDescriptor<String, String> DuplicateEntriesForAt = new LogMessageDescriptor<String, String>("UtilityError.DuplicateEntriesForAt");
        public static LogMessageDescriptor<String, String> IsNotASupportedLanguageLanguagesAre = new LogMessageDescriptor<String, String>("UtilityError.IsNotASupportedLanguageLanguagesAre");
        public static LogMessageDescriptorNoArgs LangidNotFound = new LogMessageDescriptorNoArgs("UtilityError.LangidNotFound");
        public static LogMessageDescriptor<String> LanguageIsNotDefined = new LogMessageDescriptor<String>("UtilityError.LanguageIsNotDefined");
        public static LogMessageDescriptor<String> StringIdIsNotDefined = new LogMessageDescriptor<String>("UtilityError.StringIdIsNotDefined");

        // Property-set validation
        public static LogMessageDescriptor<String, String> BadRegexForWith = new LogMessageDescriptor<String, String>("UtilityError.BadRegexForWith");
        /// <summary>
        /// Reported by ValidateValidationInfo with the property name after any leading "!" is
        /// removed.
        /// </summary>
        public static LogMessageDescriptor<String> BlankAllowedDoesNotReferToADefinedProperty = new LogMessageDescriptor<String>("UtilityError.BlankAllowedDoesNotReferToADefinedProperty");
        /// <summary>
        /// Takes the type name and the message of the exception thrown by the constructor.
        /// </summary>
        public static LogMessageDescriptor<String, String> CannotDefaultConstruct = new LogMessageDescriptor<String, String>("UtilityError.CannotDefaultConstruct");
        public static LogMessageDescriptor<String> CannotFindCustomValidator = new LogMessageDescriptor<String>("UtilityError.CannotFindCustomValidator");
        public static LogMessageDescriptor<String> DoesNotImplementIpropertysetvalidator = new LogMessageDescriptor<String>("UtilityError.DoesNotImplementIpropertysetvalidator");
        /// <summary>
        /// Carries the raw validation attribute text that failed to parse.
        /// </summary>
        public static LogMessageDescriptor<String> IsNotAValidBuiltInValidationtype = new LogMessageDescriptor<String>("UtilityError.IsNotAValidBuiltInValidationtype");
        public static LogMessageDescriptorNoArgs UnexpectedDataType = new LogMessageDescriptorNoArgs("UtilityError.UnexpectedDataType");
        /// <summary>
        /// Takes the enum value itself. It is raised when a built-in validation type has no entry
        /// in the handler table.
        /// </summary>
        public static LogMessageDescriptor<BuiltInValidationType> UnsupportedValidationType = new LogMessageDescriptor<BuiltInValidationType>("UtilityError.UnsupportedValidationType");
        /// <summary>
        /// Raised by Validate when the handler is null, which is the state after deserialization.
        /// </summary>
        public static LogMessageDescriptorNoArgs ValidationHandlerIsNullPossibleSerializationIssue = new LogMessageDescriptorNoArgs("UtilityError.ValidationHandlerIsNullPossibleSerializationIssue");
        /// <summary>
        /// Checked once per ValidationInfo as it is built from XML.
        /// </summary>
        public static LogMessageDescriptorNoArgs ValidatorShouldBeSpecifiedIfAndOnlyIfValidationCustom = new LogMessageDescriptorNoArgs("UtilityError.ValidatorShouldBeSpecifiedIfAndOnlyIfValidationCustom");

        // Active Directory and logon hours
        public static LogMessageDescriptor<String> GroupNotFound = new LogMessageDescriptor<String>("UtilityError.GroupNotFound");
        public static LogMessageDescriptorNoArgs InvalidBlobLengthGot = new LogMessageDescriptorNoArgs("UtilityError.InvalidBlobLengthGot");
        public static LogMessageDescriptorNoArgs InvalidHour = new LogMessageDescriptorNoArgs("UtilityError.InvalidHour");
        public static LogMessageDescriptorNoArgs NotYetImplemented = new LogMessageDescriptorNoArgs("UtilityError.NotYetImplemented");
        public static LogMessageDescriptorNoArgs TheHelperProvidedByTheActivedirectorysetMustBeUsed = new LogMessageDescriptorNoArgs("UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed");
        public static LogMessageDescriptorNoArgs TheUserPrincipalArgumentCannotBeNull = new LogMessageDescriptorNoArgs("UtilityError.TheUserPrincipalArgumentCannotBeNull");
        public static LogMessageDescriptor<String> UserNotFound = new LogMessageDescriptor<String>("UtilityError.UserNotFound");

        // Child processes and job objects
        public static LogMessageDescriptor<String> CannotFind = new LogMessageDescriptor<String>("UtilityError.CannotFind");
        public static LogMessageDescriptorNoArgs CannotFindCmdExe = new LogMessageDescriptorNoArgs("UtilityError.CannotFindCmdExe");
        public static LogMessageDescriptorNoArgs CouldNotOpenCompletionPort = new LogMessageDescriptorNoArgs("UtilityError.CouldNotOpenCompletionPort");
        public static LogMessageDescriptorNoArgs IncorrectReturnSizeFromQueryInformationJobObject = new LogMessageDescriptorNoArgs("UtilityError.IncorrectReturnSizeFromQueryInformationJobObject");
        /// <summary>
        /// Two Int32 values, passed in the order the name reads. The next descriptor has the same
        /// shape.
        /// </summary>
        public static LogMessageDescriptor<Int32, Int32> SizeOfJobObjectBasicLimitInformationIsButExpectItToBe = new LogMessageDescriptor<Int32, Int32>("UtilityError.SizeOfJobObjectBasicLimitInformationIsButExpectItToBe");
        public static LogMessageDescriptor<Int32, Int32> SizeOfJobObjectExtendedLimitInformationIsButExpectItToBe = new LogMessageDescriptor<Int32, Int32>("UtilityError.SizeOfJobObjectExtendedLimitInformationIsButExpectItToBe");

        // WCF
        public static LogMessageDescriptorNoArgs NotAIClientChannel = new LogMessageDescriptorNoArgs("UtilityError.NotAIClientChannel");

        // Remote Desktop server side
        public static LogMessageDescriptorNoArgs DidNotGetCreationEventInTime = new LogMessageDescriptorNoArgs("UtilityError.DidNotGetCreationEventInTime");
        public static LogMessageDescriptorNoArgs NotConnectedToServer = new LogMessageDescriptorNoArgs("UtilityError.NotConnectedToServer");
        /// <summary>
        /// Takes Object, so a session identifier of any type can be passed.
        /// </summary>
        public static LogMessageDescriptor<Object> SessionIsNotValid = new LogMessageDescriptor<Object>("UtilityError.SessionIsNotValid");
    }
}
