using System.Dynamic;
using Silver.BusinessControllers;

namespace Silver.Services;

// Manages CSV data.
public interface ISilverCsvManager
{
    /// <summary>
    /// Imports data to a SilverBusinessController through CSV data.
    /// </summary>
    /// <param name="silverBC">The SilverBusinessController to import data into.</param>
    /// <param name="objectsList">The list of objects representing the CSV data. It should be a list of ExpandoObject to be compatible with the CSV data.</param>
    /// <param name="updateRows">Indicates whether existing rows should be updated.</param>
    /// <param name="addrows">Indicates whether new rows should be added.</param>
    /// <param name="generateKeys">Indicates whether new keys should be generated.</param>
    /// <param name="MappedColumns">The mapped columns for the CSV data: a CSV column name → the entity property name it fills.</param>
    Task ImportData(SilverBusinessController silverBC, List<ExpandoObject> objectsList, bool updateRows, bool addrows, bool generateKeys, Dictionary<string, string> MappedColumns);
    
    /// <summary>
    /// Imports data to a SilverBusinessController through CSV data.
    /// </summary>
    /// <param name="controllerName">The SilverBusinessController name to import data into.</param>
    /// <param name="objectsList">The list of objects representing the CSV data. It should be a list of ExpandoObject to be compatible with the CSV data.</param>
    /// <param name="updateRows">Indicates whether existing rows should be updated.</param>
    /// <param name="addrows">Indicates whether new rows should be added.</param>
    /// <param name="generateKeys">Indicates whether new keys should be generated.</param>
    /// <param name="MappedColumns">The mapped columns for the CSV data: a CSV column name → the entity property name it fills.</param>
    Task ImportData(string controllerName, List<ExpandoObject> objectsList, bool updateRows, bool addrows, bool generateKeys, Dictionary<string, string> MappedColumns);

    /// <summary>
    /// Parses CSV bytes and returns a list of objects.
    /// </summary>
    /// <param name="bytes">The CSV bytes.</param>
    /// <param name="delimiter">The delimiter used in the CSV.</param>
    /// <param name="hasHeader">Indicates whether the CSV has a header row.</param>
    /// <returns>A list of objects representing the CSV data.</returns>
    List<ExpandoObject> ParseCsv(byte[] bytes, string delimiter, bool hasHeader);

    /// <summary>
    /// Parses the CSV file from a MemoryStream.
    /// </summary>
    /// <param name="memoryStream">The MemoryStream containing the CSV file.</param>
    /// <param name="delimiter">The delimiter used in the CSV file.</param>
    /// <param name="hasHeader">A boolean indicating whether the CSV file has a header row.</param>
    /// <returns>A list of objects representing the parsed CSV data.</returns>
    List<ExpandoObject> ParseCsv(MemoryStream memoryStream, string delimiter, bool hasHeader);

    /// <summary>
    /// Parses a CSV string into a list of ExpandoObjects.
    /// </summary>
    /// <param name="csv">The CSV string to be parsed.</param>
    /// <param name="delimiter">The delimiter used to separate values in the CSV string.</param>
    /// <param name="hasHeader">Indicates whether the CSV string has a header row.</param>
    /// <returns>A list of ExpandoObjects representing the parsed CSV data.</returns>
    List<ExpandoObject> ParseCsv(string csv, string delimiter, bool hasHeader);

    /// <summary>
    /// Parses a CSV file and returns a list of objects.
    /// </summary>
    /// <param name="filePath">The path of the CSV file.</param>
    /// <param name="delimiter">The delimiter used in the CSV file.</param>
    /// <param name="hasHeader">Indicates whether the CSV file has a header row.</param>
    /// <returns>A list of objects representing the parsed CSV data.</returns>
    List<ExpandoObject> ParseCsvFile(string filePath, string delimiter, bool hasHeader);
}
