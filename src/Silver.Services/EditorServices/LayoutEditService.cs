/*
 * Stores the JSON serializer settings passed to its constructor in a read-only field for the
 * layout edit service; no other state or behaviour is defined here.
 */
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel;
using System.Xml.Serialization;
namespace Silver.Services.EditorServices;

public class LayoutEditService : ILayoutEditService
{
    private readonly JsonSerializerSettings jsonSerializerSettings;

    public LayoutEditService(JsonSerializerSettings jsonSerializerSettings)
    {
        this.jsonSerializerSettings = jsonSerializerSettings;
    }


}
