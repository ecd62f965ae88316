/*
 * Declares message descriptors used to say where a flattened property value came from: inherited
 * from a named property set (which takes a string), from a built-in default, or not inheritable.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Lorsalia.Utilities.Generic
{ 
    /// <summary>
    /// Each key is the class name, a dot, and the field name.
    /// </summary>
    [ LogMessageDescriptors ]
    public static class PropertySetFlattenedDescriptors
    {
        public static LogMessageDescriptor<String> InheritedFromPropertySet = new LogMessageDescriptor<String>( "PropertySetFlattenedDescriptors.InheritedFromPropertySet" );
        public static LogMessageDescriptorNoArgs InheritedFromBuiltInDefault = new LogMessageDescriptorNoArgs( "PropertySetFlattenedDescriptors.InheritedFromBuiltInDefault" );
        public static LogMessageDescriptorNoArgs NotInheritable = new LogMessageDescriptorNoArgs( "PropertySetFlattenedDescriptors.NotInheritable" );
    }
}
