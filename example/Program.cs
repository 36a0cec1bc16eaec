using SELVARIA.Collections.Concurrent.Buckets;

// Plays the collection that owns the root trie: counts the words given on the command line.
if (args.Length == 0) {
  Console.WriteLine("usage: dotnet run --project example -- WORD [WORD ...]");
  return 1;
}

var root = new TrieBucket<WordCount>();
var comparer = new WordComparer();
foreach (string word in args) {
  var entry = new WordCount(word, 1);
  root.Find(entry, comparer.GetHashCode(entry), comparer, BucketFindOptions.Create,
      (BucketFindResult result, ref WordCount stored) => {
        if (result == BucketFindResult.Found)
          stored.Count++;
      },
      out _);
}

foreach (WordCount wordCount in root)
  Console.WriteLine($"{wordCount.Word}: {wordCount.Count}");
Console.WriteLine($"distinct words: {root.GetCount()}");

var first = new WordCount(args[0], 0);
var removed = root.Find(first, comparer.GetHashCode(first), comparer, BucketFindOptions.Remove, out _);
Console.WriteLine($"remove {args[0]}: {removed}, distinct words now: {root.GetCount()}");
Console.WriteLine($"cleared: {root.Clear()}");
return 0;

/// <summary>
/// A word and how often it was seen.
/// </summary>
internal record struct WordCount(string Word, int Count);

/// <summary>
/// Compares entries on the word alone, so an entry's count can change in place.
/// </summary>
internal sealed class WordComparer : IEqualityComparer<WordCount> {
  public bool Equals(WordCount x, WordCount y) => x.Word == y.Word;

  public int GetHashCode(WordCount entry) => entry.Word.GetHashCode();
}
