/*
 * Flags each space-separated word of the first text as Same when it occurs anywhere in the second
 * text, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FileCompare.Core
{
    public static class WordDiffHelper
    {
        public static List<(string Word, WordMatchType MatchType)> CompareWords(string text1, string text2)
        {
            var diffs = new List<(string, WordMatchType)>();
            // Null counts as empty, and repeated spaces yield no empty words.
            var words1 = (text1 ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var words2 = (text2 ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Position and count are ignored, so for "a b a" against "A c" both "a" words are Same
            // and "b" is Diff.
            var set2 = new HashSet<string>(words2.Select(w => w.ToLowerInvariant()));
            foreach (var w in words1)
            {
                bool isMatch = set2.Contains(w.ToLowerInvariant());
                diffs.Add((w, isMatch ? WordMatchType.Same : WordMatchType.Diff));
            }
            return diffs;
        }
    }
}
