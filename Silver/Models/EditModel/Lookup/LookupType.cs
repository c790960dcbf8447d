/*
 * Lookup kinds; Base is the only value defined.
 */
namespace Silver.Models.EditModel.Lookup;

public enum LookupType
{
    Base
}
