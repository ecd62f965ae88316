using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Descriptors of the library's exceptions; the generic arguments give the count and types of values each message takes.
    /// </summary>
    [LogMessageDescriptors]
    public static class UtilityException
    {
        // Command lines
        public static LogMessageDescriptor<Object> UnexpectedOptionValue = new LogMessageDescriptor<Object>("UtilityException.UnexpectedOptionValue");
        public static LogMessageDescriptor<String> UnsupportedOptionType = new LogMessageDescriptor<String>("UtilityException.UnsupportedOptionType");

        // Network
        public static LogMessageDescriptor<String> ExceptionOnHostAddressLessThanGreaterThan = new LogMessageDescriptor<String>("UtilityException.ExceptionOnHostAddressLessThanGreaterThan");

        // WCF
        public static LogMessageDescriptor<String> UnrecognizedPsuedoUrl = new LogMessageDescriptor<String>("UtilityException.UnrecognizedPsuedoUrl");
    }
}
