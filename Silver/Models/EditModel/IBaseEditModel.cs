/*
 * Marker interface with no members, implemented by BaseEditModel.
 */
namespace Silver.Models.EditModel;

public interface IBaseEditModel
{
}
