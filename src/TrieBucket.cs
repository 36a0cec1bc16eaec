/*
 * A 16-way trie node that picks a slot from four bits of the hash at its level, where each slot
 * holds nothing, a lock-guarded leaf list, or a deeper trie. Find reads the slot, creates a leaf
 * on demand with a compare-exchange, and does the leaf lookup under that leaf's lock. A create
 * that meets a full leaf of 32 items below level 8 copies the items into a new trie one level
 * deeper and publishes it into the slot before releasing the lock. Modifying calls re-read the
 * slot under the lock so they follow such a replacement.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace SELVARIA.Collections.Concurrent.Buckets;

/// <summary>
/// å¤´éƒ¨ bucketï¼›é»˜è®¤ä¸ºç©º
/// æ˜¯ä¸€ä¸ª Trie 16 å‰æ ‘ï¼Œåº•ä¸‹å¦‚æœæ‰¿è½½çš„æ•°æ®å¤ªå¤šåˆ™å˜æˆä¸€ä¸ªçº¿æ€§æŸ¥æ‰¾/åŠçº¿æ€§æŸ¥æ‰¾åˆ—è¡¨
/// Trie èŠ‚ç‚¹å’Œçº¿æ€§æŸ¥æ‰¾/åŠçº¿æ€§æŸ¥æ‰¾åˆ—è¡¨è€¦åˆï¼Œå½¼æ­¤å¼•ç”¨ã€‚
/// </summary>
/// <typeparam name="T"></typeparam>
internal sealed class TrieBucket<T> : IBucket<T> {
  /// <summary>
  /// æ¯ä¸ªèŠ‚éƒ½ä¼šå›ºå®šæ€»å…±åˆ†é…0.5kbå·¦å³çš„å†…å­˜ä»¥å­˜æ”¾<see cref="Buckets"/>
  /// </summary>
  private readonly int _level;

  /// <summary>
  /// Slots start null and change only by a compare-exchange from null, a volatile write under the
  /// old leaf's lock, or ClearAndTrim.
  /// </summary>
  internal Buckets _buckets;

  /// <summary>
  /// å¤´éƒ¨ bucketï¼ˆ<see cref="TrieBucket{T}"/>ï¼‰ï¼›å°†ç”±"æ ¹"è´Ÿè´£æ„é€ 
  /// </summary>
  public TrieBucket() : this(0) { }

  /// <summary>
  /// å°†åˆ†é…å†…å­˜çš„ä»»åŠ¡ç•™ç»™çˆ¶èŠ‚ç‚¹ç»Ÿä¸€åˆ†é…
  /// </summary>
  public TrieBucket(int level) { _level = level; }

  #region Find
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public BucketFindResult Find<TState>(
      in T item,
      int hash,
      IEqualityComparer<T> comparer,
      BucketFindOptions flags,
      BucketFindAction<TState, T>? action,
      ref TState state,
      out T value) {
    // Level 0 takes hash bits 0 to 3 and level 1 takes bits 4 to 7, so hash 0x2A at level 1 gives
    // index 2.
    int index = GetHashIndex(hash);
    ref IBucket<T> bucketRef = ref _buckets[index];
    // The plain load is the fast path; the volatile re-read below runs only when it sees null, so
    // a leaf published by another thread is found before returning NotFound or creating a second
    // one.
    IBucket<T>? bucket = bucketRef; //LOAD
    if (bucket == null) {
      bucket = Volatile.Read(in bucketRef); //LOAD
    }

    if (bucket == null) {
      if ((flags & BucketFindOptions.Create) == 0) {
        value = default;
        return BucketFindResult.NotFound;
      }

      bucket = CreateLeafBucket(ref bucketRef);
    }

    if (bucket is LeafBucket<T> leafBucket) {
      Monitor.Enter(leafBucket);
      if ((flags & BucketFindOptions.ModifyingFlags) != 0) {
        // A split may have swapped the slot while this thread waited for the lock; leaves are only
        // ever replaced by tries, so a changed slot is cast to a trie and retried there.
        bucket = Volatile.Read(in bucketRef);
        if (leafBucket != bucket) {
          Monitor.Exit(leafBucket);
          return Unsafe.As<TrieBucket<T>>(bucket).Find(item, hash, comparer, flags, action, ref state, out value);
        }

        if ((flags & BucketFindOptions.Create) != 0) {
          // At level 8 the leaf is never split and keeps growing past 32 items.
          if (_level != 8 && leafBucket.GetCountFast() == 32) {
            bucket = SplitIntoTrie(leafBucket, _level + 1, comparer, action, ref state);
            // Written before the lock is released, so any thread that then locks the old leaf
            // reads the new trie.
            Volatile.Write(ref bucketRef, bucket);
            Monitor.Exit(leafBucket);
            return Unsafe.As<TrieBucket<T>>(bucket).Find(item, hash, comparer, flags, action, ref state, out value);
          }
        }
      }

      var result = leafBucket.Find(item, hash, comparer, flags, action, ref state, out value);
      Monitor.Exit(leafBucket);
      return result;
    }

    return Unsafe.As<TrieBucket<T>>(bucket).Find(item, hash, comparer, flags, action, ref state, out value);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public BucketFindResult Find(
      in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, BucketFindAction<T>? action, out T value) {
    // The plain action travels as the state of the generic overload and InvokeFindAction forwards
    // it; a null action stays null.
    return Find<BucketFindAction<T>?>(item, hash, comparer, flags,
        action is null ? null : InvokeFindAction,
        ref action,
        out value);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public BucketFindResult Find(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, out T value) {
    return Find(item, hash, comparer, flags, null, out value);
  }
  #endregion

  public IEnumerator<T> GetEnumerator() {
    return Bucket.GetBucketEnumerator(this);
  }

  /// <summary>
  /// Returns the sum of what each child's Clear reports; slots keep their buckets, which are
  /// emptied rather than removed.
  /// </summary>
  public long Clear() {
    long count = 0;
    for (int i = 0; i < 16; i++) {
      ref IBucket<T> bucketRef = ref _buckets[i];
      while (true) {
        IBucket<T>? bucket = bucketRef; //LOAD
        if (bucket == null)
          break;

        // Child tries clear themselves recursively without locking here.
        if (bucket is not LeafBucket<T>) {
          count += bucket.Clear();
          break;
        }

        lock (bucket) {
          IBucket<T>? readBucket = Volatile.Read(in bucketRef); //LOAD
          if (bucket != readBucket) {
            // The leaf was replaced by a split, so the loop repeats with the new slot content.
            continue;
          }

          count += bucket.Clear();
        }

        break;
      }
    }

    return count;
  }

  public void ClearAndTrim() {
    // Nulls all 16 slots without locking, dropping every child bucket.
    MemoryMarshal.CreateSpan(ref _buckets._element0, 16).Clear(); //memset as default;
  }

  #region IEnumerable

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  #endregion

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public long GetCount() { return Bucket.GetItemCount(this); }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private int GetHashIndex(int hash) => GetHashIndex(hash, _level);

  /// <summary>
  /// è·å–å“ˆå¸Œå€¼çš„ç´¢å¼•å€¼ï¼ˆä»¥4ä½ï¼ˆä»¥16ä¸ºæœ€å¤§ç´¢å¼•æ•°ï¼‰é€’è¿›ï¼‰
  /// </summary>
  /// <param name="hash">å“ˆå¸Œå€¼</param>
  /// <param name="level">å±‚çº§</param>
  /// <returns>ç´¢å¼•å€¼</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static int GetHashIndex(int hash, int level) => (hash >>> (4 * level)) & 15;

  #region Methods
  BucketFindResult IBucket<T>.Find(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, out T value) {
    return Find(item, hash, comparer, flags, out value);
  }

  BucketFindResult IBucket<T>.Find(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, BucketFindAction<T>? action, out T value) {
    return Find(item, hash, comparer, flags, action, out value);
  }

  BucketFindResult IBucket<T>.Find<TState>(in T item, int hash, IEqualityComparer<T> comparer, BucketFindOptions flags, BucketFindAction<TState, T>? action, ref TState state, out T value) {
    return Find(item, hash, comparer, flags, action, ref state, out value);
  }

  internal static IBucket<T> CreateLeafBucket(ref IBucket<T> bucketRef) {
    LeafBucket<T> leafBucket = new LeafBucket<T>();
    // If another thread won the race, its leaf is returned and the new one is discarded.
    return Interlocked.CompareExchange(ref bucketRef, leafBucket, null) ?? leafBucket;
  }

  /// <summary>
  /// The new trie is not yet reachable by other threads; each item is re-inserted with Create and a
  /// hash recomputed by the comparer, so items sharing the next four bits land in one child, which
  /// may split again.
  /// </summary>
  internal static IBucket<T> SplitIntoTrie<TState>(
      LeafBucket<T> leafBucket, int level, IEqualityComparer<T> comparer,
      BucketFindAction<TState, T>? action, ref TState state) {
    TrieBucket<T> bucket = new TrieBucket<T>(level);
    var enumerator = leafBucket.GetEnumerator();
    while (enumerator.MoveNext()) {
      ref readonly T entry = ref enumerator.Current;
      bucket.Find(entry, comparer.GetHashCode(entry), comparer, BucketFindOptions.Create, action, ref state, out _);
    }

    return bucket;
  }

  internal static void InvokeFindAction(BucketFindResult result, ref BucketFindAction<T>? state, ref T entry) {
    state?.Invoke(result, ref entry);
  }

  /// <summary>
  /// The 16 slots are stored inline in the trie object, with no separate array.
  /// </summary>
  [InlineArray(16)]
  internal struct Buckets {
    public IBucket<T> _element0;
  }
  #endregion
}
