/*
 * Wraps a CLR type with a display name. Identity comes from the Type only, so instances with
 * different names but the same Type are equal and hash alike. An instance can also be compared
 * directly with a Type, while ToString returns the name.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus;

/// <summary>
/// Тип сущности с изменениями
/// </summary>
public class ChangesType
{
    public ChangesType(Type type, string name)
    {
        // A blank name becomes empty, so ToString never returns null.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = string.Empty;
        }

        Type = type;
        Name = name;
    }

    public ChangesType(ChangesType source)
    {
        Type = source.Type;
        Name = source.Name;
    }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public Type Type { get; }

    /// <summary>
    /// Человекопонятное наименование типа сущности
    /// </summary>
    public string Name { get; }

    public static bool operator ==(ChangesType left, ChangesType right) => left?.Type == right?.Type;
    public static bool operator ==(ChangesType left, Type right) => left?.Type == right;
    public static bool operator !=(ChangesType left, ChangesType right) => left?.Type != right?.Type;
    public static bool operator !=(ChangesType left, Type right) => left?.Type != right;

    public override bool Equals(object obj)
    {
        // The argument is typed object, so the user-defined operators do not apply and this is a
        // reference check.
        if (this == obj)
        {
            return true;
        }
        else if (obj is null)
        {
            return false;
        }
        else if (obj is ChangesType ct)
        {
            return this == ct;
        }
        else if (obj is Type type)
        {
            // Lets Equals(typeof(X)) return true for an instance wrapping X.
            return this == type;
        }

        return false;
    }

    public override int GetHashCode()
    {
        return Type.GetHashCode();
    }

    public override string ToString()
    {
        return Name;
    }
}
