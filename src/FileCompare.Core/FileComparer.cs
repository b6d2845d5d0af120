/*
 * Declares FileComparer, which has no members here.
 */
namespace FileCompare.Core
{
    public class FileComparer
    {
    }
}
