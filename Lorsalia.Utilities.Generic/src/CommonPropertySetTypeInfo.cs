/*
 * Describes how each supported property type is created, parsed from text, rendered back to text
 * and deep-copied, by overriding members of PropertySetTypeInfo. SimpleTypeInfo<T> supplies the
 * data type, default value and generated-code name for types with a parameterless constructor, and
 * the int and bool infos build on it. The string and enum infos override the base directly.
 * ListTypeInfo turns a separator-joined string into a list and back by handing each piece to an
 * inner type info, while ListTypeInfo<T> supplies the concrete List<T> that Parse and DeepCopy
 * fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    [Serializable]
    [RequiresBackwardCompatibility]
    public abstract class SimpleTypeInfo<T>
        : PropertySetTypeInfo
        where T : new()
    {
        /// <summary>
        /// Set once in the constructor; when no generated name is given it falls back to Name,
        /// which is itself the given name or typeof(T).Name. For example, PropertyValueInt passes
        /// "int" and null, so its generated name is "int".
        /// </summary>
        string m_GeneratedCodeTypename;
        public SimpleTypeInfo(string name = null, string GeneratedCodeTypename = null)
            : base(name ?? typeof(T).Name)
        {
            m_GeneratedCodeTypename = GeneratedCodeTypename ?? Name;
        }

        public override Type DataType { get { return typeof(T); } }
        public override object ConstructDefaultValue() { return new T(); }
        public override string GeneratedCodeTypename { get { return m_GeneratedCodeTypename; } }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    public class PropertyValueInt : SimpleTypeInfo<int>
    {
        public PropertyValueInt()
            : base("int", null)
        {
        }

        public override object Parse(string value)
        {
            // Int32.Parse uses the current culture and throws on text that is not an integer or is
            // outside the int range, such as "3000000000"; nothing here catches it.
            return Int32.Parse(value);
        }

        public override object DeepCopy(object val)
        {
            // A boxed int cannot be changed in place, so handing back the same object is a full
            // copy.
            return val;
        }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    public class PropertyValueString : PropertySetTypeInfo
    {
        public PropertyValueString()
            : base("string")
        {
        }

        public override Type DataType { get { return typeof(string); } }
        /// <summary>
        /// The default is the empty string, not null.
        /// </summary>
        public override object ConstructDefaultValue() { return ""; }
        public override object Parse(string value) { return value; }
        public override string GeneratedCodeTypename { get { return "string"; } }
        public override object DeepCopy(object val)
        {
            return val;
        }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    public class PropertyValueBool : SimpleTypeInfo<bool>
    {
        public PropertyValueBool()
            : base("bool", null)
        {
        }

        public override object Parse(string value)
        {
            return XDocumentUtilities.ParseXmlBool(value);
        }

        public override string Render(object value)
        {
            // Writes lowercase "true" or "false" instead of bool.ToString's "True" or "False"; a
            // value that is not a bool throws InvalidCastException.
            return ((bool)value) ? "true" : "false";
        }

        public override object DeepCopy(object val)
        {
            return val;
        }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    public class PropertyValueEnum : PropertySetTypeInfo
    {
        private Type m_DataType;
        private string m_GenTypeName;

        public PropertyValueEnum(string name, string generatedTypeName, Type enumType) : base(name)
        {
            m_DataType = enumType;
            m_GenTypeName = generatedTypeName;
        }

        public override Type DataType { get { return m_DataType; } }
        /// <summary>
        /// The default is the first entry of Enum.GetValues, which orders members by their
        /// underlying value, not by declaration. An enum with no members makes GetValue(0) throw
        /// IndexOutOfRangeException.
        /// </summary>
        public override object ConstructDefaultValue() { return (System.Enum.GetValues(m_DataType)).GetValue(0); }
        public override string GeneratedCodeTypename { get { return m_GenTypeName; } }
        public override object Parse(string value)
        {
            try
            {
                // Enum.Parse ignores case here, and it also accepts numeric text and
                // comma-separated names. Any failure goes to the assert, and if execution
                // continues the caller gets null instead of an enum value.
                return Enum.Parse(m_DataType, value, ignoreCase: true);
            }
            catch (Exception ex)
            {
                DebuggingNoTranslate.AlwaysAssert(false, "Unable to parse '{0}' as a member of enum '{1}': {2}", value, m_DataType.Name, ex.Message);
                return null;
            }
        }

        public override bool IsSelection { get { return true; } }

        public override IList<SelectionItem> SelectionItems
        {
            get
            {
                var list = new List<SelectionItem>();
                var index = 0;
                foreach (Enum val in Enum.GetValues(m_DataType))
                {
                    // Key is the boxed enum value and LangId is the enum's full type name, a dot
                    // and the member name. The running position is handed to GetDisplayOrder,
                    // which decides the sort key.
                    list.Add(new SelectionItem { Key = val, LangId = m_DataType.FullName + "." + val, DisplayOrder = val.GetDisplayOrder(index++) });
                }

                // OrderBy is a stable sort, so members with equal DisplayOrder keep their
                // Enum.GetValues order.
                return list.OrderBy((f) => f.DisplayOrder).ToList();

            }
        }

        public override object DeepCopy(object val)
        {
            return val;
        }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    public abstract class ListTypeInfo
        : PropertySetTypeInfo
    {
        private string m_ItemSeparator;
        private PropertySetTypeInfo m_InnerType;
        private string m_GeneratedCodeTypename;

        protected ListTypeInfo(string name, PropertySetTypeInfo innerType, string generatedCodeTypename, string separator) : base(name)
        {
            m_InnerType = innerType;
            m_ItemSeparator = separator;
            m_GeneratedCodeTypename = generatedCodeTypename;
        }

        public override string GeneratedCodeTypename { get { return m_GeneratedCodeTypename; } }
        public override PropertySetTypeInfo InnerType { get { return m_InnerType; } }
        public override bool IsMultiValued { get { return true; } }

        public override object Parse(string value)
        {
            // The subclass supplies the empty list, for ListTypeInfo<T> a new List<T>. A null
            // value throws at value.Length.
            IList list = (IList)this.ConstructDefaultValue();
            // An empty string is an empty list; otherwise StringSplitOptions.None keeps empty pieces,
            // so "a,,b" gives three; items containing the separator do not round-trip.
            foreach (string item in value.Length == 0 ? new string[0] : value.Split(new string[] { m_ItemSeparator }, StringSplitOptions.None))
            {
                // Each piece goes through the inner type's Parse. With separator "," and an int
                // inner type, "1,2,3" gives [1,2,3], and "1,,3" hands "" to Int32.Parse, which
                // throws.
                list.Add(this.InnerType.Parse(item));
            }
            return list;
        }

        public override string Render(object value)
        {
            bool first = true;
            StringBuilder sb = new StringBuilder();
            // An empty list renders as "", which Parse reads back as an empty list; a list of one
            // empty item renders as "" too, so it comes back empty.
            foreach (var item in (IList)value)
            {
                if (!first)
                {
                    sb.Append(m_ItemSeparator);
                }
                // Each item is written by the inner type's Render, so the list's text format
                // depends on how the inner type renders.
                sb.Append(this.InnerType.Render(item));
                first = false;
            }
            return sb.ToString();
        }

        public override object DeepCopy(object val)
        {
            var list = (IList)val;
            var newList = (IList)ConstructDefaultValue();
            // Value-type items are added as they are, since a boxed value shares no mutable state.
            // Reference items are copied through the inner type's DeepCopy, and nulls are kept as
            // nulls instead of being passed to it.
            if (InnerType.DataType.IsValueType)
            {
                foreach (var item in list)
                {
                    newList.Add(item);  
                }
            }
            else
            {
                foreach (var item in list)
                {
                    if (item != null)
                    {
                        newList.Add(InnerType.DeepCopy(item));
                    }
                    else
                    {
                        newList.Add(null);
                    }
                }
            }
            return newList;
        }
    }


    [Serializable]
    [RequiresBackwardCompatibility]
    public class ListTypeInfo<T>
        : ListTypeInfo
    {
        public ListTypeInfo(string name, string generatedCodeTypename, PropertySetTypeInfo innerType, string itemSeparator) : base(name, innerType, generatedCodeTypename, itemSeparator)
        {
        }

        /// <summary>
        /// T has to match the inner type's DataType, because adding a wrongly typed item through
        /// the non-generic IList of a List&lt;T&gt; throws ArgumentException.
        /// </summary>
        public override Type DataType { get { return typeof(List<T>); } }
        public override object ConstructDefaultValue() { return new List<T>(); }
    }
}
