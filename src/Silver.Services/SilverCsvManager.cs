/*
 * Parses CSV into dynamic rows and imports them into a business controller's main entity. The
 * ParseCsv overloads pass file, string and byte input into one stream-based reader that drops
 * blank rows. ImportData renames columns through MappedColumns and fetches existing entities whose
 * keys appear in the import. It updates those entities when asked, then inserts rows whose keys
 * were not found, stopping after any step that leaves errors on the controller. The success
 * notification is set only when no step stopped early.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Silver.Services
{
    public class SilverCsvManager: ISilverCsvManager
    {
        private readonly IControllerService _controllerService;
        private readonly IUserService _userService;
        public SilverCsvManager( IControllerService controllerService, IUserService userService)
        {
            _controllerService = controllerService;
            _userService = userService;
        }

        public List<ExpandoObject> ParseCsv(byte[] bytes, string delimiter, bool hasHeader)
        {
            MemoryStream ms = new MemoryStream(bytes);
            return ParseCsv(ms, delimiter, hasHeader);
        }

        public List<ExpandoObject> ParseCsv(MemoryStream memoryStream, string delimiter, bool hasHeader)
        {
            StreamReader reader = new StreamReader(memoryStream);
            // The current culture governs how values are read; the delimiter and header flag come
            // from the caller.
            CsvConfiguration config = new CsvConfiguration(CultureInfo.CurrentCulture);
            config.Delimiter = delimiter;
            config.HasHeaderRecord = hasHeader;
            var items = new  List<ExpandoObject>();

            // The leaveOpen argument is false, so disposing the CSV reader also disposes the
            // StreamReader and the stream under it.
            using (var csv = new CsvReader(reader, config, false))
            {
                var records = csv.GetRecords<dynamic>();
                foreach (dynamic record in records)
                {
                    var row = record as ExpandoObject;
                    var emptyRow = true;
                    foreach (var pair in row)
                    {
                        // A row is kept as soon as any field has non-whitespace text; with ',' as
                        // the delimiter, ", ," is dropped.
                        if (pair.Value.ToString().Trim() != "")
                        {
                            emptyRow = false;
                            break;
                        }
                        
                    }
                    if(!emptyRow)
                    {
                        items.Add(row);
                    }

                    
                }
            }

            return items;
        }

        public List<ExpandoObject> ParseCsv(string csv, string delimiter, bool hasHeader)
        {
            // The text is encoded as UTF-8 and read back through the byte overload.
            var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            return ParseCsv(bytes, delimiter, hasHeader);
        }

        public List<ExpandoObject> ParseCsvFile(string filePath, string delimiter, bool hasHeader)
        {
            // A missing file returns null, not an empty list.
            if (System.IO.File.Exists(filePath))
            {
                StreamReader sr = new StreamReader(filePath);
                string fileContents = sr.ReadToEnd();

                return ParseCsv(fileContents, delimiter, hasHeader);
            }
            return null;
        }

        public async Task ImportData(string controllerName, List<ExpandoObject> objectsList, bool updateRows, bool addrows, bool generateKeys, Dictionary<string, string> MappedColumns)
        {
            var controller = _controllerService.GetController(controllerName);
            await ImportData(controller, objectsList, updateRows, addrows, generateKeys, MappedColumns);
        }

        public async Task ImportData(SilverBusinessController silverBC,List<ExpandoObject> objectsList, bool updateRows, bool addrows, bool generateKeys, Dictionary<string, string> MappedColumns)
        {
            // The key property name is used both to find existing entities and to match CSV rows
            // to them.
            string keyColumnName = silverBC.MainBusinessEntity.Data.KeyProperty.BaseMappingBaseEntityPropertyName;

            // The mapped rows are built once with ToList, so later passes see the same
            // dictionaries rather than re-mapping each time.
            IEnumerable<IDictionary<string, object>> mappedRows = objectsList.Select(row => MapColumns(row, MappedColumns)).ToList();
            List<SearchFieldModel> searchFields = new List<SearchFieldModel>();
            // Only non-blank keys go into the IN filter, and its Value holds a list of strings
            // rather than a single string.
            searchFields.Add(new SearchFieldModel { Operator = "IN", PropertyName = keyColumnName, Value = mappedRows.Where(x => x[keyColumnName].ToString().Trim() != "").Select(x => x[keyColumnName].ToString()).ToList() });

            var existingSbel = await _controllerService.GetSbelAsync(silverBC, searchFields, null, null, 0, objectsList.Count, null);

            // Updates run only when matches were found and updateRows is set; errors stop the
            // import before any inserts.
            if (existingSbel.Count > 0 & updateRows)
            {
                await UpdateExistingRows(silverBC, keyColumnName, mappedRows, existingSbel);
                if (silverBC.Errors.Count > 0)
                {
                    return;
                }

            }

            if (addrows)
            {
                // The existing list is passed in so that rows matching existing entities are not
                // inserted.
                await AddNewRows(silverBC, keyColumnName, mappedRows, existingSbel, generateKeys);
                if (silverBC.Errors.Count > 0)
                {
                    return;
                }


            }

            _userService.SetNotification(new Notification() { TypeOfNotification = INotification.NotificationType.success, Message = "Import is done!" });

        }

        private async Task AddNewRows(SilverBusinessController silverBC, string keyColumnName, IEnumerable<IDictionary<string, object>> mappedRows, SilverBusinessEntityList existingSbel, bool canGenerateId)
        {
            // Keys are compared after ToLower, so "AB1" in the file matches an existing "ab1" and
            // is not inserted again.
            foreach (var row in mappedRows.Where(x => !existingSbel.Any(sbe => sbe.Data.KeyProperty.ValueToString.ToLower() == x[keyColumnName].ToString().ToLower())))
            {
                // Without key generation, rows with a blank key are skipped; with it, they are
                // inserted like any other row.
                if(!canGenerateId)
                {
                    if(row[keyColumnName].ToString().Trim() == "")
                    {
                        continue;
                    }
                }

                var newSbe = await _controllerService.GetNewSbe(silverBC);
                ApplyRowValuesToSbe(newSbe, row);
                await _controllerService.InsertSbeAsync(silverBC, newSbe.Data, true, false);
                if (silverBC.Errors.Count > 0)
                {
                    // The first insert that records an error stops the loop, and earlier inserts
                    // are not undone.
                    break;
                }
            }
        }

        private async Task UpdateExistingRows(SilverBusinessController silverBC, string keyColumnName, IEnumerable<IDictionary<string, object>> mappedRows, SilverBusinessEntityList existingSbel)
        {
            List<Task> updateTaskList = new List<Task>();
            foreach (SilverBusinessEntity sbe in existingSbel)
            {
                // The first row with a case-insensitively equal key is used, so later duplicates
                // of that key in the file have no effect on updates.
                var relatedRow = mappedRows.Where(x => x[keyColumnName].ToString().ToLower() == sbe.Data.KeyProperty.ValueToString.ToLower()).FirstOrDefault();

                if (relatedRow != null)
                {
                    ApplyRowValuesToSbe(sbe, relatedRow);
                }

                // The update is sent even when no row matched, in which case the entity keeps its
                // current values.
                await _controllerService.UpdateSbeAsync(silverBC, sbe.Data, true, false);
                if (silverBC.Errors.Count > 0)
                {
                    break;
                }
            }
        }

        // The row with the value of each CSV column that MappedColumns names under the entity property name it maps to.
        private static IDictionary<string, object> MapColumns(IDictionary<string, object> row, Dictionary<string, string> mappedColumns)
        {
            // The copy keeps the original column names too. For example, mapping "Name" to
            // "CustomerName" leaves "Name" in place and adds "CustomerName" with the same value.
            var mapped = new Dictionary<string, object>(row);
            foreach (var column in (mappedColumns ?? new Dictionary<string, string>()).Where(column => row.ContainsKey(column.Key)))
            {
                mapped[column.Value] = row[column.Key];
            }
            return mapped;
        }

        private static void ApplyRowValuesToSbe(SilverBusinessEntity sbe, IDictionary<string, object> relatedRow)
        {
            foreach (var bep in sbe.Data.Properties)
            {
                object value;

                // Properties with no matching key keep their current value; matched values are
                // assigned as the raw objects read from the CSV.
                if (relatedRow.TryGetValue(bep.BaseMappingBaseEntityPropertyName, out value))
                {
                    bep.Value = value;
                }
            }
        }
    }
}
