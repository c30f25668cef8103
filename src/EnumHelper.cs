/*
 * Reads text attached to enum members through attributes. Each extension method reflects on the
 * enum type and looks up the field or member named by the value's ToString. It returns that
 * attribute's string, or an empty string when the attribute is absent. DescriptionAttribute and
 * EnumMemberAttribute come from the framework. The four attribute classes below each hold one
 * string and are what GetShortName, GetGeoBoundingBox, GetCity and GetCountry read.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider
{
    public static class EnumHelper
    {
        public static string GetDescription(this Enum enumVal)
        {
            // A value that is not a single named member, such as an undefined number or a
            // combination of flags, makes ToString return text that no field has. GetField then
            // gives null and the result is an empty string.
            return enumVal.GetType().GetField(enumVal.ToString())?.GetCustomAttribute<DescriptionAttribute>(false)?.Description ?? "";
        }

        public static string GetShortName(this Enum enumVal)
        {
            return enumVal.GetType().GetField(enumVal.ToString())?.GetCustomAttribute<ShortNameAttribute>(false)?.Value ?? "";
        }

        /// <summary>
        /// The EnumMember value, which is the text the services take, for example "truck".
        /// </summary>
        public static string GetMemberValue(this Enum enumVal)
        {
            return enumVal.GetType().GetField(enumVal.ToString())?.GetCustomAttribute<EnumMemberAttribute>(false)?.Value ?? "";
        }

        public static string GetGeoBoundingBox(this Enum enumVal)
        {
            // Unlike the three methods above, these three index the first entry of GetMember, so
            // they expect the value to be a named member of its enum. An empty string comes back
            // only when that member lacks the attribute.
            var memInfo = enumVal.GetType().GetMember(enumVal.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(GeoBoundingBoxAttribute), false);
            if (attributes.Length == 0)
                return "";
            return ((GeoBoundingBoxAttribute)attributes[0]).Value;
        }

        public static string GetCity(this Enum enumVal)
        {
            var memInfo = enumVal.GetType().GetMember(enumVal.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(CityAttribute), false);
            if (attributes.Length == 0)
                return "";
            return ((CityAttribute)attributes[0]).Value;
        }

        public static string GetCountry(this Enum enumVal)
        {
            var memInfo = enumVal.GetType().GetMember(enumVal.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(CountryAttribute), false);
            if (attributes.Length == 0)
                return "";
            return ((CountryAttribute)attributes[0]).Value;
        }
    }    

    /// <summary>
    /// Restricted to fields because enum members are fields. AllowMultiple is false, so a member
    /// carries at most one short name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ShortNameAttribute : Attribute
    {
        public ShortNameAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class GeoBoundingBoxAttribute : Attribute
    {
        public GeoBoundingBoxAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class CityAttribute : Attribute
    {
        public CityAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class CountryAttribute : Attribute
    {
        public CountryAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }    
}
