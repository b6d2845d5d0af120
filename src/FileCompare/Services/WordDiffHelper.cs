/*
 * Marks each space-separated word of one line as Same when the other line contains it anywhere,
 * ignoring case, order and how often it repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FileCompare.Models;

namespace FileCompare.Services
{
    public static class WordDiffHelper
    {
        public static List<(string word, WordMatchType match)> CompareWords(string? text1, string? text2)
        {
            var result = new List<(string, WordMatchType)>();

            string[] words1 = (text1 ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var set2 = new HashSet<string>((text2 ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.ToLowerInvariant()));

            foreach (var w in words1)
            {
                // Example: "a b c" against "B d" gives a Diff, b Same, c Diff; a word repeated
                // twice is Same both times if it appears once on the other line.
                bool exists = set2.Contains(w.ToLowerInvariant());
                result.Add((w, exists ? WordMatchType.Same : WordMatchType.Diff));
            }

            return result;
        }
    }

}
