/*
 * Reads an XML attribute into a typed value, treating a missing attribute and text that does not
 * convert alike by returning default.
 */
using System.Globalization;
using System.Xml;

namespace Silver.Extensions;

public static class XmlNodeExtensions
{
    // The attribute's value as T; default when the attribute is missing or its value does not convert.
    public static T TryGetAttribute<T>(this XmlNode node, string name)
    {
        var value = node?.Attributes?[name]?.Value;
        if (value == null)
        {
            return default;
        }

        // Nullable types convert through their underlying type, so int? reads "5" as 5 and a
        // missing attribute as null.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            if (type == typeof(string))
            {
                return (T)(object)value;
            }

            if (type.IsEnum)
            {
                // Enum names ignore case; numeric text also parses, even a number with no named
                // member.
                return (T)Enum.Parse(type, value, true);
            }

            if (type == typeof(Guid))
            {
                return (T)(object)Guid.Parse(value);
            }

            // Other types convert with the invariant culture, so "1.5" reads as a double on any
            // machine; a type Convert cannot handle throws InvalidCastException and returns
            // default.
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or ArgumentException
                                              or OverflowException)
        {
            return default;
        }
    }
}
