using System.Collections;

namespace SELVARIA.Collections.Concurrent.Buckets;

/// <summary>
/// The items of one trie slot in a plain array, searched linearly. Takes no lock itself:
/// <see cref="TrieBucket{T}"/> holds this leaf's monitor around Find and Clear.
/// </summary>
internal sealed class LeafBucket<T> : IBucket<T> {
  private T[] _items = [];

  private int _count;

  #region Find
  public BucketFindResult Find<TState>(
      in T item,
      int hash,
      IEqualityComparer<T> comparer,
      BucketFindOptions flags,
      BucketFindAction<TState, T>? action,
      ref TState state,
      out T value) {
    int index = 0;
    while (index < _count && !comparer.Equals(_items[index], item))
      index++;

    BucketFindResult result;
    if (index == _count) {
      if ((flags & BucketFindOptions.Create) == 0) {
        value = default!;
        return BucketFindResult.NotFound;
      }

      if (_count == _items.Length)
        Array.Resize(ref _items, Math.Max(4, _count * 2));
      _items[_count++] = item;
      result = BucketFindResult.Created;
    } else if ((flags & BucketFindOptions.Replace) != 0) {
      T old = _items[index];
      _items[index] = item;
      action?.Invoke(BucketFindResult.Replaced, ref state, ref _items[index]);
      value = old;
      return BucketFindResult.Replaced;
    } else if ((flags & BucketFindOptions.Remove) != 0) {
      T removed = _items[index];
      // The last item fills the gap; the order of a leaf is of no account.
      _items[index] = _items[--_count];
      _items[_count] = default!;
      action?.Invoke(BucketFindResult.Removed, ref state, ref removed);
      value = removed;
      return BucketFindResult.Removed;
    } else {
      result = BucketFindResult.Found;
    }

    action?.Invoke(result, ref state, ref _items[index]);
    value = _items[index];
    return result;
  }

  public BucketFindResult Find(
      in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, BucketFindAction<T>? action, out T value) {
    return Find<BucketFindAction<T>?>(item, hash, comparer, flags,
        action is null ? null : TrieBucket<T>.InvokeFindAction,
        ref action,
        out value);
  }

  public BucketFindResult Find(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, out T value) {
    return Find(item, hash, comparer, flags, null, out value);
  }
  #endregion

  /// <summary>
  /// The count as an <see cref="int"/>, read under the caller's lock to decide a split.
  /// </summary>
  public int GetCountFast() => _count;

  public long GetCount() => _count;

  /// <summary>
  /// Returns the number of items removed.
  /// </summary>
  public long Clear() {
    int count = _count;
    Array.Clear(_items, 0, count);
    _count = 0;
    return count;
  }

  public void ClearAndTrim() {
    _items = [];
    _count = 0;
  }

  #region IEnumerable
  public Enumerator GetEnumerator() => new Enumerator(this);

  IEnumerator<T> IEnumerable<T>.GetEnumerator() { return Bucket.GetBucketEnumerator(this); }

  IEnumerator IEnumerable.GetEnumerator() { return Bucket.GetBucketEnumerator(this); }

  /// <summary>
  /// Walks the stored items by reference; valid only while the leaf is not changed.
  /// </summary>
  internal struct Enumerator {
    private readonly LeafBucket<T> _bucket;

    private int _index;

    public Enumerator(LeafBucket<T> bucket) {
      _bucket = bucket;
      _index = -1;
    }

    public bool MoveNext() => ++_index < _bucket._count;

    public readonly ref readonly T Current => ref _bucket._items[_index];
  }
  #endregion
}
