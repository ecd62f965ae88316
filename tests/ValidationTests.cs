using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Only the icon validator case uses this; it is the value that must pass, and the bad
        /// value beside it must not.
        /// </summary>
        const string Png1x1 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==";

        /// <summary>
        /// The database is loaded once, from the folder this test assembly runs in, and shared by
        /// every test that renders English text.
        /// </summary>
        static readonly Lazy<TranslationDatabase> s_English = new Lazy<TranslationDatabase>(() => new TranslationDatabase(FileUtilities.CurrentAssemblyDirectory()));

        /// <summary>
        /// The caller's side of a property set: constants as given, a formula or variable is a
        /// name looked up in the variables.
        /// </summary>
        class PropertySet : IPropertySet
        {
            public Dictionary<string, PropertyValue> Values = new Dictionary<string, PropertyValue>();

            public PropertyValue GetLocalPropertyValue(PropertyDefinition propertyDefinition, bool createIfMissing)
            {
                // createIfMissing is ignored; a name not put in Values throws
                // KeyNotFoundException.
                return Values[propertyDefinition.QualifiedName];
            }

            public TranslatableMessage CheckSyntax(string formula, CheckSyntaxMode mode, IDictionary<string, object> variables)
            {
                // A formula is valid only when it is exactly a variable name, so "Nope" gives a
                // syntax error while "BadHost" passes and is then checked by value.
                return variables.ContainsKey(formula) ? null : TranslatableMessage.Create(ValidationErrors.SyntaxErrorInFormula, formula, "unknown name");
            }

            public object GetValue(string qualifiedName, IDictionary<string, object> variables, bool localOnly)
            {
                PropertyValue value = Values[qualifiedName];
                // For a variable or formula the stored value is the variable's name, so the
                // validator sees what the name resolves to.
                return value.ComputeBy == PropertyComputation.Constant ? value.LocalValue : variables[(string)value.LocalValue];
            }
        }

        public class WarnAlways : IPropertySetValidator
        {
            public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId)
            {
                // The value is cast to string, so this validator only fits string properties.
                validationResult.Add(ProblemMessageErrorType.Warning, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.InvalidUrl, (string)value), sourceType, sourceId);
            }
        }

        static PropertyDefinition Define(string attributes, PropertySetTypeInfo type = null)
        {
            // Every test property is named Gateway, and only Host and BadHost are known variable
            // names.
            return new PropertyDefinition(XElement.Parse("<property name=\"Gateway\" " + attributes + "/>"), type ?? new PropertyValueString(), new[] { "Host", "BadHost" });
        }

        static ValidationResult Check(PropertyDefinition definition, object value, PropertyComputation computeBy = PropertyComputation.Constant, bool useProxy = false, string sourceId = "1")
        {
            var set = new PropertySet();
            set.Values[definition.QualifiedName] = new PropertyValue { ComputeBy = computeBy, LocalValue = value };
            // Check sets UseProxy on every call so that a blankAllowed condition naming it can be
            // evaluated.
            set.Values["UseProxy"] = new PropertyValue { LocalValue = useProxy };
            // Host resolves to a valid host name. BadHost resolves to one with a space, so a
            // formula naming it fails validation only after its syntax has passed.
            var variables = new Dictionary<string, object> { { "Host", "gw.example.com" }, { "BadHost", "bad host" } };
            var result = new ValidationResult();
            definition.ValidationInfo.Validate(result, set, definition, d => variables, "Farm", sourceId);
            return result;
        }

        static string Ids(ValidationResult result)
        {
            // This keeps the part after the first dot, so "UtilityError.BlankNotAllowed" becomes
            // "BlankNotAllowed". With no messages the result is "", which the theories use for no
            // problem.
            return string.Join(" ", result.Messages.Select(m => m.TranslatableMessage.LogMessageDescriptorName.Split('.')[1]));
        }

        [Fact]
        public void GatewayAddressIsValidatedAndItsProblemReadsInEnglish()
        {
            var definition = Define("validation=\"hostnameOrIpAddressOptionalPort\" blankAllowed=\"false\"");
            Assert.True(Check(definition, "gw.example.com:443").Ok);

            var result = Check(definition, "gw example:443");
            Assert.True(result.HasErrors);
            Assert.Equal(1, result.ErrorCount);
            ProblemMessage problem = result.Messages.Single();
            Assert.Equal("Gateway", problem.PropertySetKeyName);
            Assert.Equal("Farm", problem.SourceType);
            Assert.Equal("'gw example:443' is not a valid host name or IP address.", s_English.Value.Render("en-us", problem.TranslatableMessage));
        }

        [Theory]
        [InlineData(false, "validation=\"hostnameOrIpAddressOptionalPort\"", "[fe80::1]:3389", "gw.example.com:70000", "'gw.example.com:70000' is not a valid host name or IP address.")]
        [InlineData(false, "validation=\"ipAddressRangeV4\"", "10.0.0.1-10.0.0.9", "10.0.0.1-fe80::1", "'10.0.0.1-fe80::1' is not a valid IPv4 address range.")]
        [InlineData(false, "validation=\"IpAddressRangeV6\"", "fe80::1-fe80::9", "10.0.0.1", "'10.0.0.1' is not a valid IPv6 address range.")]
        [InlineData(true, "validation=\"tcpPort\"", "3389", "0", "0 is not a valid TCP port.")]
        [InlineData(false, "validation=\"emailAddress\"", "ann@example.com", "ann.example.com", "'ann.example.com' is not a valid e-mail address.")]
        [InlineData(false, "validation=\"pathname\"", "C:\\Users\\ann\\farm.blaze", "farm\0.blaze", "'farm\0.blaze' is not a valid path name.")]
        [InlineData(false, "validation=\"url\"", "https://gw.example.com/rd", "gw.example.com/rd", "'gw.example.com/rd' is not a valid URL.")]
        [InlineData(false, "validation=\"regex\" regex=\"^\\d{4}$\"", "2024", "24", "'24' does not match '^\\d{4}$'.")]
        [InlineData(false, "validation=\"icon\"", Png1x1, "bm90IGFuIGltYWdl", "The icon is not a valid image.")]
        [InlineData(false, "validation=\"userPrincipalName\"", "ann@corp", "ann@corp@x", "'ann@corp@x' is not a valid user principal name.")]
        [InlineData(true, "minInclusive=\"1\" maxInclusive=\"10\"", "10", "11", "11 is out of range; it must be from 1 to 10.")]
        public void EachBuiltInValidatorPassesGoodAndReportsBadValues(bool isInt, string attributes, string good, string bad, string english)
        {
            // tcpPort and the range check take integers, so their good and bad values are parsed
            // as ints. 70000 fails because it is above 65535, the largest TCP port.
            PropertySetTypeInfo type = isInt ? (PropertySetTypeInfo)new PropertyValueInt() : new PropertyValueString();
            var definition = Define(attributes, type);
            Assert.True(Check(definition, type.Parse(good)).Ok);

            var result = Check(definition, type.Parse(bad));
            // Each bad value must give exactly one error, so the rendered text is Messages[0].
            Assert.Equal(1, result.ErrorCount);
            Assert.Equal(english, s_English.Value.Render("en-us", result.Messages[0].TranslatableMessage));
        }

        [Theory]
        [InlineData("false", false, " ", "BlankNotAllowed")]
        [InlineData("UseProxy", false, "", "ConditionalBlankNotAllowed")]
        [InlineData("!UseProxy", false, "", "")]
        [InlineData("true", false, "", "")]
        public void BlankValuesFollowBlankAllowed(string blankAllowed, bool useProxy, string value, string expected)
        {
            var definition = Define("validation=\"hostnameOrIpAddress\" blankAllowed=\"" + blankAllowed + "\"");
            Assert.Equal(expected, Ids(Check(definition, value, useProxy: useProxy)));
        }

        [Theory]
        [InlineData("10.0.0.1, fe80::1", "")]
        [InlineData("10.0.0.1, nope, ", "NumberValuesOutOfRange InvalidIPAddress BlankNotAllowed")]
        public void MultipleValuesAreSplitAndCheckedOneByOne(string value, string expected)
        {
            var definition = Define("validation=\"ipAddress\" blankAllowed=\"false\" valueSeparator=\",\\s*\" maxNumberValues=\"2\"");
            var result = Check(definition, value);
            Assert.Equal(expected, Ids(result));
            if (!result.Ok)
            {
                Assert.Equal("3 values given; there must be from 0 to 2.", s_English.Value.Render("en-us", result.Messages[0].TranslatableMessage));
            }
        }

        [Theory]
        [InlineData(PropertyComputation.Variable, "Host", "")]
        [InlineData(PropertyComputation.Variable, "Nope", "UndefinedVariableName")]
        [InlineData(PropertyComputation.Formula, "Nope", "SyntaxErrorInFormula")]
        [InlineData(PropertyComputation.Formula, " ", "BlankNotAllowed")]
        [InlineData(PropertyComputation.Formula, "BadHost", "InvalidHostOrIP")]
        public void FormulasAndVariablesAreCheckedBeforeTheirValue(PropertyComputation computeBy, string localValue, string expected)
        {
            var definition = Define("validation=\"hostnameOrIpAddress\"");
            Assert.Equal(expected, Ids(Check(definition, localValue, computeBy)));
        }

        [Fact]
        public void CustomValidatorWarningsMakeTheResultNotOk()
        {
            var definition = Define("validation=\"custom\" validator=\"" + typeof(WarnAlways).AssemblyQualifiedName + "\"");
            var result = Check(definition, "x");
            // A warning alone is enough to make Ok false, even with no errors.
            Assert.False(result.Ok);
            Assert.True(result.HasWarnings);
            Assert.False(result.HasErrors);
        }

        [Theory]
        [InlineData("validation=\"nonsense\"", "IsNotAValidBuiltInValidationtype")]
        [InlineData("validation=\"99\"", "UnsupportedValidationType")]
        [InlineData("validation=\"url\" validator=\"System.Object\"", "ValidatorShouldBeSpecifiedIfAndOnlyIfValidationCustom")]
        [InlineData("validation=\"custom\"", "ValidatorShouldBeSpecifiedIfAndOnlyIfValidationCustom")]
        [InlineData("regex=\"(\"", "BadRegexForWith")]
        [InlineData("validation=\"custom\" validator=\"No.Such.Validator\"", "CannotFindCustomValidator")]
        [InlineData("validation=\"custom\" validator=\"System.String\"", "CannotDefaultConstruct")]
        [InlineData("validation=\"custom\" validator=\"System.Object\"", "DoesNotImplementIpropertysetvalidator")]
        public void BadValidationDefinitionsAreRefusedWhenRead(string attributes, string expected)
        {
            // Bad definitions throw in the PropertyDefinition constructor, before any value is
            // checked.
            var e = Assert.Throws<TranslationException>(() => Define(attributes));
            Assert.Equal("UtilityError." + expected, e.TranslatableMessage.LogMessageDescriptorName);
        }

        [Fact]
        public void ProblemsFromTwoSourcesAreEqualOnceSourceIdsAreCleared()
        {
            var definition = Define("validation=\"tcpPort\"", new PropertyValueInt());
            var first = Check(definition, 0, sourceId: "1");
            var second = Check(definition, 0, sourceId: "2");
            // The two problems differ only in source id. Once ids are cleared they must be equal
            // and give equal hash codes.
            Assert.NotEqual(first.Messages[0], second.Messages[0]);
            first.SetAllSourceIdsToNull();
            second.SetAllSourceIdsToNull();
            Assert.Equal(first.Messages[0], second.Messages[0]);
            Assert.Equal(first.Messages[0].GetHashCode(), second.Messages[0].GetHashCode());
        }
    }
}
