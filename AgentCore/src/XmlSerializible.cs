/*
 * Generic base for types that read and write themselves as XML through one XmlSerializer built
 * once for each T. The static Deserialize overloads build a T from a stream or a string. The
 * instance Serialize overloads write the current object. T must be the deriving type itself, since
 * the serializer for typeof(T) is handed this.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace AgentCore
{
    /// <summary>
    /// Прототип дя XML сериализации - десериализации
    /// </summary>
    public class XmlSerializible<T>
    {
        /// <summary>
        /// Serializer
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        /// <summary>
        /// Десериализация из потока
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static T Deserialize(Stream stream)
        {
            // A null stream gives default(T) instead of an exception.
            if (stream == null)
            {
                return default(T);
            }

            return (T)Serializer.Deserialize(stream);
        }

        /// <summary>
        /// Десериализация из строки
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static T Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return default(T);
            }

            // Malformed XML or a type mismatch is caught and gives default(T), whereas the stream
            // overload lets such exceptions propagate.
            try
            {
                using (var sr = new StringReader(str))
                {
                    return (T)Serializer.Deserialize(sr);
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default; overriding Encoding makes the XML declaration
        /// say utf-8.
        /// </summary>
        private class StringWriterUtf8 : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

        /// <summary>
        /// Сериализация в поток
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public void Serialize(Stream stream)
        {
            // Disposing the XmlTextWriter also closes the stream passed in, so the caller cannot
            // keep using it.
            using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;
                Serializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Сериализация в строку
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            using (var writer = new StringWriterUtf8())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
