/*
 * One serializer per T is built once in the static field and shared by both methods. Each call
 * opens and closes its own stream, and SerializeToFile overwrites an existing file.
 */
using System.IO;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Saves and loads an object as an XML file.
    /// </summary>
    public static class XmlSerializer<T>
    {
        private static readonly System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

        public static void SerializeToFile(T data, string fileName)
        {
            using (var stream = File.Create(fileName))
                Serializer.Serialize(stream, data);
        }

        public static T DeserializeFromFile(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return (T)Serializer.Deserialize(stream);
        }
    }
}
