/*
 * Checks one property value at a time and, when it is invalid, adds one Error entry to the
 * ValidationResult under the property's qualified name, with a translatable message and the
 * sourceType and sourceId passed in. Most validators first assert the value's runtime type
 * (string, or int for the TCP port), then hand the text to a framework parser: Uri host checks,
 * IPAddress, MailAddress, FileInfo, Uri, Regex or an image decode. They read a rejection or an
 * exception as invalid. The IPv4, IPv6 and mixed range validators share one static routine and
 * differ only by the message descriptor they pass, which also picks the address family allowed.
 * Nothing is returned, so callers learn the outcome only from the result object.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Accepts every value. The body is empty, so it never adds a problem.
    /// </summary>
    class PropertySetValidatorTypeOnly : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
        }
    }

    class PropertySetValidatorHostnameOrIpAddress : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            using (Timed.Block("PropertySetValidatorHostnameOrIpAddress.Validate"))
            {
                // A null value throws NullReferenceException at GetType before the assert can
                // report anything, and this holds for every validator that starts this way.
                Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
                var stringValue = (string)value;
                // Uri.CheckHostName returns Unknown for null, empty text, or text that is neither
                // a DNS name nor an IPv4 or IPv6 address, so "" is reported as invalid. This
                // validator does no port handling.
                if (Uri.CheckHostName(stringValue) == UriHostNameType.Unknown)
                {
                    validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidHostOrIP, stringValue), sourceType, sourceId);
                }
            }
        }
    }

    class PropertySetValidatorHostnameOrIpAddressPortOptional : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            using (Timed.Block("PropertySetValidatorHostnameOrIpAddress.Validate"))
            {
                Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
                var stringValue = (string)value;
                String hostname;
                int port;
                // The port that comes out must lie in 1 to 65535, so "host:0" or "host:70000"
                // fails. The host part must pass the same CheckHostName test as in the previous
                // validator.
                NetworkUtilities2.ParseHostAndPort(stringValue, 1, out hostname, out port);
                if (Uri.CheckHostName(hostname) == UriHostNameType.Unknown
                    || port < 1 || 65535 < port
                    )
                {
                    validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidHostOrIP, stringValue), sourceType, sourceId);
                }
            }
        }
    }

    class PropertySetValidatorHostnameNotIpAddressOptionalPort : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            using (Timed.Block("PropertySetValidatorHostnameNotIpAddressOptionalPort.Validate"))
            {
                Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
                var stringValue = (string)value;
                String hostname;
                int port;
                NetworkUtilities2.ParseHostAndPort(stringValue, 1, out hostname, out port);
                var hostnameType = Uri.CheckHostName(hostname);
                if ((hostnameType != UriHostNameType.Basic && hostnameType != UriHostNameType.Dns)
                    || port < 1 || 65535 < port)
                {
                    validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidHostNotIP, stringValue), sourceType, sourceId);
                }
            }
        }
    }

    class PropertySetValidatorIpv4AddressRange : IPropertySetValidator
    {
        /// <summary>
        /// Accepts one address or two joined by a hyphen. The msg argument does double duty, as the
        /// reported message and as the switch that picks which address family is allowed.
        /// </summary>
        internal static void ValidateIpAddressRange(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, LogMessageDescriptor<string> msg, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;
            // Text with two or more hyphens splits into three or more parts and fails.
            var parts = stringValue.Split('-');
            bool ok;
            if (parts.Length < 1 || parts.Length > 2)
            {
                ok = false;
            }
            else
            {
                var type1 = Uri.CheckHostName(parts[0]);
                var type2 = parts.Length == 2 ? Uri.CheckHostName(parts[1]) : UriHostNameType.Unknown;
                ok = parts.Length == 1 || type1 == type2;

                // The first end must be IPv4 or IPv6. The IPv6 message then requires IPv6 and the
                // IPv4 message requires IPv4, while any other message, such as
                // InvalidIPAddressRange, allows either. Because the second end must share the
                // first end's type, the family rule covers both ends. These branches can only
                // clear ok, never set it.
                if (type1 != UriHostNameType.IPv4 && type1 != UriHostNameType.IPv6)
                {
                    ok = false;
                }
                else if (msg == ValidationErrors.InvalidIPv6AddressRange && type1 != UriHostNameType.IPv6)
                {
                    ok = false;
                }
                else if (msg == ValidationErrors.InvalidIPv4AddressRange && type1 != UriHostNameType.IPv4)
                {
                    ok = false;
                }
            }
            if (!ok)
            {
                // The message carries the whole original text, not just the bad end.
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(msg, stringValue), sourceType, sourceId);
            }
        }

        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            ValidateIpAddressRange(validationResult, propertySet, propertyDefinition, value, ValidationErrors.InvalidIPv4AddressRange, sourceType, sourceId);
        }
    }

    class PropertySetValidatorIpv6AddressRange : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            PropertySetValidatorIpv4AddressRange.ValidateIpAddressRange(validationResult, propertySet, propertyDefinition, value, ValidationErrors.InvalidIPv6AddressRange, sourceType, sourceId);
        }
    }

    class PropertySetValidatorIpAddress : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;
            IPAddress realIpAddress;
            if (!IPAddress.TryParse(stringValue, out realIpAddress))
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidIPAddress, stringValue), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorIpAddressRange : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            PropertySetValidatorIpv4AddressRange.ValidateIpAddressRange(validationResult, propertySet, propertyDefinition, value, ValidationErrors.InvalidIPAddressRange, sourceType, sourceId);
        }
    }

    class PropertySetValidatorTcpPort : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(int));
            var numValue = (int)value;
            // The range 1 to 65535 is inclusive at both ends, so port 0 is reported. The message
            // gets the int itself, not text.
            if (numValue < 1 || 65535 < numValue)
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidTcpPort, numValue), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorEmailAddress : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;
            try
            {
                var _ = new MailAddress(stringValue);
            }
            catch
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidEmailAddress, stringValue), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorPathname : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;

            var ok = false;
            try
            {
                // The FileInfo constructor checks only the path's form, for example throwing on an
                // empty string. It does not need the file to exist, so a well-formed path to a
                // missing file passes.
                var _ = new FileInfo(stringValue);
                ok = true;
            }
            catch
            {
            }

            if (!ok)
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidPathname, stringValue), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorUrl : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;

            Uri uri;
            // Only absolute URIs pass, so "page.html" fails. Any scheme is accepted, including
            // file: URIs.
            if (!Uri.TryCreate(stringValue, UriKind.Absolute, out uri))
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidUrl, stringValue), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorRegex : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;
            // The pattern comes from the property's ValidationInfo. Regex.IsMatch finds a match
            // anywhere in the text, so the pattern needs ^ and $ to demand a whole-value match. An
            // invalid or null pattern throws here and is not caught. The message includes both the
            // value and the pattern.
            if (!Regex.IsMatch(stringValue, propertyDefinition.ValidationInfo.m_Regex))
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.FailsRegex, stringValue, propertyDefinition.ValidationInfo.m_Regex), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorIcon : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;
            try
            {
                // The value must be base64-encoded image bytes. A FormatException from bad base64,
                // or an exception from Image.FromStream for bytes it cannot decode, is caught and
                // reported. The image is disposed at once because only a successful decode
                // matters, and it is disposed before the stream it was read from. The message has
                // no arguments, so the bad text is not shown.
                using (var stream = new MemoryStream(Convert.FromBase64String(stringValue)))
                {
                    using (var image = Image.FromStream(stream))
                    {
                    }
                }
            }
            catch
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidIcon), sourceType, sourceId);
            }
        }
    }

    class PropertySetValidatorUserPrincipalName : IPropertySetValidator
    {
        public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
        {
            Debugging.AlwaysAssert(UtilityError.UnexpectedDataType, value.GetType() == typeof(string));
            var stringValue = (string)value;
            // Requires exactly one @, with at least one non-@ character on each side.
            // "user@domain" passes, while "@domain" and "a@b@c" fail; no other character rules
            // apply, so spaces are allowed.
            if (!Regex.IsMatch(stringValue, @"^[^@]+@[^@]+$"))
            {
                validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidUserPrincipalName, stringValue), sourceType, sourceId);
            }
        }
    }
}
