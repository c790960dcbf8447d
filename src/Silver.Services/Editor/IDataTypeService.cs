/*
 * Declares lookups of a property's database column type and data type validation within a
 * solution.
 */
using Silver.Models;
using Silver.Models.EditModel;
using Silver.Application;

namespace Silver.Blazor.Editor.Services;

public interface IDataTypeService
{
    DbColumnInfo GetDbDataType(Property property, SilverSolution silverSolution);
    string DataTypeValidation(Property property, SilverSolution silverSolution);
}
