// Stand-in for the maker's Updates.Adapters library: new values bound to an entity's properties,
// compared with the current ones and applied.
namespace Cyvatra.Libraries.CSharp.Updates.Adapters;

public class UpdateBindings<T>
{
    internal List<(Func<T, bool> IsChanged, Action<T> Apply)> Items { get; } = new();

    public UpdateBindings<T> Bind<TValue>(Func<T, TValue> getter, Action<T, TValue> setter, TValue value)
    {
        Items.Add((entity => !EqualityComparer<TValue>.Default.Equals(getter(entity), value), entity => setter(entity, value)));
        return this;
    }
}

public static class UpdateAdapter
{
    public static bool DetectChanges<T>(T entity, UpdateBindings<T> bindings) => bindings.Items.Any(binding => binding.IsChanged(entity));

    /// <summary>
    /// Sets only the values that differ, and says whether there were any.
    /// </summary>
    public static bool Apply<T>(T entity, UpdateBindings<T> bindings)
    {
        var changed = bindings.Items.Where(binding => binding.IsChanged(entity)).ToList();
        changed.ForEach(binding => binding.Apply(entity));
        return changed.Count > 0;
    }
}
