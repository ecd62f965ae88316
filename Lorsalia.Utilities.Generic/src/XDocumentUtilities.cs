using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Lorsalia.Utilities.Generic
{
    public static class XDocumentUtilities
    {
        /// <summary>
        /// Loads an XML file with line information, throwing an XmlSchemaValidationException on the
        /// first place it breaks the schema.
        /// </summary>
        public static XDocument LoadWithValidation(string file, string schemaFile)
        {
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            settings.Schemas.Add(null, schemaFile);
            settings.ValidationEventHandler += (sender, e) => throw e.Exception;
            using (var reader = XmlReader.Create(file, settings))
            {
                return XDocument.Load(reader, LoadOptions.SetLineInfo);
            }
        }

        public static string AttributeValue(this XElement element, string name, string defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>
        /// Saves the document indented as UTF-8 without a byte order mark.
        /// </summary>
        public static void SaveUtf8(this XDocument document, string file)
        {
            using (var writer = XmlWriter.Create(file, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true }))
            {
                document.Save(writer);
            }
        }

        /// <summary>
        /// XML Schema booleans: "true", "false", "1" or "0".
        /// </summary>
        public static bool ParseXmlBool(this string value)
        {
            return XmlConvert.ToBoolean(value.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The attribute read as an XML Schema integer, or the default when it is absent.
        /// </summary>
        public static int AttributeValue(this XElement element, string name, int defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? defaultValue : XmlConvert.ToInt32(attribute.Value);
        }

        /// <summary>
        /// Writes the element, with an XML declaration, to the stream in the given encoding; the
        /// stream is left open.
        /// </summary>
        public static void SerializeXElement(Stream stream, XElement element, Encoding encoding)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding }))
            {
                element.Save(writer);
            }
        }

        /// <summary>
        /// Reads an element from bytes in the given encoding; a byte order mark is skipped.
        /// </summary>
        public static XElement DeserializeXElement(byte[] bytes, Encoding encoding)
        {
            using (var reader = new StreamReader(new MemoryStream(bytes), encoding))
            {
                return XElement.Load(reader);
            }
        }
    }
}
