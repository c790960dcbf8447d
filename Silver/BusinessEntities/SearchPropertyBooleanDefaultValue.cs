namespace Silver.BusinessEntities;

// The default search of a boolean property: none, true ("1") or false ("0").
public enum SearchPropertyBooleanDefaultValue
{
    None,
    True,
    False
}
