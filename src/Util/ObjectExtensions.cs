/*
 * Holds reflection and expression helpers: sorting a queryable by a property named at run time,
 * reading a dotted property path, adding XML elements and attributes, and deep copying through
 * binary serialization.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Builds p =&gt; p.{sortField} and calls Queryable.OrderBy or OrderByDescending. sortField
        /// must name a public property of T, or Expression.Property throws.
        /// </summary>
        public static IQueryable<T> OrderByField<T>(this IQueryable<T> q, string sortField, bool ascending)
        {
            var param = Expression.Parameter(typeof(T), "p");
            var prop = Expression.Property(param, sortField);
            var exp = Expression.Lambda(prop, param);
            var method = ascending ? "OrderBy" : "OrderByDescending";
            // OrderBy takes the type arguments TSource and TKey. TKey is the property's type, so
            // sorting by an int property calls OrderBy<T, int>.
            var types = new Type[] { q.ElementType, exp.Body.Type };
            var mce = Expression.Call(typeof(Queryable), method, types, q.Expression, exp);
            // This only builds the query; the sort runs when the result is enumerated, as with
            // ToArray.
            return q.Provider.CreateQuery<T>(mce);
        }

        public static object GetNestedPropertyValue(this object obj, string nestedProperty)
        {
            return GetNestedPropertyValue(obj, nestedProperty, 0);
        }
        private static object GetNestedPropertyValue(this object obj, string nestedProperty, int index)
        {
            // For "Customer.Address.City", the call at index 0 reads Customer, then recurses on
            // that value with index 1, and so on up to the last name.
            var propertiesArr = nestedProperty.Split('.');
            var propertyName = propertiesArr[index];
            var propInfo = obj.GetType().GetProperty(propertyName);
            if (propInfo != null)
            {
                var propValue = propInfo.GetValue(obj, null);
                // A null value along the path ends the walk with null. A name not found on the
                // current value's runtime type also gives null.
                if (index == propertiesArr.Length - 1 || propValue == null)
                    return propValue;
                return GetNestedPropertyValue(propValue, nestedProperty, index + 1);
            }
            return null;
        }

        public static XmlElement AddElement(this XmlDocument document, string name, string innerText, XmlNode parentNode)
        {
            var element = document.CreateElement(name);
            element.InnerText = innerText;
            // Without a parent, the element is created in the document but left detached.
            if (parentNode != null)
                parentNode.AppendChild(element);
            return element;
        }

        public static XmlAttribute AddAttribute(this XmlElement element, string name, string value)
        {
            var nameAttribute = element.OwnerDocument.CreateAttribute(name);
            nameAttribute.Value = value;
            // Append replaces any existing attribute of the same name.
            element.Attributes.Append(nameAttribute);
            return nameAttribute;
        }

        /// <summary>
        /// Deep copies the given object using serialization. (The original object must be serializable)
        /// </summary>
        /// <typeparam name="T">The type of object being copied.</typeparam>
        /// <param name="source">The object instance to copy.</param>
        /// <returns>The copied object.</returns>
        public static T Clone<T>(this T source)
        {
            // This checks the static type T, not the runtime type. It runs before the null check,
            // so a null of a non-serializable type still throws.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            IFormatter formatter = new BinaryFormatter();
            using (Stream stream = new MemoryStream())
            {
                using (stream)
                {
                    formatter.Serialize(stream, source);
                    // Rewinds to the start so Deserialize reads the bytes just written.
                    stream.Seek(0, SeekOrigin.Begin);
                    return (T)formatter.Deserialize(stream);
                }
            }
        }
    }
}
