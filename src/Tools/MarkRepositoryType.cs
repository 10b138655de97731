/*
 * Chooses between in-memory and Redis storage for marks; the values start at 1, so a default of
 * zero matches neither member.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus.Tools;

public enum MarkRepositoryType
{
    Memory = 1,
    Redis = 2
}
