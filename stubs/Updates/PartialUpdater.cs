// Stand-in for the maker's Updates.Partial libraries: named partial updates, mapped onto an
// entity's properties by bindings, compared with the current values and applied.
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;

namespace Cyvatra.Libraries.CSharp.Updates.Partial.Bindings
{
    public class PropertyBindings<T>
    {
        internal Dictionary<string, (Func<T, object?> Get, Action<T, object?> Set)> Items { get; } = new();

        public PropertyBindings<T> Bind<TValue>(string name, Func<T, TValue> getter, Action<T, TValue> setter)
        {
            Items[name] = (entity => getter(entity), (entity, value) => setter(entity, (TValue)value!));
            return this;
        }
    }
}

namespace Cyvatra.Libraries.CSharp.Updates.Partial
{
    public record PartialUpdateContainer(string Name, object? Value);

    public static class PartialUpdater
    {
        public static bool DetectChanges<T>(T entity, IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings) => Changed(entity, updates, bindings).Any();

        /// <summary>
        /// The patch sets only the values that differ, and its result says whether there were any.
        /// </summary>
        public static Func<T, UpdateResult<T>> UpdateFunc<T>(IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings) => entity =>
        {
            var changed = Changed(entity, updates, bindings).ToList();
            changed.ForEach(update => bindings.Items[update.Name].Set(entity, update.Value));
            return new UpdateResult<T>(entity, changed.Count > 0);
        };

        private static IEnumerable<PartialUpdateContainer> Changed<T>(T entity, IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings) =>
            updates.Where(update => !Equals(bindings.Items[update.Name].Get(entity), update.Value));
    }
}
