using System;
using System.IO;
using System.Xml.Serialization;

namespace CLR
{
    /// <summary>Keeps objects in XML files.</summary>
    public static class Archive
    {
        public static void Save_XMLObj(object obj, Type type, string path)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                new XmlSerializer(type).Serialize(writer, obj);
            }
        }

        /// <summary>The object read from the file, or null when it can't be read as that type.</summary>
        public static object Load_XMLObj(string path, Type type)
        {
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    return new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
