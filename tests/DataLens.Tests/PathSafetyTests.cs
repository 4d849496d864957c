using DataLens.Core.Cleanup;

namespace DataLens.Tests;

// PathSafety reads '\' as its separator, so these use Windows-style paths. Its data-drive and
// link branches ask the file system and need Windows.
public class PathSafetyTests
{
    readonly PathSafety _safety = new([@"C:\Users\me\Downloads", @"C:\Users\me\Documents\"]);

    [Fact]
    public void CanDelete_allows_only_what_lies_inside_an_allowed_root()
    {
        Assert.True(_safety.CanDelete(@"C:\Users\me\Downloads\setup.exe"));
        Assert.True(_safety.CanDelete(@"C:\Users\me\DOCUMENTS\old\report.docx"));

        Assert.False(_safety.CanDelete(@"C:\Users\me\Downloads"));
        Assert.False(_safety.CanDelete(@"C:\Users\me\Downloads2\setup.exe"));
        Assert.False(_safety.CanDelete(@"C:\Users\me\Downloads\..\Desktop\notes.txt"));
        Assert.False(_safety.CanDelete(@"C:\Users\me\Desktop\notes.txt"));
    }

    [Fact]
    public void System_top_level_names_are_protected()
    {
        Assert.True(PathSafety.IsProtectedTop("windows"));
        Assert.True(PathSafety.IsProtectedTop("$WINDOWS.~BT"));
        Assert.False(PathSafety.IsProtectedTop("Games"));
    }
}
