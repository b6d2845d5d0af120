/*
 * Holds one aligned line pair from a comparison: both line numbers and texts, a DiffType for
 * matching, differing or one-sided lines, and per-word match flags for each side.
 */
using System.Collections.Generic;

namespace FileCompare.Core
{
    public enum DiffType
    {
        Same,
        Diff,
        OnlyInFile1,
        OnlyInFile2
    }

    public enum WordMatchType
    {
        Same,
        Diff
    }

    public class CompareResult
    {
        public int LineNumber1 { get; set; }
        public int LineNumber2 { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public DiffType DiffType { get; set; }
        /// <summary>
        /// Each entry pairs a word with its flag; starts empty so callers can append directly.
        /// </summary>
        public List<(string Word, WordMatchType MatchType)> Words1 { get; set; } = new List<(string, WordMatchType)>();
        public List<(string Word, WordMatchType MatchType)> Words2 { get; set; } = new List<(string, WordMatchType)>();
    }
}
