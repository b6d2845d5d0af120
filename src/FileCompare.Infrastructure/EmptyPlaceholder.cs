/*
 * Declares an empty public class with no members or behavior.
 */
namespace FileCompare.Infrastructure
{
    public class EmptyPlaceholder
    {
    }
}
