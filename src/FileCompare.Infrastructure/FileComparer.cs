/*
 * Compares two text files line by line by position, building one CompareResult per index with both
 * trimmed texts, a Same or Diff type and word-level results from WordDiffHelper. A missing file
 * reads as empty, and the shorter file is padded with empty lines, so the list length equals the
 * longer file's line count.
 */
using FileCompare.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace FileCompare.Infrastructure
{
    public class FileComparer
    {
        public List<CompareResult> Compare(string file1, string file2)
        {
            var compareResults = new List<CompareResult>();

            string[] lines1 = File.Exists(file1) ? File.ReadAllLines(file1) : Array.Empty<string>();
            string[] lines2 = File.Exists(file2) ? File.ReadAllLines(file2) : Array.Empty<string>();
            int maxLines = Math.Max(lines1.Length, lines2.Length);

            for (int i = 0; i < maxLines; i++)
            {
                string line1 = i < lines1.Length ? lines1[i] : string.Empty;
                string line2 = i < lines2.Length ? lines2[i] : string.Empty;

                // 右端の空白を削除（行末の空白は無視）
                line1 = line1.TrimEnd();
                line2 = line2.TrimEnd();

                // Ordinal comparison is case-sensitive and culture-insensitive, so "A" against "a"
                // counts as Diff.
                bool isIdentical = string.IsNullOrEmpty(line1) && string.IsNullOrEmpty(line2) || string.Equals(line1, line2, StringComparison.Ordinal);

                var cr = new CompareResult
                {
                    LineNumber1 = i + 1,
                    LineNumber2 = i + 1,
                    Text1 = line1,
                    Text2 = line2,
                    DiffType = isIdentical ? DiffType.Same : DiffType.Diff
                };
                if (isIdentical)
                {
                    // Identical lines pass their own text as both arguments.
                    cr.Words1 = WordDiffHelper.CompareWords(line1, line1);
                    cr.Words2 = WordDiffHelper.CompareWords(line2, line2);
                }
                else
                {
                    // 差分行の場合は右端の空白を削除して比較
                    cr.Words1 = WordDiffHelper.CompareWords(line1, line2);
                    cr.Words2 = WordDiffHelper.CompareWords(line2, line1);
                }
                compareResults.Add(cr);
            }
            return compareResults;
        }
    }
}
