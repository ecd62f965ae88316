/*
 * Validation settings are read from a property definition's XML element, and a handler is chosen
 * for them: either a shared built-in instance looked up by validation type, or a custom type built
 * by reflection from the validator name. Validate checks one property of a property set in a fixed
 * order. First it checks the formula or variable binding, then resolves the value, then applies
 * blank, separator-count or integer-range rules, and only then hands the value or each piece of it
 * to the handler. ValidateValidationInfo checks that a conditional blankAllowed reference names a
 * property in a supplied list of definitions. PropertyValuePair holds a name and value and can
 * render a list of them as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorsalia.Utilities.Generic
{
	/// <summary>
	/// The handler field is not serialized, so a deserialized instance has a null handler and
	/// Validate fails its first assertion.
	/// </summary>
	[RequiresBackwardCompatibility()]
	[Serializable]
	public class ValidationInfo {
		public BuiltInValidationType m_ValidationType;
		public string m_Validator;
		/// <summary>
		/// Defaults of int.MinValue and int.MaxValue mean the integer range check rejects nothing
		/// unless the XML narrows it.
		/// </summary>
		public int m_MinInclusive, m_MaxInclusive;
		/// <summary>
		/// Holds "true", "false", or the qualified name of a boolean property, optionally prefixed
		/// with "!" to invert that property's value.
		/// </summary>
		public string m_BlankAllowed;
		/// <summary>
		/// Used as a regex pattern for Regex.Split; empty means the string is validated as a single
		/// value.
		/// </summary>
		public string m_ValueSeparator;
		public string m_Regex;
		/// <summary>
		/// Bounds on the number of split pieces; they apply only when a separator is set.
		/// </summary>
		public int m_MinNumberValues, m_MaxNumberValues;
		[NonSerialized()] IPropertySetValidator m_Handler;
		internal ValidationInfo(System.Xml.Linq.XElement propDefXml, PropertyDefinition propDef) {
			// A missing attribute gives "typeOnly", and parsing ignores case, so "TypeOnly" and
			// "typeonly" both map to TypeOnly.
			if(!Enum.TryParse(propDefXml.AttributeValue("validation", "typeOnly"), true, out m_ValidationType))
				Debugging.AlwaysAssert(UtilityError.IsNotAValidBuiltInValidationtype, false, propDefXml.AttributeValue("validation", "typeOnly"));
			m_Validator = propDefXml.AttributeValue("validator", "");
			m_MinInclusive = propDefXml.AttributeValue("minInclusive", int.MinValue);
			m_MaxInclusive = propDefXml.AttributeValue("maxInclusive", int.MaxValue);
			m_BlankAllowed = propDefXml.AttributeValue("blankAllowed", "true");
			m_ValueSeparator = propDefXml.AttributeValue("valueSeparator", "");
			m_MinNumberValues = propDefXml.AttributeValue("minNumberValues", 0);
			m_MaxNumberValues = propDefXml.AttributeValue("maxNumberValues", int.MaxValue);
			m_Regex = propDefXml.AttributeValue("regex", "");
			Debugging.AlwaysAssert(UtilityError.ValidatorShouldBeSpecifiedIfAndOnlyIfValidationCustom,
				(m_ValidationType == BuiltInValidationType.Custom && !string.IsNullOrEmpty(m_Validator)) || (m_ValidationType != BuiltInValidationType.Custom && string.IsNullOrEmpty(m_Validator)));
			// Matching against an empty string makes the regex engine parse the pattern, so a
			// malformed pattern is reported at load time with the property's qualified name. The
			// empty default pattern parses without error.
			try {
				Regex.Match("", m_Regex);
			} catch {
				Debugging.AlwaysAssert(UtilityError.BadRegexForWith, false, propDef.QualifiedName, m_Regex);
			}

			if(m_ValidationType == BuiltInValidationType.Custom) {
				// Passing false makes GetType return null instead of throwing, so the assertion
				// below reports an unknown name.
				Type type = Type.GetType(m_Validator, false);
				Debugging.AlwaysAssert(UtilityError.CannotFindCustomValidator, type != null, m_Validator);

				object validatorInstance = null;
				try {
					// The custom type needs a public parameterless constructor; any constructor
					// failure is turned into an assertion that carries the exception message.
					validatorInstance = Activator.CreateInstance(type);
				}
				catch(Exception e) {
					Debugging.AlwaysAssert(UtilityError.CannotDefaultConstruct, false, type.Name, e.Message);
				}
				m_Handler = validatorInstance as IPropertySetValidator;
				Debugging.AlwaysAssert(UtilityError.DoesNotImplementIpropertysetvalidator, m_Handler != null, type.Name);
			} else {
				// Built-in types get the single instance from the table below, so every
				// ValidationInfo with the same type shares one handler object.
				if(!s_Validators.TryGetValue(m_ValidationType, out m_Handler))
					Debugging.AlwaysAssert(UtilityError.UnsupportedValidationType, false, m_ValidationType);
			}
		}

		/// <summary>
		/// Any BuiltInValidationType without an entry here, other than Custom, fails the
		/// UnsupportedValidationType assertion in the constructor.
		/// </summary>
		static Dictionary<BuiltInValidationType, IPropertySetValidator> s_Validators = new Dictionary<BuiltInValidationType, IPropertySetValidator>() {
				{ BuiltInValidationType.TypeOnly, new PropertySetValidatorTypeOnly() },
				{ BuiltInValidationType.HostnameOrIpAddress, new PropertySetValidatorHostnameOrIpAddress() },
				{ BuiltInValidationType.HostnameOrIpAddressOptionalPort, new PropertySetValidatorHostnameOrIpAddressPortOptional() },
				{ BuiltInValidationType.HostnameNotIpAddressOptionalPort, new PropertySetValidatorHostnameNotIpAddressOptionalPort() },
				{ BuiltInValidationType.IpAddress, new PropertySetValidatorIpAddress() },
				{ BuiltInValidationType.IpAddressRange, new PropertySetValidatorIpAddressRange() },
				{ BuiltInValidationType.IpAddressRangeV4, new PropertySetValidatorIpv4AddressRange() },
                { BuiltInValidationType.IpAddressRangeV6, new PropertySetValidatorIpv6AddressRange() },
				{ BuiltInValidationType.TcpPort, new PropertySetValidatorTcpPort() },
				{ BuiltInValidationType.EmailAddress, new PropertySetValidatorEmailAddress() },
				{ BuiltInValidationType.Pathname, new PropertySetValidatorPathname() },
				{ BuiltInValidationType.Url, new PropertySetValidatorUrl() },
				{ BuiltInValidationType.Regex, new PropertySetValidatorRegex() },
				{ BuiltInValidationType.Icon, new PropertySetValidatorIcon() },
				{ BuiltInValidationType.UserPrincipalName, new PropertySetValidatorUserPrincipalName() },
		};

		public void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition,
			Func<PropertyDefinition,IDictionary<string,object>> variableListFn,
			string sourceType, string sourceId) {

			// Errors go into validationResult, and each early return leaves the later checks
			// unreported.
			Debugging.AlwaysAssert(UtilityError.ValidationHandlerIsNullPossibleSerializationIssue, m_Handler != null);

			// The variable map is used both to check formula semantics and to evaluate the
			// property's value.
			IDictionary<string, object> values = null;
			if(variableListFn != null)
				values = variableListFn(propertyDefinition);

			PropertyValue localPropertyValue = propertySet.GetLocalPropertyValue(propertyDefinition, false);
			// A blank formula is reported as BlankNotAllowed no matter what m_BlankAllowed says.
			if(localPropertyValue.ComputeBy == PropertyComputation.Formula) {
				string formula = (string)localPropertyValue.LocalValue;
				if(string.IsNullOrWhiteSpace(formula)) {
					validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.BlankNotAllowed), sourceType, sourceId);
					return;
				}
				TranslatableMessage msg = propertySet.CheckSyntax(formula, CheckSyntaxMode.Semantics, values);
				if(msg != null) {
					validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, msg, sourceType, sourceId);
					return;
				}
			} else if(localPropertyValue.ComputeBy == PropertyComputation.Variable) {
				// A variable binding must name one of the definition's variables; the error lists
				// the allowed names.
				if(!propertyDefinition.VariableNames.Contains((string)localPropertyValue.LocalValue)) {
					validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.UndefinedVariableName, (string)localPropertyValue.LocalValue, (propertyDefinition.VariableNames).CslString()), sourceType, sourceId);
					return;
				}
			}

			// Immediate constant, or computed by formula, or by variable
			object value = propertySet.GetValue(propertyDefinition.QualifiedName, values, false);

			if(propertyDefinition.DataType == typeof(string)) {
				bool blankAllowed = false;
				string conditionallyBlankAllowedProperty = null;
				// Decide whether a blank string is acceptable before any handler runs.
				if(m_BlankAllowed == "true") {
					blankAllowed = true;
				} else if(m_BlankAllowed == "false") {
					blankAllowed = false;
				} else {
					// For example, "!UseDefault" reads the boolean property UseDefault; if it is
					// true, blank is not allowed.
					bool conditionInverted = m_BlankAllowed.StartsWith("!");
					conditionallyBlankAllowedProperty = conditionInverted ? m_BlankAllowed.Substring(1) : m_BlankAllowed;
					blankAllowed = (bool)propertySet.GetValue(conditionallyBlankAllowedProperty, values, false);
					if(conditionInverted)
						blankAllowed = !blankAllowed;
				}
				string text = (string)value;
				// Allowed blank values return without calling the handler.
				if(blankAllowed && string.IsNullOrWhiteSpace(text))
					return;
				if(!blankAllowed && string.IsNullOrWhiteSpace(text)) {
					if(conditionallyBlankAllowedProperty == null) {
						validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.BlankNotAllowed), sourceType, sourceId);
						return;
					} else {
						// The conditional message carries the raw setting, including any "!"
						// prefix.
						validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.ConditionalBlankNotAllowed, m_BlankAllowed), sourceType, sourceId);
						return;
					}
				}
				if(string.IsNullOrEmpty(m_ValueSeparator)) {
					m_Handler.Validate(validationResult, propertySet, propertyDefinition, value, sourceType, sourceId);
				} else {
					if(!string.IsNullOrEmpty(text) || m_MinNumberValues != 0) {
						// For example, text "a,,b" with separator "," yields three pieces, "a", ""
						// and "b", and the count is checked against the min and max bounds.
						string[] pieces = Regex.Split(text, m_ValueSeparator);
						// A count error does not stop the pieces from being validated one by one.
						if(pieces.Length < m_MinNumberValues || m_MaxNumberValues < pieces.Length) {
							validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.NumberValuesOutOfRange, pieces.Length, m_MinNumberValues, m_MaxNumberValues), sourceType, sourceId);
						}
						foreach(string piece in pieces) {
							// Blank pieces are errors only when blank is not allowed; otherwise
							// they are skipped, and only non-blank pieces reach the handler.
							if(!blankAllowed && string.IsNullOrWhiteSpace(piece))
								validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.BlankNotAllowed), sourceType, sourceId);
							else if(!string.IsNullOrWhiteSpace(piece))
								m_Handler.Validate(validationResult, propertySet, propertyDefinition, piece, sourceType, sourceId);
						}
					}
				}
			} else if(propertyDefinition.DataType == typeof(int)) {
				int v = (int)value;
				// For example, with minInclusive 1 and maxInclusive 65535, the value 0 gives
				// IntOutOfRange and the handler is not called.
				if(v < m_MinInclusive || m_MaxInclusive < v) {
					validationResult.Add(ProblemMessageErrorType.Error, propertyDefinition.QualifiedName, TranslatableMessage.Create(ValidationErrors.IntOutOfRange, v, m_MinInclusive, m_MaxInclusive), sourceType, sourceId);
				} else {
					m_Handler.Validate(validationResult, propertySet, propertyDefinition, value, sourceType, sourceId);
				}
			} else {
				// Other data types get no blank or range checks and go straight to the handler.
				m_Handler.Validate(validationResult, propertySet, propertyDefinition, value, sourceType, sourceId);
			}
		}

		/// <summary>
		/// Only a conditional setting is checked; the "!" prefix is stripped before the name is
		/// looked up among the definitions' qualified names.
		/// </summary>
		internal void ValidateValidationInfo(List<PropertyDefinition> propertyDefinitions) {
			if(this.m_BlankAllowed != "true" && m_BlankAllowed != "false") {
				bool conditionInverted = m_BlankAllowed.StartsWith("!");
				string blankAllowedProperty = conditionInverted ? m_BlankAllowed.Substring(1) : m_BlankAllowed;
				Debugging.AlwaysAssert(UtilityError.BlankAllowedDoesNotReferToADefinedProperty, propertyDefinitions.Any(pd => pd.QualifiedName == blankAllowedProperty), blankAllowedProperty);
			}
		}

	}

	[RequiresBackwardCompatibility()]
	[Serializable]
	public class PropertyValuePair {
		public string Property { get; set; }
		public object Value { get; set; }
		/// <summary>
		/// Writes one "Property: Value" line per pair, each ending in a newline; an empty sequence
		/// gives an empty string.
		/// </summary>
		public static string Summary(IEnumerable<PropertyValuePair> pairs) {
			using(StringWriter sw = new StringWriter()) {
				foreach(PropertyValuePair pvp in pairs) {
					sw.WriteLine("{0}: {1}", pvp.Property, pvp.Value);
				}
				return sw.ToString();
			}
		}
	}
}
