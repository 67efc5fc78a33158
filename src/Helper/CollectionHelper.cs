using System.Collections.ObjectModel;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Extension forms the callers use on plain ObservableCollections and on message dictionaries.
/// </summary>
public static class CollectionHelper
{
    /// <summary>
    /// Adds the items one by one, one change notification each (RangeObservableCollection keeps its own single-Reset AddRange).
    /// </summary>
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Add(item);
    }

    /// <summary>
    /// True only when the key is present and holds a T; otherwise value is default (0, false, null).
    /// </summary>
    public static bool TryGetValue<T>(this Dictionary<string, object> dic, string key, out T value)
    {
        if (dic.TryGetValue(key, out var obj) && obj is T t)
        {
            value = t;
            return true;
        }
        value = default!;
        return false;
    }
}
