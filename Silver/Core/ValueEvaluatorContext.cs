using System.Xml;
using Silver.BusinessControllers;
using Silver.BusinessEntities;

namespace Silver.Core;

// What a value evaluator works in: the application XML, the solution and the user's session.
public class ValueEvaluatorContext
{
    public ValueEvaluatorContext(XmlDocument applicationDocument, string solutionName, SilverUserSessionProxy userSession)
    {
        ApplicationDocument = applicationDocument;
        SolutionName = solutionName;
        UserSession = userSession;
    }

    public XmlDocument ApplicationDocument { get; }

    public string SolutionName { get; }

    public SilverUserSessionProxy UserSession { get; }

    // The user's credentials, read by "Security:" expressions.
    public List<BusinessEntityProperty> SecurityProperties => UserSession?.SecurityProperties ?? new();
}
