/*
 * Uses the short CLR type name, without the namespace, as the display name.
 */
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

internal class DefaultTypeNameConverter : ITypeConverter
{
    ChangesType ITypeConverter.Build(Type type)
    {
        return new ChangesType(type, type.Name);
    }
}
