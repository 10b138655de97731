/*
 * Maps a runtime Type to a ChangesType value.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;

public interface ITypeConverter
{
    ChangesType Build(Type type);
}
