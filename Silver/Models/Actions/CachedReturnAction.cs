namespace Silver.Models.Actions;

// A method's return values kept for reuse until ExpiresOn (UTC).
public class CachedReturnAction
{
    public string MethodActionId { get; set; }

    public string HashId { get; set; }

    public ReturnAction ReturnAction { get; set; }

    public DateTime ExpiresOn { get; set; }
}
