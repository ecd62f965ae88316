/*
 * Declares static log message descriptors for validation failures, covering numeric ranges, host
 * and IP values, ports, addresses, paths, URLs, blanks, regex matches, formulas and icons. Each
 * descriptor is built from a key made of the class name, a dot and the field name. Its generic
 * arguments vary by entry, from none up to three Int32 values.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
    [LogMessageDescriptors]
    public static class ValidationErrors
    {
        /// <summary>
        /// Both range descriptors take three Int32 arguments, while the port descriptor further
        /// down takes one.
        /// </summary>
        public static LogMessageDescriptor<Int32, Int32, Int32> IntOutOfRange = new LogMessageDescriptor<Int32, Int32, Int32>( "ValidationErrors.IntOutOfRange" );
        public static LogMessageDescriptor<Int32, Int32, Int32> NumberValuesOutOfRange = new LogMessageDescriptor<Int32, Int32, Int32>( "ValidationErrors.NumberValuesOutOfRange" );

        /// <summary>
        /// The host, IP and range entries each take a single string argument.
        /// </summary>
        public static LogMessageDescriptor<String> InvalidHostOrIP = new LogMessageDescriptor<String>( "ValidationErrors.InvalidHostOrIP" );
        public static LogMessageDescriptor<String> InvalidIPAddress = new LogMessageDescriptor<String>( "ValidationErrors.InvalidIPAddress" );
        public static LogMessageDescriptor<String> InvalidHostNotIP = new LogMessageDescriptor<String>( "ValidationErrors.InvalidHostNotIP" );
        public static LogMessageDescriptor<String> InvalidIPAddressRange = new LogMessageDescriptor<String>( "ValidationErrors.InvalidIPAddressRange" );
        public static LogMessageDescriptor<String> InvalidIPv4AddressRange = new LogMessageDescriptor<String>( "ValidationErrors.InvalidIPv4AddressRange" );
        public static LogMessageDescriptor<String> InvalidIPv6AddressRange = new LogMessageDescriptor<String>( "ValidationErrors.InvalidIPv6AddressRange" );

        public static LogMessageDescriptor<Int32> InvalidTcpPort = new LogMessageDescriptor<Int32>( "ValidationErrors.InvalidTcpPort" );

        /// <summary>
        /// These address and path entries also take one string each, and their keys follow the same
        /// class-dot-field pattern.
        /// </summary>
        public static LogMessageDescriptor<String> InvalidEmailAddress = new LogMessageDescriptor<String>( "ValidationErrors.InvalidEmailAddress" );
        public static LogMessageDescriptor<String> InvalidUserPrincipalName = new LogMessageDescriptor<String>( "ValidationErrors.InvalidUserPrincipalName" );
        public static LogMessageDescriptor<String> InvalidPathname = new LogMessageDescriptor<String>( "ValidationErrors.InvalidPathname" );
        public static LogMessageDescriptor<String> InvalidUrl = new LogMessageDescriptor<String>( "ValidationErrors.InvalidUrl" );

        /// <summary>
        /// This is the no-argument variant. Its conditional counterpart on the next line takes one
        /// string.
        /// </summary>
        public static LogMessageDescriptorNoArgs BlankNotAllowed = new LogMessageDescriptorNoArgs( "ValidationErrors.BlankNotAllowed" );
        public static LogMessageDescriptor<String> ConditionalBlankNotAllowed = new LogMessageDescriptor<String>( "ValidationErrors.ConditionalBlankNotAllowed" );

        /// <summary>
        /// The regex, formula and variable entries take two string arguments each.
        /// </summary>
        public static LogMessageDescriptor<String, String> FailsRegex = new LogMessageDescriptor<String, String>( "ValidationErrors.FailsRegex" );

        public static LogMessageDescriptor<String, String> SyntaxErrorInFormula = new LogMessageDescriptor<String, String>( "ValidationErrors.SyntaxErrorInFormula" );
        public static LogMessageDescriptor<String, String> UndefinedVariableName = new LogMessageDescriptor<String, String>( "ValidationErrors.UndefinedVariableName" );

        /// <summary>
        /// This descriptor takes no arguments, like BlankNotAllowed. A renamed field here should
        /// keep its key string in step with the pattern.
        /// </summary>
        public static LogMessageDescriptorNoArgs InvalidIcon = new LogMessageDescriptorNoArgs("ValidationErrors.InvalidIcon");
    }
}
