using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// A set of property values, implemented by the library's caller; Validation reads through it.
    /// </summary>
    public interface IPropertySet
    {
        /// <summary>
        /// The value as held in this set: a constant, a formula or a variable reference. Validation
        /// passes false and expects a value back.
        /// </summary>
        PropertyValue GetLocalPropertyValue(PropertyDefinition propertyDefinition, bool createIfMissing);

        /// <summary>
        /// Checks a formula against the given variables; null when it is good, else the problem.
        /// </summary>
        TranslatableMessage CheckSyntax(string formula, CheckSyntaxMode mode, IDictionary<string, object> variables);

        /// <summary>
        /// The property's value with any formula or variable computed from the given variables.
        /// </summary>
        object GetValue(string qualifiedName, IDictionary<string, object> variables, bool localOnly);
    }

    /// <summary>
    /// Checks one value of a property; a Custom validator is named by type in the property's XML
    /// and needs a public parameterless constructor.
    /// </summary>
    public interface IPropertySetValidator
    {
        void Validate(ValidationResult validationResult, IPropertySet propertySet, PropertyDefinition propertyDefinition, object value, string sourceType, string sourceId);
    }

    /// <summary>
    /// The validators ValidationInfo chooses between, named in a property definition's validation
    /// attribute (case-insensitive).
    /// </summary>
    public enum BuiltInValidationType
    {
        TypeOnly,
        HostnameOrIpAddress,
        HostnameOrIpAddressOptionalPort,
        HostnameNotIpAddressOptionalPort,
        IpAddress,
        IpAddressRange,
        IpAddressRangeV4,
        IpAddressRangeV6,
        TcpPort,
        EmailAddress,
        Pathname,
        Url,
        Regex,
        Icon,
        UserPrincipalName,
        Custom
    }

    public enum ProblemMessageErrorType
    {
        Error,
        Warning
    }

    /// <summary>
    /// How a property's value is given: an immediate constant, a formula, or the name of a
    /// variable.
    /// </summary>
    public enum PropertyComputation
    {
        Constant,
        Formula,
        Variable
    }

    public enum CheckSyntaxMode
    {
        /// <summary>
        /// The formula's syntax, and that the names it uses are defined.
        /// </summary>
        Semantics
    }

    public class PropertyValue
    {
        public PropertyComputation ComputeBy { get; set; }

        /// <summary>
        /// The constant, the formula text or the variable name, as ComputeBy says.
        /// </summary>
        public object LocalValue { get; set; }
    }

    /// <summary>
    /// A property read from its definition's XML: the name attribute and the validation
    /// attributes that ValidationInfo reads.
    /// </summary>
    public class PropertyDefinition
    {
        public string QualifiedName { get; private set; }
        public Type DataType { get; private set; }

        /// <summary>
        /// The variables a value of this property may name.
        /// </summary>
        public List<string> VariableNames { get; private set; }
        public ValidationInfo ValidationInfo { get; private set; }

        public PropertyDefinition(XElement propDefXml, PropertySetTypeInfo typeInfo, IEnumerable<string> variableNames = null)
        {
            QualifiedName = propDefXml.AttributeValue("name", null);
            DataType = typeInfo.DataType;
            VariableNames = (variableNames ?? Enumerable.Empty<string>()).ToList();
            ValidationInfo = new ValidationInfo(propDefXml, this);
        }
    }
}

namespace Lorsalia.Utilities.Client
{
    public class PropertySetKey
    {
        public string Name { get; private set; }

        public PropertySetKey(string name)
        {
            Name = name;
        }
    }
}
