/*
 * Compares two text files line by line by position, without aligning inserted or deleted lines. A
 * missing file counts as empty. Each pair of lines is trimmed of trailing whitespace before an
 * ordinal comparison. Differing lines also get a word-level result in both directions from
 * WordDiffHelper. Cancellation returns null instead of a list, so callers must check for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FileCompare.Models;

namespace FileCompare.Services
{
    public class FileComparer
    {
        public List<CompareResult> Compare(string file1, string file2, CancellationToken cancellationToken)
        {
            var result = new List<CompareResult>();
            if (cancellationToken.IsCancellationRequested) return null!;

            var lines1 = File.Exists(file1) ? File.ReadAllLines(file1) : Array.Empty<string>();

            if (cancellationToken.IsCancellationRequested) return null!;

            var lines2 = File.Exists(file2) ? File.ReadAllLines(file2) : Array.Empty<string>();

            // The shorter file is padded with empty lines: with 3 and 5 lines, rows 4 and 5 pair
            // an empty string with the longer file's text and are Diff unless that text is blank.
            int maxLines = Math.Max(lines1.Length, lines2.Length);

            for (int i = 0; i < maxLines; i++)
            {
                if (cancellationToken.IsCancellationRequested) return null!;

                string l1 = i < lines1.Length ? lines1[i] : string.Empty;
                string l2 = i < lines2.Length ? lines2[i] : string.Empty;

                // ★ trailing whitespace があると、同じ行でも意味が違うと判定されてしまうのでここで統一する
                l1 = l1.TrimEnd();
                l2 = l2.TrimEnd();

                bool isSame =
                    (string.IsNullOrEmpty(l1) && string.IsNullOrEmpty(l2)) ||
                    string.Equals(l1, l2, StringComparison.Ordinal);

                // Both line numbers are the row index plus one, since rows pair lines by position.
                var item = new CompareResult
                {
                    LineNumber1 = i + 1,
                    LineNumber2 = i + 1,
                    Text1 = l1,
                    Text2 = l2,
                    DiffType = isSame ? DiffType.Same : DiffType.Diff
                };

                if (!isSame)
                {
                    // ★ 差分が出た行だけ計算
                    item.Words1 = WordDiffHelper.CompareWords(l1, l2);
                    // Each side gets its own list, so every word of either line is marked against
                    // the other line.
                    item.Words2 = WordDiffHelper.CompareWords(l2, l1);
                }

                result.Add(item);
            }

            return result;
        }
    }
}
