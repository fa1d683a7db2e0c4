/*
 * Deserializes an XML string into T by encoding it as big-endian UTF-16 bytes and reading them
 * through a memory stream.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Installer.Helpers
{
    public static class SerializeHelper
    {
        public static T DeserializeXml<T>(string value) where T : class
        {
            var xmlSerializer = new XmlSerializer(typeof(T));

            T res;
            var byteArray = Encoding.BigEndianUnicode.GetBytes(value);

            try
            {
                using (var memStream = new MemoryStream(byteArray))
                {
                    res = (T)xmlSerializer.Deserialize(memStream);
                }
            }
            catch (Exception e)
            {
                // Every failure, including a type mismatch, surfaces as one generic exception
                // carrying the original as its inner exception.
                throw new Exception("Error deserialization XML", e);
            }

            return res;
        }
    }
}
