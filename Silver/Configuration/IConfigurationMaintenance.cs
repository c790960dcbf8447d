using System.Xml;
using Silver.Core;

namespace Silver.Configuration;

// Operations on a solution's configuration XML that touch several sections at once.
public interface IConfigurationMaintenance
{
    Errors Errors { get; }

    bool CreateBaseEntityFromOleDBTopic(XmlDocument configuration, string oleDBType, string connectionString,
        string identifierName, string tableName, string baseEntityName);

    bool PromoteBusinessEntityToBusinessController(XmlDocument configuration, string businessEntityName,
        string businessControllerName);

    bool CopyBusinessEntity(XmlDocument configuration, string businessEntityName, string newBusinessEntityName);

    bool DeleteBusinessEntity(XmlDocument configuration, string businessEntityName);

    bool DeleteBusinessEntityList(XmlDocument configuration, string businessEntityListName);

    bool DeleteBusinessController(XmlDocument configuration, string businessControllerName);

    // Deletes the controller with its silver business entity, lists and business entity; returns the report.
    string DeleteBusinessControllerAll(XmlDocument configuration, string businessControllerName, bool testRun);

    bool DeleteSilverBusinessEntity(XmlDocument configuration, string businessControllerName,
        string silverBusinessEntityName);

    bool DeleteLookUp(XmlDocument configuration, string lookUpName);

    bool DeleteBasementCall(XmlDocument configuration, string basementCallName);
}
