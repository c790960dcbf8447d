namespace Silver.Services.EditorServices;

// The layout editor's service. LayoutEditService offers no members yet, and nothing calls it.
public interface ILayoutEditService
{
}
