/*
 * Checks two file comparers against temporary files: lines pair up by position, trailing white
 * space is ignored, word matching ignores case, a missing file reads as empty and a cancelled
 * token yields null. Write records every file it creates so that Dispose deletes them after each
 * test.
 */
using FileCompare.Models;
using Core = FileCompare.Core;
using Infrastructure = FileCompare.Infrastructure;
using Services = FileCompare.Services;
using Xunit;

namespace FileCompare.Tests;

public sealed class FileComparerTests : IDisposable
{
    private readonly List<string> _files = new();

    private string Write(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        // Recording the path lets Dispose delete the file even when an assertion fails.
        _files.Add(path);
        return path;
    }

    public void Dispose() => _files.ForEach(File.Delete);

    [Fact]
    public void Compare_MarksRowsSameOrDiffWithWordDiffOnDiffRowsOnly()
    {
        // The second line matches once its trailing spaces and tab are dropped, 'Hello' matches
        // 'hello' regardless of case, and 'extra line' has no partner in the three-line file2.
        var file1 = Write("alpha beta", "keep this  \t", "Hello World", "extra line");
        var file2 = Write("alpha beta", "keep this", "hello there");

        var rows = new Services.FileComparer().Compare(file1, file2, CancellationToken.None);

        Assert.Equal(4, rows.Count);
        Assert.Equal(new[] { 1, 2, 3, 4 }, rows.Select(r => r.LineNumber1));

        Assert.Equal(DiffType.Same, rows[0].DiffType);
        // In this comparer, Same rows carry no word lists.
        Assert.Null(rows[0].Words1);
        Assert.Null(rows[0].Words2);

        // trailing white space is no difference
        Assert.Equal(DiffType.Same, rows[1].DiffType);
        Assert.Equal("keep this", rows[1].Text1);

        Assert.Equal(DiffType.Diff, rows[2].DiffType);
        Assert.Equal(new[] { ("Hello", WordMatchType.Same), ("World", WordMatchType.Diff) }, rows[2].Words1!);
        Assert.Equal(new[] { ("hello", WordMatchType.Same), ("there", WordMatchType.Diff) }, rows[2].Words2!);

        // the longer file's extra line stands against an empty line
        Assert.Equal(DiffType.Diff, rows[3].DiffType);
        Assert.Equal(string.Empty, rows[3].Text2);
        Assert.Equal(new[] { ("extra", WordMatchType.Diff), ("line", WordMatchType.Diff) }, rows[3].Words1!);
        // An empty partner line has no words, so its list is empty, not null.
        Assert.Empty(rows[3].Words2!);
    }

    [Fact]
    public void Compare_ReadsMissingFileAsEmpty()
    {
        var file1 = Write("one", "   ");

        var rows = new Services.FileComparer().Compare(file1, file1 + ".missing", CancellationToken.None);

        // 'one' against nothing differs, while the all-space line trims to empty and so matches.
        Assert.Equal(new[] { DiffType.Diff, DiffType.Same }, rows.Select(r => r.DiffType));
        Assert.Equal(string.Empty, rows[0].Text2);
    }

    [Fact]
    public void Compare_GivesNullWhenCancelled()
    {
        var file = Write("one");

        // The token is already cancelled, so Compare returns null rather than rows.
        Assert.Null(new Services.FileComparer().Compare(file, file, new CancellationToken(canceled: true)));
    }

    [Fact]
    public void InfrastructureCompare_MarksRowsSameOrDiffWithWordListsOnEveryRow()
    {
        var file1 = Write("same line ", "One two");
        var file2 = Write("same line", "one three", "more");

        // This comparer takes no token and fills word lists on Same rows as well.
        var rows = new Infrastructure.FileComparer().Compare(file1, file2);

        Assert.Equal(new[] { Core.DiffType.Same, Core.DiffType.Diff, Core.DiffType.Diff }, rows.Select(r => r.DiffType));
        Assert.Equal(new[] { ("same", Core.WordMatchType.Same), ("line", Core.WordMatchType.Same) }, rows[0].Words1);
        Assert.Equal(new[] { ("same", Core.WordMatchType.Same), ("line", Core.WordMatchType.Same) }, rows[0].Words2);
        Assert.Equal(new[] { ("One", Core.WordMatchType.Same), ("two", Core.WordMatchType.Diff) }, rows[1].Words1);
        Assert.Equal(new[] { ("one", Core.WordMatchType.Same), ("three", Core.WordMatchType.Diff) }, rows[1].Words2);
        Assert.Empty(rows[2].Words1);
    }
}
