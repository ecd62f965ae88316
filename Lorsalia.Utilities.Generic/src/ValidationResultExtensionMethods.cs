/*
 * Extension methods that append ProblemMessage entries to a ValidationResult's Messages list. The
 * Add overloads differ only in how they obtain the key name and the source: a null PropertySetKey
 * becomes a null key name, and a null SourceInfo becomes a null source type and id. The Validate
 * overloads add a message built from a descriptor and its typed parameters only when the predicate
 * is false. They return the predicate so callers can test it directly.
 */
using Lorsalia.Utilities.Generic;
using Lorsalia.Utilities.Client;

namespace Lorsalia.Utilities.Generic
{
    public static class ValidationResultExtensionMethods
    {
        public static void Add(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, PropertySetKey propertySetKey, TranslatableMessage translatableMessage, string sourceType, string sourceId)
        {
            string keyName = null;
            if (propertySetKey != null)
            {
                keyName = propertySetKey.Name;
            }
            validationResult.Messages.Add(new ProblemMessage(translatableMessage, problemMessageErrorType, keyName, sourceType, sourceId));
        }
        /// <summary>
        /// Unpacks SourceInfo so that a missing source still produces a message, just with no
        /// source type or id.
        /// </summary>
        public static void Add(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, PropertySetKey propertySetKey, TranslatableMessage translatableMessage, SourceInfo info)
        {
            if (info == null)
            {
                Add(validationResult, problemMessageErrorType, propertySetKey, translatableMessage, null, null);
            }
            else
            {
                Add(validationResult, problemMessageErrorType, propertySetKey, translatableMessage, info.SourceType, info.SourceId);
            }
        }
        public static void Add(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, string propertySetKeyName, TranslatableMessage translatableMessage, string sourceType, string sourceId)
        {
            validationResult.Messages.Add(new ProblemMessage(translatableMessage, problemMessageErrorType, propertySetKeyName, sourceType, sourceId));
        }
        public static void Add(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, TranslatableMessage translatableMessage, string sourceType, string sourceId)
        {
            validationResult.Messages.Add(new ProblemMessage(translatableMessage, problemMessageErrorType, null, sourceType, sourceId));
        }
        /// <summary>
        /// The message is created only on failure, so descriptors and parameters cost nothing for
        /// checks that pass.
        /// </summary>
        public static bool Validate(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, bool predicate, PropertySetKey propertySetKey, LogMessageDescriptorNoArgs descriptor, SourceInfo sourceInfo)
        {
            if (!predicate)
            {
                Add(validationResult, problemMessageErrorType, propertySetKey, TranslatableMessage.Create(descriptor), sourceInfo);
            }
            return predicate;
        }
        /// <summary>
        /// The generic parameter ties param1 to the descriptor's declared argument type, so a
        /// mismatched argument fails at compile time.
        /// </summary>
        public static bool Validate<T>(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, bool predicate, PropertySetKey propertySetKey, LogMessageDescriptor<T> descriptor, T param1, SourceInfo sourceInfo)
        {
            if (!predicate)
            {
                Add(validationResult, problemMessageErrorType, propertySetKey, TranslatableMessage.Create(descriptor, param1), sourceInfo);
            }
            return predicate;
        }
        public static bool Validate<T1, T2>(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, bool predicate, PropertySetKey propertySetKey, LogMessageDescriptor<T1, T2> descriptor, T1 param1, T2 param2, SourceInfo sourceInfo)
        {
            if (!predicate)
            {
                Add(validationResult, problemMessageErrorType, propertySetKey, TranslatableMessage.Create(descriptor, param1, param2), sourceInfo);
            }
            return predicate;
        }
        public static bool Validate<T1, T2, T3>(this ValidationResult validationResult, ProblemMessageErrorType problemMessageErrorType, bool predicate, PropertySetKey propertySetKey, LogMessageDescriptor<T1, T2, T3> descriptor, T1 param1, T2 param2, T3 param3, SourceInfo sourceInfo)
        {
            if (!predicate)
            {
                Add(validationResult, problemMessageErrorType, propertySetKey, TranslatableMessage.Create(descriptor, param1, param2, param3), sourceInfo);
            }
            return predicate;
        }
    }
    /// <summary>
    /// Pairs a source type name with an id. The Add and Validate overloads read it to fill a
    /// ProblemMessage's source fields.
    /// </summary>
    public class SourceInfo
    {
        public string SourceType;
        public string SourceId;
        public SourceInfo(string typeName, string id)
        {
            this.SourceType = typeName;
            this.SourceId = id;
        }
    }
}
