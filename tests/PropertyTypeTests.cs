using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class PropertyTypeTests
    {
        public enum Colour
        {
            Red,
            /// <summary>
            /// Order -1 puts Green ahead of Red and Blue among the selection items.
            /// </summary>
            [Display(Order = -1)]
            Green,
            Blue
        }

        static PropertySetTypeInfo Type(string name)
        {
            switch (name)
            {
                case "int": return new PropertyValueInt();
                case "bool": return new PropertyValueBool();
                case "string": return new PropertyValueString();
                case "enum": return new PropertyValueEnum("colour", "Colour", typeof(Colour));
                // Any other name, such as "list", gives a comma-separated list of ints.
                default: return new ListTypeInfo<int>("ports", "List<int>", new PropertyValueInt(), ",");
            }
        }

        [Fact]
        public void PortListParsesRendersAndCopies()
        {
            var type = Type("list");
            var ports = (List<int>)type.Parse("3389,443");
            Assert.Equal(new[] { 3389, 443 }, ports);
            Assert.Equal("3389,443", type.Render(ports));

            var copy = (List<int>)type.DeepCopy(ports);
            // DeepCopy returns a new list that holds the same items.
            Assert.NotSame(ports, copy);
            Assert.Equal(ports, copy);
        }

        [Theory]
        [InlineData("int", "-5", "-5")]
        [InlineData("bool", "1", "true")]
        [InlineData("string", " a b ", " a b ")]
        [InlineData("enum", "GREEN", "Green")]
        public void SimpleTypesRoundTripThroughText(string typeName, string text, string rendered)
        {
            var type = Type(typeName);
            object value = type.Parse(text);
            // Parse returns a value of the type's DataType. Bool accepts "1" and renders it as
            // "true". Enum names match without regard to case, and strings keep their spaces.
            Assert.IsType(type.DataType, value);
            Assert.Equal(rendered, type.Render(value));
            Assert.Equal(value, type.DeepCopy(value));
        }

        [Theory]
        [InlineData("int", "x", typeof(FormatException))]
        [InlineData("bool", "yes", typeof(FormatException))]
        [InlineData("enum", "Purple", typeof(ApplicationException))]
        [InlineData("list", "3389,,443", typeof(FormatException))]
        public void TextThatDoesNotParseIsRefused(string typeName, string text, Type exception)
        {
            // A bad enum name throws ApplicationException, and the other types throw
            // FormatException. For an int list, an empty item between two separators is an error.
            Assert.Throws(exception, () => Type(typeName).Parse(text));
        }

        [Fact]
        public void StringListKeepsEmptyAndNullItems()
        {
            var type = new ListTypeInfo<string>("names", "List<string>", new PropertyValueString(), ";");
            // Unlike the int list, a string list keeps the empty item between two separators.
            Assert.Equal(new[] { "a", "", "b" }, (List<string>)type.Parse("a;;b"));
            Assert.Equal("", type.Render(new List<string>()));
            // Empty text gives an empty list, not a list holding one empty string.
            Assert.Empty((List<string>)type.Parse(""));
            Assert.Equal(new[] { "a", null }, (List<string>)type.DeepCopy(new List<string> { "a", null }));
        }

        [Fact]
        public void EnumChoicesFollowTheirDisplayOrder()
        {
            var type = Type("enum");
            Assert.True(type.IsSelection);
            // The default is the enum's zero value, Red, not the first choice in display order.
            Assert.Equal(Colour.Red, type.ConstructDefaultValue());
            Assert.Equal(new object[] { Colour.Green, Colour.Red, Colour.Blue }, type.SelectionItems.Select(i => i.Key));
            // A choice's LangId is the enum's full type name, a dot and the member name.
            Assert.Equal(typeof(Colour).FullName + ".Green", type.SelectionItems[0].LangId);
        }
    }
}
