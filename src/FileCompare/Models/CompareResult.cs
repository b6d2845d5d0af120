/*
 * One row of the line-by-line comparison: the text and line number on each side, the line's
 * verdict, and per-word results for lines that differ.
 */
using System.Collections.Generic; // ★ List<> を使うために必須

namespace FileCompare.Models
{
    public class CompareResult
    {
        public int LineNumber1 { get; set; }
        public int LineNumber2 { get; set; }

        public string? Text1 { get; set; }
        public string? Text2 { get; set; }

        public DiffType DiffType { get; set; }

        // 単語比較結果
        public List<(string word, WordMatchType match)>? Words1 { get; set; }
        public List<(string word, WordMatchType match)>? Words2 { get; set; }
    }
}
