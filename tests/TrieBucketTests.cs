/*
 * Tests the trie through a fresh root TrieBucket per test, storing Entry values that compare on
 * Key alone. KeyComparer takes the hash function as a constructor argument, so a test can spread
 * keys apart, push them into one slot, or make every key collide. Most tests call the Find helper,
 * which hashes the probe with the chosen comparer. The others call the root directly so they can
 * pass an explicit hash, a callback or callback state.
 */
using SELVARIA.Collections.Concurrent.Buckets;

namespace Buckets.Tests;

/// <summary>
/// An entry compared on its key alone, so an equal entry may carry another value.
/// </summary>
internal record struct Entry(int Key, int Value);

internal sealed class KeyComparer(Func<int, int> hash) : IEqualityComparer<Entry> {
  public static readonly KeyComparer Identity = new(key => key);

  public bool Equals(Entry x, Entry y) => x.Key == y.Key;

  public int GetHashCode(Entry entry) => hash(entry.Key);
}

public class TrieBucketTests {
  /// <summary>
  /// xUnit builds a new instance for each test, so every test starts with an empty root.
  /// </summary>
  private readonly TrieBucket<Entry> _root = new();

  private BucketFindResult Find(Entry item, BucketFindOptions flags, out Entry value, KeyComparer? comparer = null) {
    comparer ??= KeyComparer.Identity;
    return _root.Find(item, comparer.GetHashCode(item), comparer, flags, out value);
  }

  #region LeafBucket
  [Fact]
  public void AddThenLookUp() {
    Assert.Equal(BucketFindResult.NotFound, Find(new(5, 0), BucketFindOptions.None, out _));
    // With the identity hash, key 5 is expected to use slot 5, and a lookup without Create leaves
    // that slot empty.
    Assert.Null(_root._buckets[5]);

    Assert.Equal(BucketFindResult.Created, Find(new(5, 50), BucketFindOptions.Create, out var value));
    Assert.Equal(new Entry(5, 50), value);
    Assert.Equal(BucketFindResult.Found, Find(new(5, 0), BucketFindOptions.None, out value));
    Assert.Equal(new Entry(5, 50), value);
    // Create on a key that is already stored returns Found and keeps the stored entry, so the
    // value 99 in the probe is ignored.
    Assert.Equal(BucketFindResult.Found, Find(new(5, 99), BucketFindOptions.Create, out value));
    Assert.Equal(new Entry(5, 50), value);
    Assert.Equal(1, _root.GetCount());
  }

  [Fact]
  public void ReplaceAndRemove() {
    // Replace never inserts: without the Create flag, a missing key gives NotFound.
    Assert.Equal(BucketFindResult.NotFound, Find(new(7, 1), BucketFindOptions.Replace, out _));
    Find(new(7, 1), BucketFindOptions.Create, out _);

    // Replace stores the new entry and hands back the one it displaced through value.
    Assert.Equal(BucketFindResult.Replaced, Find(new(7, 2), BucketFindOptions.Replace, out var value));
    Assert.Equal(new Entry(7, 1), value);
    Find(new(7, 0), BucketFindOptions.None, out value);
    Assert.Equal(new Entry(7, 2), value);

    Assert.Equal(BucketFindResult.Removed, Find(new(7, 0), BucketFindOptions.Remove, out value));
    Assert.Equal(new Entry(7, 2), value);
    Assert.Equal(BucketFindResult.NotFound, Find(new(7, 0), BucketFindOptions.Remove, out _));
    Assert.Equal(0, _root.GetCount());
  }

  [Fact]
  public void FullLeafSplitsIntoChildTrie() {
    // The keys 0, 16, …, 512 are all multiples of 16, so these 33 entries are expected to share
    // slot 0. The slot must then turn from a leaf into a child trie.
    for (int i = 0; i < 33; i++)
      Find(new(i * 16, i), BucketFindOptions.Create, out _);

    Assert.IsType<TrieBucket<Entry>>(_root._buckets[0]);
    for (int i = 0; i < 33; i++) {
      Assert.Equal(BucketFindResult.Found, Find(new(i * 16, 0), BucketFindOptions.None, out var value));
      Assert.Equal(i, value.Value);
    }
  }

  [Fact]
  public void EqualHashesKeepGrowingAtTheDeepestLevel() {
    // Every key hashes to 0, so no split can separate them. All 40 must still be created and
    // found.
    var constant = new KeyComparer(_ => 0);
    for (int i = 0; i < 40; i++)
      Assert.Equal(BucketFindResult.Created, Find(new(i, i), BucketFindOptions.Create, out _, constant));

    Assert.Equal(40, _root.GetCount());
    for (int i = 0; i < 40; i++)
      Assert.Equal(BucketFindResult.Found, Find(new(i, 0), BucketFindOptions.None, out _, constant));
  }

  [Fact]
  public void AddAndRemoveFromSeveralThreads() {
    // Four neighbours share one hash and each thread takes every fourth key, so the threads meet on
    // the same leaves while these split.
    var sharedHashes = new KeyComparer(key => key / 4);
    OnFourThreads(t => {
      for (int i = t; i < 200000; i += 4)
        Find(new(i, i), BucketFindOptions.Create, out _, sharedHashes);
    });
    OnFourThreads(t => {
      // With a step of 8 from t = 0..3, the removed keys are exactly those with i % 8 < 4. That is
      // 100000 of the 200000, leaving the keys with i % 8 ≥ 4.
      for (int i = t; i < 200000; i += 8)
        Find(new(i, 0), BucketFindOptions.Remove, out _, sharedHashes);
    });

    Assert.Equal(100000, _root.GetCount());
    for (int i = 0; i < 200000; i++)
      Assert.Equal(i % 8 >= 4, Find(new(i, 0), BucketFindOptions.None, out _, sharedHashes) == BucketFindResult.Found);
  }

  /// <summary>
  /// Runs the body on four threads of its own, as the thread pool may run a short Parallel.For on one.
  /// </summary>
  private static void OnFourThreads(Action<int> body) {
    // Each lambda captures its own t from Select, so every thread sees a distinct index.
    var threads = Enumerable.Range(0, 4).Select(t => new Thread(() => body(t))).ToList();
    threads.ForEach(thread => thread.Start());
    threads.ForEach(thread => thread.Join());
  }

  [Fact]
  public void ClearEmptiesTheTrie() {
    for (int i = 0; i < 50; i++)
      Find(new(i * 16, i), BucketFindOptions.Create, out _);
    // Key 1 differs from every multiple of 16, so the count to clear is 50 + 1 = 51.
    Find(new(1, 1), BucketFindOptions.Create, out _);

    Assert.Equal(51, _root.Clear());
    Assert.Equal(0, _root.GetCount());
    Assert.Equal(BucketFindResult.NotFound, Find(new(16, 0), BucketFindOptions.None, out _));

    Find(new(1, 1), BucketFindOptions.Create, out _);
    _root.ClearAndTrim();
    Assert.Equal(0, _root.GetCount());
    Assert.Empty(_root);
  }
  #endregion

  #region Bucket
  [Fact]
  public void CountAndEnumerateEveryItem() {
    Assert.Equal(0, _root.GetCount());
    Assert.Empty(_root);

    for (int i = 0; i < 100; i++)
      Find(new(i * 7, i), BucketFindOptions.Create, out _);

    Assert.Equal(100, _root.GetCount());
    // The order is sorted by Value before comparing, since the test relies on no enumeration
    // order.
    Assert.Equal(Enumerable.Range(0, 100).Select(i => new Entry(i * 7, i)), _root.OrderBy(entry => entry.Value));
  }
  #endregion

  #region Find actions
  [Fact]
  public void SimpleActionWritesThroughItsRef() {
    var seen = new List<BucketFindResult>();
    BucketFindAction<Entry> action = (BucketFindResult result, ref Entry entry) => {
      seen.Add(result);
      entry.Value++;
    };

    // The action gets a reference to the stored entry. Created turns 10 into 11, and the second
    // call (Found) turns 11 into 12.
    _root.Find(new(3, 10), 3, KeyComparer.Identity, BucketFindOptions.Create, action, out var value);
    Assert.Equal(11, value.Value);
    _root.Find(new(3, 0), 3, KeyComparer.Identity, BucketFindOptions.Create, action, out value);
    Assert.Equal(12, value.Value);

    Assert.Equal([BucketFindResult.Created, BucketFindResult.Found], seen);
    Find(new(3, 0), BucketFindOptions.None, out value);
    Assert.Equal(12, value.Value);
  }

  [Fact]
  public void StatefulActionCarriesItsStateByRef() {
    int state = 5;
    // State goes in by reference: the entry takes Value 5, and calls++ leaves state at 6.
    _root.Find(new(3, 0), 3, KeyComparer.Identity, BucketFindOptions.Create,
        (BucketFindResult result, ref int calls, ref Entry entry) => entry.Value = calls++,
        ref state, out var value);

    Assert.Equal(6, state);
    Assert.Equal(5, value.Value);
  }

  [Fact]
  public void SplitCallsTheActionForEachMovedItem() {
    for (int i = 0; i < 32; i++)
      Find(new(i * 16, i), BucketFindOptions.Create, out _);

    var created = new List<int>();
    _root.Find(new(32 * 16, 32), 0, KeyComparer.Identity, BucketFindOptions.Create,
        (BucketFindResult result, ref Entry entry) => {
          if (result == BucketFindResult.Created)
            created.Add(entry.Key);
        },
        out _);

    // The 33rd item fills the slot past its split point. The test expects Created for every moved
    // entry as well as the new one, so all 33 keys are reported.
    Assert.Equal(Enumerable.Range(0, 33).Select(i => i * 16), created.Order());
  }
  #endregion
}
