using Silver.BusinessEntities;

namespace Silver.Models.Addons;

// A notification for a person: a row of the solution's "Notification" controller, whose properties carry these names.
public class NotificationModel
{
    public NotificationModel()
    {
    }

    public NotificationModel(IBusinessEntity entity)
    {
        NotificationId = entity.KeyProperty?.ValueToString;
        PersonId = entity.Property(nameof(PersonId))?.ValueToString;
        Message = entity.Property(nameof(Message))?.ValueToString;
        Details = entity.Property(nameof(Details))?.ValueToString;
        Link = entity.Property(nameof(Link))?.ValueToString;
        SeenAt = entity.Property(nameof(SeenAt))?.Value as DateTime?;
    }

    public string NotificationId { get; set; }

    public string PersonId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    // The page the notification is about.
    public string Link { get; set; }

    public DateTime? SeenAt { get; set; }

    // Writes this notification into the entity's properties and returns the entity.
    public IBusinessEntity GetEntity(IBusinessEntity entity)
    {
        Set(entity, nameof(PersonId), PersonId);
        Set(entity, nameof(Message), Message);
        Set(entity, nameof(Details), Details);
        Set(entity, nameof(Link), Link);
        Set(entity, nameof(SeenAt), SeenAt);
        return entity;
    }

    private static void Set(IBusinessEntity entity, string propertyName, object value)
    {
        BusinessEntityProperty property = entity.Property(propertyName);
        if (property != null)
        {
            property.Value = value;
        }
    }
}
