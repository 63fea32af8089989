using System.Collections;

internal partial class Program
{
    /// <summary>A read-only list of exactly one item (a collection expression of one element).</summary>
    private sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
    {
        public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
        public int Count => 1;
        public IEnumerator<T> GetEnumerator() { yield return item; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
