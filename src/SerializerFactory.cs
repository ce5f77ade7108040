/*
 * Converts objects to and from XML strings with XmlSerializer, passing through an in-memory UTF-8
 * byte buffer in both directions.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace StreamTv2
{
    internal static class SerializerFactory
    {
        /// <summary>
        /// Any failure returns null rather than throwing, including a null argument or a type
        /// XmlSerializer cannot handle.
        /// </summary>
        public static string SerializeObject(object pObject)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xs.Serialize(xmlTextWriter, pObject);
                // ToArray copies the whole buffer whatever the stream's position.
                return UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike SerializeObject, errors propagate here: a null string, malformed XML or XML that
        /// does not match ofObject throws to the caller.
        /// </summary>
        public static object DeserializeObject(string pXmlizedString, Type ofObject)
        {
            XmlSerializer xs = new XmlSerializer(ofObject);
            MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(pXmlizedString));
            return xs.Deserialize(memoryStream);
        }

        static string UTF8ByteArrayToString(byte[] bytes)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(bytes);
        }

        static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(pXmlString);
        }
    }
}
