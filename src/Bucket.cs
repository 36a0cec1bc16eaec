using System.Runtime.CompilerServices;

namespace SELVARIA.Collections.Concurrent.Buckets;

#region Enums
/// <summary>
/// ä¸ <see cref="HashTree{T}.Find"/>ã€<see cref="HashTrie{T}.Find"/> çš„ <see cref="FindAction"/> äº’åŠ¨çš„ç»“æœ
/// æŒ‡ç¤ºäº†æ‰§è¡Œç»“æœ
/// </summary>
internal enum BucketFindResult {
  /// <summary>
  /// æœªæ‰¾åˆ°å¯¹åº”ç¼–ç æˆ–é¡¹
  /// </summary>
  NotFound = 0,

  /// <summary>
  /// å·²æ‰¾åˆ°
  /// </summary>
  Found,

  /// <summary>
  /// åˆ›å»ºæˆåŠŸ
  /// </summary>
  Created,

  /// <summary>
  /// æ›¿æ¢æˆåŠŸ
  /// </summary>
  Replaced,

  /// <summary>
  /// ç§»é™¤æˆåŠŸ
  /// </summary>
  Removed,
}

[Flags]
internal enum BucketFindOptions : int {
  /// <summary>
  /// Looks up only; an empty slot yields NotFound without allocating a leaf.
  /// </summary>
  None = 0,
  /// <summary>
  /// å¦‚æœä¸å­˜åœ¨åˆ™åˆ›å»º; å½“ä¸ä¸é¡¹è¿›è¡Œæ¯”è¾ƒæ—¶ï¼Œæ‰å¯ç”Ÿæ•ˆ
  /// </summary>
  Create = 0b1,

  /// <summary>
  /// Replaces the stored item that compares equal; the old item comes back as the value.
  /// </summary>
  Replace = 0b10,

  /// <summary>
  /// å¦‚æœå€¼è¯­ä¹‰åŒ–ç›¸ç­‰åˆ™ç§»é™¤ï¼Œå¹¶å°†å…¶å€¼è§†ä¸ºæ­¤é¡¹çš„æ—§å€¼ï¼›å½“ä¸ä¸é¡¹è¿›è¡Œæ¯”è¾ƒæ—¶ï¼Œæ‰å¯ç”Ÿæ•ˆ
  /// </summary>
  Remove = 0b100,

  /// <summary>
  /// Tests whether a call may change the bucket and so must take the re-check path.
  /// </summary>
  ModifyingFlags = Create | Replace | Remove,
}
#endregion

/// <summary>
/// ä»£è¡¨ä¸€ä¸ªå¸¦æœ‰è‡ªåŠ¨æ‰©å……åŠŸèƒ½çš„æ± 
/// </summary>
internal interface IBucket<T> : IEnumerable<T> {
  /// <summary>
  /// The three overloads differ only in the callback; passing no action behaves like a plain
  /// lookup.
  /// </summary>
  BucketFindResult Find(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, out T value);
  BucketFindResult Find(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, BucketFindAction<T>? action, out T value);
  BucketFindResult Find<TState>(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, BucketFindAction<TState, T>? action, ref TState state, out T value);
  long GetCount();
  long Clear();
  void ClearAndTrim();
}

/// <summary>
/// Counts and enumerates the items held under a <see cref="TrieBucket{T}"/>.
/// </summary>
internal static class Bucket {
  /// <summary>
  /// Sums the counts of the trie's non-null slots; a child trie comes back here.
  /// </summary>
  public static long GetItemCount<T>(TrieBucket<T> trie) {
    long count = 0;
    for (int i = 0; i < 16; i++)
      count += Volatile.Read(in trie._buckets[i])?.GetCount() ?? 0;
    return count;
  }

  /// <summary>
  /// Yields every item of every leaf under the bucket, slots 0 to 15, depth first. A leaf's items
  /// are copied under its lock, so a writer on another thread can't change them mid-way.
  /// </summary>
  public static IEnumerator<T> GetBucketEnumerator<T>(IBucket<T> bucket) {
    if (bucket is LeafBucket<T> leafBucket) {
      List<T> items;
      lock (leafBucket) {
        items = new List<T>(leafBucket.GetCountFast());
        foreach (T item in leafBucket)
          items.Add(item);
      }

      foreach (T item in items)
        yield return item;
      yield break;
    }

    TrieBucket<T> trie = (TrieBucket<T>)bucket;
    for (int i = 0; i < 16; i++) {
      IBucket<T>? child = Volatile.Read(in trie._buckets[i]);
      if (child == null)
        continue;

      using IEnumerator<T> enumerator = GetBucketEnumerator(child);
      while (enumerator.MoveNext())
        yield return enumerator.Current;
    }
  }
}

internal delegate void BucketFindAction<T>(
    BucketFindResult result,
    ref T entry);

/// <summary>
/// State is passed by ref so a caller can carry data in and out without capturing a closure.
/// </summary>
internal delegate void BucketFindAction<TState, T>(
    BucketFindResult result,
    ref TState state,
    ref T entry);
