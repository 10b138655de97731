using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

internal partial class MemoryMarksRepository : IMarksRepository
{
}
