/*
 * Turns .NET scalars, JSON values, data tables and business entities into a typed XML tree rooted
 * at a Value element, then into an XSLT argument. Write walks the value recursively. It tags each
 * element with a type attribute and nests Property, Column or Item children that carry name or
 * index attributes. AddItem and Scalar do the repeated child and leaf work. One counter, passed by
 * reference through every recursive call, limits the whole tree to 100000 elements and 33 nesting
 * levels. ToArgument keeps plain kinds as XPath strings, booleans or numbers and passes every
 * other kind as a node-set.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Silver.BusinessEntities;

namespace Silver.Services;

public static class XsltInputAdapter
{
    public static XElement ToXml(object? value)
    {
        // This budget is shared by every recursive Write call, and each element created takes one
        // unit from it.
        int remaining = 100000;
        return Write("Value", value, 0, ref remaining);
    }

    public static object? ToArgument(object? value)
    {
        XElement xml = ToXml(value);
        // Only text, dateTime, boolean and number become plain XPath values. Date, time, guid,
        // enum, null and all structured kinds select the Value element as a node-set. For example,
        // the int 3 is written as type number with text "3" and comes back as the double 3.0.
        return (string?)xml.Attribute("type") switch
        {
            "text" or "dateTime" => xml.Value,
            "boolean" => xml.Value == "true",
            "number" => ToXPathNumber(xml.Value),
            _ => new XDocument(xml).CreateNavigator().Select("/Value"),
        };
    }

    /// <summary>
    /// A JSON number such as 1e400 keeps its raw text, parses to infinity and is rejected here
    /// instead of reaching XPath as a non-finite value.
    /// </summary>
    private static double ToXPathNumber(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
        {
            throw new XsltExportException("XSLT numeric input is outside the finite XPath number range.");
        }

        return number;
    }

    private static XElement Write(string element, object? value, int depth, ref int remaining)
    {
        // The root starts at depth 0, so depths 0 through 32 are allowed. The pre-decrement
        // charges this call before any of its children.
        if (depth > 32 || --remaining < 0)
        {
            throw new XsltExportException("XSLT input exceeds the conversion size/depth limit.");
        }

        XElement xml = new(element);

        // A JsonNode is reserialized to a JsonElement so that one branch handles both
        // System.Text.Json forms.
        if (value is JsonNode node)
        {
            value = JsonSerializer.SerializeToElement(node);
        }
        // A Newtonsoft JValue is unwrapped to its CLR value so that it goes through the scalar
        // cases below. JObject and JArray are left for their own cases.
        if (value is JValue scalar)
        {
            value = scalar.Value;
        }

        // Objects, arrays and numbers return early. Strings, booleans and null are reassigned to
        // value and fall through to the shared switch below.
        if (value is JsonElement json)
        {
            switch (json.ValueKind)
            {
                case JsonValueKind.Object:
                    xml.SetAttributeValue("type", "object");
                    foreach (JsonProperty property in json.EnumerateObject())
                    {
                        XElement child = Write("Property", property.Value, depth + 1, ref remaining);
                        child.SetAttributeValue("name", property.Name);
                        xml.Add(child);
                    }
                    return xml;
                case JsonValueKind.Array:
                    xml.SetAttributeValue("type", "array");
                    int jsonIndex = 0;
                    foreach (JsonElement item in json.EnumerateArray())
                    {
                        AddItem(xml, item, jsonIndex++, depth, ref remaining);
                    }
                    return xml;
                case JsonValueKind.String:
                    value = json.GetString();
                    break;
                case JsonValueKind.Number:
                    xml.SetAttributeValue("type", "number");
                    // The raw JSON text is kept, so a long decimal is never rounded through double
                    // here.
                    xml.Value = json.GetRawText();
                    return xml;
                case JsonValueKind.True:
                    value = true;
                    break;
                case JsonValueKind.False:
                    value = false;
                    break;
                // Null and Undefined both end up in the null case.
                default:
                    value = null;
                    break;
            }
        }

        switch (value)
        {
            // A null gets both type="null" and null="true" and has no text content.
            case null or DBNull:
                xml.SetAttributeValue("type", "null");
                xml.SetAttributeValue("null", "true");
                break;
            case string text:
                Scalar(xml, "text", text);
                break;
            case bool itemBoolean:
                Scalar(xml, "boolean", itemBoolean ? "true" : "false");
                break;
            case DateTime dateTime:
                // The round-trip "O" format keeps the full precision and any offset or kind
                // information.
                Scalar(xml, "dateTime", dateTime.ToString("O", CultureInfo.InvariantCulture));
                break;
            case DateTimeOffset dateTimeOffset:
                Scalar(xml, "dateTime", dateTimeOffset.ToString("O", CultureInfo.InvariantCulture));
                break;
            case DateOnly date:
                Scalar(xml, "date", date.ToString("O", CultureInfo.InvariantCulture));
                break;
            case TimeOnly time:
                Scalar(xml, "time", time.ToString("O", CultureInfo.InvariantCulture));
                break;
            case TimeSpan duration:
                // The invariant "c" format writes, for example, 1 day 2h 3m 4s as 1.02:03:04.
                Scalar(xml, "duration", duration.ToString("c", CultureInfo.InvariantCulture));
                break;
            case Guid guid:
                Scalar(xml, "guid", guid.ToString());
                break;
            case Enum enumeration:
                Scalar(xml, "enum", enumeration.ToString());
                break;
            // These cases come before the general number case. Without them, NaN or infinity would
            // be written out as number text.
            case double doubleValue when !double.IsFinite(doubleValue):
            case float floatValue when !float.IsFinite(floatValue):
                throw new XsltExportException("XSLT input contains a non-finite number.");
            // Invariant culture keeps the decimal point as ".", so 1.5 is never written as "1,5".
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                Scalar(xml, "number", Convert.ToString(value, CultureInfo.InvariantCulture)!);
                break;
            case SilverBusinessEntity entity:
                // The element built above is discarded. The entity's Data is written under the
                // same element name, one level deeper, and also uses its own budget unit.
                return Write(element, entity.Data, depth + 1, ref remaining);
            case IBusinessEntity entity:
                xml.SetAttributeValue("type", "entity");
                // Null Properties are treated as an empty collection, and a null property name
                // becomes an empty name attribute.
                foreach (BusinessEntityProperty property in entity.Properties ?? new BusinessEntityProperties())
                {
                    XElement child = Write("Property", property.Value, depth + 1, ref remaining);
                    child.SetAttributeValue("name", property.Name ?? "");
                    xml.Add(child);
                }
                break;
            case DataTable table:
                xml.SetAttributeValue("type", "table");
                for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                {
                    // Each row becomes an Item whose own Write call produces a row element with
                    // named Column children.
                    AddItem(xml, table.Rows[rowIndex], rowIndex, depth, ref remaining);
                }
                break;
            case DataRow row:
                xml.SetAttributeValue("type", "row");
                foreach (DataColumn column in row.Table.Columns)
                {
                    XElement child = Write("Column", row[column], depth + 1, ref remaining);
                    child.SetAttributeValue("name", column.ColumnName);
                    xml.Add(child);
                }
                break;
            case JObject jObject:
                xml.SetAttributeValue("type", "object");
                foreach (JProperty property in jObject.Properties())
                {
                    XElement child = Write("Property", property.Value, depth + 1, ref remaining);
                    child.SetAttributeValue("name", property.Name);
                    xml.Add(child);
                }
                break;
            case JArray jArray:
                xml.SetAttributeValue("type", "array");
                for (int itemIndex = 0; itemIndex < jArray.Count; itemIndex++)
                {
                    AddItem(xml, jArray[itemIndex], itemIndex, depth, ref remaining);
                }
                break;
            case SilverBusinessEntityList entityList:
                xml.SetAttributeValue("type", "array");
                for (int itemIndex = 0; itemIndex < entityList.Count; itemIndex++)
                {
                    AddItem(xml, entityList[itemIndex], itemIndex, depth, ref remaining);
                }
                break;
            // An IList is accepted only when IsAllowedList approves its type. Any other list
            // reaches the default case and throws.
            case System.Collections.IList list when IsAllowedList(value.GetType()):
                xml.SetAttributeValue("type", "array");
                for (int itemIndex = 0; itemIndex < list.Count; itemIndex++)
                {
                    AddItem(xml, list[itemIndex], itemIndex, depth, ref remaining);
                }
                break;
            default:
                throw new XsltExportException("Unsupported XSLT input type. Supply business data, JSON, a table/row, scalar, or a text/number array.");
        }

        return xml;
    }

    private static bool IsAllowedList(Type type)
    {
        // Element types are taken only from a one-dimensional array or a List<T>. Any other type
        // gives null and is rejected.
        Type? element = type.IsArray && type.GetArrayRank() == 1 ? type.GetElementType()
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;

        // Nullable wrappers are removed, so int?[] passes the same way int[] does.
        element = element == null ? null : Nullable.GetUnderlyingType(element) ?? element;
        // Because && binds tighter than ||, the non-null check guards only the JSON group. bool,
        // DateTime and object element types are not in the list, so bool[] and List<object> are
        // rejected.
        return element == typeof(string) || element == typeof(decimal) || element == typeof(double)
            || element == typeof(float) || element == typeof(int) || element == typeof(long) || element == typeof(short)
            || element == typeof(byte) || element == typeof(uint) || element == typeof(ulong) || element == typeof(ushort)
            || element == typeof(sbyte) || element != null
            && (typeof(JToken).IsAssignableFrom(element) || typeof(JsonNode).IsAssignableFrom(element) || element == typeof(JsonElement));
    }

    private static void AddItem(XElement parent, object? value, int index, int depth, ref int remaining)
    {
        XElement child = Write("Item", value, depth + 1, ref remaining);
        // The zero-based index is written with invariant culture, so the first item gets
        // index="0".
        child.SetAttributeValue("index", index.ToString(CultureInfo.InvariantCulture));
        parent.Add(child);
    }

    private static void Scalar(XElement element, string type, string text)
    {
        element.SetAttributeValue("type", type);
        // Setting Value replaces any earlier content with a single text node.
        element.Value = text;
    }
}

/// <summary>
/// The adapter throws this for breaches of the size or depth limit, non-finite numbers and
/// unsupported input types. The given message becomes the exception's Message.
/// </summary>
public sealed class XsltExportException(string safeMessage) : Exception(safeMessage);
