// Stand-in for the maker's Extensions library: the tag that a type's reports are filed under.
namespace Cyvatra.Libraries.CSharp.Extensions;

public static class TypeExtensions
{
    public static string GetTag(this Type type) => type.FullName ?? type.Name;
}
