/*
 * Replaces an observable collection's contents in place by clearing it and adding each value, so
 * bound views stay attached.
 */
using System.Collections.ObjectModel;

namespace Forge.Desktop;

internal static class ObservableCollectionExtensions
{
    public static void ReplaceWith<T>(
        this ObservableCollection<T> collection,
        IEnumerable<T> values)
    {
        collection.Clear();
        foreach (var value in values)
            collection.Add(value);
    }
}
