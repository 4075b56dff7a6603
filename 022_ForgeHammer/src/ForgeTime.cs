using System.Collections.ObjectModel;

namespace Forge.Hammer;

/// <summary>How Hammer shows a moment: local time to the second.</summary>
public static class ForgeTime
{
    public static string Format(DateTimeOffset value) => value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

public static class ObservableCollectionExtensions
{
    /// <summary>Replaces the whole contents, keeping the collection instance bound to the view.</summary>
    public static void ReplaceWith<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items) collection.Add(item);
    }
}
