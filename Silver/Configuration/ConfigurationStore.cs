namespace Silver.Configuration;

// Where a solution's configuration is kept; translations read their texts through it.
public class ConfigurationStore
{
}
