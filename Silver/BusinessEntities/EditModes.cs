namespace Silver.BusinessEntities;

// The state an entity is edited in; New and Modify are the names the controller service uses.
public enum EditModes
{
    None,
    AddNew,
    Update,
    Retrieve,
    Delete,
    New = AddNew,
    Modify = Update
}
