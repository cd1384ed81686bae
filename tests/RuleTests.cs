using System;
using System.IO;
using Xunit;

public class RuleTests {
    private static string NewFolder() { string d=Path.Combine(Path.GetTempPath(),"rules-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    [Fact]
    public void EntryDestinationStripsPrefixAndRefusesEscapes() {
        string root=NewFolder();
        // The StacjaGuard prefix is stripped, and backslashes count as separators too.
        Assert.Equal(Path.Combine(root,"_internal","Qt6Core.dll"),Launcher.EntryDestination(root,"StacjaGuard/_internal/Qt6Core.dll"));
        Assert.Equal(Path.Combine(root,"a","b.txt"),Launcher.EntryDestination(root,"StacjaGuard\\a\\b.txt"));
        // Refused: another prefix, nothing after the prefix, dot or empty segments, names ending
        // in a dot or space, drive-relative and absolute parts.
        foreach (string bad in new[]{"Other/a.txt","StacjaGuard/","StacjaGuard/../a.txt","StacjaGuard/./a.txt","StacjaGuard/a//b.txt","StacjaGuard/a./b.txt","StacjaGuard/a /b.txt","StacjaGuard/C:a.txt","StacjaGuard//etc/passwd"})
            Assert.Throws<IOException>(() => Launcher.EntryDestination(root,bad));
    }

    [Fact]
    public void QuoteEscapesBackslashesBeforeQuotesAndAtTheEnd() {
        // a\"b becomes "a\\\"b": the backslash before the quote is doubled and the quote escaped.
        Assert.Equal("\"a\\\\\\\"b\"",Launcher.Quote("a\\\"b"));
        // Only the trailing backslash is doubled, so it cannot escape the closing quote.
        Assert.Equal("\"C:\\d\\\\\"",Launcher.Quote("C:\\d\\"));
        Assert.Throws<ArgumentException>(() => Launcher.Quote("a\0b"));
    }

    [Fact]
    public void RemoveRuntimeRefusesOtherNamesAndTreesWithLinks() {
        string parent=NewFolder(), session=Path.Combine(parent,"StacjaGuard-1.7.7-"+Guid.NewGuid().ToString("N")), other=Path.Combine(parent,"Other"), outside=NewFolder();
        Directory.CreateDirectory(Path.Combine(session,"_internal")); Directory.CreateDirectory(other); File.WriteAllText(Path.Combine(outside,"keep.txt"),"keep");
        Assert.Throws<IOException>(() => Launcher.RemoveRuntime(other));
        Assert.True(Directory.Exists(other));
        Link(outside,Path.Combine(session,"_internal","link"));
        // A single link anywhere in the tree stops removal before anything is deleted, including
        // the link's target.
        Assert.Throws<IOException>(() => Launcher.RemoveRuntime(session));
        Assert.True(Directory.Exists(Path.Combine(session,"_internal")));
        Assert.True(File.Exists(Path.Combine(outside,"keep.txt")));
    }

    [Fact]
    public void CreatePrivateDirectoryRefusesOddNamesAndLinkedParents() {
        string parent=NewFolder();
        foreach (string bad in new[]{"a/b",".",".."}) Assert.Throws<IOException>(() => Launcher.CreatePrivateDirectory(parent,bad,false));
        string link=parent+"-link"; Link(parent,link);
        // A linked parent is refused, and nothing is created through the link.
        Assert.Throws<IOException>(() => Launcher.CreatePrivateDirectory(link,"StacjaGuard-1.7.7-x",false));
        Assert.False(Directory.Exists(Path.Combine(parent,"StacjaGuard-1.7.7-x")));
    }

    private static void Link(string target,string link) { int code; JobTests.Run("ln","-s "+target+" "+link,target,out code); }
}
