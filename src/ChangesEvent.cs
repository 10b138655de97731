/*
 * Defines a string-valued kind of change with four predefined values. Equality, hashing and text
 * all come from Value alone, so a separately built instance with the same string equals a
 * predefined one.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus;

/// <summary>
/// Описание изменений сущности
/// </summary>
public class ChangesEvent
{
    /// <summary>
    /// Сущность была создана
    /// </summary>
    public static ChangesEvent Created { get; } = new ChangesEvent("Created");

    /// <summary>
    /// Сущность была изменена
    /// </summary>
    public static ChangesEvent Updated { get; } = new ChangesEvent("Updated");

    /// <summary>
    /// Сущность была удалена
    /// </summary>
    public static ChangesEvent Removed { get; } = new ChangesEvent("Removed");

    /// <summary>
    /// Был изменен порядок сортировки
    /// </summary>
    public static ChangesEvent Reorder { get; } = new ChangesEvent("Reorder");

    public ChangesEvent(string value)
    {
        // Null, empty and whitespace input all collapse to string.Empty, so new ChangesEvent(null)
        // equals new ChangesEvent("  ").
        if (string.IsNullOrWhiteSpace(value))
        {
            value = string.Empty;
        }

        Value = value;
    }

    public ChangesEvent(ChangesEvent source)
    {
        Value = source.Value;
    }

    public string Value { get; }

    /// <summary>
    /// Null-conditional access makes two nulls equal, and a null unequal to any instance, even one
    /// whose Value is empty.
    /// </summary>
    public static bool operator ==(ChangesEvent left, ChangesEvent right) => left?.Value == right?.Value;
    public static bool operator !=(ChangesEvent left, ChangesEvent right) => left?.Value != right?.Value;

    public override bool Equals(object obj)
    {
        // The argument is typed object, so the user-defined operator does not apply and this is a
        // reference check; the value comparison happens below.
        if (this == obj)
        {
            return true;
        }
        else if (obj is null)
        {
            return false;
        }
        else if (obj is ChangesEvent ce)
        {
            return this == ce;
        }

        return false;
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    public override string ToString()
    {
        return Value;
    }
}
