namespace Cyvatra.Libraries.CSharp.ChangesBus;

/// <summary>
/// Сущность, описывающая изменения
/// </summary>
public class ChangesContainer
{
    public ChangesContainer(long id, ChangesType type, ChangesEvent @event)
    {
        Id = id;
        Type = type;
        Event = @event;
    }

    /// <summary>
    /// Copies Type and Event into new instances, so a receiver of the copy cannot affect the
    /// source's nested objects.
    /// </summary>
    public ChangesContainer(ChangesContainer source)
    {
        Id = source.Id;
        Type = new ChangesType(source.Type);
        Event = new ChangesEvent(source.Event);
    }

    /// <summary>
    /// Идентификатор сущности, в которой произошло изменение
    /// </summary>
    public long Id { get; }

    /// <summary>
    /// Тип сущности, в которой произошли изменения
    /// </summary>
    public ChangesType Type { get; }

    /// <summary>
    /// «Тип» изменения сущности
    /// </summary>
    public ChangesEvent Event { get; }

    /// <summary>
    /// Debounce key built from the type's Name, the id and the event, e.g. "Order_42_Updated".
    /// Different events for the same record never collapse together.
    /// </summary>
    internal string MarkKey => $"{Type}_{Id}_{Event.Value}";

    public override string ToString() => MarkKey;
}
