using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// The type of a property's value: how it is parsed from text, rendered back, defaulted and
    /// copied.
    /// </summary>
    [Serializable]
    [RequiresBackwardCompatibility]
    public abstract class PropertySetTypeInfo
    {
        public string Name { get; private set; }

        protected PropertySetTypeInfo(string name)
        {
            Name = name;
        }

        public abstract Type DataType { get; }
        public abstract string GeneratedCodeTypename { get; }
        public abstract object ConstructDefaultValue();
        public abstract object Parse(string value);
        public abstract object DeepCopy(object val);

        public virtual string Render(object value)
        {
            return value.ToString();
        }

        /// <summary>
        /// True when the value is one of SelectionItems.
        /// </summary>
        public virtual bool IsSelection { get { return false; } }
        public virtual IList<SelectionItem> SelectionItems { get { return null; } }

        /// <summary>
        /// The type of each item of a multi-valued type.
        /// </summary>
        public virtual PropertySetTypeInfo InnerType { get { return null; } }
        public virtual bool IsMultiValued { get { return false; } }
    }

    /// <summary>
    /// One choice of a selection: its value, the id of its text and its place in the list.
    /// </summary>
    public class SelectionItem
    {
        public object Key { get; set; }
        public string LangId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The Order of the member's [Display] attribute, or defaultOrder when it gives none.
        /// </summary>
        public static int GetDisplayOrder(this Enum value, int defaultOrder)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DisplayAttribute display = field == null ? null : field.GetCustomAttribute<DisplayAttribute>();
            return (display == null ? null : display.GetOrder()) ?? defaultOrder;
        }
    }
}
