using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public static class GenericMethod
    {
        /// <summary>
        /// Null or empty XML returns a fresh instance when T has a parameterless constructor,
        /// otherwise default(T). Malformed XML always returns default(T), not the fresh instance.
        /// </summary>
        public static T XmlToType<T>(this string xmlData)
        {
            var typedClass = default(T);
            if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                typedClass = (T)Activator.CreateInstance(typeof(T));
            }
               
                
            try
            {
                if (!string.IsNullOrEmpty(xmlData))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    using (TextReader reader = new StringReader(xmlData))
                    {
                        typedClass = (T)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
                return default(T);
            }
            return typedClass;
        }

        public static string TypeToXml<T>(this T typedData)
        {
            if (typedData == null)
                return null;
            var xmlSerializer = new XmlSerializer(typeof(T));
            var xmlns = new XmlSerializerNamespaces();
            // An empty prefix and namespace keep the xsi and xsd declarations off the root
            // element.
            xmlns.Add("", "");
            var output = new StringBuilder();
            using (TextWriter writer = new StringWriter(output))
            {
                xmlSerializer.Serialize(writer, typedData, xmlns);
            }
            return output.ToString();
        }

        /// <summary>
        /// Quotes a value holding a comma, a quote or a line break, doubling its quotes, so it
        /// stays in its own column.
        /// </summary>
        public static string CsvValue(string value)
        {
            if (value == null || value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// typeName must be the namespace-qualified type name. GetType returns null for an unknown
        /// name, and CreateInstance then throws.
        /// </summary>
        public static T GetInstance<T>(string assemblyPath, string typeName)
        {
            return (T)Activator.CreateInstance(Assembly.LoadFile(assemblyPath).GetType(typeName));
        }
    }
}
