namespace Silver.Models.EditModel;

// Keeps a property out of the designer's search through the edit models.
[AttributeUsage(AttributeTargets.Property)]
public sealed class IgnoreSearchAttribute : Attribute
{
}
