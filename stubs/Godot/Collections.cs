// Plain stand-in of the Godot API for building and running the client without the engine:
// Godot.Collections.Array<T> as a plain list.
#nullable disable
using System.Collections;

namespace Godot.Collections;

/// <summary>A typed Godot array; here a plain list.</summary>
public sealed class Array<T> : IList<T>
{
    private readonly List<T> _items = new();

    public Array() { }

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
