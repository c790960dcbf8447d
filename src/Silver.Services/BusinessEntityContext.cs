/*
 * Wraps a business entity as a method evaluation context that reports its configuration name, a
 * fixed business-entity variable type and the entity itself.
 */
namespace Silver.Services  {
	using System.Text.Json;
	using Silver.BusinessEntities;
	using Silver.Models.Actions;
	using Silver.Security;

	public class BusinessEntityContext : IMethodEvaluationContext
	{
		private readonly IBusinessEntity _entity;

		public BusinessEntityContext(IBusinessEntity entity)
		{
			_entity = entity;
		}

		/// <summary>
		/// Read from the entity on every access, so it throws if the entity or its configuration is
		/// null.
		/// </summary>
		public string ConfigurationName => _entity.Configuration.Name;

		public ActionVariableTypes VariableType => ActionVariableTypes.BusinessEntity;

		public object GetValue() => _entity;
	}
}
