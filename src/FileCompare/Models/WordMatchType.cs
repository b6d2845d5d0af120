/*
 * Marks whether a word also occurs on the other line.
 */
namespace FileCompare.Models
{
    // 単語一致 / 不一致を表す
    public enum WordMatchType
    {
        Same,
        Diff
    }
}
