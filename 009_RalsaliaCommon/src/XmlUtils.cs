using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common
{
    /// <summary>
    /// Small helper class to make using XmlSerializer easier.
    /// </summary>
    public static class XmlUtils
    {

        /// <summary>
        /// clones an object by serializing and reserializing it in the memory
        /// </summary>
        /// <typeparam name="T">type of the object to clone</typeparam>
        /// <param name="obj">the object to clone</param>
        /// <returns>a cloned object</returns>
        public static T CloneSerializableObject<T>(T obj)
        {
            // The object makes a full round trip through XML text, so only what XmlSerializer
            // writes survives: public read-write members and public fields; private state is
            // dropped.
            return (T)XmlDeserializeObject(new StringReader(XmlSerializeObjectToString(obj)), obj.GetType());
        }

        /// <summary>
        /// Serializes an object into an XML string representation.
        /// </summary>
        /// <param name="obj">Object to be serialized.</param>
        /// <param name="filePath">Location of output file.</param>
        public static void XmlSerializeObject(object obj, string filePath)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                XmlUtils.XmlSerializeObject(obj, writer);
            }
        }

        /// <summary>
        /// Serializes an object into an XML string representation.
        /// </summary>
        /// <param name="obj">Object to be serialized.</param>
        /// <param name="writer">
        /// Stream to write serialized output to.
        /// Note that closing work is left for caller.
        /// </param>
        public static void XmlSerializeObject(object obj, TextWriter writer)
        {
            // The serializer is built from the runtime type, not the static one, so derived
            // objects are written with their own members. A null obj throws here.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            serializer.Serialize(writer, obj);
        }

        /// <summary>
        /// Serializes an object into an XML string representation.
        /// </summary>
        /// <param name="obj">Object to be serialized.</param>
        /// <param name="fs">File system provider</param>
        /// <param name="path">File path</param>
        public static void XmlSerializeObject(object obj, IFileCreator fs, string path)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            // The stream is opened as disk-only and disposed with the using block, which closes
            // the underlying file.
            using (Stream stm = new StreamWrapper(fs.CreateFile(FileProperties.DiskOnly(path))))
            {
                serializer.Serialize(stm, obj);
            }
        }

        public static T XmlDeserializeFromString<T>(string data)
        {
            var serializer = new XmlSerializer(typeof(T));
            var settings = new XmlReaderSettings();
            // CheckCharacters is off so text with characters outside the XML character range still
            // loads instead of throwing.
            settings.CheckCharacters = false;

            using (var textReader = new StringReader(data))
            using (var xmlReader = XmlReader.Create(textReader, settings))
            {
                return (T)serializer.Deserialize(xmlReader);
            }
        }

        /// <summary>
        /// Deserializes an object from an XML string representation.
        /// </summary>
        /// <param name="filePath">Location of input file.</param>
        public static T XmlDeserializeObject<T>(string filePath)
        {
            using (StreamReader reader = new StreamReader(filePath))
            {
                return XmlDeserializeObject<T>(reader);
            }
        }

        /// <summary>
        /// Deserializes an object from an XML string representation.
        /// </summary>
        /// <param name="input">
        /// String to serialize object from.
        /// Note that closing work is left for caller.
        /// </param>
        public static T XmlDeserializeObject<T>(TextReader input)
        {
            return (T)XmlDeserializeObject(input, typeof(T));
        }

        /// <summary>
        /// Despite the name, this reads raw bytes; the reader detects the encoding from the byte
        /// order mark or XML declaration.
        /// </summary>
        public static T XmlDeserializeFromString<T>(byte[] buffer)
        {
            return (T)XmlDeserializeObject(buffer, typeof(T));
        }

        /// <summary>
        /// Deserializes an object from an XML string representation.
        /// </summary>
        /// <param name="fs">File system provider</param>
        /// <param name="path">File path</param>
        public static T XmlDeserializeObject<T>(this IFileOpener fs, string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            IFileStream fstm = fs.OpenFileRead(FileProperties.DiskOnly(path));

            // A missing or unopenable file yields default(T), null for reference types, rather
            // than an exception; callers must check for it.
            if (fstm == null)
            {
                return default(T);
            }

            using (Stream stm = new StreamWrapper(fstm))
            using (XmlReader reader = XmlReader.Create(stm, settings))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Deserializes an object from an XML string representation.
        /// </summary>
        /// <param name="type">type of the serialized object</param>
        /// <param name="fs">File system provider</param>
        /// <param name="path">File path</param>
        public static object XmlDeserializeObject(Type type, IFileOpener fs, string path)
        {
            XmlSerializer serializer = new XmlSerializer(type);

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            IFileStream fstm = fs.OpenFileRead(FileProperties.DiskOnly(path));

            // Same rule as the generic overload: an unopened file gives null.
            if (fstm == null)
            {
                return null;
            }

            using (Stream stm = new StreamWrapper(fstm))
            using (XmlReader reader = XmlReader.Create(stm, settings))
            {
                return serializer.Deserialize(reader);
            }
        }

        public static object XmlDeserializeObject(TextReader input, Type type)
        {
            XmlSerializer serializer = new XmlSerializer(type);

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            // The reader is not disposed, so input stays open and closing it is left to the
            // caller.
            XmlReader reader = XmlReader.Create(input, settings);

            return serializer.Deserialize(reader);
        }

        public static object XmlDeserializeObject(byte[] buffer, Type type)
        {
            XmlSerializer serializer = new XmlSerializer(type);

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            // The stream wraps the buffer without copying it, so the buffer must not change until
            // deserialization finishes.
            MemoryStream strm = new MemoryStream(buffer, 0, buffer.Length);
            XmlReader reader = XmlReader.Create(strm, settings);
            return serializer.Deserialize(reader);
        }

        /// <summary>
        /// Deserializes an object from an XML string representation
        /// </summary>
        /// <typeparam name="T">Type to deserialize the string to.</typeparam>
        /// <param name="str">String to deserialize the object from.</param>
        /// <returns>Resulted object.</returns>
        public static T XmlDeserializeObjectFromString<T>(string str)
        {
            // The StringReader is not disposed; it holds only the string, so nothing external is
            // left open.
            TextReader reader = new StringReader(str);
            return XmlDeserializeObject<T>(reader);
        }

        /// <summary>
        /// Serializes an object into an string in XML format.
        /// </summary>
        /// <param name="obj">Object to be serialized into XML string.</param>
        /// <returns>resulted string containg an XML object representation.</returns>
        public static string XmlSerializeObjectToString(object obj)
        {
            using (StringWriter stm = new StringWriter())
            {
                XmlUtils.XmlSerializeObject(obj, stm);

                // StringWriter output is UTF-16, so the XML declaration names utf-16 even if the
                // text is later saved in another encoding.
                return stm.ToString();
            }
        }

        /// <summary>
        /// Serializes an object into an string in XML format given the type.
        /// </summary>
        /// <param name="obj">Object to be serialized into XML string.</param>
        /// <param name="type">Type of the object to serialize</param>
        /// <returns>resulted string containg an XML object representation.</returns>
        public static string XmlSerializeObjectToString(object obj, Type type)
        {
            using (StringWriter stm = new StringWriter())
            {
                XmlSerializer ser = new XmlSerializer(type);
                ser.Serialize(stm, obj);

                return stm.ToString();
            }
        }

        /// <summary>
        /// Serializes an object into an XML string representation.
        /// </summary>
        /// <param name="obj">Object to be serialized.</param>
        /// <returns>Object as an XPath Document</returns>
        public static XPathDocument XmlSerializeObjectToPathDocument(object obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (MemoryStream memStream = new MemoryStream())
            {
                serializer.Serialize(memStream, obj);
                // The stream must be rewound after writing or XPathDocument would start reading at
                // the end and find no content.
                memStream.Position = 0;
                // XPathDocument loads the whole stream in its constructor, so disposing memStream
                // afterwards does not affect the returned document.
                return new XPathDocument(memStream);
            }
        }

        public static XmlReader CreateXmlReaderFromString(string input)
        {
            TextReader reader = new StringReader(input);
            // CloseInput is set so disposing the returned reader also disposes the StringReader
            // created here.
            return XmlReader.Create(reader, new XmlReaderSettings() { CloseInput = true, CheckCharacters = false });
        }

        public static void XsltTransformXml(XmlReader xsltDoc, XmlReader inputXml, string outputFilePath)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();

            // Load the style sheet.
            xslt.Load(xsltDoc);

            // Execute the transform and output the results to a file.
            using (XmlTextWriter writer = new XmlTextWriter(outputFilePath, Encoding.Unicode))
            {
                // No transform arguments are passed, so the style sheet sees only its own
                // parameter defaults.
                xslt.Transform(inputXml, null, writer);
            }
        }

        /// <summary>
        /// Null and empty input come back unchanged. Otherwise a new string is built that keeps
        /// only well-formed high-low surrogate pairs; lone low surrogates are dropped in the loop
        /// below.
        /// </summary>
        public static string FilterInvalidSurrogateCharacters(string input)
        {
            if (String.IsNullOrEmpty(input))
            {
                return input;
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < input.Length; ++i)
            {
                char character = input[i];
                if (!Char.IsSurrogate(character))
                {
                    builder.Append(character);
                }
                else if (Char.IsHighSurrogate(character))
                {
                    // A kept pair is appended here, but the loop still visits the low half next;
                    // since it is a surrogate and not high, it is skipped and not appended twice.
                    HandleHighCharacter(input, builder, i);
                }
            }
            return builder.ToString();
        }

        private static void HandleHighCharacter(string input, StringBuilder builder, int i)
        {
            // A high surrogate as the very last character has no partner and is dropped.
            if (i + 1 == input.Length)
            {
                // XmlConvert only deletes a character if there are more than 2.
                return;
            }
            char character = input[i];
            char nextCharacter = input[i + 1];
            if (Char.IsLowSurrogate(nextCharacter))
            {
                builder.Append(character);
                builder.Append(nextCharacter);
            }
            // Otherwise adds nothing, and handles the next character normally
        }
    }
}
