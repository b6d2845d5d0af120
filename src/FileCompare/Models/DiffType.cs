/*
 * Classifies a compared line as the same, changed, or present on one side only.
 */
namespace FileCompare.Models
{
    public enum DiffType
    {
        Same,
        Diff,
        OnlyInFile1,
        OnlyInFile2
    }
}
