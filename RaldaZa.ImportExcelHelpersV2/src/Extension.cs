/*
 * Reads XElement attributes and strings as typed values. Each route ends in ConvertOrDefault,
 * which tries Convert.ChangeType with the invariant culture and returns the caller's fallback when
 * the text is bad.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace RaldaZa.ImportExcelHelpersV2.Extension
{
    public static class ConvertExtension
    {
        /// <summary>
        /// 属性的值，没有该属性时为""
        /// </summary>
        public static string AttribAsString(this XElement element, string name)
        {
            return element.Attribute(name)?.Value ?? "";
        }

        /// <summary>
        /// 属性转换后的值，没有该属性或不能转换时为defaultValue
        /// </summary>
        public static T AttribAs<T>(this XElement element, string name, T defaultValue)
        {
            var attribute = element.Attribute(name);
            return attribute == null ? defaultValue : ConvertOrDefault(attribute.Value, defaultValue);
        }

        /// <summary>
        /// 转换后的值，不能转换时为default(T)
        /// </summary>
        public static T ToOrDefault<T>(this string value)
        {
            return ConvertOrDefault(value, default(T));
        }

        private static T ConvertOrDefault<T>(string value, T defaultValue)
        {
            try
            {
                // The invariant culture means "1.5" reads as 1.5 on any machine. "12px" as int
                // raises FormatException, so AttribAs(e, "w", 100) gives 100.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return defaultValue;
            }
        }
    }
}
