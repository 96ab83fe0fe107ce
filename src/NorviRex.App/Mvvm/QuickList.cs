using System.Collections;

namespace NorviRex.App.Mvvm;

/// <summary>A read-only list over the items handed in.</summary>
public sealed class QuickList<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public QuickList(IEnumerable<T> items) => _items = items.ToArray();

    public T this[int index] => _items[index];
    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
