/*
 * Lets an edit model share one ChangeTracker with related models and clear its changed flag.
 */
using System.Xml.Serialization;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel;

public abstract class BaseEditModel : BaseComponentEditModel, IBaseEditModel
{
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public ChangeTracker ChangeTracker { get; private set; }

    // Keeps a tracker already attached unless forceAttach.
    public void AttachTracker(ChangeTracker tracker, bool forceAttach = false)
    {
        // Without forceAttach a second call is ignored, so the first tracker attached stays
        // shared.
        if (ChangeTracker == null || forceAttach)
        {
            ChangeTracker = tracker;
        }
    }

    /// <summary>
    /// Does nothing when no tracker is attached.
    /// </summary>
    public void AcceptChanges() => ChangeTracker?.Reset();
}
