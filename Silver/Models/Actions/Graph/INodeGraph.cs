namespace Silver.Models.Actions.Graph;

// An action drawn as a node of the flow graph.
public interface INodeGraph
{
    // The action this one follows (set when variables are passed on); not persisted.
    object Parent { get; set; }

    int PositionX { get; set; }

    int PositionY { get; set; }

    // Places this node at (x, y) and lays out the nodes that follow it.
    void SetChildPosition(int x, int y);
}
