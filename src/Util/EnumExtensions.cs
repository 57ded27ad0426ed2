/*
 * Converts strings to enum values and builds display lists of an enum's members. Each member's
 * text comes from its Description attribute, which is first looked up as a key in the
 * application's resources. EnumItemInfo pairs that text with the enum value and compares items by
 * value alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public static class EnumExtensions
    {
        public static T GetEnumValue<T>(this string enumValue)
        {
            // The match ignores case, so a name that differs only in case still parses. Enum.Parse
            // throws on a name that isn't a member.
            return (T)Enum.Parse(typeof(T), enumValue, true);
        }

        public static List<EnumItemInfo> GetDescriptionList<T>()
        {
            IList<EnumItemInfo> infoList = new List<EnumItemInfo>();
            var values = Enum.GetValues(typeof(T));
            foreach (Enum item in values)
            {
                infoList.Add(item.GetItemInfo());
            }
            // Sorted by display text, not by numeric value.
            return infoList.OrderBy(x => x.Key).ToList();
        }

        public static EnumItemInfo GetItemInfo(this Enum value)
        {
            var description = value.GetDescription();
            return new EnumItemInfo(description, value);
        }

        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("Enum value cannot be null");
            }
            var description = value.ToString();
            // A member without a Description attribute keeps its ToString name. A member with one
            // uses the attribute text as a resource key.
            var attributes = (DescriptionAttribute[])value.GetType().GetField(description).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
            {
                try
                {
                    description = Properties.Resources.ResourceManager.GetString(attributes[0].Description);
                }
                catch { description = null; }
                // A missing resource key and a lookup exception both give null, and fall back to
                // the attribute text.
                if (description == null)
                {
                    description = attributes[0].Description;
                }
            }
            return description;
        }
    }

    public class EnumItemInfo
    {
        private readonly KeyValuePair<string, Enum> _info;

        public string Key { get { return _info.Key; } }

        public Enum Value { get { return _info.Value; } }

        public EnumItemInfo(string key, Enum value)
        {
            _info = new KeyValuePair<string, Enum>(key, value);
        }

        public override string ToString()
        {
            return _info.Key;
        }

        public override bool Equals(object obj)
        {
            if (obj is EnumItemInfo)
            {
                // Two items are equal when their enum values are equal, whatever their text.
                // GetHashCode matches this by hashing only the value.
                return _info.Value.Equals(((EnumItemInfo)obj).Value);
            }
            else
            {
                return _info.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return _info.Value.GetHashCode();
        }
    }
}
